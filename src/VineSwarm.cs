/*
 * Adds a rune-driven spell. The rune item is registered once vanilla prefabs load. Casting through
 * TryCast puts the local player into a channel tracked by the static Caster, NextCast, until and
 * nextShot fields. While Caster is set, Harmony prefixes on control, motion and attack input hold
 * the player still, and each Tick call fires at most one vine toward the crosshair. Each vine is
 * launched locally and its origin, direction, seed and aim distance go to NetworkMagic. Every vine
 * is a VineProjectile that follows a seeded serpentine path from PathOffset, so copies with the
 * same seed trace the same curve. Initialize must run before anything else here, since everything
 * else reads the bound config entries.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenteNix.Test
{
    /// <summary>
    /// Static holder of config, channel state and patches for a single local caster.
    /// </summary>
    internal static class VineSwarm
    {
        internal const string RuneName = "RenteNix_VineSwarmRune";
        /// <summary>
        /// Bound in Initialize; vines copy these at launch, so edits affect later shots and never
        /// vines already in flight.
        /// </summary>
        internal static ConfigEntry<float> Damage;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<float> Cost;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> Interval;
        internal static ConfigEntry<float> Spread;
        internal static ConfigEntry<float> CurveAmplitude;
        internal static ConfigEntry<float> CurveFrequency;
        /// <summary>
        /// Set only after the rune registers successfully in Register.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Time.time when the next cast is allowed; set to activation time plus Cooldown, and reset
        /// to zero when a different player casts.
        /// </summary>
        internal static float NextCast;
        /// <summary>
        /// Shots and Hits only count up: one per locally fired vine, one per damaging non-replica
        /// hit.
        /// </summary>
        internal static int Shots;
        internal static int Hits;
        /// <summary>
        /// Non-null exactly while a channel runs; the patches and Tick key off it, and Stop clears
        /// it.
        /// </summary>
        internal static Player Caster;
        static Player lastCaster;
        /// <summary>
        /// until is the channel end time; nextShot is the earliest time for the next vine.
        /// </summary>
        static float until;
        static float nextShot;
        /// <summary>
        /// Inactive, scene-persistent parent that keeps the stripped visual template hidden.
        /// </summary>
        static GameObject holder;
        static GameObject visualTemplate;
        /// <summary>
        /// Uses Unity's bool conversion, so a destroyed Player also counts as inactive.
        /// </summary>
        internal static bool Active => Caster;
        /// <summary>
        /// The prefixes are found by name on VineSwarm, so renaming Controls, Motion or AttackInput
        /// breaks patching.
        /// </summary>
        internal static void Initialize(Plugin host, Harmony harmony)
        {
            Damage = Bind(host, "PierceDamage", 8f, 0f, 500f, "Dano perfurante por vinha; provisório.");
            Speed = Bind(host, "ProjectileSpeed", 24f, 5f, 60f, "Velocidade das vinhas em metros por segundo.");
            Range = Bind(host, "Range", 35f, 5f, 80f, "Distancia maxima dos projeteis.");
            Cost = Bind(host, "ActivationStamina", 20f, 0f, 200f, "Custo inicial da canalizacao.");
            Cooldown = Bind(host, "Cooldown", 6f, 0f, 120f, "Recarga contada desde a ativacao.");
            Duration = Bind(host, "ChannelDuration", 3f, .5f, 10f, "Duracao da rajada; sem movimento voluntario durante a canalizacao.");
            Interval = Bind(host, "ShotInterval", .2f, .08f, 1f, "Intervalo entre vinhas.");
            Spread = Bind(host, "SpreadDegrees", 8f, 0f, 45f, "Desvio angular maximo em graus ao redor da mira, sorteado por vinha. Zero desativa a dispersao. Aplicado imediatamente aos proximos disparos.");
            CurveAmplitude = Bind(host, "CurveAmplitude", .5f, 0f, 3f, "Intensidade das curvas: afastamento lateral maximo, em metros, de cada vinha em relacao a linha da mira enquanto serpenteia. Zero desativa as curvas. Nao persegue alvos e nao altera dano.");
            CurveFrequency = Bind(host, "CurveFrequency", 1.5f, 0f, 5f, "Frequencia das curvas: oscilacoes aproximadas por segundo de voo. Valores baixos fazem arcos largos; altos, zigue-zague rapido. Zero desativa as curvas.");
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new VinesCommand());
            // Looks up a method on the given type by name and attaches the named static VineSwarm
            // method as a Harmony prefix.
            void Patch(Type type, string method, string prefix)
                => harmony.Patch(AccessTools.Method(type, method), prefix: new(typeof(VineSwarm), prefix));
            Patch(typeof(Player), "SetControls", nameof(Controls));
            Patch(typeof(Character), "UpdateMotion", nameof(Motion));
            Patch(typeof(Player), "PlayerAttackInput", nameof(AttackInput));
        }
        /// <summary>
        /// Every entry sits in the VineSwarm section, is limited to [min, max] by the acceptable
        /// range, and is admin-only.
        /// </summary>
        static ConfigEntry<float> Bind(Plugin host, string key, float value, float min, float max, string description)
            => host.Config.Bind("VineSwarm", key, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Builds the rune from a stone clone as a single, non-stacking material with a generated
        /// icon. It unsubscribes only after registration succeeds, so a failed RegisterItem throws
        /// and leaves Ready false and the handler attached.
        /// </summary>
        static void Register()
        {
            var rune = new CustomItem(RuneName, "Stone", new ItemConfig {
                Name = "Runa de Vine Swarm", Description = "Canaliza uma rajada de vinhas do Elder. Movimento bloqueado durante o disparo; reutilize ou bloqueie para cancelar."});
            var shared = rune.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = .2f;
            var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color[64 * 64];
            // Draws two wavy vertical strands inside a round badge; pixels more than 29 px from
            // the centre are transparent.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // A pixel is on a strand when it lies within 2 px of column 20 or 40 shifted by
                // 6*sin(0.15y), rows 11 to 53 only. The strands therefore sway at most 6 px either
                // way.
                bool vine = y > 10 && y < 54 && (Math.Abs(x - (20f + 6f * Mathf.Sin(y * .15f))) < 2f ||
                    Math.Abs(x - (40f + 6f * Mathf.Sin(y * .15f))) < 2f);
                pixels[y * 64 + x] = new Vector2(x - 32, y - 32).magnitude > 29 ? Color.clear :
                    vine ? new(.7f, 1f, .85f) : new Color(.1f, .22f, .18f);
            }
            icon.SetPixels(pixels); icon.Apply();
            shared.m_icons = new[] { Sprite.Create(icon, new(0, 0, 64, 64), new(.5f, .5f)) };
            if (!RuneRegistry.RegisterItem(rune)) throw new InvalidOperationException("Vine Swarm registration failed");
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_VINES_REGISTERED");
        }

        /// <summary>
        /// Builds the vine visual once. From the gd_king prefab's default items it picks the
        /// projectile attack with the most bursts whose projectile has a Projectile component, and
        /// logs that attack's motion settings. It then clones the projectile and removes every
        /// script, collider and rigidbody, so copies only render. Later calls return at once.
        /// </summary>
        internal static void Prepare()
        {
            if (visualTemplate) return;
            var elder = PrefabManager.Instance.GetPrefab("gd_king").GetComponent<Humanoid>();
            var defaults = (GameObject[])AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(elder);
            foreach (var item in defaults)
            {
                var a = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
                Plugin.instance.InfoLog("RENTENIX_ELDER_ATTACK " + item.name +
                    " projectile=" + (a.m_attackProjectile ? a.m_attackProjectile.name : "none") +
                    " bursts=" + a.m_projectileBursts);
            }
            var attack = defaults.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack)
                .Where(a => a.m_attackProjectile && a.m_attackProjectile.GetComponent<Projectile>())
                .OrderByDescending(a => a.m_projectileBursts).First();
            var source = attack.m_attackProjectile;
            Plugin.instance.InfoLog("RENTENIX_VINES_SOURCE " + source.name +
                " components=" + string.Join(",", source.GetComponentsInChildren<Component>(true)
                    .Where(c => c).Select(c => c.GetType().Name).Distinct()));
            var projectile = source.GetComponent<Projectile>();
            Plugin.instance.InfoLog("RENTENIX_VINES_NATIVE_MOTION velocity=" + attack.m_projectileVel +
                " accuracy=" + attack.m_projectileAccuracy +
                " gravity=" + (projectile ? projectile.m_gravity : 0) +
                " drag=" + (projectile ? projectile.m_drag : 0) +
                " ttl=" + (projectile ? projectile.m_ttl : 0) + " " +
                string.Join(" ", source.GetComponentsInChildren<RandomMovement>(true).Select(r =>
                    "random=" + r.name + "(freq=" + r.m_frequency + ",move=" + r.m_movement + ")")));
            // Because the holder is inactive, the copy's Awake does not run while its scripts are
            // still attached.
            holder = new GameObject("RenteNix_VineTemplates");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            visualTemplate = Object.Instantiate(source, holder.transform, false);
            foreach (MonoBehaviour item in visualTemplate.GetComponentsInChildren<MonoBehaviour>(true))
                Object.DestroyImmediate(item);
            foreach (Collider item in visualTemplate.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(item);
            foreach (Rigidbody item in visualTemplate.GetComponentsInChildren<Rigidbody>(true))
                Object.DestroyImmediate(item);
            // The template stays inactive; Launch activates each copy.
            visualTemplate.SetActive(false);
        }

        /// <summary>
        /// Returns true when it started or cancelled a channel and false when it refused. A second
        /// cast by the current caster toggles the channel off at no cost.
        /// </summary>
        internal static bool TryCast(Player player)
        {
            if (!player || player != Player.m_localPlayer || !ZNet.instance) return false;
            if (Caster == player) { Stop(); return true; }
            if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.IsAttached() ||
                player.InAttack() || player.IsStaggering() || player.IsDodgeInvincible()) return false;
            // Cooldown is per player: a new local player starts with no wait.
            if (lastCaster != player) { NextCast = 0f; lastCaster = player; }
            if (Time.time < NextCast || !player.HaveStamina(Cost.Value))
            {
                MagicSystem.Say(player, "Vine Swarm recarregando ou estamina insuficiente."); return false;
            }
            // Prepare runs before any state changes, so if it throws no channel is left
            // half-started.
            Prepare();
            RootCage.Cancel();
            Caster = player;
            Plugin.instance.InfoLog("RENTENIX_VINES_CHANNEL origin=upper chest");
            // nextShot equals now, so the next Tick fires at once. With Duration 3 and Interval
            // 0.2, about fifteen vines follow.
            until = Time.time + Duration.Value; nextShot = Time.time;
            // Clears horizontal speed but keeps vertical speed, so a caster in the air still
            // falls.
            MoveDir.SetValue(player, Vector3.zero);
            var body = player.GetComponent<Rigidbody>();
            var velocity = body.linearVelocity;
            velocity.x = velocity.z = 0;
            body.linearVelocity = velocity;
            player.UseStamina(Cost.Value);
            // Cooldown counts from activation, so cancelling early neither shortens nor extends
            // it.
            NextCast = Time.time + Cooldown.Value;
            MagicSystem.Say(player, "Vine Swarm: canalizando. Reutilize ou bloqueie para cancelar.");
            return true;
        }

        /// <summary>
        /// Zeroes the stored move direction before releasing, so leftover input does not keep the
        /// player drifting.
        /// </summary>
        internal static void Stop()
        {
            if (Caster) MoveDir.SetValue(Caster, Vector3.zero);
            Caster = null;
        }
        /// <summary>
        /// Reflected handle to the private move direction, written by Stop, TryCast and the Motion
        /// prefix.
        /// </summary>
        static readonly FieldInfo MoveDir = AccessTools.Field(typeof(Character), "m_moveDir");
        /// <summary>
        /// Prefix on Player.SetControls for the caster only. Block, block hold or a secondary press
        /// cancels the channel and lets that input through. Otherwise every ref movement and action
        /// input is cleared before the original runs; block flags are not ref, so they are only
        /// read.
        /// </summary>
        static void Controls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, bool block, bool blockHold, ref bool jump,
            ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            if (__instance != Caster) return;
            if (block || blockHold || secondaryAttack) Stop();
            else
            {
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = jump = crouch = run = autoRun = dodge = false;
            }
        }

        /// <summary>
        /// Prefix on Character.UpdateMotion that re-zeroes the move direction on every call while
        /// channeling.
        /// </summary>
        static void Motion(Character __instance) { if (__instance == Caster) MoveDir.SetValue(__instance, Vector3.zero); }

        /// <summary>
        /// Returning false skips the original for the caster. Clearing both queued timers keeps a
        /// buffered attack from firing after the channel ends.
        /// </summary>
        static bool AttackInput(Player __instance)
        {
            if (__instance != Caster) return true;
            AccessTools.Field(typeof(Player), "m_queuedAttackTimer").SetValue(__instance, 0f);
            AccessTools.Field(typeof(Player), "m_queuedSecondAttackTimer").SetValue(__instance, 0f);
            return false;
        }

        /// <summary>
        /// Ends the channel when the caster stops being local, cannot use input, staggers, is
        /// attached, dodges or runs out of time, or when Escape, Block or SecondaryAttack is
        /// pressed. Otherwise it fires at most one vine per call.
        /// </summary>
        internal static void Tick()
        {
            if (!Caster) return;
            if (Caster != Player.m_localPlayer || !RuneHotbar.CanUseInput(Caster) || Caster.IsStaggering() ||
                Caster.IsAttached() || Caster.IsDodgeInvincible() || Time.time >= until) { Stop(); return; }
            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("SecondaryAttack"))
            { Stop(); return; }
            if (Time.time < nextShot) return;
            // Scheduled from now, not from the old nextShot, so a slow frame delays later shots
            // instead of causing a catch-up burst.
            nextShot = Time.time + Interval.Value;
            // Vines start a quarter metre below the eye point, not at the camera, so the aim is
            // recomputed from here.
            var origin = Caster.GetEyePoint() - Vector3.up * .25f;
            var direction = Caster.GetLookDir();
            var target = origin + direction * Range.Value;
            // Without a main camera the vine flies along the look direction and gets no
            // convergence distance.
            if (Camera.main)
            {
                var ray = Camera.main.ViewportPointToRay(new(.5f, .5f));
                target = ray.GetPoint(Range.Value);
                // Takes the nearest hit that is not a skipped character and lies ahead of the
                // caster, so non-targets between camera and target do not stop the aim point.
                foreach (var hit in Physics.RaycastAll(ray, Range.Value, MagicSystem.CollisionMask,
                    QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    var hitCharacter = hit.collider.GetComponentInParent<Character>();
                    if (hitCharacter && !MagicSystem.IsTarget(hitCharacter, Caster)) continue;
                    // Drops hits behind the caster, such as geometry between a third-person camera
                    // and the player.
                    if (Vector3.Dot(hit.point - origin, Caster.GetLookDir()) <= 0) continue;
                    target = hit.point;
                    break;
                }
                // Re-aiming from the chest origin to the crosshair point makes the vine's straight
                // line pass through that point.
                direction = (target - origin).normalized;
            }
            // Projects the aim point onto the flight direction, clamped to [0, Range]. For
            // example, a target 12 m ahead gives 12, where the curve offset returns to zero.
            var aimDistance = Camera.main ? Mathf.Clamp(Vector3.Dot(target - origin, direction), 0f, Range.Value) : 0f;
            // Spread is applied after aimDistance is taken, so a spread vine converges onto its
            // own straight line at that distance rather than onto the crosshair.
            direction = ApplySpread(direction);
            // The seed fixes the curve's phases; the local vine and observers get the same value,
            // so they trace one path.
            var seed = UnityEngine.Random.Range(1, int.MaxValue);
            Launch(Caster, origin, direction, seed, aimDistance);
            NetworkMagic.VineLaunch(Caster, origin, direction, seed, aimDistance);
            Shots++;
        }

        /// <summary>
        /// Samples evenly over the cone of half-angle Spread: cos is drawn uniformly between 1 and
        /// cos(Spread), which is even by area, and the turn around the axis is uniform. With Spread
        /// 8, a draw of 0.5 gives cos 0.995, about 5.7 degrees off the aim.
        /// </summary>
        static Vector3 ApplySpread(Vector3 direction)
        {
            if (Spread.Value <= 0f) return direction;
            float cosine = Mathf.Lerp(1f, Mathf.Cos(Spread.Value * Mathf.Deg2Rad), UnityEngine.Random.value);
            float sine = Mathf.Sqrt(Mathf.Max(0f, 1f - cosine * cosine));
            float turn = UnityEngine.Random.value * 2f * Mathf.PI;
            var offset = new Vector3(sine * Mathf.Cos(turn), sine * Mathf.Sin(turn), cosine);
            // The offset is built around +Z, then rotated so +Z maps onto the aim direction.
            return Quaternion.FromToRotation(Vector3.forward, direction.normalized) * offset;
        }

        /// <summary>
        /// Creates a bare carrier facing the direction and attaches a visual copy at 0.35 scale,
        /// with trails narrowed and cut to at most 0.35 s. VineProjectile then handles motion and
        /// damage; the returned projectile can be marked as a replica by the caller.
        /// </summary>
        internal static VineProjectile Launch(Player player, Vector3 start, Vector3 direction, int seed = 0,
            float aimDistance = 0f)
        {
            // Ensures the template exists even when no local cast has happened yet.
            Prepare();
            var vineObject = new GameObject("RenteNix_VineProjectile");
            vineObject.transform.position = start;
            vineObject.transform.rotation = Quaternion.LookRotation(direction);
            var visual = Object.Instantiate(visualTemplate, vineObject.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale *= .35f;
            foreach (var trail in visual.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.widthMultiplier *= .35f;
                trail.time = Mathf.Min(trail.time, .35f);
            }
            visual.SetActive(true);
            var vine = vineObject.AddComponent<VineProjectile>();
            vine.Initialize(player, direction, seed, aimDistance);
            return vine;
        }

        /// <summary>
        /// Adds a fresh copy of the rune's item data with its drop prefab set; returns null and
        /// tells the player when the inventory refuses it.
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
        /// Gives the rune to the local player, only when a network instance exists.
        /// </summary>
        sealed class VinesCommand : ConsoleCommand
        {
            public override string Name => "rentenix_vines";
            public override string Help => "Entrega a runa Vine Swarm experimental.";
            public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance) Give(Player.m_localPlayer); }
        }
    }

    /// <summary>
    /// Moves one vine along its path each physics step, sweeping a 0.15 m sphere between positions.
    /// It is destroyed on its first stopping hit, at full range, when its owner is gone or dead, or
    /// by the timed Destroy.
    /// </summary>
    public sealed class VineProjectile : MonoBehaviour
    {
        Player owner;
        Vector3 direction, origin, right, up;
        /// <summary>
        /// distance is progress along the straight aim line; the curve offset is added on top.
        /// </summary>
        float distance, speed, range, damage, aimDistance;
        float amplitude, frequency;   // curve shape, fixed per vine at launch
        int seed;                     // per-vine curve signature, replicated to observers
        /// <summary>
        /// Largest perpendicular distance from the straight aim line reached so far.
        /// </summary>
        internal float Lateral { get; private set; }
        internal bool Replica;        // observer copies never apply damage
        /// <summary>
        /// Copies speed, range, damage and curve settings so later config edits leave this vine
        /// unchanged, and builds a right/up frame perpendicular to the aim. The timed destroy
        /// allows travel time plus one second: with range 35 and speed 24, about 2.46 s.
        /// </summary>
        internal void Initialize(Player player, Vector3 aim, int curveSeed = 0, float convergeDistance = 0f)
        {
            owner = player;
            direction = aim.normalized;
            origin = transform.position;
            speed = VineSwarm.Speed.Value;
            range = VineSwarm.Range.Value;
            damage = VineSwarm.Damage.Value;
            seed = curveSeed;
            aimDistance = convergeDistance;
            amplitude = VineSwarm.CurveAmplitude.Value;
            frequency = VineSwarm.CurveFrequency.Value;
            right = Vector3.Cross(Vector3.up, direction);
            // For a near-vertical aim the cross with world up degenerates, so world forward is
            // used instead.
            if (right.sqrMagnitude < .001f) right = Vector3.Cross(Vector3.forward, direction);
            right.Normalize();
            // direction and right are perpendicular unit vectors, so up is already unit length.
            up = Vector3.Cross(direction, right);
            Destroy(gameObject, range / speed + 1f);
        }

        /// Bounded per-vine serpentine offset from the straight path at `traveled` meters:
        /// zero at origin, ramping in over ~2.5 m; amplitude or frequency zero = straight line.
        /// With a `convergeDistance` the offset fades out and is zero from that distance on.
        internal static Vector2 PathOffset(int seed, float traveled, float convergeDistance,
            float speed, float amplitude, float frequency)
        {
            // Zero settings or no travel give the straight line, so the path always starts exactly
            // at origin.
            if (amplitude <= 0f || frequency <= 0f || traveled <= 0f) return Vector2.zero;
            // Ramp-in: at 1.25 m the ramp is 0.5, and it is full from 2.5 m on.
            float ramp = Mathf.SmoothStep(0f, 1f, traveled / 2.5f);
            // A convergence distance of 0.5 m or less, the default 0 included, keeps the curve for
            // the whole flight.
            if (convergeDistance > .5f)
            {
                if (traveled >= convergeDistance) return Vector2.zero;
                // The fade window is the larger of 2 m and 30% of the distance. For 20 m the
                // window is 6 m, so at 17 m the ramp is halved, and it reaches zero at 20 m.
                ramp *= Mathf.SmoothStep(0f, 1f, (convergeDistance - traveled) /
                    Mathf.Max(2f, convergeDistance * .3f));
            }
            // Parametrized by traveled distance; frequency is oscillations per second of flight.
            var signature = new System.Random(seed);
            // A new Random from the same seed yields the same four phases on every call, keeping
            // the curve steady along one flight and identical across peers.
            float phaseX = (float)signature.NextDouble() * 6.2832f;
            float phaseY = (float)signature.NextDouble() * 6.2832f;
            float altPhaseX = (float)signature.NextDouble() * 6.2832f;
            float altPhaseY = (float)signature.NextDouble() * 6.2832f;
            // Distance over speed gives flight time. With speed 24, frequency 1.5 and 24 m
            // travelled, the angle is 1.5 times 6.2832, about 9.42.
            float angle = traveled / Mathf.Max(.1f, speed) * frequency * 6.2832f;
            // x weights sum to 1, so |x| is at most 1; y weights also sum to 1 and are halved, so
            // vertical sway is at most half the amplitude.
            float x = Mathf.Sin(angle + phaseX) * .7f + Mathf.Sin(angle * .564f + altPhaseX) * .3f;
            float y = (Mathf.Sin(angle * .689f + phaseY) * .6f
                + Mathf.Cos(angle * .758f + altPhaseY) * .4f) * .5f;
            return new Vector2(x, y) * amplitude * ramp;
        }

        /// <summary>
        /// Straight aim point plus the offset along the right and up axes.
        /// </summary>
        Vector3 PathPoint(float traveled)
        {
            var offset = PathOffset(seed, traveled, aimDistance, speed, amplitude, frequency);
            return origin + direction * traveled + right * offset.x + up * offset.y;
        }

        void FixedUpdate()
        {
            // A vine whose owner left or died vanishes without hitting anything.
            if (!owner || owner.IsDead()) { Destroy(gameObject); return; }
            // Clamped so the last step lands exactly at range; at speed 24 with a 0.02 s fixed
            // step it moves 0.48 m.
            var step = Mathf.Min(speed * Time.fixedDeltaTime, range - distance);
            // Advance along the shared parametrized path.
            var next = PathPoint(distance + step);
            var stepDirection = next - transform.position;
            float stepLength = stepDirection.magnitude;
            // Falls back to the aim direction when the step is near zero.
            var motion = stepLength > .0001f ? stepDirection / stepLength : direction;
            // Sweeps from the current position to the next path point and handles the nearest hit
            // first.
            foreach (var hit in Physics.SphereCastAll(transform.position, .15f, motion, stepLength,
                MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                var target = hit.collider.GetComponentInParent<Character>();
                if (target && !MagicSystem.IsTarget(target, owner)) continue;
                // Replicas still stop on hits, but only the non-replica copy applies damage.
                if (target && !Replica)
                {
                    // Blockable and dodgeable, with the stagger multiplier set to zero.
                    var hitData = new HitData { m_point = hit.point, m_dir = motion, m_ranged = true,
                        m_blockable = true, m_dodgeable = true, m_staggerMultiplier = 0f, m_backstabBonus = 1f };
                    hitData.m_damage.m_pierce = damage;
                    hitData.SetAttacker(owner);
                    target.Damage(hitData);
                    VineSwarm.Hits++;
                }
                // Any collider that is not skipped ends the vine, terrain included.
                Destroy(gameObject);
                return;
            }
            transform.position = next;
            // Facing only changes on a real step, so a zero-length move keeps the last rotation.
            if (stepLength > .0001f) transform.rotation = Quaternion.LookRotation(motion);
            distance += step;
            // Crossing with the unit direction gives the perpendicular distance from the straight
            // line.
            Lateral = Mathf.Max(Lateral, Vector3.Cross(next - origin, direction).magnitude);
            if (distance >= range) Destroy(gameObject);
        }
    }
}
