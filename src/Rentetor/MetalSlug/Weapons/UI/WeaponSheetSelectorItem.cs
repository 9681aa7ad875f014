/*
 * Each time the entry updates, runs the base update and then forwards the entry's item to its
 * WeaponSheetView. Nothing is forwarded when no view is assigned.
 */
using UnityEngine;

using Rentetor.Tools.GUI;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSheetSelectorItem : SelectorItem<WeaponSheet>
    {
        [SerializeField] private WeaponSheetView _view;

        protected override void OnUpdated()
        {
            base.OnUpdated();

            if( _view )
            {
                _view.SetInstance( _item );
            }
        }
    }
}
