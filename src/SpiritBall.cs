/*
 * Adds a guided-orb rune. Initialize binds admin-only settings, registers the item once the base
 * prefabs exist, and patches player input and logout. TryCast launches the single local orb held
 * in Current, or releases it if the caster is already steering. While steering, the Controls
 * prefix turns the player's attack and block input into push/pull flags and hides that input from
 * the player. Tick throttles writes of the orb's state to the caster's ZDO so other clients can
 * follow it. Clear tears everything down, and WispCopy/Tint build a gold-tinted, inert copy of a
 * native wisp for the orb's visuals.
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

namespace RenteNix.Test
{
    // A guided golden orb: the caster steers it with the mouse, attack pushes the guide point away, block pulls it closer.
    internal static class SpiritBall
    {
        internal const string RuneName = "RenteNix_SpiritBallRune";
        internal const string LaunchStage = "SpiritBallLaunch";
        internal const string ProjectileStage = "SpiritBallProjectile";
        internal const string HitStage = "SpiritBallHit";
        internal const string ReleaseStage = "SpiritBallRelease";
        internal const string EndStage = "SpiritBallEnd";
        /// <summary>
        /// ZDO keys on the caster's network data that Sync writes and Unsync expires; they must
        /// match whatever reads them on other clients.
        /// </summary>
        internal const string UntilKey = "AncientRunes.spirit.until";
        internal const string PosKey = "AncientRunes.spirit.pos";
        internal const string DirKey = "AncientRunes.spirit.dir";
        internal const string IdKey = "AncientRunes.spirit.id";
        internal static ConfigEntry<float> BluntDamage, SpiritDamage, Speed, TurnRate, OrbitRadius, StartDistance, MinDistance, MaxDistance, DistanceRate, Lifetime, HitCooldown, HitRadius, Push, Cost, Cooldown, VisualScale;
        internal static ConfigEntry<int> Charges;
        /// <summary>
        /// Becomes true only after Register finishes; TryCast refuses to cast until then.
        /// </summary>
        internal static bool Ready;
        internal static float NextCast;
        /// <summary>
        /// Diagnostic counters; the Play methods increment theirs only when graphics are enabled.
        /// </summary>
        internal static int CastCount, Hits, Releases, EndVisuals, HitVisuals, LaunchVisuals, RemoteBalls;
        internal static SpiritBallProjectile Current;
        internal static GameObject WispPrefab;
        internal const float WispScale = 2.5f;
        /// <summary>
        /// Test overrides: when set, they replace the camera aim ray and the held-button flags read
        /// by PushHeld and PullHeld.
        /// </summary>
        internal static Func<Player, Ray> TestAim;
        internal static bool? TestPush, TestPull;
        private static bool pushHeld, pullHeld;
        /// <summary>
        /// Tracks which player NextCast belongs to, so a new local player does not inherit the
        /// previous one's cooldown.
        /// </summary>
        private static Player lastCaster;
        private static int nextId;
        private static float nextSync;
        internal static readonly string[] NativeWisp = { "Wisp", "LuredWisp" };
        internal static readonly Color Gold = new Color(1f, 0.78f, 0.28f), GoldCore = new Color(1f, 0.95f, 0.75f);
        internal static string LastEndReason = "";
        internal static string WispReport = "";
        private static readonly string[] ColorProps = { "_Color", "_TintColor", "_EmissionColor", "_BaseColor" };

        /// <summary>
        /// Unity's null check on Current also treats a destroyed orb as absent.
        /// </summary>
        internal static bool Controlling(Player p) => Current && Current.Controlled && Current.Caster == p;

        internal static void Initialize(Plugin plugin, Harmony harmony)
        {
            BluntDamage = Bind(plugin, "BluntDamage", 25f, 0f, 500f, "Dano contundente (Blunt) em cada criatura atravessada; provisorio.");
            SpiritDamage = Bind(plugin, "SpiritDamage", 10f, 0f, 500f, "Dano espiritual (Spirit) somado em cada criatura atravessada; so afeta quem nao e imune (mortos-vivos, fantasmas). Provisorio.");
            Speed = Bind(plugin, "Speed", 12f, 3f, 40f, "Velocidade constante da bola em metros por segundo. Ela nunca para.");
            TurnRate = Bind(plugin, "TurnRate", 200f, 20f, 1080f, "Curva maxima em graus por segundo enquanto voce a controla, longe do ponto da mira. Baixo = curvas abertas.");
            OrbitRadius = Bind(plugin, "OrbitRadius", 0.8f, 0.2f, 10f, "Raio aproximado, em metros, em que a bola fica girando em volta do ponto da mira quando chega nele. Perto do ponto a curva fica mais fechada para manter esse raio; longe dele vale o TurnRate.");
            StartDistance = Bind(plugin, "StartDistance", 15f, 2f, 80f, "Distancia inicial do ponto guia na linha da mira (onde a bola tenta chegar).");
            MinDistance = Bind(plugin, "MinDistance", 3f, 1f, 40f, "Distancia minima do ponto guia (botao de bloqueio aproxima ate aqui).");
            MaxDistance = Bind(plugin, "MaxDistance", 45f, 5f, 120f, "Distancia maxima do ponto guia (botao de ataque afasta ate aqui).");
            DistanceRate = Bind(plugin, "DistanceRate", 12f, 1f, 60f, "Metros por segundo que o ponto guia se afasta (ataque segurado) ou se aproxima (bloqueio segurado).");
            Lifetime = Bind(plugin, "Lifetime", 15f, 2f, 60f, "Duracao maxima da bola em segundos, controlada ou solta.");
            // Charges is the only integer setting, so it cannot use the float Bind helper; it is
            // still admin-only, ranged 1 to 20.
            Charges = plugin.Config.Bind("SpiritBall", "Charges", 3, new ConfigDescription("Cargas: cada criatura que recebe dano gasta uma. Sem cargas a bola se desfaz.", new AcceptableValueRange<int>(1, 20), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            HitCooldown = Bind(plugin, "HitCooldown", 4f, 0f, 30f, "Segundos antes que a mesma bola possa atingir de novo a mesma criatura.");
            HitRadius = Bind(plugin, "HitRadius", 0.45f, 0.1f, 2f, "Raio de contato da bola em metros (criaturas e obstaculos).");
            Push = Bind(plugin, "Push", 4f, 0f, 100f, "Forca de empurrao em cada criatura atingida.");
            // The config key is "Stamina" although the field is Cost.
            Cost = Bind(plugin, "Stamina", 15f, 0f, 100f, "Custo de estamina por lancamento.");
            Cooldown = Bind(plugin, "Cooldown", 6f, 0f, 120f, "Recarga em segundos, a partir do lancamento.");
            VisualScale = Bind(plugin, "VisualScale", 1f, 0.3f, 4f, "Tamanho visual da bola (multiplicador). Nao altera o raio de contato nem o dano.");
            // Register unsubscribes itself, so the item is built only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());
            // SetControls is patched as a prefix so the input flags can be read and cleared before
            // the player acts on them.
            harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), prefix: new HarmonyMethod(typeof(SpiritBall), nameof(Controls)));
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Logout)), prefix: new HarmonyMethod(typeof(SpiritBall), nameof(Logout)));
        }
        private static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
        {
            return p.Config.Bind("SpiritBall", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        private static void Register()
        {
            var item = new CustomItem(RuneName, "Stone", new ItemConfig { Name = "Runa de Spirit Ball", Description = "Lanca uma bola dourada de energia que voce guia com o mouse. Ela sempre avanca; segure ataque para afasta-la da mira e bloqueio para aproxima-la. Atravessa os inimigos e se desfaz depois de ferir tres. Reutilize a runa para solta-la na ultima direcao." });
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material; shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1; shared.m_weight = 0.2f; shared.m_teleportable = true;
            // Draws a 64x64 icon: transparent outside radius 29 from the centre, a rim between
            // 26.5 and 29, then an orb centred at (38,38) with core, glow and halo rings, three
            // trail dots, and a dark fill. Earlier tests in the ternary win. For example, pixel
            // (38,38) is 8.5 from the centre and 0 from the orb, so it gets the core colour.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false); var pixels = new Color[4096];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                var at = new Vector2(x, y);
                float d = Vector2.Distance(at, new Vector2(32, 32));
                float orb = Vector2.Distance(at, new Vector2(38, 38));
                bool core = orb < 4.5f, glow = orb < 9f, halo = orb < 12.5f;
                bool trail = Vector2.Distance(at, new Vector2(24, 28)) < 3.2f || Vector2.Distance(at, new Vector2(18, 20)) < 2.4f || Vector2.Distance(at, new Vector2(17, 12)) < 1.7f;
                pixels[y * 64 + x] = d > 29 ? Color.clear : d > 26.5f ? new Color(0.8f, 0.6f, 0.2f) : core ? new Color(1f, 0.97f, 0.82f) : glow ? new Color(1f, 0.8f, 0.3f) : halo ? new Color(0.55f, 0.4f, 0.12f) : trail ? new Color(0.95f, 0.72f, 0.25f) : new Color(0.12f, 0.1f, 0.06f);
            }
            texture.SetPixels(pixels); texture.Apply();
            shared.m_icons = new[] { Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
            // Throwing here leaves Ready false and the handler still subscribed, so casting stays
            // disabled.
            if (!RuneRegistry.RegisterItem(item)) throw new InvalidOperationException("Spirit Ball registration failed");
            // Takes the first native wisp name that resolves to a live prefab; the lambda uses
            // Unity's object truthiness to skip missing ones. WispPrefab stays null if none exist,
            // and WispCopy then returns null.
            WispPrefab = NativeWisp.Select(n => PrefabManager.Instance.GetPrefab(n)).FirstOrDefault(g => g);
            Ready = true; PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_SPIRIT_BALL_REGISTERED wisp=" + (WispPrefab ? WispPrefab.name : "none"));
        }
        internal static bool TryCast(Player player)
        {
            if (!Ready || !player || player != Player.m_localPlayer || !ZNet.instance) return false;
            // Checked before the status checks, so a player can release a steered orb even while
            // attacking or staggering.
            if (Controlling(player)) { Current.Release(); return true; }
            if (player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.IsAttached() || player.InAttack() || player.IsStaggering() || AstralProjection.Active) return false;
            if (lastCaster != player) { lastCaster = player; NextCast = 0; }
            if (Time.time < NextCast) { MagicSystem.Say(player, $"Spirit Ball recarregando: {NextCast - Time.time:0.0}s"); return false; }
            if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente para Spirit Ball."); return false; }
            // Only one local orb exists at a time; a new cast ends the old one with reason
            // "replaced" before stamina is spent.
            if (Current) Current.Finish(Current.transform.position, "replaced");
            Ray aim = AimRay(player);
            // Spawns the orb a quarter metre below the eyes and half a metre forward along the
            // horizontal aim. If the aim is straight up or down, the projected vector is zero and
            // there is no forward offset.
            Vector3 start = player.GetEyePoint() + Vector3.down * 0.25f + Vector3.ProjectOnPlane(aim.direction, Vector3.up).normalized * 0.5f;
            Vector3 target = aim.GetPoint(StartDistance.Value);
            // If the guide point is within 0.1 m of the start (squared length 0.01), the raw aim
            // direction is used so the normalize does not degenerate.
            Vector3 dir = (target - start).sqrMagnitude > 0.01f ? (target - start).normalized : aim.direction;
            Current = Launch(player, start, dir, ++nextId, false);
            NetworkMagic.SpiritLaunch(player, start, dir);
            // Stamina and cooldown are applied only after a successful launch. The cooldown counts
            // from launch, not from when the orb ends.
            player.UseStamina(Cost.Value); NextCast = Time.time + Cooldown.Value; CastCount++;
            // Resetting nextSync and forcing Sync publishes the new orb to other clients
            // immediately, not up to 0.1 s later.
            nextSync = 0; Sync(true);
            MagicSystem.Say(player, "Spirit Ball: o mouse guia; ataque afasta, bloqueio aproxima; reutilize a runa para soltar.");
            Plugin.instance.InfoLog($"SPIRIT_BALL_CAST id={nextId} charges={Charges.Value} speed={Speed.Value} lifetime={Lifetime.Value}");
            return true;
        }
        /// <summary>
        /// Shared by local casts and replicas. Replica is set before Initialize so the component
        /// already knows its role when it sets up.
        /// </summary>
        internal static SpiritBallProjectile Launch(Player caster, Vector3 start, Vector3 dir, int id, bool replica)
        {
            var host = new GameObject(replica ? "AncientRunes_RemoteSpiritBall" : "AncientRunes_SpiritBall"); host.transform.position = start;
            var ball = host.AddComponent<SpiritBallProjectile>();
            ball.Replica = replica;
            ball.Initialize(caster, dir, id);
            return ball;
        }
        internal static Ray AimRay(Player p)
        {
            if (TestAim != null) return TestAim(p);
            // The local player aims with the camera's centre ray; other players, and the case with
            // no camera, fall back to eye point and look direction.
            if (p == Player.m_localPlayer && GameCamera.instance) { var cam = GameCamera.instance.transform; return new Ray(cam.position, cam.forward); }
            return new Ray(p.GetEyePoint(), p.GetLookDir());
        }
        internal static bool PushHeld => TestPush ?? pushHeld;
        internal static bool PullHeld => TestPull ?? pullHeld;
        private static void Controls(Player __instance, ref bool __1, ref bool __2, ref bool __3, ref bool __4, ref bool __5, ref bool __6)
        {
            // The flags are cleared whenever this player is not steering, so a stale push or pull
            // cannot carry into the next orb.
            if (!Current || !Current.Controlled || __instance != Current.Caster) { pushHeld = pullHeld = false; return; }
            // Argument positions 1 and 2 feed push and 5 and 6 feed pull; all six are then forced
            // false so the player does not also attack or block with them.
            pushHeld = __1 | __2;
            pullHeld = __5 | __6;
            __1 = __2 = __3 = __4 = __5 = __6 = false;
        }
        /// <summary>
        /// Harmony prefix on Game.Logout, so the orb and its network state are removed before the
        /// session ends.
        /// </summary>
        private static void Logout() { Clear(); }
        internal static void Sync(bool now)
        {
            var ball = Current;
            if (!ball || !ball.Caster) return;
            // Unforced calls write at most every 0.1 s.
            if (!now && Time.time < nextSync) return;
            nextSync = Time.time + 0.1f;
            ZDO zdo = NetworkMagic.Data(ball.Caster);
            // Only the owner of the caster's ZDO writes, so a client never overwrites another
            // player's orb state.
            if (zdo == null || !zdo.IsOwner()) return;
            // The expiry is in DateTime ticks, 10^7 per second, with a 0.3 s margin. For example,
            // Remaining 5 s gives now plus 53,000,000 ticks.
            zdo.Set(UntilKey, ZNet.instance.GetTime().Ticks + (long)((ball.Remaining + 0.3f) * TimeSpan.TicksPerSecond));
            zdo.Set(PosKey, ball.transform.position);
            zdo.Set(DirKey, ball.Direction);
            zdo.Set(IdKey, ball.Id);
        }
        /// <summary>
        /// Zeroing the expiry time marks the orb as gone for anyone reading the key; the position
        /// keys are left untouched.
        /// </summary>
        internal static void Unsync(Player p)
        {
            ZDO zdo = p ? NetworkMagic.Data(p) : null;
            if (zdo != null && zdo.IsOwner()) zdo.Set(UntilKey, 0L);
        }
        internal static void Strike(Player owner, Character target, Vector3 point, Vector3 dir)
        {
            // The hit can be blocked and dodged, never staggers (multiplier 0), and gets no
            // backstab bonus (1). It carries both blunt and spirit damage and is credited to the
            // owner.
            var hit = new HitData { m_point = point, m_dir = dir, m_pushForce = Push.Value, m_ranged = true, m_blockable = true, m_dodgeable = true, m_staggerMultiplier = 0f, m_backstabBonus = 1f };
            hit.m_damage.m_blunt = BluntDamage.Value;
            hit.m_damage.m_spirit = SpiritDamage.Value;
            hit.SetAttacker(owner);
            target.Damage(hit);
            Hits++;
        }
        /// <summary>
        /// Tick runs even with no local orb; the throttled sync runs only while one exists.
        /// </summary>
        internal static void Tick() { SpiritBalls.Tick(); if (Current) Sync(false); }
        internal static void PlayLaunch(Vector3 pos) { if (!NetworkMagic.Graphics) return; LaunchVisuals++; RuneStageBurst.Play(LaunchStage, pos); }
        internal static void PlayHit(Vector3 pos) { if (!NetworkMagic.Graphics) return; HitVisuals++; SpiritBallBurst.Play(pos, HitStage, 0.7f); }
        internal static void PlayRelease(Vector3 pos) { if (!NetworkMagic.Graphics) return; RuneStageBurst.Play(ReleaseStage, pos); }
        internal static void PlayEnd(Vector3 pos) { if (!NetworkMagic.Graphics) return; EndVisuals++; SpiritBallBurst.Play(pos, EndStage, 1.3f); }
        /// <summary>
        /// Captures the caster before destroying the orb so Unsync can still reach that player's
        /// ZDO. Unity's Destroy is deferred, so Current is nulled explicitly.
        /// </summary>
        internal static void Clear()
        {
            if (Current) { var caster = Current.Caster; Destroy(Current); Unsync(caster); }
            Current = null;
            SpiritBalls.Clear();
            pushHeld = pullHeld = false;
        }
        private static void Destroy(SpiritBallProjectile ball) { if (ball) UnityEngine.Object.Destroy(ball.gameObject); }
        /// <summary>
        /// Clones the prefab's item data so the inventory entry does not share the prefab's
        /// instance. Returns null, with a message, when the inventory is full.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player)
        {
            var prefab = PrefabManager.Instance.GetPrefab(RuneName);
            var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(data)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
            return data;
        }
        internal static GameObject WispCopy(Transform parent, float scale)
        {
            if (!WispPrefab) return null;
            // The copy is built under an inactive parent so its scripts never become active before
            // they are stripped. The finally destroys the staging object and, on failure, any copy
            // still under it.
            var staging = new GameObject("AncientRunes_SpiritStaging"); staging.SetActive(false);
            try
            {
                var copy = UnityEngine.Object.Instantiate(WispPrefab, staging.transform, false);
                // Removes scripts, joints, physics, audio and animation so the copy is purely
                // visual and cannot collide or act as a creature.
                foreach (var c in copy.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var c in copy.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var c in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var c in copy.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var c in copy.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var renderer = ps.GetComponent<ParticleSystemRenderer>();
                    // Particle systems whose renderer material name starts with "item_particle"
                    // are removed entirely; all others are kept and tinted.
                    if (renderer && renderer.sharedMaterial && renderer.sharedMaterial.name.StartsWith("item_particle")) { UnityEngine.Object.DestroyImmediate(renderer); UnityEngine.Object.DestroyImmediate(ps); }
                }
                Tint(copy);
                copy.name = "AncientRunes_SpiritWisp";
                // Once reparented, the copy is no longer under staging, so the finally's Destroy
                // does not touch it.
                copy.transform.SetParent(parent, false);
                copy.transform.localPosition = Vector3.zero; copy.transform.localRotation = Quaternion.identity; copy.transform.localScale = Vector3.one * scale;
                return copy;
            }
            finally { UnityEngine.Object.Destroy(staging); }
        }
        /// <summary>
        /// Keeps only the colour's brightness, the largest channel, and re-hues it toward Gold
        /// while leaving alpha alone; pure black is returned unchanged. For example, (0.5, 0.2,
        /// 0.1, 0.8) has brightness 0.5 and becomes about (0.875, 0.663, 0.224, 0.8). Lerp clamps,
        /// so brightness above 1 gives the same result as 1.
        /// </summary>
        private static Color Golden(Color c)
        {
            float bright = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (bright < 0.001f) return c;
            return new Color(Gold.r * Mathf.Lerp(0.6f, 1.15f, bright), Gold.g * Mathf.Lerp(0.6f, 1.1f, bright), Gold.b * Mathf.Lerp(0.6f, 1f, bright), c.a);
        }
        private static Gradient Golden(Gradient g)
        {
            var result = new Gradient();
            // Colour keys keep their positions; alpha keys and the blend mode are copied as-is.
            result.SetKeys(g.colorKeys.Select(k => new GradientColorKey(Golden(k.color), k.time)).ToArray(), g.alphaKeys);
            result.mode = g.mode;
            return result;
        }
        private static ParticleSystem.MinMaxGradient Golden(ParticleSystem.MinMaxGradient m)
        {
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Golden(m.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Golden(m.colorMin), Golden(m.colorMax));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Golden(m.gradient));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Golden(m.gradientMin), Golden(m.gradientMax));
                // Any other mode, such as random colour, is left untinted.
                default: return m;
            }
        }
        private static void Tint(GameObject go)
        {
            var report = new List<string>();
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle modules are Unity structs whose setters write through to the system, so
                // assigning to the local copy changes the particle system.
                var main = ps.main; main.startColor = Golden(main.startColor);
                var overLife = ps.colorOverLifetime; if (overLife.enabled) overLife.color = Golden(overLife.color);
                var bySpeed = ps.colorBySpeed; if (bySpeed.enabled) bySpeed.color = Golden(bySpeed.color);
                // Modules that are disabled are left alone; only the main start colour is always
                // tinted.
                var trails = ps.trails; if (trails.enabled) trails.colorOverLifetime = Golden(trails.colorOverLifetime);
                report.Add("ps:" + ps.name);
            }
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i]) continue;
                    // Each material is copied before editing, so the wisp prefab's shared
                    // materials are left unchanged.
                    var material = new Material(materials[i]);
                    foreach (var prop in ColorProps)
                    {
                        if (!material.HasProperty(prop)) continue;
                        var original = material.GetColor(prop); float alpha = original.a;
                        var tinted = Golden(original);
                        // Emission is set to Gold scaled by the original's brightest channel,
                        // never below 1, so the glow does not turn dimmer than plain Gold.
                        if (prop == "_EmissionColor") tinted = Gold * Mathf.Max(1f, Mathf.Max(original.r, Mathf.Max(original.g, original.b)));
                        tinted.a = alpha;
                        material.SetColor(prop, tinted);
                    }
                    materials[i] = material;
                }
                renderer.sharedMaterials = materials;
                report.Add("r:" + renderer.name + "(" + string.Join("/", materials.Where(x => x).Select(x => x.shader.name)) + ")");
            }
            foreach (var light in go.GetComponentsInChildren<Light>(true)) { light.color = Gold; report.Add("light:" + light.name); }
            // Lists every tinted particle system, renderer with its shader names, and light, for
            // diagnostics.
            WispReport = string.Join(" ", report);
        }
        /// <summary>
        /// Gives the rune only when a local player and a network instance exist; nothing is said if
        /// the inventory was full, since Give already reports that.
        /// </summary>
        private sealed class Command : ConsoleCommand { public override string Name => "rentenix_spiritball"; public override string Help => "Entrega a runa Spirit Ball."; public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) != null) MagicSystem.Say(Player.m_localPlayer, "Runa de Spirit Ball recebida. Arraste para a hotbar."); } }
    }
}
