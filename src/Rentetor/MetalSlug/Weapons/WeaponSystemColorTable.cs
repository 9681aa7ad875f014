/*
 * Asset mapping each weapon system to a colour, read by WeaponSystemColorView.
 */
using Rentetor.Tools.Tables.Generic;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons
{
    [CreateAssetMenu( fileName = nameof( WeaponSystemColorTable ) + ".colorTable.asset", menuName = "MetalSlug/Weapons/" + nameof( WeaponSystemColorTable ) )]
    public class WeaponSystemColorTable : ValueTable<WeaponSystem, Color>
    {
    }
}
