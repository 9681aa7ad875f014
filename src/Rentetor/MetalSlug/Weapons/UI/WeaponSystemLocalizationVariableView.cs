/*
 * Exposes the bound weapon system to localized text as a persistent variable of type
 * WeaponSystemVariable, listed under the name WeaponSystem. The view reuses the variable already
 * on the localized string, or creates one, and caches it. Each SetUp stores the system in that
 * variable and sets it back on the string.
 */
using System;

using UnityEngine;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

using Rentetor.Tools;
using Rentetor.Tools.Attributes;
using Rentetor.Tools.Localization;

namespace Rentetor.MetalSlug.Weapons.UI
{
    [Serializable]
    [UnityEngine.Localization.DisplayName( nameof( WeaponSystem ) )]
    internal class WeaponSystemVariable : Variable<WeaponSystem>
    {
    }

    internal class WeaponSystemLocalizationVariableView : WeaponSystemUiElement
    {
        [SerializeField] private LocalizeStringVariable _variable;
        private WeaponSystemVariable _persistentVariable;
        /// <summary>
        /// Resolved only once, so every later SetUp writes into this same instance.
        /// </summary>
        private WeaponSystemVariable PersistentVariable => _persistentVariable ??= _variable.SafeGetVariable<WeaponSystemVariable>() ?? new WeaponSystemVariable();

        protected override void SetUp( WeaponSystem sheet )
        {
            WeaponSystemVariable variable = PersistentVariable;
            variable.Value = sheet;
            _variable.SafeSetPersistentVariable( variable );
        }

        private void OnValueChanged()
        {
            SetUp( Current );
        }
    }
}
