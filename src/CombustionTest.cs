/*
 * Runs a scripted check of the combustion rune inside a live game session, as a coroutine that
 * yields between steps so game time can pass. Every assertion goes through Check, so the first
 * failure throws and stops the run. It tests the pure area geometry first, then spawns targets,
 * casts, and follows the mark and fire effects through their timers. When graphics are enabled it
 * also rewrites preset JSON files on disk to prove live reloading, and restores each file in a
 * finally block.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class CombustionTest
    {
        /// <summary>
        /// Throws on a false condition, which ends the enclosing coroutine; otherwise it logs a
        /// pass line tagged with the description.
        /// </summary>
        private static void Check(bool b, string s) { if (!b) throw new Exception("Combustion: " + s); Plugin.instance.InfoLog("COMBUSTION_PASS " + s); }
        internal static IEnumerator Run(Player p)
        {
            // Fixed sphere center used for the geometry checks, which need no spawned characters.
            var c = new Vector3(0, 1000, 0);
            // With radius 5, a point 4 units out along either direction of each axis must count as
            // inside, and a point 6 units out must not.
            foreach (var v in new[] { Vector3.right, Vector3.up, Vector3.forward }) { Check(RuneAreaDebug.Contains(c, c + v * 4, 5, false) && RuneAreaDebug.Contains(c, c - v * 4, 5, false), "sphere includes positive and negative axis " + v); Check(!RuneAreaDebug.Contains(c, c + v * 6, 5, false), "sphere excludes outside axis " + v); }
            // The box lies one unit under the center, so the point 3 units down sits beyond it.
            // SyncTransforms makes the new collider visible to physics queries in this same frame
            // rather than after the next physics step.
            var floor = new GameObject("AreaTestFloor"); floor.transform.position = c - Vector3.up; var box = floor.AddComponent<BoxCollider>(); box.size = new Vector3(10, .2f, 10); Physics.SyncTransforms();
            // The same point must be accepted when the last argument is false and rejected when it
            // is true. The finally block removes the floor even when a check throws.
            try { Check(RuneAreaDebug.Contains(c, c - Vector3.up * 3, 5, false), "sphere reaches below floor when obstruction disabled"); Check(!RuneAreaDebug.Contains(c, c - Vector3.up * 3, 5, true), "optional obstruction blocks floor"); }
            finally { UnityEngine.Object.Destroy(floor); }
            // Three targets: one 2 units ahead, a tame one 2 units to the right (second argument
            // true), and one 15 units ahead.
            var enemy = TestArea.Spawn(p.transform.position + p.transform.forward * 2); var tame = TestArea.Spawn(p.transform.position + p.transform.right * 2, true); var far = TestArea.Spawn(p.transform.position + p.transform.forward * 15);
            // The baseline health lets the test show later that the cast itself dealt no damage.
            enemy.SetHealth(1000); var before = enemy.GetHealth(); p.AddStamina(200);
            yield return new WaitForSeconds(.2f); Check(InnerCombustion.Ready, "rune registered");
            var rune = InnerCombustion.Give(p);
            Check(rune != null && RuneBag.Accepts(rune) && RuneHotbar.Supported(rune), "rune supports inventory bag and hotbar");
            // Waits up to 8 seconds for the player to leave any busy state; on timeout it moves
            // on, and the cast check decides the outcome.
            var wait = Time.time + 8;
            while ((p.InAttack() || p.IsStaggering() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < wait) yield return null;
            p.AddStamina(200);
            // Logs the player state and cost before casting, so a failed cast can be diagnosed
            // from the log.
            Plugin.instance.InfoLog("COMBUSTION_STATE dead=" + p.IsDead() + " attack=" + p.InAttack() + " stagger=" + p.IsStaggering() + " attached=" + p.IsAttached() + " stamina=" + p.GetStamina() + " cost=" + InnerCombustion.Cost.Value);
            // The previous setting is kept so it can be written back once the debug visual has
            // been checked.
            bool oldDebug = RuneAreaDebug.Combustion.Value;
            RuneAreaDebug.Combustion.Value = true;
            Check(InnerCombustion.TryCast(p), "cast succeeds");
            // Two frames pass so the objects spawned by the cast exist before they are inspected.
            yield return null;
            yield return null;
            if (NetworkMagic.Graphics)
            {
                var instance = PresetVfx.CombustionPreset.LastInstance;
                Check(instance, "V3 preset instantiated without fallback");
                Check(instance.GetComponentsInChildren<Collider>(true).Length == 0 && instance.GetComponentsInChildren<ZNetView>(true).Length == 0, "preset has no collision or network components");
                var debug = UnityEngine.Object.FindObjectOfType<RuneAreaDebug>();
                Check(debug, "debug area created");
                // Six line renderers in total are expected on the debug object and its children.
                Check(debug.GetComponentsInChildren<LineRenderer>().Length == 6, "debug has three circles and three axes");
                // The first point of the root line renderer must lie at the configured radius from
                // zero, within 0.001.
                Check(Mathf.Abs(debug.GetComponent<LineRenderer>().GetPosition(0).magnitude - InnerCombustion.Radius.Value) < .001f, "debug radius matches targeting radius");
            }
            RuneAreaDebug.Combustion.Value = oldDebug;
            if (NetworkMagic.Graphics)
            {
                // The original text is read before any edit so the finally block can write it
                // back.
                string path = PresetVfx.CombustionPreset.LabOverride,
                    original = System.IO.File.ReadAllText(path);
                try
                {
                    var comp = JsonConvert.DeserializeObject<PresetVfx.Composition>(original);
                    comp.scale = 0.5f;
                    System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(comp));
                    // The first Play call after the file write must pick up the changed scale,
                    // which the next check measures.
                    Check(PresetVfx.CombustionPreset.Play(p.GetCenterPoint(), ""), "live preset reload succeeds");
                    var basePrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(comp.prefab);
                    // For example, a base prefab scale of (1,1,1) must give an instance scale of
                    // (0.5,0.5,0.5).
                    Check(
                        Vector3.Distance(
                            PresetVfx.CombustionPreset.LastInstance.transform.localScale,
                            basePrefab.transform.localScale * 0.5f) < .001f,
                        "live preset scale applied without recompile");
                    UnityEngine.Object.Destroy(PresetVfx.CombustionPreset.LastInstance);

                    // Switches the same preset to composed mode. The check below then requires the
                    // preview component to report a positive Emitted count.
                    comp.compose = true;
                    comp.particleLayer = 0;
                    comp.emission = 0;
                    System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(comp));
                    Check(PresetVfx.CombustionPreset.Play(p.GetCenterPoint(), ""), "composed preset plays");
                    Check(PresetVfx.CombustionPreset.LastInstance
                        .GetComponent<PresetVfx.CompositionPreview>()
                        .Emitted > 0, "composition emits particles");
                    UnityEngine.Object.Destroy(PresetVfx.CombustionPreset.LastInstance);
                }
                finally
                {
                    // Runs whether or not a check above threw, so the preset file is always
                    // restored.
                    System.IO.File.WriteAllText(path, original);
                }
                // Playing again after the restore confirms the original file still loads.
                Check(PresetVfx.CombustionPreset.Play(
                    p.GetCenterPoint(), ""), "original restored live");
            }
            // Status effects are looked up by the stable hash of their name.
            int mark = StringExtensionMethods.GetStableHashCode("RenteNix_Ignite"), fire = StringExtensionMethods.GetStableHashCode("RenteNix_CombustionFire");
            Check(enemy.GetSEMan().HaveStatusEffect(mark), "nearby enemy marked");
            Check(enemy.GetHealth() == before, "smoke does not deal damage");
            // The caster, the tame target and the target 15 units away must all be left without
            // the mark.
            Check(!p.GetSEMan().HaveStatusEffect(mark) && !tame.GetSEMan().HaveStatusEffect(mark) && !far.GetSEMan().HaveStatusEffect(mark), "caster allies and out of range excluded");
            // An immediate second cast must be refused.
            Check(!InnerCombustion.TryCast(p), "cooldown prevents recast");
            if (NetworkMagic.Graphics)
            {
                Check(InnerCombustion.EnsureSmokeMaterial(), "native smoke material resolved");
                Check(enemy.GetComponent<IgniteSmoke>(), "Ignite smoke attached");
                yield return new WaitForSeconds(.35f);
                var particles = enemy.GetComponentInChildren<ParticleSystem>();
                Check(particles && particles.particleCount > 0, "Ignite emits particles with graphics enabled");
                // CaptureView is a static method on GameplayTest reached by reflection, so the
                // target is null and the only argument is the file name.
                AccessTools.Method(typeof(GameplayTest), "CaptureView").Invoke(null, new object[] { "combustion-smoke.png" });
            }
            // A 1-point blunt hit from the player with no stagger. ApplyDamage is called through
            // reflection with the same hit and a normal damage modifier.
            var hit = new HitData { m_point = enemy.GetCenterPoint(), m_staggerMultiplier = 0 };
            hit.SetAttacker(p);
            hit.m_damage.m_blunt = 1;
            AccessTools.Method(typeof(Character), "ApplyDamage").Invoke(enemy, new object[] { hit, false, false, HitData.DamageModifier.Normal });
            Check(!enemy.GetSEMan().HaveStatusEffect(mark) && enemy.GetSEMan().HaveStatusEffect(fire), "hit consumes Ignite and starts fire");
            // Measured right after the hit, the fire's remaining time must be 10 seconds, within
            // 0.01.
            Check(Mathf.Abs(enemy.GetSEMan().GetStatusEffect(fire).m_ttl - 10) < .01f, "fire duration is 10 seconds");
            var afterHit = enemy.GetHealth();
            // The 2.2 second wait gives the burn time to tick, so health must fall below the value
            // taken right after the hit.
            yield return new WaitForSeconds(2.2f);
            if (NetworkMagic.Graphics)
            {
                Check(!enemy.GetComponent<IgniteSmoke>(), "marker smoke removed when Ignite consumed");
                var flame = enemy.GetComponent<CombustionFlames>();
                Check(flame && flame.GetComponentsInChildren<ParticleSystem>().Any(ps => ps.particleCount > 0), "burning flames emit visible particles");
                Camera.main.transform.position = enemy.GetCenterPoint() + new Vector3(-3, 2, -4);
                Camera.main.transform.LookAt(enemy.GetCenterPoint());
                AccessTools.Method(typeof(GameplayTest), "CaptureView").Invoke(null, new object[] { "combustion-fire.png" });
            }
            Check(enemy.GetHealth() < afterHit, "burn deals periodic damage");
            // The far target was excluded from the cast, so it is marked directly to test expiry
            // without any hit.
            InnerCombustion.ApplyMark(far);
            Check(Mathf.Abs(far.GetSEMan().GetStatusEffect(mark).m_ttl - 10f) < .01f, "mark duration is 10 seconds");
            // 10.3 seconds exceeds both the new 10 second mark and the roughly 7.8 seconds left on
            // the enemy's fire.
            yield return new WaitForSeconds(10.3f);
            if (NetworkMagic.Graphics)
            {
                // One more frame lets the smoke component be removed after the mark ends.
                yield return null;
                Check(!far.GetComponent<IgniteSmoke>(), "marker smoke removed on expiry");
            }
            Check(!enemy.GetSEMan().HaveStatusEffect(fire), "fire expires");
            Check(!far.GetSEMan().HaveStatusEffect(mark) && !far.GetSEMan().HaveStatusEffect(fire), "untriggered mark expires without ignition");
            if (NetworkMagic.Graphics)
            {
                // The status presets are sibling files in the directory of the combustion preset.
                // Both are saved first and restored in the finally block.
                var dir = System.IO.Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride);
                string ignitePath = System.IO.Path.Combine(dir, "InnerCombustionIgnite.json");
                string firePath = System.IO.Path.Combine(dir, "InnerCombustionFire.json");
                string oldIgnite = System.IO.File.ReadAllText(ignitePath), oldFire = System.IO.File.ReadAllText(firePath);
                try
                {
                    var comp = JsonConvert.DeserializeObject<PresetVfx.Composition>(System.IO.File.ReadAllText(PresetVfx.CombustionPreset.LabOverride));
                    comp.compose = true;
                    comp.particleLayer = 0;
                    comp.emission = 0;
                    // A 0.3 second lifetime makes each status preset short, so particles still
                    // present after 1.7 seconds show that it repeats.
                    comp.lifetime = 0.3f;
                    string json = JsonConvert.SerializeObject(comp);
                    System.IO.File.WriteAllText(ignitePath, json);
                    System.IO.File.WriteAllText(firePath, json);
                    // Health is reset before the far target is reused for the status visual
                    // checks.
                    far.SetHealth(1000);
                    InnerCombustion.ApplyMark(far);
                    yield return new WaitForSeconds(.7f);
                    var statusVisuals = far.GetComponentsInChildren<PresetVfx.AttachedStatusPreset>();
                    Check(statusVisuals.Length == 1 && statusVisuals[0].Stage == "Ignite", "independent Ignite preset follows marked target");
                    yield return new WaitForSeconds(1f);
                    Check(far.GetComponentsInChildren<ParticleSystem>().Any(ps => ps.particleCount > 0), "short status preset repeats while mark lives");
                    // The earlier hit is reused, now aimed at the far target, to turn its mark
                    // into fire.
                    hit.m_point = far.GetCenterPoint();
                    AccessTools.Method(typeof(Character), "ApplyDamage").Invoke(far, new object[] { hit, false, false, HitData.DamageModifier.Normal });
                    yield return new WaitForSeconds(.7f);
                    statusVisuals = far.GetComponentsInChildren<PresetVfx.AttachedStatusPreset>();
                    Check(statusVisuals.Length == 1 && statusVisuals[0].Stage == "Fire", "Ignite visual removed and independent Fire preset applied");
                    // Waiting 10.5 seconds outlasts the 10 second fire, after which no attached
                    // status preset may remain.
                    yield return new WaitForSeconds(10.5f);
                    Check(far.GetComponentsInChildren<PresetVfx.AttachedStatusPreset>().Length == 0, "custom status visuals cleaned on expiry");
                }
                finally
                {
                    System.IO.File.WriteAllText(ignitePath, oldIgnite);
                    System.IO.File.WriteAllText(firePath, oldFire);
                }
            }
        }
    }
}
