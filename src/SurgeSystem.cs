/*
 * Adds a stamina-costing rune item that, when used by the local player, speeds up running for a
 * configured time and shows the lightning aura. Config entries are bound in Initialize, which also
 * registers the console command and the Harmony patches. The item is built once vanilla prefabs
 * exist. The UseItem prefix routes rune use into TryCast, which fills the shared static state
 * (Owner, Aura, timers and the captured mode, multiplier and drain). The run-speed and run-drain
 * postfixes read that state, and Tick and Stop end it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class SurgeSystem
    {
        internal const string RuneName = "RenteNix_SurgeRune";
        internal static ConfigEntry<StaminaMode> Mode;
        internal static ConfigEntry<float> Duration, Cost, Multiplier, ExtraDrain, Cooldown;
        internal static bool Ready;
        internal static Player Owner;
        internal static float EndsAt, NextCast;
        internal static StaminaMode ActiveMode;
        internal static float ActiveMultiplier, ActiveDrain;
        internal static GameObject Aura;
        private static Player lastOwner;
        private static Plugin host;

        internal enum StaminaMode { ActivationOnly, AdditionalSprintDrain }
        /// <summary>
        /// The cast counts as running only while both an owner is set and the aura object is still
        /// alive; Unity's bool conversion is false for a destroyed object.
        /// </summary>
        internal static bool Active { get { return Owner != null && (bool)Aura; } }

        internal static void Initialize(Plugin plugin, Harmony harmony)
        {
            host = plugin;
            Mode = host.Config.Bind("Surge", "StaminaMode", StaminaMode.ActivationOnly, new ConfigDescription("ActivationOnly: custo inicial e corrida gratuita. AdditionalSprintDrain: custo inicial, corrida normal e gasto adicional enquanto corre. Alteracoes valem na proxima ativacao.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Duration = Bind("Duration", 10f, 1f, 60f, "Duracao em segundos, nos dois modos.");
            Cost = Bind("ActivationStamina", 20f, 0f, 200f, "Estamina gasta uma vez na ativacao, nos dois modos.");
            Multiplier = Bind("RunSpeedMultiplier", 1.8f, 1f, 4f, "Multiplicador da velocidade de corrida; nao altera caminhada.");
            ExtraDrain = Bind("AdditionalStaminaPerSecond", 6f, 0f, 50f, "Gasto adicional por segundo de corrida apenas no modo AdditionalSprintDrain.");
            Cooldown = Bind("Cooldown", 15f, 0f, 120f, "Recarga em segundos contada desde a ativacao; nao permite acumular efeitos.");
            // Registration waits for vanilla prefabs because the item is cloned from the "Stone"
            // prefab.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new SurgeCommand());
            harmony.Patch(AccessTools.Method(typeof(Humanoid), "UseItem"), prefix: new HarmonyMethod(typeof(SurgeSystem), nameof(UseRune)));
            harmony.Patch(AccessTools.Method(typeof(Player), "GetRunSpeedFactor"), postfix: new HarmonyMethod(typeof(SurgeSystem), nameof(Speed)));
            harmony.Patch(AccessTools.Method(typeof(SEMan), "ModifyRunStaminaDrain"), postfix: new HarmonyMethod(typeof(SurgeSystem), nameof(Drain)));
        }

        /// <summary>
        /// All surge numbers share the "Surge" section, are clamped to the given range and are
        /// marked admin-only.
        /// </summary>
        private static ConfigEntry<float> Bind(string key, float value, float min, float max, string description)
        {
            return host.Config.Bind("Surge", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private static void Register()
        {
            CustomItem item = new CustomItem(RuneName, "Stone", new ItemConfig { Name = "Runa de Eikthyr Surge", Description = "Envolve voce em eletricidade e acelera a corrida. Use na hotbar mantendo suas armas. Configure pelo F1." });
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material; shared.m_maxStackSize = 1; shared.m_maxQuality = 1; shared.m_weight = 0.2f;
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float d = new Vector2(x - 32, y - 32).magnitude;
                // Two slanted strokes form the icon's bolt, each centred at 20 or 34 plus half the
                // vertical distance from row 32 (integer division); at y=48 they are at x=28 and
                // x=42. "< 3" makes each stroke five pixels wide.
                bool bolt = Math.Abs(x - (20 + Math.Abs(y - 32) / 2)) < 3 || Math.Abs(x - (34 + Math.Abs(y - 32) / 2)) < 3;
                // Pixels more than 29 from the centre are transparent, giving a round icon. Bolt
                // pixels are cyan only between rows 15 and 49, and the rest is dark teal.
                pixels[y * 64 + x] = d > 29 ? Color.clear : bolt && y > 14 && y < 50 ? Color.cyan : new Color(.08f, .18f, .23f, 1f);
            }
            texture.SetPixels(pixels); texture.Apply();
            shared.m_icons = new[] { Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
            if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Surge rune registration failed");
            // Unsubscribing makes the handler run only once even if vanilla prefabs become
            // available again.
            Ready = true; PrefabManager.OnVanillaPrefabsAvailable -= Register;
            host.InfoLog("RENTENIX_SURGE_REGISTERED");
        }

        private static bool UseRune(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Returning true lets the original UseItem run for every item that is not the rune.
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != RuneName) return true;
            // A cast is attempted only for the local player using a rune that is actually in their
            // own inventory.
            if (__instance is Player player && player == Player.m_localPlayer && (inventory == null || inventory == player.GetInventory()) && player.GetInventory().ContainsItem(item)) TryCast(player);
            // The rune's normal use is always suppressed, even when the cast is refused.
            return false;
        }

        internal static bool TryCast(Player player)
        {
            if (!ZNet.instance) return false;
            if (player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.IsAttached() || player.InAttack() || player.IsDodgeInvincible() || player.IsStaggering()) return false;
            // When a different player casts, any aura from the previous one is stopped and the
            // cooldown is cleared so it does not carry over.
            if (lastOwner != player) { Stop(); NextCast = 0f; lastOwner = player; }
            if (Active || Time.time < NextCast) { player.Message(MessageHud.MessageType.Center, "Surge ativo ou recarregando."); return false; }
            if (!player.HaveStamina(Cost.Value)) { player.Message(MessageHud.MessageType.Center, "Estamina insuficiente para Surge."); return false; }
            Owner = player; ActiveMode = Mode.Value; ActiveMultiplier = Multiplier.Value; ActiveDrain = ExtraDrain.Value;
            // Cooldown runs from activation, not from the end. With Duration 10 and Cooldown 15, a
            // cast at t=100 ends at 110 and allows the next cast at 115. A cooldown shorter than
            // the duration still cannot stack, because Active blocks it.
            EndsAt = Time.time + Duration.Value; NextCast = Time.time + Cooldown.Value;
            Aura = new GameObject("RenteNix_SurgeAura"); Aura.transform.SetParent(player.transform, false); Aura.AddComponent<SurgeAura>();
            player.UseStamina(Cost.Value); player.Message(MessageHud.MessageType.Center, "Eikthyr Surge: " + Duration.Value.ToString("0") + "s");
            host.InfoLog("RENTENIX_SURGE_CAST mode=" + ActiveMode + " duration=" + Duration.Value);
            return true;
        }

        internal static void Tick()
        {
            if (Owner == null) { if (Aura) Stop(); return; }
            // Ends the surge once the aura is gone, the owner is no longer the local player, is
            // dead, teleporting or attached, time has run out, or the network is gone. In the
            // extra-drain mode it also ends when HaveStamina(0f) fails.
            if (!Aura || Owner != Player.m_localPlayer || Owner.IsDead() || Owner.IsTeleporting() || Owner.IsAttached() || Time.time >= EndsAt || !ZNet.instance || (ActiveMode == StaminaMode.AdditionalSprintDrain && !Owner.HaveStamina(0f))) Stop();
        }

        /// <summary>
        /// Fields are cleared immediately, so Active turns false at once even though Destroy
        /// removes the object later in the frame.
        /// </summary>
        internal static void Stop() { if (Aura) UnityEngine.Object.Destroy(Aura); Aura = null; Owner = null; }
        /// <summary>
        /// With the default multiplier, a run speed factor of 1 becomes 1.8 for the owner only.
        /// </summary>
        private static void Speed(Player __instance, ref float __result) { if (Active && Owner == __instance) __result *= ActiveMultiplier; }
        /// <summary>
        /// __1 is ModifyRunStaminaDrain's second argument by position. For the owner's SEMan it
        /// becomes 0 in ActivationOnly mode, or gets ActiveDrain (6 by default) added in the other
        /// mode.
        /// </summary>
        private static void Drain(SEMan __instance, ref float __1) { if (!Active || Owner.GetSEMan() != __instance) return; __1 = ActiveMode == StaminaMode.ActivationOnly ? 0f : __1 + ActiveDrain; }

        internal static void Give(Player player)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
            // The drop prefab must be set on the clone so that UseRune's name check recognises it.
            ItemDrop.ItemData clone = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); clone.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(clone)) player.Message(MessageHud.MessageType.Center, "Inventario cheio.");
        }

        private sealed class SurgeCommand : ConsoleCommand
        {
            public override string Name { get { return "rentenix_surge"; } }
            public override string Help { get { return "Entrega a runa Surge experimental."; } }
            public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance) Give(Player.m_localPlayer); }
        }
    }
}
