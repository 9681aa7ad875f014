/*
 * Asset, creatable from the editor menu, that holds a reference to a weapon sheet asset.
 */
using Rentetor.Tools.References;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons
{
    [CreateAssetMenu(fileName = "WeaponSheetReference", menuName = "MetalSlug/Weapons/WeaponSheetReference")]
    public class WeaponSheetReference : Reference<WeaponSheet>
    {
    }
}
