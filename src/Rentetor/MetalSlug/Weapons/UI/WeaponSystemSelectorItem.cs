/*
 * Selector entry for weapon systems that forwards its current item to an optional WeaponSystemUI
 * view once the base update has run.
 */
using Rentetor.Tools.GUI;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSystemSelectorItem : SelectorItem<WeaponSystem>
    {
        [SerializeField] private WeaponSystemUI _view;

        protected override void OnUpdated()
        {
            base.OnUpdated();

            // Unity's bool check skips a view that is unassigned or destroyed.
            if (_view)
            {
                _view.SetInstance(_item);
            }
        }
    }
}
