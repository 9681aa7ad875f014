/*
 * Points a link trigger at the bound weapon system by its unique id, which is the asset name. The
 * link is cleared when there is no system.
 */
using UnityEngine;
using Rentetor.Tools.GUI.Popups;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSystemPopupTrigger : WeaponSystemUiElement
    {
        [SerializeField] private LinkTrigger _trigger;

        protected override void SetUp( WeaponSystem instance )
        {
            if( instance == null )
            {
                _trigger.SetLink( null );
            }
            else
            {
                _trigger.SetLink( instance.UniqueId );
            }
        }
    }
}
