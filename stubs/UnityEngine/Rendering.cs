// Stand-in for the Unity engine: meshes, renderers, cameras, materials and textures as plain data holders (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
    [Flags]
    public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
}

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>();
        public Mesh() { name = ""; }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        int[] m_triangles = Array.Empty<int>();
        // as in the engine, setting the triangles recalculates the bounds
        public int[] triangles { get => (int[])m_triangles.Clone(); set { m_triangles = (int[])(value ?? Array.Empty<int>()).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public int vertexCount => m_vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        // the world box around the mesh's bounds placed by a transform
        internal Bounds Placed(Transform t)
        {
            var b = new Bounds(t.TransformPoint(bounds.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
        public void Clear() { m_vertices = Array.Empty<Vector3>(); m_triangles = Array.Empty<int>(); bounds = default; normals = Array.Empty<Vector3>(); uv = Array.Empty<Vector2>(); colors = Array.Empty<Color>(); }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        // each vertex: the normalized sum of its triangles' face normals
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns sharedMesh itself; in Unity reading mesh gives the filter its own copy of a
        /// shared mesh, so edits here reach every filter sharing it.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Renderer : Component
    {
        Material[] m_materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        /// <summary>
        /// Gives the shared Material objects in a copied array; Unity instead makes copies of the
        /// materials for this renderer.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Transform probeAnchor { get; set; }
        /// <summary>
        /// Only enabled and active here; in Unity isVisible is true when some camera sees the
        /// renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        /// <summary>
        /// A zero-size box at the position, and a set is ignored; Unity gives the world box of what
        /// is drawn and keeps a set bounds.
        /// </summary>
        public virtual Bounds bounds { get => new Bounds(transform.position, Vector3.zero); set { } }
    }

    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m == null ? new Bounds(transform.position, Vector3.zero) : m.Placed(transform);
            }
            set { }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public partial class LineRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }

    public partial class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static void WarmupAllShaders() { }
    }

    public partial class Material : Object
    {
        readonly Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; foreach (var kv in source.m_textures) m_textures[kv.Key] = kv.Value; name = source.name; }
        public Shader shader { get; set; }
        public Texture GetTexture(int nameID) => m_textures.TryGetValue(nameID, out Texture t) ? t : null;
        public int[] GetTexturePropertyNameIDs() => m_textures.Keys.ToArray();
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R16 = 9, DXT1 = 10, DXT5 = 12, RGBAHalf = 17, RGBAFloat = 20, BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual bool isReadable => false;
        public int mipmapCount { get; protected set; } = 1;
        public Experimental.Rendering.GraphicsFormat graphicsFormat { get; protected set; }
    }

    public partial class Texture2D : Texture
    {
        Color[] m_pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_pixels = new Color[width * height];
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }
        public Texture2D(int width, int height, Experimental.Rendering.GraphicsFormat format, Experimental.Rendering.TextureCreationFlags flags)
            : this(width, height, TextureFormat.RGBA32, (flags & Experimental.Rendering.TextureCreationFlags.MipChain) != 0)
        {
            graphicsFormat = format;
        }
        public TextureFormat format { get; private set; }
        bool m_readable = true;
        public override bool isReadable => m_readable;
        /// <summary>
        /// Works whether or not isReadable is still true; Unity throws for a texture that is not
        /// readable.
        /// </summary>
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = m_pixels[(y + j) * width + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) m_pixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }
        /// <summary>
        /// Apply does nothing here, and Apply with makeNoLongerReadable only clears isReadable and
        /// keeps the pixels; Unity uploads the pixels to the GPU and frees the CPU copy when asked.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_readable = false; }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; set; }
        /// <summary>
        /// Always true here; Unity returns false when the texture cannot be created.
        /// </summary>
        public bool Create() => true;
    }

    public sealed partial class MaterialPropertyBlock { }

    public partial class Graphics
    {
        /// <summary>
        /// Only the null check happens here; nothing is queued for drawing as Unity would.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        }
        /// <summary>
        /// Only a Texture2D to Texture2D copy does anything here, through the pixel arrays; other
        /// pairs, such as render textures, copy nothing, unlike Unity.
        /// </summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is Texture2D s && dst is Texture2D d) d.SetPixels(s.GetPixels());
        }
        // a region of mip 0; the stand-in's textures keep one pixel array, which is copied
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (src is Texture2D s && dst is Texture2D d) d.SetPixels(dstX, dstY, srcWidth, srcHeight, s.GetPixels(srcX, srcY, srcWidth, srcHeight));
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public partial class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first active, enabled camera; Unity returns the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public float[] layerCullDistances { get; set; } = new float[32];
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float fieldOfView { get; set; } = 60f;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool allowHDR { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        /// <summary>
        /// Does nothing; Unity renders the camera's view once.
        /// </summary>
        public void Render() { }
        public void CopyFrom(Camera other)
        {
            targetTexture = other.targetTexture; cullingMask = other.cullingMask; layerCullDistances = (float[])other.layerCullDistances.Clone();
            farClipPlane = other.farClipPlane; nearClipPlane = other.nearClipPlane; fieldOfView = other.fieldOfView;
            backgroundColor = other.backgroundColor; clearFlags = other.clearFlags; allowHDR = other.allowHDR; useOcclusionCulling = other.useOcclusionCulling;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }
    public partial class LODGroup : Component
    {
        LOD[] m_lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void RecalculateBounds() { }
    }

    public partial class Sprite : Object { }
    public partial class SpriteRenderer : Renderer
    {
    }

    // Particle systems keep their state (playing, paused, emission, the modules' references); nothing is simulated.
    public partial class ParticleSystem : Component
    {
        internal bool m_playing = true, m_paused, m_loop = true, m_emit = true;
        internal float m_rateMultiplier = 1f;
        internal readonly List<ParticleSystem> m_subEmitters = new List<ParticleSystem>();
        internal readonly List<Component> m_triggerColliders = new List<Component>();
        internal readonly List<Transform> m_collisionPlanes = new List<Transform>();
        internal MeshRenderer m_shapeMeshRenderer;
        internal SkinnedMeshRenderer m_shapeSkinnedMeshRenderer;
        internal SpriteRenderer m_shapeSpriteRenderer;

        public bool isPlaying => m_playing && !m_paused;
        public bool isPaused => m_paused;
        public int particleCount { get; internal set; }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) { p.m_playing = true; p.m_paused = false; } }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) if (p.m_playing) p.m_paused = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) { p.m_playing = false; p.m_paused = false; } }
        public void Emit(int count) => particleCount += count;
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) p.particleCount = 0; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public partial struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
        }
        public partial struct EmissionModule
        {
            readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_emit; set => m_ps.m_emit = value; }
            public float rateOverTimeMultiplier { get => m_ps.m_rateMultiplier; set => m_ps.m_rateMultiplier = value; }
        }
        public partial struct ShapeModule
        {
            readonly ParticleSystem m_ps;
            internal ShapeModule(ParticleSystem ps) { m_ps = ps; }
            public MeshRenderer meshRenderer { get => m_ps.m_shapeMeshRenderer; set => m_ps.m_shapeMeshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => m_ps.m_shapeSkinnedMeshRenderer; set => m_ps.m_shapeSkinnedMeshRenderer = value; }
            public SpriteRenderer spriteRenderer { get => m_ps.m_shapeSpriteRenderer; set => m_ps.m_shapeSpriteRenderer = value; }
        }
        public partial struct SubEmittersModule
        {
            readonly ParticleSystem m_ps;
            internal SubEmittersModule(ParticleSystem ps) { m_ps = ps; }
            public int subEmittersCount => m_ps.m_subEmitters.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => m_ps.m_subEmitters[index];
        }
        public partial struct TriggerModule
        {
            readonly ParticleSystem m_ps;
            internal TriggerModule(ParticleSystem ps) { m_ps = ps; }
            public int colliderCount => m_ps.m_triggerColliders.Count;
            public Component GetCollider(int index) => m_ps.m_triggerColliders[index];
        }
        public partial struct CollisionModule
        {
            readonly ParticleSystem m_ps;
            internal CollisionModule(ParticleSystem ps) { m_ps = ps; }
            public int planeCount => m_ps.m_collisionPlanes.Count;
            public Transform GetPlane(int index) => m_ps.m_collisionPlanes[index];
        }
    }

    public partial class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { }
    }
    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
        public float speed { get; set; } = 1f;
        public bool GetBool(string name) => m_bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) => m_bools[name] = value;
        // steps the animator by deltaTime; the stand-in has no states to advance
        public void Update(float deltaTime) { }
    }
}
