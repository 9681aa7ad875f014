/*
 * Writes the bound sheet's display name into a text component, or sets the text to null when there
 * is no sheet.
 */
using UnityEngine;

using Rentetor.Tools;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSheetNameView : WeaponSheetUiElement
    {
        [SerializeField] private RentetorText _text;

        protected override void SetUp( WeaponSheet sheet )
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
