/*
 * Asset holding a list of weapon systems, used by WeaponSystemSelector as its entries.
 */
using UnityEngine;

using Rentetor.Tools.Values;

namespace Rentetor.MetalSlug.Weapons.UI
{
    [CreateAssetMenu( fileName = nameof( WeaponSystem ) + ".list.asset", menuName = "MetalSlug/Weapons/" + nameof( WeaponSystemList ) )]
    public class WeaponSystemList : ListValue<WeaponSystem>
    {
    }
}
