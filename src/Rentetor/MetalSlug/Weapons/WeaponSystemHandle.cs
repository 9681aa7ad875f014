/*
 * Serializable asset handle typed to WeaponSystem.
 */
using System;

using Rentetor.Tools.GUI;
using Rentetor.Tools.ResourceHandling;

namespace Rentetor.MetalSlug.Weapons
{
    [Serializable]
    public class WeaponSystemHandle : AssetHandle<WeaponSystem>
    {
    }
}
