// Stand-in for the host assembly UnityEngine (Unity's engine): renderers, materials, meshes, lights, cameras,
// audio and animation. Nothing is drawn or played; the values set on them are kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        public bool isSupported => true;
        static readonly List<string> properties = new List<string>();
        /// <summary>
        /// Ids count up from 0 in the order names are first seen; Unity only guarantees an id that
        /// is unique per name, so their values differ.
        /// </summary>
        public static int PropertyToID(string name) { int i = properties.IndexOf(name); if (i < 0) { properties.Add(name); i = properties.Count - 1; } return i; }
        /// <summary>
        /// Returns a new shader for any name and never null; Unity returns null when no shader of
        /// that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        /// <summary>
        /// The global setters keep nothing; in Unity these values become visible to every shader.
        /// </summary>
        public static void SetGlobalFloat(int id, float value) { }
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(int id, Color value) { }
        public static void SetGlobalTexture(int id, Texture value) { }
        public static void SetGlobalVectorArray(int id, Vector4[] values) { }
        public static void SetGlobalVectorArray(string name, Vector4[] values) { }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; values = new Dictionary<int, object>(source.values); }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        public bool enableInstancing { get; set; }
        /// <summary>
        /// Always true; Unity returns false for a property that the shader does not declare.
        /// </summary>
        public bool HasProperty(string name) => true;
        public bool HasProperty(int id) => true;
        public void SetColor(string name, Color c) => values[Shader.PropertyToID(name)] = c;
        public void SetColor(int id, Color c) => values[id] = c;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => values.TryGetValue(id, out object v) ? (Color)v : Color.white;
        public void SetFloat(string name, float f) => values[Shader.PropertyToID(name)] = f;
        public void SetFloat(int id, float f) => values[id] = f;
        public float GetFloat(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) ? (float)v : 0f;
        public void SetInt(string name, int i) => values[Shader.PropertyToID(name)] = i;
        public void SetInt(int id, int i) => values[id] = i;
        public void SetTexture(string name, Texture t) => values[Shader.PropertyToID(name)] = t;
        public void SetTexture(int id, Texture t) => values[id] = t;
        public void SetVector(string name, Vector4 v) => values[Shader.PropertyToID(name)] = v;
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
        public void SetShaderPassEnabled(string pass, bool enabled) { }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Clear() => values.Clear();
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetColor(string name, Color c) => values[Shader.PropertyToID(name)] = c;
        public void SetFloat(int id, float f) => values[id] = f;
        public Color GetColor(int id) => values.TryGetValue(id, out object v) ? (Color)v : Color.clear;
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RFloat = 18 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        /// <summary>
        /// Pixels are not stored, unlike Unity, where SetPixel writes the texture's CPU copy and
        /// Apply uploads it.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat format, bool mipChain, bool linear = false) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; }
        public void SetPixels32(Color32[] colors, int arrayElement) { }
        public void SetPixelData<T>(T[] data, int mipLevel, int element) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits) { }
        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor { width = width, height = height };
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        /// <summary>
        /// The submesh and topology arguments are ignored, and each call replaces the single index
        /// list, whereas Unity keeps separate indices per submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => triangles = indices;
        public void Clear() { vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals() { }
        public void MarkDynamic() { }
    }

    public enum MeshTopology { Triangles = 0, Lines = 3, LineStrip = 4 }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Returns the shared material itself; Unity's renderer.material makes and returns a
        /// per-renderer copy on first access, so here a change reaches every renderer that shares
        /// the material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material sharedMaterial { get; set; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        /// <summary>
        /// A zero-size box at the transform, not Unity's world bounds of the rendered geometry.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        /// <summary>
        /// Both calls ignore the block: nothing is applied, and GetPropertyBlock does not fill it
        /// as Unity does.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
    }

    public sealed class MeshRenderer : Renderer { }
    public struct RenderTextureDescriptor
    {
        public int width;
        public int height;
        public int depthBufferBits;
    }

    public sealed class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public sealed class MeshFilter : Component { public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } public Mesh sharedMesh { get; set; } }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public float widthMultiplier { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool receiveShadows { get; set; }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
        public void SetPositions(Vector3[] p) { positionCount = p.Length; Array.Copy(p, points, p.Length); }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; }
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool useColorTemperature { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Returns any camera found, rather than Unity's first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public static Action<Camera> onPreCull;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float depth { get; set; }
        public bool useOcclusionCulling { get; set; }
        public void Render() { }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            if (orthographic)
                return new Vector3(l.x / (orthographicSize * 2f * aspect) + 0.5f, l.y / (orthographicSize * 2f) + 0.5f, l.z);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z;
            return new Vector3(l.x / (h * 2f * aspect) + 0.5f, l.y / (h * 2f) + 0.5f, l.z);
        }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// isPlaying stays true until Stop or Pause because no time passes for the clip; in Unity
        /// it turns false when a clip that does not loop ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { }
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : new AnimationCurve();
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume = 1f) { }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }
    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
    }
    public sealed class AudioDistortionFilter : Behaviour { public float distortionLevel { get; set; } }
    public sealed class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } public float highpassResonanceQ { get; set; } }
    public sealed class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } public float lowpassResonanceQ { get; set; } }
    public sealed class AudioListener : Behaviour { }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public MainModule main { get; } = new MainModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
        public void Clear(bool withChildren = true) { }
        public void Emit(int count) { }

        public sealed class MainModule
        {
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }

        public sealed class CollisionModule
        {
            public LayerMask collidesWith { get; set; } = -1;
        }

        public sealed class ShapeModule
        {
            public SkinnedMeshRenderer skinnedMeshRenderer { get; set; }
            public MeshRenderer meshRenderer { get; set; }
            public Mesh mesh { get; set; }
            public Vector3 rotation { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public Vector3 position { get; set; }
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5, Circle = 10 }
    public sealed class ParticleSystemRenderer : Renderer { }
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object v) && (bool)v;
        public void SetFloat(string name, float value) => parameters[name] = value;
        /// <summary>
        /// A trigger stays set, while Unity clears it once a transition uses it; any name is kept,
        /// while Unity warns of parameters its controller lacks.
        /// </summary>
        public void SetTrigger(string name) => parameters[name] = true;
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public enum ColorSpace { Gamma, Linear }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json also writes public properties, whereas Unity's JsonUtility writes only
        /// serialisable fields.
        /// </summary>
        public static string ToJson(object o) => System.Text.Json.JsonSerializer.Serialize(o, o.GetType(), new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size; Unity reports the actual window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
        public bool IsValid() => name != null;
        public bool isLoaded => IsValid();
    }

    public static class SceneManager
    {
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;
        public static Scene GetActiveScene() => new Scene { name = "SampleSceneRelay" };
    }
}
