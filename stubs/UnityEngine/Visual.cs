// Stand-in for UnityEngine's rendering types (renderers, materials, shaders, textures with a real PNG codec, meshes, lights, sprites, curves, gradients) and UnityEngine.Rendering: property holders that draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat }
    public enum LightType { Spot, Point, Area }
    public enum GradientMode { Blend, Fixed }
    public enum WrapMode { Default = 0, Loop = 2, ClampForever = 8 }
    public enum SpriteMeshType { Tight }
    public enum SkinQuality { Auto = 0 }
    public enum LineTextureMode { Stretch }

    [DisallowMultipleComponent]
    public class Renderer : Component
    {
        Material[] shared = new Material[0], inst; int instOwner;
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Unity sets isVisible from camera culling, so it is true only while some camera renders
        /// the object; this stub derives it from the enabled flags and active state alone, so an
        /// off-screen object still reads as visible.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { if (shared.Length == 0) shared = new Material[1]; else shared = (Material[])shared.Clone(); shared[0] = value; inst = null; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = value == null ? new Material[0] : (Material[])value.Clone(); inst = null; } }
        Material[] Instances()
        {
            if (inst == null || instOwner != GetInstanceID()) { inst = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); shared = (Material[])inst.Clone(); instOwner = GetInstanceID(); }
            return inst;
        }
        public Material material { get { var m = Instances(); return m.Length > 0 ? m[0] : null; } set { sharedMaterial = value; inst = (Material[])shared.Clone(); instOwner = GetInstanceID(); } }
        public Material[] materials { get => (Material[])Instances().Clone(); set { sharedMaterials = value; inst = (Material[])shared.Clone(); instOwner = GetInstanceID(); } }
        public virtual Bounds localBounds
        {
            get { var mf = GetComponent<MeshFilter>(); return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
            set { }
        }
        public Bounds bounds
        {
            get
            {
                Bounds l = localBounds; Vector3 c = l.center, e = l.extents; Transform t = transform;
                Bounds b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : new MaterialPropertyBlock(); block?.CopyFrom(properties); }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArr = new Transform[0]; Bounds? local;
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])boneArr.Clone(); set => boneArr = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds localBounds { get => local ?? (sharedMesh != null ? sharedMesh.bounds : default); set => local = value; }
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// Unity bakes the current skinned pose from bones and blend shapes; this stub copies the
        /// shared mesh unchanged apart from an optional multiply by lossy scale, and bones and
        /// rootBone play no part.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear(); if (sharedMesh == null) return;
            Vector3 s = useScale ? transform.lossyScale : Vector3.one;
            mesh.vertices = sharedMesh.vertices.Select(v => Vector3.Scale(v, s)).ToArray();
            mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
            mesh.RecalculateBounds();
        }
    }
    public abstract class LineRendererBase : Renderer
    {
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
        public Gradient colorGradient { get; set; } = new Gradient();
        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => SetWidths(value, endWidth); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => SetWidths(startWidth, value); }
        void SetWidths(float s, float e) { widthCurve = AnimationCurve.Linear(0f, s, 1f, e); widthMultiplier = 1f; }
        public Color startColor { get => colorGradient.Evaluate(0f); set => SetColors(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => SetColors(startColor, value); }
        void SetColors(Color s, Color e) { var g = new Gradient(); g.SetKeys(new[] { new GradientColorKey(s, 0f), new GradientColorKey(e, 1f) }, new[] { new GradientAlphaKey(s.a, 0f), new GradientAlphaKey(e.a, 1f) }); colorGradient = g; }
        public LineTextureMode textureMode { get; set; }
        protected List<Vector3> points = new List<Vector3>(); LineRendererBase pointsOwner;
        protected List<Vector3> P { get { if (pointsOwner != this) { points = new List<Vector3>(points); pointsOwner = this; } return points; } }
        public int positionCount { get => P.Count; set { var p = P; while (p.Count < value) p.Add(Vector3.zero); if (p.Count > value) p.RemoveRange(value, p.Count - value); } }
        public Vector3 GetPosition(int index) => P[index];
        public override Bounds localBounds
        {
            get { if (P.Count == 0) return default; var b = new Bounds(P[0], Vector3.zero); foreach (var v in P) b.Encapsulate(v); return b; }
            set { }
        }
    }
    public class LineRenderer : LineRendererBase
    {
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public void SetPosition(int index, Vector3 position) { P[index] = position; }
    }
    public class TrailRenderer : LineRendererBase
    {
        /// <summary>
        /// Nothing samples the transform over time, so a trail's points never grow from movement as
        /// Unity's do; they change only through positionCount or Clear.
        /// </summary>
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public void Clear() => P.Clear();
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
        public override Bounds localBounds { get => sprite != null ? sprite.bounds : default; set { } }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal (string name, ShaderPropertyType type)[] props = new (string, ShaderPropertyType)[0];
        static readonly string[] names = { "Standard", "Standard (Specular setup)", "Sprites/Default", "Sprites/Diffuse", "Unlit/Color", "Unlit/Texture", "Unlit/Transparent", "Unlit/Transparent Cutout", "UI/Default", "Hidden/Internal-Colored", "Legacy Shaders/Diffuse", "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended Premultiply", "Particles/Standard Unlit", "Particles/Standard Surface", "Mobile/Particles/Additive", "Mobile/Particles/Alpha Blended", "Skybox/Procedural", "Custom/Creature", "Custom/Player", "Custom/StaticRock", "Custom/Piece", "Custom/Vegetation", "Custom/Grass", "Custom/Rug", "Custom/Distortion", "Custom/LitParticles", "Custom/Water", "Custom/Heightmap", "Custom/Yggdrasil", "Custom/Clouds", "Custom/ShadowBlob", "Custom/Flow", "Custom/Trilinearmap", "Lux Lit Particles/ Bumped", "Hidden/BlitCopy" };
        public int renderQueue { get; internal set; } = 2000;
        public bool isSupported => true;
        /// <summary>
        /// Only the names in the fixed list resolve, and any other shader gives null, even one a
        /// Unity project would include. Render queue and property lists are guessed from the name
        /// rather than read from shader source, and isSupported is always true.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (known)
            {
                if (known.TryGetValue(name ?? "", out var s)) return s;
                if (!names.Contains(name)) return null;
                s = new Shader { name = name, renderQueue = name.Contains("Particle") || name.Contains("Transparent") || name.StartsWith("Sprites") || name.StartsWith("UI/") ? 3000 : 2000 };
                var p = new List<(string, ShaderPropertyType)> { ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture) };
                if (name.StartsWith("Standard") || name.StartsWith("Custom/") || name.Contains("Diffuse"))
                    p.AddRange(new[] { ("_Cutoff", ShaderPropertyType.Range), ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_BumpMap", ShaderPropertyType.Texture), ("_BumpScale", ShaderPropertyType.Float), ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture) });
                if (name.Contains("Particle")) p.AddRange(new[] { ("_TintColor", ShaderPropertyType.Color), ("_InvFade", ShaderPropertyType.Range) });
                if (!name.StartsWith("Unlit/Color") && !name.StartsWith("Hidden/")) { } else p.RemoveAll(x => x.Item1 == "_MainTex");
                if (name.StartsWith("Standard") || name == "Hidden/Internal-Colored" || name.Contains("Particles/Standard"))
                    p.AddRange(new[] { ("_SrcBlend", ShaderPropertyType.Float), ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float), ("_Cull", ShaderPropertyType.Float), ("_ZTest", ShaderPropertyType.Float) });
                s.props = p.ToArray();
                known[name] = s; return s;
            }
        }
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; } }
        internal static string IDToName(int id) { lock (ids) return ids.FirstOrDefault(kv => kv.Value == id).Key; }
        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int propertyIndex) => props[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => props[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => Array.FindIndex(props, p => p.name == propertyName);
        /// <summary>
        /// These global setters discard their values, unlike Unity, which stores them for every
        /// shader to read.
        /// </summary>
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
    }

    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>(); HashSet<string> keywords = new HashSet<string>(); Material owner;
        Dictionary<string, object> V { get { if (owner != this) { values = new Dictionary<string, object>(values); keywords = new HashSet<string>(keywords); owner = this; } return values; } }
        HashSet<string> K { get { var _ = V; return keywords; } }
        Shader sh; int queue = -1;
        public Material(Shader shader) { sh = shader; owner = this; name = ""; }
        public Material(Material source) { sh = source.sh; queue = source.queue; values = new Dictionary<string, object>(source.V); keywords = new HashSet<string>(source.K); owner = this; name = source.name; }
        public Shader shader { get => sh; set => sh = value; }
        public int renderQueue { get => queue >= 0 ? queue : sh != null ? sh.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => K.ToArray(); set { K.Clear(); foreach (var k in value ?? new string[0]) K.Add(k); } }
        public bool HasProperty(string name) => V.ContainsKey(name) || (sh != null && sh.FindPropertyIndex(name) >= 0);
        T Get<T>(string n, T def) => V.TryGetValue(n, out var o) && o is T t ? t : def;
        public void SetFloat(string name, float value) => V[name] = value;
        public float GetFloat(string name) => V.TryGetValue(name, out var o) ? o is float f ? f : o is int i ? i : 0f : name == "_Cull" ? 2f : name == "_ZWrite" ? 1f : name == "_SrcBlend" ? 1f : name == "_ZTest" ? 4f : 0f;
        public void SetInt(string name, int value) => V[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => V[name] = value;
        public Color GetColor(string name) => Get(name, name.StartsWith("_Emission") ? Color.black : Color.white);
        public Vector4 GetVector(string name) => V.TryGetValue(name, out var o) && o is Color c ? new Vector4(c.r, c.g, c.b, c.a) : Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => V[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public string[] GetTexturePropertyNames()
        {
            var n = new List<string>(); if (sh != null) n.AddRange(sh.props.Where(p => p.type == ShaderPropertyType.Texture).Select(p => p.name));
            n.AddRange(V.Where(kv => kv.Value is Texture && !n.Contains(kv.Key)).Select(kv => kv.Key)); return n.ToArray();
        }
        public void EnableKeyword(string keyword) => K.Add(keyword);
        public void DisableKeyword(string keyword) => K.Remove(keyword);
    }
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> v = new Dictionary<string, object>();
        public void Clear() => v.Clear();
        internal void CopyFrom(MaterialPropertyBlock o) { v.Clear(); if (o != null) foreach (var kv in o.v) v[kv.Key] = kv.Value; }
        static string N(int id) => Shader.IDToName(id) ?? ("#" + id);
        public void SetColor(string name, Color value) => v[name] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = wrapModeV = wrapModeW = value; } }
    }
    public class Texture2D : Texture
    {
        Color[] px; Texture2D owner; bool readable = true;
        Color[] Px { get { if (owner != this) { px = (Color[])px.Clone(); owner = this; } return px; } }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        { base.width = Math.Max(1, width); base.height = Math.Max(1, height); px = new Color[base.width * base.height]; owner = this; name = ""; }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1, linear) { }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        static Texture2D white;
        static Texture2D Solid(Color c, string n) { var t = new Texture2D(4, 4) { name = n }; t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); t.Apply(); return t; }
        public static Texture2D whiteTexture => white ? white : white = Solid(Color.white, "UnityWhite");
        int Wrap(int v, int n) => wrapModeU == TextureWrapMode.Repeat ? ((v % n) + n) % n : Mathf.Clamp(v, 0, n - 1);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Px[y * width + x] = color; }
        /// <summary>
        /// The readable flag set by Apply or LoadImage is never checked, so pixel reads and writes
        /// keep working on a texture that Unity would reject as not readable.
        /// </summary>
        public Color GetPixel(int x, int y) => Px[Wrap(y, height) * width + Wrap(x, width)];
        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        { var p = Px; for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) p[(y + j) * width + x + i] = colors[j * blockWidth + i]; }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
        public bool Reinitialize(int width, int height) { base.width = width; base.height = height; px = new Color[width * height]; owner = this; return true; }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // Unity reads from the screen when no RenderTexture is active; this stub yields black
            // pixels then. A RenderTexture holds colours only after Graphics.Blit from a
            // Texture2D.
            var rt = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                SetPixel(destX + i, destY + j, rt != null ? rt.Read((int)source.x + i, (int)source.y + j) : Color.black);
        }
        public byte[] EncodeToPNG() => Png.Encode(width, height, Px);
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// Only PNG data with 8-bit channels and no interlacing decodes here; Unity's LoadImage
        /// also accepts JPG, which here takes the failure path.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (!Png.TryDecode(data, out int w, out int h, out Color[] c)) { Reinitialize(8, 8); for (int i = 0; i < 64; i++) px[i] = new Color(1f, 0f, 1f, 1f); return false; }
            Reinitialize(w, h); px = c; readable = !markNonReadable; return true;
        }
    }
    // Minimal PNG codec: writes 8-bit RGBA, reads 8-bit gray/RGB/palette/gray-alpha/RGBA, non-interlaced.
    internal static class Png
    {
        static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; return c; }).ToArray();
        static uint Crc(byte[] b, int o, int n) { uint c = 0xFFFFFFFFu; for (int i = o; i < o + n; i++) c = crcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFFu; }
        static void BE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static uint BE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        static void Chunk(Stream s, string type, byte[] data)
        {
            BE(s, (uint)data.Length); var td = new byte[4 + data.Length]; for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            data.CopyTo(td, 4); s.Write(td, 0, td.Length); BE(s, Crc(td, 0, td.Length));
        }
        public static byte[] Encode(int w, int h, Color[] px, Color? fill = null)
        {
            Color32 f = fill ?? default;
            var raw = new byte[h * (w * 4 + 1)];
            for (int y = 0; y < h; y++)
            {
                int row = y * (w * 4 + 1), src = (h - 1 - y) * w; raw[row] = 0;
                for (int x = 0; x < w; x++) { Color32 c = fill.HasValue ? f : (Color32)px[src + x]; int o = row + 1 + x * 4; raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a; }
            }
            var z = new MemoryStream(); using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw, 0, raw.Length);
            var ms = new MemoryStream(); ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream(); BE(ihdr, (uint)w); BE(ihdr, (uint)h); ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(ms, "IHDR", ihdr.ToArray()); Chunk(ms, "IDAT", z.ToArray()); Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }
        public static bool TryDecode(byte[] b, out int w, out int h, out Color[] px)
        {
            w = h = 0; px = null;
            try
            {
                if (b == null || b.Length < 8 || b[0] != 137 || b[1] != 80 || b[2] != 78 || b[3] != 71) return false;
                int depth = 0, type = 0, interlace = 0; byte[] pal = null, trns = null; var idat = new MemoryStream();
                for (int o = 8; o + 8 <= b.Length;)
                {
                    int len = (int)BE(b, o); string t = System.Text.Encoding.ASCII.GetString(b, o + 4, 4); int d = o + 8;
                    if (t == "IHDR") { w = (int)BE(b, d); h = (int)BE(b, d + 4); depth = b[d + 8]; type = b[d + 9]; interlace = b[d + 12]; }
                    else if (t == "PLTE") pal = b.Skip(d).Take(len).ToArray();
                    else if (t == "tRNS") trns = b.Skip(d).Take(len).ToArray();
                    else if (t == "IDAT") idat.Write(b, d, len);
                    else if (t == "IEND") break;
                    o = d + len + 4;
                }
                if (depth != 8 || interlace != 0 || w <= 0 || h <= 0) return false;
                int ch = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 }; if (ch == 0) return false;
                idat.Position = 0; var raw = new MemoryStream(); using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
                byte[] r = raw.ToArray(); int stride = w * ch; var prev = new byte[stride]; var cur = new byte[stride]; px = new Color[w * h];
                for (int y = 0; y < h; y++)
                {
                    int f = r[y * (stride + 1)]; Array.Copy(r, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= ch ? cur[i - ch] : 0, up = prev[i], c = i >= ch ? prev[i - ch] : 0;
                        int p = a + up - c, pa = Math.Abs(p - a), pb = Math.Abs(p - up), pc = Math.Abs(p - c);
                        cur[i] = (byte)(cur[i] + f switch { 1 => a, 2 => up, 3 => (a + up) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? up : c, _ => 0 });
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * ch; Color32 c;
                        switch (type)
                        {
                            case 0: c = new Color32(cur[o], cur[o], cur[o], 255); break;
                            case 2: c = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                            case 3: int k = cur[o]; c = new Color32(pal[k * 3], pal[k * 3 + 1], pal[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255); break;
                            case 4: c = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                            default: c = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        }
                        px[(h - 1 - y) * w + x] = c;
                    }
                    var tmp = prev; prev = cur; cur = tmp;
                }
                return true;
            }
            catch (Exception) { px = null; return false; }
        }
    }
    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        Color[] px;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        internal bool pooled;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; name = ""; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format) { }
        public bool Create() { px = null; return true; }
        public void Release() { px = null; }
        public void DiscardContents() { px = null; }
        internal Color Read(int x, int y) => px == null || x < 0 || y < 0 || x >= width || y >= height ? Color.black : px[y * width + x];
        internal void Write(Texture2D src)
        {
            px = new Color[width * height];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) px[y * width + x] = src.GetPixel(x * src.width / Math.Max(1, width), y * src.height / Math.Max(1, height));
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            lock (pool)
            {
                var rt = pool.FirstOrDefault(r => r && r.width == width && r.height == height && r.depth == depthBuffer && r.format == format);
                if (rt != null) { pool.Remove(rt); rt.pooled = false; return rt; }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp == null) return; lock (pool) if (!temp.pooled) { temp.pooled = true; temp.DiscardContents(); pool.Add(temp); } }
    }
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { var d = dest ?? RenderTexture.active; if (d != null && source is Texture2D t) d.Write(t); }
        /// <summary>
        /// The material and pass are ignored. Unity runs the material's shader during the blit,
        /// while this stub only copies the source pixels, nearest-sampled to the destination size,
        /// and only when the source is a Texture2D.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        public static void Blit(Texture source, Material mat) => Blit(source, (RenderTexture)null);
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        /// <summary>
        /// Unity captures the rendered frame at the end of the frame; this stub writes a solid
        /// black PNG at once, sized to the screen times superSize. For example, 800x600 with
        /// superSize 2 gives a 1600x1200 file.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize), w = Math.Max(1, Screen.width) * s, h = Math.Max(1, Screen.height) * s;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filename)));
            File.WriteAllBytes(filename, Png.Encode(w, h, null, Color.black));
        }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0]; Vector4[] tans = new Vector4[0]; Color[] cols = new Color[0];
        Vector2[][] uvs = new Vector2[8][]; List<int[]> subs = new List<int[]> { new int[0] }; Bounds b; Mesh owner;
        void Own() { if (owner != this) { uvs = (Vector2[][])uvs.Clone(); subs = new List<int[]>(subs); owner = this; } }
        public Mesh() { name = ""; owner = this; }
        /// <summary>
        /// Always true here, whereas Unity reports false for meshes imported without read/write
        /// enabled.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { Own(); verts = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set { Own(); norms = (Vector3[])value.Clone(); } }
        public Color[] colors { get => (Color[])cols.Clone(); set { Own(); cols = (Color[])value.Clone(); } }
        Vector2[] UV(int ch) => uvs[ch] == null ? new Vector2[0] : (Vector2[])uvs[ch].Clone();
        public Vector2[] uv { get => UV(0); set { Own(); uvs[0] = (Vector2[])value.Clone(); } }
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set { Own(); subs = new List<int[]> { (int[])value.Clone() }; } }
        public int subMeshCount { get => subs.Count; set { Own(); while (subs.Count < value) subs.Add(new int[0]); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); } }
        public Bounds bounds { get => b; set => b = value; }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { Own(); if (submesh >= subs.Count) subMeshCount = submesh + 1; subs[submesh] = (int[])triangles.Clone(); if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].Length;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { Own(); this.uvs[channel] = uvs.ToArray(); }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout) { Own(); verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0]; uvs = new Vector2[8][]; subs = new List<int[]> { new int[0] }; b = default; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { b = default; return; }
            var bb = new Bounds(verts[0], Vector3.zero); foreach (var v in verts) bb.Encapsulate(v); b = bb;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs) for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            Own(); norms = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// Unity derives tangents from the UV layout; this stub ignores UVs. It builds each tangent
        /// perpendicular to its normal from world up, or from world right when the normal is nearly
        /// vertical, with w fixed at 1.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[verts.Length];
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 nn = i < norms.Length ? norms[i] : Vector3.up; Vector3 a = Vector3.Cross(nn, Mathf.Abs(nn.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(a.x, a.y, a.z, 1f);
            }
            Own(); tans = t;
        }
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var l = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
            if (norms.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (tans.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (cols.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (int i = 0; i < 8; i++) if (uvs[i] != null && uvs[i].Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + i, VertexAttributeFormat.Float32, 2));
            return l.ToArray();
        }
        internal Mesh Copy() { var m = new Mesh { name = name }; m.verts = verts; m.norms = norms; m.tans = tans; m.cols = cols; m.uvs = (Vector2[][])uvs.Clone(); m.subs = new List<int[]>(subs); m.b = b; return m; }
    }
    [DisallowMultipleComponent]
    public sealed class MeshFilter : Component
    {
        Mesh shared; int instOwner; Mesh inst;
        public Mesh sharedMesh { get => shared; set { shared = value; inst = null; } }
        public Mesh mesh
        {
            get { if (shared == null) return null; if (inst == null || instOwner != GetInstanceID() || inst != shared) { inst = shared.Copy(); inst.name = shared.name + " Instance"; shared = inst; instOwner = GetInstanceID(); } return inst; }
            set => sharedMesh = value;
        }
    }
    [DisallowMultipleComponent]
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public void SetLODs(LOD[] lods) => this.lods = (LOD[])lods.Clone();
    }
    /// <summary>
    /// The transition height given to the constructor is discarded, and LODGroup keeps its array
    /// without ever switching renderers. Unity's LOD stores screenRelativeTransitionHeight, and the
    /// group toggles renderers by screen size.
    /// </summary>
    public struct LOD { public Renderer[] renderers; public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.renderers = renderers; } }

    [DisallowMultipleComponent]
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient : IEquatable<Gradient>
    {
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])ck.Clone(); set => ck = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])ak.Clone(); set => ak = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        float Eval<T>(T[] keys, Func<T, float> t, Func<T, float> v, float time, out int i0, out int i1)
        {
            i0 = i1 = 0; if (keys.Length == 0) return 0f;
            if (time <= t(keys[0])) return 0f;
            for (int i = 1; i < keys.Length; i++) if (time <= t(keys[i])) { i0 = i - 1; i1 = i; float span = t(keys[i]) - t(keys[i - 1]); return span <= 0 ? 1f : (time - t(keys[i - 1])) / span; }
            i0 = i1 = keys.Length - 1; return 0f;
        }
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (ck.Length > 0) { float f = Eval(ck, k => k.time, null, time, out int i0, out int i1); c = mode == GradientMode.Fixed ? (f > 0 ? ck[i1].color : ck[i0].color) : Color.Lerp(ck[i0].color, ck[i1].color, f); }
            if (ak.Length > 0) { float f = Eval(ak, k => k.time, null, time, out int i0, out int i1); a = mode == GradientMode.Fixed ? (f > 0 ? ak[i1].alpha : ak[i0].alpha) : Mathf.Lerp(ak[i0].alpha, ak[i1].alpha, f); }
            return new Color(c.r, c.g, c.b, a);
        }
        public bool Equals(Gradient other) => other != null && mode == other.mode && ck.SequenceEqual(other.ck) && ak.SequenceEqual(other.ak);
    }
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        Keyframe[] k;
        public AnimationCurve() { k = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys) { k = keys.OrderBy(x => x.time).ToArray(); }
        public int length => k.Length;
        public Keyframe this[int index] => k[index];
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public float Evaluate(float time)
        {
            if (k.Length == 0) return 0f;
            if (k.Length == 1 || time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time)
            {
                if (postWrapMode == WrapMode.Loop) { float len = k[k.Length - 1].time - k[0].time; if (len > 0) time = k[0].time + (time - k[0].time) % len; else return k[k.Length - 1].value; }
                else return k[k.Length - 1].value;
            }
            int i = 1; while (i < k.Length - 1 && time > k[i].time) i++;
            Keyframe a = k[i - 1], b = k[i]; float dt = b.time - a.time; if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * a.outTangent * dt + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * b.inTangent * dt;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        { float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart); return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f)); }
        public bool Equals(AnimationCurve other) => other != null && k.SequenceEqual(other.k);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { Zero, One }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum CameraEvent { BeforeImageEffects, AfterImageEffects }
    public enum BuiltinRenderTextureType { PropertyName = -4, RenderTexture = -2, None = 0, CameraTarget = 2 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32 }
    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0) { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        public override string ToString() => "(attr=" + attribute + " fmt=" + format + " dim=" + dimension + " stream=" + stream + ")";
    }
    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        internal BuiltinRenderTextureType type; internal int nameID; internal Texture tex;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; nameID = -1; tex = null; }
        public RenderTargetIdentifier(int nameID) { type = BuiltinRenderTextureType.PropertyName; this.nameID = nameID; tex = null; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { type = BuiltinRenderTextureType.RenderTexture; nameID = -1; this.tex = tex; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
        public bool Equals(RenderTargetIdentifier o) => type == o.type && nameID == o.nameID && ReferenceEquals(tex, o.tex);
        public override bool Equals(object o) => o is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(type, nameID, tex);
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
        public override string ToString() => tex != null ? "Texture " + tex.name : type == BuiltinRenderTextureType.PropertyName ? "NameID " + nameID : "Type " + type;
    }
    /// <summary>
    /// Commands are only recorded as text lines and never run, so GetTemporaryRT allocates nothing
    /// and DrawRenderer draws nothing. In Unity, the buffer executes when attached to a camera or
    /// run through Graphics.
    /// </summary>
    public class CommandBuffer : IDisposable
    {
        readonly List<string> cmds = new List<string>();
        public string name { get; set; } = "";
        void Add(string c) => cmds.Add(c);
        public void Clear() { cmds.Clear(); }
        public void Release() => Clear();
        public void Dispose() => Release();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Add("Blit " + source + " -> " + dest);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Add("Blit " + source + " -> " + dest + " with " + mat?.name);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => Add("Blit " + source + " -> " + dest + " with " + mat?.name + "#" + pass);
        public void Blit(Texture source, RenderTargetIdentifier dest) => Blit((RenderTargetIdentifier)source, dest);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => Blit((RenderTargetIdentifier)source, dest, mat);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add("SetRenderTarget " + rt);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Add("SetRenderTarget " + color + " depth " + depth);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Add("ClearRenderTarget " + clearDepth + " " + clearColor + " " + backgroundColor);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) => ClearRenderTarget(clearDepth, clearColor, backgroundColor);
        public void GetTemporaryRT(int nameID, int width, int height) => GetTemporaryRT(nameID, width, height, 0, FilterMode.Point, RenderTextureFormat.Default);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer) => GetTemporaryRT(nameID, width, height, depthBuffer, FilterMode.Point, RenderTextureFormat.Default);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) => GetTemporaryRT(nameID, width, height, depthBuffer, filter, RenderTextureFormat.Default);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { Add("GetTemporaryRT " + nameID + " " + width + "x" + height + " " + filter + " " + format); }
        public void ReleaseTemporaryRT(int nameID) { Add("ReleaseTemporaryRT " + nameID); }
        public void DrawRenderer(Renderer renderer, Material material) => DrawRenderer(renderer, material, 0, -1);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => DrawRenderer(renderer, material, submeshIndex, -1);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => Add("DrawRenderer " + renderer?.name + " " + material?.name + " " + submeshIndex + " " + shaderPass);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => Add("DrawMesh " + mesh?.name + " " + material?.name);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => Add("DrawMesh " + mesh?.name + " " + material?.name + " " + submeshIndex + " " + shaderPass);
        public void SetGlobalColor(string name, Color value) => Add("SetGlobalColor " + name);
        public void SetGlobalColor(int nameID, Color value) => Add("SetGlobalColor " + nameID);
        public void SetGlobalFloat(string name, float value) => Add("SetGlobalFloat " + name);
        public void SetGlobalFloat(int nameID, float value) => Add("SetGlobalFloat " + nameID);
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => Add("SetGlobalTexture " + name);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => Add("SetGlobalTexture " + nameID);
        public void SetGlobalVector(int nameID, Vector4 value) => Add("SetGlobalVector " + nameID);
    }
}
