/*
 * Base for components bound to one WeaponSheet; subclasses react to a new sheet in SetUp.
 */
using Rentetor.Tools;
using Rentetor.Tools.GUI;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.UI
{
    public abstract class WeaponSheetUiElement : SelectableUiElement<WeaponSheet>
    {
    }
}
