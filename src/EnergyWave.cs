/*
 * Defines a channeled beam rune. Initialize binds the admin-only settings and patches player
 * input, interaction, logout and enemy HUD updates. It then waits for vanilla prefabs so it can
 * register the item, its icon and the burn status. TryCast starts a channel for the local player
 * by paying stamina and recording Owner, EndsAt and the aim, and Stop ends the channel and starts
 * the cooldown. Tick, called each frame, checks the stop conditions, drains stamina, refreshes aim
 * and the networked ZDO state, and calls Pulse every TickInterval. Pulse traces the beam with
 * Cast, damages the enemies that Affects selects while tracking how long each has been exposed,
 * and damages the obstacle that Obstacle returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Configuration;

namespace RenteNix.Test
{
    // Energy Wave: a channeled beam rune. Lightning damage, a growing fire DOT
    // and pickaxe damage go through normal Valheim damage.
    internal static class EnergyWave
    {
        /// <summary>
        /// Item and status-effect prefab names; the stable hash of BurnName is what Pulse puts on
        /// each enemy HitData.
        /// </summary>
        internal const string RuneName = "RenteNix_EnergyWaveRune";
        internal const string BurnName = "RenteNix_EnergyWaveBurn";
        internal const string StartStage = "EnergyWaveStart";
        internal const string BeamStage = "EnergyWaveBeam";
        internal const string ImpactStage = "EnergyWaveImpact";
        internal const string ShockStage = "EnergyWaveShock";
        internal const string BurnStage = "EnergyWaveBurn";
        /// <summary>
        /// ZDO keys: Sync and Stop write the channel end time and aim under the wave keys on the
        /// caster's ZDO, while BurnUntil and BurnStacks read the burn keys from the target's ZDO
        /// through their precomputed hashes.
        /// </summary>
        internal const string UntilKey = "AncientRunes.wave.until";
        internal const string DirKey = "AncientRunes.wave.dir";
        internal const string BurnUntilKey = "AncientRunes.wave.burn.until";
        internal const string BurnStacksKey = "AncientRunes.wave.burn.stacks";
        /// <summary>
        /// Vanilla prefab names looked up in Register; any lookup may come back null, which the
        /// registration log reports as none.
        /// </summary>
        internal const string NativeBolt = "projectile_beam";
        internal const string NativeHit = "fx_goblinking_beam_hit";
        internal const string NativeLoopSfx = "sfx_goblinking_beam";
        internal const string NativeBurnFx = "vfx_Burning";
        internal const string NativeTrophy = "TrophyGoblinKing";

        /// <summary>
        /// Hashed once at load, so the frequent burn reads never rehash the key strings.
        /// </summary>
        internal static readonly int BurnUntilHash = BurnUntilKey.GetStableHashCode();
        internal static readonly int BurnStacksHash = BurnStacksKey.GetStableHashCode();

        /// <summary>
        /// Every setting lives in the EnergyWave config section and is admin-only; the float ones
        /// get their range check from Bind.
        /// </summary>
        internal static ConfigEntry<float> Range, BeamWidth, TickInterval;
        internal static ConfigEntry<float> LightningDamagePerSecond, FirePerStack;
        internal static ConfigEntry<float> StackSeconds, BurnInterval, BurnLinger;
        internal static ConfigEntry<float> ObstacleDamagePerSecond;
        internal static ConfigEntry<float> Stamina, StaminaPerSecond, MaxDuration, Cooldown;
        internal static ConfigEntry<int> MaxStacks, ToolTier;
        internal static ConfigEntry<bool> BreakBuildings;

        /// <summary>
        /// Set only after Register succeeds; TryCast refuses to start until then.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// The player currently channeling, or null. Only one channel exists at a time, and only
        /// for the local player.
        /// </summary>
        internal static Player Owner;
        /// <summary>
        /// StartedAt and EndsAt are Time.time values for the current channel; NextCast is the
        /// Time.time at which the cooldown ends, set by Stop.
        /// </summary>
        internal static float StartedAt, EndsAt, NextCast;
        /// <summary>
        /// When set, AimDir returns this direction instead of the camera or look direction.
        /// </summary>
        internal static Vector3? AimOverride;
        /// <summary>
        /// Diagnostic counters; they accumulate across casts, and nothing in this class resets
        /// them.
        /// </summary>
        internal static int CastCount, Pulses, ShockHits, ObstacleHits, StartVisuals;
        /// <summary>
        /// Last direction from AimDir, refreshed every Tick and published by Sync.
        /// </summary>
        internal static Vector3 Aim = Vector3.forward;
        internal static string LastStopReason = "";
        internal static GameObject BoltPrefab, HitPrefab, LoopSfxPrefab, BurnFxPrefab;
        internal static Sprite BurnIcon;

        /// <summary>
        /// Seconds each enemy has spent in the beam. Each pulse that hits it advances the value by
        /// TickInterval, and each pulse that misses lowers it by the same amount. The whole map is
        /// cleared on every start and stop.
        /// </summary>
        private static readonly Dictionary<Character, float> exposure =
            new Dictionary<Character, float>();
        /// <summary>
        /// Lets TryCast reset the cooldown when a different Player object casts.
        /// </summary>
        private static Player lastCaster;
        /// <summary>
        /// Time.time of the next damage pulse and of the next throttled ZDO sync.
        /// </summary>
        private static float nextPulse, nextSync;

        /// <summary>
        /// Uses Unity's object truthiness, so a destroyed Owner also reads as inactive.
        /// </summary>
        internal static bool Active => Owner;
        /// <summary>
        /// Recomputed from BurnName on each access.
        /// </summary>
        internal static int BurnHash => BurnName.GetStableHashCode();

        /// <summary>
        /// Must run once at plugin load. It binds the settings before anything reads them, defers
        /// item creation to Register, and installs the Harmony patches that hold the channeling
        /// player in place.
        /// </summary>
        internal static void Initialize(Plugin p, Harmony h)
        {
            Range = Bind(p, "Range", 30f, 5f, 60f,
                "Alcance do laser em metros (a partir dos olhos do conjurador). O laser para no primeiro obstaculo solido.");
            BeamWidth = Bind(p, "BeamWidth", 1f, 0.2f, 4f,
                "Largura do laser em metros para acertar criaturas (o tamanho da criatura tambem conta).");
            TickInterval = Bind(p, "TickInterval", 0.25f, 0.1f, 1f,
                "Intervalo entre pulsos de dano em segundos.");
            LightningDamagePerSecond = Bind(p, "LightningDamagePerSecond", 16f, 0f, 500f,
                "Dano eletrico (Lightning nativo) por segundo em cada inimigo no laser. Aplica o status nativo de eletricidade. Resistencias nativas se aplicam.");
            FirePerStack = Bind(p, "FirePerStack", 2f, 0f, 100f,
                "Dano de fogo por tick da queimadura para cada acumulo (1 acumulo = 2, 2 = 4, 3 = 6...). Resistencia a fogo se aplica.");
            StackSeconds = Bind(p, "StackSeconds", 1f, 0.25f, 10f,
                "Segundos de exposicao continua ao laser para ganhar mais um acumulo de queimadura.");
            MaxStacks = p.Config.Bind("EnergyWave", "MaxStacks", 10,
                new ConfigDescription("Acumulos maximos da queimadura.",
                    new AcceptableValueRange<int>(1, 50),
                    new ConfigurationManagerAttributes
                    {
                        IsAdminOnly = true
                    }));
            BurnInterval = Bind(p, "BurnInterval", 1f, 0.25f, 5f,
                "Segundos entre ticks de dano da queimadura.");
            BurnLinger = Bind(p, "BurnLinger", 4f, 0.5f, 30f,
                "Segundos que a queimadura continua depois que o alvo sai do laser. Os acumulos zeram quando ela acaba.");
            ObstacleDamagePerSecond = Bind(p, "ObstacleDamagePerSecond", 80f, 0f, 2000f,
                "Dano por segundo (picareta e machado) no obstaculo atingido: pedras, arvores, troncos e destrutiveis.");
            ToolTier = p.Config.Bind("EnergyWave", "ToolTier", 4,
                new ConfigDescription("Nivel de ferramenta do laser. Pedras que exigem ferramenta acima disso nao quebram.",
                    new AcceptableValueRange<int>(0, 10),
                    new ConfigurationManagerAttributes
                    {
                        IsAdminOnly = true
                    }));
            BreakBuildings = p.Config.Bind("EnergyWave", "BreakBuildings", false,
                new ConfigDescription("Permite que o laser danifique construcoes de jogadores. Desligado: construcoes so bloqueiam o laser.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdminOnly = true
                    }));
            Stamina = Bind(p, "Stamina", 10f, 0f, 100f,
                "Estamina gasta ao iniciar o laser.");
            StaminaPerSecond = Bind(p, "StaminaPerSecond", 15f, 0f, 100f,
                "Estamina gasta por segundo enquanto o laser dura. Se acabar, o laser termina.");
            MaxDuration = Bind(p, "MaxDuration", 5f, 1f, 30f,
                "Duracao maxima de uma canalizacao em segundos.");
            Cooldown = Bind(p, "Cooldown", 10f, 0f, 120f,
                "Recarga em segundos, contada a partir do fim do laser.");

            // Register unsubscribes itself after its first successful run.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());

            // Prefixes on SetControls and Interact lock down the channeling player, and the Logout
            // prefix ends the channel before the session closes.
            h.Patch(AccessTools.Method(typeof(Player), "SetControls"),
                prefix: new HarmonyMethod(typeof(EnergyWave), nameof(Controls)));
            h.Patch(AccessTools.Method(typeof(Player), "Interact"),
                prefix: new HarmonyMethod(typeof(EnergyWave), nameof(BlockInteract)));
            h.Patch(AccessTools.Method(typeof(Game), "Logout"),
                prefix: new HarmonyMethod(typeof(EnergyWave), nameof(Logout)));
            h.Patch(AccessTools.Method(typeof(EnemyHud), "UpdateHuds"),
                postfix: new HarmonyMethod(typeof(EnergyBurnHud), nameof(EnergyBurnHud.UpdateHuds)));
        }

        /// <summary>
        /// Shared shape for every float setting: the EnergyWave section, an inclusive min to max
        /// range and the admin-only flag.
        /// </summary>
        static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max,
            string help) =>
            p.Config.Bind("EnergyWave", key, value,
                new ConfigDescription(help, new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes
                    {
                        IsAdminOnly = true
                    }));

        /// <summary>
        /// Builds the rune from a clone of the vanilla Stone item, draws its icon, and registers it
        /// before looking up the vanilla effect prefabs and creating the burn status. A failed
        /// registration throws and leaves Ready false.
        /// </summary>
        static void Register()
        {
            CustomItem item = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Energy Wave",
                Description =
                    "Dispare o laser de Yagluth na direcao da mira. O feixe eletrifica os inimigos e acumula uma queimadura que fica mais forte quanto mais tempo eles ficam no laser. Ele e forte o bastante para quebrar pedras e obstaculos. Voce nao pode se mover enquanto dispara. Reutilize a runa ou bloqueie para parar."
            });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // A single, light, teleportable material, so it never stacks past one and can travel
            // through portals.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.2f;
            shared.m_teleportable = true;
            // Runestone icon with an electric spark and fire embers.
            Texture2D icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // Each pixel takes the first matching layer in the chain below, so the core draws over
            // the glow, the glow over the spark, and so on. Anything farther than 29 px from the
            // center is transparent.
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f));
                    // diagUp and diagDn rotate the grid by 45 degrees. Dividing by 1.414 turns the
                    // sums into distances along and across the lower-left to upper-right diagonal.
                    // Core, glow and aura are therefore bands with half-widths of 1.3, 3.6 and 6
                    // px around that diagonal, reaching 26 px each way from the center.
                    float diagUp = (x + y - 64f) / 1.414f;
                    float diagDn = (x - y) / 1.414f;
                    bool core = Mathf.Abs(diagDn) < 1.3f && Mathf.Abs(diagUp) < 26f;
                    bool glow = Mathf.Abs(diagDn) < 3.6f && Mathf.Abs(diagUp) < 26f;
                    bool aura = Mathf.Abs(diagDn) < 6f && Mathf.Abs(diagUp) < 26f;
                    // The spark is a wavy line beside the glow: a sine offset plus a 2 px step
                    // chosen from diagUp % 5. It is drawn only outside the 4 px inner band and
                    // within 20 px along the diagonal.
                    bool spark = Mathf.Abs(diagDn - (6f * Mathf.Sin(diagUp * 0.55f) +
                        ((diagUp % 5f < 2.5f) ? 2f : -2f))) < 1.1f &&
                        Mathf.Abs(diagUp) < 20f && Mathf.Abs(diagDn) > 4f;
                    // Embers are a sparse scatter picked by a modular test on the coordinates,
                    // kept within 24 px of the center and outside the aura.
                    bool embers = ((x * 11 + y * 7) % 23 == 0) && d < 24f && !aura;
                    bool ring = Mathf.Abs(d - 27f) < 1.4f;
                    px[y * 64 + x] = d > 29f ? Color.clear :
                        core ? new Color(1.00f, 0.95f, 0.85f) :
                        glow ? new Color(1.00f, 0.22f, 0.32f) :
                        spark ? new Color(0.55f, 0.80f, 1.00f) :
                        aura ? new Color(0.55f, 0.06f, 0.12f) :
                        embers ? new Color(1.00f, 0.55f, 0.20f) :
                        ring ? new Color(0.85f, 0.25f, 0.30f) :
                        new Color(0.12f, 0.04f, 0.06f);
                }
            }
            icon.SetPixels(px);
            icon.Apply();
            // The sprite covers the full 64 by 64 texture, with its pivot at the center.
            shared.m_icons = new[] { Sprite.Create(icon, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) };

            if (!RuneRegistry.RegisterItem(item))
            {
                throw new InvalidOperationException("Energy Wave registration failed");
            }

            BoltPrefab = PrefabManager.Instance.GetPrefab(NativeBolt);
            HitPrefab = PrefabManager.Instance.GetPrefab(NativeHit);
            LoopSfxPrefab = PrefabManager.Instance.GetPrefab(NativeLoopSfx);
            BurnFxPrefab = PrefabManager.Instance.GetPrefab(NativeBurnFx);
            StatusEffect burning = PrefabManager.Cache.GetPrefab<StatusEffect>("Burning");
            // Falls back to the rune's own icon when the vanilla Burning status or its icon is
            // missing.
            BurnIcon = burning && burning.m_icon ? burning.m_icon : shared.m_icons[0];
            EnergyWaveBurnStatus burn =
                ScriptableObject.CreateInstance<EnergyWaveBurnStatus>();
            burn.name = BurnName;
            burn.m_name = "Queimadura energetica";
            burn.m_tooltip = "Fogo do laser de Yagluth: o dano aumenta a cada acumulo.";
            burn.m_icon = BurnIcon;
            // m_ttl takes BurnLinger's value at registration time; nothing in this class updates
            // it afterwards.
            burn.m_ttl = BurnLinger.Value;
            // Fresh empty effect lists, so the status is given no start or stop effects of its
            // own.
            burn.m_startEffects = new EffectList();
            burn.m_stopEffects = new EffectList();
            ItemManager.Instance.AddStatusEffect(
                new CustomStatusEffect(burn, false));

            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_ENERGY_WAVE_REGISTERED bolt=" +
                (BoltPrefab ? BoltPrefab.name : "none") + " hit=" +
                (HitPrefab ? HitPrefab.name : "none") + " loop=" +
                (LoopSfxPrefab ? LoopSfxPrefab.name : "none") + " burnFx=" +
                (BurnFxPrefab ? BurnFxPrefab.name : "none") + " icon=" +
                (BurnIcon ? BurnIcon.name : "none"));
        }

        /// <summary>
        /// Gate for local-only actions: the player must be the live local player in a running
        /// network session and must not be dead, teleporting or in a cutscene.
        /// </summary>
        static bool Local(Player p) => p && p == Player.m_localPlayer && ZNet.instance &&
            !p.IsDead() && !p.IsTeleporting() && !p.InCutscene();

        /// <summary>
        /// Toggles the channel. If one is already active, any call by the local player stops it and
        /// returns true. Otherwise the method checks state, cooldown and stamina, charges the start
        /// cost and sets every piece of channel state before the first Tick. It returns false
        /// whenever nothing starts.
        /// </summary>
        internal static bool TryCast(Player player)
        {
            if (!Ready || !player || player != Player.m_localPlayer || !ZNet.instance)
            {
                return false;
            }

            // Reusing the rune is the stop gesture, so this check comes before the state and
            // cooldown tests.
            if (Active)
            {
                Stop("rune");
                return true;
            }

            if (!Local(player) || AstralProjection.Active || player.IsAttached() ||
                player.InAttack() || player.IsStaggering() ||
                player.IsDodgeInvincible() || player.InPlaceMode())
            {
                return false;
            }

            // A Player object other than the last caster starts with no cooldown, because NextCast
            // was set for the previous one.
            if (lastCaster != player)
            {
                lastCaster = player;
                NextCast = 0f;
            }

            if (Time.time < NextCast)
            {
                MagicSystem.Say(player, "Energy Wave recarregando: " +
                    (NextCast - Time.time).ToString("0.0") + "s");
                return false;
            }

            // Example: with Stamina 10 and StaminaPerSecond 15, a player holding exactly 10
            // stamina is refused by the second check, because 10 minus 10 leaves nothing for the
            // drain.
            float cost = Stamina.Value;
            if (cost > 0f && !player.HaveStamina(cost))
            {
                MagicSystem.Say(player, "Estamina insuficiente para Energy Wave.");
                return false;
            }

            // Require stamina left after the start cost, otherwise the channel
            // would stop on the very next update.
            if (StaminaPerSecond.Value > 0f && player.GetStamina() - cost <= 0f)
            {
                MagicSystem.Say(player, "Estamina insuficiente para Energy Wave.");
                return false;
            }

            if (cost > 0f)
            {
                player.UseStamina(cost);
            }

            Owner = player;
            StartedAt = Time.time;
            EndsAt = Time.time + MaxDuration.Value;
            CastCount++;
            LastStopReason = "";
            exposure.Clear();
            // Setting nextPulse to the current time makes the first Tick pulse immediately.
            // Setting nextSync to zero lets the first throttled sync through, although Sync is
            // also forced just below.
            nextPulse = Time.time;
            nextSync = 0f;
            // Clears the private autorun flag by reflection, so autorun is off when the channel
            // begins.
            AccessTools.Field(typeof(Player), "m_autoRun").SetValue(player, false);
            // Aim must be set before Sync, which publishes it.
            Aim = AimDir(player);
            Sync(player, true);
            // The start effects and the network start message use the chest-level Emitter, while
            // the damage trace in Pulse starts at the eyes.
            Vector3 emitter = Emitter(player);
            PlayStart(emitter);
            NetworkMagic.WaveStart(player, emitter);
            WaveBeams.Refresh();
            MagicSystem.Say(player, "Energy Wave: reutilize a runa ou bloqueie para parar.");
            Plugin.instance.InfoLog("ENERGY_WAVE_START range=" + Range.Value +
                " width=" + BeamWidth.Value + " maxDuration=" + MaxDuration.Value);
            return true;
        }

        /// <summary>
        /// Returns at once when there is no owner, so repeated calls are harmless. Owner is cleared
        /// and the cooldown set before any network or visual work. If that work throws, the
        /// exception is caught and logged, and the channel stays ended.
        /// </summary>
        internal static void Stop(string reason)
        {
            if (!Owner)
            {
                return;
            }

            Player prev = Owner;
            Owner = null;
            LastStopReason = reason;
            exposure.Clear();
            // The cooldown runs from the stop for every reason, including logout and scene
            // shutdown.
            NextCast = Time.time + Cooldown.Value;
            try
            {
                ZDO data = prev ? NetworkMagic.Data(prev) : null;
                if (data != null && data.IsOwner())
                {
                    // An end time of zero marks the wave as over for readers of the ZDO; only the
                    // ZDO owner writes it.
                    data.Set(UntilKey, 0L);
                }

                WaveBeams.Refresh();
                // No end message is sent for a dead or destroyed caster.
                if (prev && !prev.IsDead())
                {
                    NetworkMagic.WaveEnd(prev, Emitter(prev));
                }
            }
            catch (Exception ex)
            {
                Plugin.instance.ErrorLog("ENERGY_WAVE_STOP_PARTIAL " + ex.Message);
            }

            Plugin.instance.InfoLog("ENERGY_WAVE_STOP reason=" + reason +
                " pulses=" + Pulses + " shocks=" + ShockHits +
                " obstacleHits=" + ObstacleHits);
        }

        /// <summary>
        /// Priority order: an explicit override, then the camera's forward for the local player,
        /// then the character's look direction. Only the override is normalized here; Cast and
        /// Pulse normalize short vectors or replace them.
        /// </summary>
        internal static Vector3 AimDir(Player p)
        {
            if (AimOverride.HasValue)
            {
                return AimOverride.Value.normalized;
            }

            if (p == Player.m_localPlayer && GameCamera.instance)
            {
                return GameCamera.instance.transform.forward;
            }

            return p.GetLookDir();
        }

        internal static Vector3 Origin(Player p) => p.GetEyePoint();

        /// <summary>
        /// A point 0.35 m above the body center and 0.45 m ahead along the horizontal facing, so a
        /// tilted transform does not move the emitter up or down.
        /// </summary>
        internal static Vector3 Emitter(Player p)
        {
            Vector3 forward = Vector3.ProjectOnPlane(
                p.transform.forward, Vector3.up).normalized;
            return p.GetCenterPoint() + Vector3.up * 0.35f + forward * 0.45f;
        }

        /// <summary>
        /// Publishes the channel's end time and aim on the caster's ZDO, at most every 0.1 s unless
        /// now is true. The end time is network ticks plus the remaining seconds plus a 0.5 s
        /// margin: with 3 s left it is now plus 3.5 × 10,000,000 ticks. The throttle timer advances
        /// even when this client does not own the ZDO, and in that case nothing is written.
        /// </summary>
        static void Sync(Player p, bool now)
        {
            if (!now && Time.time < nextSync)
            {
                return;
            }

            nextSync = Time.time + 0.1f;
            ZDO data = NetworkMagic.Data(p);
            if (data == null || !data.IsOwner())
            {
                return;
            }

            data.Set(UntilKey, ZNet.instance.GetTime().Ticks +
                (long)((EndsAt - Time.time + 0.5f) * TimeSpan.TicksPerSecond));
            data.Set(DirKey, Aim);
        }

        /// <summary>
        /// Runs before every SetControls call and changes nothing for anyone but the owner.
        /// Returning true lets the original method run with the zeroed arguments.
        /// </summary>
        static bool Controls(Player __instance, ref Vector3 __0, ref bool __1, ref bool __2,
            ref bool __3, ref bool __4, ref bool __5, ref bool __6, ref bool __7,
            ref bool __8, ref bool __9, ref bool __10, ref bool __11)
        {
            if (!Owner || __instance != Owner)
            {
                return true;
            }

            // While channeling: no movement, attacks or blocking.
            __0 = Vector3.zero;
            __1 = __2 = __3 = __4 = __5 = __6 = __7 = __8 = __9 = __10 = __11 = false;
            return true;
        }

        /// <summary>
        /// Returning false skips the original Interact for the channeling player.
        /// </summary>
        static bool BlockInteract(Player __instance) =>
            !Owner || __instance != Owner;

        static void Logout() => Stop("logout");

        /// <summary>
        /// True while chat has focus or the console, a text input or the map's text field is open,
        /// so block presses made there don't stop the beam.
        /// </summary>
        static bool TypingOrMenu
        {
            get
            {
                return (Chat.instance && Chat.instance.HasFocus()) ||
                    Console.IsVisible() || TextInput.IsVisible() ||
                    Minimap.InTextInput();
            }
        }

        /// <summary>
        /// Per-frame driver. WaveBeams and EnergyBurnTracker update on every call, before the owner
        /// check, so they run with or without a local channel. The stop checks run in a fixed
        /// order, and the first match names the stop reason. Only a channel that passes them all
        /// drains stamina, updates its aim and may pulse.
        /// </summary>
        internal static void Tick()
        {
            WaveBeams.Tick();
            EnergyBurnTracker.Tick();
            if (!Owner)
            {
                return;
            }

            Player p = Owner;
            // Ownership never moves: if the owner is no longer the local player or the session is
            // gone, the channel ends.
            if (p != Player.m_localPlayer || !ZNet.instance)
            {
                Stop("player lost");
                return;
            }

            if (p.IsDead())
            {
                Stop("death");
                return;
            }

            if (p.IsTeleporting())
            {
                Stop("teleport");
                return;
            }

            if (p.InCutscene())
            {
                Stop("cutscene");
                return;
            }

            if (Menu.IsVisible() || Game.IsPaused())
            {
                Stop("menu");
                return;
            }

            if (p.IsStaggering())
            {
                Stop("stagger");
                return;
            }

            if (Time.time >= EndsAt)
            {
                Stop("duration");
                return;
            }

            // The drain is charged per frame: at 15 per second and 60 fps each frame costs 0.25.
            // The channel ends on the first frame whose share the player cannot afford.
            float drain = StaminaPerSecond.Value;
            if (drain > 0f)
            {
                float cost = drain * Time.deltaTime;
                if (p.GetStamina() <= 0f || p.GetStamina() < cost)
                {
                    Stop("stamina");
                    return;
                }

                p.UseStamina(cost);
            }

            // Block presses count only after 0.15 s into the channel and only while no text field
            // or menu has focus.
            if (!TypingOrMenu && Time.time - StartedAt > 0.15f)
            {
                if (ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock"))
                {
                    Stop("block");
                    return;
                }
            }

            Aim = AimDir(p);
            Sync(p, false);
            // Damage sampled at the tick cadence, not the render framerate.
            if (Time.time >= nextPulse)
            {
                // The next pulse is scheduled from the current time rather than from the old
                // value, so a slow frame delays pulses instead of firing several to catch up.
                nextPulse = Time.time + TickInterval.Value;
                Pulse(p);
            }
        }

        /// <summary>
        /// Result of one beam trace: the segment the beam covers and, when it ended on a surface,
        /// the collider, its normal and HitSurface set to true.
        /// </summary>
        internal struct Trace
        {
            internal Vector3 Start, End;
            internal Collider Blocker;
            internal Vector3 Normal;
            internal bool HitSurface;
        }

        /// <summary>
        /// RaycastAll returns hits in no set order, so the loop keeps the nearest one that
        /// qualifies. The caster's own colliders and anything belonging to a Character are skipped,
        /// so creatures never shorten the beam and are judged separately by Affects. With no
        /// qualifying hit, End lies at full Range and Blocker stays null.
        /// </summary>
        internal static Trace Cast(Player caster, Vector3 origin, Vector3 dir)
        {
            // A near-zero direction falls back to world forward instead of being normalized.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            Trace b = new Trace { Start = origin, End = origin + dir * Range.Value };
            RaycastHit[] hits = Physics.RaycastAll(origin, dir, Range.Value,
                MagicSystem.WorldMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            foreach (RaycastHit h in hits)
            {
                if (!h.collider || h.distance >= nearest)
                {
                    continue;
                }
                if (caster && h.collider.transform.IsChildOf(caster.transform))
                {
                    continue;
                }
                if (h.collider.GetComponentInParent<Character>())
                {
                    continue;
                }
                nearest = h.distance;
                b.End = h.point;
                b.Blocker = h.collider;
                b.Normal = h.normal;
                b.HitSurface = true;
            }

            return b;
        }

        /// <summary>
        /// Returns the point on segment a to b nearest to p. It projects p onto the line and clamps
        /// the fraction to 0..1, so points past either end snap to that end. A segment shorter than
        /// 0.001 m returns a.
        /// </summary>
        static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 diff = b - a;
            float len2 = diff.sqrMagnitude;
            if (len2 < 1e-6f)
            {
                return a;
            }

            return a + diff * Mathf.Clamp01(
                Vector3.Dot(p - a, diff) / len2);
        }

        // The beam checks the target's center and, if that misses, the nearest
        // point on its feet-to-top line, so creatures whose center sits under the
        // terrain still take the pulse when the beam crosses them.
        internal static bool Affects(Player caster, Trace beam, Character c)
        {
            // Only living, untamed, non-player enemies of the caster qualify; characters carrying
            // a CrystalPillarCore are never hit.
            if (!c || c == caster || c is Player || c.IsDead() || c.IsTamed() ||
                c.GetComponent<CrystalPillarCore>() || !BaseAI.IsEnemy(caster, c))
            {
                return false;
            }

            Vector3 center = c.GetCenterPoint();
            Vector3 closest = Closest(beam.Start, beam.End, center);
            // A center at or behind the beam start, measured along the beam from the eye point, is
            // ignored even when it is close enough sideways.
            if (Vector3.Dot(center - beam.Start, beam.End - beam.Start) <= 0f)
            {
                return false;
            }

            float dist = Vector3.Distance(closest, center);
            // Example: with BeamWidth 1 and a creature radius of 0.5, a center up to 1 m from the
            // beam counts as a hit.
            float allowed = BeamWidth.Value * 0.5f + c.GetRadius();
            if (dist > allowed)
            {
                Vector3 feet = c.transform.position;
                Vector3 top = c.GetTopPoint();
                // Finds the point on the feet-to-top line nearest the beam point closest to the
                // center, then measures that point's distance to the beam. The smaller of the two
                // distances is tested.
                Vector3 ctop = Closest(feet, top, closest);
                dist = Mathf.Min(dist, Vector3.Distance(
                    Closest(beam.Start, beam.End, ctop), ctop));
            }

            return dist <= allowed;
        }

        /// <summary>
        /// Returns the destructible that owns the blocking collider. It returns null when there is
        /// no blocker, when the destructible is a character, and for WearNTear pieces unless
        /// BreakBuildings is on; such pieces still stop the beam in Cast but take no damage.
        /// </summary>
        internal static IDestructible Obstacle(Collider blocker)
        {
            if (!blocker)
            {
                return null;
            }
            IDestructible d = blocker.GetComponentInParent<IDestructible>();
            if (d == null || d is Character)
            {
                return null;
            }
            if (d is WearNTear && !BreakBuildings.Value)
            {
                return null;
            }
            return d;
        }

        /// <summary>
        /// Zero for null characters and for characters never exposed.
        /// </summary>
        internal static float Exposure(Character c) =>
            c && exposure.TryGetValue(c, out float v) ? v : 0f;

        // Stacks increase with continuous exposure and cap at MaxStacks.
        internal static int Stacks(float seconds) => Mathf.Clamp(
            1 + Mathf.FloorToInt(seconds / StackSeconds.Value + 0.001f), 1, MaxStacks.Value);

        /// <summary>
        /// One damage step: traces the beam, hits every qualifying enemy, updates exposure, then
        /// damages the blocking obstacle. Damage scales with TickInterval, not the real time since
        /// the last pulse, so the per-second values hold at any framerate.
        /// </summary>
        internal static void Pulse(Player p)
        {
            // Falls back to the body's facing when Aim is near zero.
            Vector3 dir = Aim.sqrMagnitude > 0.01f ? Aim.normalized : p.transform.forward;
            float dt = TickInterval.Value;
            Pulses++;
            Trace beam = Cast(p, Origin(p), dir);
            // Collected into a list because the decay loop below checks membership in it.
            List<Character> hit = Character.GetAllCharacters().Where(
                c => Affects(p, beam, c)).ToList();
            foreach (Character c in hit)
            {
                // A first hit starts exposure at zero, so a new target begins at one stack; later
                // hits add TickInterval.
                float total = exposure.TryGetValue(c, out float v) ? v + dt : 0f;
                exposure[c] = total;
                HitData eh = new HitData();
                // Example: 16 lightning per second at a 0.25 s tick deals 4 per pulse.
                eh.m_damage.m_lightning = LightningDamagePerSecond.Value * dt;
                // Fire DOT: the burn status scales with the stack count.
                eh.m_statusEffectHash = BurnHash;
                // Worked numbers: with TickInterval 0.25 and StackSeconds 1, exposure goes 0,
                // 0.25, 0.5, 0.75, 1.0, giving 1, 1, 1, 1, 2 stacks, capped at MaxStacks. The
                // 0.001 added in Stacks keeps a float sum that lands just below a whole multiple
                // of StackSeconds from losing a stack.
                eh.m_itemLevel = (short)Stacks(total);
                eh.m_point = Closest(beam.Start, beam.End, c.GetCenterPoint());
                eh.m_dir = dir;
                // No push, stagger, dodge or block for the target; the hit counts as ranged player
                // damage from the caster.
                eh.m_hitType = HitData.HitType.PlayerHit;
                eh.m_pushForce = 0f;
                eh.m_staggerMultiplier = 0f;
                eh.m_dodgeable = false;
                eh.m_blockable = false;
                eh.m_ranged = true;
                eh.SetAttacker(p);
                c.Damage(eh);
                ShockHits++;
            }

            // Loops over a copy of the keys because it removes and rewrites entries. Dead or
            // destroyed characters drop out. Enemies outside the beam lose TickInterval per pulse,
            // so exposure built over 2 s takes a little over 2 s of absence to clear, and a target
            // back in the beam before then keeps its stacks.
            foreach (Character c in exposure.Keys.ToArray())
            {
                if (!c || c.IsDead())
                {
                    exposure.Remove(c);
                    continue;
                }
                if (hit.Contains(c))
                {
                    continue;
                }

                float left = exposure[c] - dt;
                if (left < 0f)
                {
                    exposure.Remove(c);
                }
                else
                {
                    exposure[c] = left;
                }
            }

            // Pickaxe and chop damage on the obstacle that blocks the beam.
            IDestructible o = Obstacle(beam.Blocker);
            // Example: 80 per second at a 0.25 s tick puts 20 pickaxe and 20 chop damage on the
            // obstacle each pulse, plus 20 fire on buildings, with the tool tier taken from
            // ToolTier.
            if (o != null && ObstacleDamagePerSecond.Value > 0f)
            {
                HitData oh = new HitData();
                oh.m_damage.m_pickaxe = oh.m_damage.m_chop =
                    ObstacleDamagePerSecond.Value * dt;
                if (o is WearNTear)
                {
                    // Buildings also take fire damage.
                    oh.m_damage.m_fire = ObstacleDamagePerSecond.Value * dt;
                }
                oh.m_hitCollider = beam.Blocker;
                oh.m_point = beam.End;
                oh.m_dir = dir;
                oh.m_toolTier = (short)ToolTier.Value;
                oh.m_hitType = HitData.HitType.PlayerHit;
                oh.m_pushForce = 0f;
                oh.m_staggerMultiplier = 0f;
                oh.SetAttacker(p);
                // A failing Damage call is logged and the pulse carries on; the obstacle counter
                // advances only on success.
                try
                {
                    o.Damage(oh);
                    ObstacleHits++;
                }
                catch (Exception ex)
                {
                    Plugin.instance.InfoLog("ENERGY_WAVE_OBSTACLE_SKIPPED " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Network time in ticks, or 0 without a session.
        /// </summary>
        internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L;

        /// <summary>
        /// Burn end time stored on the character's ZDO, or 0 when it has none.
        /// </summary>
        internal static long BurnUntil(Character c)
        {
            ZDO data = NetworkMagic.Data(c);
            return data == null ? 0L : data.GetLong(BurnUntilHash, 0L);
        }

        internal static bool Burning(Character c) => c && BurnUntil(c) > Now;

        /// <summary>
        /// Stored stacks count only while the burn is live; an expired burn reads as zero stacks.
        /// </summary>
        internal static int BurnStacks(Character c)
        {
            ZDO data = NetworkMagic.Data(c);
            return data == null || !Burning(c) ? 0 : data.GetInt(BurnStacksHash, 0);
        }

        /// <summary>
        /// Skipped when NetworkMagic reports graphics are off; StartVisuals counts only the bursts
        /// actually played.
        /// </summary>
        internal static void PlayStart(Vector3 point)
        {
            if (!NetworkMagic.Graphics)
            {
                return;
            }
            StartVisuals++;
            EnergyWaveBurst.Play(point);
        }

        /// <summary>
        /// Gives the player a fresh copy of the rune's item data linked to its prefab. Returns
        /// null, after a message, when the inventory has no room.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(item))
            {
                MagicSystem.Say(player, "Inventario cheio.");
                return null;
            }

            return item;
        }

        /// <summary>
        /// Ends any channel with the reason scene shutdown, which also sets the cooldown, before
        /// clearing beam and burn state.
        /// </summary>
        internal static void Clear()
        {
            Stop("scene shutdown");
            WaveBeams.Clear();
            EnergyBurnTracker.Clear();
        }

        /// <summary>
        /// Makes a visual-only copy of a vanilla prefab. The copy is built under an inactive
        /// holder, so none of its components wake before scripts, colliders, rigidbodies, audio and
        /// optionally lights are destroyed and mesh renderers disabled. It is then moved to the
        /// local origin under parent, or placed at position and rotation in the world when parent
        /// is null, with a uniform scale. Returns null for a missing prefab.
        /// </summary>
        internal static GameObject Copy(GameObject prefab, Transform parent, Vector3 position,
            Quaternion rotation, float scale, bool lights)
        {
            if (!prefab)
            {
                return null;
            }
            GameObject holder = new GameObject("AncientRunes_WaveStaging");
            holder.SetActive(false);
            try
            {
                GameObject fx = Object.Instantiate(prefab, holder.transform, false);
                foreach (MonoBehaviour mb in fx.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    Object.DestroyImmediate(mb);
                }
                foreach (Collider col in fx.GetComponentsInChildren<Collider>(true))
                {
                    Object.DestroyImmediate(col);
                }
                foreach (Rigidbody rb in fx.GetComponentsInChildren<Rigidbody>(true))
                {
                    Object.DestroyImmediate(rb);
                }
                foreach (AudioSource s in fx.GetComponentsInChildren<AudioSource>(true))
                {
                    Object.DestroyImmediate(s);
                }
                if (!lights)
                {
                    foreach (Light l in fx.GetComponentsInChildren<Light>(true))
                    {
                        Object.DestroyImmediate(l);
                    }
                }
                foreach (MeshRenderer mr in fx.GetComponentsInChildren<MeshRenderer>(true))
                {
                    mr.enabled = false;
                }
                fx.name = "AncientRunes_WaveNative_" + prefab.name;
                fx.transform.SetParent(parent, false);
                if (parent)
                {
                    fx.transform.localPosition = Vector3.zero;
                    fx.transform.localRotation = Quaternion.identity;
                }
                else
                {
                    fx.transform.position = position;
                    fx.transform.rotation = rotation;
                }
                fx.transform.localScale = Vector3.one * scale;
                return fx;
            }
            finally
            {
                // The holder is destroyed even on failure; by then a successful copy has already
                // been moved out of it.
                Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Console command that gives the local player the rune and, on success, tells them to
        /// place it on the hotbar.
        /// </summary>
        sealed class Command : ConsoleCommand
        {
            public override string Name => "rentenix_wave";
            public override string Help => "Entrega a runa Energy Wave.";

            public override void Run(string[] args)
            {
                if (Player.m_localPlayer && ZNet.instance &&
                    Give(Player.m_localPlayer) != null)
                {
                    MagicSystem.Say(Player.m_localPlayer,
                        "Runa de Energy Wave recebida. Arraste para a hotbar.");
                }
            }
        }
    }
}
