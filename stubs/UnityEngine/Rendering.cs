// Stand-in for Unity: renderers, meshes, materials, shaders, textures keeping their pixels, sprites, cameras,
// lights, lines and particle systems. They hold their values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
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
    public enum LineAlignment { View, TransformZ }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> ByName = new();
        private static readonly Dictionary<string, int> Ids = new();
        internal static readonly List<string> IdNames = new();
        public static Shader Find(string name) => ByName.TryGetValue(name, out var s) ? s : ByName[name] = new Shader { name = name };
        public static int PropertyToID(string name) { if (!Ids.TryGetValue(name, out int id)) { id = Ids[name] = IdNames.Count; IdNames.Add(name); } return id; }
        internal static string NameOf(int id) => id >= 0 && id < IdNames.Count ? IdNames[id] : "";
        public int renderQueue { get; set; } = 2000;
        public bool isSupported => true;
    }

    // Named values, shared by materials and property blocks.
    public class PropertySet
    {
        internal readonly Dictionary<string, object> _p = new();
        internal T Get<T>(string n, T def) => _p.TryGetValue(n, out var v) && v is T t ? t : def;
        public void SetColor(string name, Color value) => _p[name] = value;
        public void SetColor(int nameID, Color value) => _p[Shader.NameOf(nameID)] = value;
        public void SetFloat(string name, float value) => _p[name] = value;
        public void SetFloat(int nameID, float value) => _p[Shader.NameOf(nameID)] = value;
        public void SetInt(string name, int value) => _p[name] = (float)value;
        public void SetInt(int nameID, int value) => _p[Shader.NameOf(nameID)] = (float)value;
        public void SetVector(string name, Vector4 value) => _p[name] = value;
        public void SetVector(int nameID, Vector4 value) => _p[Shader.NameOf(nameID)] = value;
        public void SetTexture(string name, Texture value) => _p[name] = value;
        public void SetTexture(int nameID, Texture value) => _p[Shader.NameOf(nameID)] = value;
        public Color GetColor(string name) => Get(name, _p.TryGetValue(name, out var v) && v is Vector4 q ? (Color)q : default);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public int GetInt(string name) => (int)Get(name, 0f);
        public Vector4 GetVector(string name) => Get(name, _p.TryGetValue(name, out var v) && v is Color c ? (Vector4)c : default);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
    }

    public class MaterialPropertyBlock : PropertySet
    {
        public bool isEmpty => _p.Count == 0;
        public void Clear() => _p.Clear();
    }

    public class Material : Object
    {
        private static readonly string[] Standard = { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_BumpMap", "_Glossiness", "_Metallic", "_Cutoff" };
        internal readonly PropertySet _props = new();
        private readonly HashSet<string> _keywords = new();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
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
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat._props._p) _props._p[kv.Key] = kv.Value;
            _keywords.UnionWith(mat._keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); _keywords.UnionWith(value ?? new string[0]); } }
        public bool HasProperty(string name) => _props._p.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void SetColor(string name, Color value) => _props.SetColor(name, value);
        public void SetColor(int nameID, Color value) => _props.SetColor(nameID, value);
        public Color GetColor(string name) => _props.GetColor(name);
        public Color GetColor(int nameID) => _props.GetColor(nameID);
        public void SetFloat(string name, float value) => _props.SetFloat(name, value);
        public void SetFloat(int nameID, float value) => _props.SetFloat(nameID, value);
        public float GetFloat(string name) => _props.GetFloat(name);
        public float GetFloat(int nameID) => _props.GetFloat(nameID);
        public void SetInt(string name, int value) => _props.SetInt(name, value);
        public int GetInt(string name) => _props.GetInt(name);
        public void SetVector(string name, Vector4 value) => _props.SetVector(name, value);
        public Vector4 GetVector(string name) => _props.GetVector(name);
        public void SetTexture(string name, Texture value) => _props.SetTexture(name, value);
        public void SetTexture(int nameID, Texture value) => _props.SetTexture(nameID, value);
        public Texture GetTexture(string name) => _props.GetTexture(name);
        public Texture GetTexture(int nameID) => _props.GetTexture(nameID);
        public void SetTextureOffset(string name, Vector2 value) { }
        public void SetTextureScale(string name, Vector2 value) { }
    }

    public class Mesh : Object
    {
        private Vector3[] _v = new Vector3[0];
        private List<int[]> _subs = new() { new int[0] };
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set { _v = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount => _v.Length;
        public int[] triangles { get => _subs.SelectMany(s => s).ToArray(); set { _subs.Clear(); _subs.Add((int[])value.Clone()); RecalculateBounds(); } }
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(new int[0]); while (_subs.Count > value && _subs.Count > 1) _subs.RemoveAt(_subs.Count - 1); }
        }
        public int[] GetTriangles(int submesh) => (int[])_subs[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public uint GetIndexCount(int submesh) => (uint)_subs[submesh].Length;
        public void SetTriangles(int[] triangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _subs[submesh] = (int[])triangles.Clone(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void GetVertices(List<Vector3> results) { results.Clear(); results.AddRange(_v); }
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(_v[0], Vector3.zero);
            foreach (var p in _v) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals() => normals = _v.Select(_ => Vector3.up).ToArray();
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        public void Optimize() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Clear() { _v = new Vector3[0]; _subs.Clear(); _subs.Add(new int[0]); normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; bounds = default; }
        internal void CopyFrom(Mesh m)
        {
            _v = m.vertices; _subs.Clear(); _subs.AddRange(m._subs.Select(s => (int[])s.Clone()));
            normals = m.normals; uv = m.uv; colors = m.colors; bounds = m.bounds;
        }
    }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        private bool _instanced;
        private MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int lightmapIndex { get; set; } = -1;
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
        public bool HasPropertyBlock() => _block != null && !_block.isEmpty;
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
        public bool skinnedMotionVectors { get; set; } = true;
        internal override Transform BoundsSpace => rootBone ? rootBone : transform;
        public override Bounds localBounds { get => _local ?? (sharedMesh ? sharedMesh.bounds : default); set => _local = value; }
        public void BakeMesh(Mesh mesh) { if (sharedMesh) mesh.CopyFrom(sharedMesh); }
        public void BakeMesh(Mesh mesh, bool useScale) => BakeMesh(mesh);
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalBoundsOf() => sprite ? sprite.bounds : default;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _pos = new Vector3[0];
        public int positionCount { get => _pos.Length; set => Array.Resize(ref _pos, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _pos[index] = position;
        public Vector3 GetPosition(int index) => _pos[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; Array.Copy(positions, _pos, positions.Length); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, _pos.Length); Array.Copy(_pos, positions, n); return n; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new();
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool generateLightingData { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        internal override Bounds LocalBoundsOf()
        {
            if (_pos.Length == 0) return default;
            var b = new Bounds(_pos[0], Vector3.zero);
            foreach (var p in _pos) b.Encapsulate(useWorldSpace ? transform.InverseTransformPoint(p) : p);
            return b;
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new();
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public void Clear() { }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }
    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public int lodCount => _lods.Length;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }

    public class Texture : Object
    {
        internal int _w, _h;
        internal Color[] _px = new Color[0];
        public virtual int width { get => _w; set { _w = value; Array.Resize(ref _px, _w * _h); } }
        public virtual int height { get => _h; set { _h = value; Array.Resize(ref _px, _w * _h); } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public Vector2 texelSize => new(1f / Math.Max(1, _w), 1f / Math.Max(1, _h));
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
        private static Texture2D _white, _black, _gray;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public bool isReadable => true;
        public int mipmapCount => 1;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Size(width, height); format = textureFormat; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        private static Texture2D Solid(string n, Color c) { var t = new Texture2D(4, 4) { name = n }; Array.Fill(t._px, c); return t; }
        public static Texture2D whiteTexture => _white ??= Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => _black ??= Solid("UnityBlack", Color.black);
        public static Texture2D grayTexture => _gray ??= Solid("UnityGrey", Color.gray);
        public Color[] GetPixels() => (Color[])_px.Clone();
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = Sample(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() => _px.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) { if (colors.Length != _px.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, _px, colors.Length); }
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public Color GetPixel(int x, int y) => Sample(x, y);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = color; }
        public Color GetPixelBilinear(float u, float v) => Sample((int)(u * _w), (int)(v * _h));
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int width, int height) { Size(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Reinitialize(width, height); }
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

    public static class ImageConversion
    {
        // Reads the size from a PNG header; the pixels stay blank.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') { tex.Reinitialize(8, 8); return data != null && data.Length > 0; }
            int W(int o) => (data[o] << 24) | (data[o + 1] << 16) | (data[o + 2] << 8) | data[o + 3];
            tex.Reinitialize(W(16), W(20));
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex) => new byte[0];
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Size(width, height); this.depth = depth; this.format = format; }
        public static RenderTexture GetTemporary(int width, int height) => new(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { if (source && dest) dest.CopyFrom(source); }
        // A shader pass is not run: nothing changes.
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void CopyTexture(Texture src, Texture dst) { if (src && dst) dst.CopyFrom(src); }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public Bounds bounds => new(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (!texture) return null;
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border);
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 16;
        public bool dynamic => true;
        public Material material { get; set; }
        public bool HasCharacter(char c) => true;
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new(fontname) { fontSize = size };
        public static string[] GetOSInstalledFontNames() => new string[0];
    }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> Cameras = new();
        public Camera() { Cameras.Add(this); }
        // The first enabled camera tagged MainCamera on an active object, or null.
        public static Camera main { get { Cameras.RemoveAll(c => c._destroyed); return Cameras.FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera")); } }
        public static Camera current => main;
        public static Camera[] allCameras => Cameras.Where(c => c && c.enabled && c.gameObject.activeInHierarchy).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;
        private float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            if (orthographic) return new Vector3(l.x / (orthographicSize * aspect) * 0.5f + 0.5f, l.y / orthographicSize * 0.5f + 0.5f, l.z);
            float z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(l.x / (z * TanHalf * aspect) * 0.5f + 0.5f, l.y / (z * TanHalf) * 0.5f + 0.5f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float x = (v.x - 0.5f) * 2f, y = (v.y - 0.5f) * 2f;
            var l = orthographic ? new Vector3(x * orthographicSize * aspect, y * orthographicSize, v.z) : new Vector3(x * v.z * TanHalf * aspect, y * v.z * TanHalf, v.z);
            return transform.TransformPoint(l);
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z));
        public Vector3 ScreenToViewportPoint(Vector3 p) => new(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Ray ViewportPointToRay(Vector3 v) { var o = transform.position; return new Ray(o, ViewportToWorldPoint(new Vector3(v.x, v.y, 1f)) - o); }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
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
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key) { _k.Add(key); _k = _k.OrderBy(k => k.time).ToList(); return _k.IndexOf(key); }
        // Smooth between keys (tangents ignored), clamped at the ends.
        public float Evaluate(float time)
        {
            if (_k.Count == 0) return 0f;
            if (time <= _k[0].time) return _k[0].value;
            for (int i = 1; i < _k.Count; i++)
                if (time <= _k[i].time)
                {
                    var a = _k[i - 1]; var b = _k[i];
                    return Mathf.SmoothStep(a.value, b.value, Mathf.InverseLerp(a.time, b.time, time));
                }
            return _k[_k.Count - 1].value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new(Color.white, 0f), new(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new(1f, 0f), new(1f, 1f) };
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Pick(colorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            c.a = Pick(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), time).x;
            return c;
        }
        private Vector4 Pick((float t, Vector4 v)[] keys, float time)
        {
            if (keys.Length == 0) return Vector4.one;
            if (time <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].t)
                {
                    if (mode == GradientMode.Fixed) return keys[i].v;
                    float f = Mathf.InverseLerp(keys[i - 1].t, keys[i].t, time);
                    return keys[i - 1].v * (1f - f) + keys[i].v * f;
                }
            return keys[keys.Length - 1].v;
        }
    }
}
