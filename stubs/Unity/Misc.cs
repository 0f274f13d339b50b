// Stand-in for the rest of the Unity engine that the plug-in touches: Time, Input, Debug, Camera,
// Resources, materials, meshes and textures (data only, nothing is drawn), audio clips and sources
// (nothing is heard), particles, the Animator, UnityEvent and the Localization settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Nothing advances these here, while Unity updates them every frame, so the host must set
        /// time and deltaTime itself.
        /// </summary>
        public static float time, deltaTime, unscaledTime;
        public static float fixedDeltaTime = 0.02f;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        // The key goes down in the next frame, and GetKeyDown is true for that frame only.
        public static void Press(KeyCode key) => pressed.Add(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// A press reaches GetKeyDown only after NextFrame runs. Unlike Unity, there is no GetKey
        /// or GetKeyUp.
        /// </summary>
        internal static void NextFrame() { down.Clear(); down.UnionWith(pressed); pressed.Clear(); }
        internal static void Clear() { down.Clear(); pressed.Clear(); }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public class Camera : Behaviour
    {
        // The camera the local player looks through; the host sets it.
        public static Camera main { get; set; }
    }

    public class Animator : Behaviour { }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => GameAssets.Load(path) as T;
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static class ImageConversion
    {
        // Reads the PNG's size into the texture; pixels are not kept, since nothing is drawn.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            // Only PNG data is accepted, and the pixels and markNonReadable are ignored. Unity
            // also decodes JPEG, fills the texture, and makes it non-readable when markNonReadable
            // is true.
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties = new HashSet<string>();
        private static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" } },
            { "Diffuse", new[] { "_Color", "_MainTex" } },
        };
        public static Shader Find(string name)
        {
            if (!known.TryGetValue(name, out var props)) return null;
            var s = new Shader { name = name };
            s.properties.UnionWith(props);
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        /// <summary>
        /// mainTexture and color are fields of their own here, whereas in Unity they read and write
        /// the _MainTex and _Color properties, so SetColor("_Color") does not change color in this
        /// stub.
        /// </summary>
        public Texture mainTexture;
        public Color color = Color.white;
        public int renderQueue = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; mainTexture = source.mainTexture; color = source.color; renderQueue = source.renderQueue;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }
        public bool HasProperty(string n) => shader != null && shader.properties.Contains(n);
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetInt(string n, int v) => values[n] = v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void SetTexture(string n, Texture v) => values[n] = v;
        public void SetOverrideTag(string tag, string v) => values["tag:" + tag] = v;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
    }

    public class Mesh : Object
    {
        private int[][] triangles = new int[1][] { new int[0] };
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int subMeshCount
        {
            get => triangles.Length;
            set { var t = new int[value][]; for (int i = 0; i < value; i++) t[i] = i < triangles.Length ? triangles[i] : new int[0]; triangles = t; }
        }
        public void SetTriangles(int[] indices, int submesh)
        {
            if (indices.Length % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3");
            foreach (int i in indices) if (i < 0 || i >= vertices.Length) throw new ArgumentException("Triangle index out of range: " + i);
            // A submesh index at or past subMeshCount throws here, while Unity logs an error
            // instead. Unity also recalculates bounds after SetTriangles by default, which this
            // stub does not.
            triangles[submesh] = indices;
        }
        // Bounds and tangents only matter to a renderer, and none runs here.
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true, loop;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
    }

    public class ParticleSystem : Component
    {
        internal MinMaxGradient startColor;
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);
        public void Play(bool withChildren = true)
        {
            isPlaying = true;
            if (withChildren) foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps.isPlaying = true;
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem s) { system = s; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void RemoveListener(UnityAction a) => listeners.Remove(a);
        public void Invoke() { foreach (var a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code { get; }
        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public static Locale CreateLocale(string code) { var l = CreateInstance<Locale>(); l.Identifier = new LocaleIdentifier(code); l.name = code; return l; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        // The game's selected language; the game (or a test) sets it.
        public static Locale SelectedLocale { get; set; }
    }
}
