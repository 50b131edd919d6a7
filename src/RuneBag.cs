/*
 * Turns one inventory item into a portable 4-by-2 container for runes. Startup binds an admin-only
 * list of accepted prefab names, registers the bag item once vanilla prefabs exist, adds a console
 * command and installs Harmony prefixes. Opening a bag loads its contents from the item's custom
 * data into a temporary Inventory shown through a hidden Container. Every change is written back
 * to the item. The static fields hold the single open bag, shared by every patch. The patches
 * check whether the inventory or container involved is that open bag, apply the acceptance rules
 * if so, and otherwise let the game run normally. Tick and the remove hook close the bag when its
 * preconditions fail.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace RenteNix.Test
{
    internal static class RuneBag
    {
        internal const string PrefabName = "RenteNix_RuneBag";
        /// <summary>
        /// Custom-data key for the base64 ZPackage of the bag's serialized contents.
        /// </summary>
        internal const string DataKey = "RenteNix.RuneBag.v1";
        /// <summary>
        /// Custom-data key for the newline-separated list of distinct prefab names stored in the
        /// bag; Read requires it whenever DataKey is present.
        /// </summary>
        internal const string ManifestKey = "RenteNix.RuneBag.prefabs.v1";
        internal static ConfigEntry<string> AcceptedPrefabs;
        /// <summary>
        /// Shared state for the one open bag: Contents is the live inventory, OpenItem the bag item
        /// that owns it, and View the hidden Container the GUI displays. All three are set together
        /// in Open and cleared together in Close.
        /// </summary>
        internal static Inventory Contents;
        internal static ItemDrop.ItemData OpenItem;
        internal static Container View;
        /// <summary>
        /// Becomes true only after Register has added the item successfully.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Reflection handle to the container InventoryGui is currently showing, used to tell
        /// whether the GUI still shows View.
        /// </summary>
        static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        static Player owner;
        /// <summary>
        /// Re-entry guard for Close, so a nested call during teardown returns at once.
        /// </summary>
        static bool closing;
        /// <summary>
        /// True only while the local player still carries the open bag, the inventory screen is
        /// visible and that screen's current container is View.
        /// </summary>
        internal static bool IsOpenInInventory => InventoryGui.IsVisible() && InventoryGui.instance && View && OpenItem != null && Contents != null && owner && owner == Player.m_localPlayer && owner.GetInventory().ContainsItem(OpenItem) && Current.GetValue(InventoryGui.instance) as Container == View;
        internal static bool IsBag(ItemDrop.ItemData item) => item?.m_dropPrefab && item.m_dropPrefab.name == PrefabName;
        /// <summary>
        /// Splits the configured list on commas, semicolons and line breaks, trims each name and
        /// compares it exactly, case included, with the item's drop prefab name. A value of "A; B"
        /// therefore accepts B. Bags themselves and items with no drop prefab are never accepted.
        /// </summary>
        internal static bool Accepts(ItemDrop.ItemData item) => item?.m_dropPrefab && !IsBag(item) && AcceptedPrefabs.Value.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Any(name => string.Equals(name.Trim(), item.m_dropPrefab.name, StringComparison.Ordinal));
        internal static void Initialize(Plugin host, Harmony harmony)
        {
            AcceptedPrefabs = host.Config.Bind("RuneBag", "AcceptedPrefabs", RuneRegistry.DefaultBagPrefabs, new ConfigDescription("Nomes exatos dos prefabs aceitos, separados por virgula. Remover um nome impede novos depositos, mas permite retirar itens guardados. Bolsas de runas deste mod nunca podem ser guardadas em outra bolsa.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Each of these checks appends one name only when the value matches the whole
            // preceding list exactly. Because they run in order, a value equal to the first list
            // gains every later name in one startup, while any edited value is left alone.
            if (AcceptedPrefabs.Value == "RenteNix_LightningRune,RenteNix_SurgeRune") AcceptedPrefabs.Value += ",RenteNix_BeaconRune";
            if (AcceptedPrefabs.Value == "RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune") AcceptedPrefabs.Value += ",RenteNix_WindScarRune";
            if (AcceptedPrefabs.Value == "RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune,RenteNix_WindScarRune") AcceptedPrefabs.Value += ",RenteNix_LightningChainRune";
            if (AcceptedPrefabs.Value == "RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune,RenteNix_WindScarRune,RenteNix_LightningChainRune") AcceptedPrefabs.Value += ",RenteNix_RootCageRune";
            if (AcceptedPrefabs.Value == "RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune,RenteNix_WindScarRune,RenteNix_LightningChainRune,RenteNix_RootCageRune") AcceptedPrefabs.Value += ",RenteNix_VineSwarmRune";
            if (AcceptedPrefabs.Value == "RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune,RenteNix_WindScarRune,RenteNix_LightningChainRune,RenteNix_RootCageRune,RenteNix_VineSwarmRune") AcceptedPrefabs.Value += ",RenteNix_NatureBlessingRune";
            // No flag guards this check, so if this name is missing from the comma-separated list
            // it is appended again on every startup.
            if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_InnerCombustionRune")) AcceptedPrefabs.Value += ",RenteNix_InnerCombustionRune";
            // Each block adds its rune only while its BagMigrationDone flag is false, then sets
            // the flag to true. An admin who later removes the name will not have it added back.
            // Binding the same section and key again returns the existing entry, so the flag write
            // lands on it.
            if (!host.Config.Bind("CarcassArmor", "BagMigrationDone", false, "Controle interno da inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_CarcassArmorRune")) AcceptedPrefabs.Value += ",RenteNix_CarcassArmorRune"; host.Config.Bind("CarcassArmor", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("PoisonNova", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_PoisonNovaRune")) AcceptedPrefabs.Value += ",RenteNix_PoisonNovaRune"; host.Config.Bind("PoisonNova", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("MagicMissile", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_MagicMissileRune")) AcceptedPrefabs.Value += ",RenteNix_MagicMissileRune"; host.Config.Bind("MagicMissile", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("BlobBomb", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_BlobBombRune")) AcceptedPrefabs.Value += ",RenteNix_BlobBombRune"; host.Config.Bind("BlobBomb", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("CrystalPillar", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_CrystalPillarRune")) AcceptedPrefabs.Value += ",RenteNix_CrystalPillarRune"; host.Config.Bind("CrystalPillar", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("AstralProjection", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_AstralProjectionRune")) AcceptedPrefabs.Value += ",RenteNix_AstralProjectionRune"; host.Config.Bind("AstralProjection", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("IceBreath", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_IceBreathRune")) AcceptedPrefabs.Value += ",RenteNix_IceBreathRune"; host.Config.Bind("IceBreath", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("ModerFlight", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_ModerFlightRune")) AcceptedPrefabs.Value += ",RenteNix_ModerFlightRune"; host.Config.Bind("ModerFlight", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("YagluthMadness", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_YagluthMadnessRune")) AcceptedPrefabs.Value += ",RenteNix_YagluthMadnessRune"; host.Config.Bind("YagluthMadness", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("EnergyWave", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_EnergyWaveRune")) AcceptedPrefabs.Value += ",RenteNix_EnergyWaveRune"; host.Config.Bind("EnergyWave", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("UndyingWill", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_UndyingWillRune")) AcceptedPrefabs.Value += ",RenteNix_UndyingWillRune"; host.Config.Bind("UndyingWill", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("NatureAwakening", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_NatureAwakeningRune")) AcceptedPrefabs.Value += ",RenteNix_NatureAwakeningRune"; host.Config.Bind("NatureAwakening", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("FatalBonds", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_FatalBondsRune")) AcceptedPrefabs.Value += ",RenteNix_FatalBondsRune"; host.Config.Bind("FatalBonds", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("SoulLink", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_SoulLinkRune")) AcceptedPrefabs.Value += ",RenteNix_SoulLinkRune"; host.Config.Bind("SoulLink", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("Equinox", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_EquinoxRune")) AcceptedPrefabs.Value += ",RenteNix_EquinoxRune"; host.Config.Bind("Equinox", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("TectonicSpike", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_TectonicSpikeRune")) AcceptedPrefabs.Value += ",RenteNix_TectonicSpikeRune"; host.Config.Bind("TectonicSpike", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("SpiritBall", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_SpiritBallRune")) AcceptedPrefabs.Value += ",RenteNix_SpiritBallRune"; host.Config.Bind("SpiritBall", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("WaterWalking", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_WaterWalkingRune")) AcceptedPrefabs.Value += ",RenteNix_WaterWalkingRune"; host.Config.Bind("WaterWalking", "BagMigrationDone", false).Value = true; }
            if (!host.Config.Bind("CorrosiveRain", "BagMigrationDone", false, "Inclusao inicial na bolsa.").Value) { if (!AcceptedPrefabs.Value.Split(',').Select(n => n.Trim()).Contains("RenteNix_CorrosiveRainRune")) AcceptedPrefabs.Value += ",RenteNix_CorrosiveRainRune"; host.Config.Bind("CorrosiveRain", "BagMigrationDone", false).Value = true; }
            // The bag is cloned from a vanilla item, so registration waits until vanilla prefabs
            // are available.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new BagCommand());
            Patch(harmony, typeof(Humanoid), "UseItem", "Use");
            Patch(harmony, typeof(Container), "IsOwner", "IsOwner");
            Patch(harmony, typeof(Container), "SetInUse", "SetInUse");
            Patch(harmony, typeof(Container), "StackAll", "StackContainer");
            Patch(harmony, typeof(Container), "TakeAll", "TakeAll");
            Patch(harmony, typeof(InventoryGrid), "DropItem", "Drop");
            Patch(harmony, typeof(Inventory), "StackAll", "Stack");
            // Prefixes every AddItem overload that returns bool and takes ItemData first. This way
            // no add path can put a rejected item into the bag.
            foreach (var add in typeof(Inventory).GetMethods().Where(m => m.Name == "AddItem" && m.ReturnType == typeof(bool) && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))) harmony.Patch(add, new HarmonyMethod(typeof(RuneBag), nameof(Add)));
            // Every RemoveItem overload taking ItemData first gets the Removing prefix, so losing
            // the bag item closes its view.
            foreach (var remove in typeof(Inventory).GetMethods().Where(m => m.Name == "RemoveItem" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))) harmony.Patch(remove, new HarmonyMethod(typeof(RuneBag), nameof(Removing)));
        }
        static void Patch(Harmony h, Type t, string method, string prefix) => h.Patch(AccessTools.Method(t, method), new HarmonyMethod(typeof(RuneBag), prefix));
        /// <summary>
        /// Clones the LeatherScraps prefab as a one-per-slot Misc item weighing 1 and draws its
        /// icon in code. If the add fails it throws, leaving Ready false. Otherwise it unsubscribes
        /// itself so the item is registered only once.
        /// </summary>
        static void Register()
        {
            var item = new CustomItem(PrefabName, "LeatherScraps", new ItemConfig { Name = "Bolsa de Runas", Description = "8 espacos para runas. Use com o botao direito ou pela hotbar para abrir. Arraste runas para a hotbar azul para criar atalhos. Prefabs aceitos configuraveis no F1." });
            var shared = item.ItemDrop.m_itemData.m_shared; shared.m_itemType = ItemDrop.ItemData.ItemType.Misc; shared.m_maxStackSize = 1; shared.m_maxQuality = 1; shared.m_weight = 1f;
            var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false); var pixels = new Color[4096];
            // Pixels inside the ellipse centred at (32,27) with radii 23 and 24, or inside the
            // strap rectangle, are painted. Cyan marks a diagonal stroke where x lies within 3 of
            // 26+(y mod 14) for rows 15 to 40. Rows 46 to 49 get the dark band, and all other
            // painted pixels are brown. For example (32,27) gives 26+13=39, far from 32, so it is
            // brown.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) { bool body = Mathf.Pow((x - 32) / 23f, 2) + Mathf.Pow((y - 27) / 24f, 2) < 1, strap = y >= 45 && y < 57 && x > 20 && x < 44, rune = y > 14 && y < 41 && Math.Abs(x - (26 + (y % 14))) < 3; pixels[y * 64 + x] = (body || strap) ? rune ? Color.cyan : y > 45 && y < 50 ? new Color(.12f, .08f, .04f) : new Color(.45f, .28f, .12f) : Color.clear; }
            icon.SetPixels(pixels); icon.Apply(); shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) };
            if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Rune bag registration failed");
            Ready = true; PrefabManager.OnVanillaPrefabsAvailable -= Register; Plugin.instance.InfoLog("RENTENIX_BAG_REGISTERED");
        }
        static void Say(string text) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }
        /// <summary>
        /// Prefix on Humanoid.UseItem. Returning false skips the game's normal use for every bag.
        /// Only the local player using a bag from their own inventory, or with no inventory given,
        /// actually opens it.
        /// </summary>
        static bool Use(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if (!IsBag(item)) return true;
            Player player = __instance as Player;
            if (player && player == Player.m_localPlayer && (inventory == null || inventory == player.GetInventory())) Open(player, item);
            return false;
        }
        /// <summary>
        /// An item with no DataKey yields an empty 8-slot inventory. When data exists, the manifest
        /// and every prefab it names must be present before loading, otherwise it throws. The
        /// item's custom data is never modified here, so a failed read leaves the stored contents
        /// intact.
        /// </summary>
        internal static Inventory Read(ItemDrop.ItemData item)
        {
            var inventory = new Inventory("Bolsa de Runas", null, 4, 2);
            if (item.m_customData.TryGetValue(DataKey, out var data))
            {
                if (!item.m_customData.TryGetValue(ManifestKey, out var manifest)) throw new InvalidOperationException("Missing bag manifest; contents preserved");
                foreach (var name in manifest.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) if (!ObjectDB.instance.GetItemPrefab(name)) throw new InvalidOperationException("Missing item prefab: " + name);
                inventory.Load(new ZPackage(data));
            }
            return inventory;
        }
        /// <summary>
        /// Returns false without side effects if the player, item or network state is unusable.
        /// Opening the bag that is already open closes it instead, so using it twice toggles it.
        /// </summary>
        internal static bool Open(Player player, ItemDrop.ItemData item)
        {
            if (!ZNet.instance || !IsBag(item) || !player.GetInventory().ContainsItem(item) || player.IsDead() || player.IsTeleporting()) return false;
            if (OpenItem == item) { Close(); return true; }
            // Only one bag can be open at a time, so any previous one is saved and torn down
            // before loading.
            Close();
            Inventory contents;
            // A failed read logs the error, tells the player and aborts before any state is
            // assigned.
            try { contents = Read(item); } catch (Exception error) { Plugin.instance.ErrorLog("RENTENIX_BAG_LOAD_BLOCKED " + error); Say("Nao foi possivel carregar a bolsa. Conteudo preservado; confira os mods dos itens guardados."); return false; }
            if (InventoryGui.instance.IsContainerOpen()) InventoryGui.instance.Hide();
            owner = player; OpenItem = item; Contents = contents;
            // The GameObject is created inactive, so Unity does not run the Container's Awake when
            // the component is added. The field write below supplies the bag inventory directly.
            var go = new GameObject("RenteNix_BagView"); go.SetActive(false);
            go.transform.SetParent(player.transform, false);
            View = go.AddComponent<Container>();
            AccessTools.Field(typeof(Container), "m_inventory").SetValue(View, contents);
            // Every change to the contents rewrites the item's custom data at once, so nothing
            // depends on Close being reached.
            contents.m_onChanged += Save;
            InventoryGui.instance.Show(View, 1);
            AccessTools.Field(typeof(InventoryGui), "m_firstContainerUpdate").SetValue(InventoryGui.instance, true);
            Plugin.instance.InfoLog("RENTENIX_BAG_OPEN items=" + contents.GetAllItems().Count);
            return true;
        }
        /// <summary>
        /// Does nothing unless a bag is open. For example, two LightningRune stacks plus one
        /// SurgeRune give the manifest "RenteNix_LightningRune\nRenteNix_SurgeRune".
        /// </summary>
        internal static void Save()
        {
            if (OpenItem == null || Contents == null) return;
            var package = new ZPackage(); Contents.Save(package);
            OpenItem.m_customData[DataKey] = package.GetBase64();
            OpenItem.m_customData[ManifestKey] = string.Join("\n", Contents.GetAllItems().Select(i => i.m_dropPrefab.name).Distinct());
        }
        /// <summary>
        /// Saves first, while OpenItem and Contents are still set. It hides the GUI only if it
        /// still shows View, then unsubscribes and destroys the view before clearing the shared
        /// state. The finally block resets the guard even if a step throws.
        /// </summary>
        internal static void Close()
        {
            if (closing || OpenItem == null) return;
            closing = true;
            try
            {
                Save();
                if (InventoryGui.instance && Current.GetValue(InventoryGui.instance) as Container == View) InventoryGui.instance.Hide();
                Contents.m_onChanged -= Save;
                if (View) UnityEngine.Object.Destroy(View.gameObject);
                Contents = null; OpenItem = null; View = null; owner = null;
            }
            finally { closing = false; }
        }
        /// <summary>
        /// Closes the bag as soon as any condition Open relied on stops holding. This includes the
        /// GUI switching to another container or the bag leaving the owner's inventory.
        /// </summary>
        internal static void Tick()
        {
            if (OpenItem == null) return;
            if (!owner || owner != Player.m_localPlayer || owner.IsDead() || owner.IsTeleporting() || !owner.GetInventory().ContainsItem(OpenItem) || !InventoryGui.instance || Current.GetValue(InventoryGui.instance) as Container != View || !ZNet.instance) Close();
        }
        /// <summary>
        /// For View, IsOwner always returns true. Every other container keeps the game's normal
        /// check.
        /// </summary>
        static bool IsOwner(Container __instance, ref bool __result) { if (__instance != View || !View) return true; __result = true; return false; }
        /// <summary>
        /// Skips SetInUse for View only.
        /// </summary>
        static bool SetInUse(Container __instance) => !View || __instance != View;
        /// <summary>
        /// For View, stacking goes from the owner's inventory into the bag through
        /// Inventory.StackAll, which the Stack prefix then takes over.
        /// </summary>
        static bool StackContainer(Container __instance) { if (!View || __instance != View) return true; Contents.StackAll(owner.GetInventory(), false); return false; }
        /// <summary>
        /// For View, take-all moves the whole bag into the taker's inventory and reports success.
        /// </summary>
        static bool TakeAll(Container __instance, Humanoid __0, ref bool __result) { if (!View || __instance != View) return true; __0.GetInventory().MoveAll(Contents); __result = true; return false; }
        /// <summary>
        /// Adds to the bag pass only for accepted items or for items already in it, so an item that
        /// is no longer accepted can still be moved within the bag. Anything else gets a message
        /// and a false result.
        /// </summary>
        static bool Add(Inventory __instance, ItemDrop.ItemData __0, ref bool __result) { if (Contents == null || __instance != Contents || Accepts(__0) || Contents.ContainsItem(__0)) return true; Say("Esta bolsa nao aceita esse item. Configure os prefabs no F1."); __result = false; return false; }
        /// <summary>
        /// Blocks two kinds of drag: an unaccepted item moved into the bag from elsewhere, and a
        /// bag item dropped on an occupied outside slot whose occupant would swap into the bag
        /// without being accepted.
        /// </summary>
        static bool Drop(InventoryGrid __instance, Inventory __0, ItemDrop.ItemData __1, int __2, Vector2i __3, ref bool __result)
        {
            if (Contents == null) return true;
            var target = __instance.GetInventory(); var occupying = target.GetItemAt(__3.x, __3.y);
            if ((target == Contents && __0 != Contents && !Accepts(__1)) || (__0 == Contents && target != Contents && occupying != null && !Accepts(occupying))) { Say("Troca bloqueada: a bolsa aceita apenas os prefabs configurados."); __result = false; return false; }
            // A bag item that is no longer accepted, moved inside the bag, is repositioned here.
            // The code swaps grid positions with any occupant and saves, then skips the game's
            // drop.
            if (__0 == Contents && target == Contents && !Accepts(__1))
            {
                var old = __1.m_gridPos;
                __1.m_gridPos = __3;
                if (occupying != null && occupying != __1) occupying.m_gridPos = old;
                Save(); __result = true; return false;
            }
            return true;
        }
        /// <summary>
        /// Replaces StackAll into the bag. Only accepted items whose shared name already appears in
        /// the bag are moved, and the result is the number of units moved.
        /// </summary>
        static bool Stack(Inventory __instance, Inventory __0, ref int __result)
        {
            if (Contents == null || __instance != Contents) return true;
            int moved = 0;
            foreach (var item in __0.GetAllItems().ToArray())
            {
                if (!Accepts(item) || !Contents.GetAllItems().Any(i => i.m_shared.m_name == item.m_shared.m_name)) continue;
                int before = item.m_stack;
                Contents.MoveItemToThis(__0, item);
                // If part of a stack stayed behind, only the difference counts. For example, a
                // stack of 10 with 3 moved leaves 7, so 3 is added. If the item left the source
                // entirely, its full stack counts.
                moved += __0.ContainsItem(item) ? before - item.m_stack : before;
            }
            __result = moved; return false;
        }
        /// <summary>
        /// Runs before removal, so the bag saves and closes while its item is still valid.
        /// </summary>
        static void Removing(Inventory __instance, ItemDrop.ItemData __0) { if (OpenItem != null && __0 == OpenItem && owner && __instance == owner.GetInventory()) Close(); }
        /// <summary>
        /// Clones the registered item's data and sets its drop prefab so IsBag recognises the copy.
        /// It returns null and shows a message when the inventory has no room.
        /// </summary>
        internal static ItemDrop.ItemData Give(Player player)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(PrefabName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(item)) { Say("Inventario cheio."); return null; }
            return item;
        }
        sealed class BagCommand : ConsoleCommand
        {
            public override string Name => "rentenix_bag";
            public override string Help => "Entrega uma bolsa de runas com 8 espacos experimental.";
            /// <summary>
            /// Does nothing without a local player and a network instance.
            /// </summary>
            public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance) Give(Player.m_localPlayer); }
        }
    }
}
