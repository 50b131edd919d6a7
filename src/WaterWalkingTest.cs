/*
 * Runs an end-to-end check of the water walking rune inside the live game, as one coroutine (Run)
 * that advances over frames and seconds. Run first writes a read-only report of the native water
 * setup and checks registration, effect stages and config defaults. It then resets a test area,
 * searches terrain heights for deep sea and steps through cast, rise, standing, walking,
 * footsteps, jumping, running out of stamina, recasting, cooldown and a cast on land. Each step
 * reads the static WaterWalking flags and counters before and after an action, and Check either
 * logs a pass or throws. A throw ends Run, whose finally block stops the effect, releases the test
 * movement overrides and resets the area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    // Runtime checks for the Water Walking rune. A test area is reset around the
    // start, deep water is searched for and the rune is then exercised natively:
    //  * registration, hotbar and rune bag support, HUD status, native water
    //    effects and the configured defaults
    //  * the cast spends stamina, starts the cooldown and publishes the state
    //  * an invisible ground collider rises to the surface; the player stands,
    //    walks and jumps on it without swimming, with water footsteps
    //  * stamina drains over water, the effect ends when stamina runs out or the
    //    rune is reused, a cooldown blocks recasting and the player sinks back
    // -rentenix-waterwalk-capture additionally writes 4 screenshots to evidence/.
    internal static class WaterWalkingTest
    {
        /// <summary>
        /// A failure throws instead of returning, so the first failing step ends the Run coroutine
        /// there and skips every later step; only Run's finally block still executes. Passing steps
        /// leave one log line each, tagged with the step description.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (!ok) throw new Exception("WATER_WALKING_FAIL " + what);
            Plugin.instance.InfoLog("WATER_WALKING_PASS " + what);
        }

        private static void Place(Player p, Vector3 at)
        {
            // Both the transform and the rigidbody are moved so the physics step does not pull the
            // player back to the old spot. If the player has no Rigidbody, only the transform
            // moves.
            p.transform.position = at;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = at;
                // Zeroing the velocity keeps a teleport from carrying falling or swimming momentum
                // into the next step.
                body.linearVelocity = Vector3.zero;
            }
        }

        private static IEnumerator Frames(int n)
        {
            // A count of zero or less yields nothing and finishes at once.
            for (int i = 0; i < n; i++) yield return null;
        }

        private static IEnumerator WaitFor(Func<bool> done, float seconds)
        {
            // Uses game time, so pauses and time scale stretch the wait. The condition is checked
            // before the first yield, so an already true condition costs no frame.
            float end = Time.time + seconds;
            while (!done() && Time.time < end) yield return null;
        }

        // A fresh item given to the caster.
        private static ItemDrop.ItemData Item(Player p, string prefab)
        {
            // Last picks the final matching entry in inventory order, which is taken to be the
            // item just given. It throws if no item of that prefab is found.
            LabBench.Give(p, prefab);
            return p.GetInventory().GetAllItems()
                .Last(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
        }

        private static bool OnSurface(Player p)
        {
            // The trailing check on PlatformCollider rejects the case where both colliders are
            // null or destroyed, because Unity's equality would then report them as equal.
            return p.IsOnGround() && WaterWalking.lastGroundCollider(p) == WaterWalking.PlatformCollider
                && WaterWalking.PlatformCollider;
        }

        private static string Folder
        {
            // Resolves to an evidence folder beside the parent of the directory that holds the
            // combustion preset's lab override file. The ".." is left in the path until a later
            // Path.GetFullPath call resolves it.
            get { return Path.Combine(Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "..", "evidence"); }
        }

        // The native sounds of an object as they would be heard (so the evidence names the real sound).
        private static string Sfx(GameObject go)
        {
            // Looks only at the first ZSFX among the children, including inactive ones, and skips
            // null clips. It returns an empty string when the object is missing or has no ZSFX.
            return go && go.GetComponentInChildren<ZSFX>(true) is ZSFX s ? string.Join(", ", s.m_audioClips.Where(c => c).Select(c => c.name)) : "";
        }

        private static string Describe(GameObject g)
        {
            // Particle systems are counted including inactive children, so effects that are
            // disabled in the prefab still show up.
            int fx = g.GetComponentsInChildren<ParticleSystem>(true).Length;
            string sfx = Sfx(g);
            // The result is the backticked name, then the particle count if above zero, then the
            // sound names if any. For example, an object with 3 particle systems and no sound
            // gives its name followed by the count 3.
            return "`" + g.name + "`" + (fx > 0 ? " partículas=" + fx : "") + (sfx != "" ? " som: " + sfx : "");
        }

        // Writes a read-only inspection of the native water setup to the evidence folder.
        private static void Inspect(Player p)
        {
            // Markdown lines with a heading and a note carrying the game version string. Sections
            // are appended in order and written out in one go at the end.
            List<string> lines = new List<string>
            {
                "# Water Walking — inspeção nativa", "",
                "Gerado por `Start-Lab.ps1 -WaterWalkingTest` na cópia do lab "
                + "(Valheim " + Version.GetVersionString(false) + "). Somente leitura.", "",
            };

            // The numbers are taken from the Player prefab, not the live player, so the report
            // shows the prefab's values.
            GameObject prefab = PrefabManager.Instance.GetPrefab("Player");
            Player source = prefab ? prefab.GetComponent<Player>() : null;
            lines.Add("## Jogador");
            lines.Add("");
            if (source)
            {
                // The reported swim line is max(0, m_swimDepth − 0.4). For example, an m_swimDepth
                // of 2 reports 1.6 m.
                lines.Add("- m_swimDepth=" + source.m_swimDepth + " (nada quando a profundidade passa de "
                    + Mathf.Max(0.0f, source.m_swimDepth - 0.4f) + " m); m_canSwim=" + source.m_canSwim
                    + "; swimSpeed=" + source.m_swimSpeed);
                // A null effect list is treated as empty. Entries that are null or have no prefab
                // are skipped.
                lines.Add("- m_waterEffects (efeito contínuo de quem está na água): "
                    + string.Join(", ", (source.m_waterEffects?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
                        .Where(e => e != null && e.m_prefab).Select(e => Describe(e.m_prefab))));
                if (prefab.GetComponent<FootStep>() is FootStep fs)
                {
                    // GroundMaterial is tested with a bitwise AND, so effects registered for
                    // several materials are kept as long as Water is one of them.
                    foreach (FootStep.StepEffect st in fs.m_effects.Where(e => e != null && (e.m_material & FootStep.GroundMaterial.Water) != 0))
                        lines.Add("- passo na água (" + st.m_name + ", " + st.m_motionType + "): " + string.Join(", ",
                            st.m_effectPrefabs.Where(g => g).Select(Describe)));
                }
            }

            // The player's layer and the layers it collides with.
            lines.Add("- Camada do jogador: " + LayerMask.LayerToName(p.gameObject.layer)
                + ". Colide com: " + string.Join(", ",
                    Enumerable.Range(0, 32).Where(l => LayerMask.LayerToName(l) != "" && !Physics.GetIgnoreLayerCollision(p.gameObject.layer, l))
                        .Select(LayerMask.LayerToName)));

            // Native ray masks and the candidate layers for the invisible ground:
            // which of the native masks contain each candidate layer.
            int[] masks = WaterWalking.RayMasks(p).ToArray();
            // Candidate names that do not exist in the project (NameToLayer returns −1) are
            // skipped. Each remaining layer is reported with whether it collides with the player
            // and how many native ray masks include its bit.
            foreach (string name in WaterWalking.PlatformLayers)
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0)
                    lines.Add("- Candidata `" + name + "`: colide com o jogador="
                        + !Physics.GetIgnoreLayerCollision(p.gameObject.layer, layer)
                        + "; aparece em " + masks.Count(m => (m & (1 << layer)) != 0)
                        + " de " + masks.Length + " máscaras de raio nativas (construção, remoção, interação, ataque, projétil, câmera)");
            }
            // The layer that WaterWalking actually picks for this player, shown next to the
            // candidate list above.
            lines.Add("- Camada escolhida para o chão invisível: " + LayerMask.LayerToName(WaterWalking.PlatformLayer(p)));

            // Native swim check and footstep material notes.
            lines.Add("- Natação nativa (assembly): `Character.UpdateWater` roda em todos os clientes "
                + "e zera `m_swimTimer` quando a profundidade passa da linha de nado; `IsSwimming()` = "
                + "`m_swimTimer < 0.5`. A profundidade é `max(0, nível do líquido - pés)`. `inWater` do "
                + "animator é escrito pelo dono em `UpdateWalking`/`UpdateSwimming` e replicado pelo "
                + "`ZSyncAnimation`.");
            // This note and the one before it are fixed text written into the report, not values
            // measured at runtime.
            lines.Add("- `FootStep.GetGroundMaterial` usa `FootStepCollider.m_material` do chão tocado: o "
                + "chão invisível declara `Water`, então os passos nativos são os de água (e vão aos outros "
                + "pelo RPC nativo de passo).");

            // Every loaded prefab with particles/sound and water/splash in the name:
            // the native candidates among the game's own water effects.
            lines.Add("");
            lines.Add("## Prefabs com water/splash no nome");
            lines.Add("");
            // Networked and non-networked prefabs are merged, nulls are dropped and duplicates
            // removed. Only names matching water or splash in any letter case are kept, and only
            // if they have particles or a ZSFX, sorted by name.
            foreach (GameObject g in ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs)
                .Where(g => g).Distinct().Where(g => Regex.IsMatch(g.name, "water|splash", RegexOptions.IgnoreCase)
                    && (g.GetComponentInChildren<ParticleSystem>(true) || g.GetComponentInChildren<ZSFX>(true))).OrderBy(g => g.name))
                lines.Add("- " + Describe(g));

            // File.WriteAllLines replaces any earlier report. The evidence folder must already
            // exist, or the write throws and Run ends before any checks are made.
            string file = Path.Combine(Folder, "water-walking-native-inspection.md");
            File.WriteAllLines(file, lines);
            Plugin.instance.InfoLog("WATER_WALKING_INSPECTION " + Path.GetFullPath(file));
        }

        /// <summary>
        /// The steps depend on each other: the cast needs the player in deep water, and walking,
        /// footsteps and jumping need the platform that the cast raised. After the land cast the
        /// finally block returns the player to the start.
        /// </summary>
        internal static IEnumerator Run(Player p)
        {
            // Settle from scene load before casting
            float deadline = Time.time + 10f;
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline) yield return null;
            // The wait before this line gives up after 10 s, so the test continues even if the
            // player is still attacking, attached or teleporting.
            Inspect(p);
            // Reaching this line only shows that Inspect did not throw.
            Check(true, "native inspection written");
            Check(WaterWalking.Ready, "registered");
            // proto is the prefab's item template, used only to ask about hotbar and rune bag
            // support. The rune that is actually cast is the inventory item given below.
            ItemDrop.ItemData proto = PrefabManager.Instance.GetPrefab("RenteNix_WaterWalkingRune").GetComponent<ItemDrop>().m_itemData;
            Check(RuneHotbar.Supported(proto) && RuneBag.Accepts(proto), "hotbar and rune bag support");
            Check(LabBench.Runes.TryGetValue("waterwalk", out string alias)
                && alias == "RenteNix_WaterWalkingRune", "bench alias 'waterwalk'");
            // The type test also fails when no status effect is registered under the hash.
            Check(ObjectDB.instance.GetStatusEffect(WaterWalking.StatusHash) is WaterWalkingStatus, "HUD status registered");

            // Native water effects resolved, water footstep prefabs, and the configuration defaults.
            Check(WaterWalking.SplashVfx && WaterWalking.SplashSfx && WaterWalking.RippleVfx
                && WaterWalking.StepPrefabs.Length > 0,
                "native water effects resolved (splash=" + (WaterWalking.SplashVfx ? WaterWalking.SplashVfx.name : "-")
                + ", sound=" + (WaterWalking.SplashSfx ? WaterWalking.SplashSfx.name : "-")
                + ", ripples=" + (WaterWalking.RippleVfx ? WaterWalking.RippleVfx.name : "-")
                + ", water steps=" + string.Join("|", WaterWalking.StepPrefabs.Select(g => g.name)) + ")");
            // The boxed defaults are cast to float and the whole numbers are compared exactly.
            // 0.05 has no exact binary float form, so it is compared within 0.001.
            Check((float)WaterWalking.Stamina.DefaultValue == 10f
                && (float)WaterWalking.StaminaPerSecond.DefaultValue == 5f
                && (float)WaterWalking.Cooldown.DefaultValue == 5f
                && (float)WaterWalking.RiseSpeed.DefaultValue == 6f
                && Mathf.Abs((float)WaterWalking.SurfaceOffset.DefaultValue - 0.05f) < 0.001f,
                "F1 defaults (Stamina 10, StaminaPerSecond 5, Cooldown 5, RiseSpeed 6, SurfaceOffset 0.05)");

            // Effect stages play with their defaults and have no custom selection.
            foreach (string stage in new[]
            {
                "WaterWalkingCast", "WaterWalkingSurface", "WaterWalkingSink",
                "WaterWalkingFootLeft", "WaterWalkingFootRight"
            })
            {
                bool played = PresetVfx.CombustionPreset.Play(p.transform.position, stage);
                // With graphics on, this expects Play to return false for every stage. Headless,
                // it passes whatever Play returns.
                Check(!NetworkMagic.Graphics || !played, "effect stage accepted with default " + stage);
                Check(!PresetVfx.CombustionPreset.HasCustom(stage), "default selection " + stage);
            }

            // No trait flag set and no rune lock.
            RuneRegistry.Definition definition = RuneRegistry.All.First(d => d.Prefab == "RenteNix_WaterWalkingRune");
            // First throws if the rune is missing from the registry, which also ends the run.
            Check(definition.Traits == RuneTraits.None && definition.Lock == RuneLock.None,
                "no traits and no lock: other runes and items stay usable");

            // start is kept for the land cast and for the cleanup, which both return the player
            // here.
            Vector3 start = p.transform.position;
            TestArea.Reset(start, 150f);
            ItemDrop.ItemData rune = Item(p, "RenteNix_WaterWalkingRune");
            // God mode stays on for the whole run. The finally block sets it on again rather than
            // off.
            p.SetGodMode(true);
            try
            {
                // 1. Deep water near the test spot, then wait for the sea to load.
                float level = ZoneSystem.instance.m_waterLevel;
                Vector3 deep = Vector3.zero;
                bool found = false;
                // Searches rings every 64 m out to 4000 m (62 rings) at 16 bearings 22.5° apart,
                // up to 992 candidates. A candidate qualifies only if a 3×3 grid of terrain
                // samples 12 m apart, a 24 m square, all lie at least 12 m below water level.
                for (int radius = 64; radius <= 4000 && !found; radius += 64)
                {
                    for (int i = 0; i < 16 && !found; i++)
                    {
                        Vector3 candidate = start + Quaternion.Euler(0.0f, i * 22.5f, 0.0f) * Vector3.forward * radius;
                        bool deepAround = true;
                        for (int dx = -1; dx <= 1 && deepAround; dx++)
                            for (int dz = -1; dz <= 1 && deepAround; dz++)
                                if (WorldGenerator.instance.GetHeight(candidate.x + dx * 12, candidate.z + dz * 12) > level - 12.0f)
                                    deepAround = false;
                        // deep takes the water level as its height, not the seabed, so later
                        // offsets are measured from the surface.
                        if (deepAround) { deep = new Vector3(candidate.x, level, candidate.z); found = true; }
                    }
                }
                // If nothing qualifies, deep stays at zero and this check throws.
                Check(found, "deep water found near the test spot (" + deep.ToString("0") + ")");
                float until = Time.time + 40f;
                // For up to 40 s the player is held 3 m above the spot every 0.5 s so the zone
                // streams in. A Level below −1000 counts as no water surface yet.
                while (Time.time < until && (!ZoneSystem.instance.IsZoneLoaded(deep) || WaterWalking.Level(deep) < -1000f))
                {
                    Place(p, deep + Vector3.up * 3f);
                    yield return new WaitForSeconds(0.5f);
                }
                Check(WaterWalking.Level(deep) > -1000f, "sea loaded (surface " + WaterWalking.Level(deep).ToString("0.00") + ")");

                // 2. Deep in the sea the player swims natively.
                Vector3 forward = Vector3.forward;
                // World forward is the direction used later for walking and for the screenshot
                // offsets.
                p.SetLookDir(forward, 0f);
                // 1.5 m under the surface puts the player deep enough to swim, which is the
                // starting state the rise is measured from.
                Place(p, deep + Vector3.down * 1.5f);
                yield return WaitFor(() => p.IsSwimming(), 8f);
                // This control runs before any cast, so swimming here is the native behaviour and
                // not a side effect of the rune.
                Check(p.IsSwimming() && !WaterWalking.Active, "control: the player swims natively in the sea before the rune");
                yield return new WaitForSeconds(1.0f);

                // 3. Cast: stamina cost, cooldown start, published state, HUD, activation visual
                p.SetHealth(p.GetMaxHealth());
                p.AddStamina(500.0f);
                // Clearing NextCast removes any earlier cooldown so that only the cast itself is
                // under test.
                WaterWalking.NextCast = 0.0f;
                float staminaBefore = p.GetStamina();
                // The counters are copied before the cast so later checks can demand an increase
                // of exactly one.
                int casts = WaterWalking.CastCount;
                int visualsBefore = WaterWalking.CastVisuals;
                int risesBefore = WaterWalking.Rises;
                // The cast goes through RuneRegistry, the same route an item use takes, and not
                // through WaterWalking directly.
                Check(RuneRegistry.Cast(p, rune) && WaterWalking.Active && WaterWalking.CastCount == casts + 1,
                    "rune activates through the registry");
                float castTime = Time.time;
                // The stamina drop must be 10 within 0.6. For example, 100 falling to 90.2 passes
                // and 100 falling to 89 fails.
                Check(Mathf.Abs(staminaBefore - p.GetStamina() - 10.0f) < 0.6f,
                    "activation spends Stamina 10 (" + staminaBefore.ToString("0.0") + " -> " + p.GetStamina().ToString("0.0") + ")");
                // NextCast must lie 5 s after castTime, within 0.05 s.
                Check(Mathf.Abs(WaterWalking.NextCast - (castTime + 5.0f)) < 0.05f,
                    "cooldown 5 s counted from activation");

                ZDO zdo = NetworkMagic.Data(p);
                // The key holds an expiry in ticks. The state counts as published when that expiry
                // is later than the current network time.
                Check(zdo.GetLong("AncientRunes.waterwalk.until", 0L) > ZNet.instance.GetTime().Ticks,
                    "state published on the caster ZDO (heartbeat)");
                Check(p.GetSEMan().HaveStatusEffect(WaterWalking.StatusHash), "HUD status shown");
                // Headless clients must not spawn the activation visual, so the expected count
                // depends on whether graphics are on.
                if (NetworkMagic.Graphics)
                    Check(WaterWalking.CastVisuals == visualsBefore + 1, "activation visual played once");
                else
                    Check(WaterWalking.CastVisuals == visualsBefore, "headless plays no activation visual");

                // 4. Rising phase: invisible ground collider reaches the surface
                yield return WaitFor(() => !WaterWalking.Rising && OnSurface(p), 4.0f);
                // The offset is feet height minus the surface level at the player's own position
                // and must lie between −0.1 and 0.4 m.
                float level2 = WaterWalking.Level(p.transform.position);
                float offset = p.transform.position.y - level2;
                // The "1.5" in the message is the fixed depth the player was placed at above, not
                // a measured value.
                Check(WaterWalking.Rises == risesBefore + 1, "rising phase ran once (from " + 1.5f.ToString("0.0") + " m under)");
                Check(OnSurface(p) && offset > -0.1f && offset < 0.4f,
                    "rises and stands on the surface (feet " + offset.ToString("0.00") + " m from the water, ground = invisible water collider)");
                Check(!p.IsSwimming() && !p.InWater(), "not swimming, not in the water");
                // Clear the native wet status before standing on the surface
                int wet = SEMan.s_statusEffectWet;
                // Any wet status gained while swimming is removed, so the wet check below only
                // sees what happens while standing on the surface.
                p.GetSEMan().RemoveStatusEffect(wet, true);

                // 5. Stand still on the surface: no swimming, animator inWater off, stamina
                //    drain over water, no wet status unless it rains
                float sStand = p.GetStamina();
                // The sentinels 99 and −99 are replaced on the first sampled frame.
                float minDy = 99f, maxDy = -99f;
                bool swam = false, inWaterAnim = false;
                Animator anim = p.GetComponentInChildren<Animator>();
                // The loop samples once per frame for 2 s of deltaTime, keeping the lowest and
                // highest feet offset and whether swimming or the animator's inWater flag ever
                // appeared.
                for (float t = 0f; t < 2.0f; t += Time.deltaTime)
                {
                    float level3 = WaterWalking.Level(p.transform.position);
                    float offset3 = p.transform.position.y - level3;
                    minDy = Mathf.Min(minDy, offset3);
                    maxDy = Mathf.Max(maxDy, offset3);
                    swam = swam || p.IsSwimming();
                    if (anim && anim.GetBool(WaterWalking.AnimInWater)) inWaterAnim = true;
                    yield return null;
                }
                // At StaminaPerSecond 5 the 2 s window should cost about 10, and the check accepts
                // anything from 7 to 13.
                float spentStand = sStand - p.GetStamina();
                Check(!swam && minDy > -0.25f && maxDy < 0.5f,
                    "stands still on the surface for 2 s without swimming (feet " + minDy.ToString("0.00") + " to " + maxDy.ToString("0.00") + " m from the water)");
                Check(!inWaterAnim, "animator inWater stays off (synced to others by ZSyncAnimation)");
                // When it is raining the wet check is skipped, because the player would be wet
                // regardless of the water.
                bool raining = EnvMan.IsWet();
                Check(raining || !p.GetSEMan().HaveStatusEffect(wet),
                    raining ? "wet check skipped: it is raining (rain makes the player wet natively)" : "not wet while on the surface");
                Check(spentStand > 7.0f && spentStand < 13.0f,
                    "StaminaPerSecond 5 drains over water (" + spentStand.ToString("0.0") + " in 2 s)");
                // OnWater is checked here, and its negation is checked later on land, so both
                // answers are covered.
                Check(WaterWalking.OnWater(p), "counted as over water");

                // 6. Walking on the surface: native movement, on the ground most frames
                p.AddStamina(500.0f);
                // Movement is measured on the horizontal plane from this position, so rising or
                // falling does not count toward distance.
                Vector3 walkStart = p.transform.position;
                // TestMove feeds steady movement input along forward, and TestRun set to false
                // keeps it a walk.
                WaterWalking.TestMove = forward;
                WaterWalking.TestRun = false;
                swam = false;
                // For example, over 120 frames the player must be grounded on more than 108 of
                // them and cover more than 3 m.
                int grounded = 0, frames = 0;
                for (float t = 0f; t < 2.0f; t += Time.deltaTime, frames++)
                {
                    swam = swam || p.IsSwimming();
                    if (p.IsOnGround()) grounded++;
                    yield return null;
                }
                // The override is set to zero here to stop input; the finally block sets it to
                // null.
                WaterWalking.TestMove = Vector3.zero;
                float travelled = Vector3.ProjectOnPlane(p.transform.position - walkStart, Vector3.up).magnitude;
                float offset4 = p.transform.position.y - WaterWalking.Level(p.transform.position);
                Check(travelled > 3.0f && !swam && grounded > frames * 0.9f && offset4 > -0.25f && offset4 < 0.5f,
                    "walks on the water natively (" + travelled.ToString("0.0") + " m in 2 s, on ground "
                    + (100f * grounded / Mathf.Max(1, frames)).ToString("0") + "% of frames, feet " + offset4.ToString("0.00") + " m)");

                // 7. Native footsteps on the platform use the water material
                FootStep footstep = p.GetComponent<FootStep>();
                // GetGroundMaterial is called through reflection with the player and its position,
                // giving the material the native footstep code would use.
                FootStep.GroundMaterial gm = (FootStep.GroundMaterial)AccessTools.Method(typeof(FootStep), "GetGroundMaterial")
                    .Invoke(footstep, new object[] { p, p.transform.position });
                Check(gm == FootStep.GroundMaterial.Water, "native footsteps use the water material (" + gm + ")");

                // 8. Surface stage: native ripples and one emitter on each foot bone.
                if (NetworkMagic.Graphics)
                {
                    WaterWalkAura aura = p.GetComponentInChildren<WaterWalkAura>();
                    // aura and its flags come from WaterWalkAura on the player and are only
                    // checked when graphics are on.
                    Check(aura && aura.OnSurface && aura.HasNativeRipple, "surface stage at the feet: native water ripples");
                    bool feet = aura && aura.FeetActive;
                    float gap = 0f;
                    // The loop stops as soon as one foot fails. Each foot must have a bone, an
                    // anchor and a stage visual named for its side.
                    for (int i = 0; feet && i < 2; i++)
                    {
                        Transform foot = aura.FootBone(i);
                        Transform anchor = aura.FootAnchor(i);
                        RuneStageVisual footVfx = anchor ? anchor.GetComponentInChildren<RuneStageVisual>() : null;
                        feet &= foot && anchor && footVfx && footVfx.name == "AncientRunes_" + (i == 0 ? "WaterWalkingFootLeft" : "WaterWalkingFootRight");
                        // gap keeps the larger bone-to-anchor distance of the two feet.
                        if (feet) gap = Mathf.Max(gap, Vector3.Distance(foot.position, anchor.position));
                    }
                    // Anchors must sit within 0.05 m of their bones. The two bones must be more
                    // than 0.05 m apart, so both emitters cannot follow the same bone.
                    Check(feet && gap < 0.05f && Vector3.Distance(aura.FootBone(0).position, aura.FootBone(1).position) > 0.05f,
                        "two foot emitters on the left/right foot bones (stages WaterWalkingFootLeft/WaterWalkingFootRight, offset " + gap.ToString("0.000") + " m)");
                }
                else
                {
                    // Headless, WaterWalkers is expected to hold no entries.
                    Check(WaterWalkers.Count == 0, "headless creates no surface visuals");
                }

                // 9. Jump from the water: native jump, native landing back on the platform
                p.AddStamina(500.0f);
                // Waiting for the player to be back on the surface means the jump starts from the
                // platform and not from mid-step.
                yield return WaitFor(() => OnSurface(p), 2.0f);
                float jumpY = p.transform.position.y, peak = jumpY;
                // Character.Jump is called through reflection with false as its single argument.
                AccessTools.Method(typeof(Character), "Jump").Invoke(p, new object[] { false });
                // The peak height is sampled every frame for 0.6 s after the jump.
                for (float t = 0f; t < 0.6f; t += Time.deltaTime)
                {
                    peak = Mathf.Max(peak, p.transform.position.y);
                    yield return null;
                }
                yield return WaitFor(() => OnSurface(p), 3.0f);
                // The jump must climb more than 0.5 m and the player must land back on the
                // platform without swimming.
                Check(peak - jumpY > 0.5f && OnSurface(p) && !p.IsSwimming(),
                    "native jump from the water (" + (peak - jumpY).ToString("0.00") + " m) and lands back on it");

                // 10. Stamina runs out: sink stage, collider removed, native swimming resumes
                int sinksBefore = WaterWalking.SinkVisuals;
                // Using exactly the current stamina brings it to zero. The next three frames give
                // the effect time to notice and stop.
                p.UseStamina(p.GetStamina());
                yield return Frames(3);
                Check(!WaterWalking.Active && WaterWalking.LastStopReason == "stamina", "running out of stamina ends the effect");
                // The ZDO key going back to 0, the HUD status clearing and the collider
                // disappearing together show the stop cleaned up fully.
                Check(zdo.GetLong("AncientRunes.waterwalk.until", 0L) == 0L
                    && !p.GetSEMan().HaveStatusEffect(WaterWalking.StatusHash)
                    && !WaterWalking.PlatformCollider, "state, HUD and collider cleared");
                if (NetworkMagic.Graphics) Check(WaterWalking.SinkVisuals == sinksBefore + 1, "sink visual played");
                // Once the platform is gone the player should drop below the surface and swim
                // natively.
                yield return WaitFor(() => p.IsSwimming(), 4.0f);
                Check(p.IsSwimming() && p.transform.position.y < WaterWalking.Level(p.transform.position),
                    "sinks and swims natively");
                if (NetworkMagic.Graphics)
                {
                    // The 0.3 s wait gives the surface visuals time to be removed before checking.
                    yield return new WaitForSeconds(0.3f);
                    Check(WaterWalkers.Count == 0 && !p.GetComponentInChildren<WaterWalkAura>()
                        && !p.GetComponentsInChildren<RuneStageVisual>().Any(v => v.name.StartsWith("AncientRunes_WaterWalkingFoot")),
                        "surface stage and foot emitters removed");
                }

                // 11. Without stamina the rune does nothing; reusing it ends the effect
                p.UseStamina(p.GetStamina());
                // The cooldown is cleared so the refusal can only come from having no stamina.
                WaterWalking.NextCast = 0.0f;
                // TryCast is called directly here, bypassing the registry.
                Check(!WaterWalking.TryCast(p) && !WaterWalking.Active, "refused without stamina");
                p.SetHealth(p.GetMaxHealth());
                p.AddStamina(500.0f);
                Check(WaterWalking.TryCast(p) && WaterWalking.Active, "recast while swimming");
                yield return WaitFor(() => !WaterWalking.Rising && OnSurface(p), 4.0f);
                Check(OnSurface(p), "rises to the surface again");
                // A registry cast while the effect is active turns it off, and the stop reason is
                // recorded as rune.
                Check(RuneRegistry.Cast(p, rune) && !WaterWalking.Active && WaterWalking.LastStopReason == "rune",
                    "reusing the rune ends the effect");
                // NextCast is not cleared before this attempt, so the cooldown from the recast
                // above is expected to refuse it.
                Check(!WaterWalking.TryCast(p) && !WaterWalking.Active, "cooldown blocks an immediate recast");
                yield return WaitFor(() => p.IsSwimming(), 4.0f);
                Check(p.IsSwimming(), "after ending it the caster sinks");

                // 12. Screenshots for the evidence folder
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-waterwalk-capture") >= 0)
                    yield return Capture(p, forward);

                // 13. Cast on land: native ground and no stamina drain
                Place(p, start + Vector3.up * 0.5f);
                // Up to 5 s to touch land, then another 0.5 s to settle.
                yield return WaitFor(() => p.IsOnGround(), 5.0f);
                yield return new WaitForSeconds(0.5f);
                // The cooldown is cleared again so the land cast is not blocked.
                WaterWalking.NextCast = 0.0f;
                p.AddStamina(500.0f);
                Check(WaterWalking.TryCast(p), "cast on land");
                // The 0.3 s pause lets the cast settle before the stamina baseline is read.
                yield return new WaitForSeconds(0.3f);
                float landStamina = p.GetStamina();
                yield return new WaitForSeconds(1.2f);
                // Over 1.2 s on land, stamina may fall by at most 0.1. The player must be grounded
                // on something other than the platform collider.
                Check(p.GetStamina() >= landStamina - 0.1f && !WaterWalking.OnWater(p)
                    && p.IsOnGround() && WaterWalking.lastGroundCollider(p) != WaterWalking.PlatformCollider,
                    "on land: native ground, no stamina drain (" + landStamina.ToString("0.0") + " -> " + p.GetStamina().ToString("0.0") + ")");
                WaterWalking.Stop("test");
            }
            finally
            {
                // This block runs after success and after any failed Check, and it stops the
                // effect even if step 13 already did.
                WaterWalking.Stop("test end");
                // Setting the overrides to null releases the test movement, unlike the zero used
                // between steps.
                WaterWalking.TestMove = null;
                WaterWalking.TestRun = null;
                p.SetGodMode(true);
                p.SetHealth(p.GetMaxHealth());
                // The area is reset after the player is placed, matching the reset done at the
                // start.
                Place(p, start + Vector3.up * 0.5f);
                TestArea.Reset(start, 150f);
            }
        }

        /// <summary>
        /// Casts with stamina drain set to zero, frames two still shots, then one while walking and
        /// one while sinking, numbered 1 to 4.
        /// </summary>
        private static IEnumerator Capture(Player p, Vector3 forward)
        {
            WaterWalking.NextCast = 0.0f;
            p.AddStamina(500.0f);
            WaterWalking.StaminaPerSecond.Value = 0f; // no drain while the shots are framed
            WaterWalking.TryCast(p);
            yield return WaitFor(() => !WaterWalking.Rising && OnSurface(p), 4.0f);
            Camera cam = Camera.main;
            GameCamera gc = GameCamera.instance;
            // GameCamera is disabled so the manual camera positions below are not overridden, and
            // it is re-enabled at the end.
            if (gc) gc.enabled = false;
            int shot = 0;
            // right is the horizontal side direction; for forward (0,0,1) it is (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // The first view is 5 m behind, 2 m to the right and 1.2 m up. The second is 4 m to
            // the right and 0.4 m up.
            foreach (Vector3 offset in new[] { -forward * 5.0f + right * 2.0f + Vector3.up * 1.2f, right * 4.0f + Vector3.up * 0.4f })
            {
                cam.transform.position = p.GetCenterPoint() + offset;
                cam.transform.LookAt(p.GetCenterPoint() - Vector3.up * 0.5f);
                // One second lets the view settle before the shot. The 0.5 s afterwards gives the
                // screenshot time to be written before the path is logged.
                yield return new WaitForSeconds(1.0f);
                string path = Path.GetFullPath(Path.Combine(Folder, "water-walking-" + ++shot + "-surface.png"));
                ScreenCapture.CaptureScreenshot(path);
                yield return new WaitForSeconds(0.5f);
                Plugin.instance.InfoLog("WATER_WALKING_CAPTURE " + path);
            }

            // Walk a few metres over the water and keep the frame
            WaterWalking.TestMove = forward;
            // For 1.5 s the player walks forward while the camera follows from the side every
            // frame.
            for (float t = 0f; t < 1.5f; t += Time.deltaTime)
            {
                cam.transform.position = p.GetCenterPoint() + right * 4.0f + Vector3.up * 0.8f;
                cam.transform.LookAt(p.GetCenterPoint() - Vector3.up * 0.5f);
                yield return null;
            }
            ScreenCapture.CaptureScreenshot(Path.GetFullPath(Path.Combine(Folder, "water-walking-" + ++shot + "-walk.png")));
            yield return new WaitForSeconds(0.5f);
            WaterWalking.TestMove = Vector3.zero;

            // Sink: stop water walking and keep the frame on the player
            WaterWalking.Stop("capture");
            for (float t = 0f; t < 1.2f; t += Time.deltaTime)
            {
                cam.transform.position = p.GetCenterPoint() + right * 4.0f + Vector3.up * 0.8f;
                cam.transform.LookAt(p.GetCenterPoint());
                yield return null;
            }
            ScreenCapture.CaptureScreenshot(Path.GetFullPath(Path.Combine(Folder, "water-walking-" + ++shot + "-sink.png")));
            yield return new WaitForSeconds(0.5f);
            // Sets StaminaPerSecond back to 5, the default checked earlier in Run.
            WaterWalking.StaminaPerSecond.Value = 5f;
            if (gc) gc.enabled = true;
        }
    }
}
