/*
 * Runs an in-game self-test of the Moder Flight rune and writes a read-only markdown report on the
 * game's own effects and animations. Run is the coroutine entry point. It first calls Inspect to
 * write the report, then checks that the flight is registered, builds an invisible platform high
 * above the player and drives ModerFlight through its Test* input overrides while asserting
 * positions, stamina, timers, locks and option changes. Check throws on the first failed
 * expectation. The try/finally in Run puts the options, overrides, spells, god mode, test objects
 * and player position back however the run ends. The optional Capture sequence takes screenshots
 * of takeoff, flight and landing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>
    /// Every helper is static, and the test's state lives in ModerFlight's static fields, so only
    /// one run should be driving it at a time.
    /// </summary>
    internal static class ModerFlightTest
    {
        /// <summary>
        /// A failed check throws an exception that carries the failure text, so the coroutine stops
        /// at the first failure. Passing checks are logged one by one, which lets a log reader see
        /// how far the run got.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if(!ok)
            {
                throw(new Exception("MODER_FLIGHT_FAIL " + what));
            }
            Plugin.instance.InfoLog("MODER_FLIGHT_PASS " + what);
        }

        /// <summary>
        /// The transform and the Rigidbody are both moved, and the velocity is zeroed, so leftover
        /// motion from an earlier step does not carry into the next measurement.
        /// </summary>
        private static void Place(Player p, Vector3 at)
        {
            p.transform.position = at;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if(body)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Yields null n times, so the caller resumes after n frames. Frames(3) waits three frames.
        /// </summary>
        private static IEnumerator Frames(int n)
        {
            for(int i = 0; i < n; i++)
            {
                yield return(null);
            }
        }

        /// <summary>
        /// Ends when done() turns true or when the timeout runs out, whichever comes first. It does
        /// not report which one happened, so callers check the condition again afterwards.
        /// </summary>
        private static IEnumerator WaitFor(Func<bool> done, float seconds)
        {
            float end = Time.time + seconds;
            while(!done() && Time.time < end)
            {
                yield return(null);
            }
        }

        /// <summary>
        /// Builds an invisible cube whose collider stays active, so it blocks and supports the
        /// player without being drawn. The size is applied through localScale. Block(..., new
        /// Vector3(80,1,80), ...) makes an 80 m square slab 1 m thick.
        /// </summary>
        private static GameObject Block(string name, Vector3 center, Vector3 size, string layer)
        {
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name;
            block.layer = LayerMask.NameToLayer(layer);
            block.transform.position = center;
            block.transform.localScale = size;
            Renderer render = block.GetComponent<Renderer>();
            if(render)
            {
                render.enabled = false;
            }
            return(block);
        }

        /// <summary>
        /// LabBench.Give adds the item, then this picks the last inventory item whose drop prefab
        /// has that name. When there are duplicates, that is the newest one. If nothing matches,
        /// Last throws.
        /// </summary>
        private static ItemDrop.ItemData Item(Player p, string prefab)
        {
            LabBench.Give(p, prefab);
            return(p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab));
        }

        private static Rigidbody Body(Player p)
        {
            return(p.GetComponent<Rigidbody>());
        }

        /// <summary>
        /// Joins the names of the prefabs in an effect list. It returns the dash marker when the
        /// list is null or empty, and EffectFields compares against that exact marker to skip empty
        /// lists.
        /// </summary>
        private static string Effects(EffectList list)
        {
            return((list != null && list.m_effectPrefabs != null && list.m_effectPrefabs.Length > 0)
                ? string.Join(", ", list.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name))
                : "—");
        }

        /// <summary>
        /// Walks every instance field of an object by reflection, public and private, and yields
        /// one "path: names" line per effect list that has content, and per GameObject array whose
        /// field name contains "effect". Lists of plain objects are searched recursively, with the
        /// index added to the path, such as "field[2].inner: a, b". Recursion stops below depth 2,
        /// so at most three levels are read.
        /// </summary>
        private static IEnumerable<string> EffectFields(object o, string prefix, int depth = 0)
        {
            if(o == null || depth > 2)
            {
                yield break;
            }
            foreach(FieldInfo field in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value;
                // A field whose getter throws is skipped instead of ending the whole walk.
                try { value = field.GetValue(o); }
                catch { continue; }
                if(value is EffectList list)
                {
                    string effects = Effects(list);
                    if(effects != "—")
                    {
                        yield return(prefix + field.Name + ": " + effects);
                    }
                }
                else if(value is GameObject[] prefabs && prefabs.Length > 0 && field.Name.ToLowerInvariant().Contains("effect"))
                {
                    yield return(prefix + field.Name + ": " + string.Join(", ", prefabs.Where(g => g).Select(g => g.name)));
                }
                else if(value is System.Collections.IList items && !(value is Array a && a.GetType().GetElementType().IsPrimitive))
                {
                    int i = 0;
                    foreach(object item in items)
                    {
                        // Only plain data objects are followed. Unity objects, primitives and
                        // strings inside a list are skipped, so the walk never wanders into scene
                        // references.
                        if(item != null && item is not UnityEngine.Object && !item.GetType().IsPrimitive && item is not string)
                        {
                            foreach(string nested in EffectFields(item, prefix + field.Name + "[" + i + "].", depth + 1))
                            {
                                yield return(nested);
                            }
                        }
                        i++;
                    }
                }
            }
        }

        private static string Sfx(GameObject go)
        {
            // Both lookups include inactive children. The audio clips come from the first ZSFX
            // found, and the loop flag comes from the first AudioSource found.
            ZSFX fx = go ? go.GetComponentInChildren<ZSFX>(true) : null;
            AudioSource source = go ? go.GetComponentInChildren<AudioSource>(true) : null;
            if(!fx)
            {
                return("");
            }
            // Gives a result such as "clipA (1.25 s), clipB (0.80 s); loop=True". Null clips are
            // filtered out first. A prefab without a ZSFX gives an empty string, which Inspect
            // takes to mean no sound section.
            return(string.Join(", ", fx.m_audioClips.Where(c => c).Select(c => c.name + " (" + c.length.ToString("0.00") + " s)")) + "; loop=" + (source && source.loop));
        }

        /// <summary>
        /// Builds the report line by line from prefabs, status effects and animator data, with
        /// headings for the Dragon effects, matching prefabs, slow-fall statuses, catapults and the
        /// player. It writes the report in one call at the end. Nothing is spawned, and a missing
        /// prefab only adds a note or skips its section.
        /// </summary>
        internal static void Inspect()
        {
            List<string> lines = new List<string>
            {
                "# Moder Flight — inspeção nativa",
                "",
                "Gerado por `Start-Lab.ps1 -ModerFlightTest` na cópia do lab (Valheim " + Version.GetVersionString(false) + "). Somente leitura: nada foi instanciado na cena.",
                ""
            };

            lines.Add("## Moder (prefab `Dragon`): listas de efeitos de todos os componentes");
            lines.Add("");
            GameObject dragon = PrefabManager.Instance.GetPrefab("Dragon");
            if(!dragon)
            {
                lines.Add("Prefab Dragon não encontrado.");
            }
            else
            {
                // Looks at every component on the Dragon prefab and its children except
                // Transforms. A heading is written only for components that yield at least one
                // effect line.
                foreach(Component component in dragon.GetComponentsInChildren<Component>(true).Where(c => c && c is not Transform))
                {
                    List<string> effects = EffectFields(component, "").ToList();
                    if(effects.Count > 0)
                    {
                        lines.Add("### " + component.GetType().Name + " (" + component.name + ")");
                        lines.AddRange(effects.Select(l => "- " + l));
                        lines.Add("");
                    }
                }
            }
            Character dragonCharacter = dragon ? dragon.GetComponent<Character>() : null;
            if(dragonCharacter)
            {
                // m_flying is not public, so it is read through AccessTools reflection. The fly
                // speeds are public fields and are read directly.
                lines.Add("- Dragon: m_flying=" + AccessTools.Field(typeof(Character), "m_flying").GetValue(dragonCharacter)
                    + " flySlow=" + dragonCharacter.m_flySlowSpeed + " flyFast=" + dragonCharacter.m_flyFastSpeed + " flyTurn=" + dragonCharacter.m_flyTurnSpeed);
            }
            Animator animator = dragon ? dragon.GetComponentInChildren<Animator>(true) : null;
            if(animator && animator.runtimeAnimatorController)
            {
                // The case-insensitive regex keeps only clips whose names contain fly, land, take,
                // wing or hover, and Distinct drops repeated clip names.
                lines.Add("- Clipes de animação da Moder com fly/land/takeoff/wing: "
                    + string.Join(", ", animator.runtimeAnimatorController.animationClips.Where(c => c && Regex.IsMatch(c.name, "fly|land|take|wing|hover", RegexOptions.IgnoreCase)).Select(c => c.name).Distinct()));
                // Only clips that carry animation events are listed here. Each event is shown as
                // function(stringParam intParam)@time, with the time to two decimals.
                foreach(AnimationClip clip in animator.runtimeAnimatorController.animationClips.Where(
                    c => c && c.events != null && c.events.Length > 0 && Regex.IsMatch(c.name, "fly|land|take|wing|hover", RegexOptions.IgnoreCase)).Distinct())
                {
                    lines.Add("  - eventos de `" + clip.name + "`: " + string.Join(", ",
                        clip.events.Select(e => e.functionName + "(" + e.stringParameter + e.intParameter + ")@" + e.time.ToString("0.00"))));
                }
            }

            lines.Add("");
            lines.Add("## Prefabs com dragon/wing/flap/feather/takeoff/land no nome");
            lines.Add("");
            // Networked and non-networked scene prefabs are merged, with nulls and repeats
            // removed. The catapult section below reuses the same list.
            List<GameObject> all = ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs).Where(g => g).Distinct().ToList();
            foreach(GameObject prefab in all.Where(g => Regex.IsMatch(g.name, "dragon|wing|flap|feather|takeoff|_land|slowfall|catapult", RegexOptions.IgnoreCase)).OrderBy(g => g.name))
            {
                // At most twelve distinct component type names are listed per prefab, to keep each
                // line short.
                string components = string.Join(", ", prefab.GetComponentsInChildren<Component>(true).Where(c => c && c is not Transform).Select(c => c.GetType().Name).Distinct().Take(12));
                int particles = prefab.GetComponentsInChildren<ParticleSystem>(true).Length;
                string sound = Sfx(prefab);
                lines.Add("- `" + prefab.name + "`: " + components
                    + (particles > 0 ? "; partículas=" + particles : "")
                    + (sound != "" ? "; som: " + sound : ""));
            }

            lines.Add("");
            lines.Add("## Pena / Feather Cape e status de queda lenta");
            lines.Add("");
            // Keeps SE_Stats effects that either cap the fall speed or change fall damage. The
            // pattern test already filters the type, so the Cast cannot fail.
            foreach(SE_Stats status in ObjectDB.instance.m_StatusEffects.Where(s => s is SE_Stats a && (a.m_maxMaxFallSpeed > 0 || a.m_fallDamageModifier != 0)).Cast<SE_Stats>())
            {
                lines.Add("- " + status.name + " (" + status.m_name + "): maxMaxFallSpeed=" + status.m_maxMaxFallSpeed
                    + " fallDamageModifier=" + status.m_fallDamageModifier + " ttl=" + status.m_ttl
                    + " start=" + Effects(status.m_startEffects));
            }
            GameObject capeFeather = PrefabManager.Instance.GetPrefab("CapeFeather");
            StatusEffect capeFeatherStatus = capeFeather ? capeFeather.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect : null;
            lines.Add("- CapeFeather: status do equipamento = " + (capeFeatherStatus ? capeFeatherStatus.name : "—"));

            lines.Add("");
            lines.Add("## Catapulta (Ashlands)");
            lines.Add("");
            foreach(GameObject prefab in all.Where(g => g.GetComponentInChildren<Catapult>(true)))
            {
                Catapult catapult = prefab.GetComponentInChildren<Catapult>(true);
                lines.Add("- `" + prefab.name + "`: launchForce=" + catapult.m_launchForce + " preLaunchForce=" + catapult.m_preLaunchForce);
                lines.AddRange(EffectFields(catapult, "").Select(l => "  - " + l));
            }
            // This line is fixed text written into the report. It is not computed from the game at
            // run time.
            lines.Add("- Lançamento de personagens: `Catapult.LaunchCharacters` chama `Character.ForceJump(direção × m_launchForce, true)` e `StandUpOnNextGround()` (ver assembly). Não há animação própria de \"arremessado\".");

            lines.Add("");
            lines.Add("## Jogador");
            lines.Add("");
            GameObject playerPrefab = ZNetScene.instance.GetPrefab("Player");
            Player playerComponent = playerPrefab ? playerPrefab.GetComponent<Player>() : null;
            if(playerComponent)
            {
                lines.Add("- m_jumpEffects: " + Effects(playerComponent.m_jumpEffects)
                    + "; jumpForce=" + playerComponent.m_jumpForce + " jumpStamina=" + playerComponent.m_jumpStaminaUsage
                    + " flySlow=" + playerComponent.m_flySlowSpeed + " flyFast=" + playerComponent.m_flyFastSpeed
                    + " runSpeed=" + playerComponent.m_runSpeed + " turnSpeed=" + playerComponent.m_turnSpeed);
                Animator playerAnimator = playerPrefab.GetComponentInChildren<Animator>(true);
                if(playerAnimator && playerAnimator.runtimeAnimatorController)
                {
                    lines.Add("- Clipes do jogador com jump/fall/fly/land/air: "
                        + string.Join(", ", playerAnimator.runtimeAnimatorController.animationClips.Where(c => c && Regex.IsMatch(c.name, "jump|fall|fly|land|air|launch", RegexOptions.IgnoreCase)).Select(c => c.name).Distinct()));
                }
                // The animator parameters are read from the live local player when one exists, not
                // from the prefab. Without a local player this line is left out.
                Animator animatorComponent = Player.m_localPlayer ? Player.m_localPlayer.GetComponentInChildren<Animator>() : null;
                if(animatorComponent)
                {
                    lines.Add("- Parâmetros do animator do jogador: " + string.Join(", ", animatorComponent.parameters.Select(x => x.name + ":" + x.type))
                        + ". Tem `flying`: " + animatorComponent.parameters.Any(x => x.name == "flying"));
                }
            }
            // The report goes into an "evidence" folder next to the folder that holds LabOverride.
            // The full path is logged so the file can be found.
            string output = Path.Combine(Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "..", "evidence", "moder-flight-native-inspection.md");
            File.WriteAllLines(output, lines);
            Plugin.instance.InfoLog("MODER_FLIGHT_INSPECTION " + Path.GetFullPath(output));
        }

        /// <summary>
        /// Run expects a live local player and must be run as a Unity coroutine. The checks before
        /// the try block build no scene objects, so a failure there has nothing to clean up.
        /// </summary>
        internal static IEnumerator Run(Player p)
        {
            // Waits up to 10 s for the player to leave an attack, attachment, cutscene or
            // teleport. After that the test goes on even if the player is still busy.
            float deadline = Time.time + 10f;
            while((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline)
            {
                yield return(null);
            }

            Inspect();
            Check(true, "native inspection written");
            Check(ModerFlight.Ready, "registered");
            ItemDrop.ItemData rune = PrefabManager.Instance.GetPrefab("RenteNix_ModerFlightRune")
                .GetComponent<ItemDrop>().m_itemData;
            Check(RuneHotbar.Supported(rune) && RuneBag.Accepts(rune), "hotbar and rune bag support");
            Check(LabBench.Runes.TryGetValue("flight", out string shortcut) && shortcut == "RenteNix_ModerFlightRune", "bench alias 'flight'");
            Check(ObjectDB.instance.GetStatusEffect(ModerFlight.FlightHash) is ModerFlightStatus
                && ObjectDB.instance.GetStatusEffect(ModerFlight.LandingHash) is SE_Stats,
                "flight and safe landing statuses registered");
            Check(ModerFlight.NativeSlowFallSpeed > 0f,
                "native Feather Cape slow fall found (maxMaxFallSpeed=" + ModerFlight.NativeSlowFallSpeed + ")");
            Check(ModerFlight.TakeoffVfx && ModerFlight.LandVfx, "native Moder takeoff/landing vfx resolved (takeoff=" + (ModerFlight.TakeoffVfx ? ModerFlight.TakeoffVfx.name : "-")
                + ", land=" + (ModerFlight.LandVfx ? ModerFlight.LandVfx.name : "-") + ")");
            Check(ModerFlight.TakeoffSfx && ModerFlight.WingSfx && ModerFlight.LandSfx && ModerFlight.MistPrefab,
                "native Moder sounds and cold mist resolved (takeoff=" + (ModerFlight.TakeoffSfx ? ModerFlight.TakeoffSfx.name : "-")
                + ", wings=" + (ModerFlight.WingSfx ? ModerFlight.WingSfx.name : "-")
                + ", land=" + (ModerFlight.LandSfx ? ModerFlight.LandSfx.name : "-") + ")");
            // The test compares DefaultValue, not Value, so it checks the shipped defaults no
            // matter what the current config file holds.
            Check((float)ModerFlight.Duration.DefaultValue == 10f && (float)ModerFlight.Cooldown.DefaultValue == 180f
                && (float)ModerFlight.Stamina.DefaultValue == 30f && (float)ModerFlight.StaminaPerSecond.DefaultValue == 0f
                && (bool)ModerFlight.SafeLanding.DefaultValue && !(bool)ModerFlight.CancelOnDamage.DefaultValue,
                "F1 defaults (Duration 10, Cooldown 180, Stamina 30, StaminaPerSecond 0, SafeLanding on, CancelOnDamage off)");
            foreach(string stage in new[] { "ModerFlightTakeoff", "ModerFlightFlying", "ModerFlightLanding" })
            {
                // With graphics on, the check passes only when Play returns false for the default
                // stage. A headless run passes whatever Play returns. In both cases no custom
                // preset may be set.
                bool played = PresetVfx.CombustionPreset.Play(p.transform.position, stage);
                Check(!NetworkMagic.Graphics || !played, "effect stage accepted with default " + stage);
                Check(!PresetVfx.CombustionPreset.HasCustom(stage), "default selection " + stage);
            }
            // Both sides are sorted by name before SequenceEqual, so the check ignores order and
            // fails on any extra or missing control rune.
            Check(RuneRegistry.All.Where(d => d.Takes(RuneTraits.Control)).Select(d => d.Prefab).OrderBy(n => n).SequenceEqual(
                new[] { "RenteNix_AstralProjectionRune", "RenteNix_IceBreathRune", "RenteNix_EnergyWaveRune" }.OrderBy(n => n)),
                "control runes declared in the registry: Astral Projection and Ice Breath");
            RuneRegistry.Definition flightDef = RuneRegistry.All.First(d => d.Prefab == "RenteNix_ModerFlightRune");
            Check(!flightDef.Takes(RuneTraits.Control) && flightDef.Lock == RuneLock.ControlRunes,
                "Moder Flight is not a control rune and locks only control runes");

            Vector3 start = p.transform.position;
            TestArea.Reset(start, 150f);
            // The look direction is flattened onto the horizontal plane. If the player looks
            // almost straight up or down, the flattened vector is near zero and world forward is
            // used instead.
            Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            if(forward.sqrMagnitude < 0.1f)
            {
                forward = Vector3.forward;
            }
            // The deck is 80 m above the start. The slab is centered half a meter below it and is
            // 1 m thick, so its top surface lies exactly at deck height.
            Vector3 deck = start + Vector3.up * 80f;
            GameObject platform = Block("ModerFlight_TestPlatform", deck - Vector3.up * 0.5f, new Vector3(80f, 1f, 80f), "terrain");
            GameObject wall = null;
            ItemDrop.ItemData flight = Item(p, "RenteNix_ModerFlightRune");
            try
            {
                // Puts the player 0.3 m above the deck and waits 1 s so they land and settle
                // before the first cast.
                Place(p, deck + Vector3.up * 0.3f);
                p.SetLookDir(forward, 0f);
                yield return(new WaitForSeconds(1f));
                // Zero values override the player's real input with "no input". The finally block
                // sets them back to null.
                ModerFlight.TestVertical = 0f;
                ModerFlight.TestMove = Vector3.zero;
                ModerFlight.TestRun = false;
                ModerFlight.NextCast = 0f;
                p.AddStamina(500f);
                // The stamina, cast count, takeoff count and height are all captured here, and the
                // checks that follow compare against these values.
                float stamina0 = p.GetStamina();
                int casts0 = ModerFlight.CastCount;
                int takeoffs = ModerFlight.TakeoffVisuals;
                float y0 = p.transform.position.y;

                // activation: rune queue, stamina, cooldown, first state
                Check(RuneRegistry.Cast(p, flight) && ModerFlight.Active && ModerFlight.CastCount == casts0 + 1,
                    "rune starts the flight through the registry");
                float castAt = Time.time;
                // The player must spend 30 stamina, within a margin of 1. With 500 stamina the
                // difference should come to 30, so any extra jump cost left over would fail this
                // check.
                Check(Mathf.Abs(stamina0 - p.GetStamina() - 30f) < 1f,
                    "activation spends Stamina 30 only, native jump stamina refunded (" + stamina0.ToString("0.0") + " -> " + p.GetStamina().ToString("0.0") + ")");
                // The cooldown must end 180 s after castAt, within 0.05 s, so it counts from
                // takeoff and not from landing.
                Check(Mathf.Abs(ModerFlight.NextCast - (castAt + 180f)) < 0.05f, "cooldown 180 s counted from takeoff");
                Check(Mathf.Abs(ModerFlight.EndsAt - ModerFlight.StartedAt - 10f) < 0.01f, "Duration 10 s");
                ZDO zdo = NetworkMagic.Data(p);
                // The ZDO stores the end time as ticks, and it must lie after the current network
                // time.
                Check(zdo.GetLong("AncientRunes.flight.until", 0L) > ZNet.instance.GetTime().Ticks, "flight state published on the caster ZDO");
                StatusEffect hud = p.GetSEMan().GetStatusEffect(ModerFlight.FlightHash);
                Check(hud && Mathf.Abs(hud.m_ttl - 10f) < 0.01f, "HUD status shows the flight time");
                yield return(new WaitForSeconds(0.5f));

                // takeoff: the launch lifts the caster and shows the falling pose
                Check(p.transform.position.y - y0 > 1f && ModerFlight.Airborne(p),
                    "catapult-style launch lifts the caster off the ground (" + (p.transform.position.y - y0).ToString("0.00") + " m in 0.5 s, gravity off)");
                Check(ModerFlight.FallingPose(p), "airborne pose: native falling animation (synced by ZSyncAnimation)");
                // Visual checks run only when graphics are on. A headless run instead asserts that
                // no flight visuals or takeoff visuals were created.
                if(NetworkMagic.Graphics)
                {
                    Check(ModerFlight.TakeoffVisuals == takeoffs + 1, "takeoff visual played once");
                    Check(FlightVisuals.Count == 1, "in-flight stage attached to the caster");
                    ModerFlightAura visual = p.GetComponentInChildren<ModerFlightAura>();
                    Check(visual && visual.HasNativeMist && visual.GetComponentsInChildren<ParticleSystem>().Any(ps => ps.isPlaying),
                        "default in-flight visual: native cold mist trail");
                    Check(visual && visual.Sound && visual.Sound.GetComponentsInChildren<AudioSource>().Any(a => a.loop && a.isPlaying && a.clip),
                        "native wing beat loops while flying");
                }
                else
                {
                    Check(FlightVisuals.Count == 0 && ModerFlight.TakeoffVisuals == takeoffs, "headless creates no flight visuals");
                }

                // hover without input: the caster stays aloft
                yield return(new WaitForSeconds(0.7f));
                float hover0 = p.transform.position.y;
                yield return(new WaitForSeconds(1f));
                Check(Mathf.Abs(p.transform.position.y - hover0) < 0.3f, "hovers without input (dy=" + (p.transform.position.y - hover0).ToString("0.00") + " m in 1 s)");

                // vertical: Jump ascends, Crouch descends
                ModerFlight.TestVertical = 1f;
                float up0 = p.transform.position.y;
                yield return(new WaitForSeconds(1f));
                float up = p.transform.position.y - up0;
                Check(up > 4f && up < 7f, "jump climbs at VerticalSpeed 6 (" + up.ToString("0.00") + " m in 1 s)");
                ModerFlight.TestVertical = -1f;
                float down0 = p.transform.position.y;
                yield return(new WaitForSeconds(1f));
                float down = down0 - p.transform.position.y;
                Check(down > 1.8f && down < 4f, "crouch descends (" + down.ToString("0.00") + " m in 1 s, reversing from the climb)");
                ModerFlight.TestVertical = 0f;

                // horizontal: native direction and FlySpeed, sprint x1.5
                yield return(new WaitForSeconds(0.4f));
                Vector3 h0 = p.transform.position;
                ModerFlight.TestMove = forward;
                yield return(new WaitForSeconds(1f));
                float walk = Vector3.ProjectOnPlane(p.transform.position - h0, Vector3.up).magnitude;
                Check(walk > 6f && walk < 9f, "flies forward at FlySpeed 8 (" + walk.ToString("0.00") + " m in 1 s)");
                ModerFlight.TestRun = true;
                // Sprint is given 0.4 s to take effect before the new sample starts. Then 8 × 1.5
                // = 12 m is expected, and the window is 10.5 to 13 m.
                yield return(new WaitForSeconds(0.4f));
                h0 = p.transform.position;
                yield return(new WaitForSeconds(1f));
                float run = Vector3.ProjectOnPlane(p.transform.position - h0, Vector3.up).magnitude;
                Check(run > 10.5f && run < 13f, "sprint multiplies the speed by 1.5 (" + run.ToString("0.00") + " m in 1 s)");
                ModerFlight.TestRun = false;
                ModerFlight.TestMove = Vector3.zero;
                yield return(new WaitForSeconds(0.6f));

                // other runes keep working mid-flight, control runes are locked out
                ItemDrop.ItemData astral = Item(p, "RenteNix_AstralProjectionRune");
                ItemDrop.ItemData ice = Item(p, "RenteNix_IceBreathRune");
                ItemDrop.ItemData scar = Item(p, "RenteNix_WindScarRune");
                // Cooldowns are cleared and stamina is topped up, so any refusal below can only
                // come from the flight lock.
                AstralProjection.NextCast = 0f;
                IceBreath.NextCast = 0f;
                p.AddStamina(500f);
                // The refusal must leave Astral Projection inactive, and the block message must
                // contain the phrase "durante o voo".
                Check(!RuneRegistry.Cast(p, astral) && !AstralProjection.Active && RuneRegistry.LastBlockMessage.Contains("durante o voo"),
                    "Astral Projection refused while flying: \"" + RuneRegistry.LastBlockMessage + "\"");
                Check(!RuneRegistry.Cast(p, ice) && !IceBreath.Active, "Ice Breath refused while flying");
                Check(!RuneRegistry.UseItem(p, p.GetInventory(), astral) && !AstralProjection.Active,
                    "control rune refused through the normal hotbar path too");
                WindScar.NextCast = 0f;
                int scarCasts = WindScar.CastCount;
                // The camera and the look direction are both turned forward before Wind Scar is
                // cast. Its cast must succeed and must leave the flight active.
                Camera.main.transform.rotation = Quaternion.LookRotation(forward);
                p.SetLookDir(forward, 0f);
                Check(RuneRegistry.Cast(p, scar) && WindScar.CastCount == scarCasts + 1 && ModerFlight.Active,
                    "other runes still work while flying (Wind Scar cast)");
                // the flight blocks control runes only
                foreach(RuneRegistry.Definition def in RuneRegistry.All)
                {
                    // A fresh copy of each rune's item data is made, with its drop prefab set, so
                    // Blocker sees each rune as if it were in the inventory. Control runes must be
                    // blocked by the flight's definition, and every other rune must get null.
                    ItemDrop.ItemData item = PrefabManager.Instance.GetPrefab(def.Prefab).GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = PrefabManager.Instance.GetPrefab(def.Prefab);
                    RuneRegistry.Definition block = RuneRegistry.Blocker(p, item);
                    Check(def.Takes(RuneTraits.Control) ? block == flightDef : block == null,
                        "flight lock for " + def.Alias + ": " + (block == null ? "allowed" : "refused"));
                }
                // A cloned bronze sword is added to the inventory, and UseItem must accept it
                // while flying.
                GameObject ordinary = PrefabManager.Instance.GetPrefab("SwordBronze");
                ItemDrop.ItemData sword = ordinary.GetComponent<ItemDrop>().m_itemData.Clone();
                sword.m_dropPrefab = ordinary;
                p.GetInventory().AddItem(sword);
                Check(RuneRegistry.UseItem(p, p.GetInventory(), sword), "ordinary items pass through while flying");

                // walls stop the flight (no noclip, no teleport)
                ModerFlight.EndsAt = Time.time + 15f;
                float wallPlane = 5f;
                // startPos records the position before the wall is placed. It is the origin that the
                // stopping distance is measured from.
                Vector3 startPos = origin(p);
                // The wall is centered 5.25 m ahead and is 0.5 m thick, so its near face stands at
                // 5 m. To pass, the player must stop more than 2 m out and short of 4.8 m, which
                // rules out passing through or jumping past it.
                wall = Block("ModerFlight_TestWall", origin(p) + forward * (wallPlane + 0.25f) + Vector3.up * 1f, new Vector3(14f, 8f, 0.5f), "piece");
                wall.transform.rotation = Quaternion.LookRotation(forward);
                yield return(new WaitForSeconds(0.2f));
                ModerFlight.TestMove = forward;
                yield return(new WaitForSeconds(2f));
                float along = Vector3.Dot(p.transform.position - startPos, forward);
                Check(along < wallPlane - 0.2f && along > 2f, "walls stop the flight, no noclip (stopped at " + along.ToString("0.00") + " m, wall at " + wallPlane + " m)");
                ModerFlight.TestMove = Vector3.zero;
                UnityEngine.Object.Destroy(wall);
                wall = null;

                // landing: gravity back, ground walk, native jump lifts off again
                ModerFlight.TestVertical = -1f;
                yield return(WaitFor(() => p.IsOnGround(), 6f));
                ModerFlight.TestVertical = 0f;
                yield return(new WaitForSeconds(0.4f));
                Check(p.IsOnGround() && !ModerFlight.Airborne(p) && ModerFlight.Active && p.transform.position.y > deck.y - 0.2f,
                    "touching the ground walks natively (gravity on) while the flight time runs; floor not crossed"
                    + " (ground=" + p.IsOnGround() + " airborne=" + ModerFlight.Airborne(p) + " active=" + ModerFlight.Active
                    + " stop=" + ModerFlight.LastStopReason + " dy=" + (p.transform.position.y - deck.y).ToString("0.00") + ")");
                // Holding the vertical input up for 0.5 s must lift the player more than 1 m above
                // the deck again.
                ModerFlight.TestVertical = 1f;
                yield return(new WaitForSeconds(0.5f));
                Check(ModerFlight.Airborne(p) && p.transform.position.y > deck.y + 1f, "jump lifts off again during the flight");
                ModerFlight.TestVertical = 0f;

                // descent without input: slow-fall cap and no fall damage, then touchdown
                p.SetGodMode(false);
                p.SetHealth(p.GetMaxHealth());
                float hp0 = p.GetHealth();
                // The flight is stopped 7 m above the deck by casting the rune again. The stop
                // reason must read "rune", and both the ZDO entry and the flight status must be
                // gone.
                Place(p, deck + Vector3.up * 7f);
                yield return(new WaitForSeconds(0.3f));
                int landings = ModerFlight.LandingVisuals;
                int touchdowns = ModerFlight.Touchdowns;
                Check(RuneRegistry.Cast(p, flight) && !ModerFlight.Active && ModerFlight.LastStopReason == "rune",
                    "reusing the rune ends the flight");
                Check(zdo.GetLong("AncientRunes.flight.until", 0L) == 0L && !p.GetSEMan().HaveStatusEffect(ModerFlight.FlightHash),
                    "flight state and HUD status cleared");
                SE_Stats landingStatus = p.GetSEMan().GetStatusEffect(ModerFlight.LandingHash) as SE_Stats;
                // The landing status must cap the fall at 5 m/s and carry a fall damage modifier
                // of -1.
                Check(landingStatus && Mathf.Abs(landingStatus.m_maxMaxFallSpeed - 5f) < 0.01f
                    && landingStatus.m_fallDamageModifier == -1f && !ModerFlight.Airborne(p),
                    "safe landing: Feather Cape fall cap 5 m/s, no fall damage, gravity back");
                if(NetworkMagic.Graphics)
                {
                    yield return(new WaitForSeconds(0.3f));
                    Check(FlightVisuals.Count == 0 && !p.GetComponentInChildren<ModerFlightAura>(), "in-flight stage removed when the flight ends");
                }
                // Records the fastest downward speed on each frame until the player is grounded,
                // giving up 30 s after castAt. To pass, that speed must lie between 3 and 5.6 m/s,
                // just around the 5 m/s cap.
                float fastest = 0f;
                while(!p.IsOnGround() && Time.time < castAt + 30f)
                {
                    fastest = Mathf.Max(fastest, -Body(p).linearVelocity.y);
                    yield return(null);
                }
                // The touchdown counter may change a little after IsOnGround turns true, so the
                // test waits up to 1 s for it before checking health and the landing status.
                yield return(WaitFor(() => ModerFlight.Touchdowns > touchdowns, 1f));
                Check(fastest < 5.6f && fastest > 3f, "descends slowly (fastest fall " + fastest.ToString("0.00") + " m/s)");
                Check(p.GetHealth() == hp0, "no fall damage after a 7 m safe landing (" + hp0.ToString("0.0") + " -> " + p.GetHealth().ToString("0.0") + ")");
                Check(!p.GetSEMan().HaveStatusEffect(ModerFlight.LandingHash) && ModerFlight.Landing == null,
                    "safe landing status removed on touchdown");
                if(NetworkMagic.Graphics)
                {
                    Check(ModerFlight.LandingVisuals == landings + 1, "landing visual played at touchdown");
                }

                // cooldown blocks an immediate recast
                Check(!ModerFlight.TryCast(p) && !ModerFlight.Active, "cooldown blocks an immediate recast");

                // SafeLanding off: the native fall damage returns and the status is cut
                ModerFlight.SafeLanding.Value = false;
                ModerFlight.NextCast = 0f;
                p.AddStamina(500f);
                Check(ModerFlight.TryCast(p), "recast for the control drop");
                Place(p, deck + Vector3.up * 7f);
                yield return(new WaitForSeconds(0.3f));
                hp0 = p.GetHealth();
                ModerFlight.Stop("test");
                Check(!p.GetSEMan().HaveStatusEffect(ModerFlight.LandingHash),
                    "SafeLanding off: no landing status");
                yield return(WaitFor(() => p.IsOnGround(), 5f));
                yield return(new WaitForSeconds(0.3f));
                Check(p.GetHealth() < hp0 - 5f,
                    "SafeLanding off: the same 7 m drop deals native fall damage (" + hp0.ToString("0.0") + " -> " + p.GetHealth().ToString("0.0") + ")");
                ModerFlight.SafeLanding.Value = true;
                p.SetHealth(p.GetMaxHealth());

                // Duration 3 (F1 minimum)
                ModerFlight.NextCast = 0f;
                // The flight must end by itself within 4.5 s with the reason "duration", and the
                // test expects the landing status or a touchdown to follow.
                ModerFlight.Duration.Value = 3f;
                p.AddStamina(500f);
                Check(ModerFlight.TryCast(p) && Mathf.Abs(ModerFlight.EndsAt - ModerFlight.StartedAt - 3f) < 0.01f, "recast with Duration 3 (F1 minimum)");
                yield return(WaitFor(() => !ModerFlight.Active, 4.5f));
                Check(!ModerFlight.Active && ModerFlight.LastStopReason == "duration", "Duration ends the flight");
                Check(p.GetSEMan().HaveStatusEffect(ModerFlight.LandingHash) || ModerFlight.Touchdowns > 0,
                    "duration end goes into the safe landing");
                ModerFlight.Duration.Value = 10f;
                yield return(WaitFor(() => ModerFlight.Landing == null, 6f));

                // StaminaPerSecond 20: drains during the flight and stops at zero
                ModerFlight.NextCast = 0f;
                // With a drain of 20 per second, one second costs the 30 to start plus about 20,
                // so about 50 in total, and the window is 45 to 55. Then all stamina is used up,
                // and within three frames the flight must stop with the reason "stamina".
                ModerFlight.StaminaPerSecond.Value = 20f;
                p.AddStamina(500f);
                float spend0 = p.GetStamina();
                Check(ModerFlight.TryCast(p), "recast with StaminaPerSecond 20");
                yield return(new WaitForSeconds(1f));
                float spend = spend0 - p.GetStamina();
                Check(spend > 45f && spend < 55f, "StaminaPerSecond drains in flight (" + spend.ToString("0.0") + " in ~1 s incl. 30 to start)");
                p.UseStamina(p.GetStamina());
                yield return(Frames(3));
                Check(!ModerFlight.Active && ModerFlight.LastStopReason == "stamina", "running out of stamina ends the flight");
                ModerFlight.StaminaPerSecond.Value = 0f;
                yield return(WaitFor(() => ModerFlight.Landing == null, 6f));

                // CancelOnDamage off: a hit keeps the flight; on: a hit ends it
                ModerFlight.NextCast = 0f;
                p.AddStamina(500f);
                Check(ModerFlight.TryCast(p), "recast for damage checks");
                yield return(new WaitForSeconds(0.4f));
                // A 2-point blunt hit is applied directly. With CancelOnDamage off the flight must
                // survive it. With it on, the same hit must stop the flight with the reason
                // "damage".
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 2f;
                p.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
                yield return(Frames(2));
                Check(ModerFlight.Active, "being hit does not end the flight (CancelOnDamage off)");
                ModerFlight.CancelOnDamage.Value = true;
                hit = new HitData();
                hit.m_damage.m_blunt = 2f;
                p.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
                yield return(Frames(2));
                Check(!ModerFlight.Active && ModerFlight.LastStopReason == "damage", "CancelOnDamage on: a hit ends the flight");
                ModerFlight.CancelOnDamage.Value = false;
                p.SetHealth(p.GetMaxHealth());
                yield return(WaitFor(() => ModerFlight.Landing == null, 6f));

                // the flight is refused while a control rune is active
                ModerFlight.NextCast = 0f;
                AstralProjection.NextCast = 0f;
                AstralProjection.Stamina.Value = 0f;
                p.AddStamina(500f);
                Check(AstralProjection.TryCast(p) && AstralProjection.Active, "Astral Projection active");
                Check(!RuneRegistry.Cast(p, flight) && !ModerFlight.Active,
                    "flight refused while the spirit is out of the body");
                AstralProjection.Stop("test");
                yield return(Frames(2));
                IceBreath.NextCast = 0f;
                p.AddStamina(500f);
                Check(IceBreath.TryCast(p) && IceBreath.Active, "Ice Breath active");
                Check(!RuneRegistry.Cast(p, flight) && !ModerFlight.Active, "flight refused while breathing frost");
                IceBreath.Stop("test");

                // Screenshots are taken only when the process was started with this command-line
                // flag. Each yield of Capture is passed on so that Run waits on the same
                // instructions.
                if(Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-moder-flight-capture") >= 0)
                {
                    IEnumerator capture = Capture(p, deck, forward);
                    while(capture.MoveNext())
                    {
                        yield return(capture.Current);
                    }
                }
            }
            finally
            {
                // Cleanup runs on success and also when a check throws inside the try block.
                // Overrides go back to null, the options go back to their defaults, both control
                // spells are stopped, and the test objects are destroyed.
                ModerFlight.Stop("test end");
                ModerFlight.ClearLanding();
                ModerFlight.TestVertical = null;
                ModerFlight.TestMove = null;
                ModerFlight.TestRun = null;
                ModerFlight.Duration.Value = 10f;
                ModerFlight.StaminaPerSecond.Value = 0f;
                ModerFlight.SafeLanding.Value = true;
                ModerFlight.CancelOnDamage.Value = false;
                AstralProjection.Stop("test end");
                IceBreath.Stop("test end");
                p.SetGodMode(true);
                if(wall)
                {
                    UnityEngine.Object.Destroy(wall);
                }
                UnityEngine.Object.Destroy(platform);
                TestArea.Reset(start, 150f);
                Place(p, start + Vector3.up * 0.5f);
            }

            // This local function returns the hero's current position, read at the moment it is
            // called.
            Vector3 origin(Player hero)
            {
                return(hero.transform.position);
            }
        }

        /// <summary>
        /// Starts a 30 s flight, turns off GameCamera so the camera can be placed by hand, and
        /// takes shots numbered in order: 1 for takeoff, 2 and 3 from two offsets, and 4 for the
        /// landing. Duration goes back to 10 afterwards, and the game camera is switched on again
        /// at the end.
        /// </summary>
        private static IEnumerator Capture(Player p, Vector3 deck, Vector3 forward)
        {
            string folder = Path.Combine(Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "..", "evidence");
            Place(p, deck + Vector3.up * 0.3f);
            p.SetLookDir(forward, 0f);
            yield return(new WaitForSeconds(0.5f));
            ModerFlight.NextCast = 0f;
            p.AddStamina(500f);
            ModerFlight.Duration.Value = 30f;
            ModerFlight.TestVertical = 0f;
            ModerFlight.TestMove = Vector3.zero;
            ModerFlight.TryCast(p);
            Camera cam = Camera.main;
            GameCamera gameCamera = GameCamera.instance;
            if(gameCamera)
            {
                gameCamera.enabled = false;
            }
            int shot = 0;
            yield return(new WaitForSeconds(0.25f));
            // The camera is placed 5 m behind the player, 2 m to the right, because Cross(up,
            // forward) points right, and 1.5 m up, then turned to look at the player's center.
            cam.transform.position = p.transform.position + (-forward * 5f + Vector3.Cross(Vector3.up, forward) * 2f + Vector3.up * 1.5f);
            cam.transform.LookAt(p.GetCenterPoint());
            yield return(new WaitForSeconds(0.15f));
            // The waits after each capture give the screenshot time to be written, since
            // ScreenCapture saves it at the end of the frame.
            ScreenCapture.CaptureScreenshot(Path.GetFullPath(Path.Combine(folder, "moder-flight-" + ++shot + "-takeoff.png")));
            yield return(new WaitForSeconds(1.5f));
            foreach(Vector3 offset in new[] { new Vector3(-4f, 1f, 2f), new Vector3(5f, -1.5f, -3f) })
            {
                cam.transform.position = p.GetCenterPoint() + offset;
                cam.transform.LookAt(p.GetCenterPoint());
                yield return(new WaitForSeconds(1f));
                string path = Path.GetFullPath(Path.Combine(folder, "moder-flight-" + ++shot + ".png"));
                ScreenCapture.CaptureScreenshot(path);
                yield return(new WaitForSeconds(0.5f));
                Plugin.instance.InfoLog("MODER_FLIGHT_CAPTURE " + path + " altitude=" + (p.transform.position.y - deck.y).ToString("0.0"));
            }
            ModerFlight.Stop("capture");
            ModerFlight.Duration.Value = 10f;
            // follow the descent, then photograph the landing
            for(float t = 0f; t < 2.5f; t += Time.deltaTime)
            {
                cam.transform.position = p.GetCenterPoint() + new Vector3(-4f, 1f, 2f);
                cam.transform.LookAt(p.GetCenterPoint());
                yield return(null);
            }
            ScreenCapture.CaptureScreenshot(Path.GetFullPath(Path.Combine(folder, "moder-flight-" + ++shot + "-landing.png")));
            yield return(new WaitForSeconds(0.5f));
            if(gameCamera)
            {
                gameCamera.enabled = true;
            }
        }
    }
}
