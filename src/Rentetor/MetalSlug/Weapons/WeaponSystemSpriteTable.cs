/*
 * Asset mapping weapon systems to sprites, read by WeaponSystemImageView and, as a fallback, by
 * WeaponSheetImageView.
 */
using UnityEngine;

using Rentetor.Tools.Tables.Generic;

namespace Rentetor.MetalSlug.Weapons
{
    [CreateAssetMenu( fileName = nameof( WeaponSystemSpriteTable ) + ".sprites.asset", menuName = "MetalSlug/Weapons/" + nameof( WeaponSystemSpriteTable ) )]
    public class WeaponSystemSpriteTable : SpriteTable<WeaponSystem>
    {
    }
}
