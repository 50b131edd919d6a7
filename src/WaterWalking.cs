/*
 * Gives the local player a toggled water-walking effect: one cast charges stamina and starts a
 * cooldown, then an invisible box collider is kept just under the player at the water surface. A
 * prefix on Character.UpdateMotion either lets normal motion run on top of that box or, when the
 * feet are below the surface, takes over and lifts the player up. Tick drains stamina while the
 * player is over water and stops the effect when it runs out. The shared state (Owner, Rising, the
 * platform and the ignored-collider set) is set up by TryCast and CreatePlatform and torn down
 * only by Stop. A heartbeat value on the player's ZDO and the NoSwim postfix let remote peers
 * follow the effect too.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test {
  /// <summary>
  /// Water Walking: uma runa que faz o jogador andar sobre a agua como se fosse terra firme.
  /// A runa custa estamina ao ativar; enquanto o jogador esta sobre a agua a estamina e gasta
  /// continuamente e, quando acaba, o efeito termina e o jogador afunda. Um piso invisivel
  /// acompanha a superficie sob o jogador; nadando ou submerso, ele e erguido ate a superficie.
  /// O icone da runa e gerado em codigo (simbolo de pes sobre onda).
  /// </summary>
  internal static class WaterWalking {
    /// <summary>
    /// The cast, surface, sink and foot stage strings name effect stages passed to WaterWalkBurst.
    /// UntilKey is the ZDO key for the heartbeat expiry that Beat writes.
    /// </summary>
    internal const string RuneName = "RenteNix_WaterWalkingRune";
    internal const string StatusName = "RenteNix_WaterWalking";
    internal const string CastStage = "WaterWalkingCast";
    internal const string SurfaceStage = "WaterWalkingSurface";
    internal const string SinkStage = "WaterWalkingSink";
    internal const string FootLeftStage = "WaterWalkingFootLeft";
    internal const string FootRightStage = "WaterWalkingFootRight";
    internal const string UntilKey = "AncientRunes.waterwalk.until";
    /// <summary>
    /// Beat refreshes the heartbeat every HeartbeatSeconds, and each refresh sets the expiry
    /// HeartbeatTtl seconds ahead, so the stored expiry lapses about three seconds after heartbeats
    /// stop.
    /// </summary>
    internal const float HeartbeatSeconds = 1f;
    internal const float HeartbeatTtl = 3f;
    /// <summary>
    /// RiseTolerance is how far the rigidbody may sit below the water level before Step starts a
    /// rise. EnableHeight and DrainHeight limit, in metres above the surface, where the platform
    /// stays enabled and where stamina is drained.
    /// </summary>
    internal const float RiseTolerance = 0.25f;
    internal const float EnableHeight = 3f;
    internal const float FollowSpeed = 4f;
    internal const float PlatformSize = 3f;
    internal const float PlatformThickness = 0.5f;
    internal const float DrainHeight = 4f;
    internal const float RiseSideSpeed = 2f;
    /// <summary>
    /// Bound in Initialize with ranges clamped by AcceptableValueRange and marked admin-only. They
    /// are read live on each use, so changes take effect on the next cast or frame.
    /// </summary>
    internal static ConfigEntry<float> Stamina, StaminaPerSecond, Cooldown, RiseSpeed, SurfaceOffset;
    internal static readonly string[] SplashVfxCandidates = {"vfx_WaterImpact_Raft", "fx_float_hitwater", "vfx_water_surface"};
    internal static readonly string[] SplashSfxCandidates = {"sfx_land_water", "sfx_footstep_water"};
    internal static readonly string[] RippleVfxCandidates = {"vfx_water_surface"};
    internal static readonly string[] PlatformLayers = {"Water", "blocker", "character_noenv", "static_solid", "Default"};
    /// <summary>
    /// LastStopReason, LastLevel and the counters below are written only as records of what
    /// happened. No logic in this class reads them back.
    /// </summary>
    internal static string LastStopReason = "";
    internal static float LastLevel = -10000f;
    internal static GameObject[] StepPrefabs = new GameObject[0];
    /// <summary>
    /// Colliders already excluded from touching the platform, so PlacePlatform calls
    /// Physics.IgnoreCollision once per collider. DestroyPlatform clears it, because each new
    /// platform box starts with no exclusions.
    /// </summary>
    static readonly HashSet<Collider> ignored = new HashSet<Collider>();
    /// <summary>
    /// Reused buffer for OverlapBoxNonAlloc. At most 32 nearby colliders are examined per frame,
    /// and extra ones are skipped that frame.
    /// </summary>
    static readonly Collider[] nearby = new Collider[32];
    /// <summary>
    /// Harmony field references to private Character fields, used for reading and writing by ref
    /// without reflection on each frame.
    /// </summary>
    static readonly AccessTools.FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    static readonly AccessTools.FieldRef<Character, Vector3> currentVel = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
    static readonly AccessTools.FieldRef<Character, float> lastGroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
    static readonly AccessTools.FieldRef<Character, float> jumpTimer = AccessTools.FieldRefAccess<Character, float>("m_jumpTimer");
    static readonly AccessTools.FieldRef<Character, float> swimTimer = AccessTools.FieldRefAccess<Character, float>("m_swimTimer");
    static readonly AccessTools.FieldRef<Character, Vector3> moveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
    static readonly AccessTools.FieldRef<Character, bool> running = AccessTools.FieldRefAccess<Character, bool>("m_run");
    internal static readonly AccessTools.FieldRef<Character, Collider> lastGroundCollider = AccessTools.FieldRefAccess<Character, Collider>("m_lastGroundCollider");
    static readonly AccessTools.FieldRef<Character, float> maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    static readonly AccessTools.FieldRef<Character, ZSyncAnimation> zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    internal static bool Ready;
    internal static Player Owner;
    internal static bool Rising;
    internal static float StartedAt;
    internal static float NextCast;
    internal static int CastCount;
    internal static int CastVisuals;
    internal static int SinkVisuals;
    internal static int Rises;
    static Player lastCaster;
    static float nextBeat;
    /// <summary>
    /// True only while Owner refers to a live Unity object. A destroyed player therefore reads as
    /// inactive even before Stop clears Owner.
    /// </summary>
    internal static bool Active { get { return Owner; } }
    internal static GameObject SplashVfx, SplashSfx, RippleVfx;
    internal static Sprite Icon;
    internal static int StatusHash { get { return StatusName.GetStableHashCode(); } }

    static GameObject platform;
    static BoxCollider platformBox;
    static bool platformPlaced;
    internal static Collider PlatformCollider { get { return platformBox; } }
    /// <summary>
    /// False when no platform exists, because the Unity null check on platformBox fails before
    /// enabled is read.
    /// </summary>
    internal static bool PlatformEnabled { get { return platformBox && platformBox.enabled; } }
    internal static int AnimInWater;
    /// <summary>
    /// Used only by Step. When set, it replaces the player's move direction with its horizontal
    /// part, clamped to unit length, and forces the run flag from TestRun, which means walking when
    /// TestRun is null.
    /// </summary>
    internal static Vector3? TestMove;
    internal static bool? TestRun;

    /// <summary>
    /// Reads a static int field of Character by reflection. Register uses it to fetch the animator
    /// parameter hash that Step clears while rising.
    /// </summary>
    static int Hash(string field) {
      return (int)AccessTools.Field(typeof(Character), field).GetValue(null);
    }

    // ---------------- configuracao e composicao ----------------

    internal static void Initialize(Plugin p, Harmony h) {
      Stamina = Bind(p, "Stamina", 10f, 0f, 100f, "Estamina gasta ao ativar.");
      StaminaPerSecond = Bind(p, "StaminaPerSecond", 5f, 0f, 30f, "Estamina gasta por segundo enquanto o jogador esta sobre a agua (andando, parado, pulando ou subindo a superficie). Em terra nao gasta. Quando a estamina acaba o efeito termina e o jogador afunda.");
      Cooldown = Bind(p, "Cooldown", 5f, 0f, 600f, "Recarga em segundos, contada a partir da ativacao.");
      RiseSpeed = Bind(p, "RiseSpeed", 6f, 1f, 20f, "Velocidade (m/s) com que o jogador sobe ate a superficie quando usa a runa nadando ou submerso.");
      SurfaceOffset = Bind(p, "SurfaceOffset", 0.05f, 0f, 0.5f, "Altura (m) dos pes acima da superficie da agua.");
      PrefabManager.OnVanillaPrefabsAvailable += Register;
      CommandManager.Instance.AddConsoleCommand(new Command());
      // Motion is a prefix, so returning false skips the game's own UpdateMotion for that frame.
      // NoSwim runs after UpdateWater, and Logout ends the effect before the game's logout runs.
      h.Patch(AccessTools.Method(typeof(Character), "UpdateMotion"), prefix: new HarmonyMethod(typeof(WaterWalking), nameof(Motion)));
      h.Patch(AccessTools.Method(typeof(Character), "UpdateWater"), postfix: new HarmonyMethod(typeof(WaterWalking), nameof(NoSwim)));
      h.Patch(AccessTools.Method(typeof(Game), nameof(Game.Logout)), prefix: new HarmonyMethod(typeof(WaterWalking), nameof(Logout)));
    }

    static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help) {
      return p.Config.Bind("WaterWalking", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max),
        new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Returns the first name that resolves to an existing prefab, or null when none does.
    /// </summary>
    static GameObject First(IEnumerable<string> names) {
      return names.Select(n => PrefabManager.Instance.GetPrefab(n)).FirstOrDefault(g => g);
    }

    /// <summary>
    /// Runs once vanilla prefabs exist. It unsubscribes itself only after every step succeeds, and
    /// Ready is set just before that, so TryCast refuses until registration has finished.
    /// </summary>
    static void Register() {
      var item = new CustomItem(RuneName, "Stone", new ItemConfig {
        Name = "Runa de Water Walking",
        Description = "Ande sobre a agua como se fosse terra firme enquanto houver estamina. Sobre a agua a estamina e gasta continuamente; quando acaba, voce afunda. Se usar nadando, voce sobe a superficie. Reutilize a runa para encerrar."
      });
      var shared = item.ItemDrop.m_itemData.m_shared;
      shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
      shared.m_maxStackSize = 1;
      shared.m_maxQuality = 1;
      shared.m_weight = 0.2f;
      shared.m_teleportable = true;
      // Draws the 64x64 icon pixel by pixel. Everything more than 29 px from the centre is
      // transparent. Two foot shapes, each an ellipse plus a small disc 7.5 px above it, are
      // painted lightest. Next come sine-shifted wave crests in rows below y=30, which is the
      // lower half since Unity textures start at the bottom, then a ring about 27 px out, then a
      // dark fill.
      var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
      var pixels = new Color[64 * 64];
      for (var y = 0; y < 64; ++y) {
        for (var x = 0; x < 64; ++x) {
          var r = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f));
          var wave = Mathf.Sin(x * 0.38f) * 1.6f;
          var crest = y < 30 && (int)(y + wave + 64f) % 7 < 2;
          bool foot(float cx, float cy) { return Mathf.Pow((x - cx) / 3.2f, 2f) + Mathf.Pow((y - cy) / 5.5f, 2f) < 1 || Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy + 7.5f)) < 2.4f; }
          var step = foot(25f, 36f) || foot(39f, 42f);
          var ring = Mathf.Abs(r - 27f) < 1.4f;
          pixels[y * 64 + x] = r > 29f ? Color.clear
            : step ? new Color(.92f, .98f, 1f)
            : crest ? new Color(.35f, .7f, .95f, .95f)
            : ring ? new Color(.5f, .85f, 1f)
            : y < 30 ? new Color(.05f, .14f, .24f) : new Color(.06f, .1f, .18f);
        }
      }
      texture.SetPixels(pixels);
      texture.Apply();
      Icon = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
      shared.m_icons = new[] { Icon };
      // A failed registration throws, which stops Register before Ready is set, so the rune can
      // never be cast.
      if (!RuneRegistry.RegisterItem(item)) { throw new InvalidOperationException("Water Walking registration failed"); }
      ResolveNative();
      AnimInWater = Hash("s_inWater");

      // m_ttl of zero is set here. The status is added and removed explicitly by TryCast and Stop.
      var status = ScriptableObject.CreateInstance<WaterWalkingStatus>();
      status.name = StatusName;
      status.m_name = "Andar sobre a agua";
      status.m_tooltip = "Andando sobre a agua. A estamina e gasta enquanto estiver sobre ela. Reutilize a runa para encerrar.";
      status.m_icon = Icon;
      status.m_ttl = 0f;
      status.m_startEffects = new EffectList();
      status.m_stopEffects = new EffectList();
      ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));
      Ready = true;
      PrefabManager.OnVanillaPrefabsAvailable -= Register;
      Plugin.instance.InfoLog("RENTENIX_WATER_WALKING_REGISTERED splash=" + Name(SplashVfx) + " splashSfx=" + Name(SplashSfx) + " ripple=" + Name(RippleVfx) + " waterSteps=" + string.Join("|", StepPrefabs.Select(g => g.name)));
    }

    static string Name(GameObject g) {
      return g ? g.name : "none";
    }

    /// <summary>
    /// Picks the ripple effect from the player prefab's own water effects, taking the first one
    /// that has a ParticleSystem, and falls back to the candidate names. StepPrefabs collects every
    /// footstep effect prefab whose ground-material flags include Water, with duplicates removed.
    /// </summary>
    static void ResolveNative() {
      var player = PrefabManager.Instance.GetPrefab("Player");
      var character = player ? player.GetComponent<Player>() : null;
      RippleVfx = ((character && character.m_waterEffects != null && character.m_waterEffects.m_effectPrefabs != null ? character.m_waterEffects.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab).ToArray() : new GameObject[0]).FirstOrDefault(g => g.GetComponentInChildren<ParticleSystem>(true))) ?? First(RippleVfxCandidates);
      SplashVfx = First(SplashVfxCandidates);
      SplashSfx = First(SplashSfxCandidates);
      var step = player ? player.GetComponent<FootStep>() : null;
      if (step != null && step.m_effects != null) {
        StepPrefabs = step.m_effects.Where(e => e != null && (e.m_material & FootStep.GroundMaterial.Water) != 0 && e.m_effectPrefabs != null)
          .SelectMany(e => e.m_effectPrefabs).Where(g => g).Distinct().ToArray();
      }
    }

    /// Altura da superficie da agua no ponto; se a consulta no ponto nao encontra agua,
    /// repete a consulta na altura do nivel do mar.
    internal static float Level(Vector3 at) {
      // Any level below -1000 is treated as no water everywhere in this class. When the point
      // itself finds none, a second probe at sea level catches a player who is deep under the
      // surface.
      var level = Floating.GetLiquidLevel(at, 1f, LiquidType.Water);
      if (level < -1000f && ZoneSystem.instance) {
        var deep = at;
        deep.y = ZoneSystem.instance.m_waterLevel;
        level = Floating.GetLiquidLevel(deep, 1f, LiquidType.Water);
      }
      return level;
    }

    internal static bool OverWater(Vector3 at, float level) {
      // Water only counts when the terrain lies at least 0.05 m below it, so shallow shore edges
      // are rejected. Without a ZoneSystem, any found level counts.
      return level > -1000f && (!ZoneSystem.instance || ZoneSystem.instance.GetGroundHeight(at) < level - 0.05f);
    }

    static bool Local(Player p) {
      return p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene();
    }

    // ---------------- ativacao ----------------

    internal static bool TryCast(Player player) {
      // Only the local player on a running network can cast. A second cast while active is a
      // toggle: it stops the effect and reports success without charging stamina.
      if (!Ready || !player || player != Player.m_localPlayer || !ZNet.instance) {
        return false;
      }
      if (Active) {
        Stop("rune");
        return true;
      }
      if (!Local(player) || player.IsAttached() || player.InPlaceMode()) {
        Plugin.instance.InfoLog("WATER_WALKING_REFUSED dead=" + player.IsDead() + " teleporting=" + player.IsTeleporting() + " cutscene=" + player.InCutscene() + " attached=" + player.IsAttached() + " place=" + player.InPlaceMode());
        return false;
      }
      // The cooldown belongs to the last caster, so a different player object starts with no
      // cooldown.
      if (lastCaster != player) {
        lastCaster = player;
        NextCast = 0f;
      }
      if (Time.time < NextCast) {
        MagicSystem.Say(player, "Water Walking recarregando: " + (NextCast - Time.time).ToString("0") + "s");
        return false;
      }
      var cost = Stamina.Value;
      // When drain is enabled the player must end with stamina strictly above zero. For example,
      // with cost 10 and exactly 10 stamina, 10 - 10 = 0 is refused, so drain never starts on an
      // empty bar.
      if ((cost > 0f && !player.HaveStamina(cost)) || (StaminaPerSecond.Value > 0f && player.GetStamina() - cost <= 0f)) {
        MagicSystem.Say(player, "Estamina insuficiente para Water Walking.");
        return false;
      }
      if (cost > 0f) { player.UseStamina(cost); }
      // Owner is set before the platform, status and heartbeat, because Beat, Step and Tick all
      // key off Owner. nextBeat is reset so the first Beat writes at once.
      Owner = player;
      StartedAt = Time.time;
      NextCast = Time.time + Cooldown.Value;
      CastCount++;
      LastStopReason = "";
      Rising = false;
      CreatePlatform(player);
      player.GetSEMan().AddStatusEffect(StatusHash, true);
      nextBeat = 0f;
      Beat(player);
      WaterWalkers.Refresh();
      var at = SurfacePoint(player);
      PlayCast(at);
      NetworkMagic.WaterWalkCast(player, at);
      MagicSystem.Say(player, "Water Walking: ande sobre a agua enquanto houver estamina. Reutilize a runa para encerrar.");
      Plugin.instance.InfoLog("WATER_WALKING_START stamina=" + cost.ToString() + " perSecond=" + StaminaPerSecond.Value.ToString() + " cooldown=" + Cooldown.Value.ToString() + " level=" + Level(player.transform.position).ToString("0.00") + " feet=" + player.transform.position.y.ToString("0.00"));
      return true;
    }

    /// Posicao do jogador, projetada na superficie da agua quando esta perto dela.
    internal static Vector3 SurfacePoint(Player p) {
      var at = p.transform.position;
      var level = Level(at);
      if (level > -1000f && Mathf.Abs(at.y - level) < 2.5f) { at.y = level; }
      return at;
    }

    static void Beat(Player p) {
      if (Time.time < nextBeat) { return; }
      nextBeat = Time.time + HeartbeatSeconds;
      var zdo = NetworkMagic.Data(p);
      // Only the ZDO owner writes. The value is the network clock in ticks plus 3 s, which is
      // 30,000,000 ticks, and Stop resets it to 0.
      if (zdo != null && zdo.IsOwner()) { zdo.Set(UntilKey, ZNet.instance.GetTime().Ticks + (long)(HeartbeatTtl * TimeSpan.TicksPerSecond)); }
    }

    // ---------------- encerramento ----------------

    internal static void Stop(string reason) {
      // Owner is cleared first, so any nested or repeated Stop (from Motion's error path, Tick or
      // Logout) returns immediately.
      if (!Owner) { return; }
      var p = Owner;
      Owner = null;
      Rising = false;
      LastStopReason = reason;
      // Each cleanup step is inside one try, so an exception leaves later steps undone but is
      // logged, and the final stop log still runs.
      try {
        DestroyPlatform();
        if (p) {
          var se = p.GetSEMan();
          if (se != null && se.HaveStatusEffect(StatusHash)) { se.RemoveStatusEffect(StatusHash, true); }
          var zdo = NetworkMagic.Data(p);
          if (zdo != null && zdo.IsOwner()) { zdo.Set(UntilKey, 0L); }
          WaterWalkers.Refresh();
          var at = p.transform.position;
          var level = Level(at);
          // The sink effect plays only for a living player within 1.5 m above real water. It is
          // skipped for shutdown, logout and lost-player stops, where the scene or player may be
          // going away.
          if (!p.IsDead() && reason != "scene shutdown" && reason != "logout" && reason != "player lost" && level > -1000f && at.y - level < 1.5f && OverWater(at, level)) {
            var sample = new Vector3(at.x, level, at.z);
            PlaySink(sample);
            NetworkMagic.WaterWalkSink(p, sample);
          }
          if (reason == "stamina") { MagicSystem.Say(p, "Sua estamina acabou: voce afunda."); }
        }
      } catch (Exception e) {
        Plugin.instance.ErrorLog("WATER_WALKING_STOP_PARTIAL " + e.Message);
      }
      Plugin.instance.InfoLog("WATER_WALKING_STOP reason=" + reason + " walked=" + (Time.time - StartedAt).ToString("0.0") + "s");
    }

    // ---------------- plataforma fisica (piso) ----------------

    static void CreatePlatform(Player p) {
      // Any older platform is destroyed first, so at most one exists. The new box starts disabled
      // and 50 m below the player until Step places it.
      DestroyPlatform();
      platform = new GameObject("AncientRunes_WaterWalkingGround");
      platform.layer = PlatformLayer(p);
      platformBox = platform.AddComponent<BoxCollider>();
      platformBox.size = new Vector3(PlatformSize, PlatformThickness, PlatformSize);
      platformBox.enabled = false;
      // Tagging the box with the Water footstep material makes steps on it use water footstep
      // effects.
      var footstep = platform.AddComponent<FootStepCollider>();
      footstep.m_material = FootStep.GroundMaterial.Water;
      platform.transform.position = p.transform.position - Vector3.up * 50f;
      platformPlaced = false;
    }

    static void DestroyPlatform() {
      if (platform) { UnityEngine.Object.Destroy(platform); }
      platform = null;
      platformBox = null;
      platformPlaced = false;
      ignored.Clear();
    }

    /// Entre as camadas candidatas que colidem com o jogador, a que menos mascaras da engine
    /// aceitam (colocacao, interacao, armas, projeteis e raio da camera).
    internal static int PlatformLayer(Player p) {
      var best = 0;
      var bestCount = int.MaxValue;
      foreach (var name in PlatformLayers) {
        var layer = LayerMask.NameToLayer(name);
        if (layer < 0 || Physics.GetIgnoreLayerCollision(p.gameObject.layer, layer)) { continue; }
        var hits = RayMasks(p).Count(m => (m & (1 << layer)) != 0);
        if (hits < bestCount) { best = layer; bestCount = hits; }
      }
      return best;
    }

    /// <summary>
    /// Each mask is yielded only if its field exists, so a missing field simply drops out of the
    /// count instead of failing.
    /// </summary>
    internal static IEnumerable<int> RayMasks(Player p) {
      foreach (var field in new[] { "m_placeRayMask", "m_placeGroundRayMask", "m_removeRayMask", "m_interactMask" }) {
        var f = AccessTools.Field(typeof(Player), field);
        if (f != null) { yield return (int)f.GetValue(p); }
      }
      var attack = AccessTools.Field(typeof(Player), "s_attackMask");
      if (attack != null) { yield return (int)attack.GetValue(null); }
      var solids = AccessTools.Field(typeof(Projectile), "s_rayMaskSolids");
      if (solids != null) { yield return (int)solids.GetValue(null); }
      if (GameCamera.instance) { yield return GameCamera.instance.m_blockCameraMask.value; }
    }

    // ---------------- movimento local (piso + estabilizacao) ----------------

    static bool Motion(Character __instance, float __0) {
      // Only the walking owner is intercepted. The return value is the inverse of Step, so true
      // from Step replaces the game's motion for that frame.
      if (!Owner || __instance != Owner) { return true; }
      try {
        return !Step(Owner, __0);
      } catch (Exception e) {
        Plugin.instance.ErrorLog("WATER_WALKING_MOTION_FAILED " + e);
        Stop("motion error");
        return true;
      }
    }

    /// <summary>
    /// Returns true only while rising, when it drives the rigidbody itself. In every other case it
    /// returns false after updating the platform, and the normal motion code then walks on the box.
    /// </summary>
    internal static bool Step(Player p, float dt) {
      if (p.IsDead() || !platformBox) { return false; }
      var rb = body(p);
      if (!rb) { return false; }
      if (TestMove != null) {
        var h = Vector3.ProjectOnPlane(TestMove.Value, Vector3.up);
        moveDir(p) = h.sqrMagnitude > 1f ? h.normalized : h;
        running(p) = TestRun ?? false;
      }
      var pos = rb.position;
      var level = Level(pos);
      LastLevel = level;
      // No water, teleporting or being attached disables the box and cancels a rise. The next
      // placement then snaps rather than glides.
      if (level < -1000f || p.IsTeleporting() || p.IsAttached()) {
        platformBox.enabled = false;
        platformPlaced = false;
        Rising = false;
        return false;
      }
      var top = level + SurfaceOffset.Value;
      // Pes abaixo da superficie: o jogador e erguido ate ela em vez do movimento normal.
      if (!Rising && pos.y < level - RiseTolerance) {
        Rising = true;
        Rises++;
        platformBox.enabled = false;
        platformPlaced = false;
      }
      if (Rising) {
        if (pos.y >= top) {
          Rising = false;
        } else {
          // These timers are advanced by dt here because the original motion update, which would
          // otherwise tick them, is skipped this frame.
          lastGroundTouch(p) += dt;
          jumpTimer(p) += dt;
          var input = Vector3.ProjectOnPlane(moveDir(p), Vector3.up);
          if (input.sqrMagnitude > 1f) { input.Normalize(); }
          if (!p.CanMove()) { input = Vector3.zero; }
          // The vertical speed aims 0.05 m past top and is capped by RiseSpeed. For example, with
          // level 30, offset 0.05, y 29.0 and dt 0.02, the rate is (30.1-29.0)/0.02+0.2 = 55.2,
          // which is capped to 6. At y 30.0 it is 0.1/0.02+0.2 = 5.2. Sideways input is limited to
          // RiseSideSpeed.
          var vel = input * RiseSideSpeed + Vector3.up * Mathf.Min(RiseSpeed.Value, (top + 0.05f - pos.y) / Mathf.Max(dt, 0.001f) + 0.2f);
          rb.linearVelocity = vel;
          currentVel(p) = vel;
          rb.angularVelocity = Vector3.zero;
          // The tracked peak altitude is pinned to the current height each frame while rising.
          maxAirAltitude(p) = pos.y;
          var z = zanim(p);
          if (z) { z.SetBool(AnimInWater, false); }
          return true;
        }
      }
      // More than 3 m above the target surface, for example after a jump or on a cliff, the box is
      // switched off. It snaps back under the player on the next placement.
      if (pos.y - top > EnableHeight) {
        platformBox.enabled = false;
        platformPlaced = false;
        return false;
      }
      PlacePlatform(p, rb, top, dt);
      return false;
    }

    static void PlacePlatform(Player p, Rigidbody rb, float top, float dt) {
      var pt = platform.transform;
      var oldTop = pt.position.y + PlatformThickness * 0.5f;
      // After the first placement the surface follows the waves at most FollowSpeed*dt per frame,
      // for example 4*0.02 = 0.08 m. The first placement snaps straight to top.
      var targetTop = platformPlaced ? Mathf.MoveTowards(oldTop, top, FollowSpeed * dt) : top;
      // A grounded player standing on the box is moved by the same delta, so they ride its height
      // change instead of sinking into it or being launched.
      if (platformPlaced && targetTop != oldTop && platformBox.enabled && lastGroundCollider(p) == platformBox && p.IsOnGround()) {
        rb.position += Vector3.up * (targetTop - oldTop);
      }
      pt.position = new Vector3(rb.position.x, targetTop - PlatformThickness * 0.5f, rb.position.z);
      platformPlaced = true;
      // The overlap box is the platform plus 0.5 m of margin on each axis, giving half extents (2,
      // 0.75, 2).
      var half = new Vector3(PlatformSize, PlatformThickness, PlatformSize) * 0.5f + Vector3.one * 0.5f;
      var count = Physics.OverlapBoxNonAlloc(pt.position, half, nearby, Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore);
      for (var i = 0; i < count; i++) {
        var col = nearby[i];
        if (!col || col == platformBox || ignored.Contains(col)) { continue; }
        var other = col.attachedRigidbody;
        // Only colliders on a rigidbody other than the player's are excluded, so other moving
        // bodies pass through the box while static scenery is left alone.
        if (!other || other == rb) { continue; }
        Physics.IgnoreCollision(platformBox, col, true);
        ignored.Add(col);
      }
      // Destroyed colliders are pruned only once the set exceeds 256 entries.
      if (ignored.Count > 256) { ignored.RemoveWhere(c => !c); }
      platformBox.enabled = true;
    }

    /// Enquanto houver alguem andando sobre a agua (local ou remoto), o temporizador de nado
    /// desses jogadores e mantido alto para que nao entrem no estado de nado.
    static void NoSwim(Character __instance) {
      // This returns early when no one, local or remote, is walking, so most UpdateWater calls
      // skip the walker lookup.
      if (!Owner && !WaterWalkers.AnyRemote) { return; }
      if (__instance is Player player && WaterWalkers.Walking(player) && swimTimer(player) < 1f) { swimTimer(player) = 1f; }
    }

    // ---------------- sincronizacao ----------------

    static void Logout() {
      Stop("logout");
    }

    /// <summary>
    /// Decides whether stamina drains. A rise always counts. Otherwise the player must be within
    /// DrainHeight above real water, and either airborne or last grounded on the platform, so
    /// standing on some other collider over water does not drain.
    /// </summary>
    internal static bool OnWater(Player p) {
      if (!p) { return false; }
      if (Rising) { return true; }
      var at = p.transform.position;
      var level = Level(at);
      if (level < -1000f || at.y - level > DrainHeight || !OverWater(at, level)) { return false; }
      var ground = lastGroundCollider(p);
      return !p.IsOnGround() || ground == platformBox;
    }

    /// <summary>
    /// Drives remote tracking every frame, then for the local owner checks loss of the player,
    /// death and attachment in that order before heartbeat and drain.
    /// </summary>
    internal static void Tick() {
      WaterWalkers.Tick();
      if (!Owner) { return; }
      var p = Owner;
      if (p != Player.m_localPlayer || !ZNet.instance) {
        Stop("player lost");
        return;
      }
      if (p.IsDead()) {
        Stop("death");
        return;
      }
      if (p.IsAttached()) {
        Stop("attached");
        return;
      }
      Beat(p);
      if (StaminaPerSecond.Value > 0f && OnWater(p)) {
        // Drain scales with frame time, for example 5 * 0.016 = 0.08 per frame. The effect stops
        // as soon as the remaining stamina cannot cover one frame's drain, rather than spending it
        // down to zero.
        var drain = StaminaPerSecond.Value * Time.deltaTime;
        if (p.GetStamina() <= 0f || p.GetStamina() < drain) {
          Stop("stamina");
        } else {
          p.UseStamina(drain);
        }
      }
    }

    // ---------------- graficos cinematograficos ----------------

    internal static void PlayCast(Vector3 at) {
      // Visuals are gated on NetworkMagic.Graphics. The counters only record effects that actually
      // played.
      if (!NetworkMagic.Graphics) { return; }
      CastVisuals++;
      WaterWalkBurst.Play(at, CastStage);
    }

    internal static void PlaySink(Vector3 at) {
      if (!NetworkMagic.Graphics) { return; }
      SinkVisuals++;
      WaterWalkBurst.Play(at, SinkStage);
    }

    /// <summary>
    /// Stops with the shutdown reason, which skips the sink effect, and then clears remote walkers.
    /// </summary>
    internal static void Clear() {
      Stop("scene shutdown");
      WaterWalkers.Clear();
    }

    // ---------------- aquisicao de runa ----------------

    internal static ItemDrop.ItemData Give(Player player) {
      // Clones the prefab's item data and points it back at the prefab, so the item can be
      // dropped. Returns null without side effects when the inventory rejects it.
      var prefab = PrefabManager.Instance.GetPrefab(RuneName);
      var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
      item.m_dropPrefab = prefab;
      if (!player.GetInventory().AddItem(item)) {
        MagicSystem.Say(player, "Inventario cheio.");
        return null;
      }
      return item;
    }

    sealed class Command : ConsoleCommand {
      public override string Name { get { return "rentenix_waterwalk"; } }
      public override string Help { get { return "Entrega a runa Water Walking."; } }
      public override void Run(string[] args) {
        if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) != null) {
          MagicSystem.Say(Player.m_localPlayer, "Runa de Water Walking recebida. Arraste para a hotbar.");
        }
      }
    }
  }
}
