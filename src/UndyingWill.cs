/*
 * Implements a passive rune: when a hit the local player survives leaves health at or below a
 * configured share of max health, a timed status begins, and during it every incoming hit is
 * cancelled and turned into healing. A Harmony prefix on Character.ApplyDamage does the conversion
 * while the status is present. A postfix checks health after each hit and calls TryTrigger, which
 * is gated by cooldown, hotbar binding and optional stamina. The status writes its end time into
 * the player's ZDO, so every client's fire tracker can attach a looping blue flame to active
 * players, while one-shot bursts mark the trigger and each heal. Register must run after vanilla
 * prefabs exist, since TryTrigger refuses until it sets Ready.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    // Runa passiva: nao conjura nada. Quando o jogador sofre um golpe que deixa a vida em 30% ou
    // menos, todo dano que ele receber pelos proximos segundos e convertido em cura na mesma
    // proporcao (1 de dano = 1 de cura).
    internal static class UndyingWill
    {
        internal const string RuneName   = "RenteNix_UndyingWillRune";
        internal const string StatusName = "RenteNix_UndyingWill";
        internal const string TriggerStage = "UndyingWillTrigger";
        internal const string ActiveStage = "UndyingWillActive";
        internal const string HealStage = "UndyingWillHeal";
        /// <summary>
        /// ZDO key for the end of the active window, in ZNet time ticks; 0 means no window.
        /// </summary>
        internal const string UntilKey = "AncientRunes.undying.until";
        // Fogo azul nativo do Valheim.
        internal const string NativeBlueFire = "vfx_Burning_blue";

        /// <summary>
        /// Bound in Initialize; each is admin-only and clamped to the range given there.
        /// </summary>
        internal static ConfigEntry<float> HealthThreshold;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> HealPerDamage;
        internal static ConfigEntry<float> Stamina;

        /// <summary>
        /// Set only at the end of Register, once the item, status and blue fire lookup are in
        /// place.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Time.time at which the cooldown ends; 0 means ready, and SyncOwner resets it to 0.
        /// </summary>
        internal static float NextTrigger;
        /// <summary>
        /// Triggers, Conversions, TriggerVisuals and HealVisuals are raised in TryTrigger, Convert,
        /// PlayTrigger and PlayHeal respectively.
        /// </summary>
        internal static int Triggers, Conversions, TriggerVisuals, HealVisuals;
        internal static float HealedTotal;
        // O hit convertido ainda chega no Postfix depois de Convert ter retornado false.
        // Guardamos sua referencia para que ele nao dispare a runa.
        internal static HitData LastConverted;

        /// <summary>
        /// Recomputed on each access from StatusName, so it always matches the name Register gives
        /// the status.
        /// </summary>
        internal static int StatusHash => StatusName.GetStableHashCode();

        /// <summary>
        /// Binds settings, defers Register until vanilla prefabs exist, adds the console command,
        /// then installs the prefix and postfix on ApplyDamage.
        /// </summary>
        internal static void Initialize(Plugin p, Harmony h)
        {
            HealthThreshold = Bind(p, "HealthThreshold", 0.3f, 0.05f, 0.9f,
                "Fracao da vida maxima que dispara a runa (0,3 = 30%). Dispara quando um golpe " +
                "que voce sobrevive deixa a vida nesse valor ou abaixo.");
            Duration        = Bind(p, "Duration", 6f, 1f, 30f,
                "Duracao do Undying Will em segundos: todo dano recebido vira cura.");
            Cooldown        = Bind(p, "Cooldown", 180f, 0f, 1800f,
                "Recarga em segundos, contada a partir do disparo.");
            HealPerDamage   = Bind(p, "HealPerDamage", 1f, 0.1f, 3f,
                "Cura por ponto de dano convertido. 1 = o dano exato vira cura (10 de dano = 10 de cura).");
            Stamina         = Bind(p, "Stamina", 0f, 0f, 100f,
                "Custo de estamina no disparo. 0 = gratis. Sem estamina suficiente a runa nao dispara.");
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new Command());
            // Priority.First puts Convert ahead of other prefixes on ApplyDamage; when it returns
            // false the original is skipped but the postfix still runs, which is why LastConverted
            // is kept.
            h.Patch(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage)),
                prefix:   new HarmonyMethod(typeof(UndyingWill), nameof(Convert)) { priority = Priority.First },
                postfix:  new HarmonyMethod(typeof(UndyingWill), nameof(AfterDamage)));
        }

        /// <summary>
        /// Every setting lands in the "UndyingWill" section with a range check, so for example
        /// HealthThreshold accepts 0.05 to 0.9 with 0.3 as default.
        /// </summary>
        private static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
            => p.Config.Bind("UndyingWill", key, value, new ConfigDescription(
                help, new AcceptableValueRange<float>(min, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// Runs once. It builds the item from a Stone clone, draws the icon and registers the item,
        /// throwing if registration fails. It then adds the status, looks up the blue fire, sets
        /// Ready and unsubscribes itself.
        /// </summary>
        private static void Register()
        {
            var item = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Undying Will",
                Description = "Runa passiva: funciona enquanto estiver vinculada na barra de runas. " +
                    "Quando um golpe deixa sua vida em 30% ou menos, todo dano recebido vira cura por " +
                    "alguns segundos. Um golpe forte o bastante ainda mata.",
            });
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.2f;
            shared.m_teleportable = true;
            // Icone gerado: um olho de chama azul, alinhado com o fogo azul com que a runa queima.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float r = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f));
                    // t maps row 10 to 0 and row 54 to 1, and rise is -1 outside that range, so
                    // those rows get no flame. At y=32, t=0.5 gives rise = sin(0.475π)·13·0.725 ≈
                    // 9.4, a flame about 19 pixels wide, shifted by wob = sin(3.5)·1 ≈ -0.35.
                    float t = (y - 10f) / 44f;
                    float rise = (t < 0f || t > 1f) ? -1f
                        : Mathf.Sin(t * Mathf.PI * 0.95f) * 13f * (1f - t * 0.55f);
                    float wob = Mathf.Sin(t * 7f) * 2f * t;
                    float dx = Mathf.Abs(x - 32 - wob);
                    bool flame = rise > 0f && dx < rise;
                    // The bright core is the inner 45% of the flame width, and only where t < 0.75
                    // (rows below about 43).
                    bool core = rise > 0f && dx < rise * 0.45f && t < 0.75f;
                    bool ring = Mathf.Abs(r - 27f) < 1.6f;
                    bool pupil = Mathf.Pow((x - 32) / 5f, 2f) + Mathf.Pow((y - 22) / 4f, 2f) < 1f;
                    // The ternary order decides overlaps: outside the disc beats the ring, which
                    // beats the pupil, which beats the core, which beats the flame.
                    pixels[y * 64 + x] = r > 29.5f ? Color.clear
                        : ring ? new Color(0.35f, 0.8f, 1f)
                        : pupil ? new Color(0.55f, 0.08f, 0.10f)
                        : core ? new Color(0.85f, 0.97f, 1f)
                        : flame ? Color.Lerp(new Color(0.1f, 0.55f, 1f), new Color(0.15f, 0.25f, 0.9f), t)
                        : new Color(0.05f, 0.07f, 0.14f);
                }
            // Apply uploads the pixel array to the GPU; without it the sprite would show none of
            // these colours.
            tex.SetPixels(pixels);
            tex.Apply();
            Icon = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            shared.m_icons = new[] { Icon };
            if (!RuneRegistry.RegisterItem(item))
                throw new System.InvalidOperationException("Undying Will registration failed");

            // Named StatusName so its hash equals StatusHash. The m_ttl set here is replaced from
            // config in Setup and ResetTime anyway.
            var status = ScriptableObject.CreateInstance<UndyingWillStatus>();
            status.name = StatusName;
            status.m_name = "Undying Will";
            status.m_tooltip = "Todo dano recebido vira cura.";
            status.m_icon = Icon;
            status.m_ttl = Duration.Value;
            // Empty start and stop effects: the status plays nothing itself, and the visuals come
            // from the ZDO fire tracker and the bursts.
            status.m_startEffects = new EffectList();
            status.m_stopEffects = new EffectList();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));

            // Can be null; the log then reads "missing", and Fire and IgniteSound return early.
            BlueFire = PrefabManager.Instance.GetPrefab(NativeBlueFire);
            Ready = true;
            // Unsubscribing keeps later prefab-available events from registering the item and
            // status a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.instance.InfoLog("RENTENIX_UNDYING_WILL_REGISTERED blueFire=" +
                (BlueFire ? BlueFire.name : "missing"));
        }

        /// <summary>
        /// DateTime ticks are 100 ns, so one second is 1e7 ticks, which is the scale Write uses.
        /// The value is 0 while no ZNet exists.
        /// </summary>
        internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L;
        /// <summary>
        /// Reads only the local status manager, so it is meaningful only for the player this client
        /// owns.
        /// </summary>
        internal static bool Active(Player p) => p && p.GetSEMan().HaveStatusEffect(StatusHash);

        // True while a ZDO timestamp still marks the Undying Will active. Clients never run the
        // owner status locally, so this is the only active test every client can share.
        internal static bool ActiveFromZdo(Character c)
        {
            // A missing ZDO or a stored 0 returns false, as does any end time already passed.
            var z = NetworkMagic.Data(c);
            return z != null && z.GetLong(UntilKey, 0L) > Now;
        }

        // Passiva: so conta quando esta vinculada e disponivel. Uso manual nao existe.
        internal static bool Slotted(Player p) => p && p == Player.m_localPlayer
            && RuneHotbar.BoundAndAvailable(p, RuneName);

        // Cooldown e por personagem; a entrada guarda de quem e e zera quando outro loga.
        private static Player lastOwner;
        /// <summary>
        /// Keyed on the Player object, so a new character or a respawned player object starts with
        /// no cooldown.
        /// </summary>
        private static void SyncOwner(Player p)
        {
            if (p != lastOwner) { lastOwner = p; NextTrigger = 0f; }
        }

        /// <summary>
        /// Example: NextTrigger 200 and Time.time 150 give 50; once time passes NextTrigger it
        /// stays 0.
        /// </summary>
        internal static float CooldownLeft => Mathf.Max(0f, NextTrigger - Time.time);

        /// <summary>
        /// Shows the active time left rounded up (2.1 s left shows "ATIVA 3s"), otherwise the
        /// cooldown rounded up or "Pronta".
        /// </summary>
        internal static string SlotLabel(Player p)
        {
            if (!p) return "";
            SyncOwner(p);
            if (Active(p))
            {
                var s = p.GetSEMan().GetStatusEffect(StatusHash);
                return "ATIVA " + Mathf.CeilToInt(s ? s.GetRemaningTime() : 0f) + "s";
            }
            return CooldownLeft > 0f ? Mathf.CeilToInt(CooldownLeft) + "s" : "Pronta";
        }

        // Passiva: o slot aperta-e-conjura vira dica. Disparo real so pelo gatilho de dano.
        internal static bool TryCast(Player player)
        {
            // Always returns false: pressing the slot only shows a hint about the rune's state and
            // never triggers it.
            if (!player || player != Player.m_localPlayer) return false;
            SyncOwner(player);
            string state = Active(player) ? "ativa agora"
                : CooldownLeft > 0f ? "recarregando: " + CooldownLeft.ToString("0") + "s" : "pronta";
            MagicSystem.Say(player, Slotted(player)
                ? "Undying Will e passiva (" + state + "): dispara sozinha quando sua vida cai a " +
                  Mathf.RoundToInt(HealthThreshold.Value * 100f) + "% ou menos."
                : "Undying Will e passiva: vincule-a na barra de runas para que funcione.");
            return false;
        }

        // Last refusal reason of TryTrigger. "" = the last attempt succeeded.
        internal static string LastRefusal = "";

        /// <summary>
        /// Only the local player, and only when NetworkMagic.Owned reports ownership; other
        /// characters pass through both patches untouched.
        /// </summary>
        private static bool Owner(Character c, out Player p)
        {
            p = c as Player;
            return p && p == Player.m_localPlayer && NetworkMagic.Owned(p);
        }

        // Prefix: com a runa ativa, o objetivo nao recebe dano algum. A vida sobe na mesma
        // quantidade do dano (HealPerDamage 1:1). Sem a runa ativa, o dano passa intacto.
        private static bool Convert(Character __instance, HitData hit)
        {
            // Returning true lets ApplyDamage run normally for null hits, other characters, and
            // players who are dead, teleporting, in a cutscene or debug flying.
            if (hit == null || !Owner(__instance, out var p) || p.IsDead()
                || p.IsTeleporting() || p.InCutscene() || p.IsDebugFlying()) return true;
            if (!Active(p)) return true;
            // Scaled by Game.m_localDamgeTakenRate so the heal tracks the damage actually taken.
            // Example: 40 damage at rate 1 with HealPerDamage 0.5 heals 20.
            float dmg = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
            // Recorded before the small-damage check, so AfterDamage also skips a swallowed tiny
            // hit.
            LastConverted = hit;
            // Hits of 0.1 or less are cancelled with no heal, counter change or effect.
            if (dmg <= 0.1f) return false;
            float heal = dmg * HealPerDamage.Value;
            p.Heal(heal, true);
            Conversions++;
            HealedTotal += heal;
            // So do jogador dono: efeito de cura local e enviado aos outros.
            var at = p.GetCenterPoint();
            // The heal effect plays locally and is also sent out through NetworkMagic for other
            // clients.
            PlayHeal(at);
            NetworkMagic.UndyingHeal(p, at);
            // Skipping ApplyDamage means health never drops while the window is active.
            return false;
        }

        // Postfix depois do dano: se a vida caiu para 30% ou menos, dispara a runa. Dano seguido
        // por cura no mesmo ApplyDamage nao gera dupla contagem (ja vira cura no Prefix).
        private static void AfterDamage(Character __instance, HitData hit)
        {
            // The reference check drops the hit Convert already cancelled. Otherwise it triggers
            // only for a living owner with 0 < hp ≤ max × threshold; with max 100 and threshold
            // 0.3, hp 30 triggers and hp 31 does not.
            if (hit == null || hit == LastConverted
                || !Owner(__instance, out var p) || p.IsDead()) return;
            float max = p.GetMaxHealth(), hp = p.GetHealth();
            if (max <= 0f || hp <= 0f || hp > max * HealthThreshold.Value) return;
            TryTrigger(p, "damage");
        }

        /// <summary>
        /// Checks run in a fixed order, and LastRefusal names the first one that fails. A rune that
        /// is not yet registered and one already running both report "active".
        /// </summary>
        internal static bool TryTrigger(Player p, string reason)
        {
            SyncOwner(p);
            if (!Ready || Active(p))
            {
                LastRefusal = "active";
                return false;
            }
            if (Time.time < NextTrigger)
            {
                LastRefusal = "cooldown";
                return false;
            }
            if (!Slotted(p))
            {
                LastRefusal = "not slotted";
                return false;
            }
            // Stamina is checked only when a cost is set, and is spent before the status is added.
            if (Stamina.Value > 0f && !p.HaveStamina(Stamina.Value))
            {
                LastRefusal = "stamina";
                return false;
            }
            if (Stamina.Value > 0f) p.UseStamina(Stamina.Value);
            p.GetSEMan().AddStatusEffect(StatusHash, true, 0, 0f, -1);
            // Re-checked because AddStatusEffect can add nothing, for example when CanAdd refuses.
            if (!Active(p))
            {
                // Without this a "triggered" player takes normal damage and only the logs show it.
                LastRefusal = "status";
                return false;
            }
            // The cooldown counts from the trigger: with Cooldown 180 and Duration 6, the next
            // trigger is possible 174 s after the window ends.
            NextTrigger = Time.time + Cooldown.Value;
            Triggers++;
            LastRefusal = "";
            var at = p.GetCenterPoint();
            PlayTrigger(at);
            NetworkMagic.UndyingTrigger(p, at);
            MagicSystem.Say(p, "Undying Will! Todo dano vira cura por " + Duration.Value.ToString("0.#") + "s.");
            Plugin.instance.InfoLog("UNDYING_WILL_TRIGGER reason=" + reason + " health=" +
                p.GetHealth().ToString("0.0") + "/" + p.GetMaxHealth().ToString("0.0") +
                " seconds=" + Duration.Value.ToString());
            return true;
        }

        // Shares the end of the active window with every client through the player's ZDO.
        internal static void WriteZdo(Player p, long until)
        {
            // Only the owner writes; on any other client the call does nothing.
            var z = NetworkMagic.Data(p);
            if (z != null && NetworkMagic.Owned(p)) z.Set(UntilKey, until);
        }

        internal static void PlayTrigger(Vector3 at)
        {
            // With graphics off nothing spawns and the visual counters stay unchanged.
            if (!NetworkMagic.Graphics) return;
            TriggerVisuals++;
            UndyingWillBurst.Play(at, TriggerStage);
        }

        internal static void PlayHeal(Vector3 at)
        {
            if (!NetworkMagic.Graphics) return;
            HealVisuals++;
            UndyingWillBurst.Play(at, HealStage);
        }

        /// <summary>
        /// Meant to be called repeatedly. It drives the fire tracker and clears this player's stale
        /// end time.
        /// </summary>
        internal static void Tick()
        {
            UndyingFireTracker.Tick();
            // The tracker cannot tell "never active" from "just expired", so the clock's own
            // owner clears the expired timestamp.
            var p = Player.m_localPlayer;
            // Writes only when the stored value is nonzero, so an idle player's ZDO is not
            // rewritten on every tick.
            if (p && NetworkMagic.Owned(p) && !Active(p)
                && NetworkMagic.Data(p) is { } z && z.GetLong(UntilKey, 0L) != 0L)
                WriteZdo(p, 0L);
        }

        /// <summary>
        /// Removes all fire holders and forgets the converted hit.
        /// </summary>
        internal static void Clear()
        {
            UndyingFireTracker.Clear();
            LastConverted = null;
        }

        private sealed class Command : ConsoleCommand
        {
            public override string Name => "rentenix_undying";
            public override string Help => "Entrega a runa Undying Will (passiva).";
            /// <summary>
            /// Gives the rune only with a local player and a running ZNet. The success message
            /// appears only when Give returns an item; Give reports a full inventory itself.
            /// </summary>
            public override void Run(string[] args)
            {
                if (Player.m_localPlayer && ZNet.instance && Give(Player.m_localPlayer) != null)
                    MagicSystem.Say(Player.m_localPlayer,
                        "Runa de Undying Will recebida. Coloque-a numa bolsa e vincule na barra de runas.");
            }
        }

        internal static UnityEngine.Sprite Icon;
        // Native blue Valheim fire.
        internal static GameObject BlueFire;

        // Clona o item do prefab registrado e o coloca no inventario do jogador.
        internal static ItemDrop.ItemData Give(Player player)
        {
            // Expects the rune prefab to be registered already. Cloning gives the player an item
            // separate from the prefab's own data, and m_dropPrefab points back to the prefab.
            var prefab = PrefabManager.Instance.GetPrefab(RuneName);
            var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(data))
            {
                MagicSystem.Say(player, "Inventario cheio.");
                return null;
            }
            return data;
        }
    }

    // A duracao vem da config em Setup e em ResetTime; o fim do efeito e gravado no ZDO.
    public sealed class UndyingWillStatus : StatusEffect
    {
        /// <summary>
        /// Limits the status to players, which is what TryTrigger's post-add Active check relies
        /// on.
        /// </summary>
        public override bool CanAdd(Character character) => character is Player && base.CanAdd(character);
        /// <summary>
        /// Reading Duration here means config changes apply from the next activation; the end time
        /// is then published.
        /// </summary>
        public override void Setup(Character character) { m_ttl = UndyingWill.Duration.Value; base.Setup(character); Write(); }
        public override void ResetTime() { m_ttl = UndyingWill.Duration.Value; base.ResetTime(); Write(); }
        /// <summary>
        /// Publishes 0 so all clients' trackers drop the fire.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            if (m_character is Player p) UndyingWill.WriteZdo(p, 0L);
        }
        private void Write()
        {
            // m_time counts up to m_ttl, so the remaining time is what is left of that.
            if (m_character is Player p) UndyingWill.WriteZdo(p, UndyingWill.Now + (long)((m_ttl - m_time) * System.TimeSpan.TicksPerSecond));
        }
    }

    // Follows every player's ZDO timestamp: the fire starts while it marks the status active
    // and ends with it.
    internal static class UndyingFireTracker
    {
        /// <summary>
        /// Maps each tracked player to a fire holder; a null value means tracked but not drawn yet,
        /// for example while graphics are off.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> burning = new Dictionary<Player, GameObject>();
        private static float next;

        internal static int Count => burning.Count;
        internal static bool Tracked(Player p) => p && burning.ContainsKey(p);

        // Rate-capped to one check every 0.1 seconds.
        internal static void Tick()
        {
            // Without ZNet, for example after leaving a world, all fires are removed.
            if (!ZNet.instance)
            {
                if (burning.Count > 0) Clear();
                return;
            }
            if (Time.time < next) return;
            next = Time.time + 0.1f;
            // The first pass adds newly active players with a null holder. The second pass drops
            // ended, dead or destroyed players and creates any missing holders; ToArray allows
            // removal while iterating.
            foreach (var p in Player.GetAllPlayers())
                if (p && !burning.ContainsKey(p) && !p.IsDead() && UndyingWill.ActiveFromZdo(p))
                    burning[p] = null;
            foreach (var p in burning.Keys.ToArray())
            {
                var fx = burning[p];
                if (!p || p.IsDead() || !UndyingWill.ActiveFromZdo(p))
                {
                    if (fx) Object.Destroy(fx);
                    burning.Remove(p);
                    continue;
                }
                // An entry left null gets its holder on a later tick once graphics are enabled.
                if (!NetworkMagic.Graphics || fx) continue;
                // Parented with worldPositionStays false and then moved to the centre point, so
                // the flame follows the player.
                var h = new GameObject("AncientRunes_UndyingWillActiveHolder");
                h.transform.SetParent(p.transform, false);
                h.transform.position = p.GetCenterPoint();
                h.AddComponent<UndyingWillFire>().Target = p;
                burning[p] = h;
            }
        }

        internal static void Clear()
        {
            foreach (var fx in burning.Values)
                if (fx) Object.Destroy(fx);
            burning.Clear();
        }
    }

    // Persistent flame over the player: a custom stage when one exists, otherwise the
    // native Valheim blue fire.
    internal sealed class UndyingWillFire : MonoBehaviour
    {
        internal Player Target;
        private RuneStageVisual stage;
        private GameObject fire;

        internal bool HasNative => fire != null;

        private void Start()
        {
            // The custom stage visual is always attached, but the native fire is added only when
            // no custom preset exists for ActiveStage.
            stage = RuneStageVisual.Attach(transform, UndyingWill.ActiveStage);
            if (PresetVfx.CombustionPreset.HasCustom(UndyingWill.ActiveStage)) return;
            fire = UndyingWillDefault.Fire(transform, 1f);
        }
    }

    internal static class UndyingWillDefault
    {
        // Native blue fire, looping, parented to the given transform.
        internal static GameObject Fire(Transform parent, float scale)
        {
            // Returns null when the prefab is missing or the copy fails; the callers keep a null
            // reference and skip it.
            if (!UndyingWill.BlueFire) return null;
            var fire = EnergyWave.Copy(UndyingWill.BlueFire, parent, Vector3.zero, Quaternion.identity, scale, true);
            if (!fire) return null;
            fire.name = "AncientRunes_UndyingWillNative";
            // Looping with no stop action keeps it burning until it is stopped or destroyed.
            foreach (var ps in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
                // Keeps simulating even when off screen.
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            }
            fire.SetActive(true);
            foreach (var ps in fire.GetComponentsInChildren<ParticleSystem>())
                ps.Play(false);
            return fire;
        }

        // Ignite one-shot carried inside the blue fire prefab.
        internal static void IgniteSound(Vector3 at)
        {
            if (!UndyingWill.BlueFire) return;
            // Looks up a child by name; if it is absent, no sound plays.
            var ignite = UndyingWill.BlueFire.transform.Find("sfx_ui_player_firedamage_ignite");
            if (!ignite) return;
            var sfx = Object.Instantiate(ignite.gameObject, at, Quaternion.identity);
            sfx.SetActive(true);
            // The sound copy is destroyed after 4 s.
            Object.Destroy(sfx, 4f);
        }
    }

    // One-shot: a custom stage when one exists, otherwise the native Valheim blue fire.
    internal sealed class UndyingWillBurst : MonoBehaviour
    {
        private string stage;
        private float stopAt;
        private GameObject fx;

        /// <summary>
        /// Start runs on a later frame, after stage has been assigned here.
        /// </summary>
        internal static void Play(Vector3 point, string stage) => new GameObject("AncientRunes_" + stage)
        { transform = { position = point } }.AddComponent<UndyingWillBurst>().stage = stage;

        private void Start()
        {
            var at = transform.position;
            bool trig = stage == UndyingWill.TriggerStage;
            // Audio comes before the visual return, so a custom visual stage still plays its sound;
            // the native ignite only plays when no audio override exists.
            RuneAudioVoice voice = RuneAudio.Play(stage, at);
            if (trig && !voice && !RuneAudio.HasOverride(stage)) UndyingWillDefault.IgniteSound(at);
            // When a custom preset plays, this holder has nothing left to do and goes at once.
            if (PresetVfx.CombustionPreset.Play(at, stage))
            { Destroy(gameObject); return; }
            // The trigger burst is larger and longer than a heal: scale 1.3, emits for 0.6 s and
            // lives 2.5 s, against 0.7, 0.25 s and 1.5 s.
            fx = UndyingWillDefault.Fire(transform, trig ? 1.3f : 0.7f);
            stopAt = Time.time + (trig ? 0.6f : 0.25f);
            Destroy(gameObject, trig ? 2.5f : 1.5f);
        }

        private void Update()
        {
            // Runs once, since stopAt becomes MaxValue. Emission stops and lights go out, while
            // particles already emitted fade out until the object is destroyed.
            if (fx && Time.time >= stopAt)
            {
                stopAt = float.MaxValue;
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>())
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                foreach (var l in fx.GetComponentsInChildren<Light>())
                    l.enabled = false;
            }
        }
    }
}
