/*
 * Adds a channelled spell item: a rune that, when used by the local player, starts a timed burst
 * of pierce-damage projectiles aimed at the screen centre, using stripped visuals from a
 * projectile attack of the gd_king prefab. Initialize binds admin-only config, hooks item
 * registration and a console command, and patches four game methods. The Use prefix calls TryCast,
 * which sets the shared static Caster state, and the Controls, Motion and AttackInput prefixes
 * read that state to freeze movement and attacks. Tick, when called each frame, ends the channel
 * or fires one shot per Interval through Launch, which builds a self-moving VineProjectile.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System; using System.Collections; using System.Linq; using System.Reflection;
using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration; using UnityEngine; using Object = UnityEngine.Object;

namespace RenteNix.Test;

internal static class VineSwarm {
    internal const string RuneName = "RenteNix_VineSwarmRune";
    /// <summary>
    /// Damage, Speed and Range are read when each projectile is created, and Spread on each shot,
    /// so edits apply to later shots without a restart.
    /// </summary>
    internal static ConfigEntry<float> Damage, Speed, Range, Cost, Cooldown, Duration, Interval;
    internal static ConfigEntry<float> Spread;
    /// <summary>
    /// Set only after the rune item has been added to the item manager.
    /// </summary>
    internal static bool Ready;
    /// <summary>
    /// Time.time at which the next cast is allowed; it is reset to zero when a different player
    /// casts.
    /// </summary>
    internal static float NextCast;
    /// <summary>
    /// Running counters of launched projectiles and damaging hits; nothing in this class resets
    /// them.
    /// </summary>
    internal static int Shots, Hits;
    /// <summary>
    /// Non-null while a channel runs; Active uses Unity's object bool conversion, so a destroyed
    /// player reads as inactive.
    /// </summary>
    internal static Player Caster;
    private static Player lastCaster;
    private static readonly FieldInfo MoveDir = AccessTools.Field(typeof(Character), "m_moveDir");
    /// <summary>
    /// until is when the channel ends; nextShot is the earliest time for the next shot.
    /// </summary>
    private static float until, nextShot;
    private static Transform hand;
    /// <summary>
    /// holder is inactive and kept across scene loads, so visualTemplate under it never shows;
    /// Prepare builds visualTemplate once.
    /// </summary>
    private static GameObject holder, visualTemplate;

    internal static bool Active => Caster;

    internal static void Initialize(Plugin host, Harmony harmony) {
        Damage = Bind(host, "PierceDamage", 8f, 0f, 500f, "Dano perfurante por vinha; provisório.");
        Speed = Bind(host, "ProjectileSpeed", 24f, 5f, 60f, "Velocidade das vinhas em metros por segundo.");
        Range = Bind(host, "Range", 35f, 5f, 80f, "Distancia maxima dos projeteis.");
        Cost = Bind(host, "ActivationStamina", 20f, 0f, 200f, "Custo inicial da canalizacao.");
        Cooldown = Bind(host, "Cooldown", 6f, 0f, 120f, "Recarga contada desde a ativacao.");
        Duration = Bind(host, "ChannelDuration", 3f, .5f, 10f, "Duracao da rajada; sem movimento voluntario durante a canalizacao.");
        Interval = Bind(host, "ShotInterval", .2f, .08f, 1f, "Intervalo entre vinhas.");
        Spread = Bind(host, "SpreadDegrees", 8f, 0f, 45f, "Desvio angular maximo em graus ao redor da mira, sorteado por vinha. Zero desativa a dispersao. Aplicado imediatamente aos proximos disparos.");
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        CommandManager.Instance.AddConsoleCommand(new VinesCommand());
        harmony.Patch(AccessTools.Method(typeof(Humanoid), "UseItem"), prefix: new HarmonyMethod(typeof(VineSwarm), nameof(Use)));
        harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), prefix: new HarmonyMethod(typeof(VineSwarm), nameof(Controls)));
        harmony.Patch(AccessTools.Method(typeof(Character), "UpdateMotion"), prefix: new HarmonyMethod(typeof(VineSwarm), nameof(Motion)));
        harmony.Patch(AccessTools.Method(typeof(Player), "PlayerAttackInput"), prefix: new HarmonyMethod(typeof(VineSwarm), nameof(AttackInput)));
    }

    /// <summary>
    /// Every option goes in the VineSwarm section with a clamped range and is marked admin-only.
    /// </summary>
    private static ConfigEntry<float> Bind(Plugin host, string key, float value, float min, float max, string description) {
        return host.Config.Bind("VineSwarm", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Clones the Stone item as a single-stack material and draws its 64x64 icon in code: pixels
    /// farther than 29 from the centre are transparent, and two sine strands are bright. For y=20
    /// the first strand centre is 20+6*sin(3)≈20.85, so x 19 to 22 are bright.
    /// </summary>
    private static void Register() {
        CustomItem item = new CustomItem(RuneName, "Stone", new ItemConfig { Name = "Runa de Vine Swarm", Description = "Canaliza uma rajada de vinhas do Elder. Movimento bloqueado durante o disparo; reutilize ou bloqueie para cancelar." });
        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 1;
        shared.m_weight = .2f;
        Texture2D icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
            bool vine = y > 10 && y < 54 && (Math.Abs(x - (20 + 6 * Mathf.Sin(y * .15f))) < 2 || Math.Abs(x - (40 + 6 * Mathf.Sin(y * .15f))) < 2);
            pixels[y * 64 + x] = new Vector2(x - 32, y - 32).magnitude > 29 ? Color.clear : vine ? new Color(.7f, 1, .85f) : new Color(.1f, .22f, .18f);
        }
        icon.SetPixels(pixels); icon.Apply();
        shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
        // A failed add throws before Ready is set and before the handler is removed.
        if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Vine Swarm registration failed");
        Ready = true;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        Plugin.instance.InfoLog("RENTENIX_VINES_REGISTERED");
    }

    /// <summary>
    /// Harmony prefix: returning true lets the game's UseItem run for every other item; for the
    /// rune it returns false, and a cast is tried only by the local player using an item that is
    /// really in their own inventory.
    /// </summary>
    private static bool Use(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item) {
        if (item?.m_dropPrefab == null || item.m_dropPrefab.name != RuneName) return true;
        if (__instance is Player player && player && player == Player.m_localPlayer && (inventory == null || inventory == player.GetInventory()) && player.GetInventory().ContainsItem(item)) TryCast(player);
        return false;
    }

    /// <summary>
    /// Returns at once once the template exists. It picks, among the default items' attacks that
    /// carry a Projectile, the one with the most bursts; First throws if none qualifies.
    /// </summary>
    internal static void Prepare() {
        if (visualTemplate) return;
        Humanoid ancientElder = PrefabManager.Instance.GetPrefab("gd_king").GetComponent<Humanoid>();
        GameObject[] defaultItems = (GameObject[])AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(ancientElder);
        foreach (GameObject item in defaultItems) { Attack other = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack; Plugin.instance.InfoLog("RENTENIX_ELDER_ATTACK " + item.name + " projectile=" + (other.m_attackProjectile ? other.m_attackProjectile.name : "none") + " bursts=" + other.m_projectileBursts); }
        GameObject source = defaultItems.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack).Where(a => a.m_attackProjectile && a.m_attackProjectile.GetComponent<Projectile>()).OrderByDescending(a => a.m_projectileBursts).First().m_attackProjectile;
        Plugin.instance.InfoLog("RENTENIX_VINES_SOURCE " + source.name + " components=" + string.Join(",", source.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name).Distinct()));
        holder = new GameObject("RenteNix_VineTemplates"); holder.SetActive(false); Object.DontDestroyOnLoad(holder);
        visualTemplate = Object.Instantiate(source, holder.transform, false);
        // Behaviours, colliders and rigidbodies are removed so copies are purely visual;
        // VineProjectile does the movement and hit tests itself.
        foreach (MonoBehaviour behaviour in visualTemplate.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(behaviour);
        foreach (Collider collider in visualTemplate.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
        foreach (Rigidbody body in visualTemplate.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);
        visualTemplate.SetActive(false);
    }

    /// <summary>
    /// Acts as a toggle: a second call by the active caster stops the channel and returns true.
    /// Cooldown and stamina are checked before anything is spent, and the cooldown counts from
    /// activation, so a cancelled channel is not refunded.
    /// </summary>
    internal static bool TryCast(Player player) {
        if (!player || player != Player.m_localPlayer || !ZNet.instance) return false;
        if (Caster == player) { Stop(); return true; }
        if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.IsAttached() || player.InAttack() || player.IsStaggering() || player.IsDodgeInvincible()) return false;
        if (lastCaster != player) { NextCast = 0; lastCaster = player; }
        if (Time.time < NextCast || !player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Vine Swarm recarregando ou estamina insuficiente."); return false; }
        Prepare();
        RootCage.Cancel();
        // Falls back to a point below the eye when no transform named RightHand exists.
        Caster = player; hand = player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Equals("RightHand", StringComparison.OrdinalIgnoreCase));
        Plugin.instance.InfoLog("RENTENIX_VINES_CHANNEL hand=" + (hand ? hand.name : "eye fallback"));
        // nextShot equal to now lets the first vine fire on the next Tick.
        until = Time.time + Duration.Value; nextShot = Time.time; MoveDir.SetValue(player, Vector3.zero);
        // Only horizontal velocity is cleared, so a falling player keeps falling.
        Rigidbody body = player.GetComponent<Rigidbody>(); Vector3 velocity = body.linearVelocity; velocity.x = velocity.z = 0; body.linearVelocity = velocity;
        player.UseStamina(Cost.Value); NextCast = Time.time + Cooldown.Value;
        MagicSystem.Say(player, "Vine Swarm: canalizando. Reutilize ou bloqueie para cancelar.");
        return true;
    }

    /// <summary>
    /// Clears the move direction before dropping the caster reference, because after that the
    /// patches no longer hold the player still.
    /// </summary>
    internal static void Stop() {
        if (Caster) MoveDir.SetValue(Caster, Vector3.zero);
        Caster = null; hand = null;
    }
    /// <summary>
    /// Block or secondary attack cancels the channel; otherwise every movement and attack input is
    /// forced off for this frame.
    /// </summary>
    private static void Controls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, bool block, bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge) {
        if (__instance != Caster) return;
        if (block || blockHold || secondaryAttack) Stop();
        else { movedir = Vector3.zero; attack = attackHold = secondaryAttack = secondaryAttackHold = jump = crouch = run = autoRun = dodge = false; }
    }
    /// <summary>
    /// Clears m_moveDir again on each motion update, since other code may set it between
    /// SetControls and motion.
    /// </summary>
    private static void Motion(Character __instance) { if (__instance == Caster) MoveDir.SetValue(__instance, Vector3.zero); }
    /// <summary>
    /// Skipping the original and zeroing both queued-attack timers keeps a buffered attack from
    /// firing during or just after the channel.
    /// </summary>
    private static bool AttackInput(Player __instance) {
        if (__instance != Caster) return true;
        AccessTools.Field(typeof(Player), "m_queuedAttackTimer").SetValue(__instance, 0f);
        AccessTools.Field(typeof(Player), "m_queuedSecondAttackTimer").SetValue(__instance, 0f);
        return false;
    }

    internal static void Tick() {
        if (!Caster) return;
        // Ends the channel when the player changes, input is blocked, the player is staggered,
        // attached or in dodge invincibility, or time is up.
        if (Caster != Player.m_localPlayer || !RuneHotbar.CanUseInput(Caster) || Caster.IsStaggering() || Caster.IsAttached() || Caster.IsDodgeInvincible() || Time.time >= until) { Stop(); return; }
        if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("SecondaryAttack")) { Stop(); return; }
        // With the defaults Interval 0.2 and Duration 3, shots come at about 0, 0.2 and so on to
        // 2.8, at most 15; late frames push each later shot back.
        if (Time.time < nextShot) return;
        nextShot = Time.time + Interval.Value;
        Vector3 start = hand ? hand.position : Caster.GetEyePoint() - Vector3.up * .3f;
        Vector3 dir = Caster.GetLookDir();
        // Aims at the first camera-centre hit within Range that is not a non-target character and
        // lies ahead of the start point, else at the ray's point at Range; steering from the hand
        // to that point removes the offset between hand and camera.
        if (Camera.main) {
            Ray ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f));
            Vector3 end = ray.GetPoint(Range.Value);
            foreach (RaycastHit hit in Physics.RaycastAll(ray, Range.Value, MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) {
                Character ch = hit.collider.GetComponentInParent<Character>();
                // Reads as (ch and not a target) or behind the start; either one skips the hit.
                if (ch && !MagicSystem.IsTarget(ch, Caster) || Vector3.Dot(hit.point - start, Caster.GetLookDir()) <= 0) continue;
                end = hit.point; break;
            }
            dir = (end - start).normalized;
        }
        dir = ApplySpread(dir);
        Launch(Caster, start, dir);
        NetworkMagic.Projectile(3, Caster, start, dir);
        Shots++;
    }

    /// <summary>
    /// Picks a direction uniformly over the spherical cap whose angle from the aim is at most
    /// Spread: cos θ is drawn evenly between 1 and cos(Spread). With Spread 8 and a draw of 0.5,
    /// cos θ≈0.9951, so θ≈5.7°.
    /// </summary>
    private static Vector3 ApplySpread(Vector3 direction) {
        if (Spread.Value <= 0f) return direction;
        float cosHalf = Mathf.Cos(Spread.Value * Mathf.Deg2Rad);
        float cosTheta = Mathf.Lerp(1f, cosHalf, UnityEngine.Random.value);
        float sinTheta = Mathf.Sqrt(Mathf.Max(0f, 1f - cosTheta * cosTheta));
        float phi = UnityEngine.Random.value * 2f * Mathf.PI;
        Vector3 local = new Vector3(sinTheta * Mathf.Cos(phi), sinTheta * Mathf.Sin(phi), cosTheta);
        // The cap is built around +Z and then rotated onto the aim direction.
        return Quaternion.FromToRotation(Vector3.forward, direction.normalized) * local;
    }

    /// <summary>
    /// Builds an empty host facing the direction, hangs a copy of the template under it at 35%
    /// scale with narrower, shorter trails, and attaches VineProjectile; the copy starts inactive
    /// like its template, so it must be activated here.
    /// </summary>
    internal static VineProjectile Launch(Player player, Vector3 start, Vector3 direction) {
        Prepare();
        GameObject host = new GameObject("RenteNix_VineProjectile");
        host.transform.position = start; host.transform.rotation = Quaternion.LookRotation(direction);
        GameObject visual = Object.Instantiate(visualTemplate, host.transform, false);
        visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity; visual.transform.localScale *= .35f;
        foreach (TrailRenderer trail in visual.GetComponentsInChildren<TrailRenderer>(true)) { trail.widthMultiplier *= .35f; trail.time = Mathf.Min(trail.time, .35f); }
        visual.SetActive(true);
        VineProjectile instance = host.AddComponent<VineProjectile>();
        instance.Initialize(player, direction);
        return instance;
    }

    internal static ItemDrop.ItemData Give(Player player) {
        GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
        // Setting m_dropPrefab lets the name check in Use recognise this copy; null is returned
        // when the inventory has no room.
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); data.m_dropPrefab = prefab;
        if (!player.GetInventory().AddItem(data)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
        return data;
    }

    private sealed class VinesCommand : ConsoleCommand {
        public override string Name => "rentenix_vines";
        public override string Help => "Entrega a runa Vine Swarm experimental.";
        public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance) Give(Player.m_localPlayer); }
    }
}

public sealed class VineProjectile : MonoBehaviour {
    /// <summary>
    /// When set, the projectile still flies and stops on a hit but deals no damage.
    /// </summary>
    internal bool Replica;
    private Player owner;
    private Vector3 direction;
    private float distance, speed, range, damage;
    /// <summary>
    /// Copies the config at spawn and schedules a fallback destroy after range/speed plus one
    /// second: 35/24+1≈2.46 s with defaults.
    /// </summary>
    internal void Initialize(Player player, Vector3 aim) {
        owner = player; direction = aim.normalized; speed = VineSwarm.Speed.Value; range = VineSwarm.Range.Value; damage = VineSwarm.Damage.Value;
        Destroy(gameObject, range / speed + 1);
    }
    /// <summary>
    /// Each physics step sweeps a 0.15 sphere ahead and clamps the step so the total never passes
    /// range; at speed 24 and a 0.02 step that is 0.48 m per step.
    /// </summary>
    private void FixedUpdate() {
        if (!owner || owner.IsDead()) { Destroy(gameObject); return; }
        float travel = Mathf.Min(speed * Time.fixedDeltaTime, range - distance);
        foreach (RaycastHit hit in Physics.SphereCastAll(transform.position, .15f, direction, travel, MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance)) {
            Character ch = hit.collider.GetComponentInParent<Character>();
            // Non-target characters are passed through, while the first target or any other
            // geometry ends the projectile.
            if (ch && !MagicSystem.IsTarget(ch, owner)) continue;
            if (ch && !Replica) {
                // A ranged, blockable, dodgeable hit that never staggers and gets no backstab
                // bonus.
                HitData hitData = new HitData { m_point = hit.point, m_dir = direction, m_ranged = true, m_blockable = true, m_dodgeable = true, m_staggerMultiplier = 0, m_backstabBonus = 1 };
                hitData.m_damage.m_pierce = damage; hitData.SetAttacker(owner); ch.Damage(hitData); VineSwarm.Hits++;
            }
            Destroy(gameObject); return;
        }
        transform.position += direction * travel; distance += travel;
        if (distance >= range) Destroy(gameObject);
    }
}
