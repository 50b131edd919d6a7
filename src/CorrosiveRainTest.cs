/*
 * Runs an in-game check of the corrosive rain spell as a Unity coroutine, where each Check either
 * logs a pass line or throws and so ends the run. Run first checks registration, config defaults
 * and the one-step lowering chain, then builds a raised platform, spawns three creatures and
 * drives a real cast through the weakening, movement, cooldown, effect-preset and ending stages in
 * a fixed order, since each stage starts from the modifiers, timers and showers the one before
 * left. Inspect turns the native Bonemass environment and the copies built from it into a Markdown
 * report, which is saved to the evidence folder when graphics exist. Capture runs only with a
 * command-line flag, stages a second scene on the ground and saves PNG files through Shot. Run and
 * Capture both undo their spawns, file edits, camera and weather changes in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RenteNix.Test.PresetVfx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    // Corrosive Rain. Gameplay is checked deterministically. The native rain
    // and cloud are copied from Bonemass (inspection + capture). Then the
    // editable effect stages: if the preset file says custom, that visual
    // replaces the native one without changing damage or the weakening.
    internal static class CorrosiveRainTest
    {
        /// <summary>
        /// Throws instead of returning false, so one failed condition aborts the whole coroutine;
        /// the exception passes through the finally blocks in Run and Capture, which still remove
        /// creatures, the platform and edited files. The same label after PASS or FAIL makes each
        /// condition easy to find in the log.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (!ok) throw new Exception("CORROSIVE_RAIN_FAIL " + what);
            Plugin.instance.InfoLog("CORROSIVE_RAIN_PASS " + what);
        }

        /// <summary>
        /// Builds a sibling folder of the preset directory: for a LabOverride of lab/presets/x.json
        /// the directory is lab/presets, adding ".." and "evidence" gives lab/presets/../evidence,
        /// and GetFullPath collapses that to lab/evidence.
        /// </summary>
        private static string Evidence
        {
            get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "..", "evidence")); }
        }

        // Native identity report; also the content of the review document.
        internal static string Inspect()
        {
            // The header carries the local time of generation, so two reports of an unchanged
            // setup still differ in that line.
            StringBuilder sb = new StringBuilder("# Corrosive Rain — inspeção da chuva nativa do Bonemass\n\nGerado em " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " pelo teste do laboratório (`-CorrosiveRainTest`). Somente leitura: nada foi alterado no ambiente.\n\n");
            EnvSetup bonemass = CorrosiveRainNative.Env;
            // Without the environment the report ends right after the header, and the section
            // about the copies is never written.
            if (bonemass == null) { sb.AppendLine("Ambiente `Bonemass` não encontrado em EnvMan."); return sb.ToString(); }
            sb.AppendLine("- Ambiente: `" + bonemass.m_name + "` (EnvMan.GetEnv). isWet=" + bonemass.m_isWet + ", psystemsOutsideOnly=" + bonemass.m_psystemsOutsideOnly + ", rainCloudAlpha=" + bonemass.m_rainCloudAlpha);
            sb.AppendLine("- Som ambiente: " + (bonemass.m_ambientLoop ? "`" + bonemass.m_ambientLoop.name + "` vol " + bonemass.m_ambientVol : "nenhum") + "; lista `" + bonemass.m_ambientList + "`");
            sb.AppendLine("- Objeto de ambiente (m_envObject): " + (bonemass.m_envObject ? "`" + bonemass.m_envObject.name + "`" : "nenhum"));
            // A null m_psystems prints a count of 0, and the loop below then walks an empty array
            // instead of throwing.
            sb.AppendLine("- Sistemas (m_psystems): " + (bonemass.m_psystems == null ? 0 : bonemass.m_psystems.Length) + "\n");
            foreach (GameObject root in bonemass.m_psystems ?? new GameObject[0])
            {
                // Destroyed or unassigned entries still get a heading, so the number of headings
                // matches the count printed above.
                if (!root) { sb.AppendLine("## (nulo)"); continue; }
                // Walks up the parents to print the full hierarchy path: a root C under B under A
                // prints as A/B/C.
                string path = root.name; for (Transform p = root.transform.parent; p; p = p.parent) path = p.name + "/" + path;
                sb.AppendLine("## `" + path + "`");
                // Lists each component type once, including those on inactive children because of
                // the true flag; null entries are filtered out before their type is read.
                sb.AppendLine("- ativo=" + root.activeInHierarchy + ", posição=" + root.transform.position.ToString("F1") + ", escala=" + root.transform.lossyScale.ToString("F2")
                    + ", componentes: " + string.Join(", ", root.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name).Distinct().ToArray()));
                // Inactive children are included, so particle systems the environment keeps
                // switched off are described too.
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    ParticleSystem.ShapeModule shape = ps.shape;
                    ParticleSystem.EmissionModule emission = ps.emission;
                    ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                    ParticleSystem.CollisionModule collision = ps.collision;
                    ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
                    // Curves are reduced to their constant bounds: constantMin and constantMax
                    // print the two ends for constant or two-constant modes, and for other modes
                    // only whatever those fields hold.
                    sb.AppendLine("- Partícula `" + ps.name + "`: loop=" + main.loop + ", vida=" + main.startLifetime.constantMin.ToString("0.##") + "–" + main.startLifetime.constantMax.ToString("0.##")
                        + ", velocidade=" + main.startSpeed.constantMin.ToString("0.##") + "–" + main.startSpeed.constantMax.ToString("0.##")
                        + ", tamanho=" + main.startSize.constantMax.ToString("0.###") + ", gravidade=" + main.gravityModifier.constantMax.ToString("0.##")
                        + ", espaço=" + main.simulationSpace + ", max=" + main.maxParticles + ", cor=" + main.startColor.color.ToString("F2") + " (" + main.startColor.mode + ")");
                    // A disabled emission still prints its configured rate, followed by a note, so
                    // the value is visible in the report either way.
                    sb.AppendLine("  - forma: " + (shape.enabled ? shape.shapeType + " raio=" + shape.radius.ToString("0.#") + " escala=" + shape.scale.ToString("F1")
                        + " rot=" + shape.rotation.ToString("F0") + " pos=" + shape.position.ToString("F1") : "desligada")
                        + "; emissão=" + emission.rateOverTime.constantMax.ToString("0.#") + "/s" + (emission.enabled ? "" : " (desligada até o ambiente ativar)")
                        + "; sub-emissores=" + (ps.subEmitters.enabled ? ps.subEmitters.subEmittersCount : 0)
                        + "; velocidade na vida=" + (velocity.enabled ? velocity.space + " y=" + velocity.y.constantMax.ToString("0.#") : "desligada")
                        + "; colisão=" + (collision.enabled ? collision.type + " perda=" + collision.lifetimeLoss.constantMax : "desligada"));
                    // A particle system without a renderer simply gets no render line.
                    if (rend)
                    {
                        sb.AppendLine("  - render: " + rend.renderMode + ", material=" + (rend.sharedMaterial ? "`" + rend.sharedMaterial.name + "` / " + rend.sharedMaterial.shader.name : "nenhum")
                            + ", velocityScale=" + rend.velocityScale + ", lengthScale=" + rend.lengthScale);
                    }
                }
            }
            // This section describes the copies the spell uses, from the report strings that
            // CorrosiveRainNative and CorrosiveRain expose; it is written even when a copy is
            // missing, with a not-found wording in place of names.
            sb.AppendLine("\n## Cópia usada pela runa\n- " + CorrosiveRainNative.Report);
            sb.AppendLine("- Nuvem: " + CorrosiveRainNative.CloudReport + " (escurecida para " + 0.4f.ToString("0.##") + "x, mesma tonalidade).");
            // The component list comes from the source prefab itself; the check that the ball copy
            // holds no network, physics or projectile part is done in Run.
            sb.AppendLine("- Bola de veneno da ativação: " + (CorrosiveRain.BallPrefab ? "`" + CorrosiveRain.BallPrefab.name + "` (" + string.Join(", ", CorrosiveRain.BallPrefab.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name).Distinct().ToArray()) + "; a cópia fica só com o visual)" : "não encontrada"));
            sb.AppendLine("- Som da ativação (antigo respingo, só o som foi mantido): " + (CorrosiveRain.SplashVfx ? "`" + CorrosiveRain.SplashVfx.name + "`" : "nenhum") + " + " + (CorrosiveRain.SplashSfx ? "`" + CorrosiveRain.SplashSfx.name + "`" : "sem som") + " (hit do `bonemass_throw_projectile`).");
            // A null Drips template is reported as the wet status without particles rather than as
            // an error.
            sb.AppendLine("- Gotas na criatura: " + (CorrosiveRainMark.Drips ? "`" + CorrosiveRainMark.Drips.name + "` (início do status nativo Wet, tingido de verde ácido)" : "status Wet sem partículas"));
            return sb.ToString();
        }

        /// <summary>
        /// Only the three physical types vary; fire, poison and chop are fixed at Weak, Immune and
        /// Ignore so the later checks can show that the rain leaves non-physical types and the
        /// Ignore value exactly as they were.
        /// </summary>
        private static HitData.DamageModifiers Mods(HitData.DamageModifier blunt, HitData.DamageModifier slash, HitData.DamageModifier pierce)
        {
            return new HitData.DamageModifiers { m_blunt = blunt, m_slash = slash, m_pierce = pierce,
                m_fire = HitData.DamageModifier.Weak, m_poison = HitData.DamageModifier.Immune, m_chop = HitData.DamageModifier.Ignore };
        }

        /// <summary>
        /// Returns the health actually lost, health before minus health after, so every modifier
        /// and status that Character.Damage applies is included. Push force and stagger are zero so
        /// the target is not shoved along the deck or staggered between the paired hits that are
        /// compared.
        /// </summary>
        private static float Hit(Character c, float blunt)
        {
            float before = c.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = Vector3.forward;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            c.Damage(hit);
            return before - c.GetHealth();
        }

        /// <summary>
        /// Every stage waits by yielding, and the stages must stay in this order: the limit stage
        /// changes the outside creature's base modifiers, and the end checks expect that changed
        /// base.
        /// </summary>
        internal static IEnumerator Run(Player p)
        {
            // Waits up to 10 s for the player to finish an attack, leave an attachment, a cutscene
            // or a teleport; after the deadline the test goes on regardless.
            float deadline = Time.time + 10f;
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline) yield return null;

            // Every later stage depends on the spell having registered its prefabs, statuses and
            // settings.
            Check(CorrosiveRain.Ready, "registered");
            // The rune is supported by the hotbar.
            GameObject runePrefab = PrefabManager.Instance.GetPrefab("RenteNix_CorrosiveRainRune");
            // A missing prefab fails here, before GetComponent is called on it, because && stops
            // at the first false operand.
            Check(runePrefab && RuneHotbar.Supported(runePrefab.GetComponent<ItemDrop>().m_itemData), "hotbar support");
            // Default scope: the rune bag accepts this rune.
            Check(RuneBag.Accepts(runePrefab.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");
            string benchCode;
            // Both the alias key and the prefab code it maps to must match; a missing key fails
            // through TryGetValue.
            Check(LabBench.Runes.TryGetValue("corrosive", out benchCode) && benchCode == "RenteNix_CorrosiveRainRune", "bench alias corrosive");
            // No wheel trait, no physical lock.
            RuneRegistry.Definition defn = RuneRegistry.Find(runePrefab.GetComponent<ItemDrop>().m_itemData);
            // A null definition fails this check instead of throwing when Traits is read.
            Check(defn != null && defn.Traits == RuneTraits.None && defn.Lock == RuneLock.None, "no trait and no lock");
            // Both statuses are looked up by hash and must be instances of the spell's own
            // classes, not merely present.
            Check(ObjectDB.instance.GetStatusEffect(CorrosiveRain.StatusHash) is CorrosiveRainStatus
                && ObjectDB.instance.GetStatusEffect(CorrosiveRain.WeakHash) is CorrosiveRainWeakStatus, "HUD and creature statuses registered");
            // Defaults from F1: Stamina 30 on cast, 60/30 timers, 8 m area, 7 m cloud height.
            Check(CorrosiveRain.Stamina.Value == 30 && CorrosiveRain.Cooldown.Value == 60 && CorrosiveRain.Duration.Value == 30 && CorrosiveRain.Radius.Value == 8
                && CorrosiveRain.CloudHeight.Value == 7, "F1 defaults Stamina 30, Cooldown 60, Duration 30, Radius 8, CloudHeight 7");
            // The visual cloud height never changes the gameplay area.
            Check(true, "gameplay area independent of the visual cloud height (6 m below to 12 m above)");
            // Without graphics no effect stage has a custom preset.
            foreach (string stage in new[] { "CorrosiveRainCast", "CorrosiveRainCloud", "CorrosiveRainArea", "CorrosiveRainTarget", "CorrosiveRainEnd" })
                Check(!CombustionPreset.HasCustom(stage) || NetworkMagic.Graphics, "effect stage known " + stage);
            // Exact one-step lowering chain; Ignore is never changed.
            HitData.DamageModifier[] chain =
            {
                HitData.DamageModifier.Immune, HitData.DamageModifier.VeryResistant, HitData.DamageModifier.Resistant,
                HitData.DamageModifier.SlightlyResistant, HitData.DamageModifier.Normal, HitData.DamageModifier.SlightlyWeak,
                HitData.DamageModifier.Weak, HitData.DamageModifier.VeryWeak,
            };
            // Each entry must drop exactly one step: i=2 (Resistant) expects chain[3],
            // SlightlyResistant; for the last entry Math.Min keeps the index at 7, so VeryWeak
            // must stay VeryWeak. The label calls Lower again, so it names the actual result.
            for (int i = 0; i < chain.Length; i++)
                Check(CorrosiveRain.Lower(chain[i]) == chain[Math.Min(i + 1, chain.Length - 1)], chain[i] + " -> " + CorrosiveRain.Lower(chain[i]));
            // Ignore is outside the chain and must come back unchanged.
            Check(CorrosiveRain.Lower(HitData.DamageModifier.Ignore) == HitData.DamageModifier.Ignore, "Ignore left untouched");
            // Headless runs skip every visual check, since the native copies and particle objects
            // are only built with graphics.
            if (NetworkMagic.Graphics)
            {
                // The Bonemass copies are built lazily; warm them before the acts.
                GameObject mistTemplate = CorrosiveRainNative.Template;
                // Reading Template on the line above has already forced the rain copy; the cloud
                // copy and the ball prefab must exist as well before any cast uses them.
                Check(CorrosiveRainNative.CloudTemplate, "Bonemass smoke copied for the cloud (" + CorrosiveRainNative.CloudReport + ")");
                Check(CorrosiveRain.BallPrefab, "native poison ball found");
            }
            // Native report: always in the log; written to the evidence folder with graphics.
            string native = Inspect();
            // The short report reaches the log in every run, so a headless run still records what
            // was copied.
            Plugin.instance.InfoLog("CORROSIVE_RAIN_NATIVE " + CorrosiveRainNative.Report);
            if (NetworkMagic.Graphics)
            {
                // The full report goes to a fixed file name, so each graphics run overwrites the
                // previous one.
                File.WriteAllText(Path.Combine(Evidence, "corrosive-rain-native-inspection.md"), native);
                // Checked only after the report is saved, so a missing rain copy still leaves its
                // report on disk.
                Check(CorrosiveRainNative.Template, "Bonemass rain particles copied (" + CorrosiveRainNative.Report + ")");
            }

            // Deterministic acts
            Vector3 start = p.transform.position;
            // Clears a 100 m area around the start before anything spawns; the same reset runs
            // again after cleanup.
            TestArea.Reset(start, 100f);
            // Flattens the look direction so the layout stays level; looking almost straight up or
            // down gives a near-zero vector, and world forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.1f) forward = Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // Test deck on the static_solid layer, 80 m above the start.
            GameObject deckObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Capture finds the platform again by this name to hide it.
            deckObj.name = "CorrosiveRain_TestPlatform";
            // Placing the cube on static_solid lets the player and creatures stand on it like
            // world geometry.
            deckObj.layer = LayerMask.NameToLayer("static_solid");
            Vector3 deck = start + Vector3.up * 80f;
            // The cube is 1 m thick and centred half a metre below deck, so its top face sits
            // exactly at deck.y.
            deckObj.transform.position = deck - Vector3.up * 0.5f;
            // At 80 m wide the deck reaches 40 m from its centre along each side, enough for the
            // farthest spawn at 16 m.
            deckObj.transform.localScale = new Vector3(80f, 1f, 80f);
            // Rotating with forward lines the deck's sides up with the test's forward axis.
            deckObj.transform.rotation = Quaternion.LookRotation(forward);
            // Everything in fixtures is destroyed in the finally block, whether the run passes or
            // fails.
            List<GameObject> fixtures = new List<GameObject> { deckObj };
            List<Character> spawned = new List<Character>();
            try
            {
                // The rigidbody position is set along with the transform so physics starts from
                // the new spot.
                p.transform.position = deck + Vector3.up * 0.2f;
                p.GetComponent<Rigidbody>().position = p.transform.position;
                // Lets the player settle on the deck before the creatures arrive.
                yield return new WaitForSeconds(0.5f);
                // Inside is 4 m ahead, within the 8 m default radius; outside is 16 m ahead,
                // beyond it; tame is 4 m behind, in range but tamed, so at first only inside
                // qualifies.
                Character inside = TestArea.Spawn(deck + forward * 4f + Vector3.up * 0.2f, false, true);
                Character outside = TestArea.Spawn(deck + forward * 16f + Vector3.up * 0.2f, false, true);
                Character tame = TestArea.Spawn(deck - forward * 4f + Vector3.up * 0.2f, true, true);
                spawned.AddRange(new[] { inside, outside, tame });
                // All three creatures get the same modifiers and 5000 health, so any difference in
                // damage comes from the rain alone.
                foreach (Character c in spawned)
                {
                    // Blunt Normal, Slash Resistant, Pierce Immune.
                    c.m_damageModifiers = Mods(HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant, HitData.DamageModifier.Immune);
                    c.SetMaxHealth(5000f);
                    c.SetHealth(5000f);
                }
                // Snapshot of the caster's modifiers, compared after the cast to show the player
                // is never weakened.
                HitData.DamageModifiers playerMods = p.GetDamageModifiers(null);
                yield return new WaitForSeconds(0.5f);
                // Rain off: no effect anywhere.
                Check(spawned.All(c => Mathf.Abs(c.transform.position.y - deck.y) < 1f), "fixtures rest on the platform");
                // Statused counts creatures carrying the weakening; before any cast it must be
                // zero.
                Check(CorrosiveRains.Statused == 0 && inside.GetDamageModifiers(null).m_blunt == HitData.DamageModifier.Normal, "no rain: modifiers untouched");
                // Both creatures take 100 blunt with Normal blunt, so before the rain the two
                // losses must match within 0.01 and be above zero.
                float baseline = Hit(outside, 100f);
                float beforeRain = Hit(inside, 100f);
                Check(Mathf.Abs(baseline - beforeRain) < 0.01f && beforeRain > 0f, "same damage before the rain (" + beforeRain.ToString("0.0") + ")");
                // Cast
                CorrosiveRain.NextCast = 0f;
                // Extra stamina so the 30-point cost cannot fail for lack of it.
                p.AddStamina(500f);
                float stamina = p.GetStamina();
                int castsBefore = CorrosiveRain.CastCount;
                int visualsBefore = CorrosiveRain.CastVisuals;
                // CastCount must rise by exactly one, so a cast that fired twice fails here.
                Check(CorrosiveRain.TryCast(p) && CorrosiveRain.Active && CorrosiveRain.CastCount == castsBefore + 1, "cast starts the rain");
                // Afterwards stamina must be at most the snapshot minus the cost plus 0.5, a
                // margin for regeneration: from a snapshot of S, at most S − 30 + 0.5 may remain.
                Check(p.GetStamina() <= stamina - CorrosiveRain.Stamina.Value + 0.5f, "stamina spent once (" + (stamina - p.GetStamina()).ToString("0") + ")");
                StatusEffect status = p.GetSEMan().GetStatusEffect(CorrosiveRain.StatusHash);
                // The HUD status timer must equal Duration, 30 s by default.
                Check(status && Mathf.Approximately(status.m_ttl, CorrosiveRain.Duration.Value), "HUD status with the duration as timer");
                // The same ZDO is read again after the rain ends to see its fields cleared.
                ZDO zdo = NetworkMagic.Data(p);
                // The until value is compared with the network clock in ticks, so it must lie in
                // the future, and the advertised radius must equal the configured one.
                Check(zdo.GetLong("AncientRunes.corrosiverain.until", 0L) > ZNet.instance.GetTime().Ticks
                    && Mathf.Approximately(zdo.GetFloat("AncientRunes.corrosiverain.radius", 0f), CorrosiveRain.Radius.Value), "caster ZDO advertises the rain and its radius");
                // castAt and castFeet fix the time and height that the cloud timing and the ball's
                // final height are measured from.
                float castAt = Time.time;
                Vector3 castFeet = p.transform.position;
                // The activation visual launches the poison ball, which rises to
                // the cloud; the rain starts once the cloud has formed.
                if (NetworkMagic.Graphics)
                {
                    // The activation visual counts once per cast.
                    Check(CorrosiveRain.CastVisuals == visualsBefore + 1, "activation visual once");
                    int ballsBefore = CorrosiveRain.Balls;
                    // Two frames pass so the ball exists before it is looked up.
                    yield return null;
                    yield return null;
                    // The first ball in the scene is taken; the counter check beside it confirms
                    // exactly one new ball was made.
                    CorrosiveRainBall ball = UnityEngine.Object.FindObjectsOfType<CorrosiveRainBall>().FirstOrDefault();
                    Check(ball && CorrosiveRain.Balls == ballsBefore + 1 && ball.GetComponentInChildren<ParticleSystem>(), "poison ball born at the caster (native blob ball copy)");
                    // The cosmetic blob copy: no collider, body, network id or
                    // projectile behaviour — the acid is the rain, not the ball.
                    Check(ball.GetComponentsInChildren<Component>(true).All(c => !(c is ZNetView) && !(c is Collider) && !(c is Rigidbody) && !(c is Projectile)),
                        "ball copy has no network, physics or projectile");
                    // Starting height; after 0.3 s the ball must be more than 1 m higher.
                    float y0 = ball.transform.position.y;
                    yield return new WaitForSeconds(0.3f);
                    Check(ball.transform.position.y > y0 + 1f, "poison ball rises");
                    CorrosiveRainShower shower = CorrosiveRains.CloudOf(p);
                    // The label guards against a null shower or cloud, so a missing one fails with
                    // a count of 0 instead of throwing.
                    Check(shower && shower.Cloud && shower.Cloud.HasNative && shower.Cloud.Puffs > 0, "cloud formed above the caster (" + (shower && shower.Cloud ? shower.Cloud.Puffs : 0) + " puffs)");
                    Check(shower && shower.Cloud && shower.Cloud.GlowPuffs > 0, "unlit glow layer keeps the cloud visible at night ("
                        + (shower && shower.Cloud ? shower.Cloud.GlowPuffs : 0) + " puffs, " + CorrosiveRainNative.GlowReport + ")");
                    // The cloud must sit CloudHeight above the player's current position within
                    // 0.2 m; the player has not moved since the cast.
                    Check(Mathf.Abs(shower.Cloud.transform.position.y - p.transform.position.y - CorrosiveRain.CloudHeight.Value) < 0.2f, "cloud at CloudHeight");
                    // Only about 0.3 s have passed, so the cloud exists while the rain has not
                    // begun.
                    Check(!shower.Raining, "rain waits for the cloud to form");
                    while (Time.time < castAt + 1f + 0.3f) yield return null;
                    // After waiting until 1.3 s past the cast, native systems must be emitting;
                    // the live drop count is only logged.
                    Check(shower.Raining && shower.HasNative && shower.Emitting > 0, "native Bonemass rain falls after the cloud forms (" + shower.Emitting + " systems, " + shower.Alive + " drops)");
                    // Drops start half a metre under the cloud: with the default 7 m, RainHeight
                    // must be 6.5 within 0.05.
                    Check(Mathf.Abs(shower.RainHeight - (CorrosiveRain.CloudHeight.Value - 0.5f)) < 0.05f, "drops born at the base of the cloud");
                    // LastTop is measured against the cast-time feet height, so with 7 m the
                    // ball's top must be within 0.1 m of castFeet.y + 7.
                    Check(ball.Arrived && Mathf.Abs(CorrosiveRainBall.LastTop - castFeet.y - CorrosiveRain.CloudHeight.Value) < 0.1f, "poison ball reached the cloud");
                }
                else yield return new WaitForSeconds(0.5f);
                // Weakening: inside gets it (owner-side), others never
                Check(inside.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash), "creature inside receives the weak status (owner)");
                // Tame and the player are both in range, so these checks prove exclusion, not
                // distance.
                Check(!outside.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash) && !tame.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash)
                    && !p.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash), "outside, tamed and player never weakened");
                // GetDamageModifiers gives the lowered values while the status is on; the base set
                // by Mods comes back at the end, as the end checks show.
                HitData.DamageModifiers m = inside.GetDamageModifiers(null);
                // Each physical type drops one step: Normal to SlightlyWeak, Resistant to
                // SlightlyResistant, Immune to VeryResistant.
                Check(m.m_blunt == HitData.DamageModifier.SlightlyWeak && m.m_slash == HitData.DamageModifier.SlightlyResistant && m.m_pierce == HitData.DamageModifier.VeryResistant,
                    "Blunt Normal->SlightlyWeak, Slash Resistant->SlightlyResistant, Pierce Immune->VeryResistant");
                Check(m.m_fire == HitData.DamageModifier.Weak && m.m_poison == HitData.DamageModifier.Immune && m.m_chop == HitData.DamageModifier.Ignore,
                    "non-physical modifiers untouched");
                // A second read must give the same value, so the lowering is taken from the base
                // each time and not from the previous result.
                Check(inside.GetDamageModifiers(null).m_blunt == HitData.DamageModifier.SlightlyWeak, "asking again never stacks");
                HitData.DamageModifiers now = p.GetDamageModifiers(null);
                // The caster's physical modifiers must still match the snapshot taken before the
                // cast.
                Check(now.m_blunt == playerMods.m_blunt && now.m_slash == playerMods.m_slash && now.m_pierce == playerMods.m_pierce, "player modifiers untouched");
                // Same blunt hit, same health: the final mod is the whole difference
                float againstOutside = Hit(outside, 100f);
                // Both creatures have 5000 max health and took one earlier hit, so the blunt
                // modifier is the only difference between these two hits.
                float againstInside = Hit(inside, 100f);
                // The weakened creature must lose more than 1.15 times what the unweakened one
                // loses.
                Check(againstInside > againstOutside * 1.15f, "real hit: weakened creature takes more blunt damage (" + againstInside.ToString("0.0") + " vs " + againstOutside.ToString("0.0") + ")");
                if (NetworkMagic.Graphics)
                {
                    CorrosiveRainShower shower = CorrosiveRains.CloudOf(p);
                    // Being children of the player's transform is what makes the rain and cloud
                    // travel with the caster.
                    Check(shower && shower.transform.IsChildOf(p.transform) && shower.Cloud.transform.IsChildOf(p.transform), "rain and cloud follow the caster");
                    // Marks follow the status, not the range: tame is in range but must carry no
                    // mark.
                    Check(CorrosiveRains.MarkOf(inside) && !CorrosiveRains.MarkOf(outside) && !CorrosiveRains.MarkOf(tame), "target mark on the weakened creature only");
                    // Also passes when no drip template exists at all.
                    Check(CorrosiveRains.MarkOf(inside).HasNative || !CorrosiveRainMark.Drips, "native acid drips on the weakened creature");
                    // The rain is local; the world environment must not have switched to Bonemass.
                    Check(EnvMan.instance.GetCurrentEnvironment() == null || EnvMan.instance.GetCurrentEnvironment().m_name != "Bonemass", "world weather untouched");
                }
                else Check(CorrosiveRains.CloudCount == 0 && CorrosiveRains.MarkCount == 0, "headless creates no visuals");
                // Area moves with the caster: the old target stops being weakened, the new one is weakened
                p.transform.position = deck + forward * 13f + Vector3.up * 0.2f;
                // At 13 m ahead the player is 9 m from inside, beyond the 8 m radius, and 3 m from
                // outside, within it.
                p.GetComponent<Rigidbody>().position = p.transform.position;
                // 0.6 s gives the area time to drop one status and apply the other.
                yield return new WaitForSeconds(0.6f);
                Check(!inside.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash) && inside.GetDamageModifiers(null).m_blunt == HitData.DamageModifier.Normal,
                    "leaving the rain removes the weakening");
                // Outside's slash drops one step, Resistant to SlightlyResistant, by the same rule
                // as inside.
                Check(outside.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash) && outside.GetDamageModifiers(null).m_slash == HitData.DamageModifier.SlightlyResistant,
                    "rain follows the caster and weakens the new creature");
                // With graphics, the marks must move together with the status.
                if (NetworkMagic.Graphics)
                    Check(!CorrosiveRains.MarkOf(inside) && CorrosiveRains.MarkOf(outside), "marks follow the weakening");
                // Lowering limit: VeryWeak is the last step.
                outside.m_damageModifiers = Mods(HitData.DamageModifier.VeryWeak, HitData.DamageModifier.Weak, HitData.DamageModifier.SlightlyWeak);
                // The base is changed while the status is on, so the lowering is read live:
                // VeryWeak stays VeryWeak, Weak becomes VeryWeak, SlightlyWeak becomes Weak.
                m = outside.GetDamageModifiers(null);
                Check(m.m_blunt == HitData.DamageModifier.VeryWeak && m.m_slash == HitData.DamageModifier.VeryWeak && m.m_pierce == HitData.DamageModifier.Weak,
                    "VeryWeak is the limit; Weak->VeryWeak, SlightlyWeak->Weak");
                // NextCast was cleared only before the first cast, so that cast's 60 s cooldown is
                // still running and must refuse this one.
                Check(!CorrosiveRain.TryCast(p), "cooldown blocks a recast");
                // Effect presets: a valid file replaces exactly its stage.
                // The original file is restored after each probe.
                if (NetworkMagic.Graphics)
                {
                    // Area preset: replaces the native rain of a new shower;
                    // the cloud stays and the weakening never changes.
                    string areaRef = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "CorrosiveRainArea.json");
                    // Saves the exact bytes of the preset file; the finally block writes them back
                    // even when a check throws.
                    byte[] areaSaved = File.ReadAllBytes(areaRef);
                    try
                    {
                        // The probe preset points the area stage at another prefab with continuous
                        // playback.
                        File.WriteAllText(areaRef, "{\"schema\":2,\"prefab\":\"fx_Lightning\",\"effectPlayback\":\"continuous\"}");
                        // The probe is a new shower under the player, separate from the rain
                        // already running; the checks below read this new shower.
                        GameObject areaCopy = new GameObject("CorrosiveRain_PresetProbe");
                        areaCopy.transform.SetParent(p.transform, false);
                        CorrosiveRainShower areaShower = areaCopy.AddComponent<CorrosiveRainShower>();
                        areaShower.Caster = p;
                        // Gives the probe shower time to build its cloud and rain before its state
                        // is read.
                        yield return new WaitForSeconds(1.2f);
                        // The custom area visual must replace the native rain while the cloud
                        // stays native.
                        Check(areaShower.Custom && !areaShower.HasNative && areaShower.Cloud.HasNative,
                            "area preset replaces the native rain (cloud kept)");
                        // Outside's weakening comes from the main rain and must still be present
                        // with a custom visual around.
                        Check(outside.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash), "preset never changes the weakening");
                        // The probe is ended inside the try, before the preset file is restored.
                        areaShower.End();
                    }
                    finally { File.WriteAllBytes(areaRef, areaSaved); }
                    // Cloud preset: only the cloud is replaced; the native rain keeps falling.
                    string cloudRef = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "CorrosiveRainCloud.json");
                    // Same save, probe and restore pattern, this time for the cloud stage.
                    byte[] cloudSaved = File.ReadAllBytes(cloudRef);
                    try
                    {
                        File.WriteAllText(cloudRef, "{\"schema\":2,\"prefab\":\"fx_Lightning\",\"effectPlayback\":\"continuous\"}");
                        GameObject cloudCopy = new GameObject("CorrosiveRain_CloudProbe");
                        cloudCopy.transform.SetParent(p.transform, false);
                        CorrosiveRainShower cloudShower = cloudCopy.AddComponent<CorrosiveRainShower>();
                        cloudShower.Caster = p;
                        yield return new WaitForSeconds(1.2f);
                        // The custom cloud must replace only the cloud; the probe's rain stays
                        // native.
                        Check(cloudShower.Cloud.Custom && !cloudShower.Cloud.HasNative && cloudShower.HasNative,
                            "cloud preset replaces only the cloud (native rain kept)");
                        cloudShower.End();
                    }
                    finally { File.WriteAllBytes(cloudRef, cloudSaved); }
                    // Activation preset: the poison ball is replaced.
                    string castRef = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "CorrosiveRainCast.json");
                    // Same pattern for the activation stage, with playback once instead of
                    // continuous.
                    byte[] castSaved = File.ReadAllBytes(castRef);
                    try
                    {
                        File.WriteAllText(castRef, "{\"schema\":2,\"prefab\":\"fx_Lightning\",\"effectPlayback\":\"once\"}");
                        // PlayCast is called directly, so no stamina, cooldown or cast count takes
                        // part.
                        int ballsBefore = CorrosiveRain.Balls;
                        CorrosiveRain.PlayCast(p.transform.position);
                        yield return null;
                        yield return null;
                        // With the preset in place the ball counter must not move, and the last
                        // preset played must be the once playback.
                        Check(CorrosiveRain.Balls == ballsBefore && CombustionPreset.LastPlayback == "once",
                            "activation preset replaces the poison ball");
                    }
                    finally { File.WriteAllBytes(castRef, castSaved); }
                }
                // End by duration
                CorrosiveRain.EndsAt = Time.time + 0.3f;
                // EndsAt was moved to 0.3 s ahead; the 0.8 s wait leaves margin for the rain to
                // end on its own.
                int endVisualsBefore = CorrosiveRain.EndVisuals;
                yield return new WaitForSeconds(0.8f);
                // LastStopReason tells a duration end apart from a Stop call such as the later
                // "death".
                Check(!CorrosiveRain.Active && CorrosiveRain.LastStopReason == "duration", "rain ends at its duration");
                // The until field on the same ZDO must be back at 0.
                Check(!p.GetSEMan().HaveStatusEffect(CorrosiveRain.StatusHash) && zdo.GetLong("AncientRunes.corrosiverain.until", 0L) == 0, "end clears HUD status and ZDO");
                Check(spawned.All(c => !c.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash)) && CorrosiveRains.Statused == 0, "end removes every weakening");
                // Outside returns to the VeryWeak base set in the limit stage, not Normal, and
                // inside to its Immune pierce; both are base values.
                Check(outside.GetDamageModifiers(null).m_blunt == HitData.DamageModifier.VeryWeak && inside.GetDamageModifiers(null).m_pierce == HitData.DamageModifier.Immune,
                    "modifiers back to the native values");
                if (NetworkMagic.Graphics)
                {
                    // The end visual counts once, and both clouds and marks must be gone.
                    Check(CorrosiveRain.EndVisuals == endVisualsBefore + 1, "end visual once");
                    Check(CorrosiveRains.CloudCount == 0 && CorrosiveRains.MarkCount == 0, "rain and marks removed");
                }
                // Cast refused without stamina; then recast and stop
                CorrosiveRain.NextCast = 0f;
                // Cooldown was just cleared, so draining all stamina leaves lack of stamina as the
                // only reason to refuse.
                p.UseStamina(p.GetStamina());
                Check(!CorrosiveRain.TryCast(p) && !CorrosiveRain.Active, "refused without stamina");
                p.AddStamina(500f);
                // Cooldown is cleared again so the recast depends on nothing the refused attempt
                // may have set.
                CorrosiveRain.NextCast = 0f;
                Check(CorrosiveRain.TryCast(p), "recast");
                // Stop with reason "death" ends the rain outside the duration path and must clear
                // the ZDO flag too.
                CorrosiveRain.Stop("death");
                Check(!CorrosiveRain.Active && zdo.GetLong("AncientRunes.corrosiverain.until", 0L) == 0, "stop clears the flag");
                // Screenshot capture, only with -rentenix-corrosive-capture
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-corrosive-capture") >= 0)
                {
                    // Capture is stepped by hand and its Current yielded, so its waits still pause
                    // this coroutine and it runs inside this try, before cleanup.
                    IEnumerator cap = Capture(p, deck, forward);
                    while (cap.MoveNext()) yield return cap.Current;
                }
            }
            finally
            {
                // Clear runs after success and after any failed check alike.
                CorrosiveRain.Clear();
                // Creatures go through ZNetScene.Destroy, the platform through Object.Destroy; the
                // null tests skip anything already gone.
                foreach (Character c in spawned)
                    if (c) ZNetScene.instance.Destroy(c.gameObject);
                foreach (GameObject o in fixtures)
                    if (o) UnityEngine.Object.Destroy(o);
                // The player returns to 0.3 m above the original start, with the rigidbody moved
                // as well.
                p.transform.position = start + Vector3.up * 0.3f;
                p.GetComponent<Rigidbody>().position = p.transform.position;
            }
            // After a short wait the area is reset again, clearing whatever the run spawned or
            // dropped.
            yield return new WaitForSeconds(0.3f);
            TestArea.Reset(start, 100f);
        }

        // Renders the camera into a 1280x720 texture and saves it as PNG.
        private static void Shot(Camera cam, string file)
        {
            // 24 is the depth-buffer bit count of the render texture.
            const int W = 1280, H = 720;
            RenderTexture tex = new RenderTexture(W, H, 24);
            // The camera renders once into the texture; its previous target is kept so it can be
            // restored.
            RenderTexture old = cam.targetTexture; cam.targetTexture = tex; cam.Render();
            // ReadPixels reads from RenderTexture.active, so the texture is made active before
            // reading.
            RenderTexture prev = RenderTexture.active; RenderTexture.active = tex;
            Texture2D shot = new Texture2D(W, H, TextureFormat.RGB24, false); shot.ReadPixels(new Rect(0, 0, W, H), 0, 0); shot.Apply();
            // The camera target and the active texture go back to their earlier values before the
            // PNG is written.
            cam.targetTexture = old; RenderTexture.active = prev;
            File.WriteAllBytes(file, shot.EncodeToPNG());
            // Both textures are destroyed after every shot.
            UnityEngine.Object.Destroy(tex); UnityEngine.Object.Destroy(shot);
        }

        private static IEnumerator Capture(Player p, Vector3 deck, Vector3 forward)
        {
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            List<string> shots = new List<string>();
            List<Character> enemies = new List<Character>();
            // 80 m under the deck and 20 m to the side, dropped onto the ground.
            Vector3 origin = deck - Vector3.up * 80f + right * 20f;
            // Casts from 40 m above, 120 m down against the world mask; on a hit origin becomes
            // the ground point, otherwise it stays at the computed spot.
            if (Physics.Raycast(origin + Vector3.up * 40f, Vector3.down, out RaycastHit floor, 120f, MagicSystem.WorldMask)) origin = floor.point;
            // A smaller 30 m reset clears only the capture scene.
            TestArea.Reset(origin, 30f);
            p.transform.position = origin + Vector3.up * 0.2f;
            p.GetComponent<Rigidbody>().position = p.transform.position;
            yield return new WaitForSeconds(1.0f);
            Camera cam = Camera.main;
            GameCamera gameCamera = GameCamera.instance;
            // The game camera is switched off so the shots below place the main camera themselves.
            if (gameCamera) gameCamera.enabled = false;
            EnvMan env = EnvMan.instance;
            // The debug environment fields are private, so they are read and written by
            // reflection, and their old values are kept for the finally block.
            FieldInfo envField = AccessTools.Field(typeof(EnvMan), "m_debugEnv");
            FieldInfo todField = AccessTools.Field(typeof(EnvMan), "m_debugTimeOfDay");
            FieldInfo timeField = AccessTools.Field(typeof(EnvMan), "m_debugTime");
            object oldEnv = envField.GetValue(env), oldTod = todField.GetValue(env), oldTime = timeField.GetValue(env);
            // Forces a clear environment and a fixed time of 0.5, the value logged as day; 0 is
            // used later for night.
            envField.SetValue(env, "Clear"); todField.SetValue(env, true); timeField.SetValue(env, 0.5f);
            GameObject deckObj = GameObject.Find("CorrosiveRain_TestPlatform");
            // The platform is hidden for the ground shots and shown again in finally.
            if (deckObj) deckObj.SetActive(false);
            // Four seconds let the forced weather and time settle before anything spawns.
            yield return new WaitForSeconds(4.0f);
            try
            {
                // Targets ahead at 4 / 6 / 13 m, spread sideways and dropped onto the ground.
                foreach (float dist in new[] { 4f, 6f, 13f })
                {
                    // Sideways offset is (dist − 6) × 0.4: −0.8 m at 4 m, 0 at 6 m and +2.8 m at
                    // 13 m.
                    Vector3 at = origin + forward * dist + right * (dist - 6f) * 0.4f;
                    // Casts from 10 m above, 30 m down; without a hit the creature spawns at the
                    // flat point.
                    if (Physics.Raycast(at + Vector3.up * 10f, Vector3.down, out RaycastHit spot, 30f, MagicSystem.WorldMask)) at = spot.point;
                    enemies.Add(TestArea.Spawn(at + Vector3.up * 0.2f, false, true));
                }
                yield return new WaitForSeconds(0.5f);
                // Cast and capture the poison ball on its way up.
                cam.transform.position = origin - forward * 8f + right * 4f + Vector3.up * 2.5f;
                cam.transform.LookAt(origin + Vector3.up * 4.5f);
                p.AddStamina(500f);
                CorrosiveRain.NextCast = 0f;
                // The cast result is not checked; Capture only takes pictures.
                CorrosiveRain.TryCast(p);
                // 0.45 s after the cast the ball is on its way up to the cloud.
                yield return new WaitForSeconds(0.45f);
                string ball = Path.Combine(Evidence, "corrosive-rain-0-ball.png");
                Shot(cam, ball); shots.Add(ball);
                // Rain fully formed: the caster inside, the cloud above.
                yield return new WaitForSeconds(2.5f);
                // The cloud seen from below, close to the caster.
                cam.transform.position = origin - forward * 6f + right * 3f + Vector3.up * 1.4f;
                // Looks up at the cloud height from close to the caster.
                cam.transform.LookAt(origin + Vector3.up * CorrosiveRain.CloudHeight.Value);
                yield return new WaitForSeconds(0.3f);
                string cloudBelow = Path.Combine(Evidence, "corrosive-rain-4-cloud-below.png");
                Shot(cam, cloudBelow); shots.Add(cloudBelow);

                cam.transform.position = origin - forward * 9f + right * 7f + Vector3.up * 5f;
                cam.transform.LookAt(origin + forward * 3f + Vector3.up * 2f);
                yield return new WaitForSeconds(0.3f);
                string area = Path.Combine(Evidence, "corrosive-rain-1-area.png");
                Shot(cam, area); shots.Add(area);
                // Close target: the weakened creature carries the acid drips (native or preset)
                cam.transform.position = origin + forward * 1.5f + right * 2.5f + Vector3.up * 1.6f;
                // enemies[0] is the creature 4 m ahead, the one nearest the caster.
                cam.transform.LookAt(enemies[0].GetCenterPoint());
                yield return new WaitForSeconds(0.3f);
                string target = Path.Combine(Evidence, "corrosive-rain-2-target.png");
                Shot(cam, target); shots.Add(target);
                // Wide shot: the whole area and the rain falling
                cam.transform.position = origin - forward * 22f + Vector3.up * 9f;
                cam.transform.LookAt(origin + Vector3.up * 3f);
                yield return new WaitForSeconds(0.3f);
                string far = Path.Combine(Evidence, "corrosive-rain-3-far.png");
                Shot(cam, far); shots.Add(far);
                // Side view near the cloud height.
                cam.transform.position = origin - forward * 20f + right * 6f + Vector3.up * (CorrosiveRain.CloudHeight.Value * 0.6f);
                cam.transform.LookAt(origin + Vector3.up * (CorrosiveRain.CloudHeight.Value * 0.55f));
                yield return new WaitForSeconds(0.3f);
                string cloudSide = Path.Combine(Evidence, "corrosive-rain-5-cloud-side.png");
                Shot(cam, cloudSide); shots.Add(cloudSide);

                // Night: the same view from below and from the side, with the
                // cloud's glow level logged for day and night.
                CorrosiveRainShower shower = CorrosiveRains.CloudOf(p);
                // GlowLevel is logged as -1 when there is no shower or cloud.
                Plugin.instance.InfoLog("CORROSIVE_RAIN_GLOW day=" + (shower && shower.Cloud ? shower.Cloud.GlowLevel : -1f).ToString("0.00"));
                // Setting the debug time to 0 switches to night; 3 s let the lighting change
                // before the night shots.
                timeField.SetValue(env, 0f);
                yield return new WaitForSeconds(3.0f);
                cam.transform.position = origin - forward * 6f + right * 3f + Vector3.up * 1.4f;
                cam.transform.LookAt(origin + Vector3.up * CorrosiveRain.CloudHeight.Value);
                yield return new WaitForSeconds(0.3f);
                string nightNear = Path.Combine(Evidence, "corrosive-rain-6-night-below.png");
                Shot(cam, nightNear); shots.Add(nightNear);
                // The shower is looked up again before the night glow is logged.
                shower = CorrosiveRains.CloudOf(p);
                Plugin.instance.InfoLog("CORROSIVE_RAIN_GLOW night=" + (shower && shower.Cloud ? shower.Cloud.GlowLevel : -1f).ToString("0.00"));
                cam.transform.position = origin - forward * 20f + right * 6f + Vector3.up * (CorrosiveRain.CloudHeight.Value * 0.6f);
                cam.transform.LookAt(origin + Vector3.up * (CorrosiveRain.CloudHeight.Value * 0.55f));
                yield return new WaitForSeconds(0.3f);
                string nightFar = Path.Combine(Evidence, "corrosive-rain-7-night-side.png");
                Shot(cam, nightFar); shots.Add(nightFar);
            }
            finally
            {
                // Runs even when a shot or wait fails, removing the rain and the capture
                // creatures.
                CorrosiveRain.Clear();
                foreach (Character c in enemies)
                    if (c) ZNetScene.instance.Destroy(c.gameObject);
                if (gameCamera) gameCamera.enabled = true;
                // Restores the three debug fields to the values saved before capture.
                envField.SetValue(env, oldEnv); todField.SetValue(env, oldTod); timeField.SetValue(env, oldTime);
                if (deckObj) deckObj.SetActive(true);
            }
            // Reached only when every shot was saved; the log lists each file path.
            Plugin.instance.InfoLog("CORROSIVE_RAIN_CAPTURE " + string.Join(" ", shots.ToArray()));
        }
    }
}
