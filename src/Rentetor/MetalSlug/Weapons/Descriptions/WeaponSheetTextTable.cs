/*
 * Two empty subclasses bind the generic text-table types to WeaponSheet: a text table backed by
 * WeaponSheetTable, and a serializable source that refers to such a table.
 */
using System;
using Rentetor.Tools;
using Rentetor.Tools.Tables;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.Descriptions
{
    [CreateAssetMenu(fileName = "WeaponSheetTextTable", menuName = "MetalSlug/Weapons/WeaponSheetTextTable")]
    public class WeaponSheetTextTable : AssetTextTable<WeaponSheet, WeaponSheetTable>
    {
    }

    [Serializable]
    public class WeaponSheetTextTableSource : TextTableSource<WeaponSheet, WeaponSheetTextTable>
    {
    }
}
