/*
 * Stand-in for UnityEngine's rendering, audio and input-free engine parts: cameras with perspective
 * viewport projection, renderers, meshes, materials, shaders, textures, lights and layer names that
 * keep what is set on them, the render pipeline settings and post-processing volumes, clips that
 * hold their samples and one-shot audio sources. Nothing is drawn or heard.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public static class LayerMask
    {
        // Unity's built-in layers; a scene may name the others.
        public static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here and 1920 by 1080 until set, while Unity's screen size is read-only and
        /// follows the display or window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f;
        public int cullingMask = -1;
        public RenderTexture targetTexture;

        private static bool Usable(Camera c) => c.enabled && c.gameObject.activeInHierarchy;
        public static Camera main => (Camera)FindAll(typeof(Camera)).Find(o => Usable((Camera)o) && ((Camera)o).gameObject.tag == "MainCamera");
        public static Camera[] allCameras => FindAll(typeof(Camera)).ConvertAll(o => (Camera)o).FindAll(Usable).ToArray();

        // x and y from 0 to 1 across the view, z the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z, aspect = (float)Screen.width / Screen.height;
            return new Vector3(0.5f + l.x / (h * aspect) * 0.5f, 0.5f + l.y / h * 0.5f, l.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = WorldToViewportPoint(p);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++) _data[offsetSamples * channels + i] = data[i];
            return true;
        }

        public float[] GetSamples() => (float[])_data.Clone();
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;

        // Leaves a "One shot audio" object at the point for the clip's length, as Unity does.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip; source.volume = volume;
            Destroy(go, clip.length);
        }
    }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class RenderTexture : Texture { }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; _pixels = new Color32[width * height]; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; Array.Fill(_white._pixels, new Color32(255, 255, 255, 255)); }
                return _white;
            }
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void Apply() { }
    }

    public sealed class Shader : Object
    {
        private Shader(string name) { this.name = name; }

        /// <summary>
        /// Always true in this stub; Unity answers whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;
        internal bool Universal => name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal);

        // Every shader name resolves; the Universal family declares its own property names.
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader(name);
        internal string[] Properties => Universal
            ? new[] { "_BaseMap", "_BaseColor", "_Surface", "_Cull", "_Smoothness", "_Metallic", "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite", "_AlphaClip", "_Cutoff" }
            : new[] { "_MainTex", "_Color", "_Mode", "_Glossiness", "_Metallic", "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff" };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _disabledKeywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private Shader _shader;

        public int renderQueue = 2000;
        /// <summary>
        /// Fixed at one here, while Unity gives the number of passes in the material's shader.
        /// </summary>
        public int passCount => 1;

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        /// <summary>
        /// Disabled keywords are not carried over, unlike Unity's copy constructor, which copies
        /// the source's keyword state.
        /// </summary>
        public Material(Material source) { name = source.name; renderQueue = source.renderQueue; _shader = source._shader; CopyPropertiesFromMaterial(source); }

        public Shader shader
        {
            get => _shader;
            set { _shader = value; foreach (var p in value.Properties) if (!_props.ContainsKey(p)) _props[p] = null; }
        }

        /// <summary>
        /// True here for any name ever set or declared by an earlier shader, since neither the
        /// setters nor the shader setter remove names; Unity asks the current shader.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public void SetTextureScale(string name, Vector2 value) => _props[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => _props[name + "_ST.offset"] = value;
        public void DisableKeyword(string keyword) => _disabledKeywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
        public void SetShaderPassEnabled(string pass, bool enabled) => _props["pass." + pass] = enabled;

        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            if (_tags.TryGetValue(tag, out var v)) return v;
            return tag == "RenderPipeline" && _shader != null && _shader.Universal ? "UniversalPipeline" : defaultValue;
        }

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            foreach (var kv in source._tags) _tags[kv.Key] = kv.Value;
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        // Normals are only for lighting, which nothing here does.
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
                for (int i = 0; i < 3; i++) { min[i] = Math.Min(min[i], v[i]); max[i] = Math.Max(max[i], v[i]); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true, allowOcclusionWhenDynamic = true, forceRenderingOff;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        /// <summary>
        /// Unity's getter gives the renderer its own copy of the shared material on first use; here
        /// both properties reach the same instance, so a change through either is seen by every
        /// renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials => sharedMaterial == null ? new Material[0] : new[] { sharedMaterial };

        // With no renderer, whatever is enabled and active counts as seen.
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        // The world box around the mesh's own bounds.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 c = mesh.bounds.center, e = mesh.bounds.extents, min = Vector3.one * float.MaxValue, max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    for (int k = 0; k < 3; k++) { min[k] = Math.Min(min[k], p[k]); max[k] = Math.Max(max[k], p[k]); }
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace = true;
        public float startWidth, endWidth;
        public Color startColor, endColor;

        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public static class QualitySettings
    {
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? renderPipelineAsset;
    }

    // A volume applies its profile's overrides to every camera when global.
    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority, weight = 1f;
        public VolumeProfile profile;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// Unity throws when the profile already holds a component of that type; here a second one
        /// is added, and TryGet still finds only the first.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var c = new T { active = true };
            if (overrides) c.SetAllOverridesTo(true);
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.Find(c => c is T) as T;
            return component != null;
        }
    }

    public abstract class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        protected abstract IEnumerable<VolumeParameter> Parameters { get; }
        public void SetAllOverridesTo(bool state) { foreach (var p in Parameters) p.overrideState = state; }
    }

    public abstract class VolumeParameter { public bool overrideState; }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;
        public VolumeParameter(T value) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public sealed class ClampedFloatParameter : VolumeParameter<float>
    {
        public readonly float min, max;
        /// <summary>
        /// Unity clamps the value into min to max whenever it is set, and MinFloatParameter keeps
        /// it at or above min; in this stub the limits are only stored, so the constructor and
        /// Override keep any value.
        /// </summary>
        public ClampedFloatParameter(float value, float min, float max) : base(value) { this.min = min; this.max = max; }
    }

    public sealed class MinFloatParameter : VolumeParameter<float>
    {
        public readonly float min;
        public MinFloatParameter(float value, float min) : base(value) { this.min = min; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        protected override IEnumerable<VolumeParameter> Parameters => new VolumeParameter[] { intensity };
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        protected override IEnumerable<VolumeParameter> Parameters => new VolumeParameter[] { intensity };
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        protected override IEnumerable<VolumeParameter> Parameters => new VolumeParameter[] { intensity };
    }
}
