// Stand-in for Unity's rendering types (UnityEngine.CoreModule, UnityEngine.Rendering, HDRP): renderers,
// meshes, materials, shaders, textures, cameras and lights. No pixels are drawn: these hold the values
// src/ sets and reads.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        internal static string IdToName(int id) => Ids.First(p => p.Value == id).Key;

        /// <summary>Shaders are the host's; a name the host never loaded answers null, as in Unity.</summary>
        public static Shader Find(string name) => Shaders.TryGetValue(name, out var s) ? s : null;
        public static void Register(string name) => Shaders[name] = new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool enableInstancing { get; set; }

        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.IdToName(id), value);
        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.IdToName(id), value);
        public float GetFloat(string name) => properties.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => properties[name] = (float)value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetTexture(int id, Texture value) => SetTexture(Shader.IdToName(id), value);
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public bool HasProperty(int id) => HasProperty(Shader.IdToName(id));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }

        public static Texture2D whiteTexture
        {
            // Each read builds a new 4 by 4 texture here, unlike Unity, which hands back one
            // shared built-in white texture.
            get { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); return t; }
        }

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => pixels = colors.Select(c => (Color)c).ToArray();
        /// <summary>
        /// Nothing is uploaded in this stub, unlike Unity, where Apply copies the pixel changes to
        /// the GPU copy of the texture.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool LoadImage(byte[] data, bool markNonReadable) => LoadImage(data);
        public bool LoadImage(byte[] data)
        {
            // A blank placeholder of the image's declared size is enough for src/, which only shows it.
            if (data == null || data.Length < 24) return false;
            width = Math.Max(1, data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19]);
            height = Math.Max(1, data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]);
            pixels = new Color[width * height];
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool Create() => created = true;
        public void Release() => created = false;
        private bool created;
        public static RenderTexture active { get; set; }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        private int[][] submeshes = { Array.Empty<int>() };
        public int[] triangles { get => submeshes.SelectMany(t => t).ToArray(); set => submeshes = new[] { value }; }
        public int subMeshCount
        {
            get => submeshes.Length;
            set { var old = submeshes.Length; Array.Resize(ref submeshes, Math.Max(1, value)); for (var i = old; i < submeshes.Length; i++) submeshes[i] = Array.Empty<int>(); }
        }
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The channel argument is ignored and the list always lands in uv, unlike Unity, which
        /// fills the numbered UV channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh) => submeshes[submesh] = t;
        public void Clear() { vertices = Array.Empty<Vector3>(); normals = Array.Empty<Vector3>(); uv = Array.Empty<Vector2>(); triangles = Array.Empty<int>(); colors = Array.Empty<Color>(); }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// Left empty here, unlike Unity, which computes tangents from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The getter returns the shared mesh itself, unlike Unity, which gives this filter its own
        /// copy on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] materials_ = new Material[1];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => materials_.Length > 0 ? materials_[0] : null; set { if (materials_.Length == 0) materials_ = new Material[1]; materials_[0] = value; } }
        /// <summary>
        /// Reading this returns the shared material itself, unlike Unity, which gives the renderer
        /// its own copy on first access; the same holds for materials below.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// The box is built from the transform's position and lossy scale, unlike Unity, which
        /// bounds the geometry that is drawn.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        /// <summary>
        /// The block is only stored and never changes anything drawn, unlike Unity, where its
        /// values override the material's when rendering.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties;
        private MaterialPropertyBlock propertyBlock;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public bool updateWhenOffscreen { get; set; }
        /// <summary>No skinning is run here: the baked mesh is the shared mesh's rest pose.</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.triangles = sharedMesh.triangles;
            mesh.RecalculateBounds();
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = Array.Empty<Vector3>();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        /// <summary>
        /// No image is produced here, unlike Unity, which renders this camera on demand.
        /// </summary>
        public void Render() { }
        public void ResetProjectionMatrix() { }
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; aspect = other.aspect;
            cullingMask = other.cullingMask; targetTexture = other.targetTexture; backgroundColor = other.backgroundColor; clearFlags = other.clearFlags;
            depth = other.depth; orthographic = other.orthographic; rect = other.rect; useOcclusionCulling = other.useOcclusionCulling;
            allowDynamicResolution = other.allowDynamicResolution;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Emit and Clear do nothing in this stub, unlike Unity, which spawns or removes particles.
        /// </summary>
        public void Emit(int count) { }
        public void Clear() { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        /// <summary>
        /// This always answers null, unlike Unity, which loads the asset at that path from a
        /// Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o != null).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Nothing in this stub ever raises either event, unlike Unity, whose pipeline raises them
        /// before and after each camera renders.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }
        public bool customRenderingSettings { get; set; }
        public Transform volumeAnchorOverride { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool allowDynamicResolution { get; set; }
        public bool allowDeepLearningSuperSampling { get; set; }
        public void CopyTo(HDAdditionalCameraData data)
        {
            data.customRenderingSettings = customRenderingSettings; data.volumeAnchorOverride = volumeAnchorOverride; data.antialiasing = antialiasing;
            data.allowDynamicResolution = allowDynamicResolution; data.allowDeepLearningSuperSampling = allowDeepLearningSuperSampling;
        }
    }

    /// <summary>HDRP's material setup: the surface choices are kept as the material's properties and keywords.</summary>
    public static class HDMaterial
    {
        public static void SetSurfaceType(Material material, bool transparent) => material.SetFloat("_SurfaceType", transparent ? 1f : 0f);
        public static void SetAlphaClipping(Material material, bool value) => material.SetFloat("_AlphaCutoffEnable", value ? 1f : 0f);
        public static void SetAlphaCutoff(Material material, float cutoff) => material.SetFloat("_AlphaCutoff", cutoff);
        public static void ValidateMaterial(Material material)
        {
            var transparent = material.GetFloat("_SurfaceType") == 1f;
            if (transparent) material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); else material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (material.GetFloat("_AlphaCutoffEnable") == 1f) material.EnableKeyword("_ALPHATEST_ON"); else material.DisableKeyword("_ALPHATEST_ON");
            material.renderQueue = transparent ? 3000 : 2000;
        }
    }
}
