/*
 * Registers a reusable rune item with admin-only settings, fires a steerable orb from the local
 * player's crosshair, and mirrors each cast on other instances as a replica. Initialize binds the
 * settings and defers item creation until vanilla prefabs exist. TryCast checks state, cooldown
 * and stamina, launches a local projectile and sends the launch with a per-process id. Each
 * projectile advances by sphere casts in FixedUpdate and curves toward a locked target. Only the
 * originating copy deals damage and broadcasts locks and impacts, while replicas are tracked by
 * caster and id until an impact message or their own destruction removes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;
using UObject = UnityEngine.Object;

namespace RenteNix.Test;

/// <summary>
/// All state is static, so one cooldown, one id counter and one replica table serve the whole
/// process.
/// </summary>
internal static class MagicMissile
{
    internal const string RuneName = "RenteNix_MagicMissileRune";
    /// <summary>
    /// The null! placeholders are replaced in Initialize; reading any .Value before Initialize has
    /// run throws.
    /// </summary>
    internal static ConfigEntry<float> Damage = null!;
    internal static ConfigEntry<float> Speed = null!;
    internal static ConfigEntry<float> Range = null!;
    internal static ConfigEntry<float> Cost = null!;
    internal static ConfigEntry<float> Cooldown = null!;
    internal static ConfigEntry<float> SeekRadius = null!;
    internal static ConfigEntry<float> SeekAngle = null!;
    internal static ConfigEntry<float> TurnRate = null!;
    internal static ConfigEntry<float> Push = null!;
    internal static ConfigEntry<bool> RequireLineOfSight = null!;
    /// <summary>
    /// Becomes true only after Register has created and registered the item without throwing.
    /// </summary>
    internal static bool Ready;
    /// <summary>
    /// Time.time at which the next cast is allowed; 0 means ready at once.
    /// </summary>
    internal static float NextCast;
    /// <summary>
    /// Incremented by TryCast, Strike, Lock (originator only) and the impact effect's Start
    /// respectively.
    /// </summary>
    internal static int CastCount, Hits, Locks, ImpactVisuals;
    /// <summary>
    /// Remembers which player object owns NextCast, so a new local player starts with no cooldown.
    /// </summary>
    private static Player? lastCaster;
    /// <summary>
    /// Pre-incremented per local cast, so ids start at 1 and are unique only per caster and
    /// process.
    /// </summary>
    private static int nextId;
    private static Mesh? sphere;
    private static Material[]? materials;

    /// <summary>
    /// Must run once; Register is subscribed here and unsubscribes itself after a successful run.
    /// </summary>
    internal static void Initialize(Plugin p)
    {
        Damage = Bind(p, "BluntDamage", 20f, 0f, 500f, "Dano contundente (Blunt) por missil; provisorio.");
        Speed = Bind(p, "Speed", 18f, 5f, 60f, "Velocidade do projetil em metros por segundo.");
        Range = Bind(p, "Range", 60f, 10f, 150f, "Distancia maxima percorrida antes de expirar sem dano.");
        Cost = Bind(p, "Stamina", 8f, 0f, 100f, "Custo de estamina por disparo.");
        Cooldown = Bind(p, "Cooldown", 1.2f, 0f, 30f, "Recarga em segundos.");
        // Seek returns early when this is zero, so the orb then flies straight.
        SeekRadius = Bind(p, "SeekRadius", 10f, 0f, 40f, "Distancia em metros, a partir do projetil, em que ele detecta um inimigo para perseguir. Zero desativa a perseguicao.");
        // Seek halves this value, so 140 gives a 70-degree half-angle, and 360 gives 180, which
        // skips the cone test entirely.
        SeekAngle = Bind(p, "SeekAngle", 140f, 10f, 360f, "Abertura total, em graus, do cone a frente do projetil onde ele procura alvos. 360 detecta em qualquer direcao.");
        // Applied per fixed step as degrees times Deg2Rad times dt; at 240 with a 0.02 s step that
        // is 4.8 degrees per step, and 0 disables steering.
        TurnRate = Bind(p, "TurnRate", 240f, 0f, 1080f, "Curva maxima em graus por segundo durante a perseguicao. Valores baixos fazem curvas abertas.");
        Push = Bind(p, "Push", 5f, 0f, 100f, "Forca de empurrao no impacto.");
        RequireLineOfSight = p.Config.Bind("MagicMissile", "RequireLineOfSight", true,
            new ConfigDescription("So passa a perseguir inimigos com caminho livre a partir do projetil. Paredes continuam bloqueando o voo.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        CommandManager.Instance.AddConsoleCommand(new Command());
    }

    /// <summary>
    /// Every float setting shares the MagicMissile section, is clamped to min..max, and is
    /// admin-only.
    /// </summary>
    private static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help) =>
        p.Config.Bind("MagicMissile", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));

    private sealed class Command : ConsoleCommand
    {
        public override string Name => "rentenix_missile";
        public override string Help => "Entrega a runa Magic Missile.";
        public override void Run(string[] args)
        {
            // Give returns null when the inventory is full, so the success message appears only
            // when the rune was added.
            if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) is not null)
                MagicSystem.Say(Player.m_localPlayer, "Runa de Magic Missile recebida. Arraste para a hotbar.");
        }
    }

    private static void Register()
    {
        // The rune starts from the vanilla Stone prefab, then its shared data is reshaped into a
        // single, non-stacking consumable.
        var item = new CustomItem(RuneName, "Stone", new ItemConfig
        {
            Name = "Runa de Magic Missile",
            Description = "Dispara um orbe verde em linha reta. Ao detectar um inimigo por perto, passa a persegui-lo. Reutilizavel; use na hotbar sem guardar suas armas."
        });
        var data = item.ItemDrop.m_itemData.m_shared;
        data.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        data.m_maxStackSize = 1; data.m_maxQuality = 1; data.m_weight = 0.2f; data.m_teleportable = true;
        // The icon is drawn per pixel from distances to fixed points: beyond 29 from centre is
        // transparent, 26.5 to 29 is the rim, then the highlight, core and dot tests win in that
        // order over a dark fill; pixel (40,40) lies 11.3 from centre and 0 from the highlight, so
        // it gets the highlight colour.
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false); var px = new Color[64 * 64];
        for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++)
        {
            var d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32));
            var hi = Vector2.Distance(new Vector2(x, y), new Vector2(40, 40)) < 8f;
            var core = Vector2.Distance(new Vector2(x, y), new Vector2(27, 27)) < 5f;
            var dot = Vector2.Distance(new Vector2(x, y), new Vector2(18, 18)) < 3.2f;
            px[y * 64 + x] = d > 29 ? Color.clear : d > 26.5f ? new Color(0.25f, 0.7f, 0.6f) : hi ? new Color(0.8f, 1f, 0.93f) : core ? new Color(0.45f, 0.95f, 0.8f) : dot ? new Color(0.3f, 0.8f, 0.68f) : new Color(0.12f, 0.14f, 0.1f);
        }
        tex.SetPixels(px); tex.Apply();
        data.m_icons = new[] { Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
        // A failure throws before Ready is set and before the handler is removed.
        if (!RuneRegistry.RegisterItem(item)) throw new InvalidOperationException("Magic Missile registration failed");
        Ready = true;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        Plugin.instance.InfoLog("RENTENIX_MAGIC_MISSILE_REGISTERED");
    }

    /// <summary>
    /// Returns true only when a missile was launched; every refusal path leaves stamina and
    /// cooldown untouched.
    /// </summary>
    internal static bool TryCast(Player player)
    {
        // Casting is limited to the local player while a network session exists.
        if (!player || player != Player.m_localPlayer || !ZNet.instance) return false;
        if (player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.IsAttached() || player.InAttack() || player.IsDodgeInvincible() || player.IsStaggering()) return false;
        if (lastCaster != player) { lastCaster = player; NextCast = 0; }
        // With NextCast 10.5 and Time.time 10.0 the message reads 0.5s.
        if (Time.time < NextCast) { MagicSystem.Say(player, $"Magic Missile recarregando: {NextCast - Time.time:0.0}s"); return false; }
        if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente para Magic Missile."); return false; }
        // The orb leaves a quarter metre below the eyes rather than from the camera.
        var start = player.GetEyePoint() + Vector3.down * .25f;
        // Used as is only when no main camera exists.
        var dir = player.GetLookDir();
        if (Camera.main)
        {
            // Screen-centre ray; if nothing qualifying is hit, the aim point is the ray's end at
            // full range.
            var ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f));
            var point = ray.GetPoint(Range.Value);
            // Walls/terrain select the aim: you can't target a hidden monster through a wall.
            foreach (var h in Physics.RaycastAll(ray, Range.Value, MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                var target = h.collider.GetComponentInParent<Character>();
                // Skips the caster and characters that IsTarget rejects; world colliders and valid
                // targets both stop the search.
                if (target == player || (target && !MagicSystem.IsTarget(target, player))) continue;
                // Hits behind or nearly beside the launch point relative to the look direction
                // (dot below 0.1) are skipped, such as geometry between a pulled-back camera and
                // the player.
                if (Vector3.Dot(h.point - start, player.GetLookDir()) >= .1f) { point = h.point; break; }
            }
            // Aiming from the launch point toward the chosen point makes the orb converge on the
            // crosshair despite the offset start.
            dir = (point - start).normalized;
        }
        var id = ++nextId;
        Launch(player, start, dir, id, false);
        // Networked to the other mod instances.
        NetworkMagic.MissileLaunch(player, start, dir, id);
        // Stamina and cooldown are charged only after the launch and its network send.
        player.UseStamina(Cost.Value);
        NextCast = Time.time + Cooldown.Value;
        CastCount++;
        return true;
    }

    /// <summary>
    /// Replica is set before Initialize and before Unity calls Start, so both see the final value.
    /// </summary>
    internal static MagicMissileProjectile Launch(Player caster, Vector3 start, Vector3 direction, int id, bool replica)
    {
        var go = new GameObject(replica ? "AncientRunes_RemoteMagicMissile" : "AncientRunes_MagicMissile") { transform = { position = start } };
        var m = go.AddComponent<MagicMissileProjectile>();
        m.Replica = replica;
        m.Initialize(caster, direction, id);
        return m;
    }

    // Remote replica: the launching instance sends start, direction and id, so
    // every instance flies the same projectile. The dictionary lets a later
    // lock or impact reach the replica instead of starting a new one.
    private static readonly Dictionary<string, MagicMissileProjectile> replicas = new();

    /// <summary>
    /// Including the caster's ZDOID keeps equal ids from different casters apart.
    /// </summary>
    private static string Key(Player caster, int id) => caster.GetZDOID() + ":" + id;

    internal static void LaunchReplica(Player caster, Vector3 start, Vector3 direction, int id)
    {
        var key = Key(caster, id);
        // A destroyed Unity object tests false, so a stale entry under the same key is overwritten
        // by a new launch instead of blocking it.
        if (replicas.TryGetValue(key, out var existing) && existing) return; // duplicate message
        replicas[key] = Launch(caster, start, direction, id, true);
    }

    internal static void LockReplica(Player caster, int id, Character target)
    {
        // Locks for unknown or already destroyed replicas are dropped.
        if (target && replicas.TryGetValue(Key(caster, id), out var p) && p) p.Lock(target);
    }

    /// <summary>
    /// The impact effect plays even when no replica with this key exists.
    /// </summary>
    internal static void ImpactReplica(Player caster, int id, Vector3 point)
    {
        var key = Key(caster, id);
        if (replicas.TryGetValue(key, out var p))
        {
            if (p) UObject.Destroy(p.gameObject);
            replicas.Remove(key);
        }
        MagicMissileImpact.Play(point);
    }

    /// <summary>
    /// Called from OnDestroy; the equality check keeps a newer replica that has since taken the
    /// same key.
    /// </summary>
    internal static void Forget(MagicMissileProjectile m)
    {
        if (!m.Replica || !m.Caster) return;
        var key = Key(m.Caster, m.Id);
        if (replicas.TryGetValue(key, out var p) && p == m) replicas.Remove(key);
    }

    /// <summary>
    /// Entries whose object was destroyed but not yet removed test false and are not counted.
    /// </summary>
    internal static int ReplicaCount => replicas.Values.Count(r => r);

    internal static void ClearReplicas()
    {
        foreach (var r in replicas.Values) if (r) UObject.Destroy(r.gameObject);
        replicas.Clear();
    }

    /// <summary>
    /// Builds a blockable, dodgeable ranged hit of pure blunt damage with the configured push and
    /// zero stagger multiplier, credited to the caster.
    /// </summary>
    internal static void Strike(Player owner, Character target, Vector3 point, Vector3 direction)
    {
        var hit = new HitData { m_point = point, m_dir = direction, m_pushForce = Push.Value, m_ranged = true, m_blockable = true, m_dodgeable = true, m_staggerMultiplier = 0, m_backstabBonus = 1 };
        hit.m_damage.m_blunt = Damage.Value;
        hit.SetAttacker(owner);
        target.Damage(hit);
        Hits++;
    }

    /// <summary>
    /// Borrows the built-in sphere mesh from a temporary primitive, which is then destroyed while
    /// the shared mesh stays cached for every orb.
    /// </summary>
    internal static Mesh Sphere()
    {
        if (sphere) return sphere!;
        var source = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere = source.GetComponent<MeshFilter>().sharedMesh;
        UObject.Destroy(source);
        return sphere!;
    }

    /// <summary>
    /// Materials are created once and shared, so changing one's colour affects every orb using that
    /// index.
    /// </summary>
    internal static Material OrbMaterial(int index)
    {
        if (materials == null)
        {
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            // Core (0), inner shell (1), outer aura (2), halo (3), hot inner
            // core (4): concentric glowing orbs.
            materials = new[]
            {
                new Color(.55f, 1f, .88f, .92f), new Color(.40f, .95f, .80f, .78f),
                new Color(.30f, .88f, .72f, .62f), new Color(.40f, 1f, .80f, .28f),
                new Color(.92f, 1f, .97f, 1f)
            }.Select((c, i) => new Material(shader) { name = "AncientRunes_MagicMissileOrb" + i, color = c }).ToArray();
        }
        // Out-of-range indices clamp: -1 returns the core and 7 returns the hot core.
        return materials[Mathf.Clamp(index, 0, materials.Length - 1)];
    }

    /// <summary>
    /// Adds a fresh clone of the registered rune's item data; returns null, after telling the
    /// player, when the inventory refuses it.
    /// </summary>
    internal static ItemDrop.ItemData? Give(Player player)
    {
        var prefab = PrefabManager.Instance.GetPrefab(RuneName);
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        if (!player.GetInventory().AddItem(data)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
        return data;
    }
}

/// <summary>
/// Flies one missile: FixedUpdate handles seeking, steering, collision and range, while Update only
/// positions visuals; replicas run the same motion without damage or network sends.
/// </summary>
public sealed class MagicMissileProjectile : MonoBehaviour
{
    internal bool Replica;
    internal Player? Caster;
    internal int Id;
    internal Character? Target;
    /// <summary>
    /// Kept normalized; both steering and the sphere cast use it as the travel direction.
    /// </summary>
    internal Vector3 Direction;
    /// <summary>
    /// Speed and range are copied at launch, so later setting changes do not alter a missile
    /// already in flight; distance is the total travelled so far.
    /// </summary>
    private float speed, range, distance;
    /// <summary>
    /// Set by End so the remaining fixed steps before the deferred Destroy do nothing.
    /// </summary>
    private bool ended;
    private readonly Transform[] orbs = new Transform[3];
    private static readonly float[] OrbSize = { .36f, .24f, .15f };
    private static readonly float[] OrbGap = { 0f, .30f, .55f };
    /// <summary>
    /// Recent head positions, oldest first, that Behind walks back along to place trailing orbs on
    /// the curve.
    /// </summary>
    private readonly List<Vector3> path = new(32);
    private RuneStageVisual? custom;
    private float turnRate;
    private float nextSeek;
    /// <summary>
    /// Latched once a custom visual reports itself active, and never cleared.
    /// </summary>
    private bool customReplaced;
    private Light? glow;
    private TrailRenderer? trail;

    internal void Initialize(Player caster, Vector3 aim, int id)
    {
        Caster = caster; Direction = aim.normalized; Id = id; speed = MagicMissile.Speed.Value; range = MagicMissile.Range.Value; turnRate = MagicMissile.TurnRate.Value;
        transform.rotation = Quaternion.LookRotation(Direction);
        // Safety lifetime: with defaults 60 / 18 ≈ 3.33 s of flight plus 2 s, about 5.33 s.
        Destroy(gameObject, range / speed + 2f);
    }

    private void Start()
    {
        // Without graphics no orbs are built, leaving orbs[0] null, which Update checks.
        if (!NetworkMagic.Graphics) return;
        // Custom visuals play the moment the spell leaves the hand; once a
        // custom model takes over, the green orb is hidden (see Update).
        RuneStageBurst.Play("MagicMissileLaunch", transform.position);
        custom = RuneStageVisual.Attach(transform, "MagicMissileProjectile");
        for (var i = 0; i < orbs.Length; i++)
        {
            var orb = new GameObject("MagicMissileOrb" + i);
            // Trailing orbs start behind the head by their gap and keep world placement when
            // parented.
            orb.transform.position = transform.position - Direction * OrbGap[i];
            orb.transform.localScale = Vector3.one * OrbSize[i];
            orb.AddComponent<MeshFilter>().sharedMesh = MagicMissile.Sphere();
            var r = orb.AddComponent<MeshRenderer>();
            r.sharedMaterial = MagicMissile.OrbMaterial(i);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            orb.transform.SetParent(transform, true);
            orbs[i] = orb.transform;
        }
        // Layered translucent shells (size order: core, inner shell, outer
        // aura, halo) give the soft concentric gradient of magic spells.
        var halo = new GameObject("MagicMissileHalo");
        // As a child of the core orb it scales with it: 0.36 × 1.6 ≈ 0.58 m.
        halo.transform.SetParent(orbs[0], false);
        halo.transform.localScale = Vector3.one * 1.6f;
        halo.AddComponent<MeshFilter>().sharedMesh = MagicMissile.Sphere();
        var hr = halo.AddComponent<MeshRenderer>();
        hr.sharedMaterial = MagicMissile.OrbMaterial(3);
        hr.shadowCastingMode = ShadowCastingMode.Off;
        // Bright white-green core last: drawn over the shells, it is the hot centre.
        var hot = new GameObject("MagicMissileCore");
        hot.transform.SetParent(orbs[0], false);
        // 0.55 of the 0.36 core orb, about 0.2 m.
        hot.transform.localScale = Vector3.one * 0.55f;
        hot.AddComponent<MeshFilter>().sharedMesh = MagicMissile.Sphere();
        var hotRenderer = hot.AddComponent<MeshRenderer>();
        hotRenderer.sharedMaterial = MagicMissile.OrbMaterial(4);
        hotRenderer.shadowCastingMode = ShadowCastingMode.Off;
        trail = gameObject.AddComponent<TrailRenderer>();
        trail.sharedMaterial = MagicMissile.OrbMaterial(3);
        trail.time = .22f; trail.startWidth = .22f; trail.endWidth = 0;
        trail.minVertexDistance = .06f;
        trail.startColor = new Color(.5f, 1f, .85f, .35f); trail.endColor = new Color(.3f, .9f, .7f, 0);
        trail.shadowCastingMode = ShadowCastingMode.Off;
        glow = gameObject.AddComponent<Light>();
        glow.color = new Color(.4f, 1f, .8f); glow.range = 4f; glow.intensity = 1.6f;
        // Seeds the path so Behind has a start point from the first frame.
        path.Add(transform.position);
    }

    /// Sets the homing target. The originating instance counts the lock and
    /// sends it to the replicas.
    internal void Lock(Character target)
    {
        // Repeated locks on the same target are neither counted nor re-sent.
        if (Target == target) return;
        Target = target;
        if (!Replica) { MagicMissile.Locks++; NetworkMagic.MissileLock(Caster, target, Id); }
    }

    /// <summary>
    /// Relies on Caster being set, which Initialize ensures before any fixed step.
    /// </summary>
    private bool Valid(Character? c) => c && MagicSystem.IsTarget(c, Caster!);

    /// Magnet scan, throttled to ~10 Hz: the best-scoring enemy inside radius
    /// and cone wins. Originator-only: the chosen target travels by network
    /// message (MissileLock), which keeps every instance in agreement.
    private void Seek()
    {
        // A still-valid target is kept; an invalid one is cleared even on replicas, so a replica
        // stops chasing a target that became invalid.
        if (Valid(Target)) return;
        Target = null;
        // Replicas never pick targets themselves, and the originator scans at most every 0.1 s.
        if (Replica || Time.time < nextSeek) return;
        nextSeek = Time.time + .1f;
        var radius = MagicMissile.SeekRadius.Value;
        if (radius <= 0f) return;
        var half = MagicMissile.SeekAngle.Value * .5f;
        var los = MagicMissile.RequireLineOfSight.Value;
        Character? best = null;
        var bestScore = float.MaxValue;
        var origin = transform.position;
        // Score lesser = more aligned: distance plus a weighted off-axis
        // angle. The target's own radius widens the detection range so a
        // large enemy counts as soon as its body is within reach.
        foreach (var c in Character.GetAllCharacters())
        {
            if (!Valid(c)) continue;
            var center = c.GetCenterPoint();
            var to = center - origin;
            var distance = to.magnitude;
            // With radius 10 and a target radius of 1.5, anything whose centre is within 11.5 m
            // counts.
            if (distance > radius + c.GetRadius()) continue;
            // The cone test is skipped at 360 degrees and for targets almost exactly at the orb's
            // centre.
            if (half < 180f && distance > .01f && Vector3.Angle(Direction, to) > half) continue;
            // Line of sight is a separate test rather than a hit mask: a
            // wall must block detection without also cancelling impacts.
            if (los && Physics.Linecast(origin, center, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore)) continue;
            // With radius 10, a target 6 m away at 30 degrees scores 6 + 30/180 × 10 ≈ 7.67,
            // losing to one 7 m away dead ahead, which scores 7.
            var score = distance + Vector3.Angle(Direction, to) / 180f * radius;
            if (score < bestScore) { bestScore = score; best = c; }
        }
        if (best) Lock(best);
    }

    private void FixedUpdate()
    {
        // A missing or dead caster removes the missile at once, with no impact.
        if (!Caster || Caster.IsDead()) { Destroy(gameObject); return; }
        if (ended) return;

        var dt = Time.fixedDeltaTime;
        Seek();
        // Magnetized: curve toward the locked target's centre with a bounded
        // turn rate.
        if (Target && turnRate > 0f)
        {
            var desired = (Target.GetCenterPoint() - transform.position).normalized;
            // The normalized vector is zero when the orb sits on the target's centre, and that
            // case leaves Direction unchanged.
            if (desired.sqrMagnitude > .5f)
                Direction = Vector3.RotateTowards(Direction, desired,
                    turnRate * Mathf.Deg2Rad * dt, 0f).normalized;
        }
        // Clamped so total travel never exceeds range: at speed 18 and dt 0.02 the step is 0.36,
        // but with 0.1 m left it is 0.1.
        var step = Mathf.Min(speed * dt, range - distance);
        // Hits are taken nearest first; characters rejected by IsTarget are passed through, while
        // anything else ends the flight on the first hit.
        foreach (var hit in Physics.SphereCastAll(transform.position, .18f, Direction, step, MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            var character = hit.collider.GetComponentInParent<Character>();
            if (character && !MagicSystem.IsTarget(character, Caster!)) continue;
            // A zero distance means the sphere already overlapped at the start, so the current
            // position is used as the impact point.
            var point = hit.distance <= 0 ? transform.position : hit.point;
            // Only the originator damages, plays the impact and broadcasts it; a replica's
            // ImpactReplica call plays the effect on other instances.
            if (!Replica)
            {
                Plugin.instance.InfoLog($"MAGIC_MISSILE_IMPACT id={Id} hit={(character ? character.name : hit.collider.name)} locked={(Target ? Target.name : "none")} point={point}");
                if (character) MagicMissile.Strike(Caster!, character, point, Direction);
                MagicMissileImpact.Play(point);
                NetworkMagic.MissileImpact(Caster!, point, Id);
            }
            End();
            return;
        }
        transform.position += Direction * step;
        distance += step;
        // Reaching full range ends the flight silently, with no impact effect.
        if (distance >= range) End();
    }

    private void End()
    {
        ended = true;
        Destroy(gameObject);
    }

    private void Update()
    {
        if (!orbs[0]) return; // graphics disabled on a dedicated server
        transform.rotation = Quaternion.LookRotation(Direction);
        var head = transform.position;
        // Points are recorded after 0.04 m of movement and capped at 48, at least about 1.9 m of
        // history, well beyond the largest 0.55 m orb gap.
        if (path.Count == 0 || Vector3.Distance(path[path.Count - 1], head) > .04f)
        {
            path.Add(head);
            if (path.Count > 48) path.RemoveAt(0);
        }
        customReplaced |= custom && custom!.Custom;
        // A ±6% pulse on the core orb, phase-shifted by Id so simultaneous missiles do not pulse
        // in step.
        var pulse = 1f + Mathf.Sin(Time.time * 18f + Id) * .06f;
        for (var i = 0; i < orbs.Length; i++)
        {
            if (!orbs[i]) continue;
            orbs[i].gameObject.SetActive(!customReplaced);
            orbs[i].position = Behind(OrbGap[i]);
            orbs[i].localScale = Vector3.one * OrbSize[i] * (i == 0 ? pulse : 1f);
        }
        if (glow) glow!.enabled = !customReplaced;
        if (trail) trail!.emitting = !customReplaced;
    }

    /// Follows the flight path backwards so the trailing orbs stay behind the
    /// projectile along its curve.
    private Vector3 Behind(float gap)
    {
        // Walks segments from the head backwards until the gap is used up; with points 0.2 m
        // apart, a 0.30 gap lands halfway into the second segment.
        if (gap <= 0f) return transform.position;
        var at = transform.position;
        var remaining = gap;
        for (var i = path.Count - 1; i >= 0; i--)
        {
            var segment = Vector3.Distance(at, path[i]);
            if (segment >= remaining)
                return Vector3.Lerp(at, path[i], remaining / Mathf.Max(segment, .0001f));
            remaining -= segment;
            at = path[i];
        }
        // When the recorded path is shorter than the gap, the rest is extended straight back along
        // Direction.
        return at - Direction * remaining;
    }

    private void OnDestroy() => MagicMissile.Forget(this);
}

/// Short-lived flash at the spell's impact.
internal sealed class MagicMissileImpact : MonoBehaviour
{
    private Transform? flash;
    private Light? flare;
    private float age;
    private bool fallback;

    /// <summary>
    /// Does nothing when graphics are off.
    /// </summary>
    internal static void Play(Vector3 point)
    {
        if (!NetworkMagic.Graphics) return;
        new GameObject("AncientRunes_MagicMissileImpact") { transform = { position = point } }.AddComponent<MagicMissileImpact>();
    }

    private void Start()
    {
        MagicMissile.ImpactVisuals++;
        var center = transform.position;
        // The preset combustion effect plays first; a failed instantiation
        // falls back to the flash below.
        var preset = PresetVfx.CombustionPreset.Play(center, "MagicMissileImpact");
        RuneAudio.Play("MagicMissileImpact", center, null);
        // When the preset effect plays, this object is no longer needed; the sound plays in either
        // case.
        if (preset) { Destroy(gameObject); return; }

        fallback = true;
        var disc = new GameObject("MagicMissileImpactFlash");
        disc.transform.SetParent(transform, false);
        disc.AddComponent<MeshFilter>().sharedMesh = MagicMissile.Sphere();
        var flashRenderer = disc.AddComponent<MeshRenderer>();
        // A per-flash copy lets the fade change alpha without touching the shared orb material;
        // OnDestroy frees the copy.
        flashRenderer.sharedMaterial = new Material(MagicMissile.OrbMaterial(1));
        flashRenderer.shadowCastingMode = ShadowCastingMode.Off;
        flash = disc.transform;
        flare = gameObject.AddComponent<Light>();
        flare.color = new Color(.4f, 1f, .8f);
        flare.range = 5f;
        flare.intensity = 4f;
        Destroy(gameObject, .35f);
    }

    private void Update()
    {
        if (!fallback) return;
        age += Time.deltaTime;
        // Over 0.35 s the flash grows from 0.3 to 1.4 while alpha falls from 0.8 and light
        // intensity from 4, both reaching 0 at t = 1.
        var t = Mathf.Clamp01(age / .35f);
        if (flash)
        {
            flash!.localScale = Vector3.one * Mathf.Lerp(.3f, 1.4f, t);
            var m = flash.GetComponent<MeshRenderer>().sharedMaterial;
            var c = m.color;
            c.a = .8f * (1f - t);
            m.color = c;
        }
        if (flare) flare!.intensity = 4f * (1f - t);
    }

    private void OnDestroy()
    {
        // Only the fallback path creates the flash, so preset impacts have nothing to free here.
        if (!flash) return;
        var m = flash!.GetComponent<MeshRenderer>().sharedMaterial;
        if (m) Destroy(m);
    }
}
