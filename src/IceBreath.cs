/*
 * Lets the local player channel a frost cone from a rune item. Initialize binds admin-only
 * settings, defers item and status registration until the built-in prefabs exist, and patches
 * player controls, interaction, creature AI, logout and animation. TryCast starts a channel by
 * filling shared static state (Owner, StartedAt, EndsAt, the cold buildup map). Tick runs every
 * frame: it checks the stop conditions, drains stamina, updates the aim, publishes the end time
 * and aim to the caster's ZDO, and calls Pulse every TickInterval. Pulse damages each enemy in the
 * cone and freezes it once enough cold builds up. Stop clears the owner, starts the cooldown and
 * zeroes the published end time.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test;

/// <summary>
/// All state is static, so one client runs at most one channel at a time, and a non-null Owner is
/// what marks a channel as running.
/// </summary>
internal static class IceBreath {
  internal const string RuneName = "RenteNix_IceBreathRune";
  internal const string FrozenName = "RenteNix_IceBreathFrozen";
  internal const string StartStage = "IceBreathStart";
  internal const string StreamStage = "IceBreathStream";
  internal const string FrostStage = "IceBreathFrost";
  internal const string FrozenStage = "IceBreathFrozen";
  // Native Dragon Queen cold breath and its sounds, cloned for the caster's mouth.
  internal const string NativeBreathVfx = "vfx_dragon_coldbreath";
  internal const string NativeStartSfx = "sfx_dragon_coldbreath_start";
  internal const string NativeTrailSfx = "sfx_dragon_coldbreath_trailon";
  internal const string NativeCrystal = "Pickable_MountainCaveCrystal";
  internal const string NativeMist = "vfx_Cold";

  /// <summary>
  /// These are null until Initialize binds them, so no other member may read them before Initialize
  /// runs.
  /// </summary>
  internal static ConfigEntry<float> Range = null!, ConeAngle = null!,
    TickInterval = null!, FrostDamagePerSecond = null!,
    FreezeBuildupSeconds = null!, FreezeDuration = null!, FreezeImmunity = null!,
    Stamina = null!, StaminaPerSecond = null!, MaxDuration = null!, Cooldown = null!;
  internal static ConfigEntry<bool> BossesCanFreeze = null!;
  /// <summary>
  /// Set only at the end of Register, so TryCast refuses to cast until the item, prefabs and status
  /// effect all exist.
  /// </summary>
  internal static bool Ready;
  /// <summary>
  /// Uses Unity's bool conversion, so a destroyed player object counts as inactive even when the
  /// reference is not null.
  /// </summary>
  internal static bool Active => Owner;
  internal static Player? Owner;
  /// <summary>
  /// When a different player object casts, NextCast resets to 0, so one character's cooldown does
  /// not carry over to another.
  /// </summary>
  private static Player? lastCaster;
  /// <summary>
  /// StartedAt and EndsAt are Time.time seconds for the current channel; NextCast is the Time.time
  /// at which the cooldown ends.
  /// </summary>
  internal static float StartedAt, EndsAt, NextCast;
  private static float nextPulse, nextSync;
  internal static Vector3 Aim = Vector3.forward;

  /// <summary>
  /// When set, AimDir uses this normalized vector instead of the camera or look direction.
  /// </summary>
  internal static Vector3? AimOverride;
  /// <summary>
  /// Counters that only grow; Stop writes Pulses and Freezes to the log.
  /// </summary>
  internal static int CastCount, Pulses, FrostHits, Freezes, StartVisuals;
  internal static string LastStopReason = "";
  internal static GameObject? BreathPrefab, StartSfxPrefab, TrailSfxPrefab, MistPrefab;
  internal static Material? IceMaterial;
  internal const string UntilKey = "AncientRunes.breath.until";
  internal const string DirKey = "AncientRunes.breath.dir";
  internal const string FrozenKey = "AncientRunes.breath.frozen";
  internal static readonly int FrozenZdoHash = "AncientRunes.breath.frozen".GetStableHashCode();
  /// <summary>
  /// Seconds of accumulated exposure per character, kept only for characters that pass CanFreeze;
  /// cleared whenever a cast starts or stops.
  /// </summary>
  private static readonly System.Collections.Generic.Dictionary<Character, float> cold = new();
  /// <summary>
  /// Gives fast access to BaseAI's private m_character, which FrozenAI needs on every AI update.
  /// </summary>
  private static readonly AccessTools.FieldRef<BaseAI, Character> character =
    AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

  /// <summary>
  /// Call once at plugin load. Register waits for OnVanillaPrefabsAvailable because it looks up
  /// built-in prefabs and the Frost status.
  /// </summary>
  internal static void Initialize(Plugin p, Harmony h) {
    Range = Bind(p, "Range", 10f, 3f, 30f, "Alcance do sopro em metros (a partir dos olhos do conjurador).");
    ConeAngle = Bind(p, "ConeAngle", 35f, 10f, 120f, "Abertura total do cone em graus (35 = 17,5 graus para cada lado da mira). O tamanho do alvo tambem conta.");
    TickInterval = Bind(p, "TickInterval", 0.25f, 0.1f, 1f, "Intervalo entre pulsos de dano/frio em segundos.");
    FrostDamagePerSecond = Bind(p, "FrostDamagePerSecond", 20f, 0f, 500f, "Dano de gelo (Frost nativo) por segundo em cada inimigo no cone. Resistencias nativas se aplicam; o dano nativo de gelo tambem aplica o status Frost (lentidao).");
    FreezeBuildupSeconds = Bind(p, "FreezeBuildupSeconds", 1.5f, 0.25f, 10f, "Segundos de exposicao continua ao sopro para congelar um inimigo. O frio acumulado diminui quando ele sai do cone.");
    FreezeDuration = Bind(p, "FreezeDuration", 3f, 0.5f, 15f, "Duracao do congelamento em segundos: o alvo nao anda, nao gira e nao ataca.");
    FreezeImmunity = Bind(p, "FreezeImmunity", 4f, 0f, 30f, "Segundos depois do congelamento em que o alvo nao pode ser congelado de novo.");
    Stamina = Bind(p, "Stamina", 10f, 0f, 100f, "Estamina gasta ao iniciar o sopro.");
    StaminaPerSecond = Bind(p, "StaminaPerSecond", 15f, 0f, 100f, "Estamina gasta por segundo enquanto sopra. Se acabar, o sopro termina.");
    MaxDuration = Bind(p, "MaxDuration", 5f, 1f, 30f, "Duracao maxima de uma canalizacao em segundos.");
    Cooldown = Bind(p, "Cooldown", 8f, 0f, 120f, "Recarga em segundos, contada a partir do fim do sopro.");
    BossesCanFreeze = p.Config.Bind("IceBreath", "BossesCanFreeze", false,
      new ConfigDescription("Permite congelar chefes. Desligado: chefes so recebem dano e lentidao.", null,
        new ConfigurationManagerAttributes { IsAdminOnly = true }));
    PrefabManager.OnVanillaPrefabsAvailable += Register;
    CommandManager.Instance.AddConsoleCommand(new Command());
    // While channeling, the caster's movement and action inputs are zeroed before SetControls
    // runs.
    h.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
      prefix: new(typeof(IceBreath), nameof(Controls)));
    h.Patch(AccessTools.Method(typeof(Player), nameof(Player.Interact)),
      prefix: new(typeof(IceBreath), nameof(BlockInteract)));
    // Frozen creatures skip their whole AI update.
    h.Patch(AccessTools.Method(typeof(BaseAI), "UpdateAI"),
      prefix: new(typeof(IceBreath), nameof(FrozenAI)));
    h.Patch(AccessTools.Method(typeof(Game), nameof(Game.Logout)),
      prefix: new(typeof(IceBreath), nameof(Logout)));
    h.Patch(AccessTools.Method(typeof(CharacterAnimEvent), "CustomFixedUpdate"),
      postfix: new(typeof(IceBreathFreeze), nameof(IceBreathFreeze.HoldAnimation)));
  }

  /// <summary>
  /// Every float setting goes in the IceBreath section, is clamped to [min, max] and can be changed
  /// only by admins.
  /// </summary>
  private static ConfigEntry<float> Bind(Plugin p, string key, float value,
    float min, float max, string help) =>
    p.Config.Bind("IceBreath", key, value,
      new ConfigDescription(help, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));

  /// <summary>
  /// Builds the rune item and its icon, then caches the effect prefabs and the ice material. A
  /// failed item registration throws, so Ready stays false.
  /// </summary>
  private static void Register() {
    CustomItem item = new(RuneName, "Stone", new ItemConfig {
      Name = "Runa de Ice Breath",
      Description = "Solte a baforada de gelo da Moder na direcao da mira. O sopro causa dano de gelo, aplica Frost e congela inimigos expostos por tempo suficiente. Voce nao pode se mover enquanto sopra. Reutilize a runa ou bloqueie para parar."
    });
    var shared = item.ItemDrop.m_itemData.m_shared;
    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
    shared.m_maxStackSize = 1;
    shared.m_maxQuality = 1;
    shared.m_weight = .2f;
    shared.m_teleportable = true;
    // The icon is drawn pixel by pixel on a 64x64 texture: a disc of radius 29 centred at (32,32),
    // with everything outside it transparent.
    Texture2D tex = new(64, 64, TextureFormat.RGBA32, false);
    Color[] px = new Color[64 * 64];
    for (int y = 0; y < 64; y++) {
      for (int x = 0; x < 64; x++) {
        float r = Vector2.Distance(new(x, y), new(32, 32));
        // f runs from 0 at x=12 to 1 at x=52, and the wind wedge's half-height grows as 2 + f*15.
        // At x=32, f=0.5, so pixels with |y-32| < 9.5 are wind.
        float f = (x - 12) / 40f; // wind streams back to the right while blowing
        bool wind = f > 0 && f < 1 && Mathf.Abs(y - 32) < 2f + f * 15f;
        bool spray = wind && Mathf.Abs(y - 32) < 1f + f * 6f;
        bool flake = Mathf.Abs(x - 44) < 1 && Mathf.Abs(y - 32) < 6
          || Mathf.Abs(y - 32) < 1 && Mathf.Abs(x - 44) < 6
          || Mathf.Abs(x - 44 - (y - 32)) < 1 && Mathf.Abs(x - 44) < 4
          || Mathf.Abs(x - 44 + (y - 32)) < 1 && Mathf.Abs(x - 44) < 4;
        // Two short strokes for x from 6 to 14 that close in on the centre line: at x=6 they sit
        // at y=38 and y=26, and at x=14 at y=34.8 and y=29.2.
        bool ice = x >= 6 && x <= 14
          && (Mathf.Abs(y - 38 + (x - 6) * .4f) < 1.6f || Mathf.Abs(y - 26 - (x - 6) * .4f) < 1.6f);
        // A sparse fixed pattern inside the wind (one residue out of 11) gives frost specks
        // without any randomness.
        bool frost = wind && (x * 7 + y * 13) % 11 == 0;
        bool ring = Mathf.Abs(r - 27) < 1.4f;
        // The order of the ternary sets the layer priority: outside the disc, then flake, ice,
        // frost, spray, wind, ring, and finally the dark background.
        px[y * 64 + x] = r > 29 ? Color.clear
          : flake ? new(.95f, 1f, 1f) : ice ? new(.55f, .62f, .72f)
          : frost ? new(.9f, .98f, 1f) : spray ? new(.72f, .93f, 1f)
          : wind ? new(.35f, .68f, .95f, .9f) : ring ? new(.5f, .85f, 1f)
          : new(.06f, .1f, .18f);
      }
    }
    tex.SetPixels(px);
    tex.Apply();
    shared.m_icons = new[] { Sprite.Create(tex, new(0, 0, 64, 64), new(.5f, .5f)) };
    if (!RuneRegistry.RegisterItem(item)) throw new System.InvalidOperationException("Ice Breath registration failed");
    BreathPrefab = PrefabManager.Instance.GetPrefab(NativeBreathVfx);
    StartSfxPrefab = PrefabManager.Instance.GetPrefab(NativeStartSfx);
    TrailSfxPrefab = PrefabManager.Instance.GetPrefab(NativeTrailSfx);
    MistPrefab = PrefabManager.Instance.GetPrefab(NativeMist);
    // Native ice crystal material.
    var crystal = PrefabManager.Instance.GetPrefab(NativeCrystal);
    // Picks the first material under the crystal prefab whose name starts with crystal_exterior.
    // It stays null if the prefab or the material is missing, so code that uses it must allow for
    // null.
    IceMaterial = crystal
      ? crystal.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
        .FirstOrDefault(m => m && m.name.StartsWith("crystal_exterior"))
      : null;
    RegisterFrozen();
    Ready = true;
    // Unsubscribing after success means the item is registered only once, even if the event fires
    // again.
    PrefabManager.OnVanillaPrefabsAvailable -= Register;
    Plugin.instance.InfoLog("RENTENIX_ICE_BREATH_REGISTERED breathFx=" + (BreathPrefab ? BreathPrefab.name : "none") + " startSfx=" + (StartSfxPrefab ? StartSfxPrefab.name : "none") + " trailSfx=" + (TrailSfxPrefab ? TrailSfxPrefab.name : "none") + " ice=" + (IceMaterial ? IceMaterial.name : "none"));
  }

  /// <summary>
  /// Creates the Congelado status effect with empty start and stop effects. It borrows the icon
  /// from the built-in Frost status when that status can be found.
  /// </summary>
  private static void RegisterFrozen() {
    var status = ScriptableObject.CreateInstance<IceBreathFrozenStatus>();
    status.name = FrozenName;
    status.m_name = "Congelado";
    status.m_tooltip = "Preso no gelo: nao anda, nao gira e nao ataca.";
    if (Jotunn.Managers.PrefabManager.Cache.GetPrefab<StatusEffect>("Frost") is { } frost && frost)
      status.m_icon = frost.m_icon;
    status.m_ttl = 3f;
    status.m_startEffects = new EffectList();
    status.m_stopEffects = new EffectList();
    ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));
  }

  /// <summary>
  /// True only for the living local player who is not teleporting or in a cutscene, with the
  /// network running.
  /// </summary>
  private static bool Local(Player? p) =>
    p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene();

  /// <summary>
  /// Works as a toggle: returns true when it starts or stops a breath, and false on any refusal.
  /// Cooldown is checked before stamina, so a recharging rune shows the cooldown message.
  /// </summary>
  internal static bool TryCast(Player player) {
    if (!Ready || !player || player != Player.m_localPlayer || !ZNet.instance) return false;
    // Stopping comes before the start checks, so reusing the rune ends an active breath even when
    // the caster could not start a new one.
    if (Active) { Stop("rune"); return true; }
    if (!Local(player) || AstralProjection.Active) return false;
    if (player.IsAttached() || player.InAttack() || player.IsStaggering()
      || player.IsDodgeInvincible() || player.InPlaceMode()) return false;
    if (lastCaster != player) { lastCaster = player; NextCast = 0; }
    if (Time.time < NextCast) {
      MagicSystem.Say(player, $"Ice Breath recarregando: {NextCast - Time.time:0.0}s");
      return false;
    }
    float fee = Stamina.Value;
    if (fee > 0 && !player.HaveStamina(fee)) {
      MagicSystem.Say(player, "Estamina insuficiente para Ice Breath.");
      return false;
    }
    // When drain per second is on, some stamina must remain after the fee, or Tick would stop on
    // its first frame. With 10 stamina and a fee of 10, 10 - 10 <= 0, so the cast is refused.
    if (StaminaPerSecond.Value > 0 && player.GetStamina() - fee <= 0) {
      MagicSystem.Say(player, "Estamina insuficiente para Ice Breath.");
      return false;
    }
    if (fee > 0) player.UseStamina(fee);
    Owner = player;
    StartedAt = Time.time;
    EndsAt = Time.time + MaxDuration.Value;
    CastCount++;
    LastStopReason = "";
    cold.Clear();
    // nextPulse set to now makes the first Tick pulse at once. The immediate Sync below pushes
    // data regardless of nextSync.
    nextPulse = Time.time; nextSync = 0;
    // The private auto-run flag is cleared so the caster does not keep running once inputs are
    // zeroed.
    AccessTools.Field(typeof(Player), "m_autoRun").SetValue(player, false);
    Aim = AimDir(player);
    Sync(player, true);
    Vector3 mouth = Mouth(player);
    PlayStart(mouth);
    NetworkMagic.BreathStart(player, mouth);
    BreathStreams.Refresh();
    MagicSystem.Say(player, "Ice Breath: reutilize a runa ou bloqueie para parar.");
    Plugin.instance.InfoLog("ICE_BREATH_START range=" + Range.Value + " cone=" + ConeAngle.Value + " maxDuration=" + MaxDuration.Value);
    return true;
  }

  /// <summary>
  /// Does nothing when no breath is active. Owner is cleared first, so a Stop reached again during
  /// the calls below returns early. Cooldown counts from this moment, and a failure in the network
  /// steps is only logged, because owner and cooldown are already reset.
  /// </summary>
  internal static void Stop(string reason) {
    if (!Owner) return;
    Player p = Owner;
    Owner = null;
    LastStopReason = reason;
    cold.Clear();
    NextCast = Time.time + Cooldown.Value;
    try {
      var z = p ? NetworkMagic.Data(p) : null;
      // Only the ZDO owner may write; setting the end time to 0 withdraws the published breath at
      // once.
      if (z != null && z.IsOwner()) z.Set(UntilKey, 0L);
      BreathStreams.Refresh();
      if (p && !p.IsDead()) NetworkMagic.BreathEnd(p, Mouth(p));
    } catch (System.Exception ex) {
      Plugin.instance.ErrorLog("ICE_BREATH_STOP_PARTIAL " + ex.Message);
    }
    Plugin.instance.InfoLog("ICE_BREATH_STOP reason=" + reason + " pulses=" + Pulses + " frozen=" + Freezes);
  }

  /// <summary>
  /// Priority order: AimOverride, then the camera's forward vector for the local player, then the
  /// player's look direction.
  /// </summary>
  internal static Vector3 AimDir(Player p) =>
    AimOverride is { } o ? o.normalized
    : p == Player.m_localPlayer && GameCamera.instance ? GameCamera.instance.transform.forward
    : p.GetLookDir();

  /// <summary>
  /// Projecting the facing onto the horizontal plane keeps the mouth 0.25 m in front of the head
  /// and 0.08 m below it, whatever the pitch.
  /// </summary>
  internal static Vector3 Mouth(Player p) =>
    p.GetHeadPoint() + Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized * .25f
    - Vector3.up * .08f;

  // Stream origin: cone half-angle is measured from the eyes.
  internal static Vector3 Origin(Player p) => p.GetEyePoint();

  /// <summary>
  /// Throttled to once every 0.1 s unless now is true. UntilKey holds network time in 100 ns ticks
  /// plus the remaining time and a 0.5 s margin. With 4 s left, that adds 4.5 * 1e7 = 45,000,000
  /// ticks.
  /// </summary>
  private static void Sync(Player p, bool now) {
    if (!now && Time.time < nextSync) return;
    nextSync = Time.time + .1f;
    ZDO z = NetworkMagic.Data(p);
    if (z == null || !z.IsOwner()) return;
    z.Set(UntilKey, ZNet.instance.GetTime().Ticks + (long)((EndsAt - Time.time + .5f) * System.TimeSpan.TicksPerSecond));
    z.Set(DirKey, Aim);
  }

  // Frozen in place while channeling.
  private static bool Controls(Player __instance, ref Vector3 __0, ref bool __1,
      ref bool __2, ref bool __3, ref bool __4, ref bool __5, ref bool __6,
      ref bool __7, ref bool __8, ref bool __9, ref bool __10, ref bool __11) {
    // Always returns true, so the original SetControls runs, but for the caster it receives zeroed
    // movement and false flags.
    if (!Owner || __instance != Owner) return true;
    __0 = Vector3.zero;
    __1 = __2 = __3 = __4 = __5 = __6 = __7 = __8 = __9 = __10 = __11 = false;
    return true;
  }
  /// <summary>
  /// Returning false skips Interact for the channeling player only.
  /// </summary>
  private static bool BlockInteract(Player __instance) => !Owner || __instance != Owner;
  private static void Logout() => Stop("logout");

  /// <summary>
  /// Keeps the block key from stopping the breath while the player is typing in chat, the console
  /// or a text field.
  /// </summary>
  private static bool TypingOrMenu =>
    (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible()
      || TextInput.IsVisible() || Minimap.InTextInput();

  /// <summary>
  /// Must be called every frame. The order of the stop checks decides which LastStopReason is
  /// recorded when several conditions hold at once.
  /// </summary>
  internal static void Tick() {
    // The streams must rebuild even for clients with no breath of their own.
    BreathStreams.Tick();
    // Freezes are not channel-bound: they finish after the breath stops.
    IceBreathFreeze.Tick();
    if (!Owner) return;
    Player p = Owner;
    if (p != Player.m_localPlayer || !ZNet.instance) { Stop("player lost"); return; }
    if (p.IsDead()) { Stop("death"); return; }
    if (p.IsTeleporting()) { Stop("teleport"); return; }
    if (p.InCutscene()) { Stop("cutscene"); return; }
    if (Menu.IsVisible() || Game.IsPaused()) { Stop("menu"); return; }
    if (p.IsStaggering()) { Stop("stagger"); return; }
    if (Time.time >= EndsAt) { Stop("duration"); return; }
    if (StaminaPerSecond.Value > 0) {
      // Drain scales with frame time. The breath stops when the player cannot pay this frame's
      // full share.
      float drain = StaminaPerSecond.Value * Time.deltaTime;
      if (p.GetStamina() <= 0 || p.GetStamina() < drain) { Stop("stamina"); return; }
      p.UseStamina(drain);
    }
    // Grace window: the button that cast this is still down on its first frame.
    if (!TypingOrMenu && Time.time - StartedAt > .15f
      && (ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock"))) {
      Stop("block");
      return;
    }
    Aim = AimDir(p);
    Sync(p, false);
    // The next pulse is timed from now rather than from the previous schedule, so a slow frame
    // delays later pulses instead of letting them bunch up.
    if (Time.time >= nextPulse) {
      nextPulse = Time.time + TickInterval.Value;
      Pulse(p);
    }
  }

  internal static void Pulse(Player p) {
    // Falls back to the body's facing when Aim is close to zero length.
    Vector3 origin = Origin(p), dir = Aim.sqrMagnitude > .01f ? Aim.normalized : p.transform.forward;
    float tick = TickInterval.Value;
    // With the defaults, 20 per second * 0.25 s gives 5 frost damage per pulse.
    float dmg = FrostDamagePerSecond.Value * tick; // this pulse's share
    Pulses++;
    var hit = new System.Collections.Generic.List<Character>();
    foreach (Character c in Character.GetAllCharacters().Where(
      c => Affects(p, origin, dir, c))) {
      hit.Add(c);
      if (dmg > 0) {
        HitData d = new() {
          m_point = c.GetCenterPoint(), m_dir = dir, m_pushForce = 0,
          m_staggerMultiplier = 0, m_dodgeable = false, m_blockable = false,
          m_ranged = true, m_hitType = HitData.HitType.PlayerHit
        };
        d.m_damage.m_frost = dmg; // native resistances apply; dealing native Frost applies the native Frost status
        d.SetAttacker(p);
        c.Damage(d);
      }
      FrostHits++;
      if (CanFreeze(c)) {
        // A target's first pulse in the cone records 0, and each later pulse adds tick. With tick
        // 0.25 and buildup 1.5, the value reaches 1.5 on the seventh pulse in a row; the 0.001
        // slack absorbs float rounding.
        float build = cold.TryGetValue(c, out float b) ? b + tick : 0;
        if (build >= FreezeBuildupSeconds.Value - .001f) {
          Freeze(c);
          build = 0;
        }
        cold[c] = build;
      }
    }
    // Left the stream: the built-up cold wears off slowly.
    foreach (Character c in cold.Keys.ToArray()) {
      if (!c || c.IsDead()) { cold.Remove(c); continue; }
      // Freezable targets still in the stream keep their value. Immune targets decay and are
      // dropped, since a freeze had already reset them to 0.
      if (hit.Contains(c) && CanFreeze(c)) continue;
      // Cold drains by one tick per pulse, the same rate at which it builds.
      float cool = cold[c] - tick;
      if (cool <= 0) cold.Remove(c); else cold[c] = cool;
    }
  }

  // 0 when unknown.
  internal static float Cold(Character? c) =>
    c && cold.TryGetValue(c, out float f) ? f : 0;

  // Cone + line of sight.
  internal static bool Affects(Player caster, Vector3 origin, Vector3 dir, Character? c) {
    if (!c || c == caster || c is Player || c.IsDead() || c.IsTamed()
      || c.GetComponent<CrystalPillarCore>() || !BaseAI.IsEnemy(caster, c)) return false;
    Vector3 target = c.GetCenterPoint(), to = target - origin;
    float dist = to.magnitude, radius = c.GetRadius();
    // With range 10 and radius 1, a target whose centre is 10.8 m away is still hit.
    if (dist - radius > Range.Value) return false; // to the target's edge, not the center
    // A target whose radius covers the origin skips the angle test.
    if (dist > radius) {
      // The half-angle grows by the target's angular radius: radius 1 at 4 m adds atan(0.25) =
      // 14.0 degrees, so a 35 degree cone accepts up to 31.5 degrees.
      float half = ConeAngle.Value * .5f + Mathf.Atan2(radius, dist) * Mathf.Rad2Deg;
      if (Vector3.Angle(dir, to) > half) return false;
    }
    // Any world-mask collider between the eyes and the target's centre blocks the hit; triggers
    // are ignored.
    return !Physics.Linecast(origin, target, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore);
  }

  /// <summary>
  /// Network time in 100 ns ticks, or 0 when there is no network.
  /// </summary>
  internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0;

  internal static long FrozenUntil(Character c) =>
    NetworkMagic.Data(c)?.GetLong(FrozenZdoHash) ?? 0;

  internal static bool IsFrozen(Character? c) => c && FrozenUntil(c) > Now;

  /// <summary>
  /// Immunity runs from the stored freeze end until FreezeImmunity seconds after it, so it also
  /// covers the frozen time itself. A target never frozen (stored 0) is never immune.
  /// </summary>
  internal static bool Immune(Character c) {
    long until = FrozenUntil(c);
    return until > 0 && Now < until + (long)(FreezeImmunity.Value * System.TimeSpan.TicksPerSecond);
  }

  internal static bool CanFreeze(Character? c) =>
    c && !c.IsDead() && c is not Player && (BossesCanFreeze.Value || !c.IsBoss()) && !Immune(c);

  // Adds the frozen status effect.
  internal static void Freeze(Character c) {
    if (!CanFreeze(c)) return;
    c.GetSEMan().AddStatusEffect(FrozenHash, true);
    Freezes++;
  }

  internal static int FrozenHash => FrozenName.GetStableHashCode();

  // Frozen creatures stop moving and skip their AI update.
  private static bool FrozenAI(BaseAI __instance, ref bool __result) {
    Character self = character(__instance);
    if (!self || !IsFrozen(self)) return true;
    __instance.StopMoving();
    __result = false;
    return false;
  }

  internal static void PlayStart(Vector3 point) {
    if (!NetworkMagic.Graphics) return;
    StartVisuals++;
    IceBreathBurst.Play(point);
  }

  /// <summary>
  /// Clones the rune's item data and adds it to the player's inventory. Returns null and tells the
  /// player when the inventory is full.
  /// </summary>
  internal static ItemDrop.ItemData? Give(Player player) {
    GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
    item.m_dropPrefab = prefab;
    if (!player.GetInventory().AddItem(item)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
    return item;
  }

  // Plays one of the prefab's clips on a copy stripped of its scripts.
  internal static GameObject? PlayNativeSfx(GameObject? prefab, Vector3 point, Transform? parent, bool loop) {
    if (!prefab || !NetworkMagic.Graphics) return null;
    var clips = prefab.GetComponentInChildren<ZSFX>(true)?.m_audioClips?
      .Where(c => c).ToArray();
    if (clips == null || clips.Length == 0) return null;
    GameObject stage = new("AncientRunes_SfxStaging");
    stage.SetActive(false);
    try {
      GameObject copy = UnityEngine.Object.Instantiate(prefab, stage.transform);
      foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
        UnityEngine.Object.DestroyImmediate(behaviour);
      AudioSource source = copy.GetComponentInChildren<AudioSource>(true);
      if (!source) {
        source = copy.AddComponent<AudioSource>();
        source.spatialBlend = 1;
      }
      source.playOnAwake = false;
      source.clip = clips[UnityEngine.Random.Range(0, clips.Length)];
      source.loop = loop;
      source.mute = RuneAudio.TestMuted;
      copy.name = "AncientRunes_NativeSfx_" + prefab.name;
      if (parent) copy.transform.SetParent(parent, false);
      else copy.transform.SetParent(null, false);
      copy.transform.position = point;
      copy.SetActive(true);
      source.Play();
      if (!loop) UnityEngine.Object.Destroy(copy, source.clip.length + .5f);
      return copy;
    } finally {
      // The staging object is always destroyed. The copy survives only if it was reparented before
      // this runs.
      UnityEngine.Object.Destroy(stage);
    }
  }

  /// <summary>
  /// Returns a visual-only copy with its scripts, colliders, rigidbodies and audio removed, placed
  /// at the parent's origin. A null parent puts it at the scene root.
  /// </summary>
  internal static GameObject? NativeCopy(GameObject? prefab, Transform? parent) {
    if (!prefab) return null;
    GameObject stage = new("AncientRunes_VfxStaging");
    stage.SetActive(false); // children's Awake/OnEnable do not run while staged
    try {
      GameObject copy = UnityEngine.Object.Instantiate(prefab, stage.transform);
      foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
        UnityEngine.Object.DestroyImmediate(behaviour);
      foreach (var c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
      foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
      foreach (var src in copy.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(src);
      copy.transform.SetParent(parent, false);
      copy.transform.localPosition = Vector3.zero;
      copy.transform.localRotation = Quaternion.identity;
      return copy;
    } finally {
      UnityEngine.Object.Destroy(stage);
    }
  }


  /// <summary>
  /// A console command that gives the local player the rune.
  /// </summary>
  private sealed class Command : ConsoleCommand {
    public override string Name => "rentenix_breath";
    public override string Help => "Entrega a runa Ice Breath.";
    public override void Run(string[] args) {
      if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) != null)
        MagicSystem.Say(Player.m_localPlayer, "Runa de Ice Breath recebida. Arraste para a hotbar.");
    }
  }
}
