/*
 * Drives the host example through scripted input lines to check the rune bag, binding runes to the
 * rune bar, casting in rune mode, the bag's item filter, persistence across logout and the refusal
 * of a bound rune taken out of its bag. Each test builds one input script and runs it once through
 * HostRun.Start in a fresh game folder. It then checks the whole printed output and run.Screens,
 * which holds one slice per /show in order, each starting at its player line. Tests that append to
 * Bound start with the thunder rune already in bag cell 0,0 and bound to rune slot 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RenteNix.Test.Tests
{
    /// <summary>Jobs 34 to 36: the rune bag, binding runes to the rune bar, rune mode and casting from it.</summary>
    public class BagHotbarTests
    {
        // A bag in hotbar 1 and a thunder rune in hotbar 2; the bag is opened, the rune moved into
        // its first cell and bound to rune slot 1, and the inventory closed.
        const string Bound = "/play\nrentenix_bag\nrentenix_rune\n/key 1\n/click PlayerGrid 1 0\n/click ContainerGrid 0 0\n/click ContainerGrid 0 0\n/click RuneSlot1\n/key Escape\n";


        [Fact]
        public void BagTakesARuneAndKeepsItWhenReopened()
        {
            // The rune goes into cell 2,1 rather than the first cell, so the reopened screen must
            // report that exact cell. The first /show comes after Escape with the bag closed, and
            // the second after key 1 opens it again.
            var run = HostRun.Start("/play\nrentenix_bag\nrentenix_rune\n/key 1\n/click PlayerGrid 1 0\n/click ContainerGrid 2 1\n/key Escape\n/show\n/key 1\n/show\n");
            var screens = run.Screens;
            // The first open happens before the rune is moved, so it reports zero items; the
            // reopen after Escape must report one.
            Assert.Contains("RENTENIX_BAG_OPEN items=0", run.Output);
            // screens[0] is taken with the inventory closed, and the rune has left hotbar 2 for
            // the bag, so neither a container nor the rune's prefab name may appear there.
            Assert.DoesNotContain("SCREEN container", screens[0]);
            Assert.DoesNotContain("RenteNix_LightningRune", screens[0]);
            Assert.Contains("RENTENIX_BAG_OPEN items=1", run.Output);
            Assert.Contains("SCREEN container Bolsa de Runas 2,1: Runa do Trovao x1 (RenteNix_LightningRune)", screens[1]);
        }

        [Fact]
        public void DraggingABagRuneOntoASlotBindsItAndRightClickUnbinds()
        {
            // Shift-clicks on player cells 1,0 and 2,0 move the thunder and Surge runes into the
            // open bag. The thunder rune is then picked from cell 0,0, carried over the Runes
            // heading and clicked onto slot 1, and the Surge rune in cell 1,0 is dropped on slot
            // 4.
            var run = HostRun.Start("/play\nrentenix_bag\nrentenix_rune\nrentenix_surge\n/key 1\n/click PlayerGrid 1 0 shift\n/click PlayerGrid 2 0 shift\n"
                + "/click ContainerGrid 0 0\n/click Runes\n/click RuneSlot1\n/click ContainerGrid 1 0\n/drop RuneSlot4\n/show\n/rclick RuneSlot1\n/show\n");
            var screens = run.Screens;
            // The rune held over the bar's heading stays held (no drop into the world), then binds.
            Assert.Contains("SCREEN runebar 1: Runa do Trovao N1", screens[0]);
            // Binding leaves each rune in the bag: slot 4 names the Surge rune while bag cell 0,0
            // still holds the thunder rune.
            Assert.Contains("SCREEN runebar 4: Runa de Eikthyr Surge N1", screens[0]);
            Assert.Contains("SCREEN container Bolsa de Runas 0,0: Runa do Trovao x1", screens[0]);
            // After the right-click on slot 1, screens[1] shows that slot empty while slot 4 keeps
            // its binding.
            Assert.Contains("SCREEN runebar 1: - ", screens[1]);
            Assert.Contains("SCREEN runebar 4: Runa de Eikthyr Surge N1", screens[1]);
        }

        [Fact]
        public void RuneModeCastsTheBoundRuneAndLeavesTheHotbarItem()
        {
            // CapsLock switches the bar to rune mode, so key 1 casts slot 1's thunder rune at the
            // spawned Greydwarf. A second CapsLock returns to equipment mode, where key 1 reaches
            // the bag in hotbar 1 again.
            var run = HostRun.Start(Bound + "/key CapsLock\nspawn Greydwarf\n/look 0 1 2\n/key 1\n/wait 1\n/show\n/key CapsLock\n/key 1\n/show\n");
            var screens = run.Screens;
            Assert.Contains("RENTENIX_HOTBAR_UI_CREATED", run.Output);
            Assert.Contains("RENTENIX_CAST count=1", run.Output);
            Assert.Contains("SCREEN runebar mode=runes", screens[0]);
            // The health pattern accepts 0 to 39 with an optional single decimal out of 40, so the
            // cast must have done damage; \S* lets a suffix such as (Clone) follow the name.
            Assert.Matches(@"SCREEN creature Greydwarf\S* health=(\d|[1-3]\d)(\.\d)?/40", screens[0]);
            // Key 1 cast the rune instead of opening the bag in hotbar 1; back in equipment mode it opens it.
            Assert.DoesNotContain("SCREEN container", screens[0]);
            Assert.Contains("SCREEN runebar mode=equipment", screens[1]);
            // Exactly two bag opens are expected: one from Bound's key 1 and one from the final
            // key 1 in equipment mode, none from the cast.
            Assert.Equal(2, Regex.Matches(run.Output, "RENTENIX_BAG_OPEN").Count);
        }

        [Fact]
        public void BagFilterRefusesOtherItemsAndStacksOnlyKindsItHolds()
        {
            // Two bags, two thunder runes and a Surge rune are given, and the first bag is opened.
            // Shift-clicks try to move the second bag and a thunder rune into it, then StackAll
            // and TakeAll are pressed, and finally the bag in player cell 1,0 is picked up and
            // clicked onto bag cell 0,0.
            var run = HostRun.Start("/play\nrentenix_bag\nrentenix_bag\nrentenix_rune\nrentenix_rune\nrentenix_surge\n/key 1\n/click PlayerGrid 1 0 shift\n"
                + "/click PlayerGrid 2 0 shift\n/click StackAll\n/show\n/click TakeAll\n/show\n/click PlayerGrid 1 0\n/click ContainerGrid 0 0\n/show\n");
            var screens = run.Screens;
            // The filter message comes from the shift-clicked second bag, which stays in hotbar 2.
            // A thunder rune ends up in bag cell 1,0, while the Surge rune stays in hotbar 5
            // because the bag holds no Surge rune.
            Assert.Contains("Esta bolsa nao aceita esse item.", run.Output);
            Assert.Contains("SCREEN item hotbar 2: Bolsa de Runas", screens[0]);
            Assert.Contains("SCREEN container Bolsa de Runas 1,0: Runa do Trovao", screens[0]);
            Assert.Contains("SCREEN item hotbar 5: Runa de Eikthyr Surge", screens[0]);
            // After TakeAll, screens[1] shows no container and a thunder rune in hotbar 4. The
            // last click, placing a bag into the bag, prints 'Troca bloqueada', and screens[2]
            // shows no container either.
            Assert.DoesNotContain("SCREEN container", screens[1]);
            Assert.Contains("SCREEN item hotbar 4: Runa do Trovao", screens[1]);
            Assert.Contains("Troca bloqueada", run.Output);
            Assert.DoesNotContain("SCREEN container", screens[2]);
        }

        [Fact]
        public void BindingAndBagSurviveSavingAndLoadingThePlayer()
        {
            // The script logs out after binding and plays again, then /show, CapsLock and key 1
            // check the binding and the cast in the second session.
            var run = HostRun.Start(Bound + "/logout\n/play\n/show\n/key CapsLock\n/key 1\n");
            string saves = Path.Combine(run.GameFolder, "..", "saves");
            // Only output from the last 'Entered world' on is searched, so both the binding and
            // the cast must come from the reloaded player.
            string again = run.Output.Substring(run.Output.LastIndexOf("Entered world", StringComparison.Ordinal));
            Assert.Contains("SCREEN runebar 1: Runa do Trovao N1", again);
            Assert.Contains("RENTENIX_CAST count=1", again);
            // HostRun keeps the saves beside the game folder, so the character file is read from
            // there. Its single customData= line is Base64 text; Substring(11) drops that
            // 11-character prefix before decoding as UTF-8 and looking for the rune bar's key.
            string data = File.ReadAllLines(Path.Combine(saves, "characters_local", "player.fch")).Single(l => l.StartsWith("customData="));
            Assert.Contains("RenteNix.RuneHotbar.v1.0", Encoding.UTF8.GetString(Convert.FromBase64String(data.Substring(11))));
        }

        [Fact]
        public void ABoundRuneTakenOutOfTheBagIsRefused()
        {
            // Tab opens the inventory, a right-click on player cell 0,0 (the bag) and a
            // shift-click on bag cell 0,0 take the bound rune out, Tab closes it, and rune mode's
            // key 1 then tries to cast.
            var run = HostRun.Start(Bound + "/key Tab\n/rclick PlayerGrid 0 0\n/click ContainerGrid 0 0 shift\n/key Tab\n/key CapsLock\n/key 1\n/show\n");
            // The refusal is printed, no RENTENIX_CAST line appears at all, and slot 1 still names
            // the rune with its missing state.
            Assert.Contains("Runa indisponivel: mantenha este exemplar em uma bolsa no inventario.", run.Output);
            Assert.DoesNotContain("RENTENIX_CAST", run.Output);
            Assert.Contains("SCREEN runebar 1: Runa do Trovao Ausente", run.Screens[0]);
        }
    }
}
