// Stand-in for the game's world data assets: the vanilla ObjectDB the menu copies from, the environments, the zone prefab with
// its sea surface and the zone lists, kept under an inactive holder so nothing in it wakes. The vanilla prefabs themselves come
// from VanillaContent (WorldContent.cs), which also fills NetPrefabs and OtherPrefabs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class WorldPrefabs
{
    public static GameObject Holder;
    public static readonly List<GameObject> NetPrefabs = new List<GameObject>(), OtherPrefabs = new List<GameObject>();
    public static readonly List<EnvSetup> Environments = new List<EnvSetup>();
    public static readonly List<ZoneSystem.ZoneVegetation> Vegetation = new List<ZoneSystem.ZoneVegetation>();
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();
    public static ObjectDB Database; public static GameObject ZonePrefab;
    public static void Build()
    {
        if (Holder) return;
        Holder = new GameObject("_WorldData"); Holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(Holder);
        Database = Holder.AddComponent<ObjectDB>();
        ZonePrefab = new GameObject("_Zone"); ZonePrefab.transform.SetParent(Holder.transform, false);
        var water = new GameObject("WaterSurface"); water.transform.SetParent(ZonePrefab.transform, false);
        water.layer = Math.Max(0, LayerMask.NameToLayer("Water"));
        var volume = water.AddComponent<WaterVolume>(); volume.m_size = new Vector3(ZoneSystem.ZoneSize, 60f, ZoneSystem.ZoneSize);
        volume.m_waterSurface = water.AddComponent<MeshRenderer>(); water.AddComponent<MeshFilter>();
        volume.m_waterSurface.sharedMaterial = new Material(Shader.Find("Standard")) { name = "water" };
        foreach (var name in new[] { "Clear", "Twilight_Clear", "Misty", "Rain", "LightRain", "ThunderStorm", "Snow", "SnowStorm", "Bonemass" })
            Environments.Add(new EnvSetup { m_name = name, m_isWet = name.Contains("Rain") || name == "ThunderStorm" || name == "Bonemass", m_rainCloudAlpha = name == "Bonemass" || name == "ThunderStorm" ? 0.8f : 0f });
    }
    // The vanilla content the menu's ObjectDB copies: every item prefab and status effect of VanillaContent.
    public static void FillDatabase()
    {
        Database.m_items = VanillaContent.Prefabs.Values.Where(go => go && go.GetComponent<ItemDrop>()).ToList();
        Database.m_StatusEffects = VanillaContent.StatusEffects.Where(se => se).ToList();
    }
}
