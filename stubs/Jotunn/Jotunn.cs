// Stand-in for Jotunn: logging, console commands, and prefab, item, piece and status effect registration
// into the game's stand-in ObjectDB and ZNetScene; plus the config manager's attribute class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
    public static class Logger
    {
        static readonly BepInEx.Logging.ManualLogSource source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        public static void LogError(object data) => source.LogError(data);
        public static void LogWarning(object data) => source.LogWarning(data);
    }
}
namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
    public class RequirementConfig
    {
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
        public GameObject Prefab { get; }
        public bool FixReference { get; }
    }
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!ItemPrefab) throw new ArgumentException($"Base item prefab {basePrefabName} not found", nameof(basePrefabName));
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig?.Name != null) ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
        }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }
    public class CustomPiece
    {
        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!PiecePrefab) throw new ArgumentException($"Base piece prefab {basePrefabName} not found", nameof(basePrefabName));
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig?.PieceTable ?? "";
            Category = pieceConfig?.Category;
            Requirements = pieceConfig?.Requirements ?? new RequirementConfig[0];
            Config = pieceConfig;
        }
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; }
        public PieceConfig Config { get; }
    }
    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; FixReference = fixReference; }
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }
    }
}
namespace Jotunn.Managers
{
    public class PrefabManager
    {
        static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        // Vanilla prefabs exist once the game copies its item database at menu setup, as in the game.
        static PrefabManager() { ObjectDB.OnCopiedOtherDB += db => InvokeOnVanillaPrefabsAvailable(); }
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        GameObject holder;
        // Parent of every clone: inactive, so clones stay dormant (no Awake) until instantiated elsewhere.
        internal Transform Holder
        {
            get
            {
                if (!holder) { holder = new GameObject("JotunnPrefabs"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
                return holder.transform;
            }
        }
        // Runs after ObjectDB.CopyOtherDB (the host may also call it once ObjectDB and ZNetScene hold the vanilla prefabs).
        // Re-registers custom content, then runs each handler on its own so one failure does not stop the rest.
        public static void InvokeOnVanillaPrefabsAvailable()
        {
            RegisterCustomContent();
            foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
            {
                try { handler(); }
                catch (Exception e) { Logger.LogError($"Exception in OnVanillaPrefabsAvailable handler {handler.Method.DeclaringType?.FullName}.{handler.Method.Name}: {e}"); }
            }
        }
        // Puts every custom prefab, item and status effect into the current ZNetScene and ObjectDB (e.g. after they were recreated).
        public static void RegisterCustomContent()
        {
            foreach (var go in Instance.prefabs.Values) RegisterInScene(go);
            foreach (var item in ItemManager.Instance.Items) ItemManager.RegisterInObjectDB(item.ItemPrefab);
            foreach (var se in ItemManager.Instance.StatusEffects) ItemManager.RegisterInObjectDB(se.StatusEffect);
        }
        internal static void RegisterInScene(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (!scene || !prefab) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        internal void Register(GameObject prefab) { prefabs[prefab.name] = prefab; RegisterInScene(prefab); }
        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out var custom) && custom) return custom;
            if (ZNetScene.instance && ZNetScene.instance.m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var go) && go) return go;
            if (ObjectDB.instance) foreach (var item in ObjectDB.instance.m_items) if (item && item.name == name) return item;
            return null;
        }
        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) { Logger.LogWarning($"Failed to clone {name}: base prefab not found"); return null; }
            var clone = Object.Instantiate(prefab, Holder);
            clone.name = name;
            return clone;
        }
        public void AddPrefab(CustomPrefab customPrefab)
        {
            var go = customPrefab.Prefab;
            if (prefabs.TryGetValue(go.name, out var old) && old) { Logger.LogWarning($"Prefab {go.name} already added"); return; }
            Register(go);
        }
        public void RemovePrefab(string name)
        {
            prefabs.Remove(name);
            int hash = name.GetStableHashCode();
            if (ZNetScene.instance)
            {
                ZNetScene.instance.m_prefabs.RemoveAll(p => !p || p.name == name);
                ZNetScene.instance.m_namedPrefabs.Remove(hash);
            }
            if (ObjectDB.instance) ObjectDB.instance.m_items.RemoveAll(p => !p || p.name == name);
            ItemManager.Instance.Items.RemoveAll(i => !i.ItemPrefab || i.ItemPrefab.name == name);
        }
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => (T)GetPrefab(typeof(T), name);
            public static Object GetPrefab(Type type, string name)
            {
                if (typeof(StatusEffect).IsAssignableFrom(type) && ObjectDB.instance)
                    foreach (var se in ObjectDB.instance.m_StatusEffects) if (se && se.name == name && type.IsInstanceOfType(se)) return se;
                var go = Instance.GetPrefab(name);
                if (go && type.IsInstanceOfType(go)) return go;
                if (go && typeof(Component).IsAssignableFrom(type) && go.GetComponent(type) is Component c) return c;
                foreach (var o in Resources.FindObjectsOfTypeAll(type)) if (o && o.name == name) return o;
                return null;
            }
        }
    }
    public class ItemManager
    {
        static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();
        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();
        internal static void RegisterInObjectDB(GameObject item)
        {
            var db = ObjectDB.instance;
            if (db && item && !db.m_items.Contains(item)) { db.m_items.Add(item); db.UpdateRegisters(); }
        }
        internal static void RegisterInObjectDB(StatusEffect se)
        {
            var db = ObjectDB.instance;
            if (db && se && !db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
        }
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab || !customItem.ItemDrop) return false;
            string name = customItem.ItemPrefab.name;
            if (Items.Any(i => i.ItemPrefab && i.ItemPrefab.name == name)) { Logger.LogWarning($"Item {name} already added"); return false; }
            Items.Add(customItem);
            PrefabManager.Instance.Register(customItem.ItemPrefab);
            RegisterInObjectDB(customItem.ItemPrefab);
            return true;
        }
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            var se = customStatusEffect?.StatusEffect;
            if (!se) return false;
            if (StatusEffects.Any(s => s.StatusEffect && s.StatusEffect.name == se.name)) { Logger.LogWarning($"Status effect {se.name} already added"); return false; }
            StatusEffects.Add(customStatusEffect);
            RegisterInObjectDB(se);
            return true;
        }
    }
    public class PieceManager
    {
        static PieceManager instance;
        public static PieceManager Instance => instance ??= new PieceManager();
        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();
        // Piece table name (e.g. "Hammer") -> the piece prefabs buildable from it.
        public Dictionary<string, List<GameObject>> PieceTables { get; } = new Dictionary<string, List<GameObject>>();
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab) return false;
            string name = customPiece.PiecePrefab.name;
            if (Pieces.Any(p => p.PiecePrefab && p.PiecePrefab.name == name)) { Logger.LogWarning($"Piece {name} already added"); return false; }
            Pieces.Add(customPiece);
            PrefabManager.Instance.Register(customPiece.PiecePrefab);
            if (!PieceTables.TryGetValue(customPiece.PieceTable, out var table)) PieceTables[customPiece.PieceTable] = table = new List<GameObject>();
            table.Add(customPiece.PiecePrefab);
            return true;
        }
    }
    public class CommandManager
    {
        static CommandManager instance;
        public static CommandManager Instance => instance ??= new CommandManager();
        // The game's console hands every typed command to this manager first.
        CommandManager() { global::Console.CommandHandler = TryRun; }
        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (CustomCommands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase))) { Logger.LogWarning($"Console command {cmd.Name} already added"); return; }
            CustomCommands.Add(cmd);
        }
        public ConsoleCommand GetCommand(string name) => CustomCommands.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        // Runs a registered command; false when no command has that name. A failing command is logged, not thrown.
        public bool TryRun(string name, string[] args)
        {
            var cmd = GetCommand(name);
            if (cmd == null) return false;
            try { cmd.Run(args ?? new string[0]); }
            catch (Exception e) { Logger.LogError($"Console command {name} failed: {e}"); }
            return true;
        }
    }
    public static class GUIManager
    {
        static int blocks;
        public static void BlockInput(bool state) => blocks = state ? blocks + 1 : Math.Max(0, blocks - 1);
        public static bool IsInputBlocked() => blocks > 0;
    }
}
namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { None, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersion) { EnforceModOnClients = enforceModOnClients; EnforceVersion = enforceVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceVersion { get; }
    }
    public static class ConfigManagerUtils
    {
        // True while a configuration manager window is open; none exists here, so only the host sets it.
        public static bool DisplayingWindow { get; set; }
    }
}
namespace Jotunn.Extensions { public static class JotunnExtensions { } }
namespace Jotunn.GUI { public static class GUIUtils { } }
