/*
 * Runs a live soul-link scenario on a temporary platform high above the player, and throws at the
 * first expectation that fails. Run waits for the player to settle and checks registration and
 * effects. It then builds the deck and spawns two tamed creatures and one hostile. From there it
 * walks through a control hit, the split, mitigation order, the shape of the moved hit, refusals,
 * the three ways a link ends and the cast costs. The test hooks on SoulLink are set along the way,
 * and Run's finally block puts back modifiers, hooks, platform, position and health. Measure and
 * Capture are stepped by hand inside Run, so their frame waits pass through to the caller.
 */
using System.Collections;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test;

/// <summary>
/// The soul link, proven with real player and real monsters: cast in the normal context, link formed with formation
/// effects, split damage arrives on both sides with the caster first, the moved part keeps its type and attacker but
/// never mitigates with the ally or hits back, the bond breaks on death / by distance / on timeout, the ally side is
/// released when the caster side disappears, a linked caster cannot cast again, a cast without a target spends nothing.
/// </summary>
internal static class SoulLinkTest
{
    /// <summary>
    /// The ref return lets one member of the caster's private damage modifiers be assigned in
    /// place, and the whole saved value be written back later.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, HitData.DamageModifiers> mods =
        AccessTools.FieldRefAccess<Character, HitData.DamageModifiers>("m_damageModifiers");

    /// <summary>
    /// Throwing stops the coroutine at the first failure, and Run's finally block still runs. Each
    /// passing check writes one line with a fixed prefix, so the log lists every assertion reached.
    /// </summary>
    private static void Check(bool ok, string what)
    {
        if (!ok)
        {
            throw new System.Exception("SOUL_LINK_FAIL " + what);
        }

        Plugin.instance.InfoLog("SOUL_LINK_PASS " + what);
    }

    /// <summary>Teleport through both the transform and the body: a ragdoll's body replays its old position afterwards.</summary>
    private static void Place(Character c, Vector3 at)
    {
        c.transform.position = at;
        Rigidbody body = c.GetComponent<Rigidbody>();
        if (body)
        {
            body.position = at;
            // Clears leftover velocity so a fall or push from before the teleport does not carry
            // the body off the new spot.
            body.linearVelocity = Vector3.zero;
        }
    }

    private static bool HasSE(Character c, int hash)
    {
        // Unity's bool conversion is false for a null or destroyed character, so this returns
        // false instead of throwing once a creature is gone.
        return c && c.GetSEMan().HaveStatusEffect(hash);
    }

    private static bool Near(float a, float b, float tol = 0.15f)
    {
        // Absolute tolerance, so Near(6.9f, 7f) is true with the default 0.15.
        return Mathf.Abs(a - b) <= tol;
    }

    /// <summary>Expire the link natively, the way a timed status expires: the period is checked, nobody pushes.</summary>
    private static void Expire(Character c)
    {
        ZDO zdo = NetworkMagic.Data(c);
        if (zdo != null)
        {
            // One tick before now, so the link's own periodic check finds it past due without
            // anyone calling End. Nothing is written when the character has no ZDO.
            zdo.Set(SoulLink.UntilHash, SoulLink.Now - 1);
        }
    }

    /// <summary>A plain hit that cannot be blocked or dodged and carries no push or stagger.</summary>
    private static HitData Hit(float amount, Character attacker, bool slash = false)
    {
        HitData hit = new HitData();
        if (slash)
        {
            // A slash hit is needed where a damage modifier must act, as with the immune caster.
            // Otherwise the generic damage field is used.
            hit.m_damage.m_slash = amount;
        }
        else
        {
            hit.m_damage.m_damage = amount;
        }

        hit.m_dodgeable = false;
        hit.m_blockable = false;
        hit.m_pushForce = 0;
        hit.m_staggerMultiplier = 0;
        // With no attacker, the hit carries no attacker at all.
        if (attacker)
        {
            hit.SetAttacker(attacker);
        }

        return hit;
    }

    /// <summary>Damage the caster and read both sides two frames later.</summary>
    private static IEnumerator Measure(Player p, Character ally, HitData hit, float[] lost)
    {
        // A coroutine cannot return values, so the caster's loss goes into lost[0] and the ally's
        // into lost[1]. The two frames give the transfer time to land on the ally.
        float before = p.GetHealth();
        float beforeAlly = ally.GetHealth();
        p.Damage(hit);
        yield return null;
        yield return null;
        lost[0] = before - p.GetHealth();
        lost[1] = beforeAlly - ally.GetHealth();
    }

    internal static IEnumerator Run(Player p)
    {
        // Waits at most 10 seconds for an attack, attachment, cutscene or teleport to finish, and
        // carries on after the timeout anyway.
        float settle = Time.time + 10f;
        while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < settle)
        {
            yield return null;
        }

        Check(SoulLink.Ready, "registered");
        GameObject rune = PrefabManager.Instance.GetPrefab("RenteNix_SoulLinkRune");
        Check(rune && RuneHotbar.Supported(rune.GetComponent<ItemDrop>().m_itemData), "hotbar support");
        Check(RuneBag.Accepts(rune.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");
        Check(ObjectDB.instance.GetStatusEffect(SoulLink.StatusHash) is SoulLinkStatus
             && ObjectDB.instance.GetStatusEffect(SoulLink.LinkedHash) is SoulLinkedStatus
             && ObjectDB.instance.GetStatusEffect(SoulLink.EchoHash) is SoulLinkEchoMarker,
            "caster status, ally status and transfer marker registered");
        // With graphics on, Play must report having played exactly when a custom preset exists for
        // the key. Headless, any result passes.
        foreach (string key in new[] { "SoulLinkCast", "SoulLinkBind", "SoulLinkMark", "SoulLinkTransfer" })
        {
            bool custom = PresetVfx.CombustionPreset.HasCustom(key);
            bool played = PresetVfx.CombustionPreset.Play(p.transform.position, key);
            Check(!NetworkMagic.Graphics || played == custom, "effect stage accepted with " + (custom ? "the user's custom preset " : "default ") + key);
        }

        // A deck in the sky, so the test runs on flat ground away from the world.
        Vector3 start = p.transform.position;
        TestArea.Reset(start, 150f);
        // Flattens the look direction. Looking straight up gives a near-zero vector, so world
        // forward is used instead.
        Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.1f)
        {
            forward = Vector3.forward;
        }

        // Horizontal right-hand direction, used to spread the spawns sideways.
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        GameObject platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
        platform.name = "SoulLink_TestPlatform";
        platform.layer = LayerMask.NameToLayer("terrain");
        // The deck is 80 m above the start. The 1 m thick cube is centred 0.5 m below it, so its
        // top face is at deck height and it spans 120 m by 120 m.
        Vector3 deck = start + Vector3.up * 80f;
        platform.transform.position = deck - Vector3.up * 0.5f;
        platform.transform.localScale = new Vector3(120f, 1f, 120f);
        // Saved before any change, so both the restore after the immunity check and the finally
        // block write back the untouched value.
        HitData.DamageModifiers savedModifiers = mods(p);
        try
        {
            yield return null;
            Place(p, deck + Vector3.up * 0.3f);
            p.SetLookDir(forward, 0f);
            // The ally stands 5 m ahead, the second ally 4 m to its right and the enemy 4 m to its
            // left.
            Character ally = TestArea.Spawn(deck + forward * 5f + Vector3.up * 0.2f, true, true);
            Character ally2 = TestArea.Spawn(deck + forward * 5f + right * 4f + Vector3.up * 0.2f, true, true);
            Character enemy = TestArea.Spawn(deck + forward * 5f - right * 4f + Vector3.up * 0.2f, false, true);
            yield return new WaitForSeconds(0.4f);
            Check(SoulLink.CanAlly(p, ally) && !SoulLink.CanAlly(p, enemy) && !SoulLink.CanAlly(p, p), "tamed creatures are allies; enemies and the caster are not");
            SoulLink.AllowTamed.Value = false;
            Check(!SoulLink.CanAlly(p, ally), "AllowTamed from F1 excludes tamed creatures");
            SoulLink.AllowTamed.Value = true;
            float max = p.GetMaxHealth();
            // Capped at 10 and at 40% of max health, so no hit here can kill. For example, max 25
            // gives 10 and max 20 gives 8.
            float amount = Mathf.Min(10f, max * 0.4f);
            float[] lost = new float[2];
            // Starting from full health means each measured loss is the whole damage taken.
            p.SetHealth(max);
            IEnumerator step = Measure(p, ally, Hit(amount, null), lost);
            while (step.MoveNext())
            {
                yield return step.Current;
            }

            // Caster loss with no link: the reference for the 70% and 50% shares and for the full
            // hit after the link ends.
            float control = lost[0];
            float allyBefore = ally.GetHealth();
            // The ally's own loss from 30% of the hit, so the ally-share check already includes
            // the ally's own reduction.
            ally.Damage(Hit(amount * 0.3f, null));
            yield return null;
            yield return null;
            float allyControl = allyBefore - ally.GetHealth();
            Plugin.instance.InfoLog("SOUL_LINK_CONTROL caster=" + control.ToString("0.000") + " ally=" + allyControl.ToString("0.000") + " maxHealth=" + max);
            Check(control > amount * 0.5f && lost[1] == 0, "control hit lands on the caster only");
            int arcs0 = SoulArc.Live;
            // A fixed link id makes the token comparisons below exact.
            SoulLink.TestToken = 4711;
            SoulLink.Cast(p, ally);
            yield return null;
            Check(SoulLink.IsSource(p) && SoulLink.Partner(p) == ally && SoulLink.Token(p) == 4711 && SoulLink.Token(ally) == 4711
                  && SoulLink.Confirmed(p, ally), "link written on both sides (caster names the ally, same link id)");
            Check(HasSE(p, SoulLink.StatusHash) && HasSE(ally, SoulLink.LinkedHash),
                "native status on both (HUD icon and timer)");
            Check(!SoulLink.IsSource(ally), "the ally is not a caster: one direction only");
            // Both sides are in ticks. 5_000_000 ticks is half a second, the allowed drift for
            // each side.
            Check(System.Math.Abs((SoulLink.Until(p) - SoulLink.Now) - (long)(SoulLink.Duration.Value * System.TimeSpan.TicksPerSecond)) < 5_000_000
                  && System.Math.Abs(SoulLink.Until(ally) - SoulLink.Until(p)) < 5_000_000,
                "duration from F1 (" + SoulLink.Duration.Value + "s) stored on both");
            if (NetworkMagic.Graphics)
            {
                Check(SoulArc.Live > arcs0, "the link forms with an arc");
            }
            else
            {
                Check(SoulArc.Live == arcs0, "headless draws no arcs");
            }

            yield return new WaitForSeconds(0.6f);
            if (NetworkMagic.Graphics)
            {
                Check(SoulThread.Live == 1 && SoulTracker.AllyOf(p) == ally, "soul thread drawn between caster and ally");
            }
            else
            {
                Check(SoulThread.Live == 0, "headless draws no thread");
            }

            p.SetHealth(max);
            int moved0 = SoulLink.Transfers;
            step = Measure(p, ally, Hit(amount, null), lost);
            while (step.MoveNext())
            {
                yield return step.Current;
            }

            Plugin.instance.InfoLog("SOUL_LINK_SPLIT caster=" + lost[0].ToString("0.000") + " ally=" + lost[1].ToString("0.000"));
            // The tolerance is 3% of the control plus 0.05. A control of 10 expects 7 ± 0.35.
            Check(Near(lost[0], control * 0.7f, control * 0.03f + 0.05f), "caster took 70% (" + lost[0].ToString("0.00") + " of " + control.ToString("0.00") + ")");
            Check(Near(lost[1], allyControl, allyControl * 0.03f + 0.05f), "ally took the other 30% (" + lost[1].ToString("0.00") + ")");
            Check(SoulLink.Transfers == moved0 + 1, "one transfer");
            // Both halves are the same hit: mitigation (immune caster here) applies after the split, not before.
            mods(p).m_slash = HitData.DamageModifier.Immune;
            p.SetHealth(max);
            step = Measure(p, ally, Hit(amount, null, slash: true), lost);
            while (step.MoveNext())
            {
                yield return step.Current;
            }

            // The ally must take more than half of its 30% share, while the caster loses
            // practically nothing.
            Check(lost[0] < 0.01f && lost[1] > amount * 0.3f * 0.5f,
                "split happens before the caster's mitigation (immune caster, ally still took " + lost[1].ToString("0.00") + ")");
            mods(p) = savedModifiers;

            // The moved part keeps its damage type and its attacker, carries no stagger, is marked, and cannot be blocked or dodged.
            HitData moved = SoulLink.TransferHit(Hit(amount, enemy, slash: true), 0.3f, ally, p.GetCenterPoint());
            Check(Near(moved.m_damage.m_slash, amount * 0.3f, 0.001f) && moved.m_damage.m_damage == 0
                  && moved.GetAttacker() == enemy && moved.m_statusEffectHash == SoulLink.EchoHash
                  && moved.m_staggerMultiplier == 0 && !moved.m_blockable && !moved.m_dodgeable,
                "moved part keeps the damage type and the attacker, marked, no stagger/block/dodge");
            // A marked hit is never moved again: it lands as it came.
            p.SetHealth(max);
            moved0 = SoulLink.Transfers;
            HitData marked = Hit(amount, null);
            // Carries the transfer marker, imitating a hit that has already been moved once.
            marked.m_statusEffectHash = SoulLink.EchoHash;
            step = Measure(p, ally, marked, lost);
            while (step.MoveNext())
            {
                yield return step.Current;
            }

            Check(SoulLink.Transfers == moved0 && lost[1] == 0, "marked hits are never moved again");
            // A hit that would not land on the caster moves nothing.
            p.SetHealth(max);
            moved0 = SoulLink.Transfers;
            // The caster is set as its own attacker. The check treats this as a hit that would not
            // land, so no share may move.
            step = Measure(p, ally, Hit(amount, p), lost);
            while (step.MoveNext())
            {
                yield return step.Current;
            }

            Check(SoulLink.Transfers == moved0 && lost[1] == 0, "a hit that would not land moves nothing");
            // Damage on the ally is not moved back to the caster.
            p.SetHealth(max);
            float casterHP = p.GetHealth();
            moved0 = SoulLink.Transfers;
            ally.Damage(Hit(40f, enemy));
            yield return null;
            yield return null;
            // The caster's health must be unchanged within 0.001 after 40 damage to the ally.
            Check(Near(p.GetHealth(), casterHP, 0.001f) && SoulLink.Transfers == moved0, "damage on the ally stays on the ally");

            // The share is read live: changing it changes the next split; it is then put back to 30.
            SoulLink.SharePercent.Value = 50;
            p.SetHealth(max);
            step = Measure(p, ally, Hit(amount, null), lost);
            while (step.MoveNext())
            {
                yield return step.Current;
            }

            Check(Near(lost[0], control * 0.5f, control * 0.03f + 0.05f), "SharePercent from F1 changes the split");
            SoulLink.SharePercent.Value = 30;

            // A linked pair refuses a second link on both sides.
            SoulLink.Bind(ally, 9999);
            yield return null;
            Check(SoulLink.Token(ally) == 4711, "an ally already linked refuses a second link");
            SoulLink.Bind(p, 9999);
            yield return null;
            Check(SoulLink.Token(p) == 4711 && !HasSE(p, SoulLink.LinkedHash), "a linked caster refuses to become someone's ally");
            // ...and a linked caster cannot cast again.
            SoulLink.NextCast = 0;
            p.AddStamina(500f);
            // Makes the aim resolve to the second ally whatever the player looks at.
            SoulLink.TestAim = pl => ally2;
            Check(!SoulLink.TryCast(p), "a linked caster cannot cast a second link");
            SoulLink.Bind(enemy, 7777);
            yield return null;
            Check(!SoulLink.Linked(enemy) && !HasSE(enemy, SoulLink.LinkedHash), "enemies refuse the link");

            int ended = SoulLink.Ended;
            // Either end reason is accepted for a dead ally.
            ally.SetHealth(0);
            yield return new WaitForSeconds(0.6f);
            Check(!SoulLink.IsSource(p) && !HasSE(p, SoulLink.StatusHash) && SoulLink.Ended == ended + 1
                  && (SoulLink.LastEnd == "ally died" || SoulLink.LastEnd == "ally lost"), "ally death ends the link");
            yield return new WaitForSeconds(0.5f);
            Check(SoulTracker.Count == 0 && SoulThread.Live == 0, "thread removed when the link ends");
            p.SetHealth(max);
            moved0 = SoulLink.Transfers;
            float casterHealth = p.GetHealth();
            // The same hit as the control, which must now land in full with no transfer.
            p.Damage(Hit(amount, null));
            yield return null;
            yield return null;
            Check(SoulLink.Transfers == moved0 && Near(casterHealth - p.GetHealth(), control, control * 0.03f + 0.05f),
                "after the link ends the caster takes the full hit");

            SoulLink.TestToken = 4712;
            SoulLink.Cast(p, ally2);
            yield return null;
            Check(SoulLink.Confirmed(p, ally2), "new link after the previous ended");
            // Puts the ally 5 m beyond BreakRange straight ahead. A BreakRange of 30 puts it 35 m
            // out.
            Place(ally2, deck + forward * (SoulLink.BreakRange.Value + 5) + Vector3.up * 0.2f);
            yield return new WaitForSeconds(0.4f);
            Check(!SoulLink.IsSource(p) && SoulLink.LastEnd == "too far",
                "link breaks beyond BreakRange (" + SoulLink.BreakRange.Value + " m)");
            // Gives the ally side time to notice that the caster side is gone and release itself.
            yield return new WaitForSeconds(3.8f);
            Check(!SoulLink.Linked(ally2) && !HasSE(ally2, SoulLink.LinkedHash), "ally side released when the caster side is gone");

            // Brings the ally back within range before the next link.
            Place(ally2, deck + forward * 5f + right * 4f + Vector3.up * 0.2f);
            yield return new WaitForSeconds(0.2f);
            SoulLink.TestToken = 4713;
            SoulLink.Cast(p, ally2);
            yield return null;
            // Only the caster side is expired, so the ally must release itself afterwards.
            Expire(p);
            yield return new WaitForSeconds(0.4f);
            Check(!SoulLink.IsSource(p) && !HasSE(p, SoulLink.StatusHash), "expired link: caster status removed");
            yield return new WaitForSeconds(3.8f);
            Check(!SoulLink.Linked(ally2), "expired link: ally released");

            // An ally already bound elsewhere refuses, and the caster drops the link.
            SoulLink.TestToken = 4714;
            ZDO data = NetworkMagic.Data(ally2);
            // A foreign id, valid for 100_000_000 ticks (10 seconds), makes the ally look bound
            // elsewhere.
            data.Set(SoulLink.TokenHash, 5555);
            data.Set(SoulLink.UntilHash, SoulLink.Now + 100_000_000);
            SoulLink.Cast(p, ally2);
            yield return new WaitForSeconds(3.5f);
            Check(!SoulLink.IsSource(p) && SoulLink.LastEnd == "refused" && SoulLink.Token(ally2) == 5555,
                "caster drops a link the ally refused");
            // Frees the ally from the foreign bond so later casts can link it.
            Expire(ally2);
            yield return new WaitForSeconds(0.3f);

            // Failure modes: nothing happens and nothing is spent (the real cast gesture, no aim result).
            SoulLink.NextCast = 0;
            // A zero token leaves the link id to the cast itself, which the later check expects to
            // be non-zero.
            SoulLink.TestToken = 0;
            p.AddStamina(500f);
            float stamina = p.GetStamina();
            int cast0 = SoulLink.CastCount;
            // An aim with no result: the cast must fail before any stamina or cast count is spent.
            SoulLink.TestAim = pl => null;
            Check(!SoulLink.TryCast(p) && Mathf.Approximately(p.GetStamina(), stamina) && SoulLink.CastCount == cast0,
                "no target: nothing happens and nothing is spent");

            // A cast with a target spends stamina once, and the cooldown then blocks a recast.
            SoulLink.TestAim = pl => ally2;
            Check(SoulLink.TryCast(p) && SoulLink.CastCount == cast0 + 1 && p.GetStamina() < stamina, "cast spends stamina once");
            yield return null;
            Check(SoulLink.Confirmed(p, ally2) && SoulLink.Token(p) != 0, "aimed ally linked with a random link id");
            // The cooldown is not cleared here, so a recast right after expiry must be blocked.
            Expire(p);
            yield return new WaitForSeconds(0.4f);
            Check(!SoulLink.TryCast(p), "cooldown blocks immediate recast");
            yield return new WaitForSeconds(3.8f);

            // Screenshots are taken only when this command-line switch is present.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-rentenix-soul-capture") >= 0)
            {
                IEnumerator capture = Capture(p, deck, forward);
                while (capture.MoveNext())
                {
                    yield return capture.Current;
                }
            }
        }
        finally
        {
            // Runs after a failed Check too, so the hooks, the modifiers and any live link never
            // outlast the test.
            mods(p) = savedModifiers;
            SoulLink.TestAim = null;
            SoulLink.TestToken = 0;
            if (SoulLink.IsSource(p))
            {
                SoulLink.End(p, "test");
            }

            Object.Destroy(platform);
            TestArea.Reset(start, 150f);
            Place(p, start + Vector3.up * 0.5f);
            p.SetHealth(p.GetMaxHealth());
        }
    }

    /// <summary>
    /// The acceptance frames: the bind splash, the thread drawn between caster and ally, and a damage transfer,
    /// saved as screenshots into the evidence folder.
    /// </summary>
    private static IEnumerator Capture(Player p, Vector3 deck, Vector3 forward)
    {
        // An evidence folder beside the directory that holds LabOverride. GetFullPath resolves the
        // parent step below.
        string folder = Path.Combine(Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "..", "evidence");
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        TestArea.Reset(deck, 60f);
        yield return new WaitForSeconds(0.3f);
        Character ally = TestArea.Spawn(deck + forward * 6f + right * 2f + Vector3.up * 0.2f, true, true);
        yield return new WaitForSeconds(0.4f);
        Place(p, deck + Vector3.up * 0.3f);
        p.SetLookDir(forward, 0f);
        Camera cam = Camera.main;
        GameCamera gc = GameCamera.instance;
        if (gc)
        {
            // Stops the game camera so it does not override the camera placement below.
            gc.enabled = false;
        }

        // Places the camera 3 m behind, 4 m right and 2.6 m up, aimed at a point between the
        // caster and the ally.
        cam.transform.position = deck - forward * 3f + right * 4f + Vector3.up * 2.6f;
        cam.transform.LookAt(deck + forward * 3f + right * 1f + Vector3.up * 1.1f);
        yield return new WaitForSeconds(0.6f);
        // A real cast with the cooldown cleared, stamina topped up and the aim fixed on the ally.
        SoulLink.NextCast = 0;
        p.AddStamina(500f);
        SoulLink.TestAim = pl => ally;
        SoulLink.TryCast(p);
        // A short wait so the bind splash is still on screen when the first frame is saved.
        yield return new WaitForSeconds(0.12f);
        string bind = Path.GetFullPath(Path.Combine(folder, "soul-link-1-bind.png"));
        ScreenCapture.CaptureScreenshot(bind);
        yield return new WaitForSeconds(1.2f);
        string thread = Path.GetFullPath(Path.Combine(folder, "soul-link-2-thread.png"));
        ScreenCapture.CaptureScreenshot(thread);
        // A real damage event, captured while its splash is still near the caster.
        yield return new WaitForSeconds(0.5f);
        p.SetHealth(p.GetMaxHealth());
        // The same capped hit as in Run, so the transfer effect fires toward the ally.
        p.Damage(Hit(Mathf.Min(10f, p.GetMaxHealth() * 0.4f), null));
        yield return new WaitForSeconds(0.08f);
        string transfer = Path.GetFullPath(Path.Combine(folder, "soul-link-3-transfer.png"));
        ScreenCapture.CaptureScreenshot(transfer);
        yield return new WaitForSeconds(0.6f);
        // Logs the three absolute paths of the saved frames.
        Plugin.instance.InfoLog("SOUL_LINK_CAPTURE " + bind + " " + thread + " " + transfer);
        if (gc)
        {
            gc.enabled = true;
        }

        // Ends the capture link with the same reason Run's cleanup uses.
        SoulLink.End(p, "test");
    }
}
