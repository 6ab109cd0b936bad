// Stand-in for Unity: renderers, meshes, materials, shaders, textures keeping their pixels, sprites, cameras,
// lights and lines. They hold their values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Materials and property blocks share one name-to-value store. Renderers turn each subclass's
    /// local box into world bounds. Textures keep a row-major colour array, which Graphics.Blit and
    /// ReadPixels copy between through RenderTexture.active.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> ByName = new();
        /// <summary>
        /// Any name gives a shader, created and cached on first use. Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => ByName.TryGetValue(name, out var s) ? s : ByName[name] = new Shader { name = name };
    }

    // Named values, shared by materials and property blocks.
    public class PropertySet
    {
        internal readonly Dictionary<string, object> _p = new();
        internal T Get<T>(string n, T def) => _p.TryGetValue(n, out var v) && v is T t ? t : def;
        public void SetColor(string name, Color value) => _p[name] = value;
        public void SetFloat(string name, float value) => _p[name] = value;
        public void SetTexture(string name, Texture value) => _p[name] = value;
        public Color GetColor(string name) => Get(name, _p.TryGetValue(name, out var v) && v is Vector4 q ? (Color)q : default);
        public float GetFloat(string name) => Get(name, 0f);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }

    public class MaterialPropertyBlock : PropertySet
    {
        public void Clear() => _p.Clear();
    }

    public class Material : Object
    {
        private static readonly string[] Standard = { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_BumpMap", "_Glossiness", "_Metallic", "_Cutoff" };
        internal readonly PropertySet _props = new();
        private readonly HashSet<string> _keywords = new();
        public Shader shader { get; set; }
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : "";
            _props.SetColor("_Color", Color.white);
            _props.SetColor("_EmissionColor", Color.black);
            foreach (var p in Standard) if (!_props._p.ContainsKey(p)) _props._p[p] = p.EndsWith("Map") || p.EndsWith("Tex") ? null : 0f;
        }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat._props._p) _props._p[kv.Key] = kv.Value;
            _keywords.UnionWith(mat._keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// The standard names are true for every material built from a shader, whatever the shader
        /// is. Unity answers from the shader's own properties.
        /// </summary>
        public bool HasProperty(string name) => _props._p.ContainsKey(name);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void SetColor(string name, Color value) => _props.SetColor(name, value);
        public Color GetColor(string name) => _props.GetColor(name);
        public void SetFloat(string name, float value) => _props.SetFloat(name, value);
        public float GetFloat(string name) => _props.GetFloat(name);
        public void SetTexture(string name, Texture value) => _props.SetTexture(name, value);
        public Texture GetTexture(string name) => _props.GetTexture(name);
    }

    public class Mesh : Object
    {
        private Vector3[] _v = new Vector3[0];
        private List<int[]> _subs = new() { new int[0] };
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set { _v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => _subs.SelectMany(s => s).ToArray(); set { _subs.Clear(); _subs.Add((int[])value.Clone()); RecalculateBounds(); } }
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(new int[0]); while (_subs.Count > value && _subs.Count > 1) _subs.RemoveAt(_subs.Count - 1); }
        }
        public uint GetIndexCount(int submesh) => (uint)_subs[submesh].Length;
        public void SetTriangles(int[] triangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _subs[submesh] = (int[])triangles.Clone(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }
        public void Clear() { _v = new Vector3[0]; _subs.Clear(); _subs.Add(new int[0]); normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; bounds = default; }
        internal void CopyFrom(Mesh m)
        {
            _v = m.vertices; _subs.Clear(); _subs.AddRange(m._subs.Select(s => (int[])s.Clone()));
            normals = m.normals; uv = m.uv; colors = m.colors; bounds = m.bounds;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh gives the shared mesh itself, with no copy. Unity's getter gives this
        /// filter its own instance.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        private bool _instanced;
        private MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// This is true whenever the renderer is enabled and its object active. Unity's isVisible
        /// depends on whether any camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])(value ?? new Material[0]).Clone(); }
        // As in Unity, reading material(s) gives this renderer its own copies.
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }
        private void Instance()
        {
            if (_instanced) return;
            _instanced = true;
            for (int i = 0; i < _mats.Length; i++) if (_mats[i]) _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" };
        }
        internal virtual Bounds LocalBoundsOf() => new(Vector3.zero, Vector3.zero);
        internal virtual Transform BoundsSpace => transform;
        /// <summary>
        /// Assigned values are dropped here, except in SkinnedMeshRenderer. Unity's setter
        /// overrides the renderer's bounds.
        /// </summary>
        public virtual Bounds localBounds { get => LocalBoundsOf(); set { } }
        public Bounds bounds
        {
            get
            {
                var lb = localBounds; var m = BoundsSpace.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.Clear(); if (_block != null) foreach (var kv in _block._p) properties._p[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            if (properties != null) foreach (var kv in properties._p) _block._p[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBoundsOf() { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : default; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds? _local;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Transform BoundsSpace => rootBone ? rootBone : transform;
        public override Bounds localBounds { get => _local ?? (sharedMesh ? sharedMesh.bounds : default); set => _local = value; }
        /// <summary>
        /// This copies the shared mesh as it is, without posing it by bones, and the scale flag is
        /// ignored. Unity bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh) { if (sharedMesh) mesh.CopyFrom(sharedMesh); }
        public void BakeMesh(Mesh mesh, bool useScale) => BakeMesh(mesh);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBoundsOf() => sprite ? sprite.bounds : default;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _pos = new Vector3[0];
        public int positionCount { get => _pos.Length; set => Array.Resize(ref _pos, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _pos[index] = position;
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; Array.Copy(positions, _pos, positions.Length); }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool generateLightingData { get; set; }
        public LineTextureMode textureMode { get; set; }
        internal override Bounds LocalBoundsOf()
        {
            if (_pos.Length == 0) return default;
            var b = new Bounds(_pos[0], Vector3.zero);
            foreach (var p in _pos) b.Encapsulate(useWorldSpace ? transform.InverseTransformPoint(p) : p);
            return b;
        }
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Texture : Object
    {
        internal int _w, _h;
        internal Color[] _px = new Color[0];
        public virtual int width { get => _w; set { _w = value; Array.Resize(ref _px, _w * _h); } }
        public virtual int height { get => _h; set { _h = value; Array.Resize(ref _px, _w * _h); } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal void Size(int w, int h) { _w = Math.Max(0, w); _h = Math.Max(0, h); _px = new Color[_w * _h]; }
        internal Color Sample(int x, int y) => _w == 0 || _h == 0 ? Color.clear : _px[Math.Clamp(y, 0, _h - 1) * _w + Math.Clamp(x, 0, _w - 1)];
        // Nearest-pixel copy of the whole of src onto this texture.
        internal void CopyFrom(Texture src)
        {
            for (int y = 0; y < _h; y++)
                for (int x = 0; x < _w; x++)
                    _px[y * _w + x] = src.Sample(x * src._w / Math.Max(1, _w), y * src._h / Math.Max(1, _h));
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Size(width, height); format = textureFormat; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        private static Texture2D Solid(string n, Color c) { var t = new Texture2D(4, 4) { name = n }; Array.Fill(t._px, c); return t; }
        public static Texture2D whiteTexture => _white ??= Solid("UnityWhite", Color.white);
        public Color[] GetPixels() => (Color[])_px.Clone();
        public void SetPixels(Color[] colors) { if (colors.Length != _px.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, _px, colors.Length); }
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge, whatever wrapMode is. Unity
        /// repeats them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => Sample(x, y);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = color; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        // Copies from the active RenderTexture.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var src = RenderTexture.active;
            if (!src) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, src.Sample((int)source.x + i, (int)source.y + j));
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Size(width, height); this.depth = depth; this.format = format; }
        /// <summary>
        /// Each call makes a new, cleared texture, and release does nothing. Unity may hand back a
        /// pooled texture with old contents.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        // As in Unity, the destination becomes the active render target.
        public static void Blit(Texture source, RenderTexture dest) { if (source && dest) dest.CopyFrom(source); RenderTexture.active = dest; }
        // A shader pass is not run: nothing changes.
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (!texture) return null;
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 16;
        public Material material { get; set; }
        /// <summary>
        /// This always reports true, unlike Unity, which checks the font's glyphs.
        /// </summary>
        public bool HasCharacter(char c) => true;
    }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> Cameras = new();
        public Camera() { Cameras.Add(this); }
        // The first enabled camera tagged MainCamera on an active object, or null.
        public static Camera main { get { Cameras.RemoveAll(c => c._destroyed); return Cameras.FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera")); } }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        private List<Keyframe> _k;
        public AnimationCurve(params Keyframe[] keys) { _k = keys.OrderBy(k => k.time).ToList(); }
        public Keyframe[] keys { get => _k.ToArray(); set => _k = value.OrderBy(k => k.time).ToList(); }
        public int length => _k.Count;
        public Keyframe this[int index] => _k[index];
        /// <summary>
        /// The tangents stay zero, so this curve's keys equal EaseInOut's. Unity sets both tangents
        /// to the slope, for example 2 for Linear(0, 0, 2, 4).
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new(Color.white, 0f), new(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new(1f, 0f), new(1f, 1f) };
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
}
