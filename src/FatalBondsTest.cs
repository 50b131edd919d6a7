/*
 * Drives Fatal Bonds through a full in-game scenario as one Unity coroutine: Run waits for the
 * player to be free, checks registration and the node packing, then builds a floating platform and
 * spawns creatures at fixed offsets. It casts and inspects the ZDO, health and visuals after each
 * step. Every step goes through Check, which logs a pass line or throws and so ends the coroutine
 * at the first failure. Tuning values, test hooks, the platform and the player's position are all
 * restored in the finally block. Capture runs only when its command-line switch is present, and
 * its yields are forwarded through Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using RenteNix.Test.PresetVfx;

namespace RenteNix.Test
{
    /// <summary>
    /// Fatal Bonds end to end: five creatures chained by arcs, each carrying the
    /// player's skull, and damage to any one of them felt by all of them. The
    /// chain order and shared hits travel in the ZDO (status effects are per
    /// client - a bond built in memory would share damage on the caster's
    /// machine only), so every check reads the ZDO of the right machine. A
    /// chained area, two tamed allies and a far creature are the decoys.
    /// </summary>
    internal static class FatalBondsTest
    {
        /// <summary>
        /// Throwing rather than returning false stops the coroutine at the first failed
        /// expectation, so a later check never runs on a broken state, and the finally block in Run
        /// still cleans up.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception("FATAL_BONDS_FAIL " + what);
            }
            Plugin.instance.InfoLog("FATAL_BONDS_PASS " + what);
        }

        private static void Place(Player p, Vector3 at)
        {
            // Both the transform and the rigidbody are moved and velocity is cleared; moving only
            // the transform could leave the physics body to pull the player back or keep them
            // falling.
            p.transform.position = at;
            var body = p.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }

        private static bool HasSE(Character c)
        {
            // The Unity bool test makes this false for a null or destroyed character instead of
            // throwing.
            return c && c.GetSEMan().HaveStatusEffect(FatalBonds.StatusHash);
        }

        private static int Index(Character c)
        {
            // Reads the packed chain node from the creature's ZDO and keeps only the index half;
            // Parent below keeps the other half.
            FatalBonds.Unpack(FatalBonds.Node(c), out int index, out _);
            return index;
        }

        private static int Parent(Character c)
        {
            FatalBonds.Unpack(FatalBonds.Node(c), out _, out int parent);
            return parent;
        }

        /// <summary>Removes a creature's bond without the wall clock: the bond
        /// ends centrally, within a frame, instead of after its duration.</summary>
        private static void Expire(Character c)
        {
            var zdo = NetworkMagic.Data(c);
            if (zdo != null)
            {
                // One tick before the current time is already past, so the bond counts as over at
                // its next check and needs no real waiting.
                zdo.Set(FatalBonds.UntilHash, FatalBonds.Now - 1);
            }
        }

        /// <summary>A pure hit the creature distributes: no dodge, no block, no
        /// bonus, the attacker named so kill credit goes to the player.</summary>
        private static HitData Pure(float amount, Character attacker)
        {
            var hit = new HitData();
            hit.m_damage.m_damage = amount;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            // The attacker is optional; without one the hit carries no kill credit.
            if (attacker)
            {
                hit.SetAttacker(attacker);
            }
            return hit;
        }

        internal static IEnumerator Run(Player p)
        {
            var deadline = Time.time + 10f;
            // Waits up to ten seconds for the player to leave any attack, attachment, cutscene or
            // teleport, then carries on regardless so a stuck state cannot hang the test.
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline)
            {
                yield return null;
            }

            // Registration and the hotbar carrier
            Check(FatalBonds.Ready, "registered");
            var prefab = PrefabManager.Instance.GetPrefab("RenteNix_FatalBondsRune");
            Check(prefab && RuneHotbar.Supported(prefab.GetComponent<ItemDrop>().m_itemData), "hotbar support");
            Check(RuneBag.Accepts(prefab.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");
            var status = ObjectDB.instance.GetStatusEffect(FatalBonds.StatusHash);
            var trophy = PrefabManager.Instance.GetPrefab("TrophySkeleton");
            Check(status is FatalBondsStatus && status.m_name == "Fatal Bonds", "Fatal Bonds status registered");
            // The icon must be the very sprite of the skeleton trophy item, so the comparison is
            // by reference, not by name.
            Check(status.m_icon && trophy && status.m_icon == trophy.GetComponent<ItemDrop>().m_itemData.GetIcon(),
                "status icon is the native skeleton skull (" + (status.m_icon ? status.m_icon.name : "none") + ")");
            Check(ObjectDB.instance.GetStatusEffect(FatalBonds.EchoHash) is FatalBondsEchoMarker, "echo marker registered");
            Check(FatalBonds.JumpFx && FatalBonds.JumpFx.name == "fx_Lightning",
                "native fx_Lightning found for the jumps");
            foreach (var stage in new[] { "FatalBondsCast", "FatalBondsJump", "FatalBondsMark", "FatalBondsEcho" })
            {
                // A stage passes when playing it reports the same result as the presence of a
                // custom preset; headless runs skip this because nothing is drawn.
                var custom = CombustionPreset.HasCustom(stage);
                var played = CombustionPreset.Play(p.transform.position, stage);
                Check(!NetworkMagic.Graphics || played == custom, "effect stage accepted with " + (custom ? "the user's custom preset " : "default ") + stage);
            }

            // Chain packing round-trips, parents may be players
            for (var i = 0; i < 12; i++)
            {
                // Parent runs from -1, the chain root, up to i-1, so every index is paired with
                // each earlier node; for twelve indices that is 78 pairs.
                for (var parent = -1; parent < i; parent++)
                {
                    FatalBonds.Unpack(FatalBonds.Pack(i, parent), out int indexBack, out int parentBack);
                    if (indexBack != i || parentBack != parent)
                    {
                        // Check(false) throws, so the pass line below is only reached when all 78
                        // pairs came back unchanged.
                        Check(false, "node packing " + i + "<" + parent);
                    }
                }
            }
            Check(true, "node packing round-trips for 12 bonds");

            // The field: a platform the runes can land on, five creatures for a
            // chain, an ally and a distant one that must not be in it
            var start = p.transform.position;
            TestArea.Reset(start, 150f);
            // Flattening the look direction keeps the layout level; looking almost straight up or
            // down leaves a near-zero vector, hence the fallback to world forward.
            var forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.1f)
            {
                forward = Vector3.forward;
            }
            var right = Vector3.Cross(Vector3.up, forward);
            var platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.name = "FatalBonds_TestPlatform";
            platform.layer = LayerMask.NameToLayer("terrain");
            var deck = start + Vector3.up * 80f;
            // The cube is one metre thick and centred half a metre below deck, so its top face
            // sits exactly at deck height.
            platform.transform.position = deck - Vector3.up * 0.5f;
            platform.transform.localScale = new Vector3(70f, 1f, 70f);

            try
            {
                yield return null;
                // The player stands 8 m behind the deck centre and the group is 6 m ahead of it,
                // 14 m away in all.
                Place(p, deck - forward * 8f + Vector3.up * 0.3f);
                var group = deck + forward * 6f;
                // Layout along the right axis: A at 0, B and C at ±3 m, D and E at ±9 m, far at
                // +22 m, and the tamed ally 2 m in front of A.
                var a = TestArea.Spawn(group + Vector3.up * 0.2f);
                var b = TestArea.Spawn(group + right * 3f + Vector3.up * 0.2f);
                var c = TestArea.Spawn(group - right * 3f + Vector3.up * 0.2f);
                var d = TestArea.Spawn(group + right * 9f + Vector3.up * 0.2f);
                var e = TestArea.Spawn(group - right * 9f + Vector3.up * 0.2f);
                var far = TestArea.Spawn(group + right * 22f + Vector3.up * 0.2f);
                var ally = TestArea.Spawn(group + forward * 2f + Vector3.up * 0.2f, tame: true);
                yield return new WaitForSeconds(0.3f);   // awake before reading unique ids

                // Selection before any bond: A, then only B/C (A, 9m), then the
                // two jumps C could not make, never a player, never an ally
                var selection = FatalBonds.SelectBonds(p, a);
                Check(selection.Count == 5 && selection[0].Target == a && selection[0].Parent == -1,
                    "five bonds from the first target (" + selection.Count + ")");
                Check(selection.Skip(1).Take(2).All(l => l.Parent == 0)
                      && new HashSet<Character>(selection.Skip(1).Take(2).Select(l => l.Target)).SetEquals(new[] { b, c }),
                      "the first target jumps to its two neighbours");
                Check(selection.Skip(3).All(l => l.Parent == 1 || l.Parent == 2)
                      && new HashSet<Character>(selection.Skip(3).Select(l => l.Target)).SetEquals(new[] { d, e }),
                      "the two jumps it could not make are passed on by B and C");
                Check(!selection.Any(l => l.Target == far || l.Target == ally || l.Target == p),
                    "creatures out of reach, tamed allies and players are never bonded");
                // With MaxBonds at 3 the chain stops after A, B and C.
                FatalBonds.MaxBonds.Value = 3;
                Check(FatalBonds.SelectBonds(p, a).Count == 3, "MaxBonds from F1 limits the chain");
                FatalBonds.MaxBonds.Value = 5;
                // At 2 m no creature is within reach of A, so only A itself is selected; the value
                // goes back to 8 m, where B and C (3 m from A) qualify but D and E (9 m) need the
                // 6 m jump from B or C.
                FatalBonds.JumpRange.Value = 2f;
                Check(FatalBonds.SelectBonds(p, a).Count == 1, "JumpRange from F1 limits the jumps");
                FatalBonds.JumpRange.Value = 8f;

                // Baselines for the applications counter and the live arc count, so the checks
                // below measure only what this cast adds.
                var applied = FatalBonds.Applications;
                var arcs0 = BondArc.Live;
                // A pinned group id lets the later checks and BondTracker.Members look the chain
                // up by a known value.
                FatalBonds.TestGroup = 31337;
                var bonds = FatalBonds.Cast(p, a);
                // One frame so the applied bonds are written to the ZDO before they are read back.
                yield return null;
                Check(bonds == 5 && FatalBonds.Applications == applied + 5,
                    "cast bonds five creatures");
                var bonded = new[] { a, b, c, d, e };
                Check(bonded.All(x => FatalBonds.Group(x) == 31337 && HasSE(x)),
                    "all five share one bond (ZDO and native status)");
                Check(Index(a) == 0 && Parent(a) == -1 && Parent(b) == 0 && Parent(c) == 0
                      && (Parent(d) == Index(b) || Parent(d) == Index(c))
                      && (Parent(e) == Index(b) || Parent(e) == Index(c)),
                    "jump order stored in the ZDO");
                Check(!FatalBonds.Bonded(far) && !FatalBonds.Bonded(ally) && !FatalBonds.Bonded(p), "nothing else bonded");
                // The timer is read through the ZDO, so the Duration from F1
                // applies to the whole chain
                Check(Math.Abs(FatalBonds.Until(a) - FatalBonds.Now - (long)(FatalBonds.Duration.Value * TimeSpan.TicksPerSecond)) < 500 * TimeSpan.TicksPerMillisecond,
                    "duration from F1 (" + FatalBonds.Duration.Value + "s) stored in the ZDO");
                if (NetworkMagic.Graphics)
                {
                    // At least, not exactly, five new arcs, because other arcs may already be
                    // live.
                    Check(BondArc.Live >= arcs0 + 5, "the chain is drawn: one arc per jump (" + (BondArc.Live - arcs0) + ")");
                }
                else
                {
                    Check(BondArc.Live == arcs0, "headless draws no arcs");
                }

                // Skulls on every bonded creature and nowhere else
                yield return new WaitForSeconds(0.6f);
                if (NetworkMagic.Graphics)
                {
                    Check(bonded.All(x => x.GetComponentInChildren<BondMark>()
                        && x.GetComponentInChildren<SpriteRenderer>()
                        && x.GetComponentInChildren<SpriteRenderer>().sprite == FatalBonds.Icon)
                        && !far.GetComponentInChildren<BondMark>(),
                        "skull over every bonded head, none elsewhere");
                }
                else
                {
                    Check(!a.GetComponentInChildren<BondMark>(), "headless creates no skulls");
                }
                Check(BondTracker.Members(31337).Count() == 5, "tracker knows the five members");

                // ---- sharing --------------------------------------------------
                var hp = new[] { a, b, c, d, e, far, ally }.ToDictionary(x => x, x => x.GetHealth());
                var shares = FatalBonds.Shares;
                a.Damage(Pure(100f, p));
                yield return null;                 // origin hit first ...
                yield return null;                 // ... the shares resolve after, 1 frame behind, on every machine
                yield return new WaitForSeconds(0.3f);
                var lostA = hp[a] - a.GetHealth();
                // The first target keeps all its resistances: it takes the hit
                // unchanged, so everyone else feels the same share of what IT
                // took - SharePercent % of it, rescaled to each one's resistances
                var scale = lostA / 100f;
                // Worked example: if A lost 80 of the 100, scale is 0.8 and with SharePercent 10
                // each other member should lose 80 × 0.1 × 0.8 = 6.4; the test treats all spawned
                // creatures as sharing A's resistances.
                var expected = lostA * FatalBonds.SharePercent.Value / 100f * scale;
                Plugin.instance.InfoLog("FATAL_BONDS_SHARE lostA=" + lostA.ToString("0.00")
                    + " others=" + string.Join(",", bonded.Skip(1).Select(x => (hp[x] - x.GetHealth()).ToString("0.00"))));
                Check(lostA > 50f, "the first creature took the hit (" + lostA.ToString("0.0") + ")");
                Check(bonded.Skip(1).All(x => Mathf.Abs((hp[x] - x.GetHealth()) - expected) < 0.6f),
                    "each bonded creature felt " + FatalBonds.SharePercent.Value + "% (" + expected.ToString("0.0") + ")");
                // Four, one for each bonded creature other than the one struck.
                Check(FatalBonds.Shares == shares + 4, "four shared hits sent");
                Check(Mathf.Abs((hp[a] - a.GetHealth()) - lostA) < 0.01f,
                    "shared hits are never shared again (no echo back to A)");
                Check(far.GetHealth() == hp[far] && ally.GetHealth() == hp[ally], "creatures outside the bond feel nothing");

                // The marker travels with the hit, so the receiving mod can make
                // it pure and keep the original attacker for kill credit
                var echo = FatalBonds.EchoHit(b, 10f, p, a.GetCenterPoint());
                Check(echo.GetAttacker() == p && echo.m_statusEffectHash == FatalBonds.EchoHash
                      && echo.m_damage.m_damage == 10f && echo.m_staggerMultiplier == 0f,
                    "shared hit is pure damage credited to the original attacker");

                // Damage on a jumped creature is felt by the first target too:
                // the chain runs both ways
                var hpA = a.GetHealth();
                var hpB = b.GetHealth();
                d.Damage(Pure(50f, p));
                yield return null;
                yield return new WaitForSeconds(0.3f);
                // D loses 50 × scale, 10% of that is 5 × scale, and rescaling it on A gives 5 ×
                // scale²; with scale 0.8 that is 3.2.
                Check(Mathf.Abs((hpA - a.GetHealth()) - 5f * scale * scale) < 0.6f
                      && Mathf.Abs((hpB - b.GetHealth()) - 5f * scale * scale) < 0.6f,
                    "damage on a jumped creature is felt by the first target too");
                // SharePercent is an F1 value and back in the seconds after
                FatalBonds.SharePercent.Value = 50f;
                hpB = b.GetHealth();
                a.Damage(Pure(20f, p));
                yield return null;
                yield return new WaitForSeconds(0.3f);
                // With 50% the 20-point hit gives A 20 × scale, B feels 10 × scale and after
                // rescaling 10 × scale², 6.4 for scale 0.8.
                Check(Mathf.Abs((hpB - b.GetHealth()) - 10f * scale * scale) < 0.6f,
                    "SharePercent from F1 changes the share");
                FatalBonds.SharePercent.Value = 10f;

                // ---- members die / leave the chain ------------------------------
                c.SetHealth(0f);
                yield return new WaitForSeconds(0.6f);
                // The log tells a destroyed object (Unity null) apart from one that is merely
                // dead, to help when the membership check fails.
                Plugin.instance.InfoLog("FATAL_BONDS_DEATH dead=" + (!c || c.IsDead()));
                Check(!BondTracker.Members(31337).Contains(c), "a dead member leaves the bond");

                // Players and tamed creatures are refused outright
                FatalBonds.Apply(p, 31337, 6, 0);
                FatalBonds.Apply(ally, 31337, 7, 0);
                yield return null;
                yield return null;
                Check(!FatalBonds.Bonded(p) && !HasSE(p) && !FatalBonds.Bonded(ally) && !HasSE(ally),
                    "players and tamed creatures refuse the bond");

                // ---- renewal: reapplying extends the duration on that machine ---
                NetworkMagic.Data(b).Set(FatalBonds.UntilHash, FatalBonds.Now + 20000000);
                // B becomes the root (parent -1) of a different group, which must replace its
                // membership in the old one.
                FatalBonds.Apply(b, 999, 0, -1);
                yield return null;
                Check(FatalBonds.Group(b) == 999 && FatalBonds.Until(b) - FatalBonds.Now > (long)((FatalBonds.Duration.Value - 1f) * TimeSpan.TicksPerSecond),
                    "recasting renews the duration and moves to the new bond");
                hpB = b.GetHealth();
                a.Damage(Pure(40f, p));
                yield return null;
                yield return new WaitForSeconds(0.3f);
                // B now belongs to group 999 alone, so a hit on A must not reach it.
                Check(b.GetHealth() == hpB, "a creature in another bond no longer feels the old one");

                // ---- bosses can be excluded -----------------------------------
                d.m_boss = true;
                Check(FatalBonds.CanAffect(p, d), "bosses can be bonded by default");
                FatalBonds.AffectBosses.Value = false;
                Check(!FatalBonds.CanAffect(p, d), "AffectBosses off excludes bosses");
                FatalBonds.AffectBosses.Value = true;
                d.m_boss = false;

                // ---- the chain ends -------------------------------------------
                foreach (var x in bonded)
                {
                    // Expire skips any creature without a ZDO, so the dead C does no harm here.
                    Expire(x);
                }
                // Gives the bond's central expiry a moment to remove every member before the next
                // hit.
                yield return new WaitForSeconds(0.6f);
                hpB = b.GetHealth();
                var hpE = e.GetHealth();
                a.Damage(Pure(40f, p));
                yield return null;
                yield return new WaitForSeconds(0.3f);
                // The tracker count must reach zero, which needs every member of group 31337 gone,
                // including the dead one.
                Check(!FatalBonds.Bonded(a) && e.GetHealth() == hpE && BondTracker.Count == 0,
                    "after the bond ends nothing is shared and nothing is tracked");
                Check(!a.GetComponentInChildren<BondMark>() && !e.GetComponentInChildren<BondMark>(),
                    "skulls removed when the bond ends");

                // ---- the runes themselves -------------------------------------
                TestArea.Reset(deck, 60f);
                yield return new WaitForSeconds(0.3f);
                Place(p, deck + Vector3.up * 0.3f);
                yield return new WaitForSeconds(0.3f);
                // Clearing the cooldown and topping up stamina make sure the first real cast can
                // only fail for lack of a target.
                FatalBonds.NextCast = 0f;
                p.AddStamina(500f);
                var stamina = p.GetStamina();
                var casts = FatalBonds.CastCount;
                // TestAim overrides targeting; returning null simulates aiming at nothing.
                FatalBonds.TestAim = pl => null;
                Check(!FatalBonds.TryCast(p) && Mathf.Approximately(p.GetStamina(), stamina) && FatalBonds.CastCount == casts,
                    "no target: nothing happens and nothing is spent");
                var t1 = TestArea.Spawn(deck + forward * 8f + Vector3.up * 0.2f);
                // T2 is 3 m from T1, within the 8 m jump range, so the chain should take both.
                var t2 = TestArea.Spawn(deck + forward * 8f + right * 3f + Vector3.up * 0.2f);
                yield return new WaitForSeconds(0.2f);
                FatalBonds.TestAim = pl => t1;
                FatalBonds.TestGroup = 0;          // no pinned group: a random bond id
                Check(FatalBonds.TryCast(p) && FatalBonds.CastCount == casts + 1 && p.GetStamina() < stamina,
                    "cast spends stamina once");
                yield return null;
                Check(FatalBonds.Bonded(t1) && FatalBonds.Bonded(t2) && FatalBonds.Group(t1) == FatalBonds.Group(t2),
                    "aimed creature and its neighbour bonded with a random bond id");
                // The successful cast above set the cooldown again, so a second try at once must
                // be refused.
                Check(!FatalBonds.TryCast(p), "cooldown blocks immediate recast");
                Expire(t1);
                Expire(t2);

                // The nested enumerator is stepped by hand and each yield forwarded, so its waits
                // run inside this coroutine and the finally block still follows it.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-bonds-capture") >= 0)
                {
                    var capture = Capture(p, deck, forward);
                    while (capture.MoveNext())
                    {
                        yield return capture.Current;
                    }
                }
            }
            finally
            {
                // Runs on success and on any failed Check alike, since an exception leaving the
                // iterator still executes the finally.
                FatalBonds.TestAim = null;
                FatalBonds.TestGroup = 0;
                UnityEngine.Object.Destroy(platform);
                TestArea.Reset(start, 150f);
                // Half a metre up so the player lands back on the ground rather than inside it.
                Place(p, start + Vector3.up * 0.5f);
            }
        }

        /// <summary>Five creatures in a cluster with the chain just cast: the
        /// rune across two or three of them, the arcs tying them together and
        /// the death skull under each head - then the share landing on the far
        /// side of the group a moment later.</summary>
        private static IEnumerator Capture(Player p, Vector3 deck, Vector3 forward)
        {
            // The screenshots go into an evidence folder beside the directory of the lab override
            // path; GetFullPath below resolves the ".." segment.
            var folder = Path.Combine(Path.GetDirectoryName(CombustionPreset.LabOverride), "..", "evidence");
            var right = Vector3.Cross(Vector3.up, forward);
            var center = deck + forward * 7f;
            TestArea.Reset(deck, 60f);
            yield return new WaitForSeconds(0.3f);
            var group = new List<Character>();
            // A centre creature, two at ±3 m and two at ±7 m set 2 m further forward, all within
            // jump range of a neighbour.
            foreach (var offset in new[] { Vector3.zero, right * 3f, -right * 3f, right * 7f + forward * 2f, -right * 7f + forward * 2f })
            {
                group.Add(TestArea.Spawn(center + offset + Vector3.up * 0.2f));
            }
            yield return new WaitForSeconds(0.4f);
            Place(p, deck + Vector3.up * 0.3f);
            p.SetLookDir(forward);
            var cam = Camera.main;
            var controller = GameCamera.instance;
            if (controller)
            {
                // The game camera is switched off so it does not overwrite the manual camera
                // placement; it is switched back on at the end.
                controller.enabled = false;
            }
            // Two metres behind the deck and 3.2 m up, looking at the group's head height.
            cam.transform.position = deck - forward * 2f + Vector3.up * 3.2f;
            cam.transform.LookAt(center + Vector3.up * 1.2f);
            yield return new WaitForSeconds(0.6f);
            FatalBonds.NextCast = 0f;
            // Aims the cast at the centre creature, the first one spawned.
            FatalBonds.TestAim = pl => group[0];
            FatalBonds.TryCast(p);
            // A short delay so the jump arcs are on screen when the first shot is taken.
            yield return new WaitForSeconds(0.12f);
            var jump = Path.GetFullPath(Path.Combine(folder, "fatal-bonds-1-jump.png"));
            ScreenCapture.CaptureScreenshot(jump);
            // The longer wait lets the skull marks appear before the second shot.
            yield return new WaitForSeconds(1.2f);
            var marks = Path.GetFullPath(Path.Combine(folder, "fatal-bonds-2-skulls.png"));
            ScreenCapture.CaptureScreenshot(marks);
            yield return new WaitForSeconds(0.5f);
            // From the side of the group so the green share travels from the
            // struck head across the other four - the "at the same time" beat
            cam.transform.position = center - forward * 4f + right * 1.5f + Vector3.up * 2.2f;
            cam.transform.LookAt(center + Vector3.up * 1.3f);
            yield return new WaitForSeconds(0.4f);
            group[0].Damage(Pure(150f, p));
            // A brief pause so the shared hit effects are in flight for the third shot.
            yield return new WaitForSeconds(0.08f);
            var share = Path.GetFullPath(Path.Combine(folder, "fatal-bonds-3-share.png"));
            ScreenCapture.CaptureScreenshot(share);
            yield return new WaitForSeconds(0.6f);
            Plugin.instance.InfoLog("FATAL_BONDS_CAPTURE " + jump + " " + marks + " " + share);
            if (controller)
            {
                controller.enabled = true;
            }
            foreach (var x in group)
            {
                // Ends the captured chain so no bond outlives the test.
                Expire(x);
            }
        }
    }
}
