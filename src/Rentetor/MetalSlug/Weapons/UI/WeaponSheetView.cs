/*
 * Ties WeaponSheet, its reference asset type and WeaponSheetUiElement components together through
 * the generic SelectableUI, adding no members.
 */
using Rentetor.Tools;
using Rentetor.Tools.GUI;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.UI
{
    public class WeaponSheetView : SelectableUI<WeaponSheet, WeaponSheetReference, WeaponSheetUiElement>
    {
    }
}
