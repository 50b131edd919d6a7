/*
 * Lets the local player leave their body as a free camera that flies within a radius of it.
 * Initialize binds the settings, adds a console command that gives the rune and patches the game's
 * camera, input, interaction, damage and logout methods. TryCast starts a projection and stores
 * the caster in Owner, and each patch acts only while Owner is set. Every camera update,
 * CameraPrefix reads input and calls Step, which uses Sweep to move the camera without passing
 * through world geometry. Tick checks each frame whether to end the projection, and Stop undoes
 * the HUD, vision, emote and network changes.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenteNix.Test
{
    /// <summary>
    /// Everything is static, so only one projection can exist at a time, owned by the local player.
    /// </summary>
    static class AstralProjection
    {
        internal const string RuneName = "RenteNix_AstralProjectionRune";
        internal const string CastStage = "AstralProjectionCast";
        internal const string BodyStage = "AstralProjectionBody";
        internal const string ReturnStage = "AstralProjectionReturn";
        /// <summary>
        /// Key in the player's network data that holds the end time in ticks; Stop writes 0 to
        /// clear it.
        /// </summary>
        internal const string UntilKey = "AncientRunes.astral.until";
        /// <summary>
        /// Radius of the sphere that Sweep casts, so the camera keeps this distance from walls and
        /// terrain.
        /// </summary>
        internal const float CameraRadius = 0.25f;
        internal enum Pose { Kneel, Sit, None }

        /// <summary>
        /// Entries in the "AstralProjection" section are admin-only, while those in
        /// "AstralProjection.Local" are per client and only change this player's view and keys.
        /// </summary>
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<float> Stamina;
        internal static ConfigEntry<float> StaminaPerSecond;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> HostileRadius;
        internal static ConfigEntry<bool> CancelOnDamage;
        internal static ConfigEntry<bool> EnemiesThroughWalls;
        internal static ConfigEntry<KeyCode> CancelKey;
        internal static ConfigEntry<bool> HideHud;
        internal static ConfigEntry<Pose> BodyPose;
        internal static ConfigEntry<Color> WorldTint;
        internal static ConfigEntry<Color> EnemyColor;
        internal static ConfigEntry<float> FilterIntensity;
        internal static ConfigEntry<float> EnemyGlow;

        /// <summary>
        /// Becomes true only after Register succeeds, and TryCast refuses to cast until then.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Unity's bool conversion of a Player, so a destroyed Owner also counts as inactive.
        /// </summary>
        internal static bool Active => Owner;
        internal static Player Owner;
        /// <summary>
        /// All three are Time.time values in seconds, not network time.
        /// </summary>
        internal static float EndsAt, NextCast, StartedAt;
        internal static int CastCount, CastVisuals, ReturnVisuals;
        internal static Vector3 CameraPosition;
        internal static Quaternion CameraRotation = Quaternion.identity;
        /// <summary>
        /// Pitch is kept in signed degrees from -89 to 89. configClosedAt starts at -10 so the
        /// config grace period has already run out when the game starts.
        /// </summary>
        static float yaw, pitch, configClosedAt = -10f;
        /// <summary>
        /// When a different player casts, NextCast is reset so the old cooldown does not carry over
        /// to them.
        /// </summary>
        static Player lastCaster;
        static bool savedHud, hudChanged;
        /// <summary>
        /// Holds the emote that TryCast started, or null if none started, so Stop only ends an
        /// emote this rune began.
        /// </summary>
        static string poseEmote;
        static AstralVision vision;
        internal static GameObject NativeFallback;
        internal static bool ConfigWindowOverride;
        internal static string LastStopReason = "";

        internal static int WorldMask => MagicSystem.WorldMask;

        /// <summary>
        /// Binds every setting before the patches can run, because the patched methods read these
        /// entries.
        /// </summary>
        internal static void Initialize(Plugin p, Harmony h)
        {
            Radius = Bind(p, "Radius", 25f, 5f, 60f, "Raio maximo em metros que a camera pode se afastar do corpo. Acompanha o corpo se ele se mover (ex.: barco).");
            Duration = Bind(p, "Duration", 30f, 5f, 300f, "Duracao maxima da projecao em segundos.");
            Speed = Bind(p, "Speed", 8f, 1f, 30f, "Velocidade da camera em m/s (correr dobra).");
            Stamina = Bind(p, "Stamina", 25f, 0f, 100f, "Estamina gasta ao ativar. 0 = sem custo inicial.");
            StaminaPerSecond = Bind(p, "StaminaPerSecond", 0f, 0f, 20f, "Estamina gasta por segundo enquanto projeta (sem regeneracao enquanto gasta). Se acabar, a projecao termina. 0 = sem custo continuo.");
            Cooldown = Bind(p, "Cooldown", 45f, 0f, 600f, "Recarga em segundos contada desde a ativacao.");
            HostileRadius = Bind(p, "HostileRadius", 40f, 5f, 120f, "Raio (a partir da camera) em que criaturas hostis sao destacadas.");
            CancelOnDamage = p.Config.Bind("AstralProjection", "CancelOnDamage", true, new ConfigDescription("Encerra a projecao quando o corpo recebe dano.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            EnemiesThroughWalls = p.Config.Bind("AstralProjection", "EnemiesThroughWalls", false, new ConfigDescription("Mostra os hostis destacados atraves de paredes/terreno (raio-X). Padrao desligado.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CancelKey = p.Config.Bind("AstralProjection.Local", "CancelKey", KeyCode.Backspace, "Tecla local para voltar ao corpo. Reusar a runa ou bloquear (botao direito) tambem cancela.");
            HideHud = p.Config.Bind("AstralProjection.Local", "HideHud", true, "Oculta o HUD durante a projecao (restaurado ao voltar).");
            BodyPose = p.Config.Bind("AstralProjection.Local", "BodyPose", Pose.Kneel, "Pose do corpo durante a projecao (emote nativo, visivel aos outros jogadores).");
            WorldTint = p.Config.Bind("AstralProjection.Local", "WorldTint", new Color(0.45f, 0.7f, 1f, 1f), "Cor do mundo monocromatico durante a projecao. Aplicada imediatamente.");
            EnemyColor = p.Config.Bind("AstralProjection.Local", "EnemyColor", new Color(1f, 0.08f, 0.05f, 1f), "Cor chapada das criaturas hostis. Aplicada imediatamente.");
            FilterIntensity = p.Config.Bind("AstralProjection.Local", "FilterIntensity", 1f, new ConfigDescription("Intensidade do filtro do mundo (0 = cores normais, 1 = monocromatico).", new AcceptableValueRange<float>(0f, 1f)));
            EnemyGlow = p.Config.Bind("AstralProjection.Local", "EnemyGlow", 1f, new ConfigDescription("Brilho (glow) em volta dos hostis destacados. 0 = sem glow. Proprio da runa: nao depende do Bloom das opcoes graficas. Aplicado imediatamente.", new AcceptableValueRange<float>(0f, 3f)));
            // Registration waits until the vanilla prefabs can be used, and Register unsubscribes
            // itself after running once.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());
            // A prefix that returns false skips the original method, which is how CameraPrefix and
            // BlockControls take over while Owner is set.
            h.Patch(AccessTools.Method(typeof(GameCamera), "UpdateCamera"), prefix: new HarmonyMethod(typeof(AstralProjection), "CameraPrefix"));
            h.Patch(AccessTools.Method(typeof(PlayerController), "TakeInput"), prefix: new HarmonyMethod(typeof(AstralProjection), "BlockControls"));
            h.Patch(AccessTools.Method(typeof(Player), "Interact"), prefix: new HarmonyMethod(typeof(AstralProjection), "BlockInteract"));
            h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"), postfix: new HarmonyMethod(typeof(AstralProjection), "Damaged"));
            h.Patch(AccessTools.Method(typeof(Game), "Logout"), prefix: new HarmonyMethod(typeof(AstralProjection), "Logout"));
        }

        /// <summary>
        /// Gives every float setting a min–max range and marks it admin-only.
        /// </summary>
        static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
        {
            return p.Config.Bind("AstralProjection", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Builds the rune item from the "Stone" prefab and draws its icon in code. It throws if
        /// registration fails, so Ready stays false.
        /// </summary>
        static void Register()
        {
            var config = new ItemConfig { Name = "Runa de Astral Projection", Description = "Seu espirito deixa o corpo e voa livremente ao redor dele, sem atravessar paredes ou terreno. O mundo fica monocromatico e criaturas hostis brilham em vermelho. O corpo fica ajoelhado e vulneravel. Reutilize a runa, bloqueie ou use a tecla de cancelar para voltar." };
            var item = new CustomItem(RuneName, "Stone", config);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1; shared.m_maxQuality = 1; shared.m_weight = 0.2f; shared.m_teleportable = true;

            // Draws a 64×64 icon pixel by pixel, with no texture file.
            var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // d is the distance from the centre; pixels further than 29 become
                    // transparent, which makes the icon round.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f));
                    float nx = (x - 32f) / 22f;
                    float ny = (y - 30f) / 11f;
                    // Tests whether the pixel lies near the edge of an ellipse squashed toward its
                    // ends, with a band width of 0.14.
                    bool eye = Mathf.Abs(nx * nx + ny * ny * (1f + nx * nx * 1.6f) - 1f) < 0.14f;
                    bool iris = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 30f)) < 5.5f;
                    bool pupil = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 30f)) < 2.2f;
                    bool trail = y > 42 && y < 56 && Mathf.Abs(x - 32f - Mathf.Sin(y * 0.45f) * 3f) < 1.6f;
                    bool ring = Mathf.Abs(d - 27f) < 1.4f;
                    // The nested conditions set a priority: outside the circle, then pupil, iris,
                    // eye outline, trail, ring, and the dark background last.
                    pixels[y * 64 + x] = d > 29f ? Color.clear : pupil ? new Color(.05f, .05f, .12f) : iris ? new Color(.55f, .8f, 1f) : eye ? new Color(.8f, .9f, 1f) : trail ? new Color(.6f, .75f, 1f, .8f) : ring ? new Color(.45f, .55f, .95f) : new Color(.07f, .08f, .16f);
                }
            }
            icon.SetPixels(pixels); icon.Apply();
            shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
            if (!RuneRegistry.RegisterItem(item)) throw new InvalidOperationException("Astral Projection registration failed");

            // Picks the first of these prefabs that has a ParticleSystem in its children, or null
            // if none does.
            NativeFallback = new[] { "fx_summon_spirit_spawn", "fx_GP_Activation", "vfx_odin_despawn" }
                .Select(n => PrefabManager.Instance.GetPrefab(n)).FirstOrDefault(g => g && g.GetComponentInChildren<ParticleSystem>(true));
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_ASTRAL_REGISTERED nativeFx=" + (NativeFallback ? NativeFallback.name : "none"));
        }

        /// <summary>
        /// Requires the local player, a running network, and a player who is alive, not teleporting
        /// and not in a cutscene.
        /// </summary>
        static bool Local(Player p) => p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene();

        /// <summary>
        /// Works as a toggle: returns true both when it starts a projection and when it stops one,
        /// and false when the cast is refused.
        /// </summary>
        internal static bool TryCast(Player player)
        {
            if (!Ready || !player || player != Player.m_localPlayer || !ZNet.instance) return false;
            // Checked before the other conditions, so using the rune again always ends the
            // projection, even mid-attack.
            if (Active) { Stop("rune"); return true; }
            if (!Local(player) || player.InAttack() || player.IsStaggering() || player.IsDodgeInvincible() || player.InPlaceMode()) return false;
            if (!GameCamera.instance || GameCamera.InFreeFly()) { MagicSystem.Say(player, "Camera indisponivel."); return false; }
            if (lastCaster != player) { lastCaster = player; NextCast = 0f; }
            if (Time.time < NextCast) { MagicSystem.Say(player, "Astral Projection recarregando: " + (NextCast - Time.time).ToString("0.0") + "s"); return false; }
            float cost = Stamina.Value;
            if (cost > 0f && !player.HaveStamina(cost)) { MagicSystem.Say(player, "Estamina insuficiente para Astral Projection."); return false; }
            // If stamina drains over time, the caster needs some stamina left after paying the
            // start cost check.
            if (StaminaPerSecond.Value > 0f && player.GetStamina() <= 0f) { MagicSystem.Say(player, "Estamina insuficiente para Astral Projection."); return false; }
            // Stamina is spent only after every refusal check has passed, so a refused cast costs
            // nothing.
            if (cost > 0f) player.UseStamina(cost);
            Owner = player;
            StartedAt = Time.time;
            EndsAt = Time.time + Duration.Value;
            NextCast = Time.time + Cooldown.Value;
            CastCount++;
            LastStopReason = "";
            var cam = GameCamera.instance.transform;
            CameraPosition = player.GetEyePoint();
            CameraRotation = cam.rotation;
            var euler = cam.rotation.eulerAngles;
            yaw = euler.y;
            // Converts Unity's 0–360 value to signed degrees. For example, 350 becomes -10, so the
            // clamp in Step works.
            pitch = euler.x > 180f ? euler.x - 360f : euler.x;
            // Starts the spirit where the camera already is. If a wall lies between the eyes and
            // the camera, it stops in front of the wall.
            CameraPosition = Sweep(player.GetEyePoint(), cam.position);
            if (BodyPose.Value != Pose.None)
            {
                poseEmote = BodyPose.Value == Pose.Kneel ? "kneel" : "sit";
                // If the emote fails to start, null means Stop will not try to end it.
                if (!player.StartEmote(poseEmote, false)) poseEmote = null;
            }
            else
            {
                poseEmote = null;
            }
            // Saves the player's own HUD setting so Stop can put it back as it was.
            if (HideHud.Value && Hud.instance) { savedHud = Hud.instance.m_userHidden; Hud.instance.m_userHidden = true; hudChanged = true; }
            var data = NetworkMagic.Data(player);
            // Network time is in 100 ns ticks, so seconds × 1e7 gives ticks. For example, 30 s
            // adds 300,000,000 ticks.
            if (data != null) data.Set(UntilKey, ZNet.instance.GetTime().Ticks + (long)(Duration.Value * TimeSpan.TicksPerSecond));
            // The vision effect is added only when graphics are on and a main camera exists. Stop
            // destroys it.
            if (NetworkMagic.Graphics && Camera.main) vision = Camera.main.gameObject.AddComponent<AstralVision>();
            PlayCast(player.GetCenterPoint());
            NetworkMagic.AstralCast(player, player.GetCenterPoint());
            MagicSystem.Say(player, "Astral Projection: " + Duration.Value.ToString("0") + "s. Reutilize a runa, bloqueie ou " + CancelKey.Value + " para voltar.");
            Plugin.instance.InfoLog("ASTRAL_START duration=" + Duration.Value + " radius=" + Radius.Value + " pose=" + (poseEmote ?? "none") + " vision=" + (vision != null));
            return true;
        }

        /// <summary>
        /// Can be called more than once: it returns early when there is no owner, vision or hidden
        /// HUD to undo. Owner is cleared first, so the patches stop acting at once.
        /// </summary>
        internal static void Stop(string reason)
        {
            if (!Owner && !vision && !hudChanged) return;
            var previous = Owner;
            Owner = null;
            LastStopReason = reason;
            // Each cleanup step has its own try, so a failure in one does not block the HUD
            // restore or the network reset after it.
            try { if (vision) { vision.Restore(); Object.Destroy(vision); } } catch (Exception e) { Plugin.instance.ErrorLog("ASTRAL_VISION_RESTORE_FAILED " + e.Message); }
            vision = null;
            try { if (hudChanged && Hud.instance) Hud.instance.m_userHidden = savedHud; } catch { }
            hudChanged = false;
            try
            {
                if (previous)
                {
                    var data = NetworkMagic.Data(previous);
                    // Only the owner of the network data writes to it. Writing 0 marks the
                    // projection as over for other clients.
                    if (data != null && data.IsOwner()) data.Set(UntilKey, 0L);
                    AstralBodies.Refresh();
                    // Ends the emote only if it is still the one this rune started, so an emote
                    // the player changed to is left alone.
                    if (poseEmote != null && previous.InEmote() && data != null && data.GetString(ZDOVars.s_emote) == poseEmote)
                        AccessTools.Method(typeof(Player), "StopEmote").Invoke(previous, null);
                    // No return effect is shown when the projection ends because of death.
                    if (!previous.IsDead())
                    {
                        PlayReturn(previous.GetCenterPoint());
                        NetworkMagic.AstralReturn(previous, previous.GetCenterPoint());
                    }
                }
            }
            catch (Exception e) { Plugin.instance.ErrorLog("ASTRAL_STOP_PARTIAL " + e.Message); }
            poseEmote = null;
            Plugin.instance.InfoLog("ASTRAL_STOP reason=" + reason);
        }

        /// <summary>
        /// Updates yaw and pitch as well, so the next Step continues from the new facing without
        /// snapping back.
        /// </summary>
        internal static void Face(Vector3 dir)
        {
            var euler = Quaternion.LookRotation(dir).eulerAngles;
            yaw = euler.y;
            pitch = euler.x > 180f ? euler.x - 360f : euler.x;
            CameraRotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        /// <summary>
        /// The body's eye point is the centre of the allowed sphere. With no owner it falls back to
        /// the camera itself.
        /// </summary>
        internal static Vector3 Anchor => Owner ? Owner.GetEyePoint() : CameraPosition;

        /// <summary>
        /// Returns the furthest point the camera sphere can reach along the line, stopping 0.02 m
        /// before a hit. For example, with a 10 m path and a hit at 4 m, it returns a point 3.98 m
        /// along.
        /// </summary>
        internal static Vector3 Sweep(Vector3 from, Vector3 to)
        {
            var offset = to - from;
            var dist = offset.magnitude;
            // A near-zero move skips the cast, which also avoids dividing by zero.
            if (dist < 0.0001f) return to;
            var direction = offset / dist;
            if (Physics.SphereCast(from, CameraRadius, direction, out var hit, dist, WorldMask, QueryTriggerInteraction.Ignore))
                return from + direction * Mathf.Max(0f, hit.distance - 0.02f);
            return to;
        }

        /// <summary>
        /// Moves the camera in three passes: limit to the radius, sweep against geometry, then pull
        /// back if the body has moved away.
        /// </summary>
        internal static void Step(Vector2 look, Vector3 move, bool fast, float dt)
        {
            if (!Owner) return;
            yaw += look.x;
            // Pitch is limited to ±89° so the view cannot flip over the pole.
            pitch = Mathf.Clamp(pitch - look.y, -89f, 89f);
            CameraRotation = Quaternion.Euler(pitch, yaw, 0f);
            var anchor = Anchor;
            float radius = Radius.Value;
            // Horizontal input is turned by the full camera rotation, so moving forward follows
            // the view, pitch included. Rising and sinking use world up. A diagonal such as
            // (1,0,1) has length √2 and is scaled down to 1.
            var wish = CameraRotation * new Vector3(move.x, 0f, move.z) + Vector3.up * move.y;
            if (wish.sqrMagnitude > 1f) wish.Normalize();
            // dt is capped at 0.1 s so a long frame cannot jump the camera. For example, speed 8
            // with run held and dt 0.05 moves it 0.8 m.
            var proposed = CameraPosition + wish * Speed.Value * (fast ? 2 : 1) * Mathf.Min(dt, 0.1f);
            var offset = proposed - anchor;
            if (offset.magnitude > radius) proposed = anchor + offset.normalized * radius;
            var next = Sweep(CameraPosition, proposed);
            offset = next - anchor;
            // Re-anchor to the body: a moving body (boat) must drag the camera along.
            if (offset.magnitude > radius + 0.01f) next = Sweep(next, anchor + offset.normalized * radius);
            offset = next - anchor;
            // Last resort: if the camera is still 0.5 m outside the radius or overlaps geometry,
            // it is swept out again from the anchor. The check sphere is a little smaller than
            // CameraRadius, so touching a surface does not trigger it.
            if (offset.magnitude > radius + 0.5f || Physics.CheckSphere(next, 0.225f, WorldMask, QueryTriggerInteraction.Ignore))
                next = Sweep(anchor, anchor + Vector3.ClampMagnitude(offset, radius));
            CameraPosition = next;
        }

        /// <summary>
        /// True while chat, the console, a text field, map text entry or the config window has the
        /// input, so typing never moves the camera or cancels.
        /// </summary>
        static bool TypingOrMenu => (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || ConfigWindow;

        /// <summary>
        /// Reading this also updates configClosedAt while the window is open. The try covers the
        /// case where the config manager cannot be queried.
        /// </summary>
        internal static bool ConfigWindow
        {
            get
            {
                bool open = ConfigWindowOverride;
                try { open |= ConfigManagerUtils.DisplayingWindow; } catch { }
                if (open) configClosedAt = Time.time;
                return open;
            }
        }
        /// <summary>
        /// Stays true for 0.5 s after the config window closes, so the pause menu it leaves behind
        /// does not end the projection.
        /// </summary>
        static bool ConfigGrace => ConfigWindow || Time.time - configClosedAt < 0.5f;

        /// <summary>
        /// __0 is the frame time passed to UpdateCamera. If anything throws, the projection is
        /// stopped and true lets the normal camera run that frame.
        /// </summary>
        static bool CameraPrefix(GameCamera __instance, float __0)
        {
            if (!Owner) return true;
            try
            {
                var look = Vector2.zero;
                var move = Vector3.zero;
                bool fast = false;
                if (!TypingOrMenu)
                {
                    // Mouse delta is scaled by the game's sensitivity and follows its invert
                    // setting.
                    if (ZInput.IsMouseActive()) { look = ZInput.GetMouseDelta() * PlayerController.m_mouseSens; if (PlayerController.m_invertMouse) look.y *= -1f; }
                    // The right stick turns the view at up to 110° per second, scaled by frame
                    // time and gamepad sensitivity.
                    look.x += ZInput.GetJoyRightStickX() * 110f * __0 * PlayerController.m_gamepadSens;
                    look.y += -ZInput.GetJoyRightStickY() * 110f * __0 * PlayerController.m_gamepadSens;
                    if (ZInput.GetButton("Forward")) move.z += 1f;
                    if (ZInput.GetButton("Backward")) move.z -= 1f;
                    if (ZInput.GetButton("Left")) move.x -= 1f;
                    if (ZInput.GetButton("Right")) move.x += 1f;
                    // Stick input adds to the keys, so the total can be over 1. Step normalises
                    // it.
                    var joy = ZInput.GetJoyLeftStick(); move.x += joy.x; move.z += joy.y;
                    if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) move.y += 1f;
                    if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) move.y -= 1f;
                    fast = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
                }
                // The camera is placed last, so the normal camera code never sees this frame.
                Step(look, move, fast, __0);
                __instance.transform.position = CameraPosition;
                __instance.transform.rotation = CameraRotation;
                return false;
            }
            catch (Exception e) { Plugin.instance.ErrorLog("ASTRAL_CAMERA_FAILED " + e); Stop("camera error"); return true; }
        }

        /// <summary>
        /// Makes the player controller report no input, so the kneeling body does not move while
        /// the camera flies.
        /// </summary>
        static bool BlockControls(ref bool __result)
        {
            if (!Owner) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Blocks interaction only for the projecting player. Other players can still interact.
        /// </summary>
        static bool BlockInteract(Player __instance) => !Owner || __instance != Owner;

        static void Damaged(Character __instance, HitData hit)
        {
            // Only a hit with positive total damage ends the projection, and the hit stored in
            // UndyingWill.LastConverted is ignored.
            if (Owner && __instance == Owner && CancelOnDamage.Value && hit != null && hit != UndyingWill.LastConverted && hit.GetTotalDamage() > 0f) Stop("damage");
        }

        static void Logout() => Stop("logout");

        /// <summary>
        /// Checks stop conditions in a fixed order, and the first one that applies sets
        /// LastStopReason. The stamina drain uses Time.deltaTime, so it expects one call per frame.
        /// </summary>
        internal static void Tick()
        {
            AstralBodies.Tick();
            // Cleans up a vision effect or hidden HUD left over after Owner was lost.
            if (!Owner) { if (vision || hudChanged) Stop("cleanup"); return; }
            var p = Owner;
            if (p != Player.m_localPlayer || !ZNet.instance || !GameCamera.instance) { Stop("player lost"); return; }
            if (p.IsDead()) { Stop("death"); return; }
            if (p.IsTeleporting()) { Stop("teleport"); return; }
            if (p.InCutscene()) { Stop("cutscene"); return; }
            // The menu stops the projection only when it is not the config window or its grace
            // period.
            if ((Menu.IsVisible() || Game.IsPaused()) && !ConfigGrace) { Stop("menu"); return; }
            if (InventoryGui.IsVisible() || StoreGui.IsVisible()) { Stop("inventory"); return; }
            if (Time.time >= EndsAt) { Stop("duration"); return; }
            if (StaminaPerSecond.Value > 0f)
            {
                // For example, 5 stamina per second at 60 fps costs about 0.083 per frame, and the
                // projection ends as soon as a frame's cost cannot be paid.
                float cost = StaminaPerSecond.Value * Time.deltaTime;
                if (p.GetStamina() < cost) { Stop("stamina"); return; }
                p.UseStamina(cost);
            }
            // The cancel key, or either block button, ends the projection, but not while typing or
            // in a menu.
            if (!TypingOrMenu && ((CancelKey.Value != KeyCode.None && Input.GetKeyDown(CancelKey.Value)) || ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock"))) Stop("cancel key");
        }

        /// <summary>
        /// Also counts shown effects in CastVisuals; nothing is shown or counted with graphics off.
        /// </summary>
        internal static void PlayCast(Vector3 point)
        {
            if (!NetworkMagic.Graphics) return;
            CastVisuals++;
            AstralBurst.Play(point, CastStage);
        }

        internal static void PlayReturn(Vector3 point)
        {
            if (!NetworkMagic.Graphics) return;
            ReturnVisuals++;
            AstralBurst.Play(point, ReturnStage);
        }

        /// <summary>
        /// Clones the registered prefab's item data so each rune is a separate item. Returns null
        /// and tells the player when the inventory is full.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player)
        {
            var prefab = PrefabManager.Instance.GetPrefab(RuneName);
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(item)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
            return item;
        }

        /// <summary>
        /// Console command that gives the rune to the local player. Nothing happens without a
        /// player or a running network.
        /// </summary>
        sealed class Command : ConsoleCommand
        {
            public override string Name => "rentenix_astral";
            public override string Help => "Entrega a runa Astral Projection.";
            public override void Run(string[] args)
            {
                if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) != null) MagicSystem.Say(Player.m_localPlayer, "Runa de Astral Projection recebida. Arraste para a hotbar.");
            }
        }
    }
}
