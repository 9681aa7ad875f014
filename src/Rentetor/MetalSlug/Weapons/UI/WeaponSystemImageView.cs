/*
 * Shows the sprite the table lists for the bound weapon system. The target is set to null when
 * there is no entry or the listed sprite is null.
 */
using UnityEngine;

using Rentetor.Tools.ValueTarget;

namespace Rentetor.MetalSlug.Weapons.UI
{
    internal class WeaponSystemImageView : WeaponSystemUiElement
    {
        [SerializeField] private WeaponSystemSpriteTable _iconsTable;
        [SerializeField] private SpriteTarget _targetSprite;

        protected override void SetUp( WeaponSystem system )
        {
            if( !_iconsTable.TryGetValue( system, out Sprite sprite ) || sprite == null )
            {
                _targetSprite.SafeSetValue( null );
                return;
            }

            _targetSprite.SafeSetValue( sprite );
        }
    }
}
