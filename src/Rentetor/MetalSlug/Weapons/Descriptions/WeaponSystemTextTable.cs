/*
 * Binds the generic text-table types to WeaponSystem: a text table whose values come from a
 * WeaponSystemList, and a serializable source that refers to that table.
 */
using System;
using Rentetor.MetalSlug.Weapons.UI;
using Rentetor.Tools;
using Rentetor.Tools.Tables;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.Descriptions
{
    [CreateAssetMenu(fileName = "WeaponSystemTextTable", menuName = "MetalSlug/Weapons/WeaponSystemTextTable")]
    public class WeaponSystemTextTable : ListValueTextTable<WeaponSystem, WeaponSystemList>
    {
    }

    [Serializable]
    public class WeaponSystemTextTableSource : TextTableSource<WeaponSystem, WeaponSystemTextTable>
    {
    }
}
