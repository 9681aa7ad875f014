/*
 * Hands the bound weapon system, null included, to a link trigger as its context.
 */
using UnityEngine;

using Rentetor.Tools.GUI.Popups;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSystemLinkSetter : WeaponSystemUiElement
    {
        [SerializeField] private LinkTrigger _link;

        protected override void SetUp( WeaponSystem instance )
        {
            _link.SetContext( instance );
        }
    }
}
