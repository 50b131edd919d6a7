// Stand-in for the separately loaded VFX workbench plug-in that ProjectileCatalogTest.cs drives by
// reflection; that plug-in is not part of this project. Written from those callers only: its
// projectile tab, a catalog of the game's own projectile prefabs, a flying appearance-only preview
// of the one picked, and the settings that a preset file takes. No settings screen.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ValheimVfxWorkbench
{
    [BepInPlugin("local.vfx.workbench", "VFX Workbench (stand-in)", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        // The preset form that PresetVfx reads: a copy of a native prefab, worn by a projectile
        // with its particles in local space.
        public sealed class Settings
        {
            public int schema = 2;
            public string prefab = "";
            public bool compose;
            public bool projectileAppearance = true;
            public bool projectileLocal = true;
        }

        public int workbenchTab;
        public List<GameObject> catalog = new List<GameObject>();
        public GameObject preview;
        public Settings settings = new Settings();
        GameObject selected;

        // The game's own projectile prefabs; clones that mods register sit under Jotunn's holder.
        public void Scan()
        {
            catalog = ZNetScene.instance.m_prefabs.Where(p => p && p.transform.root.name != "JotunnPrefabs" && p.GetComponent<Projectile>()).OrderBy(p => p.name).ToList();
        }

        public void Select(string name)
        {
            selected = catalog.FirstOrDefault(p => p.name == name);
            if (selected) settings.prefab = selected.name;
        }

        // A copy of the selected prefab with nothing but its looks, flying away from the player.
        public void PlayNow()
        {
            Clear();
            if (!selected) return;
            var staging = new GameObject("WorkbenchStaging");
            staging.SetActive(false);
            preview = Instantiate(selected, staging.transform);
            foreach (var c in preview.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(c);
            foreach (var c in preview.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
            foreach (var c in preview.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(c);
            foreach (var c in preview.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(c);
            Transform from = Player.m_localPlayer ? Player.m_localPlayer.transform : transform;
            preview.transform.SetParent(null, false);
            preview.transform.SetPositionAndRotation(from.position + from.forward * 2f + Vector3.up * 1.5f, from.rotation);
            Destroy(staging);
        }

        public void Clear()
        {
            if (preview) Destroy(preview);
            preview = null;
        }

        void Update()
        {
            if (preview) preview.transform.position += preview.transform.forward * (10f * Time.deltaTime);
        }
    }
}
