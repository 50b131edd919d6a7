/*
 * Runs an in-game test coroutine for the Yagluth madness rune and writes a markdown report of
 * native prefabs that could feed its effects. Run is the entry point: it writes the report through
 * Inspect and checks registration, status, effect stages and faction rolls. It then builds a
 * platform 80 m above the player to test casting, faction relations, refresh, boss exclusion,
 * expiry and the rune's area selection, and finally spawns four creatures on nearby open ground to
 * watch the native AI fight. Every assertion goes through Check, which logs a pass or throws, so
 * the first failure ends the run and the finally blocks remove the platform, the Harmony hit patch
 * and the forced rolls. The forced dictionary, shared with Capture, picks each creature's faction
 * through YagluthMadness.TestRoll, and the RecordHit prefix fills the static hits list while the
 * patch is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenteNix.Test.PresetVfx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RenteNix.Test
{
    // Validação do Madness of Yagluth e inspeção dos prefabs nativos disponíveis para
    // composição de efeitos.
    internal static class YagluthMadnessTest
    {
        /// <summary>
        /// Single assertion point for the whole test: a false condition throws, which aborts the
        /// coroutine at that step and runs any enclosing finally block; a true one logs a PASS line
        /// with the same description.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception("YAGLUTH_MADNESS_FAIL " + what);
            }
            Plugin.instance.InfoLog("YAGLUTH_MADNESS_PASS " + what);
        }

        /// <summary>
        /// Summarises at most six particle systems of a prefab, inactive children included, as
        /// name, loop flag, maximum constant start lifetime, start colour and the shared material
        /// name when the renderer has one, joined with "; " for one table cell.
        /// </summary>
        private static string Particles(GameObject go)
        {
            return string.Join("; ", go.GetComponentsInChildren<ParticleSystem>(true).Take(6).Select(ps =>
            {
                var main = ps.main;
                var r = ps.GetComponent<ParticleSystemRenderer>();
                return ps.name
                    + " loop=" + main.loop
                    + " life=" + main.startLifetime.constantMax.ToString("0.0")
                    + " color=" + main.startColor.color.ToString("0.00")
                    + (r && r.sharedMaterial ? " mat=" + r.sharedMaterial.name : "");
            }));
        }

        /// <summary>
        /// Builds the native inspection report as a list of markdown lines and writes it in one
        /// call at the end, so a failure part way through leaves no partial file.
        /// </summary>
        internal static void Inspect()
        {
            var lines = new List<string>
            {
                "# Madness of Yagluth — inspeção de prefabs nativos",
                "",
                "Gerado por `Start-Lab.ps1 -YagluthMadnessTest` na cópia do lab (Valheim " + Version.GetVersionString() + ").",
                "",
            };

            // A missing native power is reported as "ausente" instead of failing, and a null start
            // effect list is replaced by an empty array so the join still works.
            var power = ObjectDB.instance.GetStatusEffect("GP_Yagluth".GetStableHashCode());
            lines.Add("## Poder nativo GP_Yagluth");
            lines.Add("");
            lines.Add(power != null
                ? "- tipo " + power.GetType().Name + ", nome " + power.m_name + ", ícone " + (power.m_icon ? power.m_icon.name : "—") +
                  ", startEffects " + string.Join("/", (power.m_startEffects?.m_effectPrefabs ?? new EffectList.EffectData[0]).Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name))
                : "- ausente");

            var boss = Jotunn.Managers.PrefabManager.Instance.GetPrefab("GoblinKing");
            var humanoid = boss ? boss.GetComponent<Humanoid>() : null;
            lines.Add("");
            lines.Add("## Yagluth (GoblinKing): efeitos do personagem e dos ataques");
            lines.Add("");
            if (humanoid)
            {
                // Fields are read by reflection on the runtime type; a name that does not exist
                // there gives a null field and that line is simply skipped.
                foreach (var field in new[] { "m_hitEffects", "m_deathEffects", "m_tauntEffects", "m_alertedEffects", "m_spawnEffects" })
                {
                    var list = AccessTools.Field(humanoid.GetType(), field)?.GetValue(humanoid) as EffectList;
                    if (list != null)
                    {
                        lines.Add("- " + field + ": " + string.Join("/", list.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name)));
                    }
                }
                // A null default items array becomes an empty one, and null entries in it are
                // skipped below.
                var defaults = AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(humanoid) as GameObject[] ?? new GameObject[0];
                foreach (var item in defaults)
                {
                    if (!item)
                    {
                        continue;
                    }
                    var data = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                    lines.Add("- arma " + item.name + ": trigger " + string.Join("/", data.m_triggerEffect.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name))
                        + " start " + string.Join("/", data.m_startEffect.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name))
                        + " hit " + string.Join("/", data.m_hitEffect.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name))
                        + " projectile " + (data.m_attack.m_attackProjectile ? data.m_attack.m_attackProjectile.name : "—"));
                }
            }

            lines.Add("");
            lines.Add("## Prefabs candidatos");
            lines.Add("");
            lines.Add("| Prefab | ZNetView | Partículas |");
            lines.Add("|---|---|---|");
            // Collects networked and non-networked prefabs into one map keyed by name; the first
            // prefab seen for a name wins, so networked prefabs take precedence over non-networked
            // ones with the same name.
            var all = new Dictionary<string, GameObject>();
            foreach (var p in ZNetScene.instance.m_prefabs)
            {
                if (p && !all.ContainsKey(p.name))
                {
                    all[p.name] = p;
                }
            }
            foreach (var p in ZNetScene.instance.m_nonNetViewPrefabs)
            {
                if (p && !all.ContainsKey(p.name))
                {
                    all[p.name] = p;
                }
            }
            // Names are matched case-insensitively by substring against these terms, then kept
            // only if they contain at least one particle system; the rows come out sorted by name.
            var terms = new[] { "goblinking", "yagluth", "gp_", "goblin", "fuling", "burning", "fire", "shaman", "curse", "demon", "nova", "meteor", "purple" };
            foreach (var kv in all.OrderBy(k => k.Key))
            {
                var lower = kv.Key.ToLowerInvariant();
                if (!terms.Any(w => lower.Contains(w)))
                {
                    continue;
                }
                if (!kv.Value.GetComponentInChildren<ParticleSystem>(true))
                {
                    continue;
                }
                // Pipes in the particle summary are swapped for slashes so they cannot split the
                // markdown table cell.
                lines.Add("| " + kv.Key + " | " + (kv.Value.GetComponentInChildren<ZNetView>(true) ? "sim" : "não") + " | " + Particles(kv.Value).Replace("|", "/") + " |");
            }

            // The report goes to an evidence folder one level above the folder of
            // CombustionPreset.LabOverride, and the resolved full path is logged.
            var path = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "..", "evidence", "yagluth-madness-native-inspection.md");
            File.WriteAllLines(path, lines);
            Plugin.instance.InfoLog("YAGLUTH_MADNESS_INSPECTION " + Path.GetFullPath(path));
        }

        /// <summary>
        /// Yields once per frame until the predicate holds or the time limit passes, whichever
        /// comes first; the caller cannot tell which one ended the wait.
        /// </summary>
        private static IEnumerator WaitFor(Func<bool> done, float seconds)
        {
            var end = Time.time + seconds;
            while (!done() && Time.time < end)
            {
                yield return null;
            }
        }

        // Chão do mundo real sob um ponto.
        private static bool Ground(Vector3 around, out Vector3 point)
        {
            // point starts as the input so it keeps that value when the ray misses or the surface
            // is too steep. The ray starts 30 m above and reaches 80 m, covering from 30 m above
            // to 50 m below the point; a normal with y of at least 0.7 accepts slopes up to about
            // 45 degrees. The last clause only serves to assign the hit point inside the
            // expression, after both other tests succeed.
            point = around;
            return Physics.Raycast(around + Vector3.up * 30f, Vector3.down, out var hit, 80f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.7f
                && (point = hit.point) != null;
        }

        /// <summary>
        /// Moves both the transform and the rigidbody and zeroes the velocity, so the player does
        /// not carry any fall or run momentum into the new spot.
        /// </summary>
        private static void Place(Player p, Vector3 at)
        {
            p.transform.position = at;
            var rb = p.GetComponent<Rigidbody>();
            if (rb)
            {
                rb.position = at;
                rb.linearVelocity = Vector3.zero;
            }
        }

        private static bool HasSE(Character c)
        {
            // The Unity bool conversion makes this false for a null or destroyed character instead
            // of throwing.
            return c && c.GetSEMan().HaveStatusEffect(YagluthMadness.StatusHash);
        }

        /// <summary>
        /// Writes an end time one tick in the past, so the creature's madness reads as already
        /// over; a character without network data is left alone.
        /// </summary>
        private static void Expire(Character c)
        {
            var zdo = NetworkMagic.Data(c);
            zdo?.Set(YagluthMadness.UntilHash, YagluthMadness.Now - 1);
        }

        /// <summary>
        /// Attacker and victim pairs recorded by RecordHit; shared across the AI phase and cleared
        /// before each counting window.
        /// </summary>
        private static readonly List<KeyValuePair<Character, Character>> hits = new List<KeyValuePair<Character, Character>>();

        // Prefixo provisório de Character.RPC_Damage: registra quem bateu em quem.
        private static void RecordHit(Character __instance, HitData hit)
        {
            // Harmony fills __instance with the damaged character and hit by matching the patched
            // method's parameter name. Damage without an attacker character is ignored, so only
            // creature-on-creature or player hits are counted.
            var attacker = hit?.GetAttacker();
            if (__instance && attacker)
            {
                hits.Add(new KeyValuePair<Character, Character>(attacker, __instance));
            }
        }

        internal static IEnumerator Run(Player p)
        {
            // Waits up to 10 s for the player to finish attacking, leave any attachment, cutscene
            // or teleport, then carries on regardless.
            var guard = Time.time + 10f;
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < guard)
            {
                yield return null;
            }

            // Any exception from Inspect ends the run here, so the following pass line is logged
            // only after the report was written.
            Inspect();
            Check(true, "native inspection written");
            Check(YagluthMadness.Ready, "registered");

            var rune = Jotunn.Managers.PrefabManager.Instance.GetPrefab("RenteNix_YagluthMadnessRune");
            // The null check on the rune comes first so a missing prefab fails with this message.
            Check(rune && RuneHotbar.Supported(rune.GetComponent<ItemDrop>().m_itemData), "hotbar support");
            Check(RuneBag.Accepts(rune.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");

            var status = ObjectDB.instance.GetStatusEffect(YagluthMadness.StatusHash);
            var nativePower = ObjectDB.instance.GetStatusEffect("GP_Yagluth".GetStableHashCode());
            Check(status is YagluthMadnessStatus && status.m_name == "Madness", "Madness status registered");
            // The status icon must exist and be the same sprite object as the native power's icon,
            // not merely one with the same name.
            Check(status.m_icon && nativePower && status.m_icon == nativePower.m_icon,
                "Madness icon is the native Yagluth power icon (" + (status.m_icon ? status.m_icon.name : "none") + ")");

            // Effect stages: with graphics, playback must match whether a custom preset exists.
            foreach (var stage in new[] { "YagluthMadnessCast", "YagluthMadnessTarget" })
            {
                // With graphics on, Play must return true exactly when the user has a custom
                // preset for the stage; headless runs accept any result.
                var hasCustom = CombustionPreset.HasCustom(stage);
                var played = CombustionPreset.Play(p.transform.position, stage);
                Check(!NetworkMagic.Graphics || played == hasCustom,
                    "effect stage accepted with " + (hasCustom ? "the user's custom preset " : "default ") + stage);
            }

            // Rolls: cover every faction and nothing else.
            var rolls = Enumerable.Range(0, 200).Select(i => YagluthMadness.Roll(null)).ToList();
            // With 200 rolls every faction from 1 to Factions must appear and no value outside
            // that range; for example with 5 factions the distinct count must be exactly 5.
            Check(rolls.All(r => r >= 1 && r <= YagluthMadness.Factions.Value) && rolls.Distinct().Count() == YagluthMadness.Factions.Value,
                "rolls cover all " + YagluthMadness.Factions.Value + " factions and nothing else");
            YagluthMadness.Factions.Value = 2;
            rolls = Enumerable.Range(0, 100).Select(i => YagluthMadness.Roll(null)).ToList();
            Check(rolls.All(r => r == 1 || r == 2), "Factions from F1 limits the rolls");
            // Factions is left at 5 for the rest of the run, whatever its value was before.
            YagluthMadness.Factions.Value = 5;

            // Arena on a platform high above the player.
            var start = p.transform.position;
            // The same Reset call is repeated in both finally blocks, so the area is treated the
            // same way before and after the test.
            TestArea.Reset(start, 150f);
            // A look direction that is almost vertical flattens to a near-zero vector, so plain
            // forward is used instead; right is the horizontal perpendicular built from it.
            var forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.1f)
            {
                forward = Vector3.forward;
            }
            var right = Vector3.Cross(Vector3.up, forward);
            var platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.name = "YagluthMadness_TestPlatform";
            // The cube is 60 by 60 by 1 m, centred half a metre under the deck, so its top face
            // sits exactly at deck height, 80 m above the player's starting spot, on the terrain
            // layer.
            platform.layer = LayerMask.NameToLayer("terrain");
            var deck = start + Vector3.up * 80f;
            platform.transform.position = deck - Vector3.up * 0.5f;
            platform.transform.localScale = new Vector3(60f, 1f, 60f);
            var forced = new Dictionary<Character, int>();
            // Every roll made while this hook is set goes through the forced map; any creature not
            // listed there gets faction 1. The hook is cleared only in the second finally block.
            YagluthMadness.TestRoll = c => c && forced.TryGetValue(c, out var f) ? f : 1;

            try
            {
                // Waits one frame after building the platform before placing the player and
                // creatures on it.
                yield return null;

                // Scene: two creatures of faction 1, one of faction 2, a tamed one and one outside the radius.
                Place(p, deck - forward * 6f + Vector3.up * 0.3f);
                // Layout around the deck centre: two creatures 2 m to each side and one 2 m ahead
                // get factions 1, 1 and 2; the tamed one sits 2 m behind, and the last one stands
                // Radius plus 5 m to the right, outside the cast area.
                var mateA = TestArea.Spawn(deck + right * 2f + Vector3.up * 0.2f, false, true);
                var mateB = TestArea.Spawn(deck - right * 2f + Vector3.up * 0.2f, false, true);
                var rival = TestArea.Spawn(deck + forward * 2f + Vector3.up * 0.2f, false, true);
                var tamed = TestArea.Spawn(deck - forward * 2f + Vector3.up * 0.2f, true, true);
                var away = TestArea.Spawn(deck + right * (YagluthMadness.Radius.Value + 5f) + Vector3.up * 0.2f, false, true);
                forced[mateA] = 1;
                forced[mateB] = 1;
                forced[rival] = 2;
                yield return new WaitForSeconds(0.3f);
                Check(!BaseAI.IsEnemy(mateA, mateB) && !BaseAI.IsEnemy(mateA, away),
                    "before the rune, greydwarves are natively allied");

                var appliedBefore = YagluthMadness.Applications;
                var applied = YagluthMadness.Cast(p, deck);
                yield return null;
                // A cast at the deck centre must affect exactly the three untamed creatures inside
                // the radius, and the Applications counter must grow by the same three.
                Check(applied == 3 && YagluthMadness.Applications == appliedBefore + 3, "cast reaches the three enemies in the area (" + applied + ")");
                Check(YagluthMadness.IsMad(mateA) && YagluthMadness.IsMad(mateB) && YagluthMadness.IsMad(rival) && HasSE(mateA) && HasSE(rival),
                    "enemies inside are mad (ZDO state and native status)");
                Check(!YagluthMadness.IsMad(tamed) && !HasSE(tamed) && !YagluthMadness.IsMad(away) && !HasSE(p) && !YagluthMadness.IsMad(p),
                    "tamed allies, players and enemies outside are untouched");
                Check(YagluthMadness.Group(mateA) == 1 && YagluthMadness.Group(mateB) == 1 && YagluthMadness.Group(rival) == 2,
                    "factions written to the ZDO");
                // Until and Now are in ticks, so half a second of tolerance is 5,000,000 ticks;
                // with a Duration of 30, Until must lie within Now plus 300,000,000 ticks, plus or
                // minus that.
                Check(Math.Abs(YagluthMadness.Until(mateA) - YagluthMadness.Now - (long)(YagluthMadness.Duration.Value * TimeSpan.TicksPerSecond)) < TimeSpan.TicksPerSecond / 2,
                    "duration from F1 stored in the ZDO");
                Check(!BaseAI.IsEnemy(mateA, mateB) && !BaseAI.IsEnemy(mateB, mateA), "same madness faction: allies");
                Check(BaseAI.IsEnemy(mateA, rival) && BaseAI.IsEnemy(rival, mateA) && BaseAI.IsEnemy(mateB, rival), "different madness factions: enemies, even of the same species");
                Check(BaseAI.IsEnemy(mateA, p) && BaseAI.IsEnemy(p, mateA) && BaseAI.IsEnemy(rival, p), "mad creatures stay hostile to the player (both ways)");
                Check(BaseAI.IsEnemy(mateA, away) && BaseAI.IsEnemy(away, mateA) && BaseAI.IsEnemy(rival, tamed), "HostileToUnaffected: unaffected and tamed creatures are enemies too");
                // HostileToUnaffected is switched off only for the next check and set back to true
                // straight after it.
                YagluthMadness.HostileToUnaffected.Value = false;
                Check(!BaseAI.IsEnemy(mateA, away) && BaseAI.IsEnemy(mateA, tamed) && BaseAI.IsEnemy(mateA, p) && BaseAI.IsEnemy(mateA, rival),
                    "HostileToUnaffected off: native relation with unaffected creatures, players and other factions unchanged");
                YagluthMadness.HostileToUnaffected.Value = true;
                // A second creature outside the radius checks that relations between two creatures
                // that are not mad stay unchanged.
                var wild = TestArea.Spawn(deck + right * (YagluthMadness.Radius.Value + 7f) + Vector3.up * 0.2f, false, true);
                Check(!BaseAI.IsEnemy(away, wild) && BaseAI.IsEnemy(p, away) && !BaseAI.IsEnemy(tamed, p),
                    "creatures that are not mad keep native relations");

                // The wait gives the visual components time to appear before they are checked.
                yield return new WaitForSeconds(0.6f);
                if (NetworkMagic.Graphics)
                {
                    Check(mateA.GetComponentInChildren<YagluthMadnessVisual>() && rival.GetComponentInChildren<YagluthMadnessVisual>() && !away.GetComponentInChildren<YagluthMadnessVisual>()
                        && mateA.GetComponentsInChildren<ParticleSystem>().Any(ps => ps.transform.root == mateA.transform.root && ps.GetComponentInParent<YagluthMadnessVisual>()),
                        "mad creatures show the madness visual (native default flame)");
                }
                else
                {
                    Check(!mateA.GetComponentInChildren<YagluthMadnessVisual>(), "headless creates no madness visuals");
                }

                // Recast refreshes the duration and keeps the faction (also while mad).
                forced[mateA] = 2;
                YagluthMadness.Until(mateA);
                NetworkMagic.Data(mateA).Set(YagluthMadness.UntilHash, YagluthMadness.Now + 30000000L);
                YagluthMadness.Apply(mateA);
                yield return null;
                Check(YagluthMadness.Group(mateA) == 1 && YagluthMadness.Until(mateA) - YagluthMadness.Now > (long)((YagluthMadness.Duration.Value - 1f) * TimeSpan.TicksPerSecond),
                    "recast refreshes the duration and keeps the faction");

                // Bosses only with AffectBosses.
                rival.m_boss = true;
                Check(!YagluthMadness.CanAffect(p, rival), "bosses are excluded by default");
                YagluthMadness.AffectBosses.Value = true;
                Check(YagluthMadness.CanAffect(p, rival), "AffectBosses allows bosses");
                YagluthMadness.AffectBosses.Value = false;
                rival.m_boss = false;

                // Expiry restores native relations.
                Expire(mateA);
                Expire(mateB);
                Expire(rival);
                yield return new WaitForSeconds(0.6f);
                Check(!YagluthMadness.IsMad(mateA) && !BaseAI.IsEnemy(mateA, rival) && !BaseAI.IsEnemy(mateA, away), "after the madness ends, native relations return");
                Check(!mateA.GetComponentInChildren<YagluthMadnessVisual>() && MadnessTracker.Count == 0, "madness visual removed and nothing tracked");

                // A new madness after expiry rolls a new faction.
                forced[mateA] = 3;
                YagluthMadness.Apply(mateA);
                yield return null;
                Check(YagluthMadness.Group(mateA) == 3, "new madness after expiry rolls a new faction");
                Expire(mateA);
                yield return new WaitForSeconds(0.4f);

                // The rune: area selection, stamina and cooldown.
                TestArea.Reset(deck, 60f);
                yield return new WaitForSeconds(0.3f);
                Place(p, deck + Vector3.up * 0.3f);
                yield return new WaitForSeconds(0.3f);
                YagluthMadness.NextCast = 0f;
                p.AddStamina(500f);
                var before = p.GetStamina();
                var castsBefore = YagluthMadness.CastCount;
                var visualsBefore = YagluthMadness.CastVisuals;
                // The test creature stands 10 m ahead, on the same point that is confirmed as the
                // cast area below.
                var far = TestArea.Spawn(deck + forward * 10f + Vector3.up * 0.2f, false, true);
                yield return new WaitForSeconds(0.2f);
                // TryCast toggles the selection: the first call opens it, the second cancels it
                // without spending stamina, and the third opens it again for Confirm.
                Check(YagluthMadness.TryCast(p) && YagluthMadness.Selecting, "cast opens the area selection");
                Check(YagluthMadness.TryCast(p) && !YagluthMadness.Selecting && Mathf.Approximately(p.GetStamina(), before), "reusing the rune cancels without cost");
                Check(YagluthMadness.TryCast(p), "selection reopened");
                // A point at Range plus 10 m must be refused while the selection stays open, so
                // the following valid confirm still works.
                Check(!YagluthMadness.Confirm(deck + forward * (YagluthMadness.Range.Value + 10f)), "out of range rejected");
                Check(YagluthMadness.Confirm(deck + forward * 10f), "valid area confirmed");
                yield return null;
                Check(!YagluthMadness.Selecting && YagluthMadness.CastCount == castsBefore + 1 && p.GetStamina() < before && YagluthMadness.IsMad(far),
                    "stamina spent once and the creature went mad");
                Check(!NetworkMagic.Graphics || YagluthMadness.CastVisuals == visualsBefore + 1, "cast visual played once");
                // Activation sound at the area: every layer must be audible up to AudibleDistance.
                if (NetworkMagic.Graphics && RuneAudio.HasOverride("YagluthMadnessCast"))
                {
                    // Takes the activation voice closest to the cast area; it passes only if the
                    // smallest maxDistance across all its AudioSource layers reaches
                    // AudibleDistance, with 0.01 m of slack, and the voice is within 1.5 m of the
                    // area.
                    var voice = UnityEngine.Object.FindObjectsByType<RuneAudioVoice>(FindObjectsSortMode.None)
                        .Where(v => v.name == "AncientRunes_Audio_YagluthMadnessCast")
                        .OrderBy(v => Vector3.Distance(v.transform.position, deck + forward * 10f))
                        .FirstOrDefault();
                    var sources = voice ? voice.GetComponents<AudioSource>() : new AudioSource[0];
                    var maxDist = sources.Length > 0 ? sources.Min(x => x.maxDistance) : 0f;
                    var audible = sources.Length > 0 && maxDist >= YagluthMadness.AudibleDistance - 0.01f
                        && Vector3.Distance(voice.transform.position, deck + forward * 10f) < 1.5f;
                    Check(audible, "activation sound(s) at the area, every layer audible up to " + YagluthMadness.AudibleDistance
                        + " m (got " + maxDist + ", " + sources.Length + " layer(s), " + (voice ? Vector3.Distance(voice.transform.position, deck + forward * 10f).ToString("F2") : "no voice") + " m from the area)");
                }
                else
                {
                    Plugin.instance.InfoLog("YAGLUTH_MADNESS_AUDIO_SKIPPED no sound selected for YagluthMadnessCast or no graphics");
                }
                // Called right after the confirmed cast, so the cooldown must refuse it.
                Check(!YagluthMadness.TryCast(p), "cooldown blocks immediate recast");

                // With -rentenix-madness-capture: screenshots of the area before and during the effect,
                // plus the HUD icon.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-madness-capture") >= 0)
                {
                    // The nested coroutine is stepped by hand and every value it yields is passed
                    // on, so its waits also pause Run.
                    var capture = Capture(p, deck, forward, forced);
                    while (capture.MoveNext())
                    {
                        yield return capture.Current;
                    }
                }

                // Ends the test creature's madness before leaving the platform phase.
                Expire(far);
                mateA = mateB = rival = tamed = away = far = null;
            }
            finally
            {
                // Runs whether the checks pass or a Check throws: cancels any open selection,
                // destroys the platform, resets the area and puts the player half a metre above
                // the starting spot.
                YagluthMadness.Cancel();
                UnityEngine.Object.Destroy(platform);
                TestArea.Reset(start, 150f);
                Place(p, start + Vector3.up * 0.5f);
            }
            // The one-second pause lets the reset settle before the AI phase starts.
            yield return new WaitForSeconds(1f);

            // Native AI on open ground near the player: mad creatures of different factions must
            // attack each other, and never their own faction.
            forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.1f)
            {
                forward = Vector3.forward;
            }
            Vector3 patch = Vector3.zero;
            bool found = false;
            // Tries distances 24, 28, 20 and 32 m, each at eight headings around the look
            // direction; the first spot wins. It must have flat ground 3 m ahead and behind, both
            // within 1.5 m in height of the centre, and the centre must be within 8 m of the
            // starting height. The chosen heading becomes the new forward.
            foreach (var d in new[] { 24f, 28f, 20f, 32f })
            {
                foreach (var a in new[] { 0, 45, -45, 90, -90, 135, -135, 180 })
                {
                    var dir = Quaternion.Euler(0f, a, 0f) * forward;
                    if (Ground(start + dir * d, out var center) && Ground(center + dir * 3f, out var ahead) && Ground(center - dir * 3f, out var behind)
                        && Mathf.Abs(center.y - start.y) < 8f && Mathf.Abs(ahead.y - center.y) < 1.5f && Mathf.Abs(behind.y - center.y) < 1.5f)
                    {
                        patch = center;
                        forward = dir;
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
            }
            Check(found, "open ground for the AI test");
            var side = Vector3.Cross(Vector3.up, forward);
            var fighters = new List<Character>();
            // Four creatures are placed 1.5 m to each side and 2.5 m ahead and behind, each
            // snapped to the ground and raised 0.3 m; the two side ones get faction 1 and the
            // front and back ones faction 2.
            foreach (var a in new[] { side * 1.5f, -side * 1.5f, forward * 2.5f, -forward * 2.5f })
            {
                Vector3 g;
                // If the ray misses, g keeps the unsnapped offset point and the creature is
                // spawned there anyway.
                Ground(patch + a, out g);
                fighters.Add(TestArea.Spawn(g + Vector3.up * 0.3f, false, false));
            }
            forced.Clear();
            forced[fighters[0]] = 1;
            forced[fighters[1]] = 1;
            forced[fighters[2]] = 2;
            forced[fighters[3]] = 2;
            yield return new WaitForSeconds(0.5f);
            hits.Clear();
            // The hit recorder is patched in only after the fighters are spawned and the list is
            // cleared, so only hits from the fight itself are counted.
            new Harmony("yagluth.madness.test.hits").Patch(
                AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(YagluthMadnessTest), nameof(RecordHit)));
            try
            {
                // A cast at the centre of the patch must reach all four fighters.
                Check(YagluthMadness.Cast(p, patch) == 4, "four live creatures maddened");
                var hitDeadline = Time.time + 25f;
                var lastReport = 0f;
                // Waits up to 25 s for at least three hits between fighters of different factions.
                // lastReport starts at 0 so the first pass logs at once, then the state of each
                // fighter and its current target is logged every 3 s.
                while (Time.time < hitDeadline && hits.Count(h => fighters.Contains(h.Key) && fighters.Contains(h.Value) && YagluthMadness.Group(h.Key) != YagluthMadness.Group(h.Value)) < 3)
                {
                    if (Time.time >= lastReport)
                    {
                        lastReport = Time.time + 3f;
                        Plugin.instance.InfoLog("YAGLUTH_MADNESS_AI " + string.Join(" | ", fighters.Select(f =>
                        {
                            var monster = f.GetComponent<MonsterAI>();
                            var target = monster ? monster.GetTargetCreature() : null;
                            return f.GetZDOID().ID + " g" + YagluthMadness.Group(f) + " hp" + f.GetHealth().ToString("0") + " ->" + (target ? target is Player ? "PLAYER" : target.GetZDOID().ID + " g" + YagluthMadness.Group(target) : "none");
                        }))
                            + " hits=" + hits.Count);
                    }
                    yield return null;
                }
                var targets = fighters.Select(f => f.GetComponent<MonsterAI>()?.GetTargetCreature()).ToList();
                Plugin.instance.InfoLog("YAGLUTH_MADNESS_AI_RESULT hits=" + string.Join(",", hits.Select(h => (h.Key is Player ? "P" : "g" + YagluthMadness.Group(h.Key)) + ">" + (h.Value is Player ? "P" : "g" + YagluthMadness.Group(h.Value)))));
                Check(hits.Count(h => fighters.Contains(h.Key) && fighters.Contains(h.Value) && YagluthMadness.Group(h.Key) != YagluthMadness.Group(h.Value)) >= 3,
                    "mad creatures of different factions hit each other (" + hits.Count(h => fighters.Contains(h.Key) && fighters.Contains(h.Value) && YagluthMadness.Group(h.Key) != YagluthMadness.Group(h.Value)) + " hits)");
                // Any hit between two fighters of the same faction fails the test, no matter how
                // many hits across factions happened.
                Check(!hits.Any(h => fighters.Contains(h.Key) && fighters.Contains(h.Value) && YagluthMadness.Group(h.Key) == YagluthMadness.Group(h.Value)), "the same faction never hits itself");
                // At least two fighters must currently target a fighter of another faction; each
                // target's owner is found by its first position in the targets list.
                Check(targets.Count(t => t && fighters.Contains(t) && YagluthMadness.Group(t) != YagluthMadness.Group(fighters[targets.IndexOf(t)])) >= 2,
                    "native AI chose creatures of other factions as targets");

                // Expiry: back to native relations.
                foreach (var f in fighters)
                {
                    // Expiry is forced on all four; hits from the first 0.5 s are dropped, then a
                    // 4 s window must show no fighter hitting another.
                    Expire(f);
                }
                yield return new WaitForSeconds(0.5f);
                hits.Clear();
                yield return new WaitForSeconds(4f);
                Check(!hits.Any(h => fighters.Contains(h.Key) && fighters.Contains(h.Value)),
                    "after the madness ends they stop hitting each other");
                // A fighter passes if it has no target or a target outside the group of four, such
                // as the player.
                Check(fighters.All(f =>
                {
                    var monster = f.GetComponent<MonsterAI>();
                    var target = monster ? monster.GetTargetCreature() : null;
                    return !target || !fighters.Contains(target);
                }), "native AI dropped the former madness targets");
            }
            finally
            {
                // UnpatchSelf removes the patches registered under this Harmony id, so a fresh
                // instance with the same id is enough to undo the prefix.
                new Harmony("yagluth.madness.test.hits").UnpatchSelf();
                YagluthMadness.TestRoll = null;
                TestArea.Reset(start, 150f);
            }
        }

        /// <summary>
        /// Optional screenshot sequence run from Run's platform phase: a shot before the cast, four
        /// shots from set camera positions after casting on two creatures of different factions,
        /// and one HUD shot while hovering a mad creature, all saved into the evidence folder.
        /// </summary>
        private static IEnumerator Capture(Player p, Vector3 deck, Vector3 forward, Dictionary<Character, int> forced)
        {
            var folder = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "..", "evidence");

            // Two mad creatures of different factions at reach.
            var right = Vector3.Cross(Vector3.up, forward);
            var a = TestArea.Spawn(deck + forward * 5f + right * 1.2f + Vector3.up * 0.2f, false, true);
            var b = TestArea.Spawn(deck + forward * 5f - right * 1.2f + Vector3.up * 0.2f, false, true);
            // Writes into the same forced map that TestRoll reads, so the cast below gives these
            // two different factions.
            forced[a] = 1;
            forced[b] = 2;
            yield return new WaitForSeconds(0.3f);
            Place(p, deck + Vector3.up * 0.3f);
            p.SetLookDir(forward);

            // Camera controlled by hand.
            var cam = Camera.main;
            // The game camera is turned off while the camera is placed by hand, so it does not
            // move the view back each frame; it is turned back on before the HUD shot.
            var gc = GameCamera.instance;
            if (gc)
            {
                gc.enabled = false;
            }
            int shot = 0;
            cam.transform.position = deck + new Vector3(0f, 2.2f, 1.5f);
            cam.transform.LookAt(deck + forward * 5f + Vector3.up * 1.2f);
            yield return new WaitForSeconds(0.8f);
            // The screenshot is taken at the end of the frame, so the file is not ready yet when
            // this call returns.
            ScreenCapture.CaptureScreenshot(Path.GetFullPath(Path.Combine(folder, "yagluth-madness-0-before.png")));

            yield return new WaitForSeconds(0.5f);
            YagluthMadness.Cast(p, deck + forward * 5f);
            // Camera positions are offsets from the deck, each aimed at a point 1.2 m above the
            // two creatures. The third position, 10 m up, waits 6 s instead of 1.2 s because shot
            // still counts two at that point; the files are numbered 1 to 4.
            foreach (var stance in new[] { new Vector3(0f, 2.2f, 1.5f), new Vector3(4f, 3f, 2f), new Vector3(0f, 10f, -4f), new Vector3(-1.5f, 2.6f, 3f) })
            {
                cam.transform.position = deck + stance;
                cam.transform.LookAt(deck + forward * 5f + Vector3.up * 1.2f);
                yield return new WaitForSeconds(shot == 2 ? 6f : 1.2f);
                var path = Path.GetFullPath(Path.Combine(folder, "yagluth-madness-" + (++shot) + ".png"));
                ScreenCapture.CaptureScreenshot(path);
                yield return new WaitForSeconds(0.5f);
                Plugin.instance.InfoLog("YAGLUTH_MADNESS_CAPTURE " + path + " hudIcons=" + MadnessHud.Shown);
            }

            if (gc)
            {
                gc.enabled = true;
            }

            // HUD icon while hovering a mad creature.
            Place(p, deck + forward * 1.5f + Vector3.up * 0.3f);
            p.SetLookDir(forward);
            // The hovered creature is written back every frame for 2 s and again for 0.5 s after
            // the shot, so it holds even if the player's own update changes it; a missing field is
            // skipped by the null-conditional call.
            var hoverField = AccessTools.Field(typeof(Player), "m_hoveringCreature");
            for (var t = 0f; t < 2f; t += Time.deltaTime)
            {
                hoverField?.SetValue(p, a);
                yield return null;
            }
            var hud = Path.GetFullPath(Path.Combine(folder, "yagluth-madness-" + (++shot) + "-hud.png"));
            ScreenCapture.CaptureScreenshot(hud);
            for (var t = 0f; t < 0.5f; t += Time.deltaTime)
            {
                hoverField?.SetValue(p, a);
                yield return null;
            }
            // Counts every UI image named for the madness icon and reports how many are active in
            // the hierarchy, along with MadnessHud.Shown and whether the hover field was found.
            var icons = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None)
                .Where(i => i.name == "AncientRunes_MadnessIcon").ToList();
            Plugin.instance.InfoLog("YAGLUTH_MADNESS_CAPTURE " + hud + " hudIcons=" + MadnessHud.Shown + " visibleIcons=" + icons.Count(i => i.gameObject.activeInHierarchy) + "/" + icons.Count + " hoverField=" + (hoverField != null));

            // Ends the madness of the two capture creatures before control goes back to Run.
            Expire(a);
            Expire(b);
        }
    }
}
