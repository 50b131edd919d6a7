/*
 * Runs a live in-game check of the Crystal Pillar spell, logging a PASS line for each condition
 * that holds and stopping at the first one that fails by throwing from Check. Run is a coroutine:
 * it first writes a markdown report of the game's crystal, frost and character prefabs through
 * Inspect, then checks that the rune and the pillar prefab are registered. It then builds a
 * temporary platform 80 m above the player and tests health, lifetime, aura, slowing, resizing,
 * damage, the pillar cap and the rune's cast flow on it. A finally block removes the pillars and
 * the platform and returns the player before a second phase spawns a monster on open ground and
 * watches its AI for up to 25 seconds. Harmony prefixes fill the static counters only during that
 * phase, and Capture adds screenshots when a command-line flag is present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenteNix.Test.PresetVfx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>
    /// Live validation of the Crystal Pillar against the installed assets: a Player casts through the
    /// rune path, the pillar spawns through ZNetScene on a contained platform, damage, Duration and the
    /// pillar cap are exercised through the actual Damage/timer paths, a monster's own AI is checked to
    /// target and hit the pillar, and the native inspection re-reads the loaded prefabs.
    /// A pillar is identified only through <see cref="CrystalPillarCore.All"/>.
    /// </summary>
    internal static class CrystalPillarTest
    {
        /// <summary>
        /// Counts of Character.Damage and RPC_Damage calls on a pillar, plus a text note on the
        /// last such hit. They are written by the Harmony prefixes below and read only by the log
        /// lines of the AI phase.
        /// </summary>
        static int damageCalls;
        static int rpcCalls;
        static string lastHit = "";
        /// <summary>
        /// Every assertion passes through here. A false condition throws, which ends the Run
        /// coroutine at that point, though the finally block in Run still cleans up the platform
        /// phase. A true condition logs a PASS line with the same description.
        /// </summary>
        static void Check(bool ok, string what)
        { if (!ok) throw new Exception("CRYSTAL_PILLAR_FAIL " + what); Plugin.instance.InfoLog("CRYSTAL_PILLAR_PASS " + what); }

        /// <summary>Local bounds of every mesh under a prefab, so the native scale can be picked from data.</summary>
        static string Bounds(GameObject go)
        {
            // One entry per MeshFilter that has a mesh, giving the mesh size multiplied by the
            // object's world scale plus its material and shader names. Skinned meshes follow with
            // their raw, unscaled bounds.
            var parts = new List<string>();
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh) parts.Add(mf.name + ":" + mf.sharedMesh.name + " " +
                    Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale).ToString("0.0") +
                    (mf.GetComponent<MeshRenderer>() ? " mat=" + string.Join("/", mf.GetComponent<MeshRenderer>().sharedMaterials
                        .Where(m => m).Select(m => m.name + "(" + (m.shader ? m.shader.name : "") + ")")) : ""));
            foreach (var sm in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (sm.sharedMesh) parts.Add("skin " + sm.name + ":" + sm.sharedMesh.name + " " + sm.sharedMesh.bounds.size.ToString("0.0"));
            // Only the first eight entries are listed and the rest are counted, so eleven meshes
            // print eight entries followed by " (+3)".
            return string.Join("; ", parts.Take(8)) + (parts.Count > 8 ? " (+" + (parts.Count - 8) + ")" : "");
        }

        /// <summary>
        /// Re-inspects the loaded native prefabs to pick the visual, color, impact and Frost presets, and
        /// writes the findings where they can be reviewed rather than only scrolled past.
        /// </summary>
        internal static void Inspect()
        {
            // The report starts with a title and the running game version; everything after it is
            // markdown table rows and list lines.
            var md = new List<string> { "# Crystal Pillar — inspeção de prefabs nativos", "",
                "Gerado por `Start-Lab.ps1 -CrystalPillarTest` na cópia do lab (Valheim " + Version.GetVersionString(false) + ").", "" };
            // One entry per prefab NAME, exactly as ZNetScene registered it.
            var byName = new Dictionary<string, GameObject>();
            // m_prefabs is read before m_nonNetViewPrefabs and the first object under a name is
            // kept, so a networked prefab wins when both lists use the same name. Null entries are
            // skipped.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
                if (go && !byName.ContainsKey(go.name)) byName[go.name] = go;
            foreach (GameObject go in ZNetScene.instance.m_nonNetViewPrefabs)
                if (go && !byName.ContainsKey(go.name)) byName[go.name] = go;

            md.Add("## Prefabs de cristal/gelo");
            md.Add("");
            md.Add("| Prefab | Componentes | Malhas (tamanho em m) |");
            md.Add("|---|---|---|");
            // A prefab is listed when its lowercased name contains any of these fragments.
            string[] match = { "crystal", "ice", "frost", "dragon", "moder", "cold", "freez", "glacier" };
            foreach (var kv in byName.OrderBy(k => k.Key))
            {
                var low = kv.Key.ToLowerInvariant();
                if (!match.Any(w => low.Contains(w))) continue;
                // A name holding any of these words is dropped even if it also matched another
                // fragment; each of these words contains "ice".
                if (low.Contains("slice") || low.Contains("dice") || low.Contains("rice") || low.Contains("juice") || low.Contains("spice")) continue;
                // Distinct type names of every component under the prefab, inactive children
                // included, leaving out Transforms.
                var comps = kv.Value.GetComponentsInChildren<Component>(true).Where(c => c && !(c is Transform)).Select(c => c.GetType().Name).Distinct();
                md.Add("| " + kv.Key + " | " + string.Join(", ", comps) + " | " + Bounds(kv.Value) + " |");
            }

            md.Add(""); md.Add("## Characters imóveis ou quase (candidatos a base)");
            md.Add("");
            md.Add("| Prefab | Tipo | Facção | Vida | walk/run/speed/turn | IA | Outros |");
            md.Add("|---|---|---|---|---|---|---|");
            foreach (var kv in byName.OrderBy(k => k.Key))
            {
                var ch = kv.Value.GetComponent<Character>();
                if (!ch || ch is Player) continue;
                // A character is kept when any of its walk, run or base speed is at most 0.5, or
                // when its name contains Root or Dummy; players are never listed. For example,
                // walk 0.3 with run 5 is kept.
                if (ch.m_walkSpeed > 0.5f && ch.m_runSpeed > 0.5f && ch.m_speed > 0.5f && !kv.Key.Contains("Root") && !kv.Key.Contains("Dummy")) continue;
                var ai = kv.Value.GetComponent<BaseAI>();
                md.Add("| " + kv.Key + " | " + ch.GetType().Name + " | " + ch.m_faction + " | " + ch.m_health + " | "
                    + ch.m_walkSpeed + "/" + ch.m_runSpeed + "/" + ch.m_speed + "/" + ch.m_turnSpeed + " | " + (ai ? ai.GetType().Name : "—")
                    + " | " + string.Join(", ", kv.Value.GetComponents<Component>().Select(x => x.GetType().Name)) + " |");
            }

            md.Add(""); md.Add("## Status Frost nativo");
            // A status effect is listed when it is an SE_Frost or when its asset name mentions
            // frost, freez or cold. The SE_Frost-only fields print only when the cast succeeds,
            // and a missing start-effect list prints as empty.
            foreach (var se in ObjectDB.instance.m_StatusEffects.Where(s => s && (s is SE_Frost || s.name.ToLowerInvariant().Contains("frost")
                || s.name.ToLowerInvariant().Contains("freez") || s.name.ToLowerInvariant().Contains("cold"))))
            {
                var f = se as SE_Frost;
                md.Add("- " + se.name + " (" + se.GetType().Name + ") nome=" + se.m_name + " ttl=" + se.m_ttl
                    + (f ? " freezeTimeEnemy=" + f.m_freezeTimeEnemy + " freezeTimePlayer=" + f.m_freezeTimePlayer
                        + " minSpeedFactor=" + f.m_minSpeedFactor
                        + " multiplicadores=" + string.Join("/", f.m_frostSlowMultipliers.Select(m => m.m_modifier + "×" + m.m_multiplier)) : "")
                    + " startEffects=" + string.Join("/", (se.m_startEffects?.m_effectPrefabs ?? new EffectList.EffectData[0])
                        .Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name))
                    + " icon=" + (se.m_icon ? se.m_icon.name : "—"));
            }

            // Written to the evidence folder next to the Combustion preset's lab override.
            string reportPath = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "..", "evidence", "crystal-pillar-native-inspection.md");
            // WriteAllLines replaces any earlier report of the same name, and the evidence folder
            // must already exist because the call does not create directories.
            File.WriteAllLines(reportPath, md);
            // The logged full path resolves the ".." step, so the report can be found directly.
            Plugin.instance.InfoLog("CRYSTAL_PILLAR_INSPECTION " + Path.GetFullPath(reportPath));
        }

        /// <summary>
        /// Resumes every frame until done() is true or the given number of seconds has passed. It
        /// does not say which of the two happened, so each caller re-checks the condition in a
        /// Check afterwards.
        /// </summary>
        static IEnumerator WaitFor(Func<bool> done, float seconds)
        {
            float end = Time.time + seconds;
            while (!done() && Time.time < end) yield return null;
        }

        static void KillPillars()
        {
            // Loops over a copy of CrystalPillarCore.All so that destroying pillars cannot disturb
            // the loop. Ownership of each ZNetView is claimed before ZNetScene.Destroy so that
            // this peer may remove the object.
            foreach (var c in CrystalPillarCore.All.ToArray())
                if (c && c.Valid && ZNetScene.instance)
                { c.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
        }

        /// <summary>
        /// True only for a live character carrying the pillar's own Frost, looked up by
        /// CrystalPillar.FrostHash and not by the native Frost.
        /// </summary>
        static bool Frosted(Character c) { return c && c.GetSEMan().HaveStatusEffect(CrystalPillar.FrostHash); }

        /// <summary>
        /// Returns 10 unchanged when the character lacks the pillar Frost, so a missing effect
        /// fails the slow checks in Run. Those checks expect 4.9–5.5 at SlowStrength 0.5 and
        /// 1.9–2.6 at 0.8.
        /// </summary>
        static float SlowedSpeed(Character c)
        {
            // The speed a base of 10 is left with after the pillar's own Frost effect alone.
            var frost = c.GetSEMan().GetStatusEffect(CrystalPillar.FrostHash);
            float reference = 10f;
            if (frost) frost.ModifySpeed(10f, ref reference, c, Vector3.forward);
            return reference;
        }

        /// <summary>
        /// A ground point under a position: a ray straight down that ignores triggers and rejects steep slopes.
        /// </summary>
        static bool Ground(Vector3 around, out Vector3 point)
        {
            point = around;
            // The ray starts 30 m above the point and runs 80 m, so it finds ground anywhere from
            // 30 m above to 50 m below. A normal with y under 0.7 means a slope steeper than about
            // 45 degrees and is rejected. On failure, point keeps the input position.
            if (!Physics.Raycast(around + Vector3.up * 30f, Vector3.down, out var rh, 80f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)
                || rh.normal.y < 0.7f) return false;
            point = rh.point; return true;
        }

        static void Place(Player p, Vector3 at)
        {
            // Both the transform and the rigidbody are moved and velocity is cleared, so the next
            // physics step neither pulls the player back nor carries old momentum.
            p.transform.position = at;
            var body = p.GetComponent<Rigidbody>();
            if (body) { body.position = at; body.linearVelocity = Vector3.zero; }
        }

        internal static IEnumerator Run(Player p)
        {
            // Waits at most 10 seconds; after that the test runs even if the player is still busy.
            float deadline = Time.time + 10f; // let the player finish any attack, attachment, cutscene or teleport first
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline) yield return null;
            Inspect();
            Check(true, "native inspection written");
            Check(CrystalPillar.Ready, "registered");
            var runeItem = PrefabManager.Instance.GetPrefab("RenteNix_CrystalPillarRune");
            // If the rune prefab is missing, the && stops at its first operand and Check fails
            // with "hotbar support" before its ItemDrop is read.
            Check(runeItem && RuneHotbar.Supported(runeItem.GetComponent<ItemDrop>().m_itemData), "hotbar support");
            Check(RuneBag.Accepts(runeItem.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");

            // The pillar is a networked prefab registered through ZNetScene.
            var prefab = ZNetScene.instance.GetPrefab("RenteNix_CrystalPillar");
            // Everything below reads components from this prefab, so a missing prefab fails here
            // first.
            Check(prefab && prefab.GetComponent<ZNetView>() && prefab.GetComponent<CrystalPillarCore>(), "networked pillar prefab registered");
            var humanoid = prefab.GetComponent<Humanoid>();
            var pillarAI = prefab.GetComponent<MonsterAI>();
            // Requires the Players faction and no CharacterDrop or CharacterTimedDestruction
            // anywhere under the prefab, inactive children included.
            Check(humanoid.m_faction == Character.Faction.Players && !prefab.GetComponentInChildren<CharacterDrop>(true)
                && !prefab.GetComponentInChildren<CharacterTimedDestruction>(true), "pillar is a player-faction Character without loot or native timer");
            // Requires view and hear ranges of zero and an empty m_defaultItems array, which is
            // read through reflection with AccessTools.
            Check(pillarAI && pillarAI.m_viewRange == 0f && pillarAI.m_hearRange == 0f
                && ((GameObject[])AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(humanoid)).Length == 0, "pillar AI is blind and unarmed");
            // aiSkipTarget must stay off, or monsters could never target the pillar.
            Check(!humanoid.m_aiSkipTarget, "monsters are allowed to target the pillar (native staff root skips AI targeting)");
            // Every collider, inactive ones included, must sit on the character layer.
            Check(prefab.GetComponentsInChildren<Collider>(true).All(c => c.gameObject.layer == LayerMask.NameToLayer("character")), "pillar collider on the character layer (hittable by melee)");
            // At least one mesh renderer must use a material whose name starts with
            // crystal_exterior, and no skinned renderer may remain.
            Check(prefab.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.sharedMaterials.Any(m => m && m.name.StartsWith("crystal_exterior")))
                && !prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(), "visual uses native Mountain crystal meshes, root mesh removed");

            var pillarFrost = ObjectDB.instance.GetStatusEffect(CrystalPillar.FrostHash);
            var nativeFrost = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode("Frost")) as SE_Frost;
            // The effect stored under the pillar's own hash must be a CrystalPillarFrost that
            // shows the same name and icon as the native Frost. nativeFrost is null if Frost is
            // not an SE_Frost, which fails the check.
            Check(pillarFrost is CrystalPillarFrost && nativeFrost && pillarFrost.m_icon == nativeFrost.m_icon
                && pillarFrost.m_name == nativeFrost.m_name, "Frost status registered with native name and icon");

            // Every optional effect stage accepts a preset name without failing when absent — that is
            // the contract that lets any of them be added later with no code change here.
            foreach (string stage in new[] { "CrystalPillarSummon", "CrystalPillarAura", "CrystalPillarFrost", "CrystalPillarBreak" })
            {
                // With NetworkMagic.Graphics on, the check needs Play to return false for the
                // stage; with graphics off it passes whatever Play returns.
                bool played = CombustionPreset.Play(p.transform.position, stage);
                Check(!NetworkMagic.Graphics || !played, "effect stage accepted with default " + stage);
                Check(!CombustionPreset.HasCustom(stage), "default selection " + stage);
            }

            // ---- Live cast, Duration, cap, damage, break and Frost -----------------------------
            Vector3 start = p.transform.position;
            // The same area reset is repeated in the finally block and at the end of Run.
            TestArea.Reset(start, 150f);
            KillPillars();
            // Uses the horizontal part of the look direction. Looking almost straight up or down
            // leaves a vector too short to use, so world forward is taken instead.
            Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.1f) forward = Vector3.forward;
            // In Unity's left-handed space, Cross(up, forward) gives the horizontal direction to
            // the player's right.
            Vector3 right = Vector3.Cross(Vector3.up, forward);

            // A private platform on the terrain layer, 80 m above the starting point, so the pillar
            // tests run on a clean deck away from the surrounding world.
            var platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.name = "CrystalPillar_TestPlatform";
            platform.layer = LayerMask.NameToLayer("terrain");
            Vector3 deck = start + Vector3.up * 80f;
            // The 60 × 1 × 60 cube is centred half a metre below deck, so its top face lies
            // exactly at deck height.
            platform.transform.position = deck - Vector3.up * 0.5f;
            platform.transform.localScale = new Vector3(60f, 1f, 60f);
            // The finally block runs when this block completes or when a Check throws out of it.
            // It removes the pillars and the platform and puts the player back above start.
            try
            {
                yield return null;
                var pillar = CrystalPillar.Summon(p, deck);
                // Both current and maximum health must equal CrystalPillar.Health within 0.01.
                Check(Mathf.Abs(pillar.GetMaxHealth() - CrystalPillar.Health.Value) < 0.01f
                    && Mathf.Abs(pillar.GetHealth() - CrystalPillar.Health.Value) < 0.01f, "pillar health from F1");
                // Until and Born are in .NET ticks, ten million per second, and the tolerance of
                // one million ticks is a tenth of a second. For example, a Duration of 30 must
                // give Until − Born within 0.1 s of 300,000,000 ticks.
                var core = pillar.GetComponent<CrystalPillarCore>();
                // Measured against the spawn time the pillar stored itself, not the clock right here.
                Check(Math.Abs(core.Until - core.Born - (long)(CrystalPillar.Duration.Value * TimeSpan.TicksPerSecond)) < 1000000L,
                    "duration from F1 stored in the ZDO");
                // The pillar records the caster's player ID and must be the only active pillar for
                // that ID.
                Check(core.Caster == p.GetPlayerID() && CrystalPillar.Active(p.GetPlayerID()).Count == 1, "pillar belongs to the caster");

                // inside stands 3 m ahead of the pillar and the ally 3 m behind it; outside stands
                // 4 m beyond the aura radius to the right.
                var inside = TestArea.Spawn(deck + forward * 3f + Vector3.up * 0.2f, false, true);
                var ally = TestArea.Spawn(deck - forward * 3f + Vector3.up * 0.2f, true, true);
                var outside = TestArea.Spawn(deck + right * (CrystalPillar.Radius.Value + 4f) + Vector3.up * 0.2f, false, true);
                // The caster, 2 m to the right, is also inside the aura.
                Place(p, deck + right * 2f + Vector3.up * 0.3f); // the caster is inside the aura too

                // Snapshot of the global Frost counter, so the later check needs at least one new
                // application during the 1.3 s wait.
                int applications = CrystalPillar.FrostApplications;
                yield return new WaitForSeconds(1.3f);

                Check(Frosted(inside), "enemy inside the aura gets Frost");
                Check(!Frosted(ally) && !Frosted(p) && !p.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Frost")), "allies and players never get Frost");
                Check(!Frosted(outside), "enemy outside the radius is not affected");
                Check(!Frosted(pillar), "pillar never frosts itself");
                // After the 1.3 s wait, at least two pulses must have run.
                Check(CrystalPillar.FrostApplications > applications && core.Pulses >= 2, "aura reapplies continuously (" + core.Pulses + " pulses)");

                float slowed = SlowedSpeed(inside);
                Check(slowed <= 5.5f && slowed >= 4.9f, "SlowStrength 0.5 halves speed (" + slowed.ToString("0.00") + ")");
                // Raised to 0.8 and given 0.6 s for a pulse to reapply Frost at the new strength.
                // It is set back to 0.5 afterwards for the remaining steps.
                CrystalPillar.SlowStrength.Value = 0.8f;
                yield return new WaitForSeconds(0.6f);
                float slowed2 = SlowedSpeed(inside);
                Check(slowed2 <= 2.6f && slowed2 >= 1.9f, "SlowStrength 0.8 leaves ~20% speed (" + slowed2.ToString("0.00") + ")");
                CrystalPillar.SlowStrength.Value = 0.5f;

                // A larger radius reaches the outside enemy.
                CrystalPillar.Radius.Value += 6f;
                // outside stood at Radius + 4 m, so raising Radius by 6 puts it 2 m inside. For
                // example, with a 5 m radius the enemy at 9 m falls within 11 m.
                yield return WaitFor(() => Frosted(outside), 1.5f);
                Check(Frosted(outside), "Radius change reaches the farther enemy");
                // Restored so later steps use the original radius.
                CrystalPillar.Radius.Value -= 6f;

                // Size changes scale the live visual and its body.
                var col = pillar.GetComponent<CapsuleCollider>();
                var vis = pillar.transform.Find("CrystalPillarVisual");
                // vy, vx and hp0 record scale and health before the change, so the resize is
                // measured relative to them.
                float vy = vis.localScale.y, vx = vis.localScale.x;
                float hp0 = pillar.GetHealth();
                // Going from height 3.2 to 6.4 doubles the visual's y scale and sets the capsule
                // height to 6.4, and going from width 1 to 0.5 halves its x scale. The restore
                // values below are the ones these ratios assume at the start.
                CrystalPillar.VisualHeight.Value = 6.4f; CrystalPillar.VisualWidth.Value = 0.5f;
                yield return new WaitForSeconds(0.7f);
                Check(Mathf.Abs(vis.localScale.y - vy * 2f) < 0.01f && Mathf.Abs(vis.localScale.x - vx * 0.5f) < 0.01f
                    && Mathf.Abs(col.height - 6.4f) < 0.01f, "VisualHeight/VisualWidth resize the live pillar and its body");
                // Health must be unchanged and the inside enemy still frosted after the resize.
                Check(Mathf.Approximately(pillar.GetHealth(), hp0) && Frosted(inside), "resizing keeps health and aura");
                CrystalPillar.VisualHeight.Value = CrystalPillar.PillarHeight; CrystalPillar.VisualWidth.Value = 1f;
                yield return new WaitForSeconds(0.7f);
                Check(Mathf.Abs(vis.localScale.y - vy) < 0.01f, "size restored");

                // Damage: partial, then the break, all through the real Damage path.
                int breaks = CrystalPillar.BreakVisuals;
                var partial = new HitData { m_point = pillar.GetCenterPoint() };
                // Blunt damage of 40% of the configured health, credited to the inside enemy, goes
                // through Character.Damage like any hit. The check asks only for lower health and
                // a pillar that is still alive.
                partial.m_damage.m_blunt = CrystalPillar.Health.Value * 0.4f;
                partial.SetAttacker(inside);
                pillar.Damage(partial);
                yield return new WaitForSeconds(0.2f);
                Check(pillar.GetHealth() < CrystalPillar.Health.Value && !pillar.IsDead(), "pillar takes damage and survives partial hits (" + pillar.GetHealth() + ")");

                var lethal = new HitData { m_point = pillar.GetCenterPoint() };
                // Twice the configured health as blunt damage.
                lethal.m_damage.m_blunt = CrystalPillar.Health.Value * 2f;
                lethal.SetAttacker(inside);
                pillar.Damage(lethal);
                // A destroyed Unity object compares as false, so !core turns true once the
                // pillar's GameObject is gone; up to 3 s are allowed.
                yield return WaitFor(() => !core, 3f);
                Check(!core && CrystalPillar.Active(p.GetPlayerID()).Count == 0, "pillar destroyed when health reaches zero");
                // With graphics on, exactly one break visual must have been counted since the
                // snapshot; with graphics off the check passes.
                Check(!NetworkMagic.Graphics || CrystalPillar.BreakVisuals == breaks + 1, "break visual played once");
                // The inside enemy must lose Frost within 3.5 s once the pulses stop.
                yield return WaitFor(() => !Frosted(inside), 3.5f);
                Check(!Frosted(inside), "Frost fades after the pillar is gone");

                // Duration: the lifetime is turned into an elapsed one and must expire on its own.
                pillar = CrystalPillar.Summon(p, deck + forward * 6f);
                core = pillar.GetComponent<CrystalPillarCore>();
                yield return new WaitForSeconds(0.2f);
                // Writing the network time minus one tick into the until key puts the end of the
                // lifetime in the past, so the pillar must break by itself within 3 s instead of
                // after the full Duration.
                core.GetComponent<ZNetView>().GetZDO().Set("AncientRunes.pillar.until", ZNet.instance.GetTime().Ticks - 1L);
                yield return WaitFor(() => !core, 3f);
                Check(!core, "pillar breaks when Duration ends");

                // Cap: MaxPillars 1 breaks the oldest of the same player.
                var first = CrystalPillar.Summon(p, deck + forward * 6f).GetComponent<CrystalPillarCore>();
                // The 0.2 s gap makes first the older of the two pillars.
                yield return new WaitForSeconds(0.2f);
                var second = CrystalPillar.Summon(p, deck - forward * 8f).GetComponent<CrystalPillarCore>();
                // Relies on MaxPillars being 1: summoning second must remove first within 3 s and
                // leave exactly one active pillar.
                yield return WaitFor(() => !first, 3f);
                Check(!first && second && CrystalPillar.Active(p.GetPlayerID()).Count == 1, "MaxPillars 1 breaks the oldest");
                KillPillars();

                // ---- The hotbar rune itself ---------------------------------------------------
                TestArea.Reset(deck, 60f);
                yield return new WaitForSeconds(0.3f);
                // The player is moved onto the deck, with 0.3 s waits before and after the move.
                Place(p, deck + Vector3.up * 0.3f);
                yield return new WaitForSeconds(0.3f);
                // Clears the cooldown and tops up stamina so the first TryCast is not refused.
                // staminaBefore and castsBefore are the baselines for cost and count.
                CrystalPillar.NextCast = 0f;
                p.AddStamina(500);
                float staminaBefore = p.GetStamina();
                int castsBefore = CrystalPillar.CastCount;

                // The rune casts in two steps: TryCast opens area selection, a second TryCast
                // while selecting closes it without spending stamina, and Confirm raises the
                // pillar.
                Check(CrystalPillar.TryCast(p) && CrystalPillar.Selecting, "cast opens the area selection");
                Check(CrystalPillar.TryCast(p) && !CrystalPillar.Selecting && Mathf.Approximately(p.GetStamina(), staminaBefore), "reusing the rune cancels without cost");
                Check(CrystalPillar.TryCast(p), "selection reopened");
                // A point Range + 10 m ahead must be refused, and the 8 m point after it accepted.
                Check(!CrystalPillar.Confirm(deck + forward * (CrystalPillar.Range.Value + 10f)), "out of range rejected");
                Check(CrystalPillar.Confirm(deck + forward * 8f), "valid area confirmed");
                // Stamina is compared with staminaBefore after the cancel and the confirm, so the
                // cost shows up only once a pillar is raised. Exactly one cast is counted and one
                // pillar stands.
                Check(!CrystalPillar.Selecting && CrystalPillar.CastCount == castsBefore + 1 && p.GetStamina() < staminaBefore
                    && CrystalPillar.Active(p.GetPlayerID()).Count == 1, "stamina spent once and pillar raised");
                // Right after a confirmed cast, TryCast must return false.
                Check(!CrystalPillar.TryCast(p), "cooldown blocks immediate recast");

                // Screenshots of the raised pillar, on request.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-crystal-capture") >= 0)
                {
                    // Capture is stepped by hand and each of its yields is passed on, so its waits
                    // run inside this coroutine and inside the try, where the finally still cleans
                    // up.
                    var capture = Capture(p, CrystalPillar.Active(p.GetPlayerID())[0].transform.position);
                    while (capture.MoveNext()) yield return capture.Current;
                }
                KillPillars();
            }
            finally
            {
                KillPillars();
                UnityEngine.Object.Destroy(platform);
                TestArea.Reset(start, 150f);
                // Returns the player to half a metre above start, whether the block completed or
                // threw.
                Place(p, start + Vector3.up * 0.5f);
            }

            // ---- Monster targeting and hit registration through a real native AI ----------
            yield return new WaitForSeconds(1f);
            Vector3 lookPath = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            if (lookPath.sqrMagnitude < 0.1f) lookPath = Vector3.forward;
            Vector3 aiSpot = Vector3.zero; bool aiGroundFound = false;
            // Searches 22, 26, 30 and then 18 m out, each in eight headings around the look
            // direction starting straight ahead; the first spot that passes wins.
            foreach (float dist in new[] { 22f, 26f, 30f, 18f })
            {
                foreach (int off in new[] { 0, 45, -45, 90, -90, 135, -135, 180 })
                {
                    Vector3 d = Quaternion.Euler(0f, off, 0f) * lookPath;
                    // A spot needs ground there and 4 m further on, within 8 m of start's height
                    // and within 2 m of each other. lookPath is turned to the chosen heading.
                    if (Ground(start + d * dist, out var a) && Ground(a + d * 4f, out var b)
                        && Mathf.Abs(a.y - start.y) < 8f && Mathf.Abs(b.y - a.y) < 2f)
                    { aiSpot = a; lookPath = d; aiGroundFound = true; break; }
                }
                // The inner break leaves only the heading loop, so the distance loop must stop
                // here too.
                if (aiGroundFound) break;
            }
            Check(aiGroundFound, "open ground for the AI test");
            var aiPillar = CrystalPillar.Summon(p, aiSpot);
            // full is the pillar's health before any attack and is the baseline for the hit check.
            float full = aiPillar.GetHealth();
            Ground(aiSpot + lookPath * 4f, out var far);
            // The monster spawns 4 m beyond the pillar on the same heading, so the pillar stands
            // between it and the player at start.
            var monster = TestArea.Spawn(far + Vector3.up * 0.3f, false, false);
            var monsterAI = monster.GetComponent<MonsterAI>();
            // The prefixes on Character.Damage and RPC_Damage only count and describe hits on
            // pillars. They return void, so the original methods always run.
            var diag = new Harmony("crystal.pillar.test.diag");
            diag.Patch(AccessTools.Method(typeof(Character), "Damage"),
                prefix: new HarmonyMethod(typeof(CrystalPillarTest), nameof(DiagDamage)));
            diag.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(CrystalPillarTest), nameof(DiagRpc)));
            // The watch lasts at most 25 s and ends early once the pillar is gone or has lost any
            // health.
            float until = Time.time + 25f;
            float nextLog = 0f;
            int attackFrames = 0;
            var mods = aiPillar.GetDamageModifiers(null);
            // A one-off log of the pillar's damage modifiers, layers, scale, collider size and
            // rigidbody settings, to read when the hit check fails.
            Plugin.instance.InfoLog("CRYSTAL_PILLAR_AI_MODS blunt=" + mods.m_blunt + " slash=" + mods.m_slash
                + " pierce=" + mods.m_pierce + " chop=" + mods.m_chop + " pickaxe=" + mods.m_pickaxe + " fire=" + mods.m_fire
                + " layer=" + LayerMask.LayerToName(aiPillar.gameObject.layer) + " colliderLayer=" + LayerMask.LayerToName(aiPillar.GetComponent<Collider>().gameObject.layer)
                + " scale=" + aiPillar.transform.lossyScale + " colliderBounds=" + aiPillar.GetComponent<Collider>().bounds.size + " getRadius=" + aiPillar.GetRadius()
                + " visualBounds=" + string.Join(";", aiPillar.GetComponentsInChildren<Renderer>().Select(r => r.bounds.size.ToString()).Take(3))
                + " kinematic=" + aiPillar.GetComponent<Rigidbody>().isKinematic + " mass=" + aiPillar.GetComponent<Rigidbody>().mass);
            while (Time.time < until && aiPillar && aiPillar.GetHealth() >= full)
            {
                // Counts the frames the monster spends attacking; the count is logged with the
                // damage counters every 3 s.
                if (monster.InAttack()) attackFrames++;
                if (Time.time >= nextLog)
                {
                    nextLog = Time.time + 3f;
                    Plugin.instance.InfoLog("CRYSTAL_PILLAR_AI_ATTACKFRAMES " + attackFrames + " damageCalls=" + damageCalls + " rpc=" + rpcCalls + " lastHit=" + lastHit + " weapon=" + ((monster is Humanoid humanoidMonster) && humanoidMonster.GetCurrentWeapon() != null ? humanoidMonster.GetCurrentWeapon().m_shared.m_name + " range=" + humanoidMonster.GetCurrentWeapon().m_shared.m_aiAttackRange : "none"));
                    var pillarMonsterAI = aiPillar.GetComponent<MonsterAI>();
                    // CanSenseTarget is called through reflection for both the pillar and the
                    // player, logging whether the monster's AI could perceive each one.
                    Plugin.instance.InfoLog("CRYSTAL_PILLAR_AI_DIAG pillarSleeping=" + (pillarMonsterAI && pillarMonsterAI.IsSleeping()) + " enemy=" + BaseAI.IsEnemy(monster, aiPillar)
                        + " skip=" + aiPillar.m_aiSkipTarget + " sense=" + (monsterAI && (bool)AccessTools.Method(typeof(BaseAI), "CanSenseTarget", new[] { typeof(Character) }).Invoke(monsterAI, new object[] { aiPillar }))
                        + " senseLocal=" + (monsterAI && (bool)AccessTools.Method(typeof(BaseAI), "CanSenseTarget", new[] { typeof(Character) }).Invoke(monsterAI, new object[] { p }))
                        + " aiEnabled=" + (monsterAI && monsterAI.enabled) + " alerted=" + (monsterAI && monsterAI.IsAlerted())
                        + " target=" + (monsterAI && monsterAI.GetTargetCreature() ? monsterAI.GetTargetCreature().name : "none") + " dist=" + Vector3.Distance(monster.transform.position, aiPillar.transform.position).ToString("0.0")
                        + " eye=" + (aiPillar.m_eye ? aiPillar.m_eye.position.ToString() : "null"));
                }
                yield return null;
            }
            // Read after the loop; a null monsterAI gives no target, and the next check then
            // fails.
            Character target = monsterAI ? monsterAI.GetTargetCreature() : null;
            Plugin.instance.InfoLog("CRYSTAL_PILLAR_AI target=" + (target ? target.name : "none") + " health=" + (aiPillar ? aiPillar.GetHealth() : 0).ToString() + "/" + full
                + " monster=" + monster.transform.position + " pillar=" + aiSpot);
            // The patches come off before any Check, so a failing check does not leave them
            // installed.
            diag.UnpatchSelf();
            Check(target == aiPillar, "monster AI chose the pillar as its target");
            Check(aiPillar && aiPillar.GetHealth() < full, "monster attacks hit the pillar (" + (aiPillar ? aiPillar.GetHealth() : 0) + "/" + full + ")");
            // The pillar root must be unscaled on y, with a capsule radius of 0.75 m.
            Check(Mathf.Abs(aiPillar.transform.lossyScale.y - 1f) < 0.01f && Mathf.Abs(aiPillar.GetComponent<CapsuleCollider>().radius - CrystalPillar.PillarRadius) < 0.01f, "pillar size in metres (unscaled, capsule radius " + CrystalPillar.PillarRadius + ")");
            // The monster that attacked must carry the pillar's Frost.
            Check(Frosted(monster), "attacking monster is slowed by the aura");

            KillPillars();
            // Resets the area around start again after the AI phase.
            TestArea.Reset(start, 150f);
        }

        /// <summary>
        /// Local diagnostics for the AI hit test: count/log any damage addressed to a pillar, from either
        /// the local path or the RPC receiver. No behaviour change. Unpatched again when the test loop ends.
        /// </summary>
        static void DiagDamage(Character __instance, HitData hit)
        {
            // Harmony fills __instance and hit from the patched method's instance and its
            // parameter of the same name. Only characters with a CrystalPillarCore are counted,
            // and lastHit is replaced with the total damage and the attacker's name.
            if (__instance && __instance.GetComponent<CrystalPillarCore>()) { damageCalls++; lastHit = hit.GetTotalDamage() + " " + (hit.GetAttacker() ? hit.GetAttacker().name : "none"); }
        }

        static void DiagRpc(Character __instance, HitData hit)
        {
            // Appends to lastHit instead of replacing it, so one log line shows the local hit and
            // its RPC delivery together.
            if (__instance && __instance.GetComponent<CrystalPillarCore>()) { rpcCalls++; lastHit += " rpcDmg=" + hit.GetTotalDamage() + " dodge=" + hit.m_dodgeable; }
        }

        static IEnumerator Capture(Player p, Vector3 at)
        {
            // Screenshots go to the same evidence folder as the inspection report.
            string folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(CombustionPreset.LabOverride), "..", "evidence");
            // An enemy spawned 3 m in front of the pillar appears in the frames next to it.
            TestArea.Spawn(at + Vector3.forward * 3f + Vector3.up * 0.2f, false, true);
            Camera cam = Camera.main;
            var gc = GameCamera.instance;
            // GameCamera is disabled so it stops positioning the main camera while the shots are
            // taken, and it is enabled again after the last one.
            if (gc) gc.enabled = false;
            int shot = 0;
            // Three views, low from behind, diagonal from the side and high above, each aimed 1.4
            // m above the pillar's base.
            foreach (Vector3 off in new[] { new Vector3(0f, 3f, -11f), new Vector3(7f, 6f, -9f), new Vector3(0f, 14f, -10f) })
            {
                cam.transform.position = at + off;
                cam.transform.LookAt(at + Vector3.up * 1.4f);
                // Waits 1.2 s at each new camera pose. CaptureScreenshot writes the file at the
                // end of a frame, so another half second passes before the path is logged.
                yield return new WaitForSeconds(1.2f);
                // Files are numbered 1 to 3 in view order, and each run overwrites the previous
                // set.
                string path = Path.GetFullPath(System.IO.Path.Combine(folder, "crystal-pillar-" + (++shot) + ".png"));
                ScreenCapture.CaptureScreenshot(path);
                yield return new WaitForSeconds(0.5f);
                Plugin.instance.InfoLog("CRYSTAL_PILLAR_CAPTURE " + path);
            }
            if (gc) gc.enabled = true;
        }
    }
}
