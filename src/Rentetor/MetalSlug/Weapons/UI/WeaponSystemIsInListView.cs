/*
 * Sets a flag telling whether the bound weapon system is one of the listed systems. With no
 * system, the flag is true only if the list holds a null entry.
 */
using System.Collections.Generic;

using UnityEngine;

using Rentetor.Tools.ValueTarget;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSystemIsInListView : WeaponSystemUiElement
    {
        [SerializeField] private List<WeaponSystem> _systems;
        [SerializeField] private BoolTarget _isInList;

        protected override void SetUp( WeaponSystem system )
        {
            bool value = _systems.Contains( system );
            _isInList.SafeSetValue( value );
        }
    }
}
