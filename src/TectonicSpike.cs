/*
 * Registers a rune item that raises a winding line of stone spikes from the ground ahead of the
 * caster, with configurable settings, a console command that gives the rune, and a Harmony postfix
 * that throws creatures into the air. Initialize binds the config, then waits for vanilla prefabs
 * so Register can build the item, icon and launch marker; only after that does Ready let TryCast
 * run. A cast checks the caster, cooldown, ground and stamina, then builds a seeded path of Spots
 * and hands it to Cast. Cast starts the local wave and sends only origin, direction and seed, so
 * PlayRemote rebuilds the same path on other clients. Hits carry LaunchHash, and AfterDamage turns
 * that tag into a ForceJump on the side that owns the creature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    // Tectonic Spike (runa magica): em linha na direcao do olhar do conjurador,
    // rochas pontudas irrompem do chao de uma em uma — jorram, ficam um instante e
    // se retraem. Quem e tocado por uma toma dano e e arremessado para o alto
    // (Character.ForceJump). Usa so o que o jogo ja tem: material de pedra e
    // sons/poeira nativos.
    internal static class TectonicSpike
    {
        internal const string RuneName = "RenteNix_TectonicSpikeRune";
        internal const string LaunchName = "RenteNix_TectonicSpikeLaunch";
        /// <summary>
        /// Stage names are the keys counted in StageBursts and are passed to TectonicBurst.Play to
        /// say which moment of the wave a burst belongs to.
        /// </summary>
        internal const string CastStage = "TectonicSpikeCast";
        internal const string EruptStage = "TectonicSpikeErupt";
        internal const string RetractStage = "TectonicSpikeRetract";
        internal const string ImpactStage = "TectonicSpikeImpact";

        // Onda: a primeira rocha surge logo a frente e as demais aparecem a intervalos
        // regulares ate o alcance acabar ou o chao nao permitir mais uma rocha no
        // caminho (elevacao abrupta ou agua).
        internal const float StartOffset = 1.5f;
        /// <summary>
        /// Length in metres of one full side-to-side swing of the wave. With the default
        /// SerpentWidth of 0.8, a point 2 m along the wave with phase 0 sits 0.8 m to the right of
        /// the straight line.
        /// </summary>
        internal const float SerpentLength = 8f;

        // Serpenteado: as rochas da linha ondulam em zigue-zague ao longo do percurso
        // (senoide de periodo SerpentLength). Deterministico pelo seed: o mesmo seed
        // reproduz o caminho exato nos clientes.

        // Ciclo de cada rocha (progresso 0..1): sobe ate RiseEnd, fica exposta ate
        // HoldEnd e se recolhe ate 1.
        internal const float RiseEnd = 0.35f;
        internal const float HoldEnd = 0.5f;
        internal const float ContactFrom = 0.4f;

        // Chao: so a camada terrain; a onda para num degrau maior que MaxStep, numa queda
        // maior que MaxDrop ou em agua mais funda que MaxWaterDepth.
        internal static ConfigEntry<float> Damage, Range, Spacing, WaveSpeed, RockHeight, RockSeconds, SerpentWidth;
        internal static ConfigEntry<float> LaunchForce, ContactRadius, Cost, Cooldown;
        internal static ConfigEntry<int> Rocks;
        /// <summary>
        /// Only the terrain layer counts as ground, so rocks, buildings and trees under the line
        /// neither carry the wave nor stop it.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("terrain");
        internal const float MaxStep = 2.5f;
        internal const float MaxDrop = 4f;
        internal const float MaxWaterDepth = 1.5f;
        /// <summary>
        /// Fraction of LaunchForce that Launch adds horizontally along the hit direction. The icon
        /// drawing also reuses it as a width fraction.
        /// </summary>
        internal const float LaunchForward = 0.15f;

        /// <summary>
        /// Stays false until Register has finished, and TryCast refuses to cast while it is false.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Time.time at which the next cast is allowed. A value of 0 means the spell is ready at
        /// once.
        /// </summary>
        internal static float NextCast;
        /// <summary>
        /// Diagnostic counters raised by the code paths that use them: CastCount in TryCast, Hits
        /// and LaunchesSent in Strike, Launches in Launch, RemoteWaves in PlayRemote, CastVisuals
        /// and ImpactVisuals in the Play methods, and LastPathCount in Path.
        /// </summary>
        internal static int CastCount, Hits, LaunchesSent, Launches, RocksErupted, RocksShown, RemoteWaves, ImpactVisuals, CastVisuals, LastPathCount;
        /// <summary>
        /// Number of bursts requested per stage name, counted in Burst before any effect is played.
        /// </summary>
        internal static readonly Dictionary<string, int> StageBursts = new Dictionary<string, int>();
        internal static Sprite Icon;
        internal static Material RockMaterial;
        internal static string RockSource = "none";

        /// <summary>
        /// Recomputed on each access from a deterministic string hash, so every client gets the
        /// same number for the same name and can match hits by it.
        /// </summary>
        internal static int LaunchHash => LaunchName.GetStableHashCode();

        #region Config / registro

        /// <summary>
        /// Binds every setting first, so the config values exist before any later callback can read
        /// them. It then subscribes Register to the vanilla-prefab event, adds the console command
        /// and patches Character.ApplyDamage with the launch postfix.
        /// </summary>
        internal static void Initialize(Plugin p, Harmony h)
        {
            // Damage is split evenly by SpikeHit: the default of 35 becomes 17.5 pierce plus 17.5
            // blunt.
            Damage = Bind(p, "Damage", 35f, 0f, 1000f, "Dano de cada rocha em quem ela toca (metade perfurante, metade contundente). Cada criatura e atingida uma vez por onda.");
            Range = Bind(p, "Range", 24f, 4f, 60f, "Comprimento maximo da onda de rochas, em metros a partir do conjurador.");
            // The effective rock count is the smaller of this value and what fits in Range, as
            // computed by MaxRocks.
            Rocks = p.Config.Bind("TectonicSpike", "Rocks", 12, new ConfigDescription("Numero maximo de rochas da onda (a onda para no que vier primeiro: este numero ou o alcance).", new AcceptableValueRange<int>(1, 40), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Spacing = Bind(p, "Spacing", 2.0f, 0.6f, 6f, "Distancia em metros entre uma rocha e a proxima.");
            WaveSpeed = Bind(p, "WaveSpeed", 12f, 2f, 60f, "Velocidade da onda em metros por segundo (quao rapido a proxima rocha comeca a subir).");
            RockHeight = Bind(p, "RockHeight", 2.2f, 0.5f, 8f, "Altura das rochas acima do chao, em metros (cada rocha varia um pouco).");
            RockSeconds = Bind(p, "RockSeconds", 0.8f, 0.2f, 4f, "Quanto tempo cada rocha dura: sobe, fica um instante e se recolhe para dentro do chao.");
            SerpentWidth = Bind(p, "SerpentWidth", 0.8f, 0f, 4f, "Largura do serpenteado: quanto as rochas se afastam para os lados da linha reta, em metros. 0 = linha reta.");
            LaunchForce = Bind(p, "LaunchForce", 12f, 0f, 30f, "Forca do arremesso para cima (velocidade vertical em m/s). Chefes nunca sao arremessados, so recebem o dano.");
            ContactRadius = Bind(p, "ContactRadius", 1.4f, 0.3f, 5f, "Raio de contato de cada rocha, em metros, medido do centro da rocha.");
            Cost = Bind(p, "Stamina", 30f, 0f, 100f, "Custo de estamina, cobrado ao conjurar.");
            Cooldown = Bind(p, "Cooldown", 10f, 0f, 600f, "Recarga em segundos, iniciada na conjuracao.");

            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());
            // The postfix runs after every Character.ApplyDamage call and reacts only to hits
            // tagged with LaunchHash.
            h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), postfix: new HarmonyMethod(typeof(TectonicSpike), nameof(AfterDamage)));
        }

        private static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
        {
            // All float settings share the TectonicSpike section, are limited to [min, max]
            // through AcceptableValueRange and are marked admin-only.
            return p.Config.Bind("TectonicSpike", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static void Register()
        {
            // Runs once vanilla prefabs exist, because the rune is cloned from the game's Stone
            // item. It unsubscribes itself at the end so it never registers twice.
            var item = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Tectonic Spike",
                Description = "Mire numa linha do chao: rochas pontudas irrompem da terra uma apos a outra, como uma onda de pedra. Quem for tocado por elas e ferido e arremessado para o alto. Chefes so recebem o dano."
            });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.2f;
            shared.m_teleportable = true;

            // Draws the 64×64 icon pixel by pixel, with no texture asset: pixels more than 29.5
            // from the centre are transparent, a ring near radius 27 forms the frame, and rows 15
            // to 19 form a ledge with speckled grain.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color[64 * 64];
            // Tres pontas erguendo-se de um patamar sobre um fundo escuro com moldura.
            float[] ox = { 20f, 33f, 45f }, tip = { 36f, 46f, 30f }, hw = { 6.5f, 8f, 6f };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float r = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f));
                    bool bar = y >= 15 && y <= 19 && r < 27f;
                    bool grain = bar && (x + y * 3) % 11 == 0;
                    bool rock = false, facet = false;
                    for (int i = 0; i < 3; i++)
                    {
                        // Each of the three spikes spans from row 18 up to its tip row and narrows
                        // linearly. For the middle spike (hw 8, tip 46), row 32 is half-way up and
                        // so has a half-width of 4 pixels, shifted a little by the sine wobble.
                        if (y < 18 || y > tip[i]) continue;
                        float width = hw[i] * (tip[i] - y) / (tip[i] - 18f);
                        float wander = Mathf.Sin(y * 0.9f + i) * 0.7f;
                        float rel = x - ox[i] - wander;
                        if (Mathf.Abs(rel) > width) continue;
                        rock = true;
                        // Pixels on the left part of a spike get the lighter facet colour. A later
                        // spike overwrites the flags of an earlier one where they overlap.
                        facet = rel < -width * LaunchForward; // faceta clara
                    }
                    bool frame = Mathf.Abs(r - 27f) < 1.6f;
                    pixels[y * 64 + x] = r > 29.5f ? Color.clear
                        : rock ? (facet ? new Color(0.62f, 0.58f, 0.52f) : new Color(0.42f, 0.39f, 0.35f))
                        : grain ? new Color(0.18f, 0.13f, 0.09f)
                        : bar ? new Color(0.35f, 0.26f, 0.17f)
                        : frame ? new Color(0.55f, 0.48f, 0.38f)
                        : new Color(0.08f, 0.07f, 0.06f);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            Icon = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            shared.m_icons = new[] { Icon };

            // When the rune cannot be registered, an exception is thrown before Ready is set.
            // Casting then stays disabled and the handler stays subscribed.
            if (!RuneRegistry.RegisterItem(item))
            {
                throw new InvalidOperationException("Tectonic Spike registration failed");
            }
            // The marker is registered under LaunchName so that LaunchHash names a known status
            // effect. Its CanAdd always refuses, so it only tags hits.
            var marker = ScriptableObject.CreateInstance<TectonicSpikeLaunchMarker>();
            marker.name = LaunchName;
            marker.m_name = "Tectonic Spike";
            marker.m_startEffects = new EffectList();
            marker.m_stopEffects = new EffectList();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(marker, false));
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_TECTONIC_SPIKE_REGISTERED");
        }

        // Material de pedra: o primeiro prefab nativo desta lista com um MeshRenderer cujo
        // shader nao seja de particula; sem nenhum, um Standard em tom de pedra.
        internal static readonly string[] RockSources = {
            "rock1_mountain", "Rock_3", "Rock_4", "rock4_coast", "rock3_mountain", "rock2_heath", "Rock_7"
        };

        // Efeitos nativos por etapa, no formato "nome[@dust][:escala]"; sons (sfx) so onde pedidos.
        internal static readonly string[] CastNames = { "vfx_troll_groundslam:0.5", "sfx_jotunwarrior_impact_ground" };
        internal static readonly string[] EruptNames = { "vfx_lox_groundslam@dust:0.35", "vfx_RockHit:0.7", "sfx_stonegolem_spikeattack_trailon" };
        internal static readonly string[] RetractNames = { "vfx_lox_groundslam@dust:0.22" };
        internal static readonly string[] ImpactNames = { "vfx_RockHit:0.9", "sfx_rock_hit" };
        internal static string NativeFxReport = "";
        internal static FxPart[] CastFx, EruptFx, EruptQuietFx, RetractFx, ImpactFx;

        // Direcao de mira substituivel pelos testes; por padrao, o olhar do jogador.
        internal static Func<Player, Vector3> TestAim;

        internal sealed class FxPart
        {
            internal GameObject Prefab;
            internal bool Dust;
            internal bool Sound;
            internal float Scale = 1f;
        }

        private static bool resolved;

        /// <summary>
        /// Runs lazily on first visual use and only once a ZNetScene exists. The flag is set at the
        /// start, so a failed lookup is not retried.
        /// </summary>
        internal static void Resolve()
        {
            if (resolved || !ZNetScene.instance) return;
            resolved = true;
            // Takes the first listed prefab that has a non-particle MeshRenderer material and
            // stops there. The order of RockSources therefore decides which stone material is
            // used.
            foreach (string n in RockSources)
            {
                GameObject src = Native(n);
                if (!src) continue;
                MeshRenderer[] all = src.GetComponentsInChildren<MeshRenderer>(true);
                MeshRenderer r = all.FirstOrDefault(m => m && m.sharedMaterial && m.sharedMaterial.shader && !m.sharedMaterial.shader.name.Contains("Particle"));
                if (r)
                {
                    RockMaterial = r.sharedMaterial;
                    RockSource = n + "/" + RockMaterial.name + "/" + RockMaterial.shader.name;
                    break;
                }
            }
            // When none of the listed prefabs supplies a material, a Standard material in a stone
            // tone is created. If the Standard shader is missing too, RockMaterial stays null.
            if (!RockMaterial)
            {
                Shader s = Shader.Find("Standard");
                if (s)
                {
                    RockMaterial = new Material(s) { name = "AncientRunes_TectonicStone", color = new Color(0.42f, 0.4f, 0.37f) };
                    RockSource = "fallback Standard";
                }
            }
            CastFx = Effects(CastNames, true);
            EruptFx = Effects(EruptNames, true);
            // Erupt is resolved twice: once with its sound and once without. EruptQuietFx, like
            // RetractFx, therefore never holds a sfx prefab.
            EruptQuietFx = Effects(EruptNames, false);
            RetractFx = Effects(RetractNames, false);
            ImpactFx = Effects(ImpactNames, true);
            // A one-line summary of what was found, logged so the chosen prefabs and stone source
            // can be checked.
            NativeFxReport = $"cast={Names(CastFx)} erupt={Names(EruptFx)} retract={Names(RetractFx)} impact={Names(ImpactFx)} stone={RockSource}";
            Plugin.instance.InfoLog("TECTONIC_SPIKE_NATIVES " + NativeFxReport);
        }

        private static FxPart[] Effects(string[] specs, bool sound)
        {
            // Parses each "name[@dust][:scale]" entry. For example, "vfx_lox_groundslam@dust:0.35"
            // gives the name vfx_lox_groundslam with Dust set and a scale of 0.35. Entries whose
            // prefab is not found are left out, so the array can be shorter than the spec list.
            var list = new List<FxPart>();
            foreach (string s in specs)
            {
                string[] parts = s.Split(':');
                string name = parts[0];
                bool dust = name.EndsWith("@dust");
                if (dust) name = name.Substring(0, name.Length - 5);
                // Parsing uses the invariant culture, so "0.35" reads as 0.35 whatever the local
                // decimal separator is. A missing or unparsable scale falls back to 1.
                float scale = parts.Length > 1 && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 1f;
                bool isSound = name.StartsWith("sfx");
                // A name starting with "sfx" counts as a sound and is skipped when sound is false.
                if (isSound && !sound) continue;
                GameObject go = Native(name);
                if (go) list.Add(new FxPart { Prefab = go, Dust = dust, Sound = isSound, Scale = scale });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gives "none" for a null or empty array. Otherwise it joins the entries with "+", for
        /// example "vfx_lox_groundslam(dust)x0.35".
        /// </summary>
        private static string Names(FxPart[] l) => l == null || l.Length == 0 ? "none"
            : string.Join("+", l.Select(x => x.Prefab.name + (x.Dust ? "(dust)" : "") + (x.Scale != 1f ? "x" + x.Scale.ToString("0.##") : "")));

        private static GameObject Native(string name)
        {
            // Checks the game's scene prefabs first, then Jotunn's PrefabManager. It returns null
            // when neither has the name.
            if (ZNetScene.instance)
            {
                GameObject go = ZNetScene.instance.GetPrefab(name);
                if (go) return go;
            }
            return PrefabManager.Instance.GetPrefab(name);
        }

        #endregion

        #region Caminho, dano e arremesso

        // Altura do chao: raycast na camada terrain a partir de near; sem acerto, a altura
        // do ZoneSystem.
        internal static bool Ground(Vector3 at, float near, out float y)
        {
            // Casts down from 6 m above the reference height over 14 m, so only terrain between
            // near+6 and near−8 is found. Passing the previous rock's height as near keeps each
            // step close to the last one.
            if (Physics.Raycast(new Vector3(at.x, near + 6f, at.z), Vector3.down, out RaycastHit hit, 14f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y;
                return true;
            }
            // Without a terrain hit it falls back to the ZoneSystem height. If that also fails, y
            // is set to near and false is returned, which Path treats as the end of the wave.
            if (!ZoneSystem.instance || !ZoneSystem.instance.GetGroundHeight(new Vector3(at.x, near, at.z), out float h)) { y = near; return false; }
            y = h;
            return true;
        }

        internal static Vector3 Flat(Vector3 dir)
        {
            dir.y = 0f;
            // Removes the vertical part of the direction. A direction with almost no horizontal
            // part (length under 0.01) falls back to world forward, so the result is always a unit
            // vector.
            return dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        }

        // Numero de rochas cabiveis no alcance e regulavel por config.
        internal static int MaxRocks => Mathf.Max(1, Mathf.Min(Rocks.Value, Mathf.FloorToInt((Range.Value - StartOffset) / Spacing.Value) + 1));

        // Afastamento lateral do serpenteado: uma senoide ao longo do percurso; a fase
        // inicial sai do seed de cada onda.
        internal static float Lateral(float distance, float phase)
        {
            // The phase comes from the wave's seed, so each wave starts its zigzag at a different
            // point while clients with the same seed agree.
            return Mathf.Sin(distance / SerpentLength * Mathf.PI * 2f + phase) * SerpentWidth.Value;
        }

        // Cada passo mede o chao do proximo ponto a partir do anterior; degrau, queda ou
        // agua param a onda. Tudo sai do seed: as mesmas rochas em cada cliente.
        internal static List<Spot> Path(Vector3 origin, Vector3 dir, int seed)
        {
            // Cross(up, dir) points to the right of dir: for dir = forward it gives +x, so a
            // positive Lateral offset moves a rock to the right.
            dir = Flat(dir);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            var r = new System.Random(seed);
            float phase = (float)r.NextDouble() * Mathf.PI * 2f;
            var list = new List<Spot>();
            // The first comparison height is the ground under the caster. If no ground is found
            // there, the caster's own height is used.
            Ground(origin, origin.y, out float prev);
            // With no ZoneSystem the water level is set so low that the water test never stops the
            // wave.
            float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;
            // With the defaults (Range 24, Spacing 2, Rocks 12), MaxRocks gives floor((24 − 1.5) /
            // 2) + 1 = 12 rocks, the last one centred 23.5 m ahead.
            int max = MaxRocks;
            for (int i = 0; i < max; i++)
            {
                // All five random draws happen before the ground check and in a fixed order.
                // Clients that replay the seed therefore get the same values for each rock, as
                // long as they also read the same terrain and config values.
                float tHeight = (float)r.NextDouble();
                float tLean = (float)r.NextDouble();
                float tSide = (float)r.NextDouble();
                float tYaw = (float)r.NextDouble();
                int variant = r.Next(3);
                float d = StartOffset + i * Spacing.Value;
                Vector3 p = origin + dir * d + side * Lateral(d, phase);
                // The wave ends at the first rock whose ground is missing, more than 2.5 m above
                // the previous one, more than 4 m below it, or more than 1.5 m under the water
                // level. For example, previous ground at 10 and new ground at 13 is a 3 m step, so
                // the wave stops there.
                if (!Ground(p, prev, out float g) || g - prev > MaxStep || prev - g > MaxDrop || water - g > MaxWaterDepth) break;
                prev = g;
                // Delay grows with distance at WaveSpeed: at the default 12 m/s the fourth rock (d
                // = 7.5) starts 0.5 s after the first. Height varies from 0.85 to 1.15 times
                // RockHeight, Lean from 8 to 22, Side from −6 to 6, and Yaw over a full 360.
                list.Add(new Spot { Pos = new Vector3(p.x, g, p.z), Delay = (d - StartOffset) / WaveSpeed.Value, Height = RockHeight.Value * (0.85f + tHeight * 0.3f), Lean = 8f + tLean * 14f, Side = (tSide - 0.5f) * 12f, Yaw = tYaw * 360f, Variant = variant });
            }
            LastPathCount = list.Count;
            return list;
        }

        // Curva: 0-0.35 sobe, 0.35-0.5 fica exposta, 0.5-1 se recolhe ate sumir no chao.
        internal static float HeightAt(float u)
        {
            // Progress outside the open range (0, 1) gives height 0, so the curve starts and ends
            // flush with the ground.
            if (u <= 0f || u >= 1f) return 0f;
            if (u < RiseEnd)
            {
                // The rise eases out with a cubic: at u = 0.175, t = 0.5 and the height is 1 −
                // 0.125 = 0.875.
                float t = u / RiseEnd;
                return 1f - (1f - t) * (1f - t) * (1f - t);
            }
            if (u < HoldEnd) return 1f;
            // The retract falls quadratically: at u = 0.75, f = 0.5 and the height is 0.75.
            float f = (u - HoldEnd) / (1f - HoldEnd);
            return 1f - f * f;
        }

        /// <summary>
        /// Only the local, living player can cast, and only while not teleporting or in a cutscene.
        /// </summary>
        private static bool Local(Player p) => p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene();

        // Olhar horizontal do jogador (ou a mira dos testes).
        internal static Vector3 Aim(Player player) => Flat(TestAim != null ? TestAim(player) : (player.GetLookDir().sqrMagnitude > 0.01f ? player.GetLookDir() : player.transform.forward));

        // Conjura: confere recarga, chao e estamina, calcula o caminho e dispara a onda.
        internal static bool TryCast(Player player)
        {
            // Checks run from cheapest to costliest. Every refusal returns before stamina is used
            // or the cooldown starts.
            if (!Local(player) || !Ready) return false;
            if (player.IsAttached() || player.InAttack() || player.IsStaggering()) return false;
            if (lastCaster != player)
            {
                // Outro jogador local (novo login): a recarga recomeca do zero.
                lastCaster = player;
                NextCast = 0f;
            }
            if (Time.time < NextCast)
            {
                MagicSystem.Say(player, $"Tectonic Spike recarregando: {NextCast - Time.time:0.0}s");
                return false;
            }
            Vector3 origin = player.transform.position;
            // The caster must be within 3 m above the ground: standing at y = 15 over ground at 11
            // is refused.
            if (!Ground(origin, origin.y, out float ground) || origin.y - ground > 3f) { MagicSystem.Say(player, "Fique perto do chao para erguer as rochas."); return false; }
            if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente para Tectonic Spike."); return false; }
            // Seed e dir decididos uma vez aqui: o caminho e reproduzivel por quem recebe a onda (rede).
            Vector3 dir = Aim(player);
            // The seed is at least 1 and is the only random input that needs to be shared. Every
            // rock detail is derived from it in Path.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            var path = Path(origin, dir, seed);
            // An empty path (for example, the first spot is a steep step or deep water) cancels
            // the cast with no cost.
            if (path.Count == 0) { MagicSystem.Say(player, "Nao ha chao a frente para as rochas."); return false; }
            Cast(player, origin, dir, seed, path);
            // Stamina is charged and the cooldown started only after Cast has run.
            player.UseStamina(Cost.Value);
            NextCast = Time.time + Cooldown.Value;
            CastCount++;
            return true;
        }

        // Ultimo jogador que conjurou.
        private static Player lastCaster;

        // Inicia a onda local e a envia aos demais clientes.
        internal static TectonicWave Cast(Player caster, Vector3 origin, Vector3 dir, int seed, List<Spot> path = null)
        {
            // Flattened again here because Cast can also be called directly, without going through
            // TryCast.
            dir = Flat(dir);
            // The path from TryCast is reused when given. Otherwise it is rebuilt from the seed.
            path = path ?? Path(origin, dir, seed);
            var wave = TectonicWave.Begin(caster, origin, dir, seed, path, true);
            // Only origin, direction and seed are sent; receivers rebuild the rocks themselves
            // through PlayRemote.
            NetworkMagic.TectonicCast(caster, origin, dir, seed);
            Plugin.instance.InfoLog($"TECTONIC_SPIKE_CAST rocks={path.Count} seed={seed} dir={dir.ToString("F2")}");
            return wave;
        }

        // Onda remota: so visual, reproduzida pelo mesmo seed.
        internal static void PlayRemote(Player caster, Vector3 origin, Vector3 dir, int seed)
        {
            // Does nothing, and counts nothing, when graphics are off or the caster is gone. The
            // remote wave is started with false as its last argument, unlike the local wave in
            // Cast.
            if (!NetworkMagic.Graphics || !caster) return;
            RemoteWaves++;
            TectonicWave.Begin(caster, origin, Flat(dir), seed, Path(origin, dir, seed), false);
        }

        // Contato: distancia horizontal ate o centro da rocha e altura entre a base e o topo atual.
        internal static bool Touches(Spot s, float h, Character c)
        {
            Vector3 p = c.transform.position;
            // Horizontal reach is ContactRadius plus half the creature's radius: with the default
            // 1.4 and a radius of 0.6, the limit is 1.7 m from the rock's centre.
            if (new Vector2(p.x - s.Pos.x, p.z - s.Pos.z).magnitude > ContactRadius.Value + c.GetRadius() * 0.5f) return false;
            // Vertical reach runs from 1.5 m below the rock's base to 0.5 m above its current top,
            // so the window grows and shrinks with h as the rock rises and retracts.
            return p.y >= s.Pos.y - 1.5f && p.y <= s.Pos.y + s.Height * h + 0.5f;
        }

        // Fere o alvo; chefes so recebem o dano, sem arremesso.
        internal static void Strike(Player caster, Character target, Vector3 dir)
        {
            // Bosses take the damage without the launch tag. The ForceJump itself is decided later
            // in AfterDamage, so LaunchesSent counts tagged hits rather than actual launches.
            bool launch = !target.IsBoss();
            target.Damage(SpikeHit(target, caster, dir, Damage.Value, launch));
            Hits++;
            if (launch) LaunchesSent++;
            Vector3 at = target.transform.position;
            PlayImpact(at);
            // Plays the impact locally and also sends it over the network.
            NetworkMagic.TectonicImpact(caster, at);
            Plugin.instance.InfoLog($"TECTONIC_SPIKE_HIT target={target.name} boss={target.IsBoss()} launch={launch} owned={NetworkMagic.Owned(target)}");
        }

        // SpikeHit: dano sem esquiva, bloqueio nem empurrao; quando arremessa, o hit leva o
        // hash do status Tectonic Spike Launch.
        internal static HitData SpikeHit(Character target, Character attacker, Vector3 dir, float damage, bool launch)
        {
            var h = new HitData();
            // Equal halves of pierce and blunt damage; resistances apply to each half separately.
            h.m_damage.m_pierce = damage * 0.5f;
            h.m_damage.m_blunt = damage * 0.5f;
            h.m_point = target.GetCenterPoint();
            h.m_dir = Flat(dir);
            // No push force, dodging or blocking: the only displacement from a spike comes from
            // the launch.
            h.m_pushForce = 0f;
            h.m_dodgeable = false;
            h.m_blockable = false;
            h.m_ranged = true;
            // The launch tag rides on the hit as a status-effect hash. The marker refuses to be
            // added, so no status appears on the target.
            if (launch) h.m_statusEffectHash = LaunchHash;
            if (attacker) h.SetAttacker(attacker);
            return h;
        }

        // Arremessa so criaturas vivas, nao domadas, que nao sejam chefes nem voem; jogadores nunca.
        internal static bool CanLaunch(Character c)
        {
            // Players, tamed, dead or flying creatures and bosses are never launched, even when a
            // tagged hit reaches them.
            return c && !(c is Player) && !c.IsTamed() && !c.IsBoss() && !c.IsDead() && c.GetHealth() > 0f && !c.IsFlying();
        }

        private static void AfterDamage(Character __instance, HitData hit)
        {
            // Ignores every hit without the launch tag. This keeps the postfix cheap for all other
            // damage in the game.
            if (hit == null || hit.m_statusEffectHash != LaunchHash || !__instance) return;
            // Launches only where NetworkMagic.Owned is true for the creature, after the damage
            // has been applied.
            if (!NetworkMagic.Owned(__instance) || !CanLaunch(__instance)) return;
            Launch(__instance, hit.m_dir);
        }

        internal static void Launch(Character c, Vector3 dir)
        {
            dir.y = 0f;
            // With the default LaunchForce of 12, the velocity is 12 m/s up plus 1.8 m/s along the
            // flattened hit direction. A nearly vertical direction adds no horizontal part.
            Vector3 v = Vector3.up * LaunchForce.Value + (dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.zero) * LaunchForce.Value * LaunchForward;
            c.ForceJump(v, false);
            Launches++;
            Plugin.instance.InfoLog($"TECTONIC_SPIKE_LAUNCH target={c.name} velocity={v.ToString("F1")}");
        }

        #endregion

        #region FX nativos, rede e cleanup

        internal static void Burst(string stage, Vector3 point, FxPart[] fallback)
        {
            // With graphics off, nothing is counted or played.
            if (!NetworkMagic.Graphics) return;
            StageBursts.TryGetValue(stage, out int c);
            StageBursts[stage] = c + 1;
            // When TestNoDefaultFx is set, null is passed in place of the resolved native effects.
            FxPart[] parts = TestNoDefaultFx ? null : fallback;
            TectonicBurst.Play(stage, point, parts);
        }

        /// <summary>
        /// Resolve runs first so that CastFx is filled before the burst reads it.
        /// </summary>
        internal static void PlayCast(Vector3 at) { if (!NetworkMagic.Graphics) return; Resolve(); CastVisuals++; Burst(CastStage, at, CastFx); }

        internal static void PlayImpact(Vector3 at) { if (!NetworkMagic.Graphics) return; Resolve(); ImpactVisuals++; Burst(ImpactStage, at, ImpactFx); }

        /// <summary>
        /// Reads the count kept by TectonicRock.
        /// </summary>
        internal static int LiveRocks => TectonicRock.Live;

        internal static void Clear()
        {
            // Destroys the game object of every live wave, then empties the list.
            foreach (var w in TectonicWave.Live.ToArray()) if (w) UnityEngine.Object.Destroy(w.gameObject);
            TectonicWave.Live.Clear();
        }

        /// <summary>
        /// When set, Burst passes no native effects to TectonicBurst.Play.
        /// </summary>
        internal static bool TestNoDefaultFx;

        #endregion

        #region Comandos

        internal static ItemDrop.ItemData Give(Player player)
        {
            // Clones the registered prefab's item data so the player gets an independent item, and
            // links it back to the prefab as its drop prefab.
            GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Returns null and tells the player when the inventory has no room.
            if (!player.GetInventory().AddItem(item)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
            return item;
        }

        private sealed class Command : ConsoleCommand
        {
            /// <summary>
            /// The console command takes no arguments and gives one rune to the local player.
            /// </summary>
            public override string Name => "rentenix_tectonicspike";
            public override string Help => "Entrega a runa Tectonic Spike.";
            public override void Run(string[] args)
            {
                // Does nothing without a local player and network. The confirmation appears only
                // when the rune was added.
                if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) != null) MagicSystem.Say(Player.m_localPlayer, "Runa de Tectonic Spike recebida. Arraste para a hotbar.");
            }
        }

        /// <summary>
        /// One rock of a wave: its ground position, its start delay in seconds after the cast, its
        /// peak height in metres, its random pose values (Lean, Side, and Yaw in degrees) and a
        /// Variant in the range 0 to 2.
        /// </summary>
        internal struct Spot { internal Vector3 Pos; internal float Delay, Height, Lean, Side, Yaw; internal int Variant; }

        #endregion
    }

    // Marca de arremesso: so identifica o hit pelo hash; nunca e aplicada como status.
    public sealed class TectonicSpikeLaunchMarker : StatusEffect
    {
        /// <summary>
        /// Refusing every add means the hash only tags hits; the actual launch is done by the
        /// ApplyDamage postfix.
        /// </summary>
        public override bool CanAdd(Character character) { return false; }
    }
}
