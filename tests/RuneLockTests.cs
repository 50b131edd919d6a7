/*
 * Unit-tests RuneRegistry.Blocker directly, without the host. While a rune owner such as
 * ModerFlight or AstralProjection is set to a player, Blocker returns the running rune that
 * refuses an item for that player, or null when the item may be used. Registry initialization is
 * shared through a lock and a flag. The test clears both owners in finally, so a failed assertion
 * leaves no rune running.
 */
using HarmonyLib;
using RenteNix.Test;
using UnityEngine;
using Xunit;

namespace RenteNix.Test.Tests
{
    /// <summary>The lock rule that RuneRegistry applies to every item use while a rune runs.</summary>
    public class RuneLockTests
    {
        /// <summary>
        /// Guards the one-time RuneRegistry.Initialize with its Harmony instance, since xUnit can
        /// run test classes in parallel.
        /// </summary>
        static readonly object gate = new object();
        static bool initialized;

        static Player NewPlayer()
        {
            lock (gate)
            {
                if (!initialized) { RuneRegistry.Initialize(new Harmony("tests.rune.lock")); initialized = true; }
            }
            return new GameObject("Player").AddComponent<Player>();
        }

        /// <summary>
        /// Each test item carries only a drop prefab named after the rune or weapon.
        /// </summary>
        static ItemDrop.ItemData Item(string prefab) => new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };

        [Fact]
        public void ExclusiveRefusesEveryOtherItemAndControlRunesOnlyControlRunes()
        {
            Player player = NewPlayer();
            var wave = Item("RenteNix_EnergyWaveRune");
            var surge = Item("RenteNix_SurgeRune");
            var sword = Item("SwordBronze");
            try
            {
                // With flight running, its alias blocks the energy wave rune, while Surge, the
                // sword and the flight rune itself all return null.
                ModerFlight.Owner = player;
                Assert.Equal("flight", RuneRegistry.Blocker(player, wave)?.Alias);
                Assert.Null(RuneRegistry.Blocker(player, surge));
                Assert.Null(RuneRegistry.Blocker(player, sword));
                Assert.Null(RuneRegistry.Blocker(player, Item("RenteNix_ModerFlightRune")));
                ModerFlight.Owner = null;

                // With astral projection running, both Surge and the sword are blocked but its own
                // rune is not. A different player is not blocked at all.
                AstralProjection.Owner = player;
                Assert.Equal("astral", RuneRegistry.Blocker(player, surge)?.Alias);
                Assert.Equal("astral", RuneRegistry.Blocker(player, sword)?.Alias);
                Assert.Null(RuneRegistry.Blocker(player, Item("RenteNix_AstralProjectionRune")));
                Assert.Null(RuneRegistry.Blocker(new GameObject("Other").AddComponent<Player>(), surge));
            }
            finally { ModerFlight.Owner = null; AstralProjection.Owner = null; }
        }
    }
}
