// Stand-in for the Unity engine: textures, sprites, materials, shaders, meshes, renderers, lights, particles and
// cameras. Nothing is rendered: pixels and values are held so they can be read. Written from the plug-ins' calls;
// not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum LightType { Point = 2 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Cone = 4 }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }

        internal Color[] pixels = new Color[0];

        internal Color Sample(int x, int y)
        {
            if (width <= 0 || height <= 0) return Color.clear;
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        internal void Allocate(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Allocate(width, height);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.804f, 0.804f, 0.804f, 1f);
        }

        public Color GetPixel(int x, int y) => Sample(x, y);

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public void Apply() { }

        public bool Reinitialize(int w, int h)
        {
            Allocate(w, h);
            return true;
        }

        /// <summary>Copies pixels from the active render texture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            // With no active render texture nothing is copied here, unlike Unity, which then reads
            // from the screen.
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    SetPixel(destX + x, destY + y, src.Sample((int)source.x + x, (int)source.y + y));
                }
            }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) { Allocate(width, height); }

        /// <summary>
        /// Always returns a new texture, unlike Unity, which may hand back a pooled one; format and
        /// readWrite are ignored.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.isDestroyed = true; }

        internal void CopyFrom(Texture source)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Uses nearest sampling whatever the source's filterMode, unlike Unity's Blit,
                    // which samples through a shader with the texture's filtering; for example, a
                    // source 4 pixels wide copied into 2 reads columns 0 and 2.
                    int sx = source.width == width ? x : x * source.width / Math.Max(1, width);
                    int sy = source.height == height ? y : y * source.height / Math.Max(1, height);
                    pixels[y * width + x] = source.Sample(sx, sy);
                }
            }
        }
    }

    public static partial class Graphics
    {
        /// <summary>Copies the source texture into the destination render texture (nearest sampling).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            dest.CopyFrom(source);
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public static partial class ImageConversion
    {
        /// <summary>Decodes PNG/JPG bytes into the texture, resizing it; rows are stored bottom-up.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try
            {
                img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch
            {
                return false;
            }
            tex.Reinitialize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.SetPixel(x, y, new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f));
                }
            }
            return true;
        }

        /// <summary>
        /// markNonReadable is ignored, so the pixels stay readable, unlike Unity, where true drops
        /// the CPU copy.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => LoadImage(tex, data);
    }

    public sealed partial class Shader : Object
    {
        /// <summary>
        /// Only these names are found and any other name gives null, unlike Unity, which finds any
        /// shader included in the build.
        /// </summary>
        private static readonly string[] known = { "Standard", "Unlit/Color", "Hopoo Games/Deferred/Standard" };

        public static Shader Find(string name) => Array.IndexOf(known, name) >= 0 ? new Shader { name = name } : null;
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
            // These four properties exist on every material whatever its shader, so HasProperty is
            // true for them, unlike Unity, where the properties come from the shader.
            properties["_Color"] = Color.white;
            properties["_EmColor"] = Color.black;
            properties["_EmissionColor"] = Color.black;
            properties["_MainTex"] = null;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
            renderQueue = source.renderQueue;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        public void EnableKeyword(string k) => keywords.Add(k);
    }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed partial class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); }
        }

        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            // Each normal is the normalized vertex position rather than being computed from the
            // triangles as in Unity, so only shapes centred on the origin get outward normals.
            normals = verts.Select(v => v.normalized).ToArray();
        }

        /// <summary>Merges the given meshes, moving each one's vertices by its matrix when asked.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            // mergeSubMeshes is ignored and only vertices and triangles are merged, while normals
            // are left as they were.
            var all = new List<Vector3>();
            var tris = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                int offset = all.Count;
                foreach (Vector3 v in ci.mesh.verts) all.Add(useMatrices ? ci.transform.MultiplyPoint3x4(v) : v);
                foreach (int t in ci.mesh.triangles) tris.Add(t + offset);
            }
            vertices = all.ToArray();
            triangles = tris.ToArray();
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        private bool enabledFlag = true;
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>
        /// Returns the shared material itself, unlike Unity, which gives this renderer its own copy
        /// on first access, so changes made through this property reach every renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The mesh bounds placed in the world by this object's transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                Bounds local = m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var result = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    result.Encapsulate(transform.TransformPoint(corner));
                }
                return result;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        protected override Mesh BoundsMesh => sharedMesh;
    }

    public partial class TrailRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public partial class Camera : Behaviour
    {
        /// <summary>The first enabled camera in the scene, or null when none exists.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();
    }


    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public partial struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // Module values live on the system; the module structs only point at it, as in the engine.
        internal float startLifetimeValue = 5f, startSpeedValue = 5f, startSizeValue = 1f, rateOverTimeValue = 10f, angleValue = 25f, radiusValue = 1f;
        internal Color startColorValue = Color.white;
        internal int maxParticlesValue = 1000;
        internal ParticleSystemSimulationSpace simulationSpaceValue;
        internal ParticleSystemShapeType shapeTypeValue = ParticleSystemShapeType.Cone;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public partial struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            /// <summary>
            /// Only the constant is kept, so the curve and random modes of Unity's MinMaxCurve are
            /// lost, and MinMaxGradient likewise keeps one colour.
            /// </summary>
            public MinMaxCurve startLifetime { get => ps.startLifetimeValue; set => ps.startLifetimeValue = value.constant; }
            public MinMaxCurve startSpeed { get => ps.startSpeedValue; set => ps.startSpeedValue = value.constant; }
            public MinMaxCurve startSize { get => ps.startSizeValue; set => ps.startSizeValue = value.constant; }
            public MinMaxGradient startColor { get => ps.startColorValue; set => ps.startColorValue = value.color; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpaceValue; set => ps.simulationSpaceValue = value; }
            public int maxParticles { get => ps.maxParticlesValue; set => ps.maxParticlesValue = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTimeValue; set => ps.rateOverTimeValue = value.constant; }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystemShapeType shapeType { get => ps.shapeTypeValue; set => ps.shapeTypeValue = value; }
            public float angle { get => ps.angleValue; set => ps.angleValue = value; }
            public float radius { get => ps.radiusValue; set => ps.radiusValue = value; }
        }
    }
}
