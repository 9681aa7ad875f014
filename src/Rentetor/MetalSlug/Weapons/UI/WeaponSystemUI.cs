/*
 * Binds the generic selectable UI to weapon systems, their reference type and their element type.
 */
using Rentetor.Tools.GUI;

namespace Rentetor.MetalSlug.Weapons.UI
{
    public class WeaponSystemUI : SelectableUI<WeaponSystem, WeaponSystemReference, WeaponSystemUiElement>
    {
    }
}
