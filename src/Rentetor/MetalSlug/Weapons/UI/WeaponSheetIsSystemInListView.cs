/*
 * Sets a flag telling whether the bound sheet's weapon system is one of the listed systems.
 */
using System.Collections.Generic;

using UnityEngine;

using Rentetor.Tools.ValueTarget;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSheetIsSystemInListView : WeaponSheetUiElement
    {
        [SerializeField] private List<WeaponSystem> _systems;
        [SerializeField] private BoolTarget _isInList;

        protected override void SetUp( WeaponSheet sheet )
        {
            // With no sheet the list is searched for null, so the flag is true only if the list
            // holds a null entry.
            WeaponSystem system = sheet.IsNull() ? null : sheet.System;
            bool value = _systems.Contains( system );
            _isInList.SafeSetValue( value );
        }
    }
}
