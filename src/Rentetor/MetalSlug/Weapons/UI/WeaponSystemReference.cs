/*
 * Asset holding one weapon system, used by WeaponSystemSelector to store the current selection.
 */
using UnityEngine;

using Rentetor.Tools.References;

namespace Rentetor.MetalSlug.Weapons.UI
{
    [CreateAssetMenu( fileName = nameof( WeaponSystem ) + ".reference.asset", menuName = "MetalSlug/Weapons/" + nameof( WeaponSystemReference ) )]
    public class WeaponSystemReference : Reference<WeaponSystem>
    {
    }
}
