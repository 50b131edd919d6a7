/*
 * Keeps one ordered table of rune definitions that ties each item prefab to an alias, a cast
 * function, traits and an optional lock, and routes every item use through it. Initialize fills
 * the table and patches Humanoid.UseItem, so it must run before RegisterItem, which refuses
 * prefabs with no definition. RegisterItem marks a definition usable only when the item manager
 * accepts the item. On each use the prefix first asks Blocker whether a running lock refuses the
 * item. It then casts supported runes for the local player and skips the game's own handling,
 * while unsupported items fall through to the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    [Flags]
    internal enum RuneTraits { None = 0, Control = 1, Passive = 2 }

    internal enum RuneLock { None, Exclusive, ControlRunes }

    internal static class RuneRegistry
    {
        /// <summary>
        /// One rune. All fields except SlotLabel and Registered are fixed at construction;
        /// SlotLabel is assigned after Add returns, and Registered records whether the item manager
        /// accepted the item.
        /// </summary>
        internal sealed class Definition
        {
            internal readonly string Prefab;
            internal readonly string Alias;
            internal readonly Func<Player, bool> Activate;
            internal readonly RuneTraits Traits;
            internal readonly Func<Player, bool> ActiveFor;
            internal readonly RuneLock Lock;
            internal readonly string LockMessage;
            internal Func<Player, string> SlotLabel;
            internal bool Registered;

            internal Definition(string prefab, string alias, Func<Player, bool> activate,
                RuneTraits traits, Func<Player, bool> activeFor, RuneLock lockMode, string lockMessage)
            {
                Prefab = prefab;
                Alias = alias;
                Activate = activate;
                Traits = traits;
                ActiveFor = activeFor;
                Lock = lockMode;
                LockMessage = lockMessage;
            }

            /// <summary>
            /// True only when every bit of t is also set in Traits, e.g. Traits Control with t
            /// Control gives true; Takes(RuneTraits.None) is true for every rune.
            /// </summary>
            internal bool Takes(RuneTraits t)
            {
                return (Traits & t) == t;
            }
        }

        /// <summary>
        /// ordered keeps registration order, which Blocker, ActiveFor and DefaultBagPrefabs follow;
        /// byPrefab gives exact, case-sensitive lookup by prefab name.
        /// </summary>
        private static readonly List<Definition> ordered = new List<Definition>();
        private static readonly Dictionary<string, Definition> byPrefab =
            new Dictionary<string, Definition>(StringComparer.Ordinal);

        /// <summary>
        /// Holds the text of the most recent refusal and keeps it when a later use is allowed.
        /// </summary>
        internal static string LastBlockMessage = "";
        internal static IEnumerable<Definition> All { get { return ordered.AsReadOnly(); } }

        /// <summary>
        /// Comma-joined prefab names in registration order; empty before Initialize runs.
        /// </summary>
        internal static string DefaultBagPrefabs
        {
            get { return string.Join(",", ordered.Select(d => d.Prefab)); }
        }

        internal static void Initialize(Harmony harmony)
        {
            Add("RenteNix_LightningRune", "thunder", MagicSystem.TryCast);
            Add("RenteNix_SurgeRune", "surge", SurgeSystem.TryCast);
            Add("RenteNix_BeaconRune", "beacon", BeaconSystem.TryCast);
            Add("RenteNix_WindScarRune", "wind", WindScar.TryCast);
            Add("RenteNix_LightningChainRune", "chain", LightningChain.TryCast);
            Add("RenteNix_RootCageRune", "cage", RootCage.TryCast);
            Add("RenteNix_VineSwarmRune", "vines", VineSwarm.TryCast);
            Add("RenteNix_NatureBlessingRune", "nature", NatureBlessing.TryCast);
            Add("RenteNix_InnerCombustionRune", "combustion", InnerCombustion.TryCast);
            Add("RenteNix_CarcassArmorRune", "carcass", CarcassArmor.TryCast);
            Add("RenteNix_PoisonNovaRune", "poison", PoisonNova.TryCast);
            Add("RenteNix_MagicMissileRune", "missile", MagicMissile.TryCast);
            Add("RenteNix_BlobBombRune", "blob", BlobBomb.TryCast);
            Add("RenteNix_CrystalPillarRune", "pillar", CrystalPillar.TryCast);
            Add("RenteNix_YagluthMadnessRune", "madness", YagluthMadness.TryCast);
            Add("RenteNix_NatureAwakeningRune", "awaken", NatureAwakening.TryCast);
            Add("RenteNix_FatalBondsRune", "bonds", FatalBonds.TryCast);
            Add("RenteNix_SoulLinkRune", "soul", SoulLink.TryCast);
            Add("RenteNix_EquinoxRune", "equinox", Equinox.TryCast);
            Add("RenteNix_TectonicSpikeRune", "tectonic", TectonicSpike.TryCast);
            Add("RenteNix_SpiritBallRune", "spirit", SpiritBall.TryCast);
            Add("RenteNix_WaterWalkingRune", "waterwalk", WaterWalking.TryCast);
            Add("RenteNix_CorrosiveRainRune", "corrosive", CorrosiveRain.TryCast);
            // Runes with an active-state check and a lock: Exclusive refuses every other item
            // while the player owns the running effect, ControlRunes refuses only control runes.
            Add("RenteNix_AstralProjectionRune", "astral", AstralProjection.TryCast,
                RuneTraits.Control, p => AstralProjection.Owner && AstralProjection.Owner == p,
                RuneLock.Exclusive, "Volte ao corpo antes de usar outros itens.");
            // Add returns the definition so the slot label can be attached afterwards.
            Add("RenteNix_UndyingWillRune", "undying", UndyingWill.TryCast, RuneTraits.Passive)
                .SlotLabel = UndyingWill.SlotLabel;
            Add("RenteNix_EnergyWaveRune", "wave", EnergyWave.TryCast, RuneTraits.Control,
                p => EnergyWave.Owner && EnergyWave.Owner == p, RuneLock.Exclusive,
                "Termine o laser antes de usar outros itens.");
            Add("RenteNix_IceBreathRune", "breath", IceBreath.TryCast, RuneTraits.Control,
                p => IceBreath.Owner && IceBreath.Owner == p, RuneLock.Exclusive,
                "Termine o sopro antes de usar outros itens.");
            Add("RenteNix_ModerFlightRune", "flight", ModerFlight.TryCast, RuneTraits.None,
                p => ModerFlight.Owner && ModerFlight.Owner == p, RuneLock.ControlRunes,
                "{0} não pode ser usada durante o voo.");

            // Single dispatch point for every supported rune item.
            harmony.Patch(
                AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem)),
                prefix: new HarmonyMethod(typeof(RuneRegistry), nameof(UseItem)));
        }

        /// <summary>
        /// Throws on a repeated prefab or alias, and on a lock that lacks either an active-state
        /// check or a message, because Blocker calls the check and Blocks formats the message.
        /// </summary>
        private static Definition Add(string prefab, string alias, Func<Player, bool> cast,
            RuneTraits traits = RuneTraits.None, Func<Player, bool> activeFor = null,
            RuneLock lockMode = RuneLock.None, string lockMessage = null)
        {
            if (byPrefab.ContainsKey(prefab) || ordered.Any(d => d.Alias == alias))
            {
                throw new InvalidOperationException("Duplicate rune definition: " + prefab);
            }
            if (lockMode != RuneLock.None && (activeFor == null || string.IsNullOrEmpty(lockMessage)))
            {
                throw new InvalidOperationException("Rune lock needs an active state and a message: " + prefab);
            }
            Definition d = new Definition(prefab, alias, cast, traits, activeFor, lockMode, lockMessage);
            byPrefab.Add(prefab, d);
            ordered.Add(d);
            return d;
        }

        // Registration and gameplay both consume the same definition.
        internal static bool RegisterItem(Jotunn.Entities.CustomItem item)
        {
            // The item's object name is the lookup key, so it has to equal the prefab string given
            // to Add.
            string name = item.ItemDrop.gameObject.name;
            Definition d;
            if (!byPrefab.TryGetValue(name, out d))
            {
                throw new InvalidOperationException("Rune has no definition: " + name);
            }
            if (d.Registered)
            {
                throw new InvalidOperationException("Rune already registered: " + name);
            }

            bool ok = ItemManager.Instance.AddItem(item);
            // A failed AddItem leaves the rune unregistered, so Supports stays false, UseItem lets
            // the game handle the item, and a later RegisterItem call is still accepted.
            d.Registered = ok;
            return ok;
        }

        internal static Definition Find(ItemDrop.ItemData item)
        {
            Definition d;
            // Matched by the drop prefab's name; items without a drop prefab never count as runes.
            if (item == null || !item.m_dropPrefab || !byPrefab.TryGetValue(item.m_dropPrefab.name, out d))
            {
                return null;
            }
            return d;
        }

        /// <summary>
        /// A definition counts only once its item was registered.
        /// </summary>
        internal static bool Supports(ItemDrop.ItemData item)
        {
            Definition d = Find(item);
            return d != null && d.Registered;
        }

        internal static bool IsControl(ItemDrop.ItemData item)
        {
            Definition d = Find(item);
            return d != null && d.Takes(RuneTraits.Control);
        }

        internal static bool IsPassive(ItemDrop.ItemData item)
        {
            Definition d = Find(item);
            return d != null && d.Takes(RuneTraits.Passive);
        }

        internal static IEnumerable<Definition> ActiveFor(Player player)
        {
            if (!player)
            {
                return Enumerable.Empty<Definition>();
            }
            // Lazy: the active checks run each time the result is enumerated, not when it is
            // returned.
            return ordered.Where(d => d.ActiveFor != null && d.ActiveFor(player));
        }

        /// <summary>
        /// Returns the first running locking rune, in registration order, that refuses this item; a
        /// running rune's own item is never refused by its own lock. Example: during flight, the
        /// wave rune (Control) returns the flight definition, while a non-rune item gets null
        /// because itemRune is null; under an Exclusive lock even a non-rune item is refused.
        /// </summary>
        internal static Definition Blocker(Player player, ItemDrop.ItemData item)
        {
            if (!player)
            {
                return null;
            }
            Definition itemRune = Find(item);
            foreach (Definition r in ordered)
            {
                if (r.Lock == RuneLock.None || r.ActiveFor == null || !r.ActiveFor(player) || itemRune == r)
                {
                    continue;
                }
                if (r.Lock == RuneLock.Exclusive)
                {
                    return r;
                }
                if (r.Lock == RuneLock.ControlRunes && itemRune != null && itemRune.Takes(RuneTraits.Control))
                {
                    return r;
                }
            }
            return null;
        }

        internal static bool Blocks(Player player, ItemDrop.ItemData item)
        {
            Definition r = Blocker(player, item);
            if (r == null)
            {
                return false;
            }
            // The localized item name fills {0}, a fixed fallback is used when it is empty, and
            // messages without {0} ignore the argument.
            string itemName = item != null ? item.m_shared?.m_name : null;
            if (!string.IsNullOrEmpty(itemName) && Localization.instance != null)
            {
                itemName = Localization.instance.Localize(itemName);
            }
            LastBlockMessage = string.Format(r.LockMessage,
                string.IsNullOrEmpty(itemName) ? "Este item" : itemName);
            MagicSystem.Say(player, LastBlockMessage);
            Plugin.instance.InfoLog("RUNE_LOCK active=" + r.Alias + " refused="
                + (item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "?"));
            return true;
        }

        internal static bool Cast(Player player, ItemDrop.ItemData item)
        {
            // Supports already found the prefab key, so the indexer cannot throw; a refusal stops
            // before Activate runs.
            return Supports(item) && !Blocks(player, item)
                && byPrefab[item.m_dropPrefab.name].Activate(player);
        }

        /// <summary>
        /// Harmony prefix: returning false skips the game's UseItem. A lock refuses any item, even
        /// one that is not a rune, before the rune check.
        /// </summary>
        internal static bool UseItem(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            Player actor = __instance as Player;
            if (actor != null && Blocks(actor, item))
            {
                return false;
            }
            if (!Supports(item))
            {
                return true;
            }
            // Casting happens only for the local player using an item held in their own inventory;
            // for other humanoids or foreign inventories nothing is cast, yet the original is
            // still skipped for a supported rune.
            if (actor && actor == Player.m_localPlayer
                && (inventory == null || inventory == actor.GetInventory())
                && actor.GetInventory().ContainsItem(item))
            {
                Cast(actor, item);
            }
            return false;
        }
    }
}
