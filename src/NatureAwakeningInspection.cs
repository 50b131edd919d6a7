/*
 * Surveys the running game's registered prefabs, zone vegetation, spawn lists and zone locations,
 * and writes what it finds as Markdown tables and bullet lists to one report file. Run builds the
 * report as a list of lines, section by section, and calls Size and Kind to measure a prefab and
 * read its health and tool tier. AwakeningRule is separate from the report: its methods pick which
 * objects a rule matches and turn an object's height into a creature scale and health. Run needs
 * ZoneSystem.instance and ZNetScene.instance to exist, so it can only run once the world is
 * loaded.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using RenteNix;
namespace RenteNix.Test
{
    internal static class NatureAwakeningInspection
    {
        /// <summary>
        /// Returns the size of the box around the visible meshes, measured in the root's own local
        /// frame, so the root's scale and rotation are left out. Each mesh corner is taken to world
        /// space and then back into the root's local space. A child at local scale 2 with a 1 m
        /// mesh adds 2 m, whatever the root's scale is.
        /// </summary>
        static Vector3 Size(GameObject go)
        {
            // A default Bounds sits at the origin, so the flag tracks whether a real point has
            // been added yet.
            Bounds bounds = default(Bounds); bool any = false;
            foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only counts meshes that have a MeshRenderer on the same object, so colliders and
                // mesh-only helpers are skipped.
                if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>()) continue;
                bool inactive = false;
                // Walks up from the mesh to the root, including the root itself, and skips the
                // mesh if any object on the way is switched off.
                for (Transform t = filter.transform; t && t != go.transform.parent; t = t.parent) if (!t.gameObject.activeSelf) { inactive = true; break; }
                // Lower-detail LOD meshes are skipped so the same shape is not measured twice.
                if (inactive || filter.name.Contains("LOD1") || filter.name.Contains("LOD2") || filter.name.Contains("LOD3")) continue;
                Bounds b = filter.sharedMesh.bounds; Matrix4x4 m = filter.transform.localToWorldMatrix;
                Matrix4x4 local = go.transform.worldToLocalMatrix * m;
                // The eight sign combinations select every corner of the mesh's local box.
                foreach (Vector3 corner in new[] { new Vector3(-1,-1,-1), new Vector3(1,1,1), new Vector3(-1,1,-1), new Vector3(1,-1,1), new Vector3(-1,-1,1), new Vector3(1,1,-1), new Vector3(-1,1,1), new Vector3(1,-1,-1) })
                {
                    Vector3 p = local.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, corner));
                    // The first corner seeds a zero-size box there, so the origin is never pulled
                    // into the result.
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; } else bounds.Encapsulate(p);
                }
            }
            // Returns zero when no mesh passed the filters, for example a prefab made only of
            // colliders.
            return any ? bounds.size : Vector3.zero;
        }
        /// <summary>
        /// Checks the components in a fixed order and returns the first match. An object that has
        /// both TreeBase and Destructible is reported as TreeBase with the tree's values. Pickable
        /// and unmatched objects keep health 0 and tier 0.
        /// </summary>
        static string Kind(GameObject go, out float hp, out int tier)
        {
            hp = 0; tier = 0;
            TreeBase tree = go.GetComponent<TreeBase>(); if (tree) { hp = tree.m_health; tier = tree.m_minToolTier; return "TreeBase"; }
            TreeLog log = go.GetComponent<TreeLog>(); if (log) { hp = log.m_health; tier = log.m_minToolTier; return "TreeLog"; }
            MineRock rock = go.GetComponent<MineRock>(); if (rock) { hp = rock.m_health; tier = rock.m_minToolTier; return "MineRock"; }
            MineRock5 rock5 = go.GetComponent<MineRock5>(); if (rock5) { hp = rock5.m_health; tier = rock5.m_minToolTier; return "MineRock5"; }
            Destructible d = go.GetComponent<Destructible>(); if (d) { hp = d.m_health; tier = d.m_minToolTier; return "Destructible/" + d.m_destructibleType; }
            if (go.GetComponent<Pickable>()) return "Pickable";
            return "—";
        }
        internal static void Run()
        {
            // The first entries are the title and a note with the running game's version string,
            // followed by blank lines that separate Markdown blocks.
            var lines = new List<string> { "# Despertar da natureza — levantamento nativo", "", "Gerado por `Start-Lab.ps1 -NatureAwakenInspect` na cópia do lab (Valheim " + Version.GetVersionString(false) + "). Tamanho = caixa da malha do prefab em escala 1 (x, y, z em metros); a escala do mundo varia entre escalaMin e escalaMax.", "" };
            lines.Add("## Vegetação natural por bioma"); lines.Add(""); lines.Add("| Bioma | Prefab | Componente | Vida | Ferramenta mín. | Tamanho (m) | Escala min–max | Na floresta |"); lines.Add("|---|---|---|---|---|---|---|---|");
            // Keeps one row per biome and prefab. OrderBy is stable, so when several enabled
            // entries share both, the earliest one in m_vegetation wins.
            var vegetationRows = new HashSet<string>();
            foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation.Where(v => v != null && v.m_enable && v.m_prefab).OrderBy(v => v.m_biome.ToString()).ThenBy(v => v.m_prefab.name))
            {
                string identity = v.m_biome + "|" + v.m_prefab.name;
                if (!vegetationRows.Add(identity)) continue;
                string kind = Kind(v.m_prefab, out float hp, out int tier);
                lines.Add("| " + v.m_biome + " | " + v.m_prefab.name + " | " + kind + " | " + hp + " | " + tier + " | " + Size(v.m_prefab).ToString("0.0") + " | " + v.m_scaleMin.ToString("0.00") + "–" + v.m_scaleMax.ToString("0.00") + " | " + (v.m_inForest ? "sim" : "") + " |");
            }
            lines.Add(""); lines.Add("## Criaturas por bioma (SpawnSystem)"); lines.Add(""); lines.Add("| Bioma | Prefab | Tipo | Facção | Vida | Altura da cápsula (m) | IA |"); lines.Add("|---|---|---|---|---|---|---|");
            // Uses the SpawnSystem from the first registered prefab that has one. Its lists are
            // merged with every SpawnSystemList in the scene, including inactive ones, and
            // Contains stops the same list from being added twice.
            SpawnSystem spawner = ZNetScene.instance.m_prefabs.Where(p => p).Select(p => p.GetComponent<SpawnSystem>()).FirstOrDefault(s => s);
            var spawnLists = new List<SpawnSystemList>();
            if (spawner) spawnLists.AddRange(spawner.m_spawnLists.Where(x => x));
            foreach (SpawnSystemList list in UnityEngine.Object.FindObjectsByType<SpawnSystemList>(FindObjectsInactive.Include, FindObjectsSortMode.None)) if (!spawnLists.Contains(list)) spawnLists.Add(list);
            var spawnRows = new HashSet<string>();
            foreach (SpawnSystem.SpawnData s in spawnLists.SelectMany(l => l.m_spawners).Where(s => s != null && s.m_enabled && s.m_prefab).OrderBy(s => s.m_biome.ToString()).ThenBy(s => s.m_prefab.name))
            {
                // Keeps one row per biome and prefab, as in the vegetation table.
                if (!spawnRows.Add(s.m_biome + "|" + s.m_prefab.name)) continue;
                Character c = s.m_prefab.GetComponent<Character>(); var col = s.m_prefab.GetComponent<CapsuleCollider>(); BaseAI ai = s.m_prefab.GetComponent<BaseAI>();
                // The capsule height is multiplied by the prefab's Y scale: a height of 2 at scale
                // 1.5 prints 3.0. A prefab without a Character shows health 0.
                lines.Add("| " + s.m_biome + " | " + s.m_prefab.name + " | " + (c ? c.GetType().Name : "—") + " | " + (c ? c.m_faction.ToString() : "—") + " | " + (c ? c.m_health : 0) + " | " + (!col ? "—" : (col.height * s.m_prefab.transform.localScale.y).ToString("0.0")) + " | " + (ai ? ai.GetType().Name : "—") + " |");
            }
            lines.Add(""); lines.Add("## Criaturas ligadas a plantas, pedra e madeira (todas as registradas)"); lines.Add(""); lines.Add("| Prefab | Tipo | Facção | Vida | Altura da cápsula (m) | Escala do prefab |"); lines.Add("|---|---|---|---|---|---|");
            // Plain substring hints, so short words such as ent or root match any name that
            // contains them.
            string[] creatureHints = { "golem", "greyling", "greydwarf", "troll", "abomination", "root", "tree", "treant", "stone", "rock", "gjall", "tick", "seeker", "blob", "leech", "draugr", "wraith", "ent", "hive", "dverg", "bush" };
            // Every registered prefab with a Character is checked, except players, in name order.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Where(p => p && p.GetComponent<Character>() && !p.GetComponent<Player>()).OrderBy(p => p.name))
            {
                string lower = prefab.name.ToLowerInvariant(); if (!creatureHints.Any(w => lower.Contains(w)) && !lower.Contains("stonegolem")) continue;
                Character c = prefab.GetComponent<Character>(); var col = prefab.GetComponent<CapsuleCollider>();
                // This height is not scaled; the prefab's scale is printed in its own column.
                lines.Add("| " + prefab.name + " | " + c.GetType().Name + " | " + c.m_faction + " | " + c.m_health + " | " + (!col ? "—" : col.height.ToString("0.0")) + " | " + prefab.transform.localScale.ToString("0.00") + " |");
            }
            lines.Add(""); lines.Add("## Piche, Surtling e fogueiras"); lines.Add(""); lines.Add("| Prefab | Componentes | Vida | Tamanho (m) |"); lines.Add("|---|---|---|---|");
            // Merges both prefab lists by name. Networked prefabs are added first, so they win
            // when a name appears in both lists.
            var all = new Dictionary<string, GameObject>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs) if (prefab && !all.ContainsKey(prefab.name)) all[prefab.name] = prefab;
            foreach (GameObject prefab in ZNetScene.instance.m_nonNetViewPrefabs) if (prefab && !all.ContainsKey(prefab.name)) all[prefab.name] = prefab;
            foreach (KeyValuePair<string,GameObject> pair in all.OrderBy(k => k.Key))
            {
                string lower = pair.Key.ToLowerInvariant();
                bool fireplace = pair.Value.GetComponent<Fireplace>();
                // A name containing tar only counts when it does not also contain start, star or
                // target. Surtling, growth and anything with a Fireplace are always kept.
                if (!((lower.Contains("tar") && !lower.Contains("start") && !lower.Contains("star") && !lower.Contains("target")) || lower.Contains("surtling") || fireplace || lower.Contains("growth"))) continue;
                // Lists the distinct component type names across the whole hierarchy, and only the
                // first 14 are printed.
                var types = pair.Value.GetComponentsInChildren<Component>(true).Where(c => c && !(c is Transform)).Select(c => c.GetType().Name).Distinct();
                Character ch = pair.Value.GetComponent<Character>(); WearNTear wnt = pair.Value.GetComponent<WearNTear>();
                // Health is read from the Character, then from WearNTear, and is 0 if there is
                // neither.
                lines.Add("| " + pair.Key + " | " + string.Join(", ", types.Take(14)) + " | " + (ch ? ch.m_health : (wnt ? wnt.m_health : 0)) + " | " + Size(pair.Value).ToString("0.0") + " |");
            }
            lines.Add(""); lines.Add("## Locais com piche"); lines.Add("");
            // A null prefab name is treated as empty, so it never matches tar.
            foreach (ZoneSystem.ZoneLocation l in ZoneSystem.instance.m_locations.Where(l => l != null && l.m_enable && (l.m_prefabName ?? "").ToLowerInvariant().Contains("tar"))) lines.Add("- " + l.m_prefabName + " bioma=" + l.m_biome + " qtd=" + l.m_quantity);
            lines.Add(""); lines.Add("## Serpent e água"); lines.Add("");
            GameObject serpent = ZNetScene.instance.GetPrefab("Serpent");
            // When the Serpent prefab is found, prints its movement and AI fields, its components,
            // and each renderer's materials and shaders. It also lists the effect prefabs in its
            // hit and death effect lists. When the prefab is not found, this section has no
            // serpent lines.
            if (serpent) { Character c = serpent.GetComponent<Character>(); BaseAI ai = serpent.GetComponent<BaseAI>(); lines.Add("- Serpent: " + c.GetType().Name + " vida=" + c.m_health + " canSwim=" + c.m_canSwim + " swimDepth=" + c.m_swimDepth + " swimSpeed=" + c.m_swimSpeed + " flying=" + c.m_flying + " agent=" + (ai ? ai.m_pathAgentType.ToString() : "-") + " ai=" + (ai ? ai.GetType().Name : "-") + " avoidWater=" + (ai && ai.m_avoidWater) + " tamanho=" + Size(serpent).ToString("0.0") + " escala=" + serpent.transform.localScale.ToString("0.00")); lines.Add("- Componentes: " + string.Join(", ", serpent.GetComponentsInChildren<Component>(true).Where(x=>x && !(x is Transform)).Select(x=>x.GetType().Name).Distinct())); foreach (Renderer r in serpent.GetComponentsInChildren<Renderer>(true)) lines.Add("- Renderer " + r.GetType().Name + " " + r.name + " ativo=" + r.gameObject.activeSelf + " materiais=" + string.Join(", ", r.sharedMaterials.Where(m => m).Select(m => m.name + " [" + m.shader.name + "]"))); foreach ((string label, EffectList effects) in new[] { ("hit", c.m_hitEffects), ("death", c.m_deathEffects) }) if (effects != null) lines.Add("- efeitos " + label + ": " + string.Join(", ", effects.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name))); }
            GameObject zone = ZoneSystem.instance.m_zonePrefab; WaterVolume water = zone ? zone.GetComponentInChildren<WaterVolume>(true) : null;
            // Shows the zone water surface's materials and, for each one, up to 40 shader property
            // names, or prints sem WaterVolume when there is none. The sea level is added at the
            // end.
            lines.Add("- Água (zona): " + (water && water.m_waterSurface ? string.Join(", ", water.m_waterSurface.sharedMaterials.Where(m => m).Select(m => m.name + " [" + m.shader.name + "] props=" + string.Join(" ", Enumerable.Range(0, m.shader.GetPropertyCount()).Select(i => m.shader.GetPropertyName(i)).Take(40)))) : "sem WaterVolume") + " nível=" + ZoneSystem.instance.m_waterLevel);
            // Lists up to 40 names, in alphabetical order, from the merged prefab map that contain
            // splash or water.
            foreach (KeyValuePair<string,GameObject> pair in all.Where(k => k.Key.ToLowerInvariant().Contains("splash") || k.Key.ToLowerInvariant().Contains("water")).OrderBy(k=>k.Key).Take(40)) lines.Add("- prefab água/splash: " + pair.Key);
            // The report goes to an evidence folder one level above the game root.
            // File.WriteAllLines does not create folders, so that folder must already exist.
            string output = Path.Combine(Directory.GetParent(Paths.GameRootPath).FullName, "evidence", "nature-awakening-inspection.md");
            File.WriteAllLines(output, lines);
            // Logs the output path with a fixed tag so the log can be searched for it.
            Plugin.instance.InfoLog("NATURE_AWAKEN_INSPECTION " + output);
        }
    }

    /// <summary>
    /// Describes one rule for waking a world object as a creature: which object names, biomes and
    /// heights it applies to, and how the object's height turns into a scale and health.
    /// </summary>
    internal sealed class AwakeningRule
    {
        internal bool Enabled = true;
        /// <summary>
        /// An empty list matches no object at all.
        /// </summary>
        internal string[] Objects = new string[0];
        /// <summary>
        /// An empty set means the rule applies in every biome.
        /// </summary>
        internal HashSet<Heightmap.Biome> Biomes = new HashSet<Heightmap.Biome>();
        internal float MaxObjectHeight = 999f, MinScale = 1f, MaxScale = 1f, MinHealth = 1f, MaxHealth = 1f, Damage = 1f, Speed = 1f;
        internal string Id;
        internal string Label;
        internal string Creature;
        internal float MinObjectHeight;
        internal float ReferenceHeight;

        /// <summary>
        /// Matches an exact name, or the suffix after a leading star, case-sensitively. For
        /// example, *Log matches OakLog.
        /// </summary>
        internal bool MatchesObject(string name) => Objects.Any(o => o == name || o.StartsWith("*", StringComparison.Ordinal) && name.EndsWith(o.Substring(1), StringComparison.Ordinal));
        /// <summary>
        /// The height range includes MinObjectHeight and excludes MaxObjectHeight.
        /// </summary>
        internal bool Matches(string name, Heightmap.Biome biome, float height) => Enabled && MatchesObject(name) && (Biomes.Count == 0 || Biomes.Contains(biome)) && height >= MinObjectHeight && height < MaxObjectHeight;
        /// <summary>
        /// Scales by height relative to ReferenceHeight. With a reference of 4, height 10, MinScale
        /// 1 and MaxScale 2, 2.5 is clamped to 2. If MaxScale is below MinScale, the result is
        /// always MinScale, and so it is when ReferenceHeight is zero or less.
        /// </summary>
        internal float Scale(float height) => ReferenceHeight <= 0 ? MinScale : Mathf.Clamp(height / ReferenceHeight, MinScale, Mathf.Max(MinScale, MaxScale));
        /// <summary>
        /// Maps the scale linearly onto the health range. With scales 1 to 2 and health 100 to 300,
        /// scale 1.5 gives 200. InverseLerp clamps, so a scale outside the range gives the end
        /// value, and a range with no width returns MaxHealth.
        /// </summary>
        internal float Health(float scale) => MaxScale <= MinScale ? MaxHealth : Mathf.Lerp(MinHealth, MaxHealth, Mathf.InverseLerp(MinScale, MaxScale, scale));
    }
}
