using Rentetor.Tools.ResourceHandling;
using System;

namespace Rentetor.MetalSlug.Weapons
{
    /// <summary>
    /// Serializable asset handle for a WeaponSheet.
    /// </summary>
    [Serializable]
    public class WeaponHandle : AssetHandle<WeaponSheet>
    {

    }
}
