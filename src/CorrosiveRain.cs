/*
 * Registers a stamina-costing rune item and two status effects once the base prefabs are
 * available, then runs one timed rain per local player from TryCast until Tick or Stop ends it.
 * TryCast checks the caster, cooldown and stamina, records Owner and the end and next-cast times,
 * writes an end time and radius onto the player's network data and plays the cast burst. Tick
 * stops the rain on death, on expiry or when the local player is gone. A Harmony postfix on
 * Character.GetDamageModifiers lowers blunt, slash and pierce one step for non-player characters
 * carrying the short-lived weak status. Visual bursts spawn throwaway objects that play a sound, a
 * preset effect or a rising copy of a native projectile. Initialize must run first, and Register
 * and ResolveNative fill in prefabs later.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>Runa que invoca uma chuva acida ao redor do jogador.
    /// Criaturas dentro da chuva ficam um nivel mais fracas contra impacto,
    /// corte e perfuracao. A chuva nao causa dano: apenas enfraquece e sai
    /// quando a duracao acaba ou o jogador morre.</summary>
    internal static class CorrosiveRain
    {
        internal const string RuneName = "RenteNix_CorrosiveRainRune";
        internal const string StatusName = "RenteNix_CorrosiveRain";
        internal const string WeakName = "RenteNix_CorrosiveRainWeak";
        internal const string CastStage = "CorrosiveRainCast";
        internal const string AreaStage = "CorrosiveRainArea";
        internal const string CloudStage = "CorrosiveRainCloud";
        internal const string TargetStage = "CorrosiveRainTarget";
        internal const string EndStage = "CorrosiveRainEnd";
        /// <summary>
        /// Keys on the caster's network data: UntilKey holds an end time in ticks, reset to 0 once
        /// stopped, and RadiusKey holds the configured radius.
        /// </summary>
        internal const string UntilKey = "AncientRunes.corrosiverain.until";
        internal const string RadiusKey = "AncientRunes.corrosiverain.radius";
        internal const string NativeEnv = "Bonemass";
        /// <summary>Criaturas entre Y - Below e Y + AreaTop contam como
        /// dentro da chuva.</summary>
        internal const float Below = 6f, AreaTop = 12f;
        /// <summary>TTL do CorrosiveRainWeakStatus aplicado a cada tick.</summary>
        internal const float WeakTtl = 2f;
        /// <summary>
        /// Same bounds as the range of the Radius setting.
        /// </summary>
        internal const float MinRadius = 2f;
        internal const float MaxRadius = 30f;

        /// <summary>
        /// Admin-only config values, each clamped to the range given in Bind.
        /// </summary>
        internal static ConfigEntry<float> Stamina, Cooldown, Duration, Radius, CloudHeight;
        /// <summary>
        /// Set only at the end of Register; until then TryCast refuses every cast.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// The player whose rain is running; null when none is.
        /// </summary>
        internal static Player Owner;
        /// <summary>
        /// All in Time.time seconds. NextCast is counted from the cast, so the cooldown runs
        /// alongside the rain: with Duration 30 and Cooldown 60, the next cast opens 30 s after the
        /// rain ends.
        /// </summary>
        internal static float StartedAt, EndsAt, NextCast;
        /// <summary>
        /// Running counts of casts, played cast and end bursts, and modifier reductions.
        /// </summary>
        internal static int CastCount, CastVisuals, EndVisuals, Weakenings = 0;
        internal static Sprite Icon;
        internal static GameObject SplashVfx, SplashSfx, BallPrefab;
        /// <summary>Projetil nativo usado como bola visual da chuva.</summary>
        internal const string NativeBall = "bonemass_throw_projectile";
        internal static int Balls = 0;
        /// <summary>Ultimo jogador que conjurou no mod: se a runa passar para
        /// outro, a recarga pessoal (NextCast) reinicia.</summary>
        private static Player lastCaster;

        internal static bool Active
        {
            // Uses Unity's object-to-bool conversion, so a destroyed Owner also reads as inactive.
            get { return Owner; }
        }

        /// <summary>
        /// Recomputed on each read from the fixed name, which matches the name the status is
        /// registered under in Register.
        /// </summary>
        internal static int StatusHash
        {
            get { return StatusName.GetStableHashCode(); }
        }

        internal static int WeakHash
        {
            get { return WeakName.GetStableHashCode(); }
        }

        internal static void Initialize(Plugin p, Harmony h)
        {
            // Defaults: 30 stamina, 60 s cooldown, 30 s of rain, a cloud 7 m up and an 8 m radius.
            Stamina = Bind(p, "Stamina", 30f, 0f, 100f, "Estamina gasta ao invocar a chuva.");
            Cooldown = Bind(p, "Cooldown", 60f, 0f, 600f, "Recarga em segundos, contada a partir da invocacao.");
            Duration = Bind(p, "Duration", 30f, 1f, 300f, "Duracao da chuva acida em segundos.");
            CloudHeight = Bind(p, "CloudHeight", 7f, 3f, 12f,
                "Altura (m) da nuvem acima dos pes do jogador; as gotas nascem na base dela. So visual: a area de enfraquecimento nao muda.");
            Radius = Bind(p, "Radius", 8f, 2f, 30f,
                "Raio (m) da chuva ao redor do jogador. Criaturas dentro dela tem Blunt/Slash/Pierce reduzidos um nivel.");
            // Item and status setup waits for the base-game prefabs; Register unsubscribes itself
            // after a successful run.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());
            // Every damage-modifier lookup on any Character passes through Weaken after the
            // original method returns.
            h.Patch(AccessTools.Method(typeof(Character), "GetDamageModifiers"),
                postfix: new HarmonyMethod(typeof(CorrosiveRain), nameof(Weaken)));
            // A prefix, so the status and the network end time are cleared while the player still
            // exists.
            h.Patch(AccessTools.Method(typeof(Game), "Logout"), prefix: new HarmonyMethod(typeof(CorrosiveRain), nameof(Logout)));
        }

        private static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
        {
            // All settings share the CorrosiveRain section; the acceptable-value range clamps them
            // to min..max, and IsAdminOnly marks them as admin settings.
            return p.Config.Bind("CorrosiveRain", key, value, new ConfigDescription(help,
                new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static void Register()
        {
            // Clones the base item named "Stone" as the rune.
            CustomItem item = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Corrosive Rain",
                Description = "Invoca uma chuva acida ao seu redor que anda com voce. Criaturas dentro dela ficam um nivel mais fracas contra dano de impacto, corte e perfuracao. A chuva nao causa dano."
            });
            // Changes the shared item data, so every copy of the rune has these values: a single,
            // unstackable material that can pass through portals.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.2f;
            shared.m_teleportable = true;
            // Draws the 64x64 icon in code: a dark disc of radius 29 with a green rim, a cloud
            // made of one ellipse and two circles near the top, and slanted rain streaks below it.
            Texture2D image = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32));
                    bool cloud = Mathf.Pow((x - 32) / 18f, 2f) + Mathf.Pow((y - 44) / 7f, 2f) < 1f ||
                        Vector2.Distance(new Vector2(x, y), new Vector2(24, 47)) < 7f ||
                        Vector2.Distance(new Vector2(x, y), new Vector2(40, 47)) < 6f;
                    // Streaks appear only between rows 9 and 37. The x offset grows as y falls,
                    // which slants them, and the second test breaks each streak into dashes.
                    bool rain = y < 38 && y > 8 && (x + (38 - y) / 3) % 8 < 2 && (y + x / 8 * 5) % 11 < 6;
                    bool rim = Mathf.Abs(d - 27f) < 1.4f;
                    // Priority order: outside radius 29 is transparent, then cloud, rain, rim and
                    // the dark fill.
                    pixels[y * 64 + x] = d > 29f ? Color.clear : cloud ? new Color(0.22f, 0.27f, 0.17f) :
                        rain ? new Color(0.55f, 0.95f, 0.2f) : rim ? new Color(0.45f, 0.8f, 0.2f) : new Color(0.07f, 0.1f, 0.05f);
                }
            }
            image.SetPixels(pixels);
            // SetPixels only changes the CPU copy; Apply uploads it, so the sprite shows the
            // drawing.
            image.Apply();
            Icon = Sprite.Create(image, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            shared.m_icons = new[] { Icon };
            // A failed registration throws here, before Ready is set, so TryCast keeps refusing.
            if (!RuneRegistry.RegisterItem(item))
            {
                throw new InvalidOperationException("Corrosive Rain registration failed");
            }
            CorrosiveRainStatus status = ScriptableObject.CreateInstance<CorrosiveRainStatus>();
            status.name = StatusName;
            status.m_name = "Chuva acida";
            status.m_tooltip = "Uma chuva acida anda com voce. Criaturas dentro dela ficam um nivel mais fracas contra impacto, corte e perfuracao.";
            status.m_icon = Icon;
            // Template lifetime is read from the config at registration. TryCast sets m_ttl again
            // on each added instance, so later config changes still apply.
            status.m_ttl = Duration.Value;
            status.m_startEffects = new EffectList();
            status.m_stopEffects = new EffectList();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));
            CorrosiveRainWeakStatus weak = ScriptableObject.CreateInstance<CorrosiveRainWeakStatus>();
            weak.name = WeakName;
            weak.m_name = "Corroido";
            weak.m_tooltip = "Na chuva acida: resistencias a impacto, corte e perfuracao um nivel mais fracas.";
            weak.m_icon = Icon;
            // The weak status lasts two seconds and has to be added again while a creature stays
            // in the rain; once it expires, Weaken stops lowering that creature's modifiers.
            weak.m_ttl = WeakTtl;
            weak.m_startEffects = new EffectList();
            weak.m_stopEffects = new EffectList();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(weak, false));
            // Native prefabs are looked up only here, after the base prefabs exist.
            ResolveNative();
            Ready = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_CORROSIVE_RAIN_REGISTERED splash=" + (SplashVfx ? SplashVfx.name : "none") + " splashSfx=" + (SplashSfx ? SplashSfx.name : "none"));
        }

        private static void ResolveNative()
        {
            GameObject native = PrefabManager.Instance.GetPrefab(NativeBall);
            Projectile shot = native ? native.GetComponent<Projectile>() : null;
            // Collects the non-null prefabs of the projectile's hit effects. Any missing link
            // yields an empty array, so both lookups below return null.
            GameObject[] effects = shot != null && shot.m_hitEffects != null && shot.m_hitEffects.m_effectPrefabs != null
                ? shot.m_hitEffects.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab).ToArray() : new GameObject[0];
            // The first hit-effect prefab with a particle system, inactive children included,
            // becomes the splash visual; the first with a ZSFX becomes the splash sound.
            SplashVfx = effects.FirstOrDefault(g => g.GetComponentInChildren<ParticleSystem>(true));
            SplashSfx = effects.FirstOrDefault(g => g.GetComponentInChildren<ZSFX>(true));
            BallPrefab = PrefabManager.Instance.GetPrefab(NativeBall);
        }

        /// <summary>One step weaker on the vanilla ladder: Immune, VeryResistant,
        /// Resistant, SlightlyResistant, Normal, SlightlyWeak, Weak, VeryWeak.</summary>
        internal static HitData.DamageModifier Lower(HitData.DamageModifier m)
        {
            // Example: Resistant becomes SlightlyResistant. VeryWeak and any other value, such as
            // Ignore, come back unchanged, so repeated lowering stops at VeryWeak.
            switch (m)
            {
                case HitData.DamageModifier.Immune: return HitData.DamageModifier.VeryResistant;
                case HitData.DamageModifier.VeryResistant: return HitData.DamageModifier.Resistant;
                case HitData.DamageModifier.Resistant: return HitData.DamageModifier.SlightlyResistant;
                case HitData.DamageModifier.SlightlyResistant: return HitData.DamageModifier.Normal;
                case HitData.DamageModifier.Normal: return HitData.DamageModifier.SlightlyWeak;
                case HitData.DamageModifier.SlightlyWeak: return HitData.DamageModifier.Weak;
                case HitData.DamageModifier.Weak: return HitData.DamageModifier.VeryWeak;
                default: return m;
            }
        }

        internal static void Lower(ref HitData.DamageModifiers mods)
        {
            // Only these three fields change; every other field of mods keeps its value.
            mods.m_blunt = Lower(mods.m_blunt);
            mods.m_slash = Lower(mods.m_slash);
            mods.m_pierce = Lower(mods.m_pierce);
        }

        /// <summary>
        /// __instance and __result are Harmony's injected names for the target object and the
        /// return value; ref lets the postfix replace the modifiers the caller receives.
        /// </summary>
        private static void Weaken(Character __instance, ref HitData.DamageModifiers __result)
        {
            // Cheap checks come first: nothing happens while CorrosiveRains.Statused is zero, and
            // players are never weakened.
            if (CorrosiveRains.Statused == 0 || !__instance || __instance is Player) return;
            SEMan man = __instance.GetSEMan();
            // The weak status is the only signal here; whether a creature stands in the rain is
            // decided wherever that status is added.
            if (man == null || !man.HaveStatusEffect(WeakHash)) return;
            Lower(ref __result);
            Weakenings++;
        }

        /// <summary>
        /// The same test guards CorrosiveRainWeakStatus.CanAdd: living, untamed, non-player
        /// characters outside the Players faction.
        /// </summary>
        internal static bool CanAffect(Character c)
        {
            return c && !(c is Player) && !c.IsDead() && !c.IsTamed() && c.GetFaction() != Character.Faction.Players;
        }

        /// <summary>
        /// The area is a vertical band plus a horizontal circle. Example: center y 10, radius 8,
        /// and a creature at y 15, 8.4 m away horizontally, with GetRadius 1. Height 5 lies within
        /// -6..12, and 8.4 &lt;= 8 + 0.5, so it is covered.
        /// </summary>
        internal static bool Covers(Vector3 center, float radius, Character c)
        {
            Vector3 pos = c.transform.position;
            float height = pos.y - center.y;
            if (height < -Below || height > AreaTop) return false;
            // Moving the position to the center's height makes the distance purely horizontal.
            pos.y = center.y;
            return Vector3.Distance(pos, center) <= radius + c.GetRadius() * 0.5f;
        }

        private static bool Local(Player p)
        {
            // True only for a living local player who is not teleporting or in a cutscene, while a
            // network instance exists.
            return p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene();
        }

        internal static bool TryCast(Player player)
        {
            // Refuses silently before Register finishes, for any player other than the local one,
            // or with no network instance.
            if (!Ready || !player || player != Player.m_localPlayer || !ZNet.instance) return false;
            // These refusals are logged but not shown to the player.
            if (!Local(player) || player.IsAttached() || player.InPlaceMode())
            {
                Plugin.instance.InfoLog("CORROSIVE_RAIN_REFUSED dead=" + player.IsDead() + " teleporting=" + player.IsTeleporting() + " cutscene=" + player.InCutscene() + " attached=" + player.IsAttached());
                return false;
            }
            // A different local player object, such as after changing character, starts with no
            // cooldown.
            if (lastCaster != player) { lastCaster = player; NextCast = 0f; }
            if (Time.time < NextCast)
            {
                MagicSystem.Say(player, "Corrosive Rain recarregando: " + (NextCast - Time.time).ToString("0") + "s");
                return false;
            }
            float stamina = Stamina.Value;
            // A stamina cost of 0 skips both the check and the spend.
            if (stamina > 0f && !player.HaveStamina(stamina))
            {
                MagicSystem.Say(player, "Estamina insuficiente para Corrosive Rain.");
                return false;
            }
            if (stamina > 0f) player.UseStamina(stamina);
            // Casting while a rain already runs restarts it: Owner and the start, end and
            // next-cast times are overwritten.
            Owner = player;
            StartedAt = Time.time;
            EndsAt = Time.time + Duration.Value;
            NextCast = Time.time + Cooldown.Value;
            ++CastCount;
            LastStopReason = "";
            ZDO data = NetworkMagic.Data(player);
            if (data != null && data.IsOwner())
            {
                // The end time is in network ticks, 10,000,000 per second, so Duration 30 adds
                // 300,000,000. Only the data owner writes it.
                data.Set(UntilKey, ZNet.instance.GetTime().Ticks + (long)(Duration.Value * TimeSpan.TicksPerSecond));
                data.Set(RadiusKey, Radius.Value);
            }
            SEMan man = player.GetSEMan();
            // Removes any existing status first, so the new one starts a fresh timer.
            if (man.HaveStatusEffect(StatusHash)) man.RemoveStatusEffect(StatusHash, true);
            StatusEffect effect = man.AddStatusEffect(StatusHash, true, 0, 0f, -1);
            if (effect)
            {
                // The added instance gets the current Duration, because the registered template
                // kept the value read at registration.
                effect.m_ttl = Duration.Value;
                effect.ResetTime();
            }
            // Runs after Owner and the status are set, so it sees the new rain.
            CorrosiveRains.Refresh();
            Vector3 at = player.transform.position;
            PlayCast(at);
            // The burst plays locally first, then the cast position is sent to other clients.
            NetworkMagic.CorrosiveRainCast(player, at);
            MagicSystem.Say(player, "Corrosive Rain: criaturas na chuva ficam mais fracas contra impacto, corte e perfuracao.");
            Plugin.instance.InfoLog("CORROSIVE_RAIN_START stamina=" + stamina + " cooldown=" + Cooldown.Value + " duration=" + Duration.Value + " radius=" + Radius.Value);
            return true;
        }

        /// <summary>
        /// Empty while a rain runs; holds the reason given to the last Stop.
        /// </summary>
        internal static string LastStopReason = "";

        internal static void Stop(string reason)
        {
            // Owner is cleared before any cleanup, so a second Stop, even one triggered from
            // inside this block, returns at once.
            if (!Owner) return;
            Player player = Owner;
            Owner = null;
            LastStopReason = reason;
            try
            {
                // The stored player may already be destroyed; in that case only Refresh runs.
                if (player)
                {
                    SEMan man = player.GetSEMan();
                    if (man != null && man.HaveStatusEffect(StatusHash)) man.RemoveStatusEffect(StatusHash, true);
                    ZDO data = NetworkMagic.Data(player);
                    // A zero end time on the network data tells other clients the rain is over.
                    if (data != null && data.IsOwner()) data.Set(UntilKey, 0L);
                    // There is no end burst when the scene shuts down, on logout or when the local
                    // player is gone; death, duration and other reasons do play it.
                    if (reason != "scene shutdown" && reason != "logout" && reason != "player lost")
                    {
                        Vector3 end = player.transform.position;
                        PlayEnd(end);
                        NetworkMagic.CorrosiveRainEnd(player, end);
                    }
                }
                CorrosiveRains.Refresh();
            }
            catch (Exception e) { Plugin.instance.ErrorLog("CORROSIVE_RAIN_STOP_PARTIAL " + e.Message); }
            // Logged even when cleanup threw, because the catch swallows the exception.
            Plugin.instance.InfoLog("CORROSIVE_RAIN_STOP reason=" + reason + " rained=" + (Time.time - StartedAt).ToString("0.0") + "s");
        }

        private static void Logout()
        {
            Stop("logout");
        }

        /// <summary>
        /// Checks the stop conditions in order, so a dead player whose time has also run out stops
        /// with reason "death".
        /// </summary>
        internal static void Tick()
        {
            if (Owner)
            {
                Player player = Owner;
                if (player != Player.m_localPlayer || !ZNet.instance)
                    Stop("player lost");
                else if (player.IsDead())
                    Stop("death");
                else if (Time.time >= EndsAt)
                    Stop("duration");
            }
            // Runs on every call, whether or not this client owns a rain.
            CorrosiveRains.Tick();
        }

        internal static void PlayCast(Vector3 at)
        {
            // With NetworkMagic.Graphics false nothing plays, and the counter counts only bursts
            // actually played.
            if (!NetworkMagic.Graphics) return;
            ++CastVisuals;
            CorrosiveRainBurst.Play(at, CastStage);
        }

        internal static void PlayEnd(Vector3 at)
        {
            if (!NetworkMagic.Graphics) return;
            ++EndVisuals;
            CorrosiveRainBurst.Play(at, EndStage);
        }

        internal static void Clear()
        {
            // The reason "scene shutdown" skips the end burst.
            Stop("scene shutdown");
            CorrosiveRains.Clear();
        }

        internal static ItemDrop.ItemData Give(Player player)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
            // Takes the item data from the registered prefab through Clone and points m_dropPrefab
            // back at that prefab, so the rune drops as itself.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // When the inventory is full, the item is not added and null is returned, so the
            // console command shows no confirmation.
            if (!player.GetInventory().AddItem(item))
            {
                MagicSystem.Say(player, "Inventario cheio.");
                return null;
            }
            return item;
        }

        private sealed class Command : ConsoleCommand
        {
            public override string Name { get { return "rentenix_corrosive"; } }
            public override string Help { get { return "Entrega a runa Corrosive Rain."; } }
            public override void Run(string[] args)
            {
                // Needs a local player and a network instance; the confirmation appears only when
                // Give returned the item.
                if (Player.m_localPlayer && ZNet.instance && CorrosiveRain.Give(Player.m_localPlayer) != null)
                    MagicSystem.Say(Player.m_localPlayer, "Runa de Corrosive Rain recebida. Arraste para a hotbar.");
            }
        }
    }

    public sealed class CorrosiveRainStatus : StatusEffect
    {
    }

    public sealed class CorrosiveRainWeakStatus : StatusEffect
    {
        public override bool CanAdd(Character character)
        {
            // Refuses the weak status for players, dead or tamed characters and the Players
            // faction before the base checks run.
            return CorrosiveRain.CanAffect(character) && base.CanAdd(character);
        }
    }

    /// <summary>Burst visual de uma etapa da Corrosive Rain: toca o som e o
    /// preset da etapa; no cast sem preset, sobe a bola nativa.</summary>
    internal sealed class CorrosiveRainBurst : MonoBehaviour
    {
        private string stage;

        /// <summary>
        /// Each burst is a new object that destroys itself in Start after starting its effects.
        /// </summary>
        internal static void Play(Vector3 point, string stage)
        {
            GameObject obj = new GameObject("AncientRunes_" + stage);
            obj.transform.position = point;
            // stage is set right after AddComponent, before Unity calls Start, so Start always
            // sees it.
            obj.AddComponent<CorrosiveRainBurst>().stage = stage;
        }

        private void Start()
        {
            Vector3 at = transform.position;
            bool isCast = stage == CorrosiveRain.CastStage;
            // For sound, a configured override wins; otherwise only the cast stage falls back to
            // the native splash sound.
            if (RuneAudio.HasOverride(stage)) RuneAudio.Play(stage, at, null);
            else if (isCast) IceBreath.PlayNativeSfx(CorrosiveRain.SplashSfx, at, null, false);
            // When no preset plays for the cast stage, a rising ball is spawned as a separate
            // object, so it outlives this burst.
            if (!PresetVfx.CombustionPreset.Play(at, stage) && isCast)
                new GameObject("AncientRunes_CorrosiveRainBall") { transform = { position = at } }.AddComponent<CorrosiveRainBall>();
            Destroy(gameObject);
        }
    }

    /// <summary>Bola visual da Corrosive Rain: a bola nativa do projetil sobe
    /// do pe do jogador ate a altura da nuvem.</summary>
    internal sealed class CorrosiveRainBall : MonoBehaviour
    {
        private GameObject ball;
        private Vector3 from, to;
        private float started, seconds;
        private bool done;
        /// <summary>
        /// Top height of the most recent ball, written in Start.
        /// </summary>
        internal static float LastTop;
        /// <summary>
        /// Shrinks the copied projectile; the Hierarchy scaling mode set below makes its particles
        /// shrink with it.
        /// </summary>
        internal const float Scale = 0.7f;

        internal bool Arrived { get { return done; } }

        private void Start()
        {
            // The ball rises from 1.2 m above the spawn point to CloudHeight above it: with the
            // default 7 m, that is 5.8 m in 0.9 s.
            from = transform.position + Vector3.up * 1.2f;
            to = transform.position + Vector3.up * CorrosiveRain.CloudHeight.Value;
            LastTop = to.y;
            seconds = 0.9f;
            started = Time.time;
            ++CorrosiveRain.Balls;
            ball = IceBreath.NativeCopy(CorrosiveRain.BallPrefab, transform);
            // The holder moves to the start point, and the ball sits at the holder's local origin,
            // so it follows the holder.
            transform.position = from;
            if (ball)
            {
                ball.name = "AncientRunes_NativePoisonBall";
                ball.transform.localPosition = Vector3.zero;
                ball.transform.localScale = Vector3.one * Scale;
                foreach (var particle in ball.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var m = particle.main;
                    // Hierarchy mode applies the parent scale to the particles, so they match the
                    // 0.7 scale.
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // Points the copy's forward axis straight up, along the direction of travel.
                ball.transform.rotation = Quaternion.LookRotation(Vector3.up);
                ball.SetActive(true);
                // Starts every particle system, including those on inactive children.
                foreach (var particle in ball.GetComponentsInChildren<ParticleSystem>(true)) particle.Play();
            }
        }

        private void Update()
        {
            // done keeps the ball frozen at the top while the remaining particles fade.
            if (done) return;
            // Normalized time runs 0..1 over 0.9 s and is eased by smoothstep t*t*(3-2t): at t
            // 0.25 the ball has covered 0.156 of the way, and at 0.5 exactly half.
            float t = Mathf.Clamp01((Time.time - started) / seconds);
            transform.position = Vector3.Lerp(from, to, t * t * (3f - 2f * t));
            // On arrival the mesh hides at once and the emitters stop while live particles finish;
            // the object is destroyed 2.5 s later.
            if (t >= 1f)
            {
                done = true;
                if (ball)
                {
                    foreach (var r in ball.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
                    foreach (var particle in ball.GetComponentsInChildren<ParticleSystem>(true)) particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                Destroy(gameObject, 2.5f);
            }
        }
    }
}
