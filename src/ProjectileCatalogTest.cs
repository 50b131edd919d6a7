/*
 * Drives a separately loaded workbench plugin through reflection to check two things: that a
 * native projectile picked from its catalog previews as a harmless appearance that moves, and that
 * saving the workbench settings makes a newly spawned LightningMissile carry that appearance and
 * lose it when destroyed. The preset file is read first and written back in finally, together with
 * destroying the test missile and clearing the workbench. A failed step therefore leaves no
 * changed preset or stray objects behind.
 */
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class ProjectileCatalogTest
    {
        /// <summary>
        /// A failure throws with the label, which ends the coroutine at that step. A success logs
        /// the label behind a fixed marker so passed steps can be counted in the log.
        /// </summary>
        private static void Check(bool b, string s) { if (!b) throw new Exception(s); Plugin.instance.InfoLog("PROJECTILE_CATALOG_PASS " + s); }
        internal static IEnumerator Run(Player player)
        {
            var benchType = AccessTools.TypeByName("ValheimVfxWorkbench.Plugin");
            Check(benchType != null, "workbench loaded");
            var bench = UnityEngine.Object.FindObjectOfType(benchType);
            var path = Path.Combine(Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "ThunderclapProjectile.json");
            // The raw bytes are kept so that finally restores the exact original file instead of a
            // reserialized copy.
            byte[] saved = File.ReadAllBytes(path);
            GameObject missile = null;
            try
            {
                // Workbench members are reached only by name, so a missing member makes
                // AccessTools return null and the following call throw.
                AccessTools.Field(benchType, "workbenchTab").SetValue(bench, 2);
                AccessTools.Method(benchType, "Scan").Invoke(bench, null);
                var catalog = (List<GameObject>)AccessTools.Field(benchType, "catalog").GetValue(bench);
                Check(catalog.Count > 0, "native projectiles catalog " + catalog.Count);
                // The list of catalog names goes to an evidence folder one level above the preset
                // directory.
                File.WriteAllLines(Path.Combine(Path.GetDirectoryName(path), "..", "evidence", "native-projectiles.txt"), catalog.Select(c => c.name));
                // Prefers the first entry whose name contains "fireball" (case-insensitive) and
                // that PrefabManager can resolve. Otherwise it takes the first resolvable entry,
                // and First throws if there is none.
                var choice = catalog.FirstOrDefault(c => c.name.IndexOf("fireball", StringComparison.OrdinalIgnoreCase) >= 0 && PrefabManager.Instance.GetPrefab(c.name))
                             ?? catalog.First(c => PrefabManager.Instance.GetPrefab(c.name));
                AccessTools.Method(benchType, "Select").Invoke(bench, new object[] { choice.name });
                AccessTools.Method(benchType, "PlayNow").Invoke(bench, null);
                var preview = (GameObject)AccessTools.Field(benchType, "preview").GetValue(bench);
                // Inactive children are included in the search, so the preview must be appearance
                // only: no Projectile, collider, network view or audio anywhere in it.
                Check(preview && !preview.GetComponentInChildren<Projectile>(true) && preview.GetComponentsInChildren<Collider>(true).Length==0 && preview.GetComponentsInChildren<ZNetView>(true).Length==0 && preview.GetComponentsInChildren<AudioSource>(true).Length==0, "safe appearance preview " + choice.name);
                var start = preview.transform.position;
                yield return new WaitForSeconds(0.15f);
                // After 0.15 s the preview must still exist and have moved more than 0.1 m.
                Check(preview && Vector3.Distance(start, preview.transform.position) > 0.1f, "preview flies");

                // Writing the serialized settings to the Thunderclap preset path is how the chosen
                // appearance reaches the missile spawned below.
                string json = JsonConvert.SerializeObject(AccessTools.Field(benchType, "settings").GetValue(bench));
                File.WriteAllText(path, json);
                AccessTools.Method(benchType, "Clear").Invoke(bench, null);
                missile = new GameObject("CatalogPresetMissile");
                missile.transform.position = player.transform.position + Vector3.up * 10f;
                var m = missile.AddComponent<LightningMissile>();
                m.Replica = true; m.Initialize(player, Vector3.up, MagicSystem.TrajectoryMode.Straight);
                // Two frames pass before the checks so the missile can finish setting itself up.
                yield return null; yield return null;
                Check(missile.GetComponent<ThunderclapProjectileVisual>(), "saved native appearance consumed by Thunderclap");
                Check(missile.GetComponentsInChildren<Renderer>().Length > 0 && missile.GetComponentsInChildren<Collider>().Length == 0, "projectile renderers without native colliders");
                Check(missile.GetComponentsInChildren<ParticleSystem>().All(ps => ps.main.simulationSpace == ParticleSystemSimulationSpace.Local), "body particles follow projectile");
                // The appearance instance is captured before the missile is destroyed. After two
                // more frames it must compare as destroyed.
                var visual = PresetVfx.CombustionPreset.LastInstance;
                UnityEngine.Object.Destroy(missile);
                yield return null; yield return null;
                Check(!visual, "appearance removed with projectile");
            }
            finally
            {
                File.WriteAllBytes(path, saved);
                if (missile) UnityEngine.Object.Destroy(missile);
                AccessTools.Method(benchType, "Clear").Invoke(bench, null);
            }
        }
    }
}
