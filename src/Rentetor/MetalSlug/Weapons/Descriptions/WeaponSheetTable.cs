/*
 * Editor-created list asset of WeaponSheet entries; all of its behavior comes from
 * ListCollectionAsset.
 */
using Rentetor.Tools.Tables;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.Descriptions
{
    [CreateAssetMenu(fileName = "WeaponSheetTable.asset", menuName = "MetalSlug/Weapons/WeaponSheetTable")]
    public class WeaponSheetTable : ListCollectionAsset<WeaponSheet>
    {
    }
}
