/*
 * Drives one scripted pass over the Undying Will passive on a live player and throws on the first
 * failed check. Run first checks registration, bench alias, status, fire prefab and config
 * defaults. It then pins a fixed configuration, saves the player's rune bar binding for the test
 * slot and walks through states that depend on each other: unbound, bound, triggered, converting,
 * expired, on cooldown, short of stamina, and unbound again. Its finally block always puts the
 * config, status effects, binding and inventory back. Capture runs inside that try only when a
 * command-line flag is given, so the same cleanup covers it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenteNix.Test.PresetVfx;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    // Test for the Undying Will passive: a passive rune on the rune hotbar. It starts no
    // coroutine of its own and listens to no event.
    internal static class UndyingWillTest
    {
        /// <summary>
        /// Zero-based rune bar slot used for every bind and clear; messages show it as slot + 1, so
        /// this is slot 8 to the user.
        /// </summary>
        private const int Slot = 7;

        /// <summary>
        /// A failure throws instead of returning, which ends the Run coroutine at once and hands
        /// control to its finally block for cleanup; a pass is only logged.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (!ok) throw new Exception("UNDYING_WILL_FAIL " + what);
            Plugin.instance.InfoLog("UNDYING_WILL_PASS " + what);
        }

        /// <summary>
        /// Ends on whichever comes first, the condition or the timeout, and reports neither, so
        /// callers must re-check the condition afterwards.
        /// </summary>
        private static IEnumerator WaitFor(Func<bool> done, float seconds)
        {
            float end = Time.time + seconds;
            while (!done() && Time.time < end) yield return null;
        }

        /// <summary>
        /// Yields n single frames; used where a change needs a frame or two to show up, such as a
        /// status removal reaching the ZDO.
        /// </summary>
        private static IEnumerator Frames(int n)
        {
            for (int i = 0; i < n; i++) yield return null;
        }

        // One real hit through Character.ApplyDamage.
        private static HitData Hit(Player p, float amount)
        {
            // Only the untyped m_damage amount is set. The HitData is returned so a caller can
            // check by reference that this exact object became UndyingWill.LastConverted.
            HitData hit = new HitData { m_point = p.GetCenterPoint() };
            hit.m_damage.m_damage = amount;
            p.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
            return hit;
        }

        /// <summary>
        /// Tolerance grows with max health: 2% of max plus 0.6. For max 100 a reading counts as
        /// equal within 2.6 points, which absorbs rounding and small regeneration between steps.
        /// </summary>
        private static bool Near(float a, float b, float max)
        {
            return Mathf.Abs(a - b) <= 0.02f * max + 0.6f;
        }

        /// <summary>
        /// Reads the active end time published on the player's ZDO; 0 means none is published, and
        /// is also returned when the player has no ZDO.
        /// </summary>
        private static long Until(Player p)
        {
            ZDO zdo = NetworkMagic.Data(p);
            return zdo == null ? 0 : zdo.GetLong("AncientRunes.undying.until", 0L);
        }

        /// <summary>
        /// Each stage relies on the state the previous one left: the cooldown stage needs the
        /// trigger time stored in before, and the stamina stage clears the cooldown that stage set.
        /// Stages cannot be reordered or skipped independently.
        /// </summary>
        internal static IEnumerator Run(Player p)
        {
            // Wait until the player is not attacking, attached, in a cutscene or teleporting.
            float deadline = Time.time + 10f;
            // After ten seconds it goes on anyway, even if one of these states still holds.
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline)
                yield return null;

            // 0. Items, registry, status and config.
            Check(UndyingWill.Ready, "registered");
            ItemDrop.ItemData runeItem = PrefabManager.Instance
                .GetPrefab("RenteNix_UndyingWillRune").GetComponent<ItemDrop>().m_itemData;
            Check(RuneHotbar.Supported(runeItem) && RuneBag.Accepts(runeItem), "hotbar and rune bag support");
            Check(LabBench.Runes.TryGetValue("undying", out string alias)
                  && alias == "RenteNix_UndyingWillRune", "bench alias 'undying'");
            RuneRegistry.Definition def = RuneRegistry.All
                .First(d => d.Prefab == "RenteNix_UndyingWillRune");
            Check(def.Takes(RuneTraits.Passive) && !def.Takes(RuneTraits.Control)
                  && def.Lock == RuneLock.None && RuneRegistry.IsPassive(runeItem),
                "declared passive in the registry (no lock, not a control rune)");
            StatusEffect status = ObjectDB.instance.GetStatusEffect(UndyingWill.StatusHash);
            Check(status is UndyingWillStatus && status.m_icon == UndyingWill.Icon
                  && status.m_name == "Undying Will", "Undying Will status registered with its icon");
            Check(UndyingWill.BlueFire && UndyingWill.BlueFire.name == "vfx_Burning_blue",
                "native blue fire (vfx_Burning_blue) resolved");

            var config = new Dictionary<string, bool>
            {
                ["HealthThreshold"] = (float)UndyingWill.HealthThreshold.DefaultValue == 0.30f,
                ["Duration"] = (float)UndyingWill.Duration.DefaultValue == 6f,
                ["Cooldown"] = (float)UndyingWill.Cooldown.DefaultValue == 180f,
                ["HealPerDamage"] = (float)UndyingWill.HealPerDamage.DefaultValue == 1f,
                ["Stamina"] = (float)UndyingWill.Stamina.DefaultValue == 0f,
            };
            // Floats are compared exactly, and the message lists only the keys that did not match,
            // e.g. "F1 defaults (Duration)" if only the duration default differs.
            Check(config.Values.All(v => v), "F1 defaults (" + string.Join(",", config.Where(kv => !kv.Value).Select(kv => kv.Key)) + ")");

            // Each effect stage plays the user's custom combustion preset when one exists,
            // otherwise the default; headless it plays nothing.
            foreach (string stage in new[] { "UndyingWillTrigger", "UndyingWillActive", "UndyingWillHeal" })
            {
                bool custom = CombustionPreset.HasCustom(stage);
                bool played = CombustionPreset.Play(p.transform.position, stage);
                // Without graphics the check always passes, so the custom-versus-default rule is
                // enforced only when graphics are on.
                Check(!NetworkMagic.Graphics || played == custom,
                    "effect stage accepted with " + (custom ? "the user's custom preset " : "default ") + stage);
            }
            // Exact conversion accounting needs the received-damage factor at 1.
            Check(Game.m_localDamgeTakenRate == 1f, "damage taken rate is 1 (exact conversion checks)");

            // Fixed test configuration: 30% seam, 4 s, 60 s cycle, heal weight 1,
            // stamina toggle off unless a stage changes it.
            UndyingWill.HealthThreshold.Value = 0.30f;
            // The short duration and cooldown keep the whole run within seconds. Removing the
            // status and zeroing NextTrigger below stops a state left over from earlier play from
            // affecting the first trigger.
            UndyingWill.Duration.Value = 4f;
            UndyingWill.Cooldown.Value = 60f;
            UndyingWill.HealPerDamage.Value = 1f;
            UndyingWill.Stamina.Value = 0f;
            p.GetSEMan().RemoveStatusEffect(UndyingWill.StatusHash, true);
            UndyingWill.NextTrigger = 0f;

            // ------------------------------------------------------------- try it out
            const int slot = Slot;
            // The slot's existing binding is saved from the player's custom data so the finally
            // block can restore it after the test clears the slot.
            string key = "RenteNix.RuneHotbar.v1." + slot;
            string previous = null;
            p.m_customData.TryGetValue(key, out previous);
            ItemDrop.ItemData bag = null;
            GameCamera gc = GameCamera.instance;
            try
            {
                float max = p.GetMaxHealth();
                Plugin.instance.InfoLog("UNDYING_WILL_FIXTURE maxHealth=" + max);
                Check(max >= 10f, "player has health to test with (" + max + ")");

                // ---- Not bound: nothing changes.
                RuneHotbar.Clear(slot);
                Check(!UndyingWill.Slotted(p), "not bound: passive inactive");
                p.SetHealth(max);
                int triggers = UndyingWill.Triggers;
                // From full health, 80% of max leaves 20%, under the 30% threshold; the check
                // expects a "not slotted" refusal instead of a trigger.
                Hit(p, max * 0.8f); // would cross the seam if it were slotted
                Check(!UndyingWill.Active(p) && UndyingWill.Triggers == triggers
                      && UndyingWill.LastRefusal == "not slotted",
                    "not bound: dropping to 20% does not trigger");

                // ---- Bind it.
                ItemDrop.ItemData rune = UndyingWill.Give(p);
                Check(!RuneRegistry.Cast(p, rune) && !UndyingWill.Active(p),
                    "using the rune casts nothing (passive)");
                bag = RuneBag.Give(p);
                Check(bag != null && RuneBag.Open(p, bag), "rune bag opened");
                // The rune is moved into the bag and then looked up there again, because the bind
                // call takes the item as it sits in the bag's container.
                RuneBag.Contents.MoveItemToThis(p.GetInventory(), rune);
                ItemDrop.ItemData inBag = RuneBag.Contents.GetAllItems()
                    .Single(i => i.m_dropPrefab && i.m_dropPrefab.name == "RenteNix_UndyingWillRune");
                Check(RuneHotbar.Bind(slot, inBag, RuneBag.Contents), "rune bound to rune bar slot " + (slot + 1));
                RuneBag.Close();
                yield return new WaitForSeconds(0.3f);
                // The slot label strings are compared exactly as the passive produces them.
                Check(UndyingWill.Slotted(p) && UndyingWill.SlotLabel(p) == "Pronta",
                    "bound and available: passive ready (slot shows 'Pronta')");

                // ---- Above the seam nothing happens.
                p.SetHealth(max);
                // Full health minus 50% leaves 50%, above the 30% threshold, so health must drop
                // normally and nothing may trigger.
                Hit(p, max * 0.5f); // 50%
                Check(!UndyingWill.Active(p) && Near(p.GetHealth(), max * 0.5f, max),
                    "hit leaving 50% does not trigger");

                // ---- Crossing the seam: the hit lands and the passive triggers.
                int visuals = UndyingWill.TriggerVisuals;
                float before = Time.time;
                // From 50%, a 25% hit leaves 25%, which is at or under 30%. The crossing hit
                // itself is applied as damage, so health must read 25% rather than rising.
                Hit(p, max * 0.25f); // 25%
                Check(UndyingWill.Active(p) && UndyingWill.Triggers == triggers + 1
                      && Near(p.GetHealth(), max * 0.25f, max),
                    "hit leaving 25% (<=30%) triggers; that hit still lands");
                // NextTrigger is kept in Time.time seconds: trigger time plus the 60 s cooldown,
                // within 0.1 s.
                Check(Mathf.Abs(UndyingWill.NextTrigger - (before + 60f)) < 0.1f,
                    "cooldown 60 s counted from the trigger");
                Check(Until(p) > UndyingWill.Now && Until(p) < UndyingWill.Now + 42000000L,
                    "end time published on the player ZDO");
                Check(UndyingWill.TriggerVisuals == visuals + (NetworkMagic.Graphics ? 1 : 0),
                    NetworkMagic.Graphics ? "trigger visual played once" : "headless plays no trigger visual");
                Check(UndyingWill.SlotLabel(p).StartsWith("ATIVA"),
                    "slot shows the active state (" + UndyingWill.SlotLabel(p) + ")");
                yield return new WaitForSeconds(0.3f);

                // ---- Blue fire and recovery on the incoming hits.
                Check(UndyingFireTracker.Tracked(p), "blue fire tracked from the ZDO");
                if (NetworkMagic.Graphics)
                {
                    UndyingWillFire fire = p.GetComponentInChildren<UndyingWillFire>();
                    Check(fire && fire.HasNative && fire.GetComponentsInChildren<ParticleSystem>()
                          .Any(ps => ps.isPlaying && ps.particleCount > 0),
                        "native blue fire attached and burning on the player");
                }
                else
                    Check(!p.GetComponentInChildren<UndyingWillFire>(), "headless creates no fire visuals");

                float healthBefore = p.GetHealth();
                int conversions = UndyingWill.Conversions;
                visuals = UndyingWill.HealVisuals;
                // With HealPerDamage 1, 10% of max in damage must add 10% of max in health. For
                // max 100 at 25 health this expects about 35, and one new conversion whose
                // recorded hit is this exact object.
                HitData small = Hit(p, max * 0.10f); // 10% of max health of damage
                Check(Near(p.GetHealth(), healthBefore + max * 0.10f, max)
                      && UndyingWill.Conversions == conversions + 1 && ReferenceEquals(UndyingWill.LastConverted, small),
                    "10% of damage became 10% of healing (" + healthBefore.ToString("0.0") + " -> " + p.GetHealth().ToString("0.0") + ")");
                Check(UndyingWill.HealVisuals == visuals + (NetworkMagic.Graphics ? 1 : 0),
                    "heal visual per converted hit");

                // Healing is capped at max health.
                p.SetHealth(max * 0.2f);
                Hit(p, max * 5f);
                Check(!p.IsDead() && Near(p.GetHealth(), max, max),
                    "while active, even a hit of 5x max health heals (capped at max)");

                // ---- Damage through the native damage path: every type and the DoT.
                p.SetHealth(max * 0.5f);
                conversions = UndyingWill.Conversions;
                // This hit goes through Character.Damage instead of ApplyDamage and carries fire
                // and blunt instead of untyped damage. For max 100 that is 20 fire plus 5 blunt.
                // The check only requires that health did not fall and that at least one
                // conversion was counted.
                HitData mixed = new HitData { m_point = p.GetCenterPoint() };
                mixed.m_damage.m_fire = max * 0.20f;
                mixed.m_damage.m_blunt = max * 0.05f;
                p.Damage(mixed);
                yield return Frames(2);
                Check(p.GetHealth() >= max * 0.5f - 0.01f && UndyingWill.Conversions > conversions,
                    "native damage path converted (blunt+fire hit healed: " + p.GetHealth().ToString("0.0") + ")");

                // If fire did stick, let its ticks heal too (only meaningful when present).
                bool burning = p.GetSEMan().HaveStatusEffect("Burning".GetStableHashCode());
                float healthBurning = p.GetHealth();
                int conversionsBurning = UndyingWill.Conversions;
                yield return new WaitForSeconds(1.3f); // > one 1 s Burning tick
                Check(!burning || (p.GetHealth() >= healthBurning - 0.01f && UndyingWill.Conversions > conversionsBurning),
                    !burning ? "no Burning on the player (fire resisted); DoT conversion not observed"
                    : "Burning ticks also heal (" + (UndyingWill.Conversions - conversionsBurning) + " ticks)");

                // ---- One use only: the rune does nothing while active.
                Check(!UndyingWill.TryCast(p) && UndyingWill.Active(p), "using the rune while active changes nothing");

                // ---- Duration: the status end brings everything back.
                yield return WaitFor(() => !UndyingWill.Active(p), 4.0f); // 4 s total
                float elapsed = Time.time - before;
                Check(!UndyingWill.Active(p) && elapsed > 3.5f
                      && elapsed < 4.8f,
                    "status lasts Duration (" + elapsed.ToString("0.0") + " s)");
                // Any Burning left over is removed here so its ticks do not change the health
                // readings in the stages that follow, once damage hurts again.
                p.GetSEMan().RemoveStatusEffect("Burning".GetStableHashCode(), true);
                yield return new WaitForSeconds(0.3f);
                Check(Until(p) == 0L && !UndyingFireTracker.Tracked(p)
                      && !p.GetComponentInChildren<UndyingWillFire>(),
                    "ZDO cleared and blue fire removed");

                // ---- Back to normal: damage hurts again, the seam re-arms, the cooldown holds.
                p.SetHealth(max);
                // From full health, 10% must leave 90%. The next 70% hit brings health to 20%,
                // crossing the threshold, but the cooldown from the first trigger is still
                // running, so the refusal must be "cooldown" and the label must show a countdown
                // ending in "s".
                Hit(p, max * 0.10f);
                Check(Near(p.GetHealth(), max * 0.90f, max), "after the end, damage hurts again");
                Hit(p, max * 0.70f); // would cross the seam
                Check(!UndyingWill.Active(p) && UndyingWill.LastRefusal == "cooldown"
                      && UndyingWill.SlotLabel(p).EndsWith("s") && !UndyingWill.SlotLabel(p).StartsWith("ATIVA"),
                    "cooldown blocks the trigger (slot " + UndyingWill.SlotLabel(p) + ")");
                // The cooldown is cleared so that only stamina can block. A cost of 20 is set and
                // stamina drained to zero, so the 50% to 20% crossing must be refused with
                // "stamina".
                UndyingWill.NextTrigger = 0f;
                UndyingWill.Stamina.Value = 20f;
                p.UseStamina(p.GetStamina());
                p.SetHealth(max * 0.5f);
                Hit(p, max * 0.30f);
                Check(!UndyingWill.Active(p) && UndyingWill.LastRefusal == "stamina",
                    "without enough stamina it does not trigger");
                // With stamina refilled, the same crossing must trigger and spend the configured
                // 20, allowing a margin from 19.9 to 20.5.
                p.AddStamina(200f);
                float stamina = p.GetStamina();
                p.SetHealth(max * 0.5f);
                Hit(p, max * 0.30f);
                Check(UndyingWill.Active(p) && stamina - p.GetStamina() > 19.9f
                      && stamina - p.GetStamina() < 20.5f,
                    "with Stamina 20 it triggers and spends 20");
                UndyingWill.Stamina.Value = 0f;
                // Removing the status by hand must also clear the published end time within two
                // frames, just as natural expiry does.
                p.GetSEMan().RemoveStatusEffect(UndyingWill.StatusHash, true); // end this episode
                yield return Frames(2);
                Check(!UndyingWill.Active(p) && Until(p) == 0L, "status removal clears the ZDO");

                // ---- Empty the slot: inactive again.
                RuneHotbar.Clear(slot);
                // The cooldown is zeroed so that the empty slot is the only possible reason for
                // the "not slotted" refusal.
                UndyingWill.NextTrigger = 0f;
                p.SetHealth(max);
                Hit(p, max * 0.80f);
                Check(!UndyingWill.Slotted(p) && !UndyingWill.Active(p)
                      && UndyingWill.LastRefusal == "not slotted",
                    "unbound again: no trigger");

                // A lethal hit is not exercised here: it would kill the test character.
                Plugin.instance.InfoLog("UNDYING_WILL_NOTE lethal hits are not exercised automatically (it would kill the test character); the trigger runs only after ApplyDamage on a living player.");

                // Screenshots run only with this command-line flag. The slot was cleared above, so
                // the rune is bound again first. The nested coroutine is stepped by hand inside
                // this try, so every value it yields passes through here and the finally block
                // still runs after it.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-undying-capture") >= 0)
                {
                    Check(RuneBag.Open(p, bag) && RuneHotbar.Bind(slot,
                            RuneBag.Contents.GetAllItems().Single(i => i.m_dropPrefab
                                && i.m_dropPrefab.name == "RenteNix_UndyingWillRune"), RuneBag.Contents),
                        "rebound for the capture");
                    RuneBag.Close();
                    IEnumerator capture = Capture(p, max);
                    while (capture.MoveNext()) yield return capture.Current;
                }
            }
            finally
            {
                // Re-enables the game camera in case Capture disabled it and a check or error
                // ended it before it switched the camera back.
                if (gc) gc.enabled = true;
                p.GetSEMan().RemoveStatusEffect(UndyingWill.StatusHash, true);
                p.GetSEMan().RemoveStatusEffect("Burning".GetStableHashCode(), true);
                // These restore the default values that the opening checks require, not any values
                // the user had set before the test.
                UndyingWill.HealthThreshold.Value = 0.30f;
                UndyingWill.Duration.Value = 6f;
                UndyingWill.Cooldown.Value = 180f;
                UndyingWill.HealPerDamage.Value = 1f;
                UndyingWill.Stamina.Value = 0f;
                UndyingWill.NextTrigger = 0f;
                RuneBag.Close();
                RuneHotbar.Clear(slot);
                // A previous binding is restored only if one was saved; otherwise the slot stays
                // empty.
                if (previous != null)
                {
                    p.m_customData[key] = previous;
                    RuneHotbar.ReloadBindings();
                }
                if (bag != null && p.GetInventory().ContainsItem(bag)) p.GetInventory().RemoveItem(bag);
                // The matching items are copied to a list first so the inventory is not changed
                // while it is being enumerated.
                foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems()
                             .Where(i => i.m_dropPrefab && i.m_dropPrefab.name == "RenteNix_UndyingWillRune").ToList())
                    p.GetInventory().RemoveItem(i);
                p.SetHealth(p.GetMaxHealth());
            }
        }

        // Screenshots, only with the capture flag: the trigger, the blue fire with the player
        // at 50% and a healed hit, and a native-fire reference.
        private static IEnumerator Capture(Player p, float max)
        {
            // Screenshots go into an evidence folder beside the directory that holds the lab
            // override path.
            string folder = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "..", "evidence");
            Camera cam = Camera.main;
            GameCamera gc = GameCamera.instance;
            // With the game camera disabled, the camera pose set below is not overridden for the
            // duration of the shots.
            if (gc) gc.enabled = false;
            // The longer duration keeps the status active across both timed shots and the healed
            // hit that follows them.
            UndyingWill.Duration.Value = 12f;
            UndyingWill.NextTrigger = 0f;
            p.SetHealth(max * 0.5f);
            // The facing is flattened and normalized so the camera sits 3.2 m in front of the
            // player at a fixed height, looking back at the body.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            cam.transform.position = p.GetCenterPoint() + fwd * 3.2f + Vector3.up * 0.6f;
            cam.transform.LookAt(p.GetCenterPoint());

            // From 50%, a 30% hit leaves 20%, which triggers the passive.
            Hit(p, max * 0.3f); // 50% -> 20%: trigger
            int shot = 0;
            foreach (float delay in new[] { 0.25f, 1.5f })
            {
                yield return new WaitForSeconds(delay);
                // Shots are numbered in order, 1 and 2 here and 3 for the healed hit, so the files
                // sort in the order taken.
                string path = Path.GetFullPath(Path.Combine(folder, "undying-will-" + (++shot) + ".png"));
                // The screenshot is written at the end of the frame, so the path is logged only
                // after one more frame.
                ScreenCapture.CaptureScreenshot(path);
                yield return null;
                Plugin.instance.InfoLog("UNDYING_WILL_CAPTURE " + path);
            }
            // Three-quarter view.
            cam.transform.position = p.GetCenterPoint() - fwd * 3f + Vector3.right * 1.5f + Vector3.up * 1f;
            cam.transform.LookAt(p.GetCenterPoint());
            yield return new WaitForSeconds(0.5f);
            Hit(p, max * 0.15f); // healed hit: the burst
            yield return new WaitForSeconds(0.15f);
            string heal = Path.GetFullPath(Path.Combine(folder, "undying-will-" + (++shot) + "-heal.png"));
            ScreenCapture.CaptureScreenshot(heal);
            yield return new WaitForSeconds(0.5f);
            Plugin.instance.InfoLog("UNDYING_WILL_CAPTURE " + heal);

            // The status is removed before the reference shot so the passive's own fire is gone
            // and only the spawned prefab shows.
            p.GetSEMan().RemoveStatusEffect(UndyingWill.StatusHash, true);
            yield return new WaitForSeconds(0.4f);
            // Native-fire reference: a disposable native spawn on the player.
            GameObject native = UnityEngine.Object.Instantiate(UndyingWill.BlueFire, p.GetCenterPoint(), Quaternion.identity);
            yield return new WaitForSeconds(1f);
            string refPath = Path.GetFullPath(Path.Combine(folder, "undying-will-0-native-reference.png"));
            ScreenCapture.CaptureScreenshot(refPath);
            yield return new WaitForSeconds(0.5f);
            // A spawn with a valid network view is destroyed through ZNetScene; any other is
            // destroyed as a plain Unity object.
            ZNetView zn = native ? native.GetComponent<ZNetView>() : null;
            if (zn && zn.IsValid()) ZNetScene.instance.Destroy(native);
            else if (native) UnityEngine.Object.Destroy(native);
            Plugin.instance.InfoLog("UNDYING_WILL_CAPTURE " + refPath);

            if (gc) gc.enabled = true;
        }
    }
}
