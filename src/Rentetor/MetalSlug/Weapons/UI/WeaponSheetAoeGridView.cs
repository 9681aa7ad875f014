/*
 * Passes the current sheet's area-of-effect pattern to an AoEPatronView, handing it null when
 * Safe() yields null so that only a pivot cell is marked.
 */
using UnityEngine;

using Rentetor.Tools;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSheetAoeGridView : WeaponSheetUiElement
    {
        [SerializeField] private AoEPatronView _view;

        protected override void SetUp( WeaponSheet sheet )
        {
            _view.Setup( sheet.Safe()?.Aoe );
        }
    }
}
