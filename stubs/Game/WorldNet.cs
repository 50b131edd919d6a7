// Stand-in for the game's networking (ZNet, ZDO store, ZPackage, routed RPC, ZNetScene, ObjectDB): one local server, no sockets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs the game's network objects inside one process. A ZNet's Awake creates the ZDO store and the
/// routed-RPC hub and sets their static instances. Each ZNetView on Awake takes ZNetView.m_initZDO
/// when it is set, or else asks ZDOMan for a new ZDO numbered by the session ID and a counter, and
/// ZNetScene maps each ZDO back to its view. Routed calls are written into a ZPackage argument by
/// argument and read back by reflection on the registered handler's type arguments, so a handler
/// parameter of a type ZPackage cannot read throws. A view that wakes while no ZDOMan exists gets
/// no ZDO.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same int in every run.
    public static int GetStableHashCode(this string str)
    {
        // The game's own GetStableHashCode uses a different formula, so a name hashed here does
        // not give the number the real game stores in its saves or sends over its network.
        unchecked { uint h = 2166136261; foreach (char c in str) { h ^= c; h *= 16777619; } return (int)h; }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    long m_userID; uint m_id;
    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0L && m_id == 0u;
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

public class ZPackage
{
    MemoryStream m_stream = new MemoryStream(); BinaryWriter m_writer; BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64) : this() { if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64)); }
    public void Load(byte[] data) { Clear(); m_writer.Write(data); m_stream.Position = 0; }
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() { long u = m_reader.ReadInt64(); return new ZDOID(u, m_reader.ReadUInt32()); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(); return new Vector3(x, y, ReadSingle()); }
    public Vector2i ReadVector2i() { int x = ReadInt(); return new Vector2i(x, ReadInt()); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Quaternion(x, y, z, ReadSingle()); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    // Writes one RPC argument by its runtime type and reads it back by the handler's parameter type.
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case ZPackage p: Write(p); break; case byte[] a: Write(a); break; case bool b: Write(b); break;
            case int i: Write(i); break; case uint u: Write(u); break; case long l: Write(l); break; case ulong ul: Write(ul); break;
            case float f: Write(f); break; case double d: Write(d); break; case string s: Write(s); break; case ZDOID z: Write(z); break;
            case Vector3 v: Write(v); break; case Quaternion q: Write(q); break; case Vector2i v2: Write(v2); break;
            case null: throw new ArgumentNullException("RPC argument");
            default: throw new ArgumentException("ZPackage cannot write " + o.GetType());
        }
    }
    internal object ReadObject(Type t)
    {
        if (t == typeof(ZPackage)) return ReadPackage(); if (t == typeof(byte[])) return ReadByteArray(); if (t == typeof(bool)) return ReadBool();
        if (t == typeof(int)) return ReadInt(); if (t == typeof(uint)) return ReadUInt(); if (t == typeof(long)) return ReadLong(); if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle(); if (t == typeof(double)) return ReadDouble(); if (t == typeof(string)) return ReadString(); if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector3)) return ReadVector3(); if (t == typeof(Quaternion)) return ReadQuaternion(); if (t == typeof(Vector2i)) return ReadVector2i();
        throw new ArgumentException("ZPackage cannot read " + t);
    }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode(), s_maxHealth = "max_health".GetStableHashCode(),
        s_emote = "emote".GetStableHashCode(), s_emoteID = "emoteID".GetStableHashCode(), s_emoteOneshot = "emote_oneshot".GetStableHashCode(),
        s_tamed = "tamed".GetStableHashCode(), s_scaleHash = "scale".GetStableHashCode(),
        s_fuel = "fuel".GetStableHashCode(), s_level = "level".GetStableHashCode(), s_noise = "noise".GetStableHashCode(), s_playerID = "playerID".GetStableHashCode(),
        s_playerName = "playerName".GetStableHashCode(), s_items = "items".GetStableHashCode(), s_inUse = "InUse".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    long m_owner; int m_prefab; Vector3 m_position; Quaternion m_rotation = Quaternion.identity;
    public uint DataRevision, OwnerRevision;
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>(); readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>(); readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>(); readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }
    public static KeyValuePair<int, int> GetHashZDOID(string name) => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    void Changed() { DataRevision++; }
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool HasOwner() => m_owner != 0L;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; OwnerRevision++; }
    public void SetOwnerInternal(long uid) { m_owner = uid; }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position == pos) return; m_position = pos; Changed(); }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (m_rotation == rot) return; m_rotation = rot; Changed(); }
    static int H(string name) => name.GetStableHashCode();
    public void Set(string name, float value) => Set(H(name), value);
    public void Set(string name, int value) => Set(H(name), value);
    public void Set(string name, long value) => Set(H(name), value);
    public void Set(string name, bool value) => Set(H(name), value);
    public void Set(string name, string value) => Set(H(name), value);
    public void Set(string name, Vector3 value) => Set(H(name), value);
    public void Set(string name, Quaternion value) => Set(H(name), value);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(int hash, Vector3 value) { m_vecs[hash] = value; Changed(); }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public void Set(KeyValuePair<int, int> hash, ZDOID id) { Set(hash.Key, id.UserID); Set(hash.Value, (long)id.ID); }
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(H(name), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(H(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(H(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(H(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(H(name), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(H(name), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(H(name), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetVec3(int hash, out Vector3 value) => m_vecs.TryGetValue(hash, out value);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(KeyValuePair<int, int> hash) { long u = GetLong(hash.Key), i = GetLong(hash.Value); return new ZDOID(u, (uint)i); }
    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " owner " + m_owner;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID = 1000000001L;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid = 1;
    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetOwnerInternal(s_sessionID); zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo; return zdo;
    }
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }
    // Hands every ZDO in the active area whose owner is no longer connected to the given peer.
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        var connected = new HashSet<long> { s_sessionID };
        if (ZNet.instance) foreach (var p in ZNet.instance.GetPeers()) connected.Add(p.m_uid);
        float range = ZoneSystem.ActiveRadius;
        foreach (var zdo in m_objectsByID.Values)
        {
            Vector3 d = zdo.GetPosition() - refPosition;
            if (new Vector2(d.x, d.z).magnitude > range) continue;
            if (!zdo.HasOwner() || !connected.Contains(zdo.GetOwner())) zdo.SetOwner(uid);
        }
    }
}

public class ZNetPeer
{
    public long m_uid; public bool m_server;
    public ZNetPeer(long uid, string name) { m_uid = uid; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world; public static bool m_isServer = true, m_openServer;
    public double m_netTime = 1560.0;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZDOMan m_zdoMan; public ZRoutedRpc m_routedRpc;
    void Awake()
    {
        instance = this; m_zdoMan = new ZDOMan(); m_routedRpc = new ZRoutedRpc(m_isServer);
        if (m_world != null && m_world.m_netTime > 0) m_netTime = m_world.m_netTime;
    }
    void Update() { m_netTime += Time.deltaTime; if (m_world != null) m_world.m_netTime = m_netTime; }
    void OnDestroy() { if (instance == this) { instance = null; if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null; if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null; } }
    /// <summary>
    /// Only the server flags and the world are kept; the public flag, server name and password are
    /// ignored here, while the game's SetServer stores them.
    /// </summary>
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    { m_isServer = server; m_openServer = openServer; m_world = world; }
    public static void ResetServerHost() { m_isServer = true; }
    public bool IsServer() => m_isServer;
    public static bool IsSinglePlayer => m_isServer && !m_openServer;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) { m_netTime = time; }
    public List<ZNetPeer> GetPeers() => m_peers;
    public int GetPeerConnections() => m_peers.Count;
    public int GetNrOfPlayers() => Player.GetAllPlayers().Count + m_peers.Count;
    public string GetWorldName() => m_world != null ? m_world.m_name : "";
    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : (GameCamera.instance ? GameCamera.instance.transform.position : Vector3.zero);
}

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public bool m_syncInitialScale;
    ZDO m_zdo;
    void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO; m_initZDO = null;
            transform.position = m_zdo.GetPosition(); transform.rotation = m_zdo.GetRotation();
            if (m_syncInitialScale && m_zdo.GetVec3(ZDOVars.s_scaleHash, out Vector3 scale)) transform.localScale = scale;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }
    void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this); }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() { m_zdo = null; }
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; if (m_zdo != null) m_zdo.Set(ZDOVars.s_scaleHash, scale); }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    readonly bool m_server; long m_id;
    public ZRoutedRpc(bool server) { m_server = server; m_id = ZDOMan.GetSessionID(); instance = this; }
    public long GetServerPeerID() => m_server ? m_id : (ZNet.instance ? ZNet.instance.GetPeers().Where(p => p.m_server).Select(p => p.m_uid).FirstOrDefault() : 0L);
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = f; }
    // Arguments go through a ZPackage as on the wire; a call for everybody or for this peer runs here with sender = this peer,
    // and one for everybody or for a connected peer goes to that peer (the host stands in for its client: m_sendToPeer(peer, method, arguments)).
    public Action<long, string, ZPackage> m_sendToPeer;
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage(); foreach (var p in parameters) pkg.WriteObject(p);
        if (targetPeerID == Everybody || targetPeerID == m_id) HandleRoutedRPC(m_id, methodName, new ZPackage(pkg.GetArray()));
        if (ZNet.instance) foreach (var peer in ZNet.instance.GetPeers()) if (targetPeerID == Everybody || targetPeerID == peer.m_uid) m_sendToPeer?.Invoke(peer.m_uid, methodName, new ZPackage(pkg.GetArray()));
    }
    // Delivers a call as if it came from the given peer (used by hosts and tests for remote peers).
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage(); foreach (var p in parameters) pkg.WriteObject(p);
        HandleRoutedRPC(sender, methodName, new ZPackage(pkg.GetArray()));
    }
    public bool HandleRoutedRPC(long sender, string methodName, ZPackage pkg)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) return false;
        var types = f.GetType().GetGenericArguments();
        var args = new object[types.Length]; args[0] = sender;
        for (int i = 1; i < types.Length; i++) args[i] = pkg.ReadObject(types[i]);
        f.DynamicInvoke(args); return true;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    void Awake() { instance = this; RebuildNamed(); }
    void OnDestroy() { if (instance == this) instance = null; }
    public void RebuildNamed()
    {
        foreach (var p in m_prefabs.Concat(m_nonNetViewPrefabs)) if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    public void AddPrefab(GameObject prefab, bool networked = true)
    {
        if (!prefab) return; var list = networked ? m_prefabs : m_nonNetViewPrefabs;
        if (!list.Contains(prefab)) list.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var go) && go ? go : null;
    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out var v) && v == view) m_instances.Remove(zdo); }
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v ? v.gameObject : null;
    public GameObject FindInstance(ZDOID id) => ZDOMan.instance == null ? null : FindInstance(ZDOMan.instance.GetZDO(id));
    // Removes a networked object: its ZDO leaves the store, then the GameObject is destroyed (called as scene.Destroy(go), see ZNetSceneExtensions).
    public void DestroyNetObject(GameObject go)
    {
        if (!go) return;
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO(); m_instances.Remove(zdo); view.ResetZDO();
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
    public static bool InActiveArea(Vector2i zone, Vector3 refPoint) => InActiveArea(zone, ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone) => Math.Abs(zone.x - refCenterZone.x) <= 2 && Math.Abs(zone.y - refCenterZone.y) <= 2;
    // Removes every networked object of the session and forgets the instance map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (var view in m_instances.Values.ToList()) if (view) UnityEngine.Object.Destroy(view.gameObject);
        m_instances.Clear();
    }
}

// ZNetScene.instance.Destroy(go) reaches the scene's destroy, while ZNetScene.Destroy(go) stays Unity's static Object.Destroy.
public static class ZNetSceneExtensions
{
    public static void Destroy(this ZNetScene scene, GameObject go) => scene.DestroyNetObject(go);
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale;
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    // The owner writes its transform into the ZDO; other peers would read it back.
    void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return; ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner()) { if (m_syncPosition) zdo.SetPosition(transform.position); if (m_syncRotation) zdo.SetRotation(transform.rotation); if (m_syncScale) zdo.Set(ZDOVars.s_scaleHash, transform.localScale); }
        else { if (m_syncPosition) transform.position = zdo.GetPosition(); if (m_syncRotation) transform.rotation = zdo.GetRotation(); }
    }
}

public static class Version
{
    public const int m_major = 0, m_minor = 220, m_patch = 5;
    public static string GetVersionString(bool includeMercurialHash = false) => m_major + "." + m_minor + "." + m_patch;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public static event Action<ObjectDB> OnCopiedOtherDB;
    void Awake() { instance = this; UpdateRegisters(); }
    void OnDestroy() { if (instance == this) instance = null; }
    public void UpdateRegisters() { m_itemByHash.Clear(); foreach (var item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items.ToList(); m_StatusEffects = other.m_StatusEffects.ToList();
        UpdateRegisters(); OnCopiedOtherDB?.Invoke(this);
    }
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    /// <summary>
    /// On a miss or a destroyed prefab this stub rebuilds the hash map from m_items and looks
    /// again, so an item added to m_items without UpdateRegisters is still found; the game's lookup
    /// only reads its map.
    /// </summary>
    public GameObject GetItemPrefab(int hash) { if (!m_itemByHash.TryGetValue(hash, out var go) || !go) { UpdateRegisters(); m_itemByHash.TryGetValue(hash, out go); } return go ? go : null; }
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se && se.name.GetStableHashCode() == nameHash);
}
