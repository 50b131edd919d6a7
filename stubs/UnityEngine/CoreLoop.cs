// Stand-in for Unity's player loop: a simulated fixed-step frame loop (Awake/Start/FixedUpdate/Update/LateUpdate/OnGUI,
// coroutines, deferred Destroy), Time, yield instructions, message lookup by reflection, and Instantiate's cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Advances a simulated clock one frame per Step. Time.BeginFrame moves the frame count and the
    /// scaled time, and the accumulator runs as many fixed steps as fit: FixedUpdate, then
    /// Physics.Simulate, then coroutines waiting on a fixed step. Update, frame-waiting coroutines,
    /// LateUpdate and OnGUI follow, and end-of-frame coroutines and due Destroy calls close the
    /// frame. Behaviours join the per-message lists through Register and get Start through
    /// QueueStart, which RunStarts drains between phases, so no message reaches a behaviour before
    /// its Start. Coroutines are Routine records holding a stack of nested enumerators; Advance
    /// runs one until it yields and records what it waits for, and ResumeRoutines wakes those whose
    /// wait the current phase meets. Messages caches the reflected message methods per type, and
    /// Cloner rebuilds a GameObject tree, then copies fields through a map that points references
    /// inside the original at their copies.
    /// </summary>
    public static class FrameLoop
    {
        public static float FrameTime = 0.02f;
        public static int ExitCode;
        public static bool Quitting;
        public static event Action BeforeFrame, AfterFixedUpdate, AfterUpdate, AfterFrame;
        public static bool CallOnGUI = true;
        internal static bool InPhysicsCallback;
        internal static long FixedSteps;
        static bool s_inEnd;
        static double s_fixedAccum;
        static readonly List<MonoBehaviour> s_update = new(), s_fixed = new(), s_late = new(), s_gui = new();
        static List<MonoBehaviour> s_pendingStart = new();
        static readonly List<Routine> s_routines = new();
        static readonly List<(Object o, double due)> s_destroy = new();

        public static void RunSeconds(float seconds) { int n = Math.Max(1, (int)Math.Ceiling(seconds / FrameTime - 1e-4)); for (int i = 0; i < n && !Quitting; i++) Step(); }
        public static void RunFrames(int frames) { for (int i = 0; i < frames && !Quitting; i++) Step(); }
        public static void Step()
        {
            Time.BeginFrame(FrameTime);
            Input.BeginFrame();
            BeforeFrame?.Invoke();
            RunStarts();
            s_fixedAccum += Time.deltaTime;
            float fdt = Time.fixedDeltaTime;
            while (fdt > 0 && s_fixedAccum >= fdt * 0.9999)
            {
                s_fixedAccum -= fdt; FixedSteps++;
                Time.BeginFixed();
                try
                {
                    ForEach(s_fixed, m => m.FixedUpdate);
                    Physics.Simulate(fdt);
                    ResumeRoutines(Wait.Fixed);
                }
                finally { Time.EndFixed(); }
                RunStarts();
            }
            AfterFixedUpdate?.Invoke();
            RunStarts();
            ForEach(s_update, m => m.Update);
            ResumeRoutines(Wait.Frame);
            AfterUpdate?.Invoke();
            ForEach(s_late, m => m.LateUpdate);
            if (CallOnGUI)
            {
                // As in Unity, OnGUI gets the frame's input event (if any), then a repaint.
                Event input = Event.current;
                // OnGUI gets no Layout event in this stub, only the frame's input event and a
                // repaint; Unity sends a Layout event before each of those unless useGUILayout is
                // false.
                if (input.type != EventType.Repaint) { ForEach(s_gui, m => m.OnGUI); Event.current = new Event { type = EventType.Repaint, mousePosition = input.mousePosition }; }
                GUI.Drawn.Clear(); ForEach(s_gui, m => m.OnGUI);
                Event.current = input;
            }
            s_inEnd = true;
            try { ResumeRoutines(Wait.EndOfFrame); ProcessDestroys(); }
            finally { s_inEnd = false; }
            AfterFrame?.Invoke();
            Compact();
        }
        public static void Shutdown()
        {
            // Only behaviours that define Update, and so sit in the update list, get
            // OnApplicationQuit in this stub; Unity sends it to every behaviour that defines it.
            foreach (var mb in s_update.ToArray()) if (mb) Messages.Call(mb, Messages.Of(mb).OnApplicationQuit);
            foreach (var go in GameObject.All()) if (go._tr._parent is null) Object.DestroyNow(go);
        }
        internal static void Register(MonoBehaviour mb)
        {
            if (mb._registered) return; mb._registered = true;
            var m = Messages.Of(mb);
            if (m.Update != null) s_update.Add(mb);
            if (m.FixedUpdate != null) s_fixed.Add(mb);
            if (m.LateUpdate != null) s_late.Add(mb);
            if (m.OnGUI != null) s_gui.Add(mb);
        }
        internal static void QueueStart(MonoBehaviour mb) { if (!s_pendingStart.Contains(mb)) s_pendingStart.Add(mb); }
        static void RunStarts()
        {
            while (s_pendingStart.Count > 0)
            {
                var list = s_pendingStart; s_pendingStart = new List<MonoBehaviour>(); bool ran = false;
                foreach (var mb in list)
                {
                    if (mb._destroyed || mb._started) continue;
                    if (!mb._live) { s_pendingStart.Add(mb); continue; }
                    mb._started = true; ran = true;
                    var r = Messages.Call(mb, Messages.Of(mb).Start);
                    if (r is IEnumerator e && mb.isActiveAndEnabled) mb.StartCoroutine(e);
                }
                if (!ran) break;
            }
        }
        static void ForEach(List<MonoBehaviour> list, Func<Messages, MethodInfo> pick)
        {
            int n = list.Count;
            for (int i = 0; i < n && i < list.Count; i++)
            {
                var mb = list[i];
                if (mb._live && mb._started && !mb._destroyed) Messages.Call(mb, pick(Messages.Of(mb)));
            }
        }
        static void Compact()
        {
            s_update.RemoveAll(m => m._destroyed); s_fixed.RemoveAll(m => m._destroyed); s_late.RemoveAll(m => m._destroyed); s_gui.RemoveAll(m => m._destroyed);
            s_routines.RemoveAll(r => r.done);
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object o, float t) { foreach (var d in s_destroy) if (ReferenceEquals(d.o, o) && t <= 0 && d.due <= Time.timeAsDouble) return; s_destroy.Add((o, Time.timeAsDouble + Math.Max(0f, t))); }
        static void ProcessDestroys()
        {
            double now = Time.timeAsDouble;
            for (int i = 0; i < s_destroy.Count; i++)
            {
                var d = s_destroy[i];
                if (d.due > now + 1e-9) continue;
                s_destroy.RemoveAt(i--);
                try { Object.DestroyNow(d.o); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- coroutines ----
        internal enum Wait { Frame, Seconds, Fixed, EndOfFrame, Routine, Async }
        internal sealed class Routine
        {
            public MonoBehaviour owner; public Coroutine handle; public IEnumerator root;
            public readonly Stack<IEnumerator> stack = new();
            public Wait wait; public double until; public int afterFrame; public long afterFixed; public AsyncOperation op;
            public bool done; public List<Routine> waiters;
        }
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator e)
        {
            var r = new Routine { owner = owner, root = e }; r.handle = new Coroutine { _r = r };
            r.stack.Push(e); (owner._routines ??= new List<Routine>()).Add(r); s_routines.Add(r);
            Advance(r); return r.handle;
        }
        internal static void StopAll(MonoBehaviour owner) { if (owner._routines == null) return; foreach (var r in owner._routines.ToArray()) Finish(r); }
        static void Finish(Routine r)
        {
            if (r.done) return;
            r.done = true; r.owner._routines?.Remove(r);
            if (r.waiters != null) foreach (var w in r.waiters) if (!w.done && w.owner) Advance(w);
        }
        static void Advance(Routine r)
        {
            while (!r.done)
            {
                if (r.stack.Count == 0) { Finish(r); return; }
                var top = r.stack.Peek(); bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, r.owner); Finish(r); return; }
                if (r.done) return;
                if (!more) { r.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null: r.wait = Wait.Frame; r.afterFrame = Time.frameCount; return;
                    case WaitForSeconds w: r.wait = Wait.Seconds; r.until = Time.timeAsDouble + w.m_Seconds; r.afterFrame = Time.frameCount; return;
                    case WaitForFixedUpdate: r.wait = Wait.Fixed; r.afterFixed = FixedSteps; return;
                    case WaitForEndOfFrame: r.wait = Wait.EndOfFrame; r.afterFrame = s_inEnd ? Time.frameCount : Time.frameCount - 1; return;
                    case Coroutine c: if (c._r == null || c._r.done) continue; r.wait = Wait.Routine; (c._r.waiters ??= new List<Routine>()).Add(r); return;
                    case AsyncOperation op: if (op.isDone) continue; r.wait = Wait.Async; r.op = op; r.afterFrame = Time.frameCount; return;
                    case IEnumerator sub: r.stack.Push(sub); continue;
                    default: r.wait = Wait.Frame; r.afterFrame = Time.frameCount; return;
                }
            }
        }
        static void ResumeRoutines(Wait phase)
        {
            int n = s_routines.Count;
            for (int i = 0; i < n && i < s_routines.Count; i++)
            {
                var r = s_routines[i];
                if (r.done) continue;
                if (!r.owner || !r.owner.gameObject.activeInHierarchy) { Finish(r); continue; }
                bool go = phase switch
                {
                    Wait.Fixed => r.wait == Wait.Fixed && FixedSteps > r.afterFixed,
                    Wait.EndOfFrame => r.wait == Wait.EndOfFrame && Time.frameCount > r.afterFrame,
                    _ => r.wait switch
                    {
                        Wait.Frame => Time.frameCount > r.afterFrame,
                        Wait.Seconds => Time.frameCount > r.afterFrame && Time.timeAsDouble >= r.until - 1e-7,
                        Wait.Async => r.op.isDone,
                        _ => false
                    }
                };
                if (go) Advance(r);
            }
        }
    }

    public static class Time
    {
        static double s_time, s_unscaled, s_fixedTime;
        static readonly DateTime s_start = System.Diagnostics.Process.GetCurrentProcess().StartTime;
        static float s_delta, s_unscaledDelta, s_timeScale = 1f, s_fixedDelta = 0.02f;
        static int s_frame;
        static bool s_inFixed;
        internal static void BeginFrame(float step)
        {
            s_frame++; s_unscaledDelta = step; s_delta = Math.Min(step, maximumDeltaTime) * s_timeScale;
            s_time += s_delta; s_unscaled += step;
        }
        internal static void BeginFixed() { s_inFixed = true; s_fixedTime += s_fixedDelta; }
        internal static void EndFixed() { s_inFixed = false; }
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? s_fixedDelta : s_delta;
        public static float unscaledTime => (float)s_unscaled;
        public static float unscaledDeltaTime => s_inFixed ? s_fixedDelta : s_unscaledDelta;
        public static float fixedTime => (float)s_fixedTime;
        public static float fixedDeltaTime { get => s_fixedDelta; set => s_fixedDelta = Math.Max(0.0001f, value); }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get => s_timeScale; set => s_timeScale = Math.Max(0f, value); }
        public static int frameCount => s_frame;
        // As in Unity, the wall clock since the start, not the simulated time.
        public static float realtimeSinceStartup => (float)(DateTime.Now - s_start).TotalSeconds;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal FrameLoop.Routine _r; internal Coroutine() { } }

    // Unity messages, looked up once per type by walking the class hierarchy (private methods too).
    internal sealed class Messages
    {
        public MethodInfo Awake, Start, Update, FixedUpdate, LateUpdate, OnEnable, OnDisable, OnDestroy, OnGUI, OnApplicationQuit, OnTriggerEnter, OnTriggerExit, OnTriggerStay;
        static readonly Dictionary<Type, Messages> s_cache = new();
        public static Messages Of(Object o)
        {
            var t = o.GetType();
            if (s_cache.TryGetValue(t, out var m)) return m;
            m = new Messages
            {
                Awake = Find(t, "Awake"), Start = Find(t, "Start"), Update = Find(t, "Update"), FixedUpdate = Find(t, "FixedUpdate"), LateUpdate = Find(t, "LateUpdate"),
                OnEnable = Find(t, "OnEnable"), OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"), OnGUI = Find(t, "OnGUI"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
                OnTriggerEnter = Find(t, "OnTriggerEnter", typeof(Collider)), OnTriggerExit = Find(t, "OnTriggerExit", typeof(Collider)), OnTriggerStay = Find(t, "OnTriggerStay", typeof(Collider)),
            };
            s_cache[t] = m; return m;
        }
        static MethodInfo Find(Type t, string name, Type arg = null)
        {
            for (; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != name || mi.IsGenericMethodDefinition) continue;
                    var ps = mi.GetParameters();
                    if (arg == null ? ps.Length == 0 : ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(arg)) return mi;
                }
            return null;
        }
        public static object Call(Object target, MethodInfo mi, params object[] args)
        {
            if (mi == null) return null;
            try { return mi.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null); }
            catch (Exception e) { Debug.LogException(e, target); return null; }
        }
    }

    // Instantiate: clones a GameObject hierarchy (components by their fields, references inside the copy remapped) or an asset.
    internal static class Cloner
    {
        static readonly HashSet<Type> s_base = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform) };
        public static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is GameObject || original is Component)
            {
                var srcGo = original is Component c ? c._go : (GameObject)original;
                var root = Build(srcGo, map); Physics.Dirty();
                var t = root._tr;
                if (parent) { t._parent = parent; parent._children.Add(t); }
                if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
                else if (parent && worldSpace) { t.position = srcGo._tr.position; t.rotation = srcGo._tr.rotation; }
                var pairs = new List<KeyValuePair<object, object>>(map);
                foreach (var kv in pairs) if (kv.Key is Component sc) CopyFields(sc, kv.Value, map);
                root._name = srcGo._name + "(Clone)";
                if (root.activeInHierarchy) GameObject.Propagate(root, true);
                return (Object)map[original];
            }
            var clone = Object.CreateBlank(original.GetType()); map[original] = clone;
            clone.hideFlags = original.hideFlags; CopyFields(original, clone, map);
            clone._name = original._name + "(Clone)";
            if (clone is ScriptableObject so) so.RunAwake();
            return clone;
        }
        static GameObject Build(GameObject s, Dictionary<object, object> map)
        {
            var d = new GameObject(s._name) { _activeSelf = s._activeSelf, layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
            map[s] = d;
            if (s._tr.GetType() != typeof(Transform)) d.AddComponent(s._tr.GetType());
            d._tr._lp = s._tr._lp; d._tr._lr = s._tr._lr; d._tr._ls = s._tr._ls;
            map[s._tr] = d._tr;
            foreach (var c in s._comps)
            {
                if (c is Transform || c._destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n._go = d; d._comps.Add(n); map[c] = n;
                if (c is Behaviour b) ((Behaviour)n)._enabled = b._enabled;
                if (n is Collider col) Physics.Register(col);
            }
            foreach (var ch in s._tr._children)
            {
                if (ch._go._destroyed) continue;
                var dc = Build(ch._go, map); dc._tr._parent = d._tr; d._tr._children.Add(dc._tr);
            }
            return d;
        }
        static readonly Dictionary<Type, bool> s_refs = new();
        static bool HasRefs(Type t)
        {
            if (s_refs.TryGetValue(t, out var r)) return r;
            s_refs[t] = false;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasRefs(f.FieldType))) { r = true; break; }
            return s_refs[t] = r;
        }
        static bool IsEngine(Type t) => t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);
        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0, bool all = false)
        {
            for (var t = src.GetType(); t != null && !s_base.Contains(t) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                bool eng = all || IsEngine(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!eng && !Serialized(f)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, depth, eng));
                }
            }
        }
        // Script fields follow Unity's serialization: public or [SerializeField], not readonly, not delegates or System collections
        // other than List<T> (those keep the value the constructor gave them). Engine stand-ins copy all their state.
        static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsNotSerialized && !f.IsDefined(typeof(SerializeField))) return false;
            if (!(f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference)))) return false;
            var ft = f.FieldType;
            if (typeof(Delegate).IsAssignableFrom(ft)) return false;
            if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) return true;
            return !(ft.IsClass && ft != typeof(string) && !ft.IsArray && (ft.Namespace ?? "").StartsWith("System", StringComparison.Ordinal));
        }
        static object CopyValue(object v, Dictionary<object, object> map, int depth, bool eng)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal || v is Delegate || v is Type || v is MemberInfo) return v;
            if (map.TryGetValue(v, out var m)) return m;
            if (v is Object || depth > 8) return v;
            if (t.IsValueType) { if (!IsEngine(t) || !HasRefs(t)) return v; var box = RuntimeHelpers.GetUninitializedObject(t); CopyFields(v, box, map, depth + 1, true); return box; }
            if (v is Array a)
            {
                if (a.Rank != 1) return a.Clone();
                var na = Array.CreateInstance(t.GetElementType(), a.Length); map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1, eng), i);
                return na;
            }
            if (t.IsGenericType)
            {
                var def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>) || def == typeof(HashSet<>))
                {
                    var nl = Activator.CreateInstance(t); map[v] = nl; var add = t.GetMethod("Add");
                    foreach (var e in (IEnumerable)v) add.Invoke(nl, new[] { CopyValue(e, map, depth + 1, eng) });
                    return nl;
                }
                if (def == typeof(Dictionary<,>))
                {
                    var nd = (IDictionary)Activator.CreateInstance(t); map[v] = nd;
                    foreach (DictionaryEntry e in (IDictionary)v) nd[CopyValue(e.Key, map, depth + 1, eng)] = CopyValue(e.Value, map, depth + 1, eng);
                    return nd;
                }
            }
            bool engClass = IsEngine(t), ser = t.IsSerializable && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
            if (!engClass && !ser) return v;
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = copy; CopyFields(v, copy, map, depth + 1, engClass); return copy;
        }
    }
}
