/*
 * Abstract base for UI parts that display one weapon system, such as the text view.
 */
using Rentetor.Tools.GUI;

namespace Rentetor.MetalSlug.Weapons.UI
{
    public abstract class WeaponSystemUiElement : SelectableUiElement<WeaponSystem>
    {
    }
}
