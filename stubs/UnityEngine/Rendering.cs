/*
 * Stand-in for the Unity engine's renderer and rendering data (UnityEngine.CoreModule and
 * UnityEngine.AssetBundleModule): shaders, materials, textures and render targets holding real
 * data in memory, Graphics.Blit resampling, renderers, LOD groups, cameras, colliders and asset
 * bundles. The stand-in renderer reports Direct3D 11 with async readback. An asset bundle here is
 * plain text, one line per asset: "asset path, shader name". Not the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Linear = 1, sRGB = 2 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderingPath { Forward = 1, DeferredShading = 3 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        internal readonly HashSet<int> properties;
        /// <summary>
        /// Always true here. In Unity this reports whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;

        /// <summary>Stand-in's own entry: declares a shader by name with its properties, as the
        /// game's compiled shaders would.</summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<int>(properties.Select(PropertyToID));
            Known[name] = this;
        }
        public static Shader Find(string name) => Known.TryGetValue(name, out var s) ? s : null;
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public sealed class Material : Object
    {
        Dictionary<int, Color> colors = new Dictionary<int, Color>();
        Dictionary<int, float> floats = new Dictionary<int, float>();
        Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>(), offsets = new Dictionary<int, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            colors = new Dictionary<int, Color>(source.colors); floats = new Dictionary<int, float>(source.floats);
            textures = new Dictionary<int, Texture>(source.textures);
            scales = new Dictionary<int, Vector2>(source.scales); offsets = new Dictionary<int, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public bool HasProperty(int id) => shader != null && shader.properties.Contains(id);
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int id, Color c) => colors[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public float GetFloat(int id) => floats.TryGetValue(id, out var f) ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int id, float f) => floats[id] = f;
        public void SetFloat(string name, float f) => SetFloat(Shader.PropertyToID(name), f);
        public Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int id, Texture t) => textures[id] = t;
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.one;
        public void SetTextureScale(string name, Vector2 v) => scales[Shader.PropertyToID(name)] = v;
        public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.zero;
        public void SetTextureOffset(string name, Vector2 v) => offsets[Shader.PropertyToID(name)] = v;
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = wrapModeV = value; } }
        /// <summary>The texels as the GPU holds them, row by row from the bottom.</summary>
        internal Color32[] texels = new Color32[0];

        /// <summary>Bilinear sample at normalised coordinates, clamped at the edges.</summary>
        internal Color Sample(float u, float v)
        {
            if (width == 0 || height == 0) return Color.clear;
            float x = Mathf.Clamp(u * width - 0.5f, 0, width - 1), y = Mathf.Clamp(v * height - 0.5f, 0, height - 1);
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            float fx = x - x0, fy = y - y0;
            Color Px(int px, int py) => texels[py * width + px];
            Color Mix(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
            return Mix(Mix(Px(x0, y0), Px(x1, y0), fx), Mix(Px(x0, y1), Px(x1, y1), fx), fy);
        }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public int mipmapCount { get; private set; } = 1;
        readonly bool mipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.format = format; this.mipChain = mipChain;
            Reinitialize(width, height);
        }
        public bool Reinitialize(int width, int height)
        {
            this.width = width; this.height = height;
            texels = new Color32[width * height];
            return true;
        }

        Color32[] Readable() => isReadable ? texels : throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        public Color32[] GetPixels32() => (Color32[])Readable().Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != Readable().Length) throw new ArgumentException("Array size must be at least width*height");
            texels = format == TextureFormat.RGB24 ? colors.Select(c => new Color32(c.r, c.g, c.b, 255)).ToArray() : (Color32[])colors.Clone();
        }
        public Color GetPixelBilinear(float u, float v)
        {
            Readable();
            return Sample(wrapModeU == TextureWrapMode.Repeat ? u - (float)Math.Floor(u) : u, wrapModeV == TextureWrapMode.Repeat ? v - (float)Math.Floor(v) : v);
        }
        /// <summary>Copies from the active render target into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture target = RenderTexture.active;
            // With no active render target Unity reads from the screen, whereas this stub throws.
            if (!target) throw new InvalidOperationException("ReadPixels needs an active render target");
            Readable();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < target.width && sy < target.height && dx < width && dy < height)
                        texels[dy * width + dx] = target.texels[sy * target.width + sx];
                }
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // In Unity a texture created with a mip chain reports its full mip count right away.
            // Here mipmapCount stays 1 until Apply is called with updateMipmaps.
            if (updateMipmaps && mipChain) mipmapCount = 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2));
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        internal bool inUse;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width; this.height = height;
            texels = new Color32[width * height];
        }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The pool matches on width and height only, so depth, format and readWrite are
            // ignored. Unity reuses a temporary only when those match as well.
            var t = Pool.FirstOrDefault(p => p && !p.inUse && p.width == width && p.height == height) ?? new RenderTexture(width, height, depth);
            if (!Pool.Contains(t)) Pool.Add(t);
            t.inUse = true;
            return t;
        }
        public static void ReleaseTemporary(RenderTexture t) { if (t) t.inUse = false; }
        /// <summary>Stand-in's own reading: how many temporaries are held and not released.</summary>
        public static int TemporariesInUse => Pool.Count(p => p.inUse);
    }

    public static class Graphics
    {
        /// <summary>Resamples the whole source into the target, bilinearly.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            var pixels = new Color32[dest.width * dest.height];
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
            dest.texels = pixels;
        }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
        public static bool supportsAsyncGPUReadback => true;
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The rect and pivot are ignored and the sprite keeps no reference to the texture. Unity
        /// builds the sprite from that region of the texture with that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }
        /// <summary>Hands out a copy of the array, as the engine does.</summary>
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        /// <summary>World bounds of the mesh that the renderer draws.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                if (!f || !f.sharedMesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = f.sharedMesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        /// <summary>Copies of the levels, renderer arrays included, as the engine hands out.</summary>
        public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers.Clone())).ToArray();
        public void SetLODs(LOD[] value) => lods = value.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers.Clone())).ToArray();
    }

    public sealed class Camera : Behaviour
    {
        public bool allowHDR { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.Forward;
        public RenderingPath actualRenderingPath => renderingPath;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// The base collider returns its transform's position for any point. Unity returns the
        /// nearest point on the collider, or the point itself when it lies inside.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>The nearest point of the box, in world space, or the point itself inside it.</summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 local = m.inverse.MultiplyPoint3x4(position);
            return m.MultiplyPoint3x4(new Bounds(center, size).ClosestPoint(local));
        }
    }

    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, string> assets = new Dictionary<string, string>();

        /// <summary>Reads the stand-in's plain bundle: one "asset path, shader name" a line.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            foreach (string line in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string[] parts = line.Split(',');
                if (parts.Length == 2) bundle.assets[parts[0].Trim().ToLowerInvariant()] = parts[1].Trim();
            }
            return bundle.assets.Count > 0 ? bundle : null;
        }
        public T LoadAsset<T>(string path) where T : Object
        {
            // Only Shader assets load here, and any other type gives null, whereas Unity loads
            // assets of any type. A shader name that has not been declared yet gets a new Shader
            // with three fixed properties.
            if (destroyed || typeof(T) != typeof(Shader) || !assets.TryGetValue(path.ToLowerInvariant(), out string shader)) return null;
            return (T)(Object)(Shader.Find(shader) ?? new Shader(shader, "_MainTex", "_Color", "_PitchitSlopeBias"));
        }
        /// <summary>
        /// The flag is ignored and the bundle is only marked destroyed. Unlike Unity, assets
        /// already loaded from it stay alive even when true is passed.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => destroyed = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}
