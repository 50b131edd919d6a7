// Stand-in for Unity's physics: colliders (sphere, box, capsule, mesh as its bounds box), Rigidbody with a simple integrator,
// trigger messages, and queries (Raycast, SphereCast, Linecast, Overlap*, Check*) answered by plain geometry against the
// scene's colliders plus a ground (Physics.Ground: a hidden "Terrain" object on layer "terrain" at y = Physics.groundLevel, or at the
// height Physics.groundHeight gives under each point when a world sets it).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Simulate steps each registered Rigidbody through Integrate, which sweeps the body's own
    /// solid colliders against the scene and lifts it back above the ground, then runs Separate to
    /// push overlapping bodies apart and Triggers to compare this step's trigger overlaps with the
    /// last and send enter, stay and exit messages. Every collider builds its Shape from its
    /// transform when asked, so queries and the simulation always read current transforms. Queries
    /// share a cached list of live colliders that is rebuilt only after Dirty or Register has
    /// bumped the version counter, and they filter it by layer mask and trigger setting before
    /// testing shapes. Trigger contacts carry over between Simulate calls as a set of keys built
    /// from the two colliders' instance ids.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64 }

    /// <summary>
    /// This stub has no friction or bounciness settings, and nothing in the simulation reads a
    /// collider's material. Unity uses both for contacts.
    /// </summary>
    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { } public PhysicMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
        public Transform transform { get { var rb = rigidbody; return rb ? rb.transform : m_Collider ? m_Collider.transform : null; } }
    }


    internal enum ShapeKind { None, Sphere, Box, Capsule, Ground }
    internal struct Shape
    {
        public ShapeKind kind; public Vector3 c, half, a, b; public Quaternion r; public float radius;
        public static Shape Sphere(Vector3 c, float r) => new Shape { kind = ShapeKind.Sphere, c = c, radius = r, r = Quaternion.identity };
        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { kind = ShapeKind.Capsule, a = a, b = b, radius = r, c = (a + b) * 0.5f, r = Quaternion.identity };
        public static Shape Box(Vector3 c, Vector3 half, Quaternion r) => new Shape { kind = ShapeKind.Box, c = c, half = half, r = r };
        public Bounds Bounds()
        {
            switch (kind)
            {
                case ShapeKind.Sphere: return new Bounds(c, Vector3.one * radius * 2);
                case ShapeKind.Capsule: { var bb = new Bounds(a, Vector3.one * radius * 2); bb.Encapsulate(new Bounds(b, Vector3.one * radius * 2)); return bb; }
                case ShapeKind.Box:
                    {
                        var ax = r * new Vector3(half.x, 0, 0); var ay = r * new Vector3(0, half.y, 0); var az = r * new Vector3(0, 0, half.z);
                        var e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                        return new Bounds(c, e * 2);
                    }
                case ShapeKind.Ground: return new Bounds(new Vector3(0, c.y - 500f, 0), new Vector3(1e6f, 1000f, 1e6f));
                default: return new Bounds(c, Vector3.zero);
            }
        }
        public Vector3 Closest(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Sphere: { var d = p - c; float m = d.magnitude; return m <= radius ? p : c + d / m * radius; }
                case ShapeKind.Capsule: { var q = Geo.OnSegment(a, b, p); var d = p - q; float m = d.magnitude; return m <= radius ? p : q + d / m * radius; }
                case ShapeKind.Box:
                    {
                        var inv = Quaternion.Inverse(r); var l = inv * (p - c);
                        l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                        return c + r * l;
                    }
                case ShapeKind.Ground: { float h = Physics.GroundAt(p.x, p.z); return p.y <= h ? p : new Vector3(p.x, h, p.z); }
                default: return c;
            }
        }
        // First entry of a ray (unit dir) into this shape grown by infl; false when the origin starts inside.
        public bool Ray(Vector3 o, Vector3 d, float infl, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            switch (kind)
            {
                case ShapeKind.Sphere: return Geo.RaySphere(o, d, c, radius + infl, out t, out n);
                case ShapeKind.Capsule: return Geo.RayCapsule(o, d, a, b, radius + infl, out t, out n);
                case ShapeKind.Box:
                    {
                        var inv = Quaternion.Inverse(r); var lo = inv * (o - c); var ld = inv * d; var h = half + Vector3.one * infl;
                        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int ax = -1; float sg = 0;
                        for (int i = 0; i < 3; i++)
                        {
                            if (Math.Abs(ld[i]) < 1e-9f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                            float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                            if (t1 > t2) (t1, t2) = (t2, t1);
                            if (t1 > tmin) { tmin = t1; ax = i; sg = ld[i] > 0 ? -1 : 1; }
                            if (t2 < tmax) tmax = t2;
                            if (tmin > tmax) return false;
                        }
                        if (ax < 0 || tmin < 0) return false;
                        var ln = Vector3.zero; ln[ax] = sg; n = r * ln; t = tmin; return true;
                    }
                case ShapeKind.Ground:
                    {
                        float h = Physics.GroundAt(o.x, o.z);
                        // A sphere that already touches the ground (centre within its radius) and moves down hits at once.
                        if (d.y >= -1e-9f || o.y < h - 1e-6f) return false;
                        t = Math.Max(0f, (o.y - h - infl) / -d.y);
                        // On a slope the height is read again where the ray comes down.
                        Vector3 at = o + d * t; t = Math.Max(0f, (o.y - Physics.GroundAt(at.x, at.z) - infl) / -d.y); n = Vector3.up; return true;
                    }
            }
            return false;
        }
        public bool Overlaps(Shape o)
        {
            if (kind == ShapeKind.None || o.kind == ShapeKind.None) return false;
            if (o.kind == ShapeKind.Sphere) return (Closest(o.c) - o.c).sqrMagnitude <= o.radius * o.radius;
            if (kind == ShapeKind.Sphere) return (o.Closest(c) - c).sqrMagnitude <= radius * radius;
            if (o.kind == ShapeKind.Ground) { var bb = Bounds(); return bb.min.y <= Physics.GroundAt(bb.center.x, bb.center.z); }
            if (kind == ShapeKind.Ground) { var bb = o.Bounds(); return bb.min.y <= Physics.GroundAt(bb.center.x, bb.center.z); }
            if (o.kind == ShapeKind.Capsule) return SegmentDistance(o.a, o.b) <= o.radius;
            if (kind == ShapeKind.Capsule) return o.SegmentDistance(a, b) <= radius;
            return Geo.BoxBox(this, o);
        }
        float SegmentDistance(Vector3 sa, Vector3 sb)
        {
            var q = (sa + sb) * 0.5f;
            for (int i = 0; i < 12; i++) { var p = Closest(q); var nq = Geo.OnSegment(sa, sb, p); if ((nq - q).sqrMagnitude < 1e-12f) break; q = nq; }
            return (Closest(q) - q).magnitude;
        }
    }

    internal static class Geo
    {
        public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) { var ab = b - a; float l = ab.sqrMagnitude; if (l < 1e-12f) return a; return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up; var oc = o - c; float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r;
            if (cc < 0) return false;
            float h = b * b - cc; if (h < 0) return false;
            t = -b - (float)Math.Sqrt(h); if (t < 0) return false;
            n = (o + d * t - c).normalized; return true;
        }
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            if ((OnSegment(a, b, o) - o).sqrMagnitude < r * r) return false;
            var ba = b - a; float baba = ba.sqrMagnitude;
            if (baba < 1e-10f) return RaySphere(o, d, a, r, out t, out n);
            var oa = o - a; float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = oa.sqrMagnitude;
            float A = baba - bard * bard, B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - r * r * baba;
            float best = float.PositiveInfinity; Vector3 bn = Vector3.up;
            if (Math.Abs(A) > 1e-10f)
            {
                float h = B * B - A * C;
                if (h >= 0)
                {
                    float tt = (-B - (float)Math.Sqrt(h)) / A, y = baoa + tt * bard;
                    if (tt >= 0 && y > 0 && y < baba) { best = tt; bn = (oa + d * tt - ba * (y / baba)) / r; }
                }
            }
            if (RaySphere(o, d, a, r, out var t1, out var n1) && t1 < best) { best = t1; bn = n1; }
            if (RaySphere(o, d, b, r, out var t2, out var n2) && t2 < best) { best = t2; bn = n2; }
            if (float.IsPositiveInfinity(best)) return false;
            t = best; n = bn.normalized; return true;
        }
        public static bool BoxBox(Shape p, Shape q)
        {
            var A = new[] { p.r * Vector3.right, p.r * Vector3.up, p.r * Vector3.forward };
            var B = new[] { q.r * Vector3.right, q.r * Vector3.up, q.r * Vector3.forward };
            var T = q.c - p.c;
            var axes = new List<Vector3>(15); axes.AddRange(A); axes.AddRange(B);
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { var x = Vector3.Cross(A[i], B[j]); if (x.sqrMagnitude > 1e-8f) axes.Add(x.normalized); }
            foreach (var L in axes)
            {
                float ra = 0, rb = 0; for (int i = 0; i < 3; i++) { ra += Math.Abs(Vector3.Dot(A[i] * p.half[i], L)); rb += Math.Abs(Vector3.Dot(B[i] * q.half[i], L)); }
                if (Math.Abs(Vector3.Dot(T, L)) > ra + rb) return false;
            }
            return true;
        }
    }

    public class Collider : Component
    {
        public Collider() { }
        bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled != value) { _enabled = value; Physics.Dirty(); } } }
        public bool isTrigger { get; set; }
        /// <summary>
        /// This getter returns the shared instance itself. Unity's Collider.material instead makes
        /// and returns a copy of a shared material the first time it is read. Here, an edit made
        /// through this property changes every collider that uses that material.
        /// </summary>
        public PhysicMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody { get { for (var t = transform; t is not null; t = t._parent) { var rb = t._go.GetComponent<Rigidbody>(); if (rb) return rb; } return null; } }
        public Bounds bounds => Live ? GetShape().Bounds() : new Bounds(transform.position, Vector3.zero);
        internal bool Live => !_destroyed && enabled && _go != null && _go.activeInHierarchy;
        internal virtual Shape GetShape() => new Shape { kind = ShapeKind.None, c = transform.position };
        public Vector3 ClosestPoint(Vector3 position) => GetShape().Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || !GetShape().Ray(ray.origin, ray.direction, 0, out var t, out var n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, point = ray.GetPoint(t), normal = n, distance = t }; return true;
        }
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape GetShape() { var t = transform; return Shape.Sphere(t.TransformPoint(center), radius * MaxAbs(t.lossyScale)); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape GetShape() { var t = transform; return Shape.Box(t.TransformPoint(center), Vector3.Scale(Abs(size), Abs(t.lossyScale)) * 0.5f, t.rotation); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Shape GetShape()
        {
            var t = transform; var s = Abs(t.lossyScale); int d = Mathf.Clamp(direction, 0, 2);
            float rs = 0; for (int i = 0; i < 3; i++) if (i != d) rs = Math.Max(rs, s[i]);
            float r = radius * rs, half = Math.Max(0f, height * s[d] * 0.5f - r);
            var axis = Vector3.zero; axis[d] = 1; var c = t.TransformPoint(center); var dir = t.rotation * axis;
            return Shape.Capsule(c - dir * half, c + dir * half, r);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The convex flag is only stored: GetShape uses the mesh's bounds box whether or not it is
        /// set. Unity tests the convex hull when this flag is true.
        /// </summary>
        public bool convex { get; set; }
        internal override Shape GetShape()
        {
            Bounds? b = sharedMesh ? sharedMesh.bounds : null;
            if (b == null) return new Shape { kind = ShapeKind.None, c = transform.position };
            var t = transform; var lb = b.Value;
            return Shape.Box(t.TransformPoint(lb.center), Vector3.Scale(lb.extents, Abs(t.lossyScale)), t.rotation);
        }
    }

    internal sealed class GroundCollider : MeshCollider
    {
        internal override Shape GetShape() => new Shape { kind = ShapeKind.Ground, c = new Vector3(0, Physics.groundLevel, 0), r = Quaternion.identity };
    }

    public class Rigidbody : Component
    {
        internal Vector3 _vel, _ang, _accel, _dv, _dw;
        internal static readonly List<Rigidbody> s_all = new();
        public Rigidbody() { s_all.Add(this); }
        public Vector3 velocity { get => _vel; set => _vel = value; }
        public Vector3 linearVelocity { get => _vel; set => _vel = value; }
        public Vector3 angularVelocity { get => _ang; set => _ang = value; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        internal void Integrate(float dt)
        {
            if (isKinematic || !Live) { _accel = _dv = _dw = Vector3.zero; return; }
            var v = _vel + _dv + (_accel + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            _accel = _dv = Vector3.zero;
            v *= Mathf.Clamp01(1f - drag * dt);
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            var w = (_ang + _dw) * Mathf.Clamp01(1f - angularDrag * dt); _dw = Vector3.zero;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            var t = transform; var solids = Solids();
            t.position += Sweep(solids, v, dt, ref v);
            if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            if (Physics.groundEnabled && detectCollisions)
            {
                float low = float.PositiveInfinity;
                foreach (var col in solids) low = Math.Min(low, col.bounds.min.y);
                float ground = Physics.GroundAt(t.position.x, t.position.z);
                if (!float.IsPositiveInfinity(low) && low < ground) { t.position += Vector3.up * (ground - low); if (v.y < 0) v.y = 0; }
            }
            _vel = v; _ang = w;
        }
        internal bool Live => !_destroyed && _go != null && _go.activeInHierarchy;
        // The body's own solid colliders.
        internal List<Collider> Solids() { var l = new List<Collider>(); if (detectCollisions) foreach (var col in GetComponentsInChildren<Collider>()) if (!col.isTrigger && col.Live && col.attachedRigidbody == this) l.Add(col); return l; }
        // How far the body moves this step: each own collider is swept along it (a sphere as itself, a capsule by its
        // spheres, a box by its inner sphere) against the solid colliders its layer meets, except the ground. It moves no
        // further into those it already touches, and stops at the first new contact; either way it loses the velocity
        // into that surface.
        Vector3 Sweep(List<Collider> solids, Vector3 v, float dt, ref Vector3 vel)
        {
            Vector3 step = v * dt;
            var shapes = solids.ConvertAll(own => own.GetShape());
            for (int pass = 0; pass < 2; pass++)
            {
                float len = step.magnitude, best = len; Vector3 normal = Vector3.zero;
                if (len < 1e-6f) return step;
                for (int i = 0; i < solids.Count; i++)
                {
                    var own = solids[i]; var s = shapes[i];
                    List<RaycastHit> hits = s.kind == ShapeKind.Capsule ? Physics.SweepCapsule(s.a, s.b, s.radius, step, len) : Physics.SweepSphere(s.c, s.kind == ShapeKind.Sphere ? s.radius : Math.Min(s.half.x, Math.Min(s.half.y, s.half.z)), step, len);
                    foreach (var h in hits)
                    {
                        var c = h.collider;
                        if (c is GroundCollider || c.attachedRigidbody == this || Physics.GetIgnoreLayerCollision(_go.layer, c._go.layer) || Physics.Ignored(own, c)) continue;
                        if (pass == 0 && h.distance <= 0f)
                        {
                            Vector3 n = s.c - c.ClosestPoint(s.c); if (n.sqrMagnitude < 1e-8f) n = s.c - c.bounds.center;
                            if (n.sqrMagnitude > 1e-8f) Block(n.normalized, ref step, ref vel);
                        }
                        else if (pass == 1 && h.distance > 0f && h.distance < best) { best = h.distance; normal = h.normal; }
                    }
                }
                if (normal != Vector3.zero) { var moved = step / len * Math.Max(0f, best - .01f); Block(normal, ref step, ref vel); return moved; }
            }
            return step;
        }
        static void Block(Vector3 n, ref Vector3 step, ref Vector3 vel)
        {
            float into = Vector3.Dot(step, n); if (into < 0f) step -= n * into;
            into = Vector3.Dot(vel, n); if (into < 0f) vel -= n * into;
        }
    }

    /// <summary>
    /// Only axis is stored here. No Joint constrains or links bodies in this simulation, unlike
    /// Unity's joints, which also have connected bodies, anchors and break forces.
    /// </summary>
    public class Joint : Component
    {
        public Vector3 axis { get; set; } = Vector3.right;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static float groundLevel = 0f;
        // The ground's height under (x, z); unset, the ground is flat at groundLevel.
        public static Func<float, float, float> groundHeight;
        internal static float GroundAt(float x, float z) => groundHeight != null ? groundHeight(x, z) : groundLevel;
        public static bool groundEnabled = true;
        static readonly List<Collider> s_colliders = new();
        static readonly HashSet<long> s_ignorePairs = new();
        static readonly int[] s_layerIgnore = new int[32];
        static readonly HashSet<long> s_touching = new();
        static GameObject s_ground;

        public static GameObject Ground { get { EnsureGround(); return s_ground; } }
        static void EnsureGround()
        {
            if (s_ground) return;
            s_ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            Object.DontDestroyOnLoad(s_ground);
            s_ground.AddComponent<GroundCollider>();
        }
        static int s_version = 1, s_liveVersion;
        static readonly List<Collider> s_live = new();
        // Marks the cached list of active colliders stale (activation, parenting, components, destroy, collider enabled).
        internal static void Dirty() => s_version++;
        internal static void Register(Collider c) { s_colliders.Add(c); s_version++; if (s_colliders.Count > 512 && s_colliders.Count % 512 == 0) s_colliders.RemoveAll(x => x._destroyed); }
        static List<Collider> LiveColliders()
        {
            if (groundEnabled) EnsureGround();
            if (s_liveVersion != s_version) { s_live.Clear(); foreach (var c in s_colliders) if (!c._destroyed && c.Live) s_live.Add(c); s_liveVersion = s_version; }
            return s_live;
        }
        static List<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            bool trig = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var r = new List<Collider>();
            foreach (var c in LiveColliders())
            {
                if (c._destroyed || (mask & (1 << c._go.layer)) == 0 || (!trig && c.isTrigger)) continue;
                if (c is GroundCollider && !groundEnabled) continue;
                r.Add(c);
            }
            return r;
        }
        /// <summary>
        /// The body is empty in this stub. Unity pushes pending Transform changes into its physics
        /// scene here. Nothing is needed in this stub because every Shape is built from the
        /// transform at the moment it is used.
        /// </summary>
        public static void SyncTransforms() { }
        /// <summary>
        /// Only trigger messages come out of a step. Unity also sends OnCollisionEnter,
        /// OnCollisionStay and OnCollisionExit for touching solid colliders, which this stub never
        /// sends.
        /// </summary>
        public static void Simulate(float step)
        {
            foreach (var rb in Rigidbody.s_all.ToArray()) if (!rb._destroyed) rb.Integrate(step);
            Rigidbody.s_all.RemoveAll(rb => rb._destroyed);
            Separate();
            Triggers();
        }
        internal static bool Ignored(Collider a, Collider b) => s_ignorePairs.Contains(Key(a, b));
        internal static List<RaycastHit> SweepSphere(Vector3 c, float radius, Vector3 dir, float max) => Cast(c, dir, radius, max, AllLayers, QueryTriggerInteraction.Ignore, true);
        internal static List<RaycastHit> SweepCapsule(Vector3 a, Vector3 b, float radius, Vector3 dir, float max) => CapsuleSweep(a, b, radius, dir, max, AllLayers, QueryTriggerInteraction.Ignore, true);
        // Two moving bodies whose solid colliders overlap are pushed apart sideways, each half the overlap of their
        // horizontal radii (the whole of it when the other is kinematic).
        static void Separate()
        {
            var bodies = new List<(Rigidbody rb, Collider col, Shape s, float r)>();
            foreach (var rb in Rigidbody.s_all)
                if (rb.Live) foreach (var col in rb.Solids()) { var s = col.GetShape(); if (s.kind == ShapeKind.None) continue; var e = s.Bounds().extents; bodies.Add((rb, col, s, s.kind == ShapeKind.Box ? Math.Min(e.x, e.z) : s.radius)); }
            for (int i = 0; i < bodies.Count; i++)
                for (int j = i + 1; j < bodies.Count; j++)
                {
                    var (a, b) = (bodies[i], bodies[j]);
                    if (a.rb == b.rb || (a.rb.isKinematic && b.rb.isKinematic) || GetIgnoreLayerCollision(a.col._go.layer, b.col._go.layer) || Ignored(a.col, b.col)) continue;
                    if (!a.s.Bounds().Intersects(b.s.Bounds()) || !a.s.Overlaps(b.s)) continue;
                    Vector3 d = b.s.c - a.s.c; d.y = 0f;
                    float depth = a.r + b.r - d.magnitude; if (depth <= 0f) continue;
                    d = d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.right;
                    float share = a.rb.isKinematic || b.rb.isKinematic ? 1f : .5f;
                    if (!a.rb.isKinematic) a.rb.transform.position -= d * depth * share;
                    if (!b.rb.isKinematic) b.rb.transform.position += d * depth * share;
                }
        }
        static long Key(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); if (x > y) (x, y) = (y, x); return ((long)x << 32) | (uint)y; }
        static void Triggers()
        {
            var live = new List<Collider>(); bool anyTrig = false;
            foreach (var c in LiveColliders()) if (!c._destroyed && !(c is GroundCollider)) { live.Add(c); anyTrig |= c.isTrigger; }
            if (!anyTrig && s_touching.Count == 0) return;
            var now = new HashSet<long>(); var enter = new List<(Collider, Collider)>(); var stay = new List<(Collider, Collider)>();
            var shapes = new Dictionary<Collider, Shape>(); var bodies = new Dictionary<Collider, Rigidbody>();
            foreach (var c in live) { shapes[c] = c.GetShape(); bodies[c] = c.attachedRigidbody; }
            for (int i = 0; i < live.Count; i++)
            {
                var a = live[i]; if (!a.isTrigger) continue;
                for (int j = 0; j < live.Count; j++)
                {
                    var b = live[j]; if (i == j || (b.isTrigger && j < i)) continue;
                    var ra = bodies[a]; var rb = bodies[b];
                    if (ra is null && rb is null) continue;
                    if (ra is not null && ReferenceEquals(ra, rb)) continue;
                    if (GetIgnoreLayerCollision(a._go.layer, b._go.layer) || s_ignorePairs.Contains(Key(a, b))) continue;
                    var sa = shapes[a]; var sb = shapes[b];
                    if (!sa.Bounds().Intersects(sb.Bounds()) || !sa.Overlaps(sb)) continue;
                    long k = Key(a, b); if (!now.Add(k)) continue;
                    (s_touching.Contains(k) ? stay : enter).Add((a, b));
                }
            }
            var exits = new List<long>(); foreach (var k in s_touching) if (!now.Contains(k)) exits.Add(k);
            s_touching.Clear(); foreach (var k in now) s_touching.Add(k);
            FrameLoop.InPhysicsCallback = true;
            try
            {
                foreach (var (a, b) in enter) { Send(a, b, m => m.OnTriggerEnter); Send(b, a, m => m.OnTriggerEnter); }
                foreach (var (a, b) in stay) { Send(a, b, m => m.OnTriggerStay); Send(b, a, m => m.OnTriggerStay); }
            }
            finally { FrameLoop.InPhysicsCallback = false; }
            if (exits.Count > 0)
            {
                var byId = new Dictionary<int, Collider>(); foreach (var c in s_colliders) if (!c._destroyed) byId[c.GetInstanceID()] = c;
                FrameLoop.InPhysicsCallback = true;
                try
                {
                    foreach (var k in exits)
                        if (byId.TryGetValue((int)(k >> 32), out var a) && byId.TryGetValue((int)(uint)k, out var b) && a.Live && b.Live) { Send(a, b, m => m.OnTriggerExit); Send(b, a, m => m.OnTriggerExit); }
                }
                finally { FrameLoop.InPhysicsCallback = false; }
            }
        }
        static void Send(Collider self, Collider other, Func<Messages, System.Reflection.MethodInfo> pick)
        {
            var targets = new List<GameObject> { self._go }; var rb = self.attachedRigidbody; if (rb && rb._go != self._go) targets.Add(rb._go);
            foreach (var go in targets)
                foreach (var c in go._comps.ToArray())
                    if (c is MonoBehaviour mb && !mb._destroyed && mb._go.activeInHierarchy) Messages.Call(mb, pick(Messages.Of(mb)), other);
        }

        // ---- queries ----
        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float radius, float max, int mask, QueryTriggerInteraction q, bool all)
        {
            var hits = new List<RaycastHit>(); float m = dir.magnitude; if (m < 1e-9f) return hits; var d = dir / m;
            if (float.IsNaN(max)) return hits;
            foreach (var c in Live(mask, q))
            {
                var s = c.GetShape();
                if (radius > 0 && all && s.kind != ShapeKind.Ground && (s.Closest(o) - o).sqrMagnitude <= radius * radius) { hits.Add(new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -d, distance = 0 }); continue; }
                if (!s.Ray(o, d, radius, out var t, out var n) || t > max) continue;
                if (!all && hits.Count > 0 && t >= hits[0].distance) continue;
                var center = o + d * t; var p = radius > 0 ? s.Closest(center) : center;
                if (radius > 0) { var nn = center - p; if (nn.sqrMagnitude > 1e-10f) n = nn.normalized; }
                var h = new RaycastHit { m_Collider = c, point = p, normal = n, distance = t };
                if (all || hits.Count == 0) hits.Add(h); else hits[0] = h;
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static bool First(List<RaycastHit> l, out RaycastHit hit) { hit = l.Count > 0 ? l[0] : default; return l.Count > 0; }
        static int Fill<T>(List<T> l, T[] results) { int n = Math.Min(l.Count, results.Length); for (int i = 0; i < n; i++) results[i] = l[i]; return n; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        /// <summary>
        /// A capsule sweep is approximated by casting five spheres spaced evenly from p1 to p2 and
        /// keeping each collider's nearest hit. Unity sweeps the exact capsule. The spheres leave
        /// gaps where a thin object can be missed when the spacing, a quarter of the p1-to-p2
        /// length, exceeds twice the radius. For example, p1 to p2 of 4 with radius 0.25 gives
        /// spacing 1 against a covered width of 0.5.
        /// </summary>
        static List<RaycastHit> CapsuleSweep(Vector3 p1, Vector3 p2, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool all)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            for (int i = 0; i <= 4; i++)
                foreach (var h in Cast(Vector3.Lerp(p1, p2, i / 4f), dir, radius, max, mask, q, all))
                    if (!best.TryGetValue(h.m_Collider, out var b) || h.distance < b.distance) best[h.m_Collider] = h;
            var l = new List<RaycastHit>(best.Values); l.Sort((a, b) => a.distance.CompareTo(b.distance)); return l;
        }
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        static List<Collider> Overlap(Shape s, int mask, QueryTriggerInteraction q)
        {
            var r = new List<Collider>(); var b = s.Bounds();
            foreach (var c in Live(mask, q)) { var cs = c.GetShape(); if (cs.Bounds().Intersects(b) && cs.Overlaps(s)) r.Add(c); }
            return r;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Overlap(Shape.Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Overlap(Shape.Sphere(position, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Overlap(Shape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;
        static Quaternion Q(Quaternion q) => q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q;
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Overlap(Shape.Box(center, halfExtents, Q(orientation)), mask, queryTriggerInteraction), results);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { if (!collider1 || !collider2) return; var k = Key(collider1, collider2); if (ignore) s_ignorePairs.Add(k); else s_ignorePairs.Remove(k); }
        /// <summary>
        /// Nothing in this class writes s_layerIgnore, so this always returns false and the layer
        /// checks in Sweep, Separate and Triggers never skip a pair. In Unity, the layer collision
        /// matrix and Physics.IgnoreLayerCollision can make it return true.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => layer1 >= 0 && layer1 < 32 && layer2 >= 0 && layer2 < 32 && (s_layerIgnore[layer1] & (1 << layer2)) != 0;
    }
}
