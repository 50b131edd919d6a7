/*
 * Adds a healing spell, "Blessing of Nature", tied to a rune item. Initialize binds the admin-only
 * settings, queues Register for when vanilla prefabs load, and adds a console command that hands
 * out the rune. Register builds the rune item and draws its icon in code. Prepare runs lazily on
 * first use: it clones the healing status effect carried by the Greydwarf shaman's heal projectile
 * into a template, and keeps a stripped-down copy of that projectile as the cast visual. TryCast
 * checks the caster, cooldown and stamina, then sends a heal to every eligible target in range;
 * ApplyHeal applies the template to a single target.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class NatureBlessing
    {
        internal const string RuneName = "RenteNix_NatureBlessingRune";
        internal static ConfigEntry<float> Healing, Duration, Interval, Radius, Cost, Cooldown;
        /// <summary>
        /// NextCast is a Time.time timestamp, and lastPlayer lets TryCast clear it when the local
        /// player changes.
        /// </summary>
        internal static bool Ready; internal static float NextCast; internal static SE_Stats Native;
        private static SE_Stats template; private static GameObject visual, holder; private static Player lastPlayer;

        internal static void Initialize(Plugin host, Harmony harmony)
        {
            Healing = Bind(host, "TotalHealing", 20f, 0, 500, "Cura total distribuida durante o efeito, por aliado.");
            Duration = Bind(host, "Duration", 4f, 1, 60, "Duracao da cura em segundos.");
            Interval = Bind(host, "TickInterval", 1f, .1f, 5, "Intervalo desejado entre curas; ajustado para dividir a duracao em pulsos completos.");
            Radius = Bind(host, "Radius", 4.32f, 1f, 30, "Raio da bencao no momento da ativacao, em metros."); Cost = Bind(host, "ActivationStamina", 20f, 0, 200, "Estamina gasta na ativacao."); Cooldown = Bind(host, "Cooldown", 12f, 0, 120, "Recarga em segundos.");
            PrefabManager.OnVanillaPrefabsAvailable += Register; CommandManager.Instance.AddConsoleCommand(new Command());
        }
        private static ConfigEntry<float> Bind(Plugin host, string key, float value, float min, float max, string description)
        { return host.Config.Bind("BlessingOfNature", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true })); }

        private static void Register()
        {
            CustomItem item = new CustomItem(RuneName, "Stone", new ItemConfig { Name = "Runa de Blessing of Nature", Description = "Bencao do Elder: cura voce e aliados domesticados proximos ao longo do tempo." });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared; shared.m_itemType = ItemDrop.ItemData.ItemType.Material; shared.m_maxStackSize = 1; shared.m_maxQuality = 1; shared.m_weight = .2f;
            Texture2D sigil = new Texture2D(64, 64, TextureFormat.RGBA32, false); Color[] pixels = new Color[4096];
            // Pixels more than 29 from the centre are transparent. Inside that circle, a cross is
            // drawn in light cyan: a vertical bar with |x-32|<3 and y from 13 to 51, and a
            // horizontal bar with |y-32|<3 and x from 15 to 49. All other pixels are dark teal.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) { bool line = Math.Abs(x - 32) < 3 && y > 12 && y < 52 || Math.Abs(y - 32) < 3 && x > 14 && x < 50; pixels[y * 64 + x] = new Vector2(x - 32, y - 32).magnitude > 29 ? Color.clear : line ? new Color(.5f, 1, 1) : new Color(.07f, .18f, .2f); }
            sigil.SetPixels(pixels); sigil.Apply(); shared.m_icons = new[] { Sprite.Create(sigil, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
            // If registration throws, Ready stays false and Register stays subscribed. After a
            // success it unsubscribes, so the item is built only once.
            if (!RuneRegistry.RegisterItem(item)) throw new InvalidOperationException("Nature rune registration failed"); Ready = true; PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }
        internal static void Prepare()
        {
            // Once a template exists, later calls return immediately.
            if (template) return;
            Humanoid shaman = PrefabManager.Instance.GetPrefab("Greydwarf_Shaman").GetComponent<Humanoid>();
            // m_defaultItems is read through reflection. First throws if the shaman has no
            // "Greydwarf_shaman_heal" item.
            GameObject source = ((GameObject[])AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(shaman)).First(i => i.name == "Greydwarf_shaman_heal").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
            Aoe native = source.GetComponent<Aoe>(); Native = ObjectDB.instance.GetStatusEffect(native.m_statusEffect.GetStableHashCode()) as SE_Stats;
            // Native is assigned before this null check, so it can hold null when the exception is
            // thrown. The template is a separate copy, so changing it leaves the shaman's own
            // effect untouched.
            if (!Native) throw new InvalidOperationException("Shaman healing status missing"); template = UnityEngine.Object.Instantiate(Native); template.name = "RenteNix_NatureBlessing"; template.m_name = "Blessing of Nature"; template.m_icon = PrefabManager.Instance.GetPrefab(RuneName).GetComponent<ItemDrop>().m_itemData.GetIcon();
            // The holder is inactive and survives scene loads, so the visual stays hidden and is
            // not lost between worlds.
            holder = new GameObject("RenteNix_NatureTemplate"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); visual = UnityEngine.Object.Instantiate(source, holder.transform, false);
            // Scripts and colliders are stripped so that copies only render and cannot act as a
            // projectile.
            foreach (MonoBehaviour component in visual.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(component);
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            visual.SetActive(false); Plugin.instance.InfoLog("RENTENIX_NATURE_SOURCE " + source.name + " status=" + Native.name + " total=" + Native.m_healthOverTime + " ttl=" + Native.m_ttl + " interval=" + Native.m_healthOverTimeInterval);
        }
        internal static bool TryCast(Player player)
        { if (!player || player != Player.m_localPlayer || !ZNet.instance || player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.IsAttached() || player.InAttack() || player.IsStaggering() || player.IsDodgeInvincible()) return false; if (lastPlayer != player) { lastPlayer = player; NextCast = 0; } if (Time.time < NextCast || !player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Blessing of Nature recarregando ou estamina insuficiente."); return false; } Prepare(); VineSwarm.Stop(); RootCage.Cancel();
        int count = 0;
            // ToArray takes a snapshot, so heals cannot change the collection while it is being
            // looped over.
            foreach (Character target in Character.GetAllCharacters().ToArray())
            {
                if (!target || target.IsDead()) continue;
                bool ally = target == player;
                // Eligible targets are the caster, tamed creatures, and other players who have PvP
                // turned off.
                if (!ally && !target.IsTamed())
                {
                    Player targetPlayer = target as Player;
                    if (targetPlayer == null || targetPlayer.IsPVPEnabled()) continue;
                }
                if (Vector3.Distance(target.transform.position, player.transform.position) > Radius.Value) continue;
                NetworkMagic.Heal(player, target); count++;
            }
            // Stamina is charged and the cooldown starts only after the heals have been sent.
            PlayVisual(player.transform.position); NetworkMagic.NatureVisual(player, player.transform.position); player.UseStamina(Cost.Value); NextCast = Time.time + Cooldown.Value; Plugin.instance.InfoLog("RENTENIX_NATURE_CAST targets=" + count); return true;
        }

        internal static void ApplyHeal(Character target)
        {
            Prepare();
            // The interval is rounded so the duration splits into whole pulses. For example,
            // Duration 4 and Interval 1.5 gives 4/1.5≈2.67, which rounds to 3 pulses of about
            // 1.333 s each.
            int pulses = Mathf.Max(1, Mathf.RoundToInt(Duration.Value / Interval.Value));
            // The shared template is rewritten from config on every heal, so a changed setting
            // takes effect on the next heal.
            template.m_healthOverTime = Healing.Value;
            template.m_healthOverTimeDuration = Duration.Value;
            template.m_healthOverTimeInterval = Duration.Value / pulses;
            // The lifetime adds 0.05 s per pulse plus 0.1 s, so the last tick fits. With 4 pulses
            // over 4 s, ttl = 4.3.
            template.m_ttl = Duration.Value + pulses * .05f + .1f; template.m_healthUpFront = 0; template.m_healthPerTick = 0;
            // Any existing copy with the same name hash is removed first, so a repeat blessing
            // starts over.
            SEMan manager = target.GetSEMan(); manager.RemoveStatusEffect(template.NameHash(), false); manager.AddStatusEffect(template, false);
        }
        /// <summary>
        /// Scale is relative to the default radius of 4.32, so a radius of 8.64 doubles the size.
        /// The copy is destroyed after 3.5 s.
        /// </summary>
        internal static void PlayVisual(Vector3 point) { Prepare(); GameObject instance = UnityEngine.Object.Instantiate(visual, point, Quaternion.identity); instance.transform.localScale *= Radius.Value / 4.32f; instance.SetActive(true); UnityEngine.Object.Destroy(instance, 3.5f); }
        /// <summary>
        /// Returns null if the inventory rejects the cloned item.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player) { GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName); ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab; return player.GetInventory().AddItem(item) ? item : null; }

        private sealed class Command : ConsoleCommand
        {
            public override string Name => "rentenix_nature"; public override string Help => "Entrega a runa Blessing of Nature no laboratorio.";
            /// <summary>
            /// Does nothing unless a local player and network instance exist.
            /// </summary>
            public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance) NatureBlessing.Give(Player.m_localPlayer); }
        }
    }
}
