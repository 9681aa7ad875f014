/*
 * Drives the aim post effects through one global post-processing volume of the mod's own: vignette
 * and chromatic aberration rise with the aim blend, bloom follows the shot bloom. Update builds the
 * volume the first time it runs in a scene and returns false, leaving the scene alone, when there
 * is no camera or the active render pipeline has no volume system; SceneChanged forgets the volume
 * of the old scene.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Weapons
{
    internal static class AimPostFx
    {
        private static Volume _volume;
        private static Vignette _vignette;
        private static ChromaticAberration _chromatic;
        private static Bloom _bloom;

        public static void SceneChanged() => _volume = null;

        /// <summary>
        /// The boosts are the intensities at full blend and full bloom; at zero both add nothing.
        /// </summary>
        public static bool Update(float aimBlend, float shootBloom, Camera camera, float vignette, float chromatic, float bloom)
        {
            // Volumes belong to the scriptable pipelines; the built-in one has none.
            if (camera == null || WeaponFactory.CurrentPipeline == null) return false;
            if (_volume == null) Build();
            float aim = Mathf.Clamp01(aimBlend);
            _vignette.intensity.Override(aim * vignette);
            _chromatic.intensity.Override(aim * chromatic);
            _bloom.intensity.Override(Mathf.Clamp01(shootBloom) * bloom);
            return true;
        }

        private static void Build()
        {
            var go = new GameObject("Weapons_AimPostFx");
            _volume = go.AddComponent<Volume>();
            _volume.isGlobal = true;
            // Above the scene's own volumes, so the aim look wins where they overlap.
            _volume.priority = 100f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _vignette = profile.Add<Vignette>(true);
            _chromatic = profile.Add<ChromaticAberration>(true);
            _bloom = profile.Add<Bloom>(true);
            _volume.profile = profile;
        }
    }
}
