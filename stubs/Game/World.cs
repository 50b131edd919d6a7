// Stand-in for the game's world (menu, world and profile files, session start and logout, day and weather,
// terrain, water, zones) in the global namespace, as the plug-in uses them: one local world, not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's world layer with one local world. Main-menu setup builds the prefab
/// databases. Play picks a profile and a world, then creates the scene roots: network, zones,
/// environment, camera, GUI and Game. Logout saves the profile and the world's clock, removes those
/// roots and brings the menu back. Profiles and worlds are stored under the save path as key=value
/// text. Terrain is computed, not stored: ZoneSystem points the physics ground at WorldGenerator
/// while it exists, and adds one large sea volume. The time of day is the network clock modulo the
/// day length, which is 1200 s unless changed.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class FileHelpers
{
    public enum FileSource { None, Legacy, Local, Cloud }
    public static bool m_cloudEnabled;
    public static bool CloudStorageSupported { [MethodImpl(MethodImplOptions.NoInlining)] get => m_cloudEnabled; }
    public static bool CloudStorageSupportedAndEnabled { [MethodImpl(MethodImplOptions.NoInlining)] get => m_cloudEnabled && CloudStorageSupported; }
}

public static class Utils
{
    static string s_saveDataPath;
    static string DefaultSaveDataPath()
    {
        var args = Environment.GetCommandLineArgs(); int i = Array.IndexOf(args, "-savedir");
        if (i >= 0 && i + 1 < args.Length) return args[i + 1];
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity3d", "Studio", "Game");
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
    {
        string root = s_saveDataPath ?? DefaultSaveDataPath();
        return fileSource == FileHelpers.FileSource.Cloud ? Path.Combine(root, "cloud") : root;
    }
    public static void SetSaveDataPath(string path) { s_saveDataPath = path; }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal); if (i >= 0) name = name.Substring(0, i);
        i = name.IndexOf(" (", StringComparison.Ordinal); if (i >= 0) name = name.Substring(0, i);
        return name.TrimEnd();
    }
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent) { if (child.name == aName) return child; var found = FindChild(child, aName); if (found) return found; }
        return null;
    }
}

public class World
{
    public string m_name = "", m_seedName = ""; public double m_netTime;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    static readonly Dictionary<string, World> s_loaded = new Dictionary<string, World>();
    public World() { }
    public World(string name, string seedName) { m_name = name; m_seedName = seedName; }
    public string GetPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "worlds_local", m_name + ".fwl");
    // Finds the world by name, from memory or its .fwl file, or creates and saves a new one.
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        if (s_loaded.TryGetValue(name, out var w)) return w;
        w = new World(name, name) { m_fileSource = source };
        string path = w.GetPath();
        if (File.Exists(path))
            foreach (var line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('='); if (i < 0) continue; string k = line.Substring(0, i), v = line.Substring(i + 1);
                if (k == "seedName") { w.m_seedName = v; }
                else if (k == "netTime") w.m_netTime = double.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
            }
        else w.SaveWorldMetaData();
        return s_loaded[name] = w;
    }
    /// <summary>
    /// This stub writes world metadata as plain key=value text, and GetCreateWorld reads back only
    /// seedName and netTime. The game instead writes its world and character files as binary
    /// packages, so files from one cannot be read by the other.
    /// </summary>
    public void SaveWorldMetaData()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllText(GetPath(), "name=" + m_name + "\nseedName=" + m_seedName + "\nnetTime=" + m_netTime.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
    }
}

public class PlayerProfile
{
    public string m_filename; public FileHelpers.FileSource m_fileSource;
    public bool m_firstSpawn = true;
    string m_playerName = "Stranger"; long m_playerID;
    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    { m_filename = filename ?? "player"; m_fileSource = fileSource; m_playerID = ("profile:" + m_filename).GetStableHashCode() & 0x7fffffffL; }
    public void SetName(string name) { m_playerName = name; }
    public string GetPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "characters_local", m_filename + ".fch");
    string m_inventoryData = "", m_customData = "";
    /// <summary>
    /// The profile is kept as key=value lines, with the inventory and custom data as base64
    /// strings. Load leaves every field it does not find at its current value, and it returns false
    /// only when the file is missing. A malformed id or firstSpawn value throws from long.Parse or
    /// bool.Parse instead of making Load return false.
    /// </summary>
    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
            File.WriteAllText(GetPath(), "name=" + m_playerName + "\nid=" + m_playerID + "\nfirstSpawn=" + m_firstSpawn + "\ninventory=" + m_inventoryData + "\ncustomData=" + m_customData + "\n");
            return true;
        }
        catch (Exception e) { System.Console.WriteLine("Failed to save profile " + m_filename + ": " + e.Message); return false; }
    }
    public bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        foreach (var line in File.ReadAllLines(GetPath()))
        {
            int i = line.IndexOf('='); if (i < 0) continue; string k = line.Substring(0, i), v = line.Substring(i + 1);
            if (k == "name") m_playerName = v; else if (k == "id") m_playerID = long.Parse(v); else if (k == "firstSpawn") m_firstSpawn = bool.Parse(v); else if (k == "inventory") m_inventoryData = v; else if (k == "customData") m_customData = v;
        }
        return true;
    }
    // The player's inventory and custom data travel in the profile as base64 ZPackages.
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage(); player.GetInventory().Save(pkg); m_inventoryData = pkg.GetBase64();
        var data = new ZPackage(); data.Write(player.m_customData.Count); foreach (var kv in player.m_customData) { data.Write(kv.Key); data.Write(kv.Value); } m_customData = data.GetBase64();
    }
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (!string.IsNullOrEmpty(m_inventoryData)) player.GetInventory().Load(new ZPackage(m_inventoryData));
        if (!string.IsNullOrEmpty(m_customData)) { var data = new ZPackage(m_customData); for (int n = data.ReadInt(); n > 0; n--) player.m_customData[data.ReadString()] = data.ReadString(); }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_localDamgeTakenRate = 1f;
    static bool m_pause; static float s_timeScaleBeforePause = 1f;
    static PlayerProfile m_profile;
    public bool m_firstSpawn = true, m_shuttingDown;
    public Vector3 m_spawnPoint = Vector3.zero;
    void Awake() { instance = this; if (m_profile == null) SetProfile("player", FileHelpers.FileSource.Local); }
    void Start() { if (!Player.m_localPlayer) SpawnPlayer(m_spawnPoint); }
    void OnDestroy() { if (instance == this) instance = null; }
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_profile = new PlayerProfile(filename, fileSource); m_profile.Load();
    }
    public static PlayerProfile GetProfile() => m_profile;
    // Places the local player from the "Player" prefab on the ground at the spawn point.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
        if (!prefab) { System.Console.WriteLine("Game: no Player prefab"); return null; }
        if (ZoneSystem.instance) spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        Player player = Instantiate(prefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        m_profile.LoadPlayerData(player);
        m_firstSpawn = false; m_profile.m_firstSpawn = false;
        return player;
    }
    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer) m_profile.SavePlayerData(Player.m_localPlayer);
        m_profile.Save();
    }
    // Leaves the world: the profile is saved, the networked objects and the world's scene are removed, and the menu comes back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        if (m_shuttingDown) return; m_shuttingDown = true;
        SavePlayerProfile();
        if (ZNet.m_world != null && ZNet.instance) { ZNet.m_world.m_netTime = ZNet.instance.m_netTime; ZNet.m_world.SaveWorldMetaData(); }
        if (ZNetScene.instance) ZNetScene.instance.Shutdown();
        if (Player.m_localPlayer) Destroy(Player.m_localPlayer.gameObject);
        FejdStartup.UnloadMainScene();
        FejdStartup.ShowMenu();
    }
    public static void Pause() { if (m_pause) return; m_pause = true; s_timeScaleBeforePause = Time.timeScale; Time.timeScale = 0f; }
    public static void Unpause() { if (!m_pause) return; m_pause = false; Time.timeScale = s_timeScaleBeforePause; }
    public static bool IsPaused() => m_pause;
    public static bool CanPause() => ZNet.IsSinglePlayer;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    static readonly List<GameObject> s_mainScene = new List<GameObject>();
    static GameObject s_menuRoot;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    // The main menu comes up: the game's data (ObjectDB, ZNetScene with its prefabs) and the menu's own screens exist from here on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        instance = this;
        SetupObjectDB();
        System.Console.WriteLine("Main menu: type /play to enter a world.");
    }
    public static void SetupObjectDB()
    {
        WorldPrefabs.Build();
        if (!ZNetScene.instance) { var go = new GameObject("_ZNetScene"); DontDestroyOnLoad(go); go.AddComponent<ZNetScene>(); }
        if (!ObjectDB.instance) { var go = new GameObject("_ObjectDB"); DontDestroyOnLoad(go); go.AddComponent<ObjectDB>(); }
        Console.GetOrCreate();
        if (!MessageHud.instance) { var go = new GameObject("_MessageHud"); DontDestroyOnLoad(go); go.AddComponent<MessageHud>(); }
        VanillaContent.Load();
        foreach (var p in WorldPrefabs.NetPrefabs) ZNetScene.instance.AddPrefab(p, true);
        foreach (var p in WorldPrefabs.OtherPrefabs) ZNetScene.instance.AddPrefab(p, false);
        WorldPrefabs.FillDatabase();
        ObjectDB.instance.CopyOtherDB(WorldPrefabs.Database);
    }
    public static void ShowMenu()
    {
        if (instance) return;
        s_menuRoot = new GameObject("_GameMain"); s_menuRoot.AddComponent<FejdStartup>();
    }
    // Leaves the menu for the world chosen on ZNet (a new "Dev" world when none was chosen).
    public void Play(string worldName = null, string profileName = null)
    {
        if (Game.GetProfile() == null || profileName != null) Game.SetProfile(profileName ?? "player", FileHelpers.FileSource.Local);
        if (ZNet.m_world == null || worldName != null) ZNet.SetServer(true, false, false, worldName ?? "Dev", "", World.GetCreateWorld(worldName ?? "Dev", FileHelpers.FileSource.Local));
        LoadMainScene();
    }
    void LoadMainScene()
    {
        if (ZNet.instance) return;
        if (!ZNetScene.instance || !ObjectDB.instance) SetupObjectDB();
        GameObject Root<T>(string name) where T : Component { var go = new GameObject(name); s_mainScene.Add(go); go.AddComponent<T>(); return go; }
        Root<ZNet>("_ZNet");
        WorldGenerator.Initialize(ZNet.m_world);
        Root<ZoneSystem>("_ZoneSystem");
        Root<EnvMan>("_EnvMan");
        Root<AudioMan>("_AudioMan");
        Root<ClutterSystem>("_ClutterSystem");
        var cam = Root<GameCamera>("Main Camera"); cam.AddComponent<Camera>(); cam.tag = "MainCamera";
        var gui = Root<Hud>("_GUI");
        gui.AddComponent<InventoryGui>(); gui.AddComponent<EnemyHud>(); gui.AddComponent<Minimap>(); gui.AddComponent<Menu>(); gui.AddComponent<Chat>(); gui.AddComponent<StoreGui>(); gui.AddComponent<UnityEngine.EventSystems.EventSystem>();
        Root<UnityEngine.EventSystems.EventSystem>("EventSystem").AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
        Root<Game>("_Game");
        System.Console.WriteLine("Entered world " + ZNet.instance.GetWorldName());
        if (s_menuRoot) Destroy(s_menuRoot); else if (this) Destroy(this);
    }
    public static void UnloadMainScene()
    {
        foreach (var go in s_mainScene) if (go) Destroy(go);
        s_mainScene.Clear(); WorldGenerator.instance = null;
    }
}

public class EnvSetup
{
    public string m_name = ""; public bool m_isWet, m_psystemsOutsideOnly; public float m_rainCloudAlpha, m_ambientVol = 0.3f;
    public GameObject[] m_psystems = new GameObject[0]; public GameObject m_envObject;
    public AudioClip m_ambientLoop; public string m_ambientList = "";
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1200L;
    public string m_debugEnv = "";
    public bool m_debugTimeOfDay; public float m_debugTime = 0.5f;
    public bool m_skipTime;
    EnvSetup m_currentEnv;
    void Awake()
    {
        instance = this;
        m_environments = WorldPrefabs.Environments.Select(e => e.Clone()).ToList();
        m_currentEnv = GetEnv("Clear") ?? m_environments.FirstOrDefault();
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => !string.IsNullOrEmpty(m_debugEnv) ? GetEnv(m_debugEnv) : m_currentEnv;
    // Visible day: raw 0.15..0.85 stretches over 0.25..0.75, the two night pieces share the rest.
    public float RescaleDayFraction(float fraction)
    {
        if (fraction >= 0.15f && fraction <= 0.85f) return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
        if (fraction < 0.5f) return fraction / 0.15f * 0.25f;
        return 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
    }
    public float GetRawDayFraction() { double t = ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0.0; return (float)(t % m_dayLengthSec / m_dayLengthSec); }
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : RescaleDayFraction(GetRawDayFraction());
    public bool IsTimeSkipping() => m_skipTime;
    public static bool IsDaylight() { if (!instance) return true; float f = instance.GetDayFraction(); return f >= 0.25f && f <= 0.75f; }
    public static bool IsWet() => instance && (instance.GetCurrentEnvironment()?.m_isWet ?? false);
}

public enum LiquidType { Water = 0, All = 10 }

public class WaterVolume : MonoBehaviour
{
    public static readonly List<WaterVolume> Instances = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;
    public LiquidType m_liquidType = LiquidType.Water;
    public Vector3 m_size = new Vector3(64f, 64f, 64f);
    void Awake() { Instances.Add(this); }
    void OnDestroy() { Instances.Remove(this); }
    public LiquidType GetLiquidType() => m_liquidType;
    /// <summary>
    /// Both arguments are ignored here, so the surface is flat at the volume's own height. The
    /// game's water surface moves with waves at the given point.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => transform.position.y;
    public bool Contains(Vector3 point)
    {
        Vector3 c = transform.position, h = m_size * 0.5f;
        return point.x >= c.x - h.x && point.x <= c.x + h.x && point.z >= c.z - h.z && point.z <= c.z + h.z && point.y <= c.y + 1f && point.y >= c.y - m_size.y;
    }
}

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 point, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        foreach (var v in WaterVolume.Instances) if (v && v.isActiveAndEnabled && (type == LiquidType.All || v.m_liquidType == type) && v.Contains(point)) return v.GetWaterSurface(point, waveFactor);
        return -10000f;
    }
    public static float GetWaterLevel(Vector3 point, ref WaterVolume previousAndOut)
    {
        if (previousAndOut && previousAndOut.isActiveAndEnabled && previousAndOut.Contains(point)) return previousAndOut.GetWaterSurface(point);
        foreach (var v in WaterVolume.Instances) if (v && v.isActiveAndEnabled && v.Contains(point)) { previousAndOut = v; return v.GetWaterSurface(point); }
        previousAndOut = null; return -10000f;
    }
}

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// All keeps the value 895. The named members add up to 799, so All also sets bits 32 and 64
    /// (together 96), which this stub gives no name.
    /// </summary>
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, Ocean = 256, Mistlands = 512, All = 895 }
}

// The world's shape: flat land at the physics ground level around the spawn (meadows, forest further out), a coast from
// x = 100 and a sea 28 m deep under the water (2 m below the land) from x = 140 on.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float CoastStart = 100f, CoastEnd = 140f;
    public static float Land => Physics.groundLevel;
    public static float WaterLevel => Land - 2f;
    public static float SeaFloor => Land - 30f;
    public static void Initialize(World world) { instance = new WorldGenerator(); }
    public static float GetTerrainHeight(float x, float z)
    {
        if (x <= CoastStart) return Land;
        if (x >= CoastEnd) return SeaFloor;
        return Mathf.Lerp(Land, SeaFloor, (x - CoastStart) / (CoastEnd - CoastStart));
    }
    public float GetHeight(float wx, float wy) => GetTerrainHeight(wx, wy);
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (GetTerrainHeight(wx, wy) < WaterLevel) return Heightmap.Biome.Ocean;
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r < 1000f) return Heightmap.Biome.Meadows;
        return r < 2000f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Plains;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float ZoneSize = 64f, ActiveRadius = 5 * ZoneSize;
    public float m_waterLevel = -2f;
    public GameObject m_zonePrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    GameObject m_sea, m_terrain;
    [Serializable] public class ZoneVegetation
    {
        public string m_name = "veg"; public GameObject m_prefab; public bool m_enable = true, m_inForest; public float m_scaleMin = 1f, m_scaleMax = 1f; public Heightmap.Biome m_biome;
    }
    [Serializable] public class ZoneLocation
    {
        public string m_prefabName = ""; public bool m_enable = true; public Heightmap.Biome m_biome; public int m_quantity = 1;
    }
    void Awake()
    {
        instance = this; m_waterLevel = WorldGenerator.WaterLevel;
        m_zonePrefab = WorldPrefabs.ZonePrefab; m_vegetation = WorldPrefabs.Vegetation.ToList(); m_locations = WorldPrefabs.Locations.ToList();
        m_terrain = Physics.Ground; if (!m_terrain.GetComponent<Heightmap>()) m_terrain.AddComponent<Heightmap>();
        // The physics ground follows the terrain, so the coast slopes down into the sea.
        Physics.groundHeight = WorldGenerator.GetTerrainHeight;
        m_sea = new GameObject("Water"); m_sea.transform.SetParent(transform, false);
        m_sea.transform.position = new Vector3(WorldGenerator.CoastStart + 50000f, m_waterLevel, 0f);
        var sea = m_sea.AddComponent<WaterVolume>(); sea.m_size = new Vector3(100000f, 1000f, 100000f);
        int layer = LayerMask.NameToLayer("Water"); if (layer >= 0) m_sea.layer = layer;
    }
    void OnDestroy() { if (instance == this) { instance = null; Physics.groundHeight = null; } }
    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2i zoneID) => ZNetScene.InActiveArea(zoneID, ZNet.instance ? ZNet.instance.GetReferencePosition() : Vector3.zero);
    public float GetGroundHeight(Vector3 p) => WorldGenerator.GetTerrainHeight(p.x, p.z);
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return IsZoneLoaded(p); }
    static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    // Highest solid surface under the point (from heightMargin above it): objects first, else the terrain.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        float ground = GetGroundHeight(p); height = ground;
        Vector3 from = new Vector3(p.x, p.y + heightMargin, p.z);
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, heightMargin * 2f + Mathf.Max(0f, p.y - ground) + 10f, SolidMask) && hit.point.y > ground) height = hit.point.y;
        return IsZoneLoaded(p);
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable] public class SpawnData
    {
        public string m_name = ""; public bool m_enabled = true; public GameObject m_prefab; public Heightmap.Biome m_biome;
    }
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_ambientMixer;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public bool m_playOnAwake = true, m_useVibration; public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f, m_minDelay, m_maxDelay;
    AudioSource m_audioSource;
    void Awake() { m_audioSource = GetComponent<AudioSource>(); if (m_playOnAwake) Play(); }
    // Picks one of the clips at random pitch and volume and hands it to the AudioSource.
    public void Play()
    {
        if (!m_audioSource) m_audioSource = GetComponent<AudioSource>();
        var clips = m_audioClips.Where(c => c).ToArray();
        if (!m_audioSource || clips.Length == 0) return;
        m_audioSource.clip = clips[UnityEngine.Random.Range(0, clips.Length)];
        m_audioSource.pitch = UnityEngine.Random.Range(m_minPitch, m_maxPitch);
        m_audioSource.volume = UnityEngine.Random.Range(m_minVol, m_maxVol);
        m_audioSource.Play();
    }
}

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f, m_flickerSpeed = 10f;
    Light m_light; float m_baseIntensity;
    void Awake() { m_light = GetComponent<Light>(); if (m_light) m_baseIntensity = m_light.intensity; }
    void Update() { if (m_light) m_light.intensity = m_baseIntensity * (1f + Mathf.Sin(Time.time * m_flickerSpeed) * m_flickerIntensity); }
}
