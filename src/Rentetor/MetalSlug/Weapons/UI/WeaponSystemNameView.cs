/*
 * Writes the bound weapon system's display name, its asset name up to the first dot, into a text,
 * or sets the text to null when there is no system.
 */
using UnityEngine;

using Rentetor.Tools;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSystemNameView : WeaponSystemUiElement
    {
        [SerializeField] private RentetorText _text;

        protected override void SetUp( WeaponSystem sheet )
        {
            if( sheet == null )
            {
                _text.SafeSetText( null );
            }
            else
            {
                _text.SafeSetText( sheet.DisplayName );
            }
        }
    }
}
