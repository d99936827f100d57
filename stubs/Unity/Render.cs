// Stand-in for Unity's render, audio and input types (UnityEngine, UnityEngine.Rendering, HDRP, InputSystem, TMPro):
// inert but complete. Meshes keep their arrays, materials their values, audio sources what they played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2 }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class Shader : Object
    {
        static readonly Dictionary<string, string[]> known = new()
        {
            ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap", "_EmissiveColor", "_EmissiveColorMap", "_Metallic", "_Smoothness", "_CullMode" },
            ["HDRP/Unlit"] = new[] { "_UnlitColor", "_UnlitColorMap", "_EmissiveColor", "_CullMode", "_SurfaceType", "_BlendMode" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
        };
        static readonly Dictionary<string, Shader> found = new();
        internal string[] properties;
        /// <summary>
        /// Always true here; in Unity it reports whether the shader runs on the current graphics
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            // Only the four names listed above are found; any other gives null, where Unity finds
            // any shader included in the build.
            if (!known.TryGetValue(name, out var props)) return null;
            if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name, properties = props };
            return s;
        }
    }

    public class Material : Object
    {
        public readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();
        public Shader shader { get; }
        public int renderQueue { get; set; }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => values["_MainTex"] = value; }
        public Material(Shader shader) => this.shader = shader;
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetColor(string name, Color c) => values[name] = c;
        public void SetFloat(string name, float f) => values[name] = f;
        public void SetTexture(string name, Texture t) => values[name] = t;
        public void EnableKeyword(string k) => keywords.Add(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// Reads a PNG's size from its header; anything else fails.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // No pixels are decoded and JPG data fails, whereas Unity's LoadImage decodes PNG and
            // JPG into the texture.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(png)) return false;
            static int Big(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
            width = Big(data, 16); height = Big(data, 20);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Every call makes a new texture; Unity reuses pooled temporary textures with matching
        /// settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new() { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture t) => Destroy(t);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new() { texture = texture, rect = rect };
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true, whatever the format; Unity answers for the running hardware.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public void MarkDynamic() { }
        public void Clear(bool keepVertexLayout = true) { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        public void SetVertices(Vector3[] v, int start, int length) => vertices = v.Skip(start).Take(length).ToArray();
        /// <summary>
        /// The channel is ignored and uv is always filled, whereas Unity writes the UV set that the
        /// channel names.
        /// </summary>
        public void SetUVs(int channel, Vector2[] v, int start, int length) => uv = v.Skip(start).Take(length).ToArray();
        public void SetColors(Color[] v, int start, int length) => colors = v.Skip(start).Take(length).ToArray();
        /// <summary>
        /// The submesh index is ignored, so the mesh keeps a single triangle list; Unity sets the
        /// triangles of the named submesh.
        /// </summary>
        public void SetTriangles(int[] v, int start, int length, int submesh, bool calculateBounds = true)
        {
            triangles = v.Skip(start).Take(length).ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], v[i]); hi[i] = Math.Max(hi[i], v[i]); }
            bounds = new Bounds((lo + hi) / 2, hi - lo);
        }
        /// <summary>
        /// Only positions and triangles are combined here; normals, UVs and colours stay as they
        /// were, while Unity's CombineMeshes also merges those vertex attributes.
        /// </summary>
        public void CombineMeshes(CombineInstance[] parts)
        {
            var points = new List<Vector3>(); var tris = new List<int>();
            foreach (var p in parts)
            {
                tris.AddRange(p.mesh.triangles.Select(i => i + points.Count));
                points.AddRange(p.mesh.vertices.Select(p.transform.MultiplyPoint3x4));
            }
            vertices = points.ToArray(); triangles = tris.ToArray(); RecalculateBounds();
        }
        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            m.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - .5f, (i >> 1 & 1) - .5f, (i >> 2 & 1) - .5f)).ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateBounds();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public LightShadows shadows { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; }
    }

    public class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public float farClipPlane { get; set; } = 1000;
    }

    public class Animator : Behaviour { }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public float[] samples { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, length = lengthSamples / (float)(channels * frequency), samples = new float[lengthSamples] };
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, samples, offset, data.Length); return true; }
    }

    public class AudioSource : Behaviour
    {
        /// Every clip played on this source, with its volume scale, in order.
        public readonly List<(AudioClip clip, float volume)> played = new();
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float volume { get; set; } = 1;
        public bool isPlaying { get; private set; }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1) { played.Add((clip, volumeScale)); isPlaying = true; }
        public void Stop() => isPlaying = false;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000;
        public float lowpassResonanceQ { get; set; } = 1;
    }

    public static class Graphics
    {
        /// Runs the buffer's commands at once; the stand-in has nothing to draw them on.
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) => buffer.commands.Clear();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual }
    public enum RenderQueue { Transparent = 3000 }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void Begin(Camera camera) => beginCameraRendering?.Invoke(default, camera);
    }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public class CommandBuffer
    {
        internal readonly List<string> commands = new();
        public string name { get; set; }
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void SetRenderTarget(RenderTexture target) => commands.Add("target");
        public void ClearRenderTarget(bool depth, bool color, Color background) => commands.Add("clear");
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 projection) => commands.Add("matrices");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => commands.Add("draw");
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDRenderPipelineAsset : RenderPipelineAsset { }

    public static class HDMaterial
    {
        /// Sets the keywords that the surface settings call for.
        public static bool ValidateMaterial(Material material)
        {
            // Only these two keywords are handled, each only for a stored float of exactly 1;
            // HDRP's ValidateMaterial sets up all keywords and passes from the material's
            // properties.
            bool Set(string p) => material.values.TryGetValue(p, out var v) && v is float f && f == 1;
            if (Set("_SurfaceType")) material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (Set("_EnableFogOnTransparent")) material.EnableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
            return true;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
            public bool performed { get; }
            public CallbackContext(bool performed) => this.performed = performed;
        }
    }

    public class KeyControl
    {
        public bool isPressed { get; set; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new();
        public KeyControl rKey { get; } = new();
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public void SetTextWithoutNotify(string value) => text = value;
    }
}
