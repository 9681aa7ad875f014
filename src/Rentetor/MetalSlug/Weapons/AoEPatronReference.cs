/*
 * Asset, creatable from the editor menu, that holds a reference to an area-of-effect pattern
 * asset.
 */
using Rentetor.Tools.References;
using UnityEngine;

namespace Rentetor.MetalSlug.Weapons
{
    [CreateAssetMenu(fileName = "AoEPatronReference", menuName = "MetalSlug/Weapons/AoEPatronReference")]
    public class AoEPatronReference : Reference<AoEPatron>
    { }
}
