/*
 * Gives the local player a timed flight from a rune item, plus a slow, damage-free descent once
 * the flight ends. Initialize binds the settings and patches four game methods, and it defers item
 * and status registration until vanilla prefabs exist. TryCast starts a flight by setting Owner,
 * and every later step keys off that static. The Motion prefix replaces native movement with Fly
 * while Owner is set, and the Controls prefix turns jump and crouch into the Vertical value that
 * Fly reads. Tick checks each end condition and calls Stop. Stop hands the player to BeginLanding,
 * and LandingTick watches for touchdown until the landing is cleared.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace RenteNix.Test
{
    /// <summary>
    /// All state is static, so only one flight (Owner) and one landing (Landing) can exist at a
    /// time, both for the local player.
    /// </summary>
    internal static class ModerFlight
    {
        internal const string RuneName = "RenteNix_ModerFlightRune";
        internal const string FlightStatusName = "RenteNix_ModerFlight";
        internal const string LandingStatusName = "RenteNix_ModerFlightLanding";
        internal const string TakeoffStage = "ModerFlightTakeoff";
        internal const string FlyingStage = "ModerFlightFlying";
        internal const string LandingStage = "ModerFlightLanding";
        /// <summary>
        /// Key of a long network-clock tick value written to the player's ZDO at takeoff and reset
        /// to 0 on stop.
        /// </summary>
        internal const string UntilKey = "AncientRunes.flight.until";
        /// <summary>
        /// Set from the reason string passed to Stop and cleared to empty by each new takeoff.
        /// </summary>
        internal static string LastStopReason = "";
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> FlySpeed;
        internal static ConfigEntry<float> VerticalSpeed;
        internal static ConfigEntry<float> SprintMultiplier;
        internal static ConfigEntry<float> TakeoffBoost;
        internal static ConfigEntry<float> Stamina;
        internal static ConfigEntry<float> StaminaPerSecond;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> LandingFallSpeed;
        internal static ConfigEntry<bool> SafeLanding;
        internal static ConfigEntry<bool> CancelOnDamage;
        /// <summary>
        /// Set only at the end of Register, and TryCast refuses to cast until then, so the animator
        /// hashes and status effects always exist before Fly or Stop use them.
        /// </summary>
        internal static bool Ready;
        internal static Player Owner;
        /// <summary>
        /// StartedAt, EndsAt and NextCast are measured on Time.time, the same clock that Tick and
        /// TryCast compare against.
        /// </summary>
        internal static float StartedAt;
        internal static float EndsAt;
        internal static float NextCast;
        /// <summary>
        /// CastCount, TakeoffVisuals, LandingVisuals and Touchdowns are counters that only ever
        /// increase here.
        /// </summary>
        internal static int CastCount;
        internal static int TakeoffVisuals;
        internal static int LandingVisuals;
        internal static int Touchdowns;
        internal static GameObject TakeoffSfx;
        internal static GameObject WingSfx;
        internal static GameObject LandSfx;
        internal static GameObject LandVfx;
        internal static GameObject TakeoffVfx;
        internal static GameObject MistPrefab;
        internal static Sprite Icon;
        /// <summary>
        /// Stays 0 when the native SlowFall effect is not found, and is only written to the
        /// registration log.
        /// </summary>
        internal static float NativeSlowFallSpeed;
        internal const string NativeSlowFall = "SlowFall";
        internal const string NativeMist = "vfx_Cold";
        internal static readonly string[] TakeoffSfxCandidates = { "sfx_dragon_flap", "sfx_dragon_wingflap" };
        internal static readonly string[] WingSfxCandidates = { "sfx_dragon_wingflap", "sfx_dragon_wings", "sfx_dragon_flap", "sfx_dragon_fly" };
        internal static readonly string[] LandSfxCandidates = { "sfx_dragon_footstep", "sfx_land" };
        internal static readonly string[] LandVfxCandidates = { "fx_dragon_land", "vfx_dragon_land", "fx_dragon_stomp", "vfx_dragon_stomp" };
        internal static readonly string[] TakeoffVfxCandidates = { "fx_dragon_land" };
        internal static float Vertical;
        /// <summary>
        /// When set, TestVertical, TestMove and TestRun override the vertical input, move direction
        /// and run flag that Fly and Controls would otherwise read from the player.
        /// </summary>
        internal static float? TestVertical;
        internal static Vector3? TestMove;
        internal static bool? TestRun;
        /// <summary>
        /// Harmony field references that read and write private Character fields by name, resolved
        /// once when the class is initialized.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> currentVel = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        private static readonly AccessTools.FieldRef<Character, float> lastGroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
        private static readonly AccessTools.FieldRef<Character, float> jumpTimer = AccessTools.FieldRefAccess<Character, float>("m_jumpTimer");
        private static readonly AccessTools.FieldRef<Character, Vector3> moveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, Quaternion> lookYaw = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Character, bool> running = AccessTools.FieldRefAccess<Character, bool>("m_run");
        internal static readonly AccessTools.FieldRef<Character, float> maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        /// <summary>
        /// The private methods are bound as open-instance delegates, so each call passes the
        /// character explicitly.
        /// </summary>
        private static readonly Func<Character, bool> takeInput = AccessTools.MethodDelegate<Func<Character, bool>>(
            AccessTools.Method(typeof(Character), "TakeInput"), null, true);
        private static readonly Action<Character> eyeRotation = AccessTools.MethodDelegate<Action<Character>>(
            AccessTools.Method(typeof(Character), "UpdateEyeRotation"), null, true);
        private delegate void PushbackDelegate(Character c, ref Vector3 velocity);
        private static readonly PushbackDelegate pushback = AccessTools.MethodDelegate<PushbackDelegate>(
            AccessTools.Method(typeof(Character), "AddPushbackForce"), null, true);
        /// <summary>
        /// Time.fixedTime of the last physics step Fly handled, and -1 when the native motion has
        /// taken over; Airborne compares against it.
        /// </summary>
        private static float lastFlyStep = -1f;
        /// <summary>Aceleracao via Vector3.MoveTowards.</summary>
        internal const float Acceleration = 20f;
        /// <summary>
        /// Seconds after takeoff during which ground contact does not hand control back to native
        /// motion, so a takeoff that starts on the ground is not cancelled on its first steps.
        /// </summary>
        internal const float GroundGrace = 0.6f;
        internal const float LandingTimeout = 90f; // limite duro da lenta + pouso ate tocar o chao

        /// <summary>
        /// Console command that puts one rune into the local player's inventory, and only speaks
        /// the confirmation when Give returned an item.
        /// </summary>
        private sealed class Command : ConsoleCommand
        {
            public override string Name => "rentenix_flight";
            public override string Help => "Entrega a runa Moder Flight.";
            public override void Run(string[] args)
            {
                if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) != null)
                {
                    MagicSystem.Say(Player.m_localPlayer, "Runa de Moder Flight recebida. Arraste para a hotbar.");
                }
            }
        }

        /// <summary>
        /// Uses Unity's object truth test, so a destroyed Owner also reads as inactive.
        /// </summary>
        internal static bool Active => Owner;

        /// <summary>
        /// Reads a static int field of Character by reflection; GetValue(null) only works for
        /// static fields.
        /// </summary>
        private static int Hash(string field)
        {
            return (int)AccessTools.Field(typeof(Character), field).GetValue(null);
        }

        internal static int FlightHash => FlightStatusName.GetStableHashCode();
        internal static int LandingHash => LandingStatusName.GetStableHashCode();

        /// <summary>
        /// True only if Fly handled a step within the last three fixed steps; with a fixedDeltaTime
        /// of 0.02 that window is 0.061 s, so it turns false soon after the ground handoff or a
        /// stop.
        /// </summary>
        internal static bool Airborne(Player p)
        {
            return p && Owner == p && Time.fixedTime - lastFlyStep <= Time.fixedDeltaTime * 3f + 0.001f;
        }

        // Pose de queda: animator falling sem estar tocando o chao.
        internal static bool FallingPose(Player p)
        {
            // Both animator hashes are read in Register, so before then they are 0.
            Animator a = p ? p.GetComponentInChildren<Animator>() : null;
            return a && a.GetBool(animFalling) && !a.GetBool(animOnGround);
        }

        internal static void Initialize(Plugin p, Harmony h)
        {
            // Each Bind call clamps the value to the given range through AcceptableValueRange and
            // marks the setting admin-only.
            Duration = Bind(p, "Duration", 10f, 3f, 60f, "Duracao do voo em segundos.");
            FlySpeed = Bind(p, "FlySpeed", 8f, 2f, 30f, "Velocidade horizontal do voo em m/s (correr multiplica por SprintMultiplier).");
            VerticalSpeed = Bind(p, "VerticalSpeed", 6f, 1f, 20f, "Velocidade de subida (pular) e descida (agachar) em m/s.");
            SprintMultiplier = Bind(p, "SprintMultiplier", 1.5f, 1f, 3f, "Multiplicador da velocidade horizontal com a tecla de correr. Nao gasta estamina extra.");
            TakeoffBoost = Bind(p, "TakeoffBoost", 8f, 0f, 25f, "Impulso vertical da decolagem em m/s (lancamento nativo, como a catapulta). O impulso desacelera ate pairar.");
            Stamina = Bind(p, "Stamina", 30f, 0f, 100f, "Estamina gasta ao decolar.");
            StaminaPerSecond = Bind(p, "StaminaPerSecond", 0f, 0f, 30f, "Estamina gasta por segundo em voo. Se acabar, o voo termina (com pouso seguro). 0 = sem custo continuo.");
            Cooldown = Bind(p, "Cooldown", 180f, 0f, 1800f, "Recarga em segundos, contada a partir da decolagem (pousar antes nao adianta nem atrasa a recarga).");
            LandingFallSpeed = Bind(p, "LandingFallSpeed", 5f, 1f, 20f, "Velocidade maxima de queda (m/s) durante o pouso seguro.");
            SafeLanding = p.Config.Bind("ModerFlight", "SafeLanding", true,
                new ConfigDescription("Ao terminar o voo (tempo, runa, estamina, dano, teleporte), desce devagar e sem dano de queda ate tocar o chao.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CancelOnDamage = p.Config.Bind("ModerFlight", "CancelOnDamage", false,
                new ConfigDescription("Encerra o voo (com pouso seguro) quando o jogador recebe dano. Desligado: ser atingido nao derruba.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Register runs later, when vanilla prefabs exist, and unsubscribes itself once it
            // succeeds.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());
            // The UpdateMotion and SetControls prefixes only act when the patched instance is
            // Owner; the ApplyDamage patch is a postfix and the Logout patch a prefix.
            h.Patch(AccessTools.Method(typeof(Character), "UpdateMotion"),
                prefix: new HarmonyMethod(typeof(ModerFlight), nameof(Motion)));
            h.Patch(AccessTools.Method(typeof(Player), "SetControls"),
                prefix: new HarmonyMethod(typeof(ModerFlight), nameof(Controls)));
            h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                postfix: new HarmonyMethod(typeof(ModerFlight), nameof(Damaged)));
            h.Patch(AccessTools.Method(typeof(Game), "Logout"),
                prefix: new HarmonyMethod(typeof(ModerFlight), nameof(Logout)));
        }

        private static ConfigEntry<float> Bind(Plugin p, string key, float @default, float min, float max, string help)
        {
            return p.Config.Bind("ModerFlight", key, @default, new ConfigDescription(help, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static GameObject First(params string[] names)
        {
            // Tries the names in order and returns the first prefab that exists, or null if none
            // do, so earlier names in each candidate array win.
            return names.Select(n => PrefabManager.Instance.GetPrefab(n)).FirstOrDefault(g => g);
        }

        private static void Register()
        {
            // The rune is a clone of the Stone prefab that becomes a single-stack, weightless-ish
            // material which can pass through portals.
            var item = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Moder Flight",
                Description = "Ganhe as asas da Moder e voe por alguns segundos. Pular sobe, agachar desce, correr acelera. Reutilize a runa para pousar antes. Ao fim do voo voce desce devagar, sem dano de queda. Durante o voo nao e possivel usar runas que tomam o controle do corpo (como Astral Projection e Ice Breath)."
            });
            var data = item.ItemDrop.m_itemData.m_shared;
            data.m_itemType = ItemDrop.ItemData.ItemType.Material;
            data.m_maxStackSize = 1;
            data.m_maxQuality = 1;
            data.m_weight = 0.2f;
            data.m_teleportable = true;
            var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // The icon is drawn procedurally as 64×64 row-major pixels at index y*64+x, with the
            // circle centered on (32,32).
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32));
                    float m = Mathf.Abs(x - 32);
                    // m is the horizontal distance from the center column, so both wings mirror.
                    // Worked case x=40, y=35: m=8, which falls between 25.2 and 37.6; (int)(8/5)=1
                    // is odd, so the notch test needs y≥32, and it passes.
                    bool wing = m > 3 && m < 24 && y > 24 + m * 0.15f && y < 30 + m * 0.95f && (((int)(m / 5f)) % 2 != 1 || y >= 26 + m * 0.75f);
                    // For the same pixel, 35 > 27+7.6, so it is a feather as well as a wing.
                    bool feather = wing && (y > 27 + m * 0.95f || m > 22);
                    bool torso = m <= 3 && y > 18 && y < 40;
                    bool head = Vector2.Distance(new Vector2(x, y), new Vector2(32, 42)) < 3f;
                    bool tail = y < 20 && y > 8 && (x * 5 + y * 11) % 13 == 0 && m < 14;
                    bool halo = Mathf.Abs(d - 27) < 1.4f;
                    // Layers are tested in order, so the first true one wins: outside radius 29 is
                    // transparent, then head, feather, wing, torso, tail and halo, and otherwise
                    // the dark background. The example pixel is 8.5 from the center, so it gets
                    // the feather color.
                    px[y * 64 + x] = d > 29 ? Color.clear :
                        head ? new Color(0.85f, 0.95f, 1f) :
                        feather ? new Color(0.95f, 1f, 1f) :
                        wing ? new Color(0.45f, 0.72f, 0.95f, 0.95f) :
                        torso ? new Color(0.6f, 0.75f, 0.9f) :
                        tail ? new Color(0.85f, 0.97f, 1f) :
                        halo ? new Color(0.5f, 0.85f, 1f) : new Color(0.06f, 0.1f, 0.18f);
                }
            }
            icon.SetPixels(px);
            icon.Apply();
            Icon = Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            data.m_icons = new[] { Icon };
            // If this throws, Ready stays false and the handler stays subscribed, so TryCast keeps
            // refusing.
            if (!RuneRegistry.RegisterItem(item)) { throw new InvalidOperationException("Moder Flight registration failed"); }
            TakeoffSfx = First(TakeoffSfxCandidates);
            WingSfx = First(WingSfxCandidates);
            LandSfx = First(LandSfxCandidates);
            LandVfx = First(LandVfxCandidates);
            TakeoffVfx = First(TakeoffVfxCandidates);
            MistPrefab = PrefabManager.Instance.GetPrefab(NativeMist);
            // The animator parameter hashes are read from static fields of Character and later
            // used by Fly and FallingPose.
            animFalling = Hash("s_animatorFalling");
            animOnGround = Hash("s_onGround");
            animForward = Hash("s_forwardSpeed");
            animSideway = Hash("s_sidewaySpeed");
            RegisterStatus();
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_MODER_FLIGHT_REGISTERED takeoffSfx=" + Name(TakeoffSfx) + " wingSfx=" + Name(WingSfx) + " landSfx=" + Name(LandSfx) + " landFx=" + Name(LandVfx) + " takeoffFx=" + Name(TakeoffVfx) + " mist=" + Name(MistPrefab) + " slowFall=" + NativeSlowFallSpeed);
        }

        private static string Name(GameObject g) { return g ? g.name : "none"; }

        private static void RegisterStatus()
        {
            // The flight status TTL of 10 is a default that TryCast overwrites with Duration on
            // every cast.
            ModerFlightStatus status = ScriptableObject.CreateInstance<ModerFlightStatus>();
            status.name = FlightStatusName;
            status.m_name = "Voo da Moder";
            status.m_tooltip = "Voando: pular sobe, agachar desce. Reutilize a runa para pousar.";
            status.m_icon = Icon;
            status.m_ttl = 10f;
            status.m_startEffects = new EffectList();
            status.m_stopEffects = new EffectList();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));

            var nativeSlow = PrefabManager.Cache.GetPrefab<StatusEffect>(NativeSlowFall) as SE_Stats;
            // The landing status is a copy of the native SlowFall effect when that exists, so it
            // keeps that effect's other settings and icon, and otherwise it is a blank SE_Stats.
            var slow = nativeSlow ? UnityEngine.Object.Instantiate(nativeSlow) : ScriptableObject.CreateInstance<SE_Stats>();
            NativeSlowFallSpeed = nativeSlow ? nativeSlow.m_maxMaxFallSpeed : 0f;
            slow.name = LandingStatusName;
            slow.m_name = "Pouso seguro";
            slow.m_tooltip = "Descendo devagar depois do voo, sem dano de queda.";
            if (!slow.m_icon) { slow.m_icon = Icon; }
            slow.m_ttl = LandingTimeout;
            // A fall-damage modifier of -1 with a capped fall speed is what makes the descent
            // damage-free; BeginLanding sets both again on the live instance, so later config
            // changes still apply.
            slow.m_maxMaxFallSpeed = LandingFallSpeed.Value;
            slow.m_fallDamageModifier = -1f;
            slow.m_startEffects = new EffectList();
            slow.m_stopEffects = new EffectList();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(slow, false));
        }

        private static bool Local(Player p)
        {
            // Rules out remote players, offline play and players who are dead, teleporting or in a
            // cutscene.
            return p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene();
        }

        /// <summary>Click na runa: decola, ou (se ja voando) pousa com seguranca. A runa pode ser reutilizada no ar.</summary>
        internal static bool TryCast(Player player)
        {
            if (!Ready || !player || player != Player.m_localPlayer || !ZNet.instance) { return false; }
            // This check comes before every other one, so reusing the rune in the air always
            // lands, even during cooldown or with no stamina.
            if (Active)
            {
                // A runa pode ser reutilizada no ar para pousar antes do fim do tempo.
                Stop("rune");
                return true;
            }
            if (!Local(player) || player.IsAttached() || player.InAttack() || player.IsStaggering() || player.InPlaceMode()) { return false; }
            // When a different local player casts, the cooldown starts from zero instead of
            // carrying over.
            if (lastCaster != player) { lastCaster = player; NextCast = 0f; }
            if (Time.time < NextCast)
            {
                MagicSystem.Say(player, "Moder Flight recarregando: " + (NextCast - Time.time).ToString("0") + "s");
                return false;
            }
            float cost = Stamina.Value;
            if (cost > 0f && !player.HaveStamina(cost))
            {
                MagicSystem.Say(player, "Estamina insuficiente para Moder Flight.");
                return false;
            }
            // With a per-second cost, stamina must stay above zero after the takeoff cost.
            // Example: 30 stamina, cost 30 and 5 per second gives 30−30 ≤ 0, so the cast is
            // refused; otherwise Tick would stop the flight on its first frame.
            if (StaminaPerSecond.Value > 0f && player.GetStamina() - cost <= 0f)
            {
                MagicSystem.Say(player, "Estamina insuficiente para Moder Flight.");
                return false;
            }
            if (cost > 0f) { player.UseStamina(cost); }
            // Ends any landing left from an earlier flight before the new Owner is set.
            ClearLanding();
            Owner = player;
            StartedAt = Time.time;
            EndsAt = Time.time + Duration.Value;
            // Cooldown counts from takeoff, so landing early neither shortens nor lengthens it.
            NextCast = Time.time + Cooldown.Value;
            CastCount++;
            LastStopReason = "";
            Vertical = 0f;
            // Auto-run is switched off through reflection so that it does not keep feeding a move
            // direction into the flight.
            AccessTools.Field(typeof(Player), "m_autoRun").SetValue(player, false);
            // Decolagem com o lancamento nativo (ForceJump), como a catapulta. A estamina que
            // o ForceJump gasta e devolvida: o custo ja foi cobrado acima.
            Rigidbody body = ModerFlight.body(player);
            // Keeps the current horizontal velocity and adds the vertical boost: moving at (3,0,4)
            // with a boost of 8 gives (3,8,4). Fly then eases this toward the hover velocity.
            Vector3 impulse = (body ? Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up) : Vector3.zero)
                + Vector3.up * TakeoffBoost.Value;
            float before = player.GetStamina();
            player.ForceJump(impulse, true);
            // Any stamina ForceJump spent is measured as a before/after difference and given back.
            float refunded = before - player.GetStamina();
            if (refunded > 0f) { player.AddStamina(refunded); }
            // Gravity is switched off here and again on every Fly step, and Stop switches it back
            // on.
            if (body) { body.useGravity = false; }
            StatusEffect status = player.GetSEMan().AddStatusEffect(FlightHash, true);
            if (status) { status.m_ttl = Duration.Value; }
            ZDO data = NetworkMagic.Data(player);
            // Written only when this client owns the ZDO. A 10 s duration adds 10 × 10,000,000 =
            // 100,000,000 ticks to the network time.
            if (data != null && data.IsOwner()) { data.Set(UntilKey, ZNet.instance.GetTime().Ticks + (long)(Duration.Value * TimeSpan.TicksPerSecond)); }
            FlightVisuals.Refresh();
            Vector3 feet = player.transform.position;
            // The takeoff burst plays locally and is also passed to NetworkMagic.FlightTakeoff
            // with the same feet position.
            PlayTakeoff(feet);
            NetworkMagic.FlightTakeoff(player, feet);
            MagicSystem.Say(player, "Moder Flight: " + Duration.Value.ToString("0") + "s. Pular sobe, agachar desce; reutilize a runa para pousar.");
            Plugin.instance.InfoLog("MODER_FLIGHT_START duration=" + Duration.Value + " speed=" + FlySpeed.Value + " vertical=" + VerticalSpeed.Value + " cooldown=" + Cooldown.Value);
            return true;
        }

        internal static void Stop(string reason)
        {
            // Owner is cleared before any other work, so a second Stop, for example one from
            // Motion's error path, returns at once and Active is already false during cleanup.
            if (!Owner) { return; }
            Player p = Owner;
            Owner = null;
            LastStopReason = reason;
            Vertical = 0f;
            try
            {
                if (p)
                {
                    Rigidbody body = ModerFlight.body(p);
                    if (body) { body.useGravity = true; }
                    // m_maxAirAltitude acompanha o voo: a queda passa a contar a partir daqui.
                    maxAirAltitude(p) = p.transform.position.y;
                    SEMan seMan = p.GetSEMan();
                    if (seMan != null && seMan.HaveStatusEffect(FlightHash)) { seMan.RemoveStatusEffect(FlightHash, true); }
                    ZDO data = NetworkMagic.Data(p);
                    if (data != null && data.IsOwner()) { data.Set(UntilKey, 0L); }
                    FlightVisuals.Refresh();
                    // Landing starts for every reason except death and the three reasons that mean
                    // the player or the session is going away.
                    if (!p.IsDead() && reason != "scene shutdown" && reason != "logout" && reason != "player lost")
                    {
                        BeginLanding(p);
                    }
                }
            }
            catch (Exception ex) { Plugin.instance.ErrorLog("MODER_FLIGHT_STOP_PARTIAL " + ex.Message); }
            Plugin.instance.InfoLog("MODER_FLIGHT_STOP reason=" + reason + " flew=" + (Time.time - StartedAt).ToString("0.0") + "s");
        }

        // Pouso seguro = SE_Stats com maxMaxFallSpeed + fallDamageModifier. Continua ate tocar o chao ou o timeout.
        private static void BeginLanding(Player p)
        {
            // Landing tracking starts even with SafeLanding off, so LandingTick still detects
            // touchdown and plays the landing effects, only without the slow-fall status.
            Landing = p;
            landingSince = Time.time;
            groundedFor = 0f;
            if (!SafeLanding.Value) { return; }
            SE_Stats status = p.GetSEMan().AddStatusEffect(LandingHash, true) as SE_Stats;
            if (status)
            {
                status.m_maxMaxFallSpeed = LandingFallSpeed.Value;
                status.m_fallDamageModifier = -1f;
                status.m_ttl = LandingTimeout;
            }
        }

        internal static void ClearLanding()
        {
            // Landing is cleared before the status removal, so even if that throws the landing is
            // no longer tracked.
            Player p = Landing;
            Landing = null;
            groundedFor = 0f;
            try
            {
                SEMan se = p ? p.GetSEMan() : null;
                if (se != null && se.HaveStatusEffect(LandingHash)) { se.RemoveStatusEffect(LandingHash, true); }
            }
            catch { }
        }

        private static void LandingTick()
        {
            Player p = Landing;
            if (!p) { return; }
            // A landing that belongs to a player who is no longer the local one, is dead, or is
            // offline is dropped without effects.
            if (p != Player.m_localPlayer || p.IsDead() || !ZNet.instance) { ClearLanding(); return; }
            // Hard limit: after LandingTimeout seconds the landing ends even if the ground was
            // never reached.
            if (Time.time - landingSince > LandingTimeout) { ClearLanding(); return; }
            // Swimming or being attached counts as ground, and any frame in the air resets the
            // timer, so the contact must be continuous.
            if (p.IsOnGround() || p.IsSwimming() || p.IsAttached()) { groundedFor += Time.deltaTime; } else { groundedFor = 0f; }
            // 0.15s de chao firme.
            if (groundedFor >= 0.15f)
            {
                Touchdowns++;
                Vector3 landed = p.transform.position;
                // Na agua, sem efeitos de pouso.
                if (!p.IsSwimming()) { PlayLanding(landed); NetworkMagic.FlightLanding(p, landed); }
                ClearLanding();
            }
        }

        // Motion substitui o UpdateMotion nativo durante o voo.
        private static bool Motion(Character __instance, float __0)
        {
            // A Harmony prefix: returning true lets the native UpdateMotion run, and returning
            // false skips it. __0 is its first argument, the step time.
            if (!Owner || __instance != Owner) { return true; }
            try { return !Fly(Owner, __0); }
            catch (Exception ex) { Plugin.instance.ErrorLog("MODER_FLIGHT_MOTION_FAILED " + ex); Stop("motion error"); return true; }
        }

        internal static bool Fly(Player p, float dt)
        {
            // Returning false from Fly leaves the step to native motion, while Owner stays set.
            if (p.IsDead()) { return false; }
            Rigidbody body = ModerFlight.body(p);
            if (!body) { return false; }
            // These two counters keep advancing while the native motion step is skipped.
            lastGroundTouch(p) += dt;
            jumpTimer(p) += dt;
            float vertical = Mathf.Clamp(TestVertical.HasValue ? TestVertical.Value : Vertical, -1f, 1f);
            // After the grace period, touching ground without holding ascend hands the step back
            // to native motion but does not end the flight, so pressing jump on a later step makes
            // Fly take over again.
            if (p.IsOnGround() && vertical <= 0f && Time.time - StartedAt > GroundGrace)
            {
                // Volta ao chao sem o botao de pousar: entrega ao nativo no mesmo passo.
                body.useGravity = true;
                lastFlyStep = -1f;
                return false;
            }
            Vector3 wish = TestMove.HasValue ? TestMove.Value : moveDir(p);
            wish = Vector3.ProjectOnPlane(wish, Vector3.up);
            // Inputs longer than 1 are scaled down to length 1, and shorter analog inputs keep
            // their length.
            if (wish.sqrMagnitude > 1f) { wish.Normalize(); }
            if (!p.CanMove()) { wish = Vector3.zero; }
            bool running = TestRun.HasValue ? TestRun.Value : ModerFlight.running(p);
            // Example: FlySpeed 8, sprinting at ×1.5, full forward input and full ascent at
            // VerticalSpeed 6 gives a desired velocity of 12 m/s horizontally and 6 m/s up.
            Vector3 desired = wish * FlySpeed.Value * (running ? SprintMultiplier.Value : 1f) + Vector3.up * vertical * VerticalSpeed.Value;
            // The velocity changes by at most Acceleration*dt per step: with dt 0.02 that is 0.4
            // m/s, so going from rest to the 13.4 m/s example above takes about 34 steps (0.67 s).
            // This easing also slows the takeoff boost down to a hover.
            Vector3 velocity = Vector3.MoveTowards(body.linearVelocity, desired, Acceleration * dt);
            // Pushback force from hits is added to the velocity through the game's own method, so
            // knockback still moves a flying player.
            pushback(p, ref velocity);
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            if (flat.sqrMagnitude > 0.0001f)
            {
                // Only the part of the velocity pointing into a wall is removed, so the player
                // slides along it: velocity (5,0,0) against a normal of (-1,0,0) gives into=-5,
                // and the result is (0,0,0).
                if (WallNormal(p, flat, dt, out Vector3 wall))
                {
                    float into = Vector3.Dot(velocity, wall);
                    if (into < 0f) { velocity -= wall * into; }
                }
            }
            // The result goes to both the character's cached velocity and the rigidbody, so the
            // two agree.
            currentVel(p) = velocity;
            body.linearVelocity = velocity;
            body.useGravity = false;
            body.angularVelocity = Vector3.zero;
            lastFlyStep = Time.fixedTime;
            // Keeping the fall origin at the current height means a long flight never builds up
            // fall damage.
            maxAirAltitude(p) = p.transform.position.y;
            // Turns toward the look yaw at the player's own turn speed, the way the skipped native
            // motion would turn it.
            body.rotation = Quaternion.RotateTowards(p.transform.rotation, lookYaw(p), p.m_turnSpeed * dt);
            eyeRotation(p);
            ZSyncAnimation anim = zanim(p);
            if (anim)
            {
                // Holds the falling pose with zero movement speeds for as long as the flight
                // lasts.
                anim.SetBool(animFalling, true);
                anim.SetBool(animOnGround, false);
                anim.SetFloat(animForward, 0f);
                anim.SetFloat(animSideway, 0f);
            }
            return true;
        }

        /// <summary>
        /// Shared result buffer; a cast fills at most 16 hits and ignores the rest.
        /// </summary>
        private static readonly RaycastHit[] wallHits = new RaycastHit[16];
        private const float WallSkin = 0.08f;

        internal static bool WallNormal(Player p, Vector3 flat, float dt, out Vector3 normal)
        {
            normal = Vector3.zero;
            CapsuleCollider col = p.GetComponent<CapsuleCollider>();
            if (!col) { return false; }
            Transform t = p.transform;
            // A escala do jogador entra no raio e na altura da capsula.
            float inflate = Mathf.Max(t.lossyScale.x, t.lossyScale.z);
            float radius = col.radius * inflate * 0.95f;
            // Example: radius 0.5, height 1.8, scale 1 gives a cast radius of 0.475 and a
            // half-segment of 0.9−0.5=0.4.
            float seg = Mathf.Max(0f, col.height * t.lossyScale.y * 0.5f - col.radius * inflate);
            Vector3 center = t.TransformPoint(col.center);
            // Encolhe embaixo: raspar no chao nao conta como parede.
            Vector3 p1 = center + Vector3.up * seg;
            // The bottom end is raised by 0.15 (from 0.4 to 0.25 in the example), down to no lower
            // than the center.
            Vector3 p2 = center - Vector3.up * Mathf.Max(0f, seg - 0.15f);
            Vector3 dir = flat.normalized;
            int mask = 0;
            // The mask includes every layer the physics matrix lets the player's layer collide
            // with.
            for (int layer = 0; layer < 32; layer++)
            {
                if (!Physics.GetIgnoreLayerCollision(p.gameObject.layer, layer)) { mask |= 1 << layer; }
            }
            // Recua um pouco: cast que comeca ja sobreposto nao registra contato.
            int hits = Physics.CapsuleCastNonAlloc(p1 - dir * 0.35f, p2 - dir * 0.35f, radius, dir, wallHits,
                0.35f + flat.magnitude * dt + WallSkin, mask, QueryTriggerInteraction.Ignore);
            // Parede mais proxima (os resultados nao vem ordenados).
            float nearest = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = wallHits[i];
                // Skips the player's own body and child colliders.
                if (!hit.collider || hit.collider.attachedRigidbody == body(p) || hit.collider.transform.IsChildOf(t)) { continue; }
                // Skips hits at zero distance, which are shapes already overlapping at the start,
                // and steep-up normals (y > 0.7), which are floor-like surfaces.
                if (hit.distance <= 0f || hit.normal.y > 0.7f) { continue; }
                Vector3 wall = Vector3.ProjectOnPlane(hit.normal, Vector3.up);
                // Only walls facing against the movement count; a normal that points along the
                // movement is not blocking it.
                if (wall.sqrMagnitude < 0.0001f || Vector3.Dot(wall, dir) >= 0f) { continue; }
                if (hit.distance < nearest) { nearest = hit.distance; normal = wall.normalized; }
            }
            return nearest < float.MaxValue;
        }

        // Pular/agachar viram subida/descida (lidos do ZInput); os controles nativos correspondentes sao zerados.
        private static void Controls(Player __instance, ref bool __7, ref bool __8, ref bool __11)
        {
            // Harmony prefix on SetControls, acting only for Owner.
            if (!Owner || __instance != Owner) { return; }
            float vertical = 0f;
            if (TestVertical.HasValue)
            {
                vertical = TestVertical.Value;
            }
            else if (takeInput(__instance))
            {
                if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) { vertical += 1f; }
                // Pressing jump and crouch together cancels out to 0, which is a hover.
                if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) { vertical -= 1f; }
            }
            Vertical = vertical;
            // These three flag parameters are forced false after Vertical is read, so the same
            // presses do not reach the native controls.
            __7 = false;
            __8 = false;
            __11 = false;
        }

        private static void Damaged(Character __instance, HitData hit)
        {
            // Only hits with positive total damage count, and a hit equal to
            // UndyingWill.LastConverted is ignored.
            if (Owner && __instance == Owner && CancelOnDamage.Value && hit != null && hit != UndyingWill.LastConverted && hit.GetTotalDamage() > 0f) { Stop("damage"); }
        }

        private static void Logout()
        {
            // The logout reason skips BeginLanding, and ClearLanding then drops any landing
            // already in progress.
            Stop("logout");
            ClearLanding();
        }

        internal static void Tick()
        {
            // Visuals and the landing check run first and on every call, even when no flight is
            // active.
            FlightVisuals.Tick();
            LandingTick();
            if (!Owner) { return; }
            Player p = Owner;
            // Checks run in a fixed order and the first match gives the stop reason, so a dead
            // player who is also teleporting is recorded as "death".
            if (p != Player.m_localPlayer || !ZNet.instance) { Stop("player lost"); return; }
            if (p.IsDead()) { Stop("death"); return; }
            if (p.IsTeleporting()) { Stop("teleport"); return; }
            if (p.InCutscene()) { Stop("cutscene"); return; }
            if (p.IsAttached()) { Stop("attached"); return; }
            // EndsAt was fixed at takeoff, so changing Duration mid-flight does not move it.
            if (Time.time >= EndsAt) { Stop("duration"); return; }
            if (StaminaPerSecond.Value > 0f)
            {
                // The drain scales with frame time: 5 per second at deltaTime 0.02 costs 0.1 per
                // frame, and the flight stops once stamina drops below 0.1.
                float drain = StaminaPerSecond.Value * Time.deltaTime;
                if (p.GetStamina() <= 0f || p.GetStamina() < drain) { Stop("stamina"); return; }
                p.UseStamina(drain);
            }
        }

        internal static void PlayTakeoff(Vector3 feet)
        {
            // With NetworkMagic.Graphics false, nothing plays and the visual counters do not move.
            if (!NetworkMagic.Graphics) { return; }
            TakeoffVisuals++;
            ModerFlightBurst.Play(feet, TakeoffStage);
        }

        internal static void PlayLanding(Vector3 feet)
        {
            if (!NetworkMagic.Graphics) { return; }
            LandingVisuals++;
            ModerFlightBurst.Play(feet, LandingStage);
        }

        internal static ItemDrop.ItemData Give(Player player)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
            // Each call gives a fresh clone of the registered item data, with its drop prefab set
            // so the item can be dropped back into the world.
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            // Returns null when the inventory refuses the item, which is why the console command
            // then stays silent.
            if (!player.GetInventory().AddItem(data))
            {
                MagicSystem.Say(player, "Inventario cheio.");
                return null;
            }
            return data;
        }

        /// <summary>
        /// The player currently in the safe landing phase, or null; it is set by BeginLanding and
        /// cleared by ClearLanding.
        /// </summary>
        internal static Player Landing;
        /// <summary>
        /// landingSince is the Time.time when the landing began, and groundedFor is the continuous
        /// ground time that LandingTick needs to reach 0.15 s.
        /// </summary>
        private static float landingSince;
        private static float groundedFor;
        /// <summary>
        /// The last player who passed the cast checks; when it changes, NextCast resets.
        /// </summary>
        private static Player lastCaster;
        private static int animFalling, animOnGround, animForward, animSideway;
    }
}
