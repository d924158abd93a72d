// Stand-in for Unity's rendering types: meshes, shaders, materials, textures (sized from the PNG header),
// property blocks per material slot, renderers, lights, particle systems and the animator. They store
// what is set; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Mesh : Object
    {
        readonly List<int[]> submeshes = new List<int[]>();
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (triangles.Any(i => i < 0 || i >= vertices.Length)) throw new ArgumentException("Triangle index out of range");
            submeshes[submesh] = triangles;
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        /// <summary>
        /// An empty body: Unity computes tangents from the normals and UVs here.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        internal readonly HashSet<string> properties = new HashSet<string>();
        internal Shader(string name, params string[] props) { this.name = name; properties.UnionWith(props); }
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name yields a shader with the same fixed property list, so this never returns
            // null, as Unity does for a shader it cannot find.
            if (!found.TryGetValue(name, out var s))
                found[name] = s = new Shader(name, "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap");
            return s;
        }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// Format and mip chain are ignored; only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>Takes the size from the PNG's IHDR chunk; anything else is refused.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unlike Unity, which also decodes JPEG and stores the pixels, only a PNG is accepted
            // and only its width and height are read.
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
        /// <summary>
        /// Only the readable flag changes; there are no pixels to upload, as Unity does.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public class Material : Object
    {
        public Shader shader;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public bool HasProperty(string n) => shader && shader.properties.Contains(n);
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out var v) ? (Color)v : default;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => values.TryGetValue(n, out var v) ? (Texture)v : null;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class MaterialPropertyBlock
    {
        /// <summary>
        /// A block here stores colors only.
        /// </summary>
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string n, Color c) => colors[n] = c;
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : default;
        public void Clear() => colors.Clear();
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        List<Dictionary<string, Color>> blocks = new List<Dictionary<string, Color>>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            block.Clear();
            if (materialIndex < blocks.Count && blocks[materialIndex] != null)
                foreach (var kv in blocks[materialIndex]) block.colors[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            while (blocks.Count <= materialIndex) blocks.Add(null);
            blocks[materialIndex] = new Dictionary<string, Color>(block.colors);
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public class Animator : Behaviour { }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        MinMaxGradient start = new MinMaxGradient(Color.white, Color.white);
        public MainModule main => new MainModule(this);
        /// <summary>
        /// Only the isPlaying flag is set; nothing is emitted or simulated as in Unity.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            isPlaying = true;
            if (withChildren)
                foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps.isPlaying = true;
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem s) { system = s; }
            public MinMaxGradient startColor { get => system.start; set => system.start = value; }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }
    }
}
