/*
 * Asset holding a list of weapon sheets, used by WeaponSheetSelector as its entries.
 */
using UnityEngine;

using Rentetor.Tools.Values;

namespace Rentetor.MetalSlug.Weapons.UI
{
    [CreateAssetMenu( fileName = nameof( WeaponSheet ) + ".list.asset", menuName = "MetalSlug/Weapons/" + nameof( WeaponSheetList ) )]
    public class WeaponSheetList : ListValue<WeaponSheet>
    {
    }
}
