/*
 * Shows a sprite for the bound weapon sheet and sets a flag telling whether one was found. A
 * sprite registered for the sheet itself wins over one for its weapon system. With no sheet, or no
 * non-null sprite in either table, the flag is cleared and the sprite set to null.
 */
using UnityEngine;
using UnityEngine.Serialization;

using Rentetor.Tools;
using Rentetor.Tools.ValueTarget;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSheetImageView : WeaponSheetUiElement
    {
        /// <summary>
        /// Unity loads data serialized under the name _iconsTable into this field.
        /// </summary>
        [FormerlySerializedAs( "_iconsTable" )]
        [SerializeField] private WeaponSystemSpriteTable _systemSpriteTable;
        [SerializeField] private WeaponSheetSpriteTable _sheetSpriteTable;
        [SerializeField] private SpriteTarget _targetSprite;
        [SerializeField] private BoolTarget _hasSprite;

        protected override void SetUp( WeaponSheet sheet )
        {
            if( sheet.IsNull() )
            {
                _hasSprite.SafeSetValue( false );
                _targetSprite.SafeSetValue( null );
                return;
            }

            // A table entry holding a null sprite counts as missing, so the lookup falls through
            // to the system table.
            if( _sheetSpriteTable.IsNotNull() && _sheetSpriteTable.TryGetValue( sheet, out Sprite sheetIcon ) && sheetIcon.IsNotNull() )
            {
                _targetSprite.SafeSetValue( sheetIcon );
                _hasSprite.SafeSetValue( true );
            }
            else if( _systemSpriteTable.IsNotNull() && _systemSpriteTable.TryGetValue( sheet.System, out Sprite systemIcon ) && systemIcon.IsNotNull() )
            {
                _targetSprite.SafeSetValue( systemIcon );
                _hasSprite.SafeSetValue( true );
            }
            else
            {
                _hasSprite.SafeSetValue( false );
                _targetSprite.SafeSetValue( null );
            }

        }
    }
}
