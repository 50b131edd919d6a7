// Stand-in for Unity's built-in primitive meshes (Cube, Sphere, Capsule, Cylinder, Plane, Quad) used by GameObject.CreatePrimitive.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static partial class PrimitiveMeshes
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new();
        static Material s_default;
        static partial void Build(GameObject go, PrimitiveType type)
        {
            if (!s_meshes.TryGetValue(type, out var m) || !m) s_meshes[type] = m = Make(type);
            go.GetComponent<MeshFilter>().sharedMesh = m;
            if (!s_default) { s_default = new Material(Shader.Find("Standard")) { name = "Default-Material" }; Object.DontDestroyOnLoad(s_default); }
            go.GetComponent<MeshRenderer>().sharedMaterial = s_default;
        }
        static Mesh Make(PrimitiveType type)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            void Quad(int a, int b, int c, int d) { tri.Add(a); tri.Add(b); tri.Add(c); tri.Add(a); tri.Add(c); tri.Add(d); }
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var u = Math.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up; var r = Vector3.Cross(u, f); int i0 = v.Count;
                        foreach (var (su, sr) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }) { v.Add((f + u * su + r * sr) * 0.5f); n.Add(f); uv.Add(new Vector2((sr + 1) / 2, (su + 1) / 2)); }
                        Quad(i0, i0 + 1, i0 + 2, i0 + 3);
                    }
                    break;
                case PrimitiveType.Quad:
                    foreach (var (x, y) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }) { v.Add(new Vector3(x * 0.5f, y * 0.5f, 0)); n.Add(Vector3.back); uv.Add(new Vector2((x + 1) / 2, (y + 1) / 2)); }
                    Quad(0, 3, 2, 1); break;
                case PrimitiveType.Plane:
                    for (int z = 0; z <= 10; z++) for (int x = 0; x <= 10; x++) { v.Add(new Vector3(5 - x, 0, 5 - z)); n.Add(Vector3.up); uv.Add(new Vector2(x / 10f, z / 10f)); }
                    for (int z = 0; z < 10; z++) for (int x = 0; x < 10; x++) { int a = z * 11 + x; Quad(a, a + 11, a + 12, a + 1); }
                    break;
                case PrimitiveType.Cylinder:
                    {
                        const int seg = 20;
                        for (int ring = 0; ring < 2; ring++) for (int i = 0; i <= seg; i++) { float a = i * 2 * Mathf.PI / seg; var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); v.Add(d * 0.5f + Vector3.up * (ring == 0 ? -1 : 1)); n.Add(d); uv.Add(new Vector2(i / (float)seg, ring)); }
                        for (int i = 0; i < seg; i++) Quad(i, i + seg + 1, i + seg + 2, i + 1);
                        foreach (int sgn in new[] { -1, 1 })
                        {
                            int c = v.Count; v.Add(Vector3.up * sgn); n.Add(Vector3.up * sgn); uv.Add(new Vector2(0.5f, 0.5f));
                            for (int i = 0; i <= seg; i++) { float a = i * 2 * Mathf.PI / seg; v.Add(new Vector3(Mathf.Cos(a) * 0.5f, sgn, Mathf.Sin(a) * 0.5f)); n.Add(Vector3.up * sgn); uv.Add(new Vector2(Mathf.Cos(a) * 0.5f + 0.5f, Mathf.Sin(a) * 0.5f + 0.5f)); }
                            for (int i = 0; i < seg; i++) { tri.Add(c); if (sgn > 0) { tri.Add(c + i + 2); tri.Add(c + i + 1); } else { tri.Add(c + i + 1); tri.Add(c + i + 2); } }
                        }
                        break;
                    }
                default:
                    {
                        // Sphere and capsule are built as a 24-by-12 latitude-longitude grid of
                        // 325 vertices, while Unity's built-in sphere has 515 vertices, so code
                        // that relies on exact vertex or triangle counts sees other numbers here.
                        const int seg = 24, rings = 12; float stretch = type == PrimitiveType.Capsule ? 0.5f : 0f;
                        for (int r = 0; r <= rings; r++)
                        {
                            float phi = r * Mathf.PI / rings, y = Mathf.Cos(phi), s = Mathf.Sin(phi), off = r <= rings / 2 ? stretch : -stretch;
                            for (int i = 0; i <= seg; i++) { float a = i * 2 * Mathf.PI / seg; var d = new Vector3(s * Mathf.Cos(a), y, s * Mathf.Sin(a)); v.Add(d * 0.5f + Vector3.up * off); n.Add(d); uv.Add(new Vector2(i / (float)seg, 1 - r / (float)rings)); }
                        }
                        for (int r = 0; r < rings; r++) for (int i = 0; i < seg; i++) { int a = r * (seg + 1) + i; Quad(a, a + 1, a + seg + 2, a + seg + 1); }
                        break;
                    }
            }
            var m = new Mesh { name = type.ToString() };
            m.vertices = v.ToArray(); m.normals = n.ToArray(); m.uv = uv.ToArray(); m.triangles = tri.ToArray(); m.RecalculateBounds();
            Object.DontDestroyOnLoad(m);
            return m;
        }
    }
}
