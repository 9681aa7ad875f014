/*
 * List-controller item that binds the generic UIControllerItem to weapon systems, their reference,
 * their element type and the WeaponSystemUI view.
 */
using Rentetor.Tools.GUI;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons.UI
{
    [AddComponentMenu("MetalSlug/TacticMap/UI/WeaponSystemUIControllerItem")]
    public class WeaponSystemUIControllerItem : UIControllerItem<WeaponSystem, WeaponSystemReference,
        WeaponSystemUiElement, WeaponSystemUI>
    {
    }
}
