/*
 * Runs an in-game self-test of the tectonic spike spell and logs every step as a pass or fail
 * line. Run waits for the player to be free, then checks registration, materials and effect
 * stages. It builds a floating platform with a step and a cliff and checks the wave's path on it.
 * It then casts on spawned creatures, checks damage, launching, visuals and cooldown, and always
 * clears the world afterwards. With a command-line flag, Capture and Lineup then stage scenes and
 * save PNG shots through Shot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenteNix.Test.PresetVfx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNix.Test
{
    internal static class TectonicSpikeTest
    {
        /// <summary>
        /// Throws on failure, which ends the Run coroutine at that check; any failure inside Run's
        /// try block still runs its finally cleanup.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception("TECTONIC_SPIKE_FAIL " + what);
            }

            Plugin.instance.InfoLog("TECTONIC_SPIKE_PASS " + what);
        }

        /// <summary>
        /// Moves the player by both transform and rigidbody, so physics does not pull the body back
        /// to the old spot. Clearing the velocity stops a fall or slide from carrying over to the
        /// new place.
        /// </summary>
        private static void Place(Player p, Vector3 at)
        {
            p.transform.position = at;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// TryGetValue leaves count at 0 for a stage that has never played, so a missing key reads
        /// as zero bursts and before/after deltas still work.
        /// </summary>
        private static int Bursts(string stage)
        {
            TectonicSpike.StageBursts.TryGetValue(stage, out int count);
            return count;
        }

        /// <summary>
        /// Test geometry is a plain cube on the "terrain" layer, the same layer as the world's
        /// ground; the caller owns the returned object and must destroy it.
        /// </summary>
        private static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.layer = LayerMask.NameToLayer("terrain");
            box.transform.position = center;
            box.transform.localScale = size;
            return box;
        }

        /// <summary>
        /// Diagnostics only: nothing is checked here, and without a ZNetScene it logs nothing.
        /// </summary>
        private static void Inventory()
        {
            if (!ZNetScene.instance)
            {
                return;
            }
            string[] keys = { "rock", "stone", "dust", "stomp", "debris", "ground", "quake", "slam", "pickaxe", "sledge" };
            // Lists every registered prefab whose name has a vfx_, sfx_ or fx_ prefix and contains
            // one of the keywords in any case, sorted by name for a stable log.
            List<string> candidates = ZNetScene.instance.m_prefabs.Where(g => g).Select(g => g.name)
                .Where(n => (n.StartsWith("vfx_") || n.StartsWith("sfx_") || n.StartsWith("fx_"))
                            && keys.Any(k => n.ToLowerInvariant().Contains(k)))
                .OrderBy(n => n).ToList();
            Plugin.instance.InfoLog("TECTONIC_SPIKE_NATIVE_CANDIDATES " + string.Join(",", candidates));
            foreach (string name in new[] { "vfx_RockHit", "vfx_RockDestroyed", "vfx_RockDestroyed_large",
                     "vfx_gdking_stomp", "vfx_troll_groundslam", "vfx_lox_groundslam", "vfx_bjorn_groundslam",
                     "vfx_seekerbrute_groundslam", "fx_QueenPierceGround", "fx_goblinbrute_groundslam",
                     "vfx_sledge_hit", "vfx_stonegolem_attack_hit", "sfx_rock_hit", "sfx_rock_destroyed",
                     "sfx_gdking_stomp", "sfx_moleman_stonedust", "sfx_stonegolem_spikeattack_trailon",
                     "sfx_stonegolem_attack_hit", "sfx_sledge_hit", "sfx_pickaxe_hit", "sfx_rock_wall_crumble",
                     "sfx_jotunwarrior_impact_ground" })
            {
                // A name that is not registered is logged as missing rather than failing the test.
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (!prefab)
                {
                    Plugin.instance.InfoLog("TECTONIC_SPIKE_NATIVE " + name + " missing");
                    continue;
                }
                // Counts component types across the whole hierarchy, inactive parts included; a
                // type that appears three times is written as e.g. ParticleSystemx3, and a single
                // one has no suffix.
                string comps = string.Join("|", prefab.GetComponentsInChildren<Component>(true)
                    .Select(c => c.GetType().Name).GroupBy(x => x)
                    .Select(x => x.Key + (x.Count() > 1 ? "x" + x.Count() : "")));
                // Each particle system is summarised as name, start colour, material name (or
                // "-"), maximum start lifetime and maximum start size.
                string particles = string.Join(";", prefab.GetComponentsInChildren<ParticleSystem>(true).Select(x =>
                {
                    ParticleSystemRenderer r = x.GetComponent<ParticleSystemRenderer>();
                    return x.name + ":" + x.main.startColor.color.ToString("F2") + ":"
                           + (r && r.sharedMaterial ? r.sharedMaterial.name : "-")
                           + ":life" + x.main.startLifetime.constantMax.ToString("0.0")
                           + ":size" + x.main.startSize.constantMax.ToString("0.0");
                }));
                ZSFX sfx = prefab.GetComponentInChildren<ZSFX>(true);
                string clips = sfx && sfx.m_audioClips != null
                    ? string.Join("/", sfx.m_audioClips.Where(c => c).Select(c => c.name))
                    : "";
                Plugin.instance.InfoLog("TECTONIC_SPIKE_NATIVE " + name + " comps=" + comps + " particles=" + particles
                                        + " clips=" + clips);
            }
        }

        /// <summary>
        /// Renders the camera once into an off-screen 1280x720 texture and writes it to file as
        /// PNG.
        /// </summary>
        private static void Shot(Camera cam, string file)
        {
            RenderTexture target = new RenderTexture(1280, 720, 24);
            RenderTexture previousTarget = cam.targetTexture;
            cam.targetTexture = target;
            cam.Render();
            RenderTexture previousActive = RenderTexture.active;
            // ReadPixels copies from the active render texture, so the target must be made active
            // before the read; the camera target and the active texture are both put back before
            // the file write.
            RenderTexture.active = target;
            Texture2D image = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0f, 0f, 1280f, 720f), 0, 0);
            image.Apply();
            cam.targetTexture = previousTarget;
            RenderTexture.active = previousActive;
            File.WriteAllBytes(file, image.EncodeToPNG());
            // Both temporary textures are destroyed after each shot, so repeated captures do not
            // pile up GPU memory.
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(image);
        }

        /// <summary>
        /// Entry coroutine for the whole test; the player must be in a world with ZNetScene and
        /// ObjectDB loaded.
        /// </summary>
        internal static IEnumerator Run(Player p)
        {
            // The loop waits at most 10 seconds for the player to leave an attack, attachment,
            // cutscene or teleport, then goes on anyway.
            float deadline = Time.time + 10f;
            
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting())
                   && Time.time < deadline)
            {
                yield return null;
            }
            Check(TectonicSpike.Ready, "registered");
            GameObject item = PrefabManager.Instance.GetPrefab("RenteNix_TectonicSpikeRune");
            // The rune item must exist as a prefab and be accepted both by the hotbar and, by
            // default, by the rune bag.
            Check(item != null && RuneHotbar.Supported(item.GetComponent<ItemDrop>().m_itemData),
                  "hotbar support");
            Check(RuneBag.Accepts(item.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");
            // The launch status effect must be registered under LaunchHash and be of the marker
            // type.
            Check(ObjectDB.instance.GetStatusEffect(TectonicSpike.LaunchHash) is TectonicSpikeLaunchMarker,
                  "launch marker registered (never added)");
            Inventory();
            // Resolve must run before the stone material, rock source, eruption effects and native
            // effect report are read below.
            TectonicSpike.Resolve();
            Plugin.instance.InfoLog("TECTONIC_SPIKE_NATIVES_USED " + TectonicSpike.NativeFxReport);
            Check(TectonicSpike.RockMaterial != null, "stone material resolved (" + TectonicSpike.RockSource + ")");
            Material rock = TectonicSpike.RockMaterial;
            Shader sh = rock.shader;
            List<string> props = new List<string>();
            // Logs every shader property of the resolved stone material with its value, formatted
            // by type: colour, texture name or "-", vector, or a float for every other type.
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string pn = sh.GetPropertyName(i);
                ShaderPropertyType pt = sh.GetPropertyType(i);
                props.Add(pn + "=" + (pt == ShaderPropertyType.Color ? rock.GetColor(pn).ToString("F2")
                          : pt == ShaderPropertyType.Texture ? (rock.GetTexture(pn) != null ? rock.GetTexture(pn).name : "-")
                          : pt == ShaderPropertyType.Vector ? rock.GetVector(pn).ToString("F2")
                          : rock.GetFloat(pn).ToString("0.###")));
            }
            Plugin.instance.InfoLog("TECTONIC_SPIKE_STONE_PROPS " + string.Join(" ", props)
                                    + " keywords=" + string.Join(",", rock.shaderKeywords));
            // Logs facts about a native mountain rock mesh for comparison; it is skipped when the
            // prefab or its mesh cannot be found, and the colour average is only computed when the
            // mesh is readable and has colours.
            GameObject rockPrefab = ZNetScene.instance.GetPrefab("rock1_mountain");
            MeshFilter rockFilter = rockPrefab ? rockPrefab.GetComponentInChildren<MeshFilter>(true) : null;
            Mesh src = rockFilter ? rockFilter.sharedMesh : null;
            if (src != null)
            {
                Plugin.instance.InfoLog("TECTONIC_SPIKE_STONE_MESH readable=" + src.isReadable
                                        + " verts=" + src.vertexCount + " attrs="
                                        + string.Join(",", src.GetVertexAttributes().Select(
                                              x => x.attribute + ":" + x.dimension))
                                        + (src.isReadable && src.colors.Length > 0
                                            ? " colorAvg=" + new Color(
                                                  src.colors.Average(c => c.r), src.colors.Average(c => c.g),
                                                  src.colors.Average(c => c.b), src.colors.Average(c => c.a)).ToString("F2")
                                            : "") + " scale=" + rockFilter.transform.lossyScale);
            }
            // A rock source name starting with "fallback" means no native rock material was found,
            // which fails the test.
            Check(!TectonicSpike.RockSource.StartsWith("fallback"), "stone material is a native rock material");
            Check(TectonicSpike.EruptFx != null && TectonicSpike.EruptFx.Length > 0, "native eruption dust found");
            foreach (string stage in new[] { "TectonicSpikeCast", "TectonicSpikeErupt",
                     "TectonicSpikeRetract", "TectonicSpikeImpact" })
            {
                // With graphics on, Play must succeed exactly when a custom preset exists for the
                // stage; headless, any result passes.
                bool custom = CombustionPreset.HasCustom(stage);
                bool played = CombustionPreset.Play(p.transform.position, stage);
                Check(played == custom || !NetworkMagic.Graphics,
                      "effect stage accepted with " + (custom ? "the user's custom preset " : "default ") + stage);
            }
            // HeightAt is the rock's normalised height over its life: 0 at both ends, fully out
            // (1) at 0.35 and still at 1 at 0.45.
            Check(TectonicSpike.HeightAt(0f) == 0f && TectonicSpike.HeightAt(1f) == 0f
                  && Mathf.Approximately(TectonicSpike.HeightAt(0.35f), 1f)
                  && Mathf.Approximately(TectonicSpike.HeightAt(0.45f), 1f),
                  "rock timeline: buried, out, hold, buried again");

            bool rising = true;
            // Samples in 0.01 steps with a 0.00001 tolerance: from 0.01 up to 0.35 no step may go
            // down, and from 0.5 to 0.99 no step may go up.
            for (float f = 0.01f; f < 0.35f; f += 0.01f)
            {
                if (TectonicSpike.HeightAt(f + 0.01f) < TectonicSpike.HeightAt(f) - 0.00001f)
                {
                    rising = false;
                }
            }
            bool falling = true;
            for (float f = 0.5f; f < 0.99f; f += 0.01f)
            {
                if (TectonicSpike.HeightAt(f + 0.01f) > TectonicSpike.HeightAt(f) + 0.00001f)
                {
                    falling = false;
                }
            }
            Check(rising && falling, "each rock only rises, then only sinks");
            Vector3 start0 = p.transform.position;
            // Clears the area around the player within 150 m before the test stage is built.
            TestArea.Reset(start0, 150f);
            // Forward is the look direction flattened onto the ground; a look straight up or down
            // gives near zero length, so world forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.1f)
            {
                forward = Vector3.forward;
            }
            // Cross(up, forward) is the horizontal right of forward in Unity's left-handed axes;
            // for forward (0,0,1) it gives (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // The stage floats 80 m above the player. The platform box is 1 m thick and centred
            // 0.5 m below deck, so its top is exactly at deck height.
            Vector3 deck = start0 + Vector3.up * 80f;
            ClutterSystem cs = ClutterSystem.instance;
            // Clutter is switched off during the test and put back to its earlier state in the
            // finally block.
            bool clutter = cs && cs.enabled;

            if (cs)
            {
                cs.enabled = false;
            }
            List<GameObject> placed = new List<GameObject>();
            placed.Add(Box("TectonicSpike_TestPlatform", deck - Vector3.up * 0.5f, new Vector3(80f, 1f, 80f)));
            placed[0].transform.rotation = Quaternion.LookRotation(forward);
            // The wave starts 10 m behind the deck centre, so a 24 m wave along forward stays on
            // the 80 m platform.
            Vector3 origin = deck - forward * 10f;
            // The step is 1.2 m tall and its top is at deck + 1.2. Turned like the platform, its
            // 20 m width runs along right, covering 12 m to 32 m right of origin, so a wave aimed
            // right climbs it part way.
            GameObject step = Box("TectonicSpike_TestStep", origin + right * 22f + Vector3.up * 0.6f,
                                  new Vector3(20f, 1.2f, 10f));
            step.transform.rotation = Quaternion.LookRotation(forward);
            step.transform.position = origin + right * 22f + Vector3.up * 0.6f;
            placed.Add(step);
            // The cliff is 4 m tall and covers 8 m to 20 m left of origin, too high for the wave
            // to climb, so a wave aimed left must stop in front of it.
            GameObject cliff = Box("TectonicSpike_TestCliff", origin - right * 14f + Vector3.up * 2f,
                                   new Vector3(12f, 4f, 10f));
            cliff.transform.rotation = Quaternion.LookRotation(forward);
            placed.Add(cliff);
            try
            {
                // Waiting one frame and one physics step lets the new boxes take part in physics
                // queries before the path is probed.
                yield return null;
                yield return new WaitForFixedUpdate();
                // The caster stands 2 m behind the wave origin, so the player is not on the line
                // of rocks.
                Place(p, origin - forward * 2f + Vector3.up * 0.3f);
                // Seed 1234 is used again for the twin path and for the real cast below, so all
                // three must match.
                List<TectonicSpike.Spot> path1 = TectonicSpike.Path(origin, forward, 1234);
                Check(path1.Count == TectonicSpike.MaxRocks && path1.Count == 12,
                      "twelve rocks by default (" + path1.Count + ")");
                // spacing0 is the time between two rocks, distance over speed; for example 2 m at
                // 20 m/s gives 0.1 s, so rock 3 starts at 0.3 s.
                float spacing0 = TectonicSpike.Spacing.Value / TectonicSpike.WaveSpeed.Value;
                bool spaced = true;
                bool onDeck = true;
                float rightmost = 0f;
                float leftmost = 0f;
                for (int a = 0; a < path1.Count; a++)
                {
                    if (Mathf.Abs(path1[a].Delay - a * spacing0) > 0.0001f)
                    {
                        spaced = false;
                    }
                    if (Mathf.Abs(path1[a].Pos.y - deck.y) > 0.05f)
                    {
                        onDeck = false;
                    }
                    // Lateral is the signed sideways offset from the centre line: rightmost keeps the
                    // largest value to the right and leftmost the largest to the left, both
                    // starting at 0.
                    float lateral = Vector3.Dot(path1[a].Pos - origin, right);
                    rightmost = Mathf.Max(rightmost, lateral);
                    leftmost = Mathf.Min(leftmost, lateral);
                }
                Check(spaced, "each rock starts " + spacing0.ToString("0.000")
                      + "s after the previous one (spacing / speed)");
                Check(onDeck, "rocks sit on the ground");
                // Both offsets must stay within SerpentWidth, with 0.001 m of slack. Their total
                // span must exceed 0.5 m, so a straight line fails this check.
                Check(rightmost <= TectonicSpike.SerpentWidth.Value + 0.001f
                      && leftmost >= -TectonicSpike.SerpentWidth.Value - 0.001f && rightmost - leftmost > 0.5f,
                      "serpentine sway within " + TectonicSpike.SerpentWidth.Value + " m ("
                      + leftmost.ToString("0.00") + ".." + rightmost.ToString("0.00") + ")");
                // Reach is how far the last rock lies ahead of origin, measured along forward
                // only.
                float reach = Vector3.Dot(path1[path1.Count - 1].Pos - origin, forward);
                Check(reach <= TectonicSpike.Range.Value + 0.001f,
                      "the wave stays within the range (" + reach.ToString("0.0") + " m)");
                List<TectonicSpike.Spot> twin = TectonicSpike.Path(origin, forward, 1234);
                List<TectonicSpike.Spot> other = TectonicSpike.Path(origin, forward, 99);
                Check(twin.Select(s => s.Pos).SequenceEqual(path1.Select(s => s.Pos))
                      && twin.Select(s => s.Height).SequenceEqual(path1.Select(s => s.Height)),
                      "same origin, direction and seed give the same wave (every client)");
                Check(!other.Select(s => s.Pos).SequenceEqual(path1.Select(s => s.Pos)), "another seed gives another sway");
                // Aimed right, the path crosses onto the 1.2 m step, so some rocks must sit on the
                // step top and some on the deck, with all 12 kept.
                List<TectonicSpike.Spot> up = TectonicSpike.Path(origin, right, 7);
                Check(up.Any(s => Mathf.Abs(s.Pos.y - (deck.y + 1.2f)) < 0.05f)
                      && up.Any(s => Mathf.Abs(s.Pos.y - deck.y) < 0.05f) && up.Count == 12,
                      "the wave climbs a 1.2 m step and keeps following the ground");
                // Aimed left, the path must end early in front of the cliff, with at least one
                // rock and every rock still at deck height.
                List<TectonicSpike.Spot> down = TectonicSpike.Path(origin, -right, 7);
                Check(down.Count > 0 && down.Count < 12 && down.All(s => Mathf.Abs(s.Pos.y - deck.y) < 0.05f),
                      "a 4 m cliff stops the wave (" + down.Count + " rocks)");

                // Config values are changed live and written back to 24, 12 and 0.8 straight after
                // each check; the later steps assume these values.
                TectonicSpike.Range.Value = 10f;
                Check(TectonicSpike.Path(origin, forward, 1).Count == 5,
                      "Range from F1 shortens the wave");
                TectonicSpike.Range.Value = 24f;
                TectonicSpike.Rocks.Value = 3;
                Check(TectonicSpike.Path(origin, forward, 1).Count == 3, "Rocks from F1 limits the count");
                TectonicSpike.Rocks.Value = 12;
                TectonicSpike.SerpentWidth.Value = 0f;
                Check(TectonicSpike.Path(origin, forward, 5).All(s => Mathf.Abs(Vector3.Dot(s.Pos - origin, right)) < 0.001f),
                      "SerpentWidth 0 makes a straight line");
                TectonicSpike.SerpentWidth.Value = 0.8f;
                // Targets on the line: an enemy at 5 m, an ally at 8 m, an enemy at 12 m and a
                // boss at 16 m. Off the line are a creature 5 m to the side at 10 m and one at 30
                // m, beyond the 24 m range.
                Character foe1 = TestArea.Spawn(origin + forward * 5f + Vector3.up * 0.2f, false, true);
                Character ally = TestArea.Spawn(origin + forward * 8f + Vector3.up * 0.2f, true, true);
                Character foe2 = TestArea.Spawn(origin + forward * 12f + Vector3.up * 0.2f, false, true);
                Character side = TestArea.Spawn(origin + forward * 10f + right * 5f + Vector3.up * 0.2f, false, true);
                Character boss = TestArea.Spawn(origin + forward * 16f + Vector3.up * 0.2f, false, true);
                boss.m_boss = true;
                Character beyond = TestArea.Spawn(origin + forward * 30f + Vector3.up * 0.2f, false, true);
                // Half a second lets the spawned creatures settle before health and height are
                // read.
                yield return new WaitForSeconds(0.5f);
                Character[] all = { foe1, ally, foe2, side, boss, beyond };
                Dictionary<Character, float> hp0 = all.ToDictionary(c => c, c => c.GetHealth());
                Dictionary<Character, float> top0 = all.ToDictionary(c => c, c => c.transform.position.y);
                // top1 starts equal to top0 and is raised each frame to the highest height seen,
                // so top1 minus top0 is each creature's peak rise.
                Dictionary<Character, float> top1 = all.ToDictionary(c => c, c => c.transform.position.y);
                float hp1 = p.GetHealth();
                // Every counter is read before the cast and later compared as a difference, so
                // earlier casts in the same session do not matter.
                int hits0 = TectonicSpike.Hits;
                int launches0 = TectonicSpike.Launches;
                int shown0 = TectonicSpike.RocksShown;
                int erupted0 = TectonicSpike.RocksErupted;
                int visuals0 = TectonicSpike.ImpactVisuals;
                int erupt0 = Bursts("TectonicSpikeErupt");
                int retract0 = Bursts("TectonicSpikeRetract");
                int cast0 = Bursts("TectonicSpikeCast");
                int impact0 = Bursts("TectonicSpikeImpact");
                TectonicWave wave = TectonicSpike.Cast(p, origin, forward, 1234, null);
                int rocksInPath = wave.Count;
                int maxLive = 0;
                bool foundNetView = false;
                bool shownCollider = false;
                // The watch lasts until the last rock has started (count times spacing), plus one
                // full rock life, plus 2 s of margin.
                float finish = Time.time + rocksInPath * spacing0 + TectonicSpike.RockSeconds.Value + 2f;
                while (Time.time < finish)
                {
                    maxLive = Mathf.Max(maxLive, TectonicSpike.LiveRocks);
                    // Every live rock object is searched, inactive children included; any collider
                    // or ZNetView found on one fails the visual-only check later.
                    foreach (TectonicRock liveRock in UnityEngine.Object.FindObjectsByType<TectonicRock>(
                                 FindObjectsSortMode.None))
                    {
                        if (liveRock.GetComponentsInChildren<Collider>(true).Length > 0)
                        {
                            shownCollider = true;
                        }
                        if (liveRock.GetComponentInChildren<ZNetView>(true))
                        {
                            foundNetView = true;
                        }
                    }
                    foreach (Character a in all)
                    {
                        // A creature destroyed during the wave is skipped by Unity's null check
                        // and keeps its last recorded peak.
                        if (a)
                        {
                            top1[a] = Mathf.Max(top1[a], a.transform.position.y);
                        }
                    }
                    yield return null;
                }
                foreach (Character c in all)
                {
                    // Short labels e1, e2, ally, boss, side and beyond tie each log line to its
                    // spawn spot.
                    Plugin.instance.InfoLog("TECTONIC_SPIKE_TARGET "
                        + (c == foe1 ? "e1" : c == foe2 ? "e2" : c == ally ? "ally"
                           : c == boss ? "boss" : c == side ? "side" : "beyond")
                        + " lost=" + (hp0[c] - c.GetHealth()).ToString("0.00")
                        + " rise=" + (top1[c] - top0[c]).ToString("0.00"));
                }
                // Exactly three hits are expected: the two enemies and the boss; the ally, the
                // creature off the line and the one past range must not be hit.
                Check(TectonicSpike.Hits == hits0 + 3,
                      "three hits: two enemies and the boss on the line (" + (TectonicSpike.Hits - hits0) + ")");
                float foeLost = hp0[foe1] - foe1.GetHealth();
                float foeLost2 = hp0[foe2] - foe2.GetHealth();
                float bossLost = hp0[boss] - boss.GetHealth();
                // The two enemies must lose almost the same health, within 0.5, which fails if one
                // of them was hit twice.
                Check(foeLost > 1f && foeLost2 > 1f && Mathf.Abs(foeLost - foeLost2) < 0.5f,
                      "each enemy hurt exactly once (" + foeLost.ToString("0.0") + " / " + foeLost2.ToString("0.0") + ")");
                Check(bossLost > 1f && Mathf.Abs(bossLost - foeLost) < 0.5f,
                      "the boss takes the same damage (" + bossLost.ToString("0.0") + ")");
                Check(top1[foe1] - top0[foe1] > 1f && top1[foe2] - top0[foe2] > 1f,
                      "enemies thrown up into the air (" + (top1[foe1] - top0[foe1]).ToString("0.0") + " m, "
                      + (top1[foe2] - top0[foe2]).ToString("0.0") + " m)");
                // Only the two enemies count as launches, and the boss may rise less than 0.3 m.
                Check(top1[boss] - top0[boss] < 0.3f && TectonicSpike.Launches == launches0 + 2,
                      "the boss is never thrown, only hurt");
                Check(ally.GetHealth() == hp0[ally] && side.GetHealth() == hp0[side] && beyond.GetHealth() == hp0[beyond]
                      && p.GetHealth() >= hp1 - 0.01f,
                      "tamed ally, creature off the line, creature beyond the range and the caster untouched (caster "
                      + hp1.ToString("0.0") + " -> " + p.GetHealth().ToString("0.0") + ")");
                Check(TectonicSpike.RocksErupted == erupted0 + rocksInPath, "every rock of the path erupted");
                if (NetworkMagic.Graphics)
                {
                    Check(TectonicSpike.RocksShown == shown0 + rocksInPath,
                          "one visible rock per spot (" + rocksInPath + ")");
                    // At most about one rock life divided by spacing can overlap, plus one; e.g. a
                    // 1 s life with 0.1 s spacing allows up to 11 live rocks.
                    Check(maxLive >= 2 && maxLive <= Mathf.CeilToInt(TectonicSpike.RockSeconds.Value / spacing0) + 1,
                          "rocks rise and sink in sequence, a few at a time (max " + maxLive + " together)");
                    // With graphics on, the cast stage plays once, erupt and retract play once per
                    // rock, and impact plays once per hit, three in all.
                    Check(Bursts("TectonicSpikeCast") == cast0 + 1 && Bursts("TectonicSpikeErupt") == erupt0 + rocksInPath
                          && Bursts("TectonicSpikeRetract") == retract0 + rocksInPath
                          && Bursts("TectonicSpikeImpact") == impact0 + 3,
                          "stages played: cast once, erupt and retract per rock, impact per hit");
                }
                else
                {
                    // Headless, no rock is shown and no impact visual is counted, yet the hit
                    // check above still holds.
                    Check(TectonicSpike.RocksShown == shown0 && maxLive == 0
                          && TectonicSpike.ImpactVisuals == visuals0,
                          "headless shows nothing but still decides the hits");
                }
                Check(!shownCollider && !foundNetView,
                      "rocks are visual only: no collider, no network object");
                Check(TectonicSpike.LiveRocks == 0 && TectonicWave.Live.Count == 0 && wave == null,
                      "nothing stays in the world after the wave");

                // A fresh area and a single enemy at 5 m test the damage and launch settings on
                // their own.
                TestArea.Reset(deck, 60f);
                yield return new WaitForSeconds(0.3f);
                Character survivor = TestArea.Spawn(origin + forward * 5f + Vector3.up * 0.2f, false, true);
                yield return new WaitForSeconds(0.4f);
                // Damage 70 is twice the 35 restored below, so the hit must cost about twice what
                // foe1 lost, within 1 health.
                TectonicSpike.Damage.Value = 70f;
                TectonicSpike.LaunchForce.Value = 0f;
                // healthBefore holds the survivor's health just before this cast.
                float healthBefore = survivor.GetHealth();
                float rise0 = survivor.transform.position.y;
                float topSurvivor = rise0;
                TectonicSpike.Cast(p, origin, forward, 77, null);
                float until = Time.time + 2.5f;
                while (Time.time < until)
                {
                    if (survivor)
                    {
                        topSurvivor = Mathf.Max(topSurvivor, survivor.transform.position.y);
                    }
                    yield return null;
                }
                Check(Mathf.Abs(healthBefore - survivor.GetHealth() - 2f * foeLost) < 1f,
                      "Damage from F1 doubles the hit (" + (healthBefore - survivor.GetHealth()).ToString("0.0") + ")");
                Check(topSurvivor - rise0 < 0.3f, "LaunchForce 0 does not throw");
                TectonicSpike.Damage.Value = 35f;
                TectonicSpike.LaunchForce.Value = 12f;
                Character floorA = TestArea.Spawn(origin + forward * 3f + right * 6f + Vector3.up * 0.2f, true, true);
                Character floorB = TestArea.Spawn(origin + forward * 3f - right * 6f + Vector3.up * 0.2f, false, true);
                floorB.m_boss = true;
                yield return new WaitForSeconds(0.3f);
                int launches1 = TectonicSpike.Launches;
                // SpikeHit is called directly with its last argument true and the hits are applied
                // by hand, without a wave. Launches must stay unchanged, and CanLaunch must refuse
                // the player, the ally and the boss.
                floorA.Damage(TectonicSpike.SpikeHit(floorA, p, forward, 10f, true));
                floorB.Damage(TectonicSpike.SpikeHit(floorB, p, forward, 10f, true));
                // Two frames let the applied damage take effect before launches are counted.
                yield return null;
                yield return null;
                Check(TectonicSpike.Launches == launches1 && !TectonicSpike.CanLaunch(p)
                      && !TectonicSpike.CanLaunch(floorA) && !TectonicSpike.CanLaunch(floorB),
                      "marked hits never throw tamed creatures, bosses or players");
                TestArea.Reset(deck, 60f);
                yield return new WaitForSeconds(0.3f);
                Place(p, origin + Vector3.up * 0.3f);
                yield return new WaitForSeconds(0.4f);
                // Clearing NextCast removes any cooldown, and 500 stamina ensures the cast is not
                // refused for cost.
                TectonicSpike.NextCast = 0f;
                p.AddStamina(500f);
                float stamina0 = p.GetStamina();
                int casts0 = TectonicSpike.CastCount;
                // TestAim makes TryCast aim along forward instead of the player's real view; the
                // finally block resets it to null.
                TectonicSpike.TestAim = pl => forward;
                // Stamina must drop by at least the cost, less 1 for regeneration, and the cast
                // count must rise by exactly one.
                Check(TectonicSpike.TryCast(p) && TectonicSpike.CastCount == casts0 + 1
                      && p.GetStamina() < stamina0 - TectonicSpike.Cost.Value + 1f, "cast spends stamina once");
                Check(!TectonicSpike.TryCast(p), "cooldown blocks immediate recast");
                until = Time.time + 3.5f;
                // Waits up to 3.5 s for the wave from TryCast to finish, so it does not run into
                // the cleanup.
                while (TectonicWave.Live.Count > 0 && Time.time < until)
                {
                    yield return null;
                }
            }
            finally
            {
                // Cleanup runs on success, on a failed check or when the coroutine is disposed, so
                // the test stage never stays in the world.
                TectonicSpike.TestAim = null;
                foreach (GameObject b in placed)
                {
                    if (b)
                    {
                        UnityEngine.Object.Destroy(b);
                    }
                }
                if (cs)
                {
                    cs.enabled = clutter;
                }
                TestArea.Reset(start0, 150f);
                // The player returns 0.5 m above the starting spot, now that the test platform is
                // gone.
                Place(p, start0 + Vector3.up * 0.5f);
            }

            // Screenshots are taken only when the game was started with this command-line flag.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-tectonic-capture") >= 0)
            {
                yield return new WaitForSeconds(1f);
                Vector3 here = p.transform.position;
                // Snaps the capture origin to the ground below the player; if no ground is found,
                // the current height is kept.
                if (TectonicSpike.Ground(here, here.y, out float groundY))
                {
                    here.y = groundY;
                }
                // The capture looks back along -forward. Its steps are passed through this
                // coroutine, and the area is reset after it ends or throws.
                IEnumerator capture = Capture(p, here, -forward);
                try
                {
                    while (capture.MoveNext())
                    {
                        yield return capture.Current;
                    }
                }
                finally
                {
                    TestArea.Reset(start0, 150f);
                }
            }
        }

        /// <summary>
        /// Sets a row of native rock meshes and the spell's spike side by side, saves one shot for
        /// comparison, then removes the row.
        /// </summary>
        private static IEnumerator Lineup(string folder, Vector3 origin, Vector3 forward, List<string> shots)
        {
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            List<GameObject> row = new List<GameObject>();
            List<string> order = new List<string>();
            List<(Mesh, Material, string)> options = new List<(Mesh, Material, string)>();
            foreach (string nm in LineupNames)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(nm);
                if (!prefab)
                {
                    continue;
                }
                // Uses the largest mesh in each prefab, by bounds size; a prefab without a usable
                // mesh, renderer and material is skipped.
                MeshFilter filter = prefab.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f.sharedMesh).OrderByDescending(f => f.sharedMesh.bounds.size.sqrMagnitude)
                    .FirstOrDefault();
                MeshRenderer rend = filter ? filter.GetComponent<MeshRenderer>() : null;
                if (filter && rend && rend.sharedMaterial)
                {
                    options.Add((filter.sharedMesh, rend.sharedMaterial, nm));
                }
            }
            options.Add((TectonicRock.Mesh(0), TectonicSpike.RockMaterial, "RUNE_SPIKE"));
            // The row is centred with 1.6 m between items; with 12 items, x runs from -8.8 to 8.8.
            float x = -(options.Count - 1) * 1.6f / 2f;
            foreach ((Mesh mesh, Material mat, string nm) in options)
            {
                GameObject show = new GameObject("AncientRunes_TectonicLineup_" + nm);
                show.AddComponent<MeshFilter>().sharedMesh = mesh;
                show.AddComponent<MeshRenderer>().sharedMaterial = mat;
                Bounds b = mesh.bounds;
                Vector3 at = origin + forward * 7f + side * x;
                if (TectonicSpike.Ground(at, origin.y, out float gy))
                {
                    at.y = gy;
                }
                // Each mesh is scaled to 0.9 by 2.2 by 0.9 m whatever its own size; the 0.01 floor
                // avoids dividing by zero on a flat axis.
                show.transform.localScale = new Vector3(0.9f / Mathf.Max(0.01f, b.size.x),
                    2.2f / Mathf.Max(0.01f, b.size.y), 0.9f / Mathf.Max(0.01f, b.size.z));
                // Lifts the object by its scaled bottom so it rests on the ground; a mesh with
                // min.y -0.5 at y scale 2 is raised 1 m.
                show.transform.position = at - Vector3.up * (b.min.y * show.transform.localScale.y);
                show.transform.rotation = Quaternion.LookRotation(-forward);
                row.Add(show);
                order.Add(nm);
                x += 1.6f;
            }
            Plugin.instance.InfoLog("TECTONIC_SPIKE_LINEUP left_to_right=" + string.Join(",", order));
            Camera cam = Camera.main;
            // The camera stands 1 m ahead of origin and 2.2 m up, looking at mid-height of the row
            // 7 m ahead, which faces back toward it.
            cam.transform.position = origin + forward * 1f + Vector3.up * 2.2f;
            cam.transform.LookAt(origin + forward * 7f + Vector3.up * 1.1f);
            yield return new WaitForSeconds(1.5f);
            string one = Path.GetFullPath(Path.Combine(folder, "tectonic-spike-0-lineup.png"));
            Shot(cam, one);
            shots.Add(one);
            // Only the row objects are destroyed; their meshes and materials are shared with
            // prefabs and the spell, so they stay.
            foreach (GameObject o in row)
            {
                UnityEngine.Object.Destroy(o);
            }
        }

        /// <summary>
        /// Stages the scenes for the screenshots, beside the player, with the game camera disabled
        /// so it cannot move the main camera.
        /// </summary>
        private static IEnumerator Capture(Player p, Vector3 origin, Vector3 forward)
        {
            // Shots go to an "evidence" folder beside the folder that holds the lab override file.
            string folder = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "..", "evidence");
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            TestArea.Reset(origin, 60f);
            yield return new WaitForSeconds(0.3f);
            List<Character> roster = new List<Character>();
            // Three enemies at 7, 11 and 15 m along the line, each snapped to the ground when
            // found, give the wave something to hit.
            foreach (float d in new[] { 7f, 11f, 15f })
            {
                Vector3 at = origin + forward * d;
                if (TectonicSpike.Ground(at, origin.y, out float y))
                {
                    at.y = y;
                }
                roster.Add(TestArea.Spawn(at + Vector3.up * 0.2f, false, true));
            }
            yield return new WaitForSeconds(0.4f);
            Place(p, origin + Vector3.up * 0.3f);
            p.SetLookDir(forward, 0f);
            Camera cam = Camera.main;
            GameCamera gc = GameCamera.instance;
            if (gc)
            {
                gc.enabled = false;
            }
            // Side view from 9 m to the right, aimed at the middle of the line.
            cam.transform.position = origin + forward * 6f + right * 9f + Vector3.up * 3f;
            cam.transform.LookAt(origin + forward * 8f + Vector3.up * 1f);
            yield return new WaitForSeconds(0.6f);

            List<string> shots = new List<string>();
            {
                IEnumerator lineup = Lineup(folder, origin, forward, shots);
                while (lineup.MoveNext())
                {
                    yield return lineup.Current;
                }
            }
            // The lineup moved the camera, so the side view is set again before the cast.
            cam.transform.position = origin + forward * 6f + right * 9f + Vector3.up * 3f;
            cam.transform.LookAt(origin + forward * 8f + Vector3.up * 1f);
            yield return new WaitForSeconds(1f);
            TectonicSpike.Cast(p, origin, forward, 2024, null);
            (float, string)[] shotTimes = { (0.32f, "tectonic-spike-1-rise.png"), (0.45f, "tectonic-spike-2-wave.png"),
                                      (0.35f, "tectonic-spike-3-launch.png") };
            // Waits add up, so the shots fall 0.32, 0.77 and 1.12 s after the cast.
            foreach ((float delay, string file) in shotTimes)
            {
                yield return new WaitForSeconds(delay);
                string shot = Path.GetFullPath(Path.Combine(folder, file));
                Shot(cam, shot);
                shots.Add(shot);
            }
            // A new clear area and a close, low camera frame the stone shot; the 3 s wait lets the
            // first wave end.
            TestArea.Reset(origin, 60f);
            cam.transform.position = origin + forward * 6f - right * 4.5f + Vector3.up * 1.6f;
            cam.transform.LookAt(origin + forward * 8.5f + Vector3.up * 1.1f);
            yield return new WaitForSeconds(3f);
            // TestNoDefaultFx is set only around this cast so the shot shows the stone itself; the
            // finally block always clears it.
            TectonicSpike.TestNoDefaultFx = true;
            try
            {
                TectonicSpike.Cast(p, origin, forward, 4048, null);
                yield return new WaitForSeconds(0.62f);
                string stone = Path.GetFullPath(Path.Combine(folder, "tectonic-spike-4-stone.png"));
                Shot(cam, stone);
                shots.Add(stone);
                yield return new WaitForSeconds(2.5f);
            }
            finally
            {
                TectonicSpike.TestNoDefaultFx = false;
            }

            // Logs the full paths of all saved shots in the order they were taken.
            Plugin.instance.InfoLog("TECTONIC_SPIKE_CAPTURE " + string.Join(" ", shots));
            if (gc)
            {
                gc.enabled = true;
            }
        }

        /// <summary>
        /// Native rock prefabs for the lineup, shown left to right in this order; names not found
        /// in ZNetScene are skipped.
        /// </summary>
        internal static readonly string[] LineupNames = { "rock1_mountain", "rock2_mountain", "rock3_mountain",
            "Rock_3", "Rock_4", "rock4_coast", "rock2_heath", "HeathRockPillar", "Rock_7", "rock_mistlands1",
            "caverock_ice_stalagmite" };
    }
}
