/*
 * Adds a craftable rune that drops a timed poison cloud at the caster's feet and keeps
 * re-poisoning eligible targets inside it once per second. TryCast builds a GameObject carrying a
 * PoisonCloud, whose Awake adds it to the shared activeClouds set and whose Update pulses poison
 * through ApplyPoison until it expires. Tick, called repeatedly, publishes the local player's live
 * clouds into that player's network data and turns other players' published clouds into replica
 * PoisonClouds, so that each client poisons the targets it owns. Visuals come from a preset when
 * one exists, or else from a stripped copy of a vanilla AoE projectile prepared once. PoisonTest
 * drives the whole flow in-game.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RenteNix.Test.PresetVfx;

namespace RenteNix.Test
{
    /// <summary>
    /// Static state is shared by every cloud and by the sync loop; Clear resets it.
    /// </summary>
    internal static class PoisonNova
    {
        internal const string RuneName = "RenteNix_PoisonNovaRune";
        internal const string StatusName = "RenteNix_PoisonNovaMarks";
        internal static ConfigEntry<float> Duration, Cooldown, Radius, PoisonDamage;
        internal static Sprite Icon;
        internal static bool Ready;
        /// <summary>
        /// Game time at which the next cast is allowed. It is public so the test can zero it.
        /// </summary>
        internal static float NextCast;
        /// <summary>
        /// Last player that cast. A different player resets the cooldown.
        /// </summary>
        static Player lastCaster;
        static GameObject holder, template;
        /// <summary>
        /// Radius that the vanilla AoE was authored for, used to scale the copied visual.
        /// </summary>
        static float nativeRadius;
        internal static ConfigEntry<bool> RequireLineOfSight;

        /// <summary>
        /// Network data key under which each player publishes its own live clouds.
        /// </summary>
        internal const string CloudStateKey = "AncientRunes.poison.clouds.v1";
        static readonly System.Collections.Generic.HashSet<PoisonCloud> activeClouds = new();
        static readonly System.Collections.Generic.List<PoisonCloud> outgoingClouds = new(32);
        /// <summary>
        /// Replicas of remote clouds, keyed by the owner's ZDOID plus the cloud's start tick, so
        /// each sync pass finds the same replica again.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, PoisonCloud> replicas = new();
        /// <summary>
        /// Unscaled time of the next sync pass.
        /// </summary>
        static float nextSync;

        internal static void Initialize(Plugin p)
        {
            RequireLineOfSight = p.Config.Bind("PoisonNova", "RequireLineOfSight", false,
                new ConfigDescription("Exige caminho livre ate o alvo. Desligado: afeta toda a esfera, inclusive atraves de pisos e paredes.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Duration = Bind(p, "CloudDuration", 10, 1, 60, "Duracao da nuvem em segundos.");
            Cooldown = Bind(p, "Cooldown", 30, 0, 300, "Recarga em segundos.");
            Radius = Bind(p, "Radius", 6, 1, 20, "Raio da nuvem em metros.");
            PoisonDamage = Bind(p, "PoisonDamage", 20, 0, 1000, "Dano de veneno nativo por reaplicacao. Renovado a cada segundo na nuvem; nao e dano por segundo.");
            // Registration waits for vanilla prefabs because the item is cloned from the "Stone"
            // prefab.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());
        }

        /// <summary>
        /// Every numeric setting is clamped to [min, max] and is admin-only. Radius, for example,
        /// stays within 1 to 20, the same range that Tick accepts from remote players.
        /// </summary>
        static ConfigEntry<float> Bind(Plugin p, string name, float value, float min, float max, string help) =>
            p.Config.Bind("PoisonNova", name, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Runs once: on success it unsubscribes itself, and a failed registry call throws before
        /// Ready is set.
        /// </summary>
        static void Register()
        {
            var item = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Poison Nova",
                Description = "Cria uma nuvem venenosa. Aplica veneno nativo e o renova enquanto os inimigos permanecem nela."
            });
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.2f;
            // Draws the 64x64 icon procedurally. Pixels more than 29 from the centre are
            // transparent, and the rest form a dark disc with a cyan glyph made of a vertical bar,
            // a horizontal bar and a diagonal stroke. For example, (32,20) lies 12 from the centre
            // on the vertical bar and is cyan, while (0,0) lies about 45 away and is clear.
            var tex = new Texture2D(64, 64);
            var pixels = new Color[4096];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float d = Vector2.Distance(new(x, y), new(32, 32));
                bool h = Mathf.Abs(x - 32) < 3 && y > 12 && y < 51 || Mathf.Abs(y - 38) < 3 && x > 19 && x < 45 || Mathf.Abs(x + y - 58) < 3 && y > 15 && y < 32;
                // Row-major indexing: y*64+x covers all 4096 entries exactly once.
                pixels[y * 64 + x] = d > 29 ? Color.clear : h ? new(.2f, .85f, 1) : new(.19f, .12f, .07f);
            }

            tex.SetPixels(pixels);
            tex.Apply();
            Icon = Sprite.Create(tex, new(0, 0, 64, 64), new(.5f, .5f));
            shared.m_icons = new[] { Icon };
            if (!RuneRegistry.RegisterItem(item)) throw new System.Exception("Poison Nova registration failed");
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        /// <summary>
        /// Builds the fallback cloud template lazily, on the first Visual call that has no preset.
        /// The template stays cached for the rest of the session.
        /// </summary>
        internal static void Prepare()
        {
            if (template) return;
            var bonemass = PrefabManager.Instance.GetPrefab("Bonemass").GetComponent<Humanoid>();
            // m_defaultItems is private, so it is read through reflection. Single throws if the
            // named attack item is missing or duplicated.
            var items = (GameObject[])AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(bonemass);
            var attack = items.Single(i => i.name == "bonemass_attack_aoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
            nativeRadius = (float)AccessTools.Field(typeof(Aoe), "m_radius").GetValue(attack.GetComponent<Aoe>());
            // A zero radius would make the scale divisor in Visual invalid, so 6 is used instead.
            if (nativeRadius <= 0) nativeRadius = 6;
            // The holder is inactive and persists across scenes, so the template never runs or
            // renders by itself.
            holder = new GameObject("PoisonNovaTemplates");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            template = Object.Instantiate(attack, holder.transform, false);
            template.SetActive(false);
            // Scripts, colliders and lights are removed so that the copy is purely cosmetic and
            // cannot deal the projectile's own damage. The test later asserts that no Aoe remains.
            foreach (var extra in template.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(extra);
            foreach (var collider in template.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            foreach (var light in template.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(light);
            int selected = 0;
            foreach (var s in template.GetComponentsInChildren<ParticleSystem>(true))
            {
                s.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var r = s.GetComponent<ParticleSystemRenderer>();
                // Only systems whose material name contains "smoke" keep emitting and rendering;
                // all others are silenced but left in place.
                bool smoke = r && r.sharedMaterial && r.sharedMaterial.name.IndexOf("smoke", System.StringComparison.OrdinalIgnoreCase) >= 0;
                var e = s.emission;
                e.enabled = smoke;
                var sub = s.subEmitters;
                sub.enabled = false;
                if (r) r.enabled = smoke;
                var main = s.main;
                main.playOnAwake = smoke;
                main.stopAction = ParticleSystemStopAction.None;
                if (smoke)
                {
                    selected++;
                    // Looping with a fixed lifetime and rate keeps the cloud visible for the
                    // spell's whole duration instead of one burst. Hierarchy scaling lets the
                    // localScale set in Visual resize it.
                    main.loop = true;
                    main.startDelay = 0;
                    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.startLifetime = 3;
                    e.rateOverTime = 20;
                    Plugin.instance.InfoLog("POISON_CLOUD_PARTICLE " + s.name + " material=" + r.sharedMaterial.name);
                }
            }
            // Failing loudly here keeps a cloud from being silently invisible.
            if (selected == 0) throw new System.InvalidOperationException("Bonemass smoke particle not found");
            Plugin.instance.InfoLog("POISON_NATIVE source=" + attack.name + " radius=" + nativeRadius + " smokeSystems=" + selected);
        }

        /// <summary>
        /// A preset visual, spawned one metre up, takes priority. Otherwise the template is scaled
        /// linearly: radius 6 against nativeRadius 6 gives scale 1, and radius 12 gives scale 2.
        /// </summary>
        internal static GameObject Visual(Vector3 position, float radius)
        {
            var custom = CloudPresetVisual.Create(position + Vector3.up);
            if (custom) return custom;
            Prepare();
            var fx = Object.Instantiate(template, position, Quaternion.identity);
            fx.transform.localScale *= radius / nativeRadius;
            fx.SetActive(true);
            // Only the systems left emitting in Prepare are started.
            foreach (var s in fx.GetComponentsInChildren<ParticleSystem>(true)) if (s.emission.enabled) s.Play(false);
            return fx;
        }

        internal static bool TryCast(Player p)
        {
            // Only the local player may cast, and only when not dead, attacking, attached,
            // teleporting or in a cutscene.
            if (!p || !ZNet.instance || p != Player.m_localPlayer || p.IsDead() || p.InAttack() || p.IsAttached() || p.IsTeleporting() || p.InCutscene()) return false;
            if (lastCaster != p) { lastCaster = p; NextCast = 0; }
            // Only this branch reports to the player; the other refusals stay silent.
            if (Time.time < NextCast) { MagicSystem.Say(p, "Poison Nova recarregando."); return false; }
            // No more than 32 of the caster's own non-replica clouds can exist at once, the same
            // cap Tick uses when publishing.
            if (LocalCloudCount(p) >= 32) return false;
            var cloudObject = new GameObject("AncientRunes_PoisonNova");
            cloudObject.transform.position = p.transform.position;
            // AddComponent runs Awake, which registers the cloud before Initialize sets its caster
            // and times.
            cloudObject.AddComponent<PoisonCloud>().Initialize(p);
            // The debug area is parented to the cloud object, so it is destroyed along with the
            // cloud.
            RuneAreaDebug.Show(cloudObject.transform.position + Vector3.up, Radius.Value, RuneAreaDebug.Poison, new(.4f, 1, .15f), 0, cloudObject.transform);
            // The cooldown starts only after a successful cast.
            NextCast = Time.time + Cooldown.Value;
            return true;
        }

        /// <summary>
        /// Acts only on targets that this client owns and that count as targets for the caster. The
        /// hit cannot be dodged or blocked, causes no stagger, and carries only PoisonDamage as
        /// poison.
        /// </summary>
        internal static void ApplyPoison(Character target, Player caster)
        {
            if (!NetworkMagic.Owned(target) || !MagicSystem.IsTarget(target, caster)) return;
            var hit = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_dodgeable = false,
                m_blockable = false,
                m_staggerMultiplier = 0
            };
            hit.m_damage.m_poison = PoisonDamage.Value;
            hit.SetAttacker(caster);
            target.Damage(hit);
        }

        /// <summary>
        /// Network time in ticks, shared by all clients so that start and end times compare across
        /// machines. It is 0 when there is no network instance.
        /// </summary>
        internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0;
        internal static int RegisteredCloudCount => activeClouds.Count;

        internal static void RegisterCloud(PoisonCloud cloud) => activeClouds.Add(cloud);
        internal static void UnregisterCloud(PoisonCloud cloud) => activeClouds.Remove(cloud);

        /// <summary>
        /// Counts live local clouds of this caster only; replicas and destroyed entries are
        /// skipped.
        /// </summary>
        static int LocalCloudCount(Player p)
        {
            int count = 0;
            foreach (var cloud in activeClouds)
            {
                if (cloud && cloud.gameObject.activeInHierarchy && !cloud.Replica && cloud.Caster == p) count++;
            }
            return count;
        }

        internal static void Tick()
        {
            // Runs at most every 0.2 s of unscaled time, so pausing or time scaling does not stop
            // sync.
            if (!ZNetScene.instance || Time.unscaledTime < nextSync) return;
            nextSync = Time.unscaledTime + .2f;
            var local = Player.m_localPlayer;
            if (local && NetworkMagic.Owned(local))
            {
                // A dead local player publishes a count of zero, which makes other clients drop
                // its replicas.
                outgoingClouds.Clear();
                if (!local.IsDead())
                {
                    long now = Now;
                    foreach (var cloud in activeClouds)
                    {
                        // Expired, inactive, replica and other players' clouds are not published.
                        if (!cloud || !cloud.gameObject.activeInHierarchy || cloud.Replica || cloud.Caster != local || cloud.End <= now) continue;
                        outgoingClouds.Add(cloud);
                        if (outgoingClouds.Count == 32) break;
                    }
                }
                // Layout per record: start and end as longs, position as a Vector3, and radius as
                // a float, preceded by the record count.
                var package = new ZPackage();
                package.Write(outgoingClouds.Count);
                foreach (var cloud in outgoingClouds)
                {
                    package.Write(cloud.Start);
                    package.Write(cloud.End);
                    package.Write(cloud.transform.position);
                    package.Write(cloud.Radius);
                }
                NetworkMagic.Data(local).Set(CloudStateKey, package.GetBase64());
            }

            // Keys found in this pass. Any replica whose key is absent afterwards is destroyed
            // below.
            var seen = new System.Collections.Generic.HashSet<string>();
            foreach (var player in Player.GetAllPlayers())
            {
                // Dead players are skipped, so their replicas are also removed at the end of the
                // pass.
                if (!player || player == local || player.IsDead() || NetworkMagic.Data(player) == null) continue;
                string encoded = NetworkMagic.Data(player).GetString(CloudStateKey, "");
                // Oversized payloads are ignored before decoding.
                if (string.IsNullOrEmpty(encoded) || encoded.Length > 8192) continue;
                try
                {
                    var package = new ZPackage(encoded);
                    int count = package.ReadInt();
                    // Count must be within 0 to 32, matching the publishing cap. Anything else
                    // skips this player entirely.
                    if (count < 0 || count > 32) continue;
                    for (int i = 0; i < count; i++)
                    {
                        long start = package.ReadLong();
                        long end = package.ReadLong();
                        Vector3 position = package.ReadVector3();
                        float radius = package.ReadSingle();
                        // Rejects records that are already over, start more than one second in the
                        // future, have a non-positive length, last longer than a minute, have a
                        // radius outside 1 to 20, or have a non-finite position. A rejected record
                        // is skipped and reading continues with the next one.
                        if (end <= Now || start > Now + System.TimeSpan.TicksPerSecond || end <= start ||
                            end - start > System.TimeSpan.TicksPerMinute || radius < 1 || radius > 20 ||
                            float.IsNaN(radius) || !Finite(position)) continue;
                        string key = player.GetZDOID() + ":" + start;
                        seen.Add(key);
                        // A replica is created only when the key is new or its object was
                        // destroyed. Existing replicas keep their original position and times.
                        if (!replicas.TryGetValue(key, out var replica) || !replica)
                        {
                            replica = new GameObject("AncientRunes_RemotePoisonNova") { transform = { position = position } }
                                .AddComponent<PoisonCloud>();
                            replica.InitializeRemote(player, start, end, radius);
                            replicas[key] = replica;
                        }
                    }
                }
                catch (System.Exception error)
                {
                    // A decode failure drops the rest of that player's records. Their keys are not
                    // added to seen, so those replicas are removed.
                    Plugin.instance.ErrorLog("POISON_STATE_REJECTED " + error.Message);
                }
            }

            // The keys are copied to an array first so that the dictionary can be modified inside
            // the loop.
            foreach (var key in replicas.Keys.Where(k => !seen.Contains(k)).ToArray())
            {
                if (replicas[key]) Object.Destroy(replicas[key].gameObject);
                replicas.Remove(key);
            }
        }

        static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) &&
                !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }

        /// <summary>
        /// Destroys every registered cloud, including replicas, and empties all registries. Zeroing
        /// nextSync makes the next Tick sync immediately.
        /// </summary>
        internal static void Clear()
        {
            foreach (var cloud in activeClouds.ToArray()) if (cloud) Object.Destroy(cloud.gameObject);
            activeClouds.Clear();
            outgoingClouds.Clear();
            replicas.Clear();
            nextSync = 0;
        }

        sealed class Command : ConsoleCommand
        {
            public override string Name => "rentenix_poison";
            public override string Help => "Entrega a runa Poison Nova.";
            public override void Run(string[] args)
            {
                // Give returning false is reported as a full inventory.
                if (Player.m_localPlayer && ZNet.instance && !LabBench.Give(Player.m_localPlayer, RuneName))
                    MagicSystem.Say(Player.m_localPlayer, "Inventario cheio.");
            }
        }
    }

    /// <summary>
    /// One cloud instance: a local cloud when created by TryCast, or a replica when created by
    /// Tick. Both kinds pulse poison on targets that this client owns.
    /// </summary>
    public sealed class PoisonCloud : MonoBehaviour
    {
        internal Player Caster;
        /// <summary>
        /// Start and End are network-time ticks from PoisonNova.Now.
        /// </summary>
        internal long Start, End;
        internal float Radius;
        internal bool Replica;
        GameObject visual;
        /// <summary>
        /// Index of the last one-second pulse handled, so each second is processed once per cloud.
        /// </summary>
        int lastPulse = -1;

        void Awake() => PoisonNova.RegisterCloud(this);

        /// <summary>
        /// Uses the shared remote path and then clears Replica. For example, a 10 s Duration gives
        /// End = Start + 100,000,000 ticks.
        /// </summary>
        internal void Initialize(Player p)
        {
            InitializeRemote(p, PoisonNova.Now, PoisonNova.Now + (long)(PoisonNova.Duration.Value * System.TimeSpan.TicksPerSecond), PoisonNova.Radius.Value);
            Replica = false;
        }

        internal void InitializeRemote(Player p, long start, long end, float radius)
        {
            // Replica is set true here. Initialize overrides it afterwards for local clouds.
            Caster = p; Start = start; End = end; Radius = radius; Replica = true;
            DeferredVisual.Run(transform, () =>
            {
                // The deferred visual may run after the cloud has died or expired, so it rechecks
                // before spawning anything.
                if (!this || !Caster || Caster.IsDead() || PoisonNova.Now >= End) return;
                RuneAudio.Play("PoisonNovaCloud", transform.position + Vector3.up, transform);
                // The burst sound and effect play only in the first second after Start, so a
                // replica created later shows only the lingering cloud.
                if (PoisonNova.Now - start < System.TimeSpan.TicksPerSecond)
                    RuneAudio.Play("PoisonNovaBurst", transform.position + Vector3.up, transform);
                visual = PoisonNova.Visual(transform.position, radius);
                visual.transform.SetParent(transform, true);
                if (PoisonNova.Now - start < System.TimeSpan.TicksPerSecond &&
                    CombustionPreset.Play(transform.position + Vector3.up, "PoisonBurst"))
                    CombustionPreset.LastInstance.transform.SetParent(transform, true);
            });
            // Pulses immediately so that targets inside are poisoned on the cast frame, not one
            // second later.
            Pulse();
        }

        internal void Pulse()
        {
            // Pulse index equals whole seconds since Start; 2.5 s in gives pulse 2, whose id is
            // Start plus 2 seconds of ticks.
            int pulse = (int)((PoisonNova.Now - Start) / System.TimeSpan.TicksPerSecond);
            if (pulse < 0 || pulse == lastPulse || PoisonNova.Now >= End) return;
            lastPulse = pulse;
            long id = Start + pulse * System.TimeSpan.TicksPerSecond;
            string key = "AncientRunes.poison.last." + Caster.GetZDOID();
            // Iterates over a snapshot array of all characters.
            foreach (var target in Character.GetAllCharacters().ToArray())
            {
                if (!NetworkMagic.Owned(target) || !MagicSystem.IsTarget(target, Caster)) continue;
                if (!RuneAreaDebug.Contains(transform.position + Vector3.up, target.GetCenterPoint(), Radius, PoisonNova.RequireLineOfSight.Value)) continue;
                var z = NetworkMagic.Data(target);
                // The last pulse id is stored on the target under a per-caster key. If another
                // cloud of this caster has already recorded the same id or a later one for this
                // target, the target is skipped, so the same poison is not reapplied within that
                // pulse.
                if (z.GetLong(key, 0) >= id) continue;
                z.Set(key, id);
                PoisonNova.ApplyPoison(target, Caster);
            }
        }

        void Update()
        {
            // A cloud ends when its caster is gone or dead, or when End is reached. Pulse then
            // runs every frame, but its own guard limits it to once per second.
            if (!Caster || Caster.IsDead() || PoisonNova.Now >= End) { Destroy(gameObject); return; }
            Pulse();
        }

        /// <summary>
        /// Removes the cloud from the registry so that casting caps, sync and the test counter see
        /// only live clouds.
        /// </summary>
        void OnDestroy()
        {
            PoisonNova.UnregisterCloud(this);
            if (visual) Destroy(visual);
        }
    }

    static class PoisonTest
    {
        /// <summary>
        /// A failed check throws and ends the test coroutine; a passing one is logged.
        /// </summary>
        static void Check(bool ok, string msg)
        {
            if (!ok) throw new System.Exception(msg);
            Plugin.instance.InfoLog("POISON_PASS " + msg);
        }

        /// <summary>
        /// Scenario: an enemy 2 m ahead, an ally 2 m to the side, and an entrant 15 m ahead,
        /// outside the default 6 m radius. Later steps move the enemy out and the entrant in, then
        /// wait for each poison to lapse and for the cloud to expire.
        /// </summary>
        internal static System.Collections.IEnumerator Run(Player p)
        {
            // Waits up to 10 s for the player to be free to cast.
            float deadline = Time.time + 10;
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline) yield return null;
            var enemy = TestArea.Spawn(p.transform.position + Vector3.forward * 2);
            var ally = TestArea.Spawn(p.transform.position + Vector3.right * 2, true);
            var entrant = TestArea.Spawn(p.transform.position + Vector3.forward * 15);
            // Debug drawing is forced on so that the cloud gets a RuneAreaDebug child to measure.
            // The previous value is restored after the measurement.
            bool oldDebug = RuneAreaDebug.Poison.Value; RuneAreaDebug.Poison.Value = true;
            Check(PoisonNova.Ready, "registered");
            PoisonNova.NextCast = 0;
            Check(PoisonNova.TryCast(p), "cast");
            // A second immediate cast must fail because the first one started the cooldown.
            Check(!PoisonNova.TryCast(p), "cooldown");
            Check(PoisonNova.RegisteredCloudCount == 1, "cloud registered once");
            yield return new WaitForSeconds(.2f);
            System.Func<Character, SE_Poison> marks = c => c.GetSEMan().GetStatusEffect("Poison".GetStableHashCode()) as SE_Poison;
            Check(marks(enemy), "native SE_Poison applied");
            Check(!marks(ally) && !marks(p) && !marks(entrant), "excludes allies player and distant targets");
            float hp = enemy.GetHealth();
            yield return new WaitForSeconds(2.3f);
            // After 2.3 s the effect must have more than ttl minus 1.5 s left, which means a later
            // pulse renewed it.
            Check(marks(enemy) && marks(enemy).GetRemaningTime() > marks(enemy).m_ttl - 1.5f, "native poison refreshed");
            Check(enemy.GetHealth() < hp, "native poison damage ticks");
            var cloud = Object.FindObjectsByType<PoisonCloud>(FindObjectsSortMode.None).Single();
            var debug = cloud.GetComponentInChildren<RuneAreaDebug>();
            Check(debug, "debug attached to cloud");
            // The first line point lies one radius from the circle's centre, so its magnitude must
            // equal the cloud radius.
            Check(Mathf.Abs(debug.GetComponent<LineRenderer>().GetPosition(0).magnitude - cloud.Radius) < .001f, "debug radius matches cloud");
            RuneAreaDebug.Poison.Value = oldDebug;
            Check(!cloud.GetComponentInChildren<Aoe>(), "no native damage on controller");
            Check(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Where(ps => ps.emission.enabled && ps.GetComponent<ParticleSystemRenderer>() && ps.GetComponent<ParticleSystemRenderer>().sharedMaterial && ps.GetComponent<ParticleSystemRenderer>().sharedMaterial.name.Contains("aoe_smoke")).ToArray().Any(ps => ps.particleCount > 0), "native cloud emits");
            Camera.main.transform.position = p.transform.position + new Vector3(-8, 5, -8);
            Camera.main.transform.LookAt(p.transform.position + Vector3.up);
            AccessTools.Method(typeof(GameplayTest), "CaptureView")
                .Invoke(null, new object[] { "poison-nova.png" });
            enemy.transform.position = p.transform.position + Vector3.right * 20;
            entrant.transform.position = p.transform.position + Vector3.forward * 2;
            // 1.2 s covers at least one new one-second pulse for the entrant.
            yield return new WaitForSeconds(1.2f);
            Check(marks(entrant), "entrant receives native poison");
            float enemyRemaining = marks(enemy) ? marks(enemy).GetRemaningTime() : 0;
            // Waits out the enemy's remaining poison. Now 20 m away, it should not be poisoned
            // again.
            yield return new WaitForSeconds(enemyRemaining + 1.2f);
            Check(!marks(enemy), "native poison expires after leaving");
            // By now more than the 10 s default duration has passed since the cast.
            yield return new WaitForSeconds(5);
            Check(!cloud, "cloud expires at ten seconds");
            Check(PoisonNova.RegisteredCloudCount == 0, "expired cloud removed from registry");
            float remaining = marks(entrant) ? marks(entrant).GetRemaningTime() : 0;
            yield return new WaitForSeconds(remaining + 1.2f);
            Check(!marks(entrant), "native poison expires after cloud ends");
            TestArea.Reset(p.transform.position, 100);
            if (NetworkMagic.Graphics)
            {
                // Backs up both preset files before the try, and the finally block restores them
                // even when a check throws.
                string presetDirectory = Path.GetDirectoryName(CombustionPreset.LabOverride);
                string burstPath = Path.Combine(presetDirectory, "PoisonNovaBurst.json");
                string cloudPath = Path.Combine(presetDirectory, "PoisonNovaCloud.json");
                byte[] oldBurst = File.ReadAllBytes(burstPath), oldCloud = File.ReadAllBytes(cloudPath);
                try
                {
                    // The same one-second composition is written as both burst and cloud, so the
                    // burst disappears while the cloud preset keeps repeating.
                    string json = JsonConvert.SerializeObject(new Composition { prefab = "fx_fireball_staff_explosion", compose = true, particleLayer = 0, lifetime = 1 });
                    File.WriteAllText(burstPath, json);
                    File.WriteAllText(cloudPath, json);
                    PoisonNova.NextCast = 0;
                    Check(PoisonNova.TryCast(p), "custom effects cast");
                    // Two frames give the deferred visual time to spawn.
                    yield return null; yield return null;
                    var active = Object.FindObjectsByType<PoisonCloud>(FindObjectsSortMode.None).Single();
                    Check(active.GetComponentInChildren<CloudPresetVisual>(), "custom persistent cloud attached");
                    // Two previews are expected in the first second: the burst and the cloud.
                    Check(active.GetComponentsInChildren<CompositionPreview>().Length == 2, "separate burst and cloud presets instantiated");
                    yield return new WaitForSeconds(2.5f);
                    Check(active.GetComponentInChildren<CloudPresetVisual>() && active.GetComponentsInChildren<CompositionPreview>().Length == 1, "burst ends and cloud repeats");
                    // 2.5 s plus 8 s exceeds the 10 s duration, so the cloud and its preset visual
                    // must be gone.
                    yield return new WaitForSeconds(8);
                    Check(!active, "custom cloud expires with spell");
                    Check(!Object.FindFirstObjectByType<CloudPresetVisual>(), "custom cloud visual cleaned");
                }
                finally { File.WriteAllBytes(burstPath, oldBurst); File.WriteAllBytes(cloudPath, oldCloud); }
            }
        }
    }
}
