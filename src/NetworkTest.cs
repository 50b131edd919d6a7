/*
 * Runs a scripted multiplayer self-test as a Unity coroutine. It builds a second player body whose
 * ZDO is owned by another peer id, then acts as that peer: it feeds hand-built event packets to
 * NetworkMagic's Receive handler through reflection and writes spell state straight into ZDOs.
 * After each step it compares spell counters, health, status effects and ZDO values with what an
 * onlooker or an owner should see. Headless runs, where NetworkMagic.Graphics is false, have their
 * own expectations. Each Check either logs a passing line or throws and ends the run, and finally
 * blocks hand fixtures back to this session and destroy them. Command-line switches stop the run
 * after a chosen spell section.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>
    /// Holds no fields. Every fixture, counter snapshot and packet builder lives in Run's locals,
    /// so the only state shared between sections is the sequence counter and the static spell state
    /// each section reads and clears.
    /// </summary>
    internal static class NetworkTest
    {
        /// <summary>
        /// Throws on a false condition, so the iterator stops at the first failed assertion. The
        /// exception leaves MoveNext, and the try/finally blocks inside Run still run as it
        /// unwinds, so fixtures are released. On success the message is logged with the
        /// NETWORK_ASSERT prefix, which leaves the log with every passed assertion in the order it
        /// was checked.
        /// </summary>
        private static void Check(bool ok, string message)
        {
            if (!ok) throw new InvalidOperationException(message);
            Plugin.instance.InfoLog("NETWORK_ASSERT " + message);
        }

        /// <summary>
        /// Acts only on an instance without graphics and with zero connected players; otherwise it
        /// returns without touching the clock. There it adds 1.2 seconds to ZNet's network time
        /// through reflection. The caller then waits the same 1.2 seconds, so anything timed on
        /// network time sees at least that much time pass.
        /// </summary>
        private static void AdvanceEmptyServerClock()
        {
            if (NetworkMagic.Graphics || ZNet.instance.GetNrOfPlayers() != 0) return;
            var field = AccessTools.Field(typeof(ZNet), "m_netTime");
            // The field value comes back boxed and is unboxed as a double before 1.2 is added. If
            // the field held another type the cast would throw and, through the caller, fail the
            // run.
            field.SetValue(ZNet.instance, (double)field.GetValue(ZNet.instance) + 1.2);
            Plugin.instance.InfoLog("NETWORK_FIXTURE advanced empty-server clock by 1.2s");
        }

        /// <summary>
        /// Builds an Equinox start broadcast in this order: format version 1, caster ZDOID, start
        /// and target network times in seconds, a fraction, a shift and a duration in seconds. The
        /// sections pass the current time as the start, a target 600 s later or 5 s earlier, and
        /// 0.6, 0.5 and 3. SetPos(0) rewinds the package so the handler reads from the first field;
        /// without it the read position would sit past the written data.
        /// </summary>
        private static ZPackage EquinoxStart(ZDOID caster, double from, double to, float fraction, float shift, float seconds)
        {
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(caster);
            package.Write(from);
            package.Write(to);
            package.Write(fraction);
            package.Write(shift);
            package.Write(seconds);
            package.SetPos(0);
            return package;
        }

        /// <summary>
        /// Must run as a coroutine on the client that owns local. Each spell section follows the
        /// same pattern: confirm the rune and statuses are registered, send the start and end
        /// events and compare counters, resend with a rewound sequence number to test
        /// deduplication, and send one event from a displaced position to test rejection. It then
        /// checks owner-only effects by moving ZDO ownership between this session and the remote
        /// peer id.
        /// </summary>
        internal static IEnumerator Run(Player local)
        {
            // Counts seconds of calm play. Any frame in a cutscene or teleport resets it, so 2.9 s
            // of calm followed by one teleport frame starts the count from zero again. The loop
            // ends once 3 s pass in a row.
            float stable = 0f;
            while (stable < 3f)
            {
                stable = local.InCutscene() || local.IsTeleporting() ? 0f : stable + Time.deltaTime;
                yield return null;
            }

            // The remote body is made from the vanilla Player prefab, so it has the same
            // components a real second player would have on this client.
            GameObject playerPrefab = ZNetScene.instance.GetPrefab("Player");
            // The body stands 3 m to the right of the local player. Later checks measure distances
            // from it, such as the 2 m fixtures inside a 6 m rain, so the two players stay close
            // together.
            Vector3 position = local.transform.position + Vector3.right * 3f;
            // A typed InitZDO fixture is required for Character.Awake when
            // instantiating this prefab without the vanilla ZNetScene path.
            ZDO replicatedPlayerData = ZDOMan.instance.CreateNewZDO(
                position, StringExtensionMethods.GetStableHashCode("Player"));
            // Owner 87654321 marks this body as another peer's on this client, so owner-only spell
            // logic treats it as remote. The same number is also the sender id passed to Receive.
            // Health is written to the ZDO before the instance exists, so the body reads 25 when
            // it wakes.
            replicatedPlayerData.SetOwner(87654321L);
            replicatedPlayerData.Set(ZDOVars.s_health, 25f);
            // The static field is set right before Instantiate, so that this prefab's network view
            // is the one that picks up the prepared ZDO.
            AccessTools.Field(typeof(ZNetView), "m_initZDO").SetValue(null, replicatedPlayerData);
            GameObject instance = UnityEngine.Object.Instantiate(playerPrefab, position, Quaternion.identity);
            // Both the remote body and the local player are Player components. The checks tell
            // them apart by ZDO owner, not by type.
            Player remote = instance.GetComponent<Player>();
            // A 0.2 s wait lets the new body finish its startup frames before any packet refers to
            // its ZDOID.
            yield return new WaitForSeconds(0.2f);
            // The enemy stands 4 m ahead of the local player and belongs to this session. It gets
            // 1000 health so that damage checks across many sections leave it alive; later
            // sections set it back to 1000.
            Character enemy = TestArea.Spawn(
                local.transform.position + Vector3.forward * 4f, false, true);
            enemy.SetMaxHealth(1000f);
            enemy.SetHealth(1000f);

            // One sequence counter is shared by every packet builder below. Each builder
            // pre-increments it, so the numbers keep rising unless a section rewinds it by one to
            // replay the last number.
            int seq = 0;
            // Builds and delivers a full event packet in the layout every builder shares: version
            // 1, sequence, kind, caster ZDOID, position, direction, target ZDOID, float value and
            // int index. Kinds 12 and 14 take the remote's centre point as position; all others
            // take the enemy's position. The direction is always world forward.
            Action<int, ZDOID, float, int> deliver = (kind, target, value, index) =>
            {
                // Ownership is set again on each send. After waits, vanilla can hand the remote
                // ZDO back to this session, as the ReleaseNearbyZDOS check near the end shows, and
                // the packet's sender must stay the caster's owner at the moment of delivery.
                NetworkMagic.Data(remote).SetOwner(87654321L);
                ZPackage package = new ZPackage();
                package.Write(1);
                package.Write(++seq);
                package.Write(kind);
                package.Write(remote.GetZDOID());
                package.Write(kind == 12 || kind == 14 ? remote.GetCenterPoint() : enemy.transform.position);
                package.Write(Vector3.forward);
                package.Write(target);
                package.Write(value);
                package.Write(index);
                // Receive is reached through reflection with sender 87654321. The bytes are
                // re-wrapped in a new ZPackage, so the handler reads from the start as if the
                // packet had just arrived. The call runs within this frame, so checks such as the
                // Beacon damage can follow with no wait.
                AccessTools.Method(typeof(NetworkMagic), "Receive")
                    .Invoke(null, new object[] { 87654321L, new ZPackage(package.GetArray()) });
            };

            // The outer try spans every section, so a failed Check or an early yield break still
            // reaches the finally. That finally clears NetworkMagic and removes the enemy and the
            // remote body.
            try
            {
                // Holds network time in ticks, reset by each section that needs it. Expiry values
                // are written as now plus a span, or as now - 1 to make a flag one tick stale.
                long now;
                // Same layout as deliver, but with a caller-chosen position, zero direction, no
                // target, zero value and index 0. Several later sections (Crystal Pillar, Astral
                // Projection, Ice Breath, Moder Flight, Yagluth Madness, Undying Will, Energy
                // Wave) reuse it because their events carry only a position. It returns true only
                // to fit the Func shape.
                Func<int, Vector3, bool> sendAt = (kind, pos) =>
                {
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    ZPackage package = new ZPackage();
                    package.Write(1);
                    package.Write(++seq);
                    package.Write(kind);
                    package.Write(remote.GetZDOID());
                    package.Write(pos);
                    package.Write(Vector3.zero);
                    package.Write(ZDOID.None);
                    package.Write(0f);
                    package.Write(0);
                    AccessTools.Method(typeof(NetworkMagic), "Receive")
                        .Invoke(null, new object[] { 87654321L, new ZPackage(package.GetArray()) });
                    return true;
                };

                // Registration is checked first. If the rune prefab, RuneRegistry support or
                // either status is missing, the section fails before any packet is sent.
                GameObject rainItem = PrefabManager.Instance.GetPrefab("RenteNix_CorrosiveRainRune");
                Check(CorrosiveRain.Ready && rainItem && RuneRegistry.Supports(rainItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(CorrosiveRain.StatusHash) is CorrosiveRainStatus &&
                    ObjectDB.instance.GetStatusEffect(CorrosiveRain.WeakHash) is CorrosiveRainWeakStatus,
                    "Corrosive Rain rune and its statuses registered for multiplayer");
                // Counters are copied before sending. Every later assertion in the section
                // compares against these values, with one added per accepted visual.
                int castVisuals = CorrosiveRain.CastVisuals, endVisuals = CorrosiveRain.EndVisuals;
                Vector3 feet = remote.transform.position;
                // Kinds 48 and 49 are sent back to back at the caster's feet. The test expects the
                // first to raise CastVisuals and the second EndVisuals.
                sendAt(48, feet);
                sendAt(49, feet);
                // Two frames pass before the counters are read, giving any visual started from the
                // event time to register.
                yield return null;
                yield return null;
                // A headless server has nothing to draw.
                if (NetworkMagic.Graphics)
                    Check(CorrosiveRain.CastVisuals == castVisuals + 1 && CorrosiveRain.EndVisuals == endVisuals + 1,
                        "remote activation and end visuals played");
                else
                    Check(CorrosiveRain.CastVisuals == castVisuals && CorrosiveRain.EndVisuals == endVisuals,
                        "headless ignores Corrosive Rain visual events");

                // Rewinds the counter by one so the next send repeats the last sequence number. If
                // the last packet carried 7, seq becomes 6 and the builder's ++seq writes 7 again,
                // which the receiver must drop as a duplicate.
                seq--;
                sendAt(49, feet);
                yield return null;
                Check(CorrosiveRain.EndVisuals == (NetworkMagic.Graphics ? endVisuals + 1 : endVisuals),
                    "duplicate Corrosive Rain event ignored");
                // The same cast kind is sent from 12 m above the caster's feet. The count must
                // stay at its earlier value, so an event this far from the caster is rejected.
                sendAt(48, feet + Vector3.up * 12f);
                yield return null;
                Check(CorrosiveRain.CastVisuals == (NetworkMagic.Graphics ? castVisuals + 1 : castVisuals),
                    "Corrosive Rain event far from the caster rejected");
                // Replaying events never starts a rain here nor weakens anything here.
                Check(!CorrosiveRain.Active && !local.GetSEMan().HaveStatusEffect(CorrosiveRain.StatusHash) &&
                    CorrosiveRains.Statused == 0, "remote events never start a local rain nor weaken anything");

                // The weakening is computed where each creature lives.
                Character mine = TestArea.Spawn(remote.transform.position + Vector3.forward * 2f, false, true);
                // Mine stands 2 m ahead of the remote caster and theirs 2 m behind it, both inside
                // the 6 m radius written below.
                Character theirs = TestArea.Spawn(remote.transform.position - Vector3.forward * 2f, false, true);
                // Far stands 20 m to the side, outside a 6 m radius, so it serves as the negative
                // case for Inside and for the marks.
                Character far = TestArea.Spawn(remote.transform.position + Vector3.right * 20f, false, true);
                // A default DamageModifiers value reads Normal for blunt. Assigning it to all
                // three fixtures gives a known starting point for the SlightlyWeak checks.
                HitData.DamageModifiers baseline = new HitData.DamageModifiers();
                // The inner try/finally makes sure the three fixtures are destroyed even if an
                // assertion below throws.
                try
                {
                    // A 0.3 s wait lets the new creatures initialise before their modifiers are
                    // replaced and their ownership changed.
                    yield return new WaitForSeconds(0.3f);
                    Character[] fixtures = { mine, theirs, far };
                    for (int i = 0; i < fixtures.Length; i++) fixtures[i].m_damageModifiers = baseline;
                    // Handing theirs to the remote peer id creates the non-owner case. Mine stays
                    // owned here, so the two creatures side by side test both paths under the same
                    // rain.
                    NetworkMagic.Data(theirs).SetOwner(87654321L);
                    // Network time now in ticks. The rain's end is set 50,000,000 ticks ahead,
                    // which is 5 seconds at 100 ns per tick.
                    now = ZNet.instance.GetTime().Ticks;
                    // The flag lives on the remote caster's own ZDO, as the caster would write it.
                    // Writing it from here stands in for that replication on this client.
                    ZDO rainData = NetworkMagic.Data(remote);
                    rainData.Set("AncientRunes.corrosiverain.until", now + 50000000L);
                    rainData.Set("AncientRunes.corrosiverain.radius", 6f);
                    // Refresh is called directly instead of waiting for a periodic update, so the
                    // following frame already shows the effect of the flag.
                    CorrosiveRains.Refresh();
                    yield return null;
                    Check(CorrosiveRains.Flagged(remote, out float radius) && Mathf.Approximately(radius, 6f) &&
                        CorrosiveRains.Raining(remote), "remote rain read from the caster's ZDO (radius 6)");
                    // Who is inside comes from the caster's replicated position and the 6 m
                    // radius: mine and theirs at 2 m pass, far at 20 m does not.
                    Check(CorrosiveRains.Inside(mine) && CorrosiveRains.Inside(theirs) && !CorrosiveRains.Inside(far),
                        "every client computes who is inside from the replicated caster position");
                    // One step of weakening shows as blunt SlightlyWeak. The overlap check below
                    // expects the same step, not a further one.
                    Check(mine.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash) &&
                        mine.GetDamageModifiers().m_blunt == HitData.DamageModifier.SlightlyWeak,
                        "another player's rain weakens a creature owned here (owner computes the damage)");
                    Check(!theirs.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash) &&
                        theirs.GetDamageModifiers().m_blunt == HitData.DamageModifier.Normal,
                        "a creature owned elsewhere is left to its owner (no local status)");
                    // Players stand inside the rain too, but neither the local player nor the
                    // remote body may gain the weak status.
                    Check(!local.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash) &&
                        !remote.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash),
                        "players are never weakened");
                    if (NetworkMagic.Graphics)
                        Check(CorrosiveRains.CloudOf(remote) && CorrosiveRains.CloudOf(remote).Cloud &&
                            CorrosiveRains.MarkOf(mine) && CorrosiveRains.MarkOf(theirs) && !CorrosiveRains.MarkOf(far),
                            "remote rain and cloud drawn around the remote caster and marks on every creature inside");
                    else
                        Check(CorrosiveRains.CloudCount == 0 && CorrosiveRains.MarkCount == 0,
                            "headless creates no rain visuals");

                    // Two local rains overlap: one per target however many rains cover it, and
                    // the status is removed once no rain around it remains.
                    CorrosiveRain.NextCast = 0f;
                    // Stamina is topped up by 500 and the cooldown was reset just before, so
                    // TryCast cannot fail on cost or cooldown.
                    local.AddStamina(500f);
                    // The local player's real position is kept and restored once the local rain is
                    // stopped, because later sections measure from it.
                    Vector3 ownFeet = local.transform.position;
                    // Moving the local player 3 m in front of the remote caster places the local
                    // rain over the same creatures as the remote one, so mine is covered by two
                    // rains.
                    local.transform.position = remote.transform.position + Vector3.forward * 3f;
                    // TryCast returns whether the cast started. A false result would leave no
                    // second rain and make the no-stacking check below meaningless, so it is
                    // asserted.
                    Check(CorrosiveRain.TryCast(local), "local rain cast over the remote one");
                    // A 0.3 s wait lets the local rain apply to the creatures under it before the
                    // modifier is read.
                    yield return new WaitForSeconds(0.3f);
                    Check(mine.GetDamageModifiers().m_blunt == HitData.DamageModifier.SlightlyWeak,
                        "overlapping rains never stack (one step)");
                    // After the local rain stops and the local player is returned, Refresh
                    // re-reads all rains. Only the remote one still covers mine, so the status
                    // must stay.
                    CorrosiveRain.Stop("test");
                    local.transform.position = ownFeet;
                    CorrosiveRains.Refresh();
                    yield return null;
                    Check(mine.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash),
                        "the remote rain alone keeps the weakening");

                    // Ownership transfers with the creature: the new owner takes it over from
                    // the replicated rain.
                    NetworkMagic.Data(theirs).SetOwner(ZDOMan.GetSessionID());
                    CorrosiveRains.Refresh();
                    yield return null;
                    Check(theirs.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash),
                        "new owner applies the weakening");

                    // The rain's end, read from the caster's ZDO; a stale flag left by a player
                    // that disconnected before the rain ended times out.
                    rainData.Set("AncientRunes.corrosiverain.until", 0L);
                    CorrosiveRains.Refresh();
                    yield return null;
                    Check(!mine.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash) &&
                        !theirs.GetSEMan().HaveStatusEffect(CorrosiveRain.WeakHash) &&
                        mine.GetDamageModifiers().m_blunt == HitData.DamageModifier.Normal && CorrosiveRains.Statused == 0,
                        "end of the remote rain removes the weakening");
                    // With graphics the cloud around the remote caster and every mark must be
                    // gone. Headless never created them, so there is nothing to check.
                    if (NetworkMagic.Graphics)
                        Check(!CorrosiveRains.CloudOf(remote) && CorrosiveRains.MarkCount == 0,
                            "remote rain and marks removed");
                    // Now - 1 is one tick in the past, the state a flag would be in if its writer
                    // disconnected before clearing it. Raining must read false from that alone.
                    rainData.Set("AncientRunes.corrosiverain.until", now - 1L);
                    CorrosiveRains.Refresh();
                    yield return null;
                    Check(!CorrosiveRains.Raining(remote) && CorrosiveRains.Statused == 0,
                        "expired flag ignored (stale ZDO)");
                }
                finally
                {
                    // Cleanup resets the rain flag on the remote's ZDO and clears CorrosiveRain's
                    // static state, so the following sections start without a rain.
                    NetworkMagic.Data(remote).Set("AncientRunes.corrosiverain.until", 0L);
                    CorrosiveRain.Clear();
                    foreach (Character fixture in new[] { mine, theirs, far })
                        if (fixture)
                        {
                            // Each fixture is handed back to this session before
                            // ZNetScene.Destroy, so the destroy runs as the owner rather than on a
                            // creature still marked as another peer's.
                            NetworkMagic.Data(fixture).SetOwner(ZDOMan.GetSessionID());
                            ZNetScene.instance.Destroy(fixture.gameObject);
                        }
                }
                // With this switch the run stops after Corrosive Rain. The yield break inside the
                // outer try still runs the outer finally, so the remote body and the enemy are
                // removed.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-corrosive-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Corrosive Rain receiver, ZDO rain flag, " +
                        "owner-side weakening and no stacking; not two clients.");
                    yield break;
                }

                // Same packet layout as rain. It carries a position, zero direction, no target,
                // zero value and index 0.
                Func<int, Vector3, bool> waterWalk = (kind, pos) =>
                {
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    ZPackage package = new ZPackage();
                    package.Write(1);
                    package.Write(++seq);
                    package.Write(kind);
                    package.Write(remote.GetZDOID());
                    package.Write(pos);
                    package.Write(Vector3.zero);
                    package.Write(ZDOID.None);
                    package.Write(0f);
                    package.Write(0);
                    AccessTools.Method(typeof(NetworkMagic), "Receive")
                        .Invoke(null, new object[] { 87654321L, new ZPackage(package.GetArray()) });
                    return true;
                };

                // Water Walking registration must hold before its events are tested: the rune
                // prefab, RuneRegistry support and the WaterWalkingStatus type.
                GameObject walkItem = PrefabManager.Instance.GetPrefab("RenteNix_WaterWalkingRune");
                Check(WaterWalking.Ready && walkItem && RuneRegistry.Supports(walkItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(WaterWalking.StatusHash) is WaterWalkingStatus,
                    "Water Walking rune and its status registered for multiplayer");
                int walkCasts = WaterWalking.CastVisuals, walkSinks = WaterWalking.SinkVisuals;
                feet = remote.transform.position;
                // The local player's position is kept so the check below can prove that remote
                // events never moved the local player by half a metre or more.
                Vector3 localFeet = local.transform.position;
                // Kinds 46 and 47 are sent at the remote's feet. The test expects them to raise
                // CastVisuals and SinkVisuals once each with graphics, and neither headless.
                waterWalk(46, feet);
                waterWalk(47, feet);
                yield return null;
                yield return null;
                if (NetworkMagic.Graphics)
                    Check(WaterWalking.CastVisuals == walkCasts + 1 && WaterWalking.SinkVisuals == walkSinks + 1,
                        "remote activation and sink visuals played");
                else
                    Check(WaterWalking.CastVisuals == walkCasts && WaterWalking.SinkVisuals == walkSinks,
                        "headless ignores Water Walking visual events");

                // Rewinds the counter so the next sink event repeats the last sequence number and
                // must be dropped.
                seq--;
                waterWalk(47, feet);
                yield return null;
                Check(WaterWalking.SinkVisuals == (NetworkMagic.Graphics ? walkSinks + 1 : walkSinks),
                    "duplicate Water Walking event ignored");
                // A cast event 12 m above the remote's feet must be rejected, leaving CastVisuals
                // where it was.
                waterWalk(46, feet + Vector3.up * 12f);
                yield return null;
                Check(WaterWalking.CastVisuals == (NetworkMagic.Graphics ? walkCasts + 1 : walkCasts),
                    "Water Walking event far from the caster rejected");
                // An observer must not start the effect, must not create a platform collider and
                // must not move the local player.
                Check(!WaterWalking.Active && !WaterWalking.PlatformCollider &&
                    !local.GetSEMan().HaveStatusEffect(WaterWalking.StatusHash) &&
                    Vector3.Distance(local.transform.position, localFeet) < 0.5f,
                    "remote events never start the effect, create a collider or move the local player");

                // Drive the remote body under three metres of water through the vanilla liquid
                // update, then read its swim state.
                MethodInfo setLevel = AccessTools.Method(typeof(Character), "SetLiquidLevel");
                // Liquid depth is recomputed after each level change because the swim state is
                // read from the depth, not from the level.
                MethodInfo depth = AccessTools.Method(typeof(Character), "CalculateLiquidDepth");
                MethodInfo water = AccessTools.Method(typeof(Character), "UpdateWater");
                // Each call sets the water level 3 m above the remote's feet, recomputes depth,
                // runs one water update of one fixed step and returns IsSwimming. Repeating it
                // reflects the current walking flag each time.
                Func<bool> deep = () =>
                {
                    setLevel.Invoke(remote, new object[] { remote.transform.position.y + 3f, LiquidType.Water, null });
                    depth.Invoke(remote, null);
                    water.Invoke(remote, new object[] { Time.fixedDeltaTime });
                    return remote.IsSwimming();
                };
                try
                {
                    // The control case comes first: without a heartbeat the body swims, which
                    // shows that the later not-swimming result comes from the flag.
                    Check(deep(), "control: under 3 m of water the remote body swims on this client");
                    now = ZNet.instance.GetTime().Ticks;
                    // The heartbeat is 30,000,000 ticks ahead, which is 3 seconds of network time,
                    // long enough for the checks that follow.
                    NetworkMagic.Data(remote).Set("AncientRunes.waterwalk.until", now + 30000000L);
                    WaterWalkers.Refresh();
                    yield return null;
                    Check(WaterWalkers.Flagged(remote) && WaterWalkers.Walking(remote),
                        "remote water walker read from the caster's ZDO heartbeat");
                    // While the heartbeat lasts, the vanilla water update must not report the
                    // remote body as swimming.
                    Check(!deep(), "a remote water walker is never shown swimming (swim window held while the heartbeat lasts)");
                    if (NetworkMagic.Graphics)
                        Check(remote.GetComponentInChildren<WaterWalkAura>(), "remote surface stage attached");
                    else
                        Check(WaterWalkers.Count == 0, "headless creates no surface visuals");
                    Check(!WaterWalking.Active && !WaterWalking.PlatformCollider,
                        "a remote walker never creates a local collider or a local effect");
                    // A cloned Astral Projection item with its drop prefab set gives Blocker a
                    // rune to judge. A null result means nothing blocks the local player from
                    // using it.
                    ItemDrop.ItemData rune = (PrefabManager.Instance.GetPrefab("RenteNix_AstralProjectionRune")
                        .GetComponent<ItemDrop>().m_itemData).Clone();
                    rune.m_dropPrefab = PrefabManager.Instance.GetPrefab("RenteNix_AstralProjectionRune");
                    Check(RuneRegistry.Blocker(local, rune) == null,
                        "another player's Water Walking never locks the local player's runes");
                    // Clearing the heartbeat must restore swimming under the same 3 m of water and
                    // remove the surface stage.
                    NetworkMagic.Data(remote).Set("AncientRunes.waterwalk.until", 0L);
                    WaterWalkers.Refresh();
                    yield return null;
                    Check(!WaterWalkers.Walking(remote) && deep() && !remote.GetComponentInChildren<WaterWalkAura>(),
                        "end of the effect: the remote body swims again and the surface stage is removed");
                    // Now - 1 stands for a heartbeat left behind by a disconnected caster. It must
                    // be ignored, leaving nothing counted.
                    NetworkMagic.Data(remote).Set("AncientRunes.waterwalk.until", now - 1L);
                    WaterWalkers.Refresh();
                    yield return null;
                    Check(!WaterWalkers.Walking(remote) && WaterWalkers.Count == 0,
                        "expired heartbeat ignored (stale ZDO after a disconnect)");
                }
                finally
                {
                    // Dropping the water level to -10000 and recomputing depth takes the remote
                    // body out of the water, so later sections do not see it swimming.
                    setLevel.Invoke(remote, new object[] { -10000f, LiquidType.Water, null });
                    depth.Invoke(remote, null);
                    NetworkMagic.Data(remote).Set("AncientRunes.waterwalk.until", 0L);
                }
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-waterwalk-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Water Walking receiver, ZDO heartbeat, " +
                        "observer swim state and owner-only collider; not two clients.");
                    yield break;
                }

                GameObject ballItem = PrefabManager.Instance.GetPrefab("RenteNix_SpiritBallRune");
                Check(SpiritBall.Ready && ballItem && RuneRegistry.Supports(ballItem.GetComponent<ItemDrop>().m_itemData),
                    "Spirit Ball rune registered for multiplayer");

                // Like rain, but with a caller-chosen direction, which the launch events need.
                Func<int, Vector3, Vector3, bool> ball = (kind, pos, dir) =>
                {
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    ZPackage package = new ZPackage();
                    package.Write(1);
                    package.Write(++seq);
                    package.Write(kind);
                    package.Write(remote.GetZDOID());
                    package.Write(pos);
                    package.Write(dir);
                    package.Write(ZDOID.None);
                    package.Write(0f);
                    package.Write(0);
                    AccessTools.Method(typeof(NetworkMagic), "Receive")
                        .Invoke(null, new object[] { 87654321L, new ZPackage(package.GetArray()) });
                    return true;
                };

                // Project the caster's facing onto the ground plane; the creatures are held in the air
                // so nothing but the ball can reach them.
                Vector3 ahead = Vector3.ProjectOnPlane(remote.transform.forward, Vector3.up);
                // Projecting the remote's forward onto the ground plane keeps the ball's heading
                // level. For a caster looking straight up the projection is zero, so normalising
                // leaves a near-zero vector, which the next line replaces.
                Vector3 heading = ahead.normalized;
                // A squared length under 0.1 falls back to world forward; for instance (0,0,0)
                // becomes (0,0,1).
                if (heading.sqrMagnitude < 0.1f) heading = Vector3.forward;
                // Far floats 40 m above the remote, 6 m along the heading, so the replica's
                // straight path later crosses it.
                far = TestArea.Spawn(remote.transform.position + Vector3.up * 40f + heading * 6f, false, true);
                // In this section mine stays owned by this session and theirs is handed to the
                // remote peer id below. Both float 60 m above the local player, 5 m apart sideways.
                mine = TestArea.Spawn(local.transform.position + Vector3.up * 60f + Vector3.forward * 6f, false, true);
                theirs = TestArea.Spawn(
                    local.transform.position + Vector3.up * 60f + Vector3.forward * 6f + Vector3.right * 5f, false, true);
                Character[] standing = { far, mine, theirs };
                for (int i = 0; i < standing.Length; i++)
                {
                    // Kinematic bodies are not moved by physics, so the floating creatures stay
                    // where they were spawned. Creatures without a Rigidbody are left as they are.
                    Rigidbody body = standing[i].GetComponent<Rigidbody>();
                    if (body) body.isKinematic = true;
                }
                yield return new WaitForSeconds(0.3f);

                try
                {
                    // Remote launch: the caster's throw makes the ball on every client.
                    int launchVisuals = SpiritBall.LaunchVisuals, hitVisuals = SpiritBall.HitVisuals;
                    int ballEnds = SpiritBall.EndVisuals, replicas = SpiritBall.RemoteBalls;
                    int hits = SpiritBall.Hits;
                    float healthBefore = far.GetHealth();
                    // Kind 42 launches from the remote's eye point along the heading. The test
                    // expects it to raise LaunchVisuals with graphics only.
                    ball(42, remote.GetEyePoint(), heading);
                    yield return null;
                    Check(SpiritBall.LaunchVisuals == (NetworkMagic.Graphics ? launchVisuals + 1 : launchVisuals),
                        NetworkMagic.Graphics ? "remote launch visual played" : "headless ignores the launch visual");
                    // A second launch from 20 m above the eye point must be rejected.
                    ball(42, remote.GetEyePoint() + Vector3.up * 20f, heading);
                    yield return null;
                    Check(SpiritBall.LaunchVisuals == (NetworkMagic.Graphics ? launchVisuals + 1 : launchVisuals),
                        "launch away from the caster rejected");

                    // The replica follows the samples the caster writes to its ZDO.
                    ZDO stream = NetworkMagic.Data(remote);
                    Vector3 linePos = far.GetCenterPoint() - heading * 4f;
                    // The caster streams its ball through its ZDO. An end time 3 s ahead, a
                    // position 4 m short of far's centre along the heading, a direction and id 77
                    // give the replica a live sample to follow.
                    stream.Set("AncientRunes.spirit.until", ZNet.instance.GetTime().Ticks + 30000000L);
                    stream.Set("AncientRunes.spirit.pos", linePos);
                    stream.Set("AncientRunes.spirit.dir", heading);
                    stream.Set("AncientRunes.spirit.id", 77);
                    float until = Time.time + 0.5f;
                    // SpiritBalls.Tick runs every frame for half a second, so the replica is
                    // created from the ZDO sample without depending on any other update.
                    while (Time.time < until) { SpiritBalls.Tick(); yield return null; }
                    SpiritBallProjectile replica = SpiritBalls.For(remote);
                    Check(NetworkMagic.Graphics ? replica && replica.Replica && SpiritBall.RemoteBalls == replicas + 1
                        : !replica && SpiritBall.RemoteBalls == replicas,
                        NetworkMagic.Graphics ? "replica created from the caster ZDO" : "headless creates no replica");
                    // For one second the sample moves along the heading at SpiritBall.Speed per
                    // second. The elapsed time is 1 - (until - Time.time), so half-way through the
                    // position is linePos + heading × Speed × 0.5, and it crosses far once Speed ×
                    // elapsed reaches 4 m.
                    until = Time.time + 1f;
                    while (Time.time < until)
                    {
                        stream.Set("AncientRunes.spirit.pos",
                            linePos + heading * SpiritBall.Speed.Value * (1f - (until - Time.time)));
                        SpiritBalls.Tick();
                        yield return null;
                    }
                    // More than 3 m travelled from the first sample shows the replica moved with
                    // the streamed positions rather than staying at its spawn.
                    if (NetworkMagic.Graphics)
                        Check(replica && Vector3.Distance(replica.transform.position, linePos) > 3f,
                            "replica follows the caster's samples");
                    // The replica passed through far, but neither far's health nor the Hits
                    // counter may change on this client.
                    Check(far.GetHealth() == healthBefore && SpiritBall.Hits == hits,
                        "replica crossing a creature never damages it");

                    // Visual impact and end events.
                    ball(43, far.GetCenterPoint(), Vector3.zero);
                    yield return null;
                    Check(SpiritBall.HitVisuals == (NetworkMagic.Graphics ? hitVisuals + 1 : hitVisuals) &&
                        far.GetHealth() == healthBefore, "remote hit is a visual only");
                    // Kind 44 ends the ball. It must remove the replica, and with graphics it must
                    // add one dissipation visual.
                    ball(44, linePos, Vector3.zero);
                    yield return null;
                    Check(!SpiritBalls.For(remote) && SpiritBall.EndVisuals == (NetworkMagic.Graphics ? ballEnds + 1 : ballEnds),
                        "remote end removes the replica and plays the dissipation");
                    // The end event is replayed with the same sequence number, and EndVisuals must
                    // not change.
                    seq--;
                    ball(44, linePos, Vector3.zero);
                    yield return null;
                    Check(SpiritBall.EndVisuals == (NetworkMagic.Graphics ? ballEnds + 1 : ballEnds),
                        "duplicate end event ignored");

                    // Authority over another owner's creature, checked through the damage path.
                    stream.Set("AncientRunes.spirit.until", 0L);
                    float mineBefore = mine.GetHealth(), theirBefore = theirs.GetHealth();
                    // Theirs is handed to the remote peer id, so the second local ball hits a
                    // creature this client does not own.
                    NetworkMagic.Data(theirs).SetOwner(87654321L);
                    // Each local ball starts 3 m in front of its target and flies forward. Ids
                    // 4242 and 4243 keep the two apart.
                    SpiritBallProjectile tested = SpiritBall.Launch(local, mine.GetCenterPoint() - Vector3.forward * 3f,
                        Vector3.forward, 4242, false);
                    tested.Controlled = false;
                    SpiritBallProjectile standoff = SpiritBall.Launch(local, theirs.GetCenterPoint() - Vector3.forward * 3f,
                        Vector3.forward, 4243, false);
                    standoff.Controlled = false;
                    // The balls get 0.8 s to reach their targets 3 m away.
                    until = Time.time + 0.8f;
                    while (Time.time < until) yield return null;
                    Check(mine.GetHealth() < mineBefore, "local ball damages the creature this client owns");
                    // Hits rising by at least two shows both balls struck. Theirs' health stays the
                    // same here because that hit is routed to its owner.
                    Check(theirs.GetHealth() == theirBefore && SpiritBall.Hits >= hits + 2,
                        "hit on a creature owned elsewhere is routed to its owner, not applied here");
                    // Unity's null check skips balls that already destroyed themselves on impact.
                    if (tested) UnityEngine.Object.Destroy(tested.gameObject);
                    if (standoff) UnityEngine.Object.Destroy(standoff.gameObject);
                }
                finally
                {
                    // Ownership goes back to this session before each destroy, then the ZDO stream
                    // is ended and the SpiritBall state cleared for the next section.
                    foreach (Character fixture in new[] { far, mine, theirs })
                        if (fixture)
                        {
                            NetworkMagic.Data(fixture).SetOwner(ZDOMan.GetSessionID());
                            ZNetScene.instance.Destroy(fixture.gameObject);
                        }
                    NetworkMagic.Data(remote).Set("AncientRunes.spirit.until", 0L);
                    SpiritBall.Clear();
                }
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-spirit-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Spirit Ball replica from caster ZDO, " +
                        "visual-only events and caster damage authority; not two clients.");
                    yield break;
                }
                // Tectonic Spike registration is checked, including the launch marker status type
                // that the authority checks depend on.
                GameObject spikeItem = PrefabManager.Instance.GetPrefab("RenteNix_TectonicSpikeRune");
                Check(TectonicSpike.Ready && spikeItem && RuneRegistry.Supports(spikeItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(TectonicSpike.LaunchHash) is TectonicSpikeLaunchMarker,
                    "Tectonic Spike rune and launch marker registered for multiplayer");

                // Like ball, but the int index carries a seed. Each wave event below gets its own
                // seed.
                Func<int, Vector3, Vector3, int, bool> spike = (kind, pos, dir, seed) =>
                {
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    ZPackage package = new ZPackage();
                    package.Write(1);
                    package.Write(++seq);
                    package.Write(kind);
                    package.Write(remote.GetZDOID());
                    package.Write(pos);
                    package.Write(dir);
                    package.Write(ZDOID.None);
                    package.Write(0f);
                    package.Write(seed);
                    AccessTools.Method(typeof(NetworkMagic), "Receive")
                        .Invoke(null, new object[] { 87654321L, new ZPackage(package.GetArray()) });
                    return true;
                };

                // Fixtures for the authority checks, one of them a boss.
                mine = TestArea.Spawn(remote.transform.position + Vector3.forward * 4f + Vector3.up * 0.2f, false, true);
                // The fixtures stand 0.2 m above ground, 4 m from each player. Theirs, far and
                // bossFixture stay near the local player for the authority checks, while mine
                // stays near the remote caster for the wave checks.
                theirs = TestArea.Spawn(local.transform.position - Vector3.forward * 4f + Vector3.up * 0.2f, false, true);
                far = TestArea.Spawn(local.transform.position - Vector3.forward * 4f + Vector3.right * 4f + Vector3.up * 0.2f, false, true);
                Character bossFixture = TestArea.Spawn(local.transform.position - Vector3.forward * 4f - Vector3.right * 4f + Vector3.up * 0.2f, false, true);
                // Setting m_boss on this fixture is what separates it from an ordinary creature in
                // the launch check below.
                bossFixture.m_boss = true;
                yield return new WaitForSeconds(0.3f);

                try
                {
                    // A remote wave appears on every client and disappears.
                    int waves = TectonicSpike.RemoteWaves, hits = TectonicSpike.Hits;
                    int launches = TectonicSpike.Launches, impacts = TectonicSpike.ImpactVisuals;
                    float healthBefore = mine.GetHealth();
                    // Kind 40 starts a wave at the remote's feet heading forward with seed 4242.
                    // It should replay once with graphics and not at all headless.
                    spike(40, remote.transform.position, Vector3.forward, 4242);
                    yield return null;
                    yield return null;
                    Check(TectonicSpike.RemoteWaves == (NetworkMagic.Graphics ? waves + 1 : waves),
                        NetworkMagic.Graphics ? "remote Tectonic Spike wave replayed" : "headless ignores the Tectonic Spike wave");
                    // Every replayed wave must lack Authority, so nothing it touches is damaged or
                    // thrown on this client.
                    if (NetworkMagic.Graphics)
                        Check(TectonicWave.Live.Any(w => !w.Authority), "replayed wave is visual only (no authority)");
                    seq--;
                    spike(40, remote.transform.position, Vector3.forward, 4242);
                    yield return null;
                    Check(TectonicSpike.RemoteWaves == (NetworkMagic.Graphics ? waves + 1 : waves),
                        "duplicate Tectonic Spike event ignored");
                    // Displaced 12 m up, with a new seed so only the position can be the reason
                    // for rejection.
                    spike(40, remote.transform.position + Vector3.up * 12f, Vector3.forward, 4243);
                    yield return null;
                    Check(TectonicSpike.RemoteWaves == (NetworkMagic.Graphics ? waves + 1 : waves),
                        "Tectonic Spike wave away from the caster rejected");
                    // A zero direction gives no heading for the wave, so the event must be
                    // rejected.
                    spike(40, remote.transform.position, Vector3.zero, 4244);
                    yield return null;
                    Check(TectonicSpike.RemoteWaves == (NetworkMagic.Graphics ? waves + 1 : waves),
                        "Tectonic Spike wave without a direction rejected");
                    // Wait until the whole replayed wave has passed.
                    float replayed = Time.time + TectonicSpike.MaxRocks * TectonicSpike.Spacing.Value /
                        TectonicSpike.WaveSpeed.Value + TectonicSpike.RockSeconds.Value + 1f;
                    while (Time.time < replayed) yield return null;
                    // The wait before this check lasts MaxRocks × Spacing / WaveSpeed, plus
                    // RockSeconds, plus 1 s. With, say, 10 rocks 2 m apart at 20 m/s and 3 s
                    // rocks, that is 1 + 3 + 1 = 5 s, enough for the whole replayed wave to pass
                    // mine.
                    Check(mine.GetHealth() == healthBefore && TectonicSpike.Hits == hits && TectonicSpike.Launches == launches,
                        "a remote wave never damages or throws anything on observers");
                    // Once the wave has passed it must have removed itself from the live list.
                    Check(TectonicWave.Live.Count == 0, "replayed wave removes itself");

                    // Remote impact: visual only.
                    spike(41, mine.transform.position, Vector3.zero, 0);
                    yield return null;
                    yield return null;
                    Check(TectonicSpike.ImpactVisuals == (NetworkMagic.Graphics ? impacts + 1 : impacts),
                        NetworkMagic.Graphics ? "remote impact visual played" : "headless ignores the impact visual");
                    // An impact placed 20 m beyond the wave's Range must be rejected, and mine
                    // must still be unhurt.
                    spike(41, remote.transform.position + Vector3.forward * (TectonicSpike.Range.Value + 20f),
                        Vector3.zero, 0);
                    yield return null;
                    Check(TectonicSpike.ImpactVisuals == (NetworkMagic.Graphics ? impacts + 1 : impacts) &&
                        mine.GetHealth() == healthBefore, "impact beyond the wave rejected; impacts never damage");

                    // Authority: a creature owned elsewhere is left entirely to its owner here.
                    float farHealth = far.GetHealth();
                    int launchesBefore = TectonicSpike.Launches;
                    // Far is handed to the remote peer id, and SpikeHit builds the hit this client
                    // would send. Damage must leave it untouched and must not launch it.
                    NetworkMagic.Data(far).SetOwner(87654321L);
                    far.Damage(TectonicSpike.SpikeHit(far, local, Vector3.forward, 35f, true));
                    Check(far.GetHealth() == farHealth && TectonicSpike.Launches == launchesBefore,
                        "creature owned elsewhere: no damage or launch applied by this client");

                    // The owner applies the damage and throws its own creature.
                    NetworkMagic.Data(far).SetOwner(ZDOMan.GetSessionID());
                    float theirHealth = theirs.GetHealth();
                    // Theirs is owned here, so the hit must both damage it and add exactly one
                    // launch.
                    theirs.Damage(TectonicSpike.SpikeHit(theirs, local, Vector3.forward, 35f, true));
                    yield return null;
                    Rigidbody body = theirs.GetComponent<Rigidbody>();
                    Check(theirs.GetHealth() < theirHealth && TectonicSpike.Launches == launchesBefore + 1,
                        "owner applies the damage and throws its creature up");
                    // The peak height above its starting y is tracked for 1.2 s. A creature thrown
                    // from y = 10 that reaches y = 12.5 records 2.5, which passes the 1 m
                    // threshold.
                    float peak = 0f, groundY = theirs.transform.position.y;
                    float until = Time.time + 1.2f;
                    while (Time.time < until)
                    {
                        peak = Mathf.Max(peak, theirs.transform.position.y - groundY);
                        yield return null;
                    }
                    Check(peak > 1f, "the owned creature really flies (" + peak.ToString("0.0") + " m)");

                    float bossHealth = bossFixture.GetHealth();
                    // The boss takes the same hit. Launches must stay at one more than before,
                    // showing the boss was damaged but not thrown.
                    bossFixture.Damage(TectonicSpike.SpikeHit(bossFixture, local, Vector3.forward, 35f, true));
                    yield return null;
                    Check(bossFixture.GetHealth() < bossHealth && TectonicSpike.Launches == launchesBefore + 1,
                        "owner never throws a boss, it only takes the damage");
                }
                finally
                {
                    // The boss fixture is cleaned up with the others, then TectonicSpike's static
                    // state is cleared.
                    foreach (Character fixture in new[] { mine, theirs, far, bossFixture })
                        if (fixture)
                        {
                            NetworkMagic.Data(fixture).SetOwner(ZDOMan.GetSessionID());
                            ZNetScene.instance.Destroy(fixture.gameObject);
                        }
                    TectonicSpike.Clear();
                }
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-tectonic-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Tectonic Spike visual-only events, " +
                        "owner damage/launch authority and boss guard; not two clients.");
                    yield break;
                }

                // Equinox: the server decides, every peer follows the broadcast.
                long serverPeer = Equinox.ServerPeer;
                long dayLength = Equinox.DayLength;
                Check(Equinox.Ready && RuneRegistry.Supports(PrefabManager.Instance.GetPrefab("RenteNix_EquinoxRune")
                    .GetComponent<ItemDrop>().m_itemData), "Equinox rune registered for multiplayer");
                // A 3 s transition keeps the whole turn inside the 8 s wait further down.
                Equinox.TransitionSeconds.Value = 3f;
                // Stamina, cooldown and start count are copied to prove that handling a remote
                // request costs the local player nothing.
                float stamina = local.GetStamina();
                float nextCast = Equinox.NextCast;
                int starts = Equinox.Starts;
                NetworkMagic.Data(remote).SetOwner(87654321L);
                // The request comes from 87654322, which is not the owner of the remote caster, so
                // it must not start a turn.
                Equinox.OnRequest(87654322L, EquinoxTest.Pkg(remote.GetZDOID()));
                Check(!Equinox.Active && Equinox.Starts == starts, "request from a peer that does not own the caster rejected");
                // A start from the remote peer id is not from the server peer and must be ignored,
                // even though its times are valid.
                Equinox.OnStart(87654321L, EquinoxStart(remote.GetZDOID(), ZNet.instance.GetTimeSeconds(),
                    ZNet.instance.GetTimeSeconds() + 600d, 0.6f, 0.5f, 3f));
                Check(!Equinox.Active, "start broadcast from a non-server peer ignored");
                // This start does come from the server peer, but its target is 5 s before its
                // start, so it must be rejected.
                Equinox.OnStart(serverPeer, EquinoxStart(remote.GetZDOID(), ZNet.instance.GetTimeSeconds(),
                    ZNet.instance.GetTimeSeconds() - 5d, 0.6f, 0.5f, 3f));
                Check(!Equinox.Active, "malformed start (target in the past) ignored");
                double requested = ZNet.instance.GetTimeSeconds();
                // A request from the caster's owner is accepted by this instance acting as server.
                // It starts exactly one turn with the remote as caster.
                Equinox.OnRequest(87654321L, EquinoxTest.Pkg(remote.GetZDOID()));
                Check(Equinox.Active && Equinox.Starts == starts + 1 && Equinox.Caster == remote.GetZDOID(),
                    "server accepts the remote caster's request and broadcasts to everybody");
                // The target must be later than the request, and its clock reading must be half a
                // day past the starting fraction; for example, from 0.25 the target reads the same
                // as 0.75.
                Check(Equinox.ToNet > requested && Equinox.Clock(Equinox.VisibleFraction(Equinox.ToNet, dayLength)) ==
                    Equinox.Clock(Equinox.FromFraction + 0.5f), "target is the opposite hour");
                Check(Math.Abs(local.GetStamina() - stamina) < 0.5f && Equinox.NextCast == nextCast,
                    "observer is not charged stamina or cooldown");
                // A second request while the turn runs must not start another, so Starts stays at
                // one more than before.
                Equinox.OnRequest(87654321L, EquinoxTest.Pkg(remote.GetZDOID()));
                Check(Equinox.Starts == starts + 1, "second request while turning refused by the server");
                yield return null;
                // Jumps network time to where the turn would be 0.3 further on, capped at the end.
                // The next frame must not pull the clock back below that newer time.
                double later = Equinox.Target(Mathf.Min(1f, Equinox.Progress + 0.3f));
                ZNet.instance.SetNetTime(later);
                yield return null;
                Check(ZNet.instance.GetTimeSeconds() >= later, "peer never moves the clock back behind a newer server time");
                // Waits up to 8 s for the turn to finish, leaving early once it is no longer
                // active.
                float turnEnd = Time.time + 8f;
                while (Equinox.Active && Time.time < turnEnd) yield return null;
                // A 0.001 s tolerance allows for floating-point rounding in the final clock value.
                Check(!Equinox.Active && ZNet.instance.GetTimeSeconds() >= Equinox.ToNet - 0.001,
                    "turn ends at the target on every peer");
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-equinox-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Equinox server authority, broadcast, " +
                        "sender checks and forward-only clock; not two clients.");
                    yield break;
                }

                // Like rain, but carries a target ZDOID, which Soul Link events name as the ally.
                Func<int, Vector3, ZDOID, bool> soul = (kind, pos, target) =>
                {
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    ZPackage package = new ZPackage();
                    package.Write(1);
                    package.Write(++seq);
                    package.Write(kind);
                    package.Write(remote.GetZDOID());
                    package.Write(pos);
                    package.Write(Vector3.zero);
                    package.Write(target);
                    package.Write(0f);
                    package.Write(0);
                    AccessTools.Method(typeof(NetworkMagic), "Receive")
                        .Invoke(null, new object[] { 87654321L, new ZPackage(package.GetArray()) });
                    return true;
                };

                GameObject soulItem = PrefabManager.Instance.GetPrefab("RenteNix_SoulLinkRune");
                Check(SoulLink.Ready && soulItem && RuneRegistry.Supports(soulItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(SoulLink.StatusHash) is SoulLinkStatus &&
                    ObjectDB.instance.GetStatusEffect(SoulLink.LinkedHash) is SoulLinkedStatus &&
                    ObjectDB.instance.GetStatusEffect(SoulLink.EchoHash) is SoulLinkEchoMarker,
                    "Soul Link rune, statuses and transfer marker registered for multiplayer");
                // The remote body must count as an ally, since the link later binds the local
                // caster to it.
                Check(SoulLink.CanAlly(local, remote), "another player counts as an ally");
                Character ally = TestArea.Spawn(local.transform.position + Vector3.left * 4f, true, true);
                yield return new WaitForSeconds(0.2f);
                // Soul Link state for the remote caster is read and written on this ZDO throughout
                // the section.
                ZDO soulData = NetworkMagic.Data(remote);
                try
                {
                    int soulCasts = SoulLink.CastVisuals;
                    float allyHealth = ally.GetHealth();
                    // Kind 38 is a cast aimed at the ally. It may only raise CastVisuals.
                    soul(38, remote.GetCenterPoint(), ally.GetZDOID());
                    yield return null;
                    yield return null;
                    Check(SoulLink.CastVisuals == (NetworkMagic.Graphics ? soulCasts + 1 : soulCasts),
                        NetworkMagic.Graphics ? "remote Soul Link cast visual played" : "headless ignores the Soul Link cast visual");
                    seq--;
                    soul(38, remote.GetCenterPoint(), ally.GetZDOID());
                    yield return null;
                    Check(SoulLink.CastVisuals == (NetworkMagic.Graphics ? soulCasts + 1 : soulCasts),
                        "duplicate Soul Link event ignored");
                    soul(38, remote.GetCenterPoint() + Vector3.up * 12f, ally.GetZDOID());
                    yield return null;
                    Check(SoulLink.CastVisuals == (NetworkMagic.Graphics ? soulCasts + 1 : soulCasts),
                        "Soul Link event away from the caster rejected");
                    Check(!SoulLink.Linked(ally) && !ally.GetSEMan().HaveStatusEffect(SoulLink.LinkedHash) &&
                        ally.GetHealth() == allyHealth, "Soul Link events never link or damage anything on observers");

                    // These writes stand for the remote caster's own link record: partner, token
                    // 8080 and an end 200,000,000 units of SoulLink.Now ahead.
                    soulData.Set(SoulLink.PartnerHash, ally.GetZDOID());
                    soulData.Set(SoulLink.TokenHash, 8080, false);
                    soulData.Set(SoulLink.UntilHash, SoulLink.Now + 200000000L);
                    // Bind writes the ally side with the same token. The ally is owned here, so
                    // this client acts as the ally's owner confirming the remote link.
                    SoulLink.Bind(ally, 8080);
                    yield return null;
                    Check(SoulLink.Token(ally) == 8080 && SoulLink.Confirmed(remote, ally),
                        "ally owner writes the link id: the remote caster's link is confirmed");
                    // A 0.4 s wait lets the tracker pick up the link. Ownership is set again
                    // because the wait can let vanilla reclaim the remote ZDO.
                    yield return new WaitForSeconds(0.4f);
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    Check(SoulTracker.Tracked(remote) && SoulTracker.AllyOf(remote) == ally,
                        "link written by a remote caster is picked up locally");
                    if (NetworkMagic.Graphics)
                        Check(SoulThread.Live >= 1, "thread shown for a remote caster");
                    else
                        Check(SoulThread.Live == 0, "headless draws no thread");

                    int transfers = SoulLink.TransferVisuals;
                    // Kind 39 is a transfer. It may only draw an arc, and the ally's health must
                    // stay as it was.
                    soul(39, remote.GetCenterPoint(), ally.GetZDOID());
                    yield return null;
                    yield return null;
                    Check(SoulLink.TransferVisuals == (NetworkMagic.Graphics ? transfers + 1 : transfers),
                        NetworkMagic.Graphics ? "remote transfer event draws the arc" : "headless ignores the transfer event");
                    Check(ally.GetHealth() == allyHealth, "transfer events never damage on observers");

                    int splits = SoulLink.Transfers;
                    HitData remoteHit = new HitData();
                    remoteHit.m_damage.m_damage = 5f;
                    // A 5-point hit on the remote body must not split, because the caster belongs
                    // to another client and the split happens on the caster's owner.
                    remote.Damage(remoteHit);
                    yield return null;
                    yield return null;
                    Check(SoulLink.Transfers == splits && ally.GetHealth() == allyHealth,
                        "no split for a caster owned by another client");
                    // Over 3.5 s the ally side must hold, because the remote link is still live.
                    yield return new WaitForSeconds(3.5f);
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    Check(SoulLink.Token(ally) == 8080, "ally side kept while the remote caster holds the link");
                    // Setting the end one unit behind Now expires the remote link. Within the
                    // following 3.8 s the ally side must be released and tracking dropped.
                    soulData.Set(SoulLink.UntilHash, SoulLink.Now - 1L);
                    yield return new WaitForSeconds(3.8f);
                    Check(!SoulLink.Linked(ally) && !ally.GetSEMan().HaveStatusEffect(SoulLink.LinkedHash) &&
                        !SoulTracker.Tracked(remote), "ally side released after the remote caster's link expired");
                    // The partner and token are cleared so the reverse case starts from an empty
                    // record.
                    soulData.Set(SoulLink.PartnerHash, ZDOID.None);
                    soulData.Set(SoulLink.TokenHash, 0, false);

                    // The local caster links the remote player: the ally side belongs to its owner.
                    float maxHealth = local.GetMaxHealth();
                    local.SetHealth(maxHealth);
                    float remoteHealth = remote.GetHealth();
                    // TestToken fixes the token the local cast uses at 6060, so the confirmation
                    // below can match it.
                    SoulLink.TestToken = 6060;
                    SoulLink.Cast(local, remote);
                    yield return null;
                    // The local player becomes the source, but the remote's token stays 0 and it
                    // gets no status. The ally side is left to the remote's owner.
                    Check(SoulLink.IsSource(local) && SoulLink.Token(remote) == 0 &&
                        !remote.GetSEMan().HaveStatusEffect(SoulLink.LinkedHash),
                        "non-owner never writes the ally side itself (routed to the ally's owner)");
                    splits = SoulLink.Transfers;
                    float localHealth = local.GetHealth();
                    HitData first = new HitData();
                    first.m_damage.m_damage = 10f;
                    local.Damage(first);
                    yield return null;
                    yield return null;
                    // Without confirmation the full 10 points land here: the health drop minus 10
                    // must be within 0.05.
                    Check(SoulLink.Transfers == splits && Mathf.Abs(localHealth - local.GetHealth() - 10f) < 0.05f,
                        "no split before the ally's owner confirms");
                    // Writing token 6060 and a live end time on the remote's ZDO stands for its
                    // owner confirming the ally side.
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    soulData.Set(SoulLink.TokenHash, 6060, false);
                    soulData.Set(SoulLink.UntilHash, SoulLink.Now + 200000000L);
                    local.SetHealth(maxHealth);
                    localHealth = local.GetHealth();
                    HitData second = new HitData();
                    second.m_damage.m_damage = 10f;
                    local.Damage(second);
                    yield return null;
                    yield return null;
                    // After confirmation a 10-point hit is split: 10 × 0.7 = 7 is taken here, and
                    // the remote's health does not change locally because its 30% share goes
                    // through its owner.
                    Check(SoulLink.Transfers == splits + 1 && Mathf.Abs(localHealth - local.GetHealth() - 7f) < 0.05f &&
                        remote.GetHealth() == remoteHealth,
                        "owner splits the hit: 70% here, 30% sent to the remote ally through its owner's RPC");
                    SoulLink.End(local, "test");
                    yield return null;
                    Check(!SoulLink.IsSource(local) && !local.GetSEMan().HaveStatusEffect(SoulLink.StatusHash),
                        "caster ends its own side");
                }
                finally
                {
                    // The token override is cleared and any remaining source link ended, so later
                    // sections see no Soul Link from this test.
                    SoulLink.TestToken = 0;
                    if (SoulLink.IsSource(local)) SoulLink.End(local, "test");
                    soulData.Set(SoulLink.PartnerHash, ZDOID.None);
                    soulData.Set(SoulLink.UntilHash, 0L);
                    local.SetHealth(local.GetMaxHealth());
                    if (ally) ZNetScene.instance.Destroy(ally.gameObject);
                }
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-soul-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Soul Link receiver, ally-owner authority, " +
                        "ZDO state and caster-side split; not two clients.");
                    yield break;
                }

                // Like soul, but the int index carries a bond group number.
                Func<int, Vector3, ZDOID, int, bool> bonds = (kind, pos, target, group) =>
                {
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    ZPackage package = new ZPackage();
                    package.Write(1);
                    package.Write(++seq);
                    package.Write(kind);
                    package.Write(remote.GetZDOID());
                    package.Write(pos);
                    package.Write(Vector3.zero);
                    package.Write(target);
                    package.Write(0f);
                    package.Write(group);
                    AccessTools.Method(typeof(NetworkMagic), "Receive")
                        .Invoke(null, new object[] { 87654321L, new ZPackage(package.GetArray()) });
                    return true;
                };

                GameObject bondsItem = PrefabManager.Instance.GetPrefab("RenteNix_FatalBondsRune");
                Check(FatalBonds.Ready && bondsItem && RuneRegistry.Supports(bondsItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(FatalBonds.StatusHash) is FatalBondsStatus &&
                    ObjectDB.instance.GetStatusEffect(FatalBonds.EchoHash) is FatalBondsEchoMarker,
                    "Fatal Bonds rune, status and echo marker registered for multiplayer");
                // The boss fixture and far variables are reused for two new creatures 3 m to
                // either side of the enemy; the former ones were already destroyed.
                bossFixture = TestArea.Spawn(enemy.transform.position + Vector3.left * 3f, false, true);
                far = TestArea.Spawn(enemy.transform.position + Vector3.right * 3f, false, true);
                yield return new WaitForSeconds(0.2f);
                try
                {
                    int bondCasts = FatalBonds.CastVisuals;
                    int applications = FatalBonds.Applications;
                    float enemyHealth = enemy.GetHealth();
                    // Kind 36 casts on the enemy with group 777. It may only raise CastVisuals.
                    bonds(36, remote.GetCenterPoint(), enemy.GetZDOID(), 777);
                    yield return null;
                    yield return null;
                    Check(FatalBonds.CastVisuals == (NetworkMagic.Graphics ? bondCasts + 1 : bondCasts),
                        NetworkMagic.Graphics ? "remote Fatal Bonds cast visual played" : "headless ignores the Fatal Bonds cast visual");
                    seq--;
                    bonds(36, remote.GetCenterPoint(), enemy.GetZDOID(), 777);
                    yield return null;
                    Check(FatalBonds.CastVisuals == (NetworkMagic.Graphics ? bondCasts + 1 : bondCasts),
                        "duplicate Fatal Bonds event ignored");
                    bonds(36, remote.GetCenterPoint() + Vector3.up * 12f, enemy.GetZDOID(), 777);
                    yield return null;
                    Check(FatalBonds.CastVisuals == (NetworkMagic.Graphics ? bondCasts + 1 : bondCasts),
                        "Fatal Bonds event away from the caster rejected");
                    Check(FatalBonds.Applications == applications && !FatalBonds.Bonded(enemy) &&
                        !enemy.GetSEMan().HaveStatusEffect(FatalBonds.StatusHash) && enemy.GetHealth() == enemyHealth,
                        "Fatal Bonds events never bond or damage anything on observers");

                    // As the check below shows, the last two arguments end up packed as the node;
                    // 1 and 0 give Pack(1, 0) on the boss fixture.
                    FatalBonds.Apply(enemy, 4242, 0, -1);
                    FatalBonds.Apply(bossFixture, 4242, 1, 0);
                    yield return null;
                    Check(FatalBonds.Group(enemy) == 4242 && FatalBonds.Group(bossFixture) == 4242 &&
                        FatalBonds.Node(bossFixture) == FatalBonds.Pack(1, 0) && FatalBonds.Until(bossFixture) > FatalBonds.Now,
                        "owner writes bond, node and end time to the creature ZDO");
                    // Far is given to the remote peer id, so Apply on it must change nothing here.
                    NetworkMagic.Data(far).SetOwner(87654321L);
                    FatalBonds.Apply(far, 4242, 2, 0);
                    yield return null;
                    Check(!far.GetSEMan().HaveStatusEffect(FatalBonds.StatusHash) && !FatalBonds.Bonded(far),
                        "non-owner never writes the bond itself (routed to the creature owner)");
                    ZDO farData = NetworkMagic.Data(far);
                    // These three writes stand for far's owner recording group 4242, node Pack(2,
                    // 0) and an end time on far's ZDO.
                    farData.Set(FatalBonds.GroupHash, 4242, false);
                    farData.Set(FatalBonds.NodeHash, FatalBonds.Pack(2, 0), false);
                    farData.Set(FatalBonds.UntilHash, FatalBonds.Now + 100000000L);
                    // After the wait, ownership is set again in case vanilla reclaimed far while
                    // its owner peer is absent.
                    yield return new WaitForSeconds(0.4f);
                    NetworkMagic.Data(far).SetOwner(87654321L);
                    // Enemy, the boss fixture and far make three members of group 4242.
                    Check(BondTracker.Tracked(far) && BondTracker.Members(4242).Count() == 3,
                        "bond written by a remote owner is picked up locally");
                    if (NetworkMagic.Graphics)
                        Check(far.GetComponentInChildren<BondMark>(), "skull shown on a creature owned elsewhere");
                    else
                        Check(!far.GetComponentInChildren<BondMark>(), "headless creates no skulls");

                    int shares = FatalBonds.Shares;
                    float memberHealth = bossFixture.GetHealth();
                    float farHealth = far.GetHealth();
                    float struck = enemy.GetHealth();
                    NetworkMagic.Data(far).SetOwner(87654321L);
                    HitData shared = new HitData();
                    shared.m_damage.m_damage = 100f;
                    shared.SetAttacker(local);
                    // A 100-point hit from the local player on the owned enemy must take more than
                    // 50 and add two shares, one per other member. The boss fixture is damaged
                    // here, while far's share goes to its owner.
                    enemy.Damage(shared);
                    yield return null;
                    yield return null;
                    Check(struck - enemy.GetHealth() > 50f && FatalBonds.Shares == shares + 2 &&
                        bossFixture.GetHealth() < memberHealth && far.GetHealth() == farHealth,
                        "owner shares the hit: local member damaged, remote member reached through its owner's RPC");
                    NetworkMagic.Data(far).SetOwner(87654321L);
                    shares = FatalBonds.Shares;
                    HitData elsewhere = new HitData();
                    elsewhere.m_damage.m_damage = 30f;
                    // A hit applied to far, which another client owns, must not produce any share.
                    far.ApplyDamage(elsewhere, false, false, HitData.DamageModifier.Normal);
                    yield return null;
                    Check(FatalBonds.Shares == shares, "no share for a creature owned by another client");

                    int echoes = FatalBonds.EchoVisuals;
                    memberHealth = bossFixture.GetHealth();
                    struck = enemy.GetHealth();
                    // Kind 37 with group 4242 draws arcs to the two other members with graphics
                    // and changes no health.
                    bonds(37, enemy.GetCenterPoint(), ZDOID.None, 4242);
                    yield return null;
                    yield return null;
                    Check(FatalBonds.EchoVisuals == (NetworkMagic.Graphics ? echoes + 2 : echoes),
                        NetworkMagic.Graphics ? "remote shared-damage event draws the arcs to the other members"
                            : "headless ignores the shared-damage event");
                    Check(FatalBonds.Shares == shares && bossFixture.GetHealth() == memberHealth && enemy.GetHealth() == struck,
                        "shared-damage events never damage on observers");
                    // Applying a bond to the local player must be refused, even though this client
                    // owns it.
                    FatalBonds.Apply(local, 4242, 3, 0);
                    yield return null;
                    yield return null;
                    Check(!FatalBonds.Bonded(local) && !local.GetSEMan().HaveStatusEffect(FatalBonds.StatusHash),
                        "the owner refuses the bond on players");
                    Character[] members = { enemy, bossFixture, far };
                    // Every member's end is set one unit behind Now. After 0.4 s none may be
                    // bonded and the tracker must be empty.
                    for (int i = 0; i < members.Length; i++)
                        NetworkMagic.Data(members[i]).Set(FatalBonds.UntilHash, FatalBonds.Now - 1L);
                    yield return new WaitForSeconds(0.4f);
                    Check(!FatalBonds.Bonded(enemy) && !FatalBonds.Bonded(far) && BondTracker.Count == 0,
                        "expired bond ignored; nothing tracked");
                    enemy.SetHealth(1000f);
                }
                finally
                {
                    // The enemy survives this section, so its bond status is removed explicitly;
                    // the two extra creatures are destroyed.
                    enemy.GetSEMan().RemoveStatusEffect(FatalBonds.StatusHash, true);
                    foreach (Character fixture in new[] { bossFixture, far })
                        if (fixture)
                        {
                            NetworkMagic.Data(fixture).SetOwner(ZDOMan.GetSessionID());
                            ZNetScene.instance.Destroy(fixture.gameObject);
                        }
                }
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-bonds-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Fatal Bonds receiver, owner authority, " +
                        "ZDO state and owner-side share; not two clients.");
                    yield break;
                }

                // Like rain, but the int index carries an object or prefab hash.
                Func<int, Vector3, int, bool> awaken = (kind, pos, hash) =>
                {
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    ZPackage package = new ZPackage();
                    package.Write(1);
                    package.Write(++seq);
                    package.Write(kind);
                    package.Write(remote.GetZDOID());
                    package.Write(pos);
                    package.Write(Vector3.zero);
                    package.Write(ZDOID.None);
                    package.Write(0f);
                    package.Write(hash);
                    AccessTools.Method(typeof(NetworkMagic), "Receive")
                        .Invoke(null, new object[] { 87654321L, new ZPackage(package.GetArray()) });
                    return true;
                };

                Check(NatureAwakening.Ready && NatureAwakening.Creatures.All(n =>
                        ZNetScene.instance.GetPrefab("RenteNix_Awakened_" + n)),
                    "Nature's Awakening rune and creature clones registered for multiplayer");
                // The rock hash is the stable hash of the prefab name, the form the awaken event
                // and the golem's ZDO both use.
                int rockHash = StringExtensionMethods.GetStableHashCode("Rock_4");
                Vector3 rockAt = remote.transform.position + Vector3.forward * 2f;
                GameObject rock = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Rock_4"), rockAt, Quaternion.identity);
                int awakenVisuals = NatureAwakening.AwakenVisuals, returnVisuals = NatureAwakening.ReturnVisuals;
                int creatures = AwakenedCreature.All.Count;
                // Kinds 34 and 35 at the rock should raise the awaken and return counters once
                // each with graphics.
                awaken(34, rockAt, rockHash);
                awaken(35, rockAt, rockHash);
                yield return null;
                yield return null;
                Check(NatureAwakening.AwakenVisuals == (NetworkMagic.Graphics ? awakenVisuals + 1 : awakenVisuals) &&
                    NatureAwakening.ReturnVisuals == (NetworkMagic.Graphics ? returnVisuals + 1 : returnVisuals),
                    NetworkMagic.Graphics ? "remote awaken and return visuals played" : "headless ignores Nature's Awakening visual events");
                seq--;
                awaken(34, rockAt, rockHash);
                yield return null;
                Check(NatureAwakening.AwakenVisuals == (NetworkMagic.Graphics ? awakenVisuals + 1 : awakenVisuals),
                    "duplicate awaken event ignored");
                // An awaken event 12 m beyond Reach must be rejected.
                awaken(34, remote.transform.position + Vector3.forward * (NatureAwakening.Reach.Value + 12f), rockHash);
                yield return null;
                Check(NatureAwakening.AwakenVisuals == (NetworkMagic.Graphics ? awakenVisuals + 1 : awakenVisuals),
                    "awaken event far from the sender rejected");
                // The rock must still exist and no creature may appear, showing the events were
                // visual only.
                Check(rock && AwakenedCreature.All.Count == creatures,
                    "events never remove objects nor spawn creatures on observers");
                UnityEngine.Object.Destroy(rock);

                // A creature awakened by the remote player, expired already: only its owner returns it.
                Vector3 at = enemy.transform.position + Vector3.right * 3f;
                string golemPrefab = "RenteNix_Awakened_StoneGolem";
                // A golem record is written as the remote player would write it: owned by the
                // remote peer id, its end one tick before its birth so it is already expired,
                // marked ally, with the rock's hash, position, rotation and a 1.5 scale stored for
                // the return.
                ZDO golemData = ZDOMan.instance.CreateNewZDO(at, StringExtensionMethods.GetStableHashCode(golemPrefab));
                golemData.SetOwner(87654321L);
                long born = ZNet.instance.GetTime().Ticks;
                golemData.Set("AncientRunes.awaken.caster", remote.GetPlayerID());
                golemData.Set("AncientRunes.awaken.born", born);
                golemData.Set("AncientRunes.awaken.until", born - 1L);
                golemData.Set("AncientRunes.awaken.ally", true);
                Vector3 objPos = at + Vector3.forward * 4f;
                golemData.Set("AncientRunes.awaken.object", rockHash);
                golemData.Set("AncientRunes.awaken.objpos", objPos);
                golemData.Set("AncientRunes.awaken.objrot", Quaternion.identity);
                golemData.Set("AncientRunes.awaken.objscale", Vector3.one * 1.5f);
                // Creature scale 0.7 is read back from the ZDO by the instance, as the next check
                // asserts.
                golemData.Set(ZDOVars.s_scaleHash, Vector3.one * 0.7f);
                golemData.Set(ZDOVars.s_tamed, true);
                // The prepared ZDO is handed to the next network view created, which is the golem
                // instantiated on the next line.
                AccessTools.Field(typeof(ZNetView), "m_initZDO").SetValue(null, golemData);
                AwakenedCreature golem = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(golemPrefab), at,
                    Quaternion.identity).GetComponent<AwakenedCreature>();
                Check(golem && Mathf.Abs(golem.transform.localScale.y - 0.7f) < 0.01f,
                    "remote creature takes its size from the ZDO");
                Check(golem.Body.IsTamed() && !BaseAI.IsEnemy(golem.Body, local), "remote ally state read from the ZDO");
                // For 1.2 s ownership is set back to the remote peer whenever it changes, and any
                // return is recorded. An expired creature must not be returned by a client that
                // does not own it.
                float watchUntil = Time.time + 1.2f;
                bool returnedWhileRemote = false;
                while (Time.time < watchUntil && golem)
                {
                    ZNetView golemView = golem.GetComponent<ZNetView>();
                    if (golemView.GetZDO().GetOwner() != 87654321L) golemView.GetZDO().SetOwner(87654321L);
                    if (golem.Returned) returnedWhileRemote = true;
                    yield return null;
                }
                Check(golem && !returnedWhileRemote, "non-owner never returns the creature");
                int returns = NatureAwakening.Returns;
                // Claiming ownership makes this client responsible for the expired golem. It gets
                // up to 2 s to return, plus a frame for the restored rock to appear.
                golem.GetComponent<ZNetView>().ClaimOwnership();
                float returnUntil = Time.time + 2f;
                while (golem && Time.time < returnUntil) yield return null;
                yield return null;
                // Looks for a Rock_4 within 1.5 m of where the golem stood horizontally and more
                // than 2 m from the stored position 4 m away. Finding it shows the rock came back
                // where the creature stood.
                ZNetView restored = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .FirstOrDefault(v => v && Utils.GetPrefabName(v.gameObject) == "Rock_4" &&
                        Vector2.Distance(new Vector2(v.transform.position.x, v.transform.position.z), new Vector2(at.x, at.z)) < 1.5f &&
                        Vector3.Distance(v.transform.position, objPos) > 2f);
                Check(!golem && NatureAwakening.Returns == returns + 1 && restored &&
                    Mathf.Abs(restored.transform.localScale.y - 1.5f) < 0.01f,
                    "new owner returns the expired creature and restores the rock from the ZDO, where the creature stands");
                // The restored rock is claimed before it is destroyed, so the destroy runs as its
                // owner.
                if (restored)
                {
                    restored.ClaimOwnership();
                    ZNetScene.instance.Destroy(restored.gameObject);
                }
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-awaken-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Nature's Awakening receiver, " +
                        "ZDO size/ally state and owner-only return; not two clients.");
                    yield break;
                }

                // The most general builder: caller-chosen position, direction, target and index.
                Func<int, Vector3, Vector3, ZDOID, int, bool> send = (kind, pos, dir, target, index) =>
                {
                    NetworkMagic.Data(remote).SetOwner(87654321L);
                    ZPackage package = new ZPackage();
                    package.Write(1);
                    package.Write(++seq);
                    package.Write(kind);
                    package.Write(remote.GetZDOID());
                    package.Write(pos);
                    package.Write(dir);
                    package.Write(target);
                    package.Write(0f);
                    package.Write(index);
                    AccessTools.Method(typeof(NetworkMagic), "Receive")
                        .Invoke(null, new object[] { 87654321L, new ZPackage(package.GetArray()) });
                    return true;
                };

                Check(MagicMissile.Ready, "Magic Missile registered for multiplayer");
                float missileHealth = enemy.GetHealth();
                int missileImpacts = MagicMissile.ImpactVisuals;
                // The launch point is 40 m above the caster, away from the enemy.
                Vector3 launchAt = remote.transform.position + Vector3.up * 40f;
                // Kind 16 launches missile id 7; the replica is then looked up by caster and id.
                send(16, launchAt, Vector3.forward, ZDOID.None, 7);
                yield return null;
                MagicMissileProjectile missile = UnityEngine.Object.FindObjectsByType<MagicMissileProjectile>(FindObjectsSortMode.None)
                    .FirstOrDefault(m => m.Replica && m.Caster == remote && m.Id == 7);
                if (NetworkMagic.Graphics)
                {
                    Check(missile, "remote Magic Missile replica created");
                    seq--;
                    send(16, launchAt, Vector3.forward, ZDOID.None, 7);
                    yield return null;
                    Check(MagicMissile.ReplicaCount == 1, "duplicate launch ignored");
                    // Kind 17 locks the target. It is checked without waiting, so the lock is
                    // applied within this frame.
                    send(17, enemy.transform.position, Vector3.zero, enemy.GetZDOID(), 7);
                    Check(missile.Target == enemy, "remote lock steers replica toward caster's target");
                    // Kind 18 is the impact. After two frames the replica must be gone, with
                    // exactly one impact visual.
                    send(18, enemy.GetCenterPoint(), Vector3.zero, ZDOID.None, 7);
                    yield return null;
                    yield return null;
                    Check(!missile && MagicMissile.ReplicaCount == 0, "remote impact removes replica");
                    Check(MagicMissile.ImpactVisuals == missileImpacts + 1, "remote impact visual played once");
                }
                else
                {
                    Check(!missile && MagicMissile.ReplicaCount == 0, "headless ignores Magic Missile visual events");
                    // Headless runs still send the lock and impact, so the health check below
                    // covers them too.
                    send(17, enemy.transform.position, Vector3.zero, enemy.GetZDOID(), 7);
                    send(18, enemy.GetCenterPoint(), Vector3.zero, ZDOID.None, 7);
                    yield return null;
                }
                Check(enemy.GetHealth() == missileHealth, "Magic Missile events are visual only on observers");
                // Launching id 8 and then calling NetworkMagic.Clear stands for scene shutdown. No
                // replicas may remain after it.
                send(16, launchAt, Vector3.forward, ZDOID.None, 8);
                yield return null;
                NetworkMagic.Clear();
                yield return null;
                Check(MagicMissile.ReplicaCount == 0, "scene shutdown clears replicas");
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-missile-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Magic Missile receiver; not two clients.");
                    yield break;
                }

                Check(BlobBomb.Ready, "Blob Bomb registered for multiplayer");
                float blobHealth = enemy.GetHealth();
                int explosions = BlobBomb.ExplosionVisuals, summonVisuals = BlobBomb.SummonVisuals;
                int slimes = BlobBombSlime.All.Count, summons = BlobBomb.Summons;
                // The awaken builder is reused for Blob Bomb: two kind 19 explosions with index 0
                // and 1, then kind 20. With graphics that gives two explosion visuals and one
                // summon visual.
                awaken(19, enemy.GetCenterPoint(), 0);
                awaken(19, enemy.GetCenterPoint(), 1);
                awaken(20, enemy.transform.position, 0);
                yield return null;
                yield return null;
                if (NetworkMagic.Graphics)
                {
                    Check(BlobBomb.ExplosionVisuals == explosions + 2, "remote bomb and fragment explosions played");
                    Check(BlobBomb.SummonVisuals == summonVisuals + 1, "remote summon visual played");
                }
                else
                    Check(BlobBomb.ExplosionVisuals == explosions && BlobBomb.SummonVisuals == summonVisuals,
                        "headless ignores Blob Bomb visual events");
                // The index-0 explosion is replayed with the same sequence number; the explosion
                // count must not change.
                seq--;
                awaken(19, enemy.GetCenterPoint(), 0);
                yield return null;
                Check(BlobBomb.ExplosionVisuals == (NetworkMagic.Graphics ? explosions + 2 : explosions),
                    "duplicate Blob Bomb event ignored");
                // The enemy's health, the slime count and Summons must be unchanged, because
                // nothing but visuals may happen on observers.
                Check(enemy.GetHealth() == blobHealth && BlobBombSlime.All.Count == slimes && BlobBomb.Summons == summons,
                    "Blob Bomb events never damage or summon on observers");
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-blob-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Blob Bomb receiver; not two clients.");
                    yield break;
                }

                Check(CrystalPillar.Ready && ZNetScene.instance.GetPrefab("RenteNix_CrystalPillar") &&
                    ObjectDB.instance.GetStatusEffect(CrystalPillar.FrostHash),
                    "Crystal Pillar prefab and Frost status registered for multiplayer");
                float pillarHealth = enemy.GetHealth();
                int pillarSummons = CrystalPillar.SummonVisuals, pillarBreaks = CrystalPillar.BreakVisuals;
                int pillars = CrystalPillarCore.All.Count;
                // Kinds 21 and 22 at the enemy should raise the pillar summon and break visuals
                // once each with graphics.
                sendAt(21, enemy.transform.position);
                sendAt(22, enemy.transform.position);
                yield return null;
                yield return null;
                if (NetworkMagic.Graphics)
                    Check(CrystalPillar.SummonVisuals == pillarSummons + 1 && CrystalPillar.BreakVisuals == pillarBreaks + 1,
                        "remote pillar summon and break visuals played");
                else
                    Check(CrystalPillar.SummonVisuals == pillarSummons && CrystalPillar.BreakVisuals == pillarBreaks,
                        "headless ignores Crystal Pillar visual events");
                seq--;
                sendAt(22, enemy.transform.position);
                yield return null;
                Check(CrystalPillar.BreakVisuals == (NetworkMagic.Graphics ? pillarBreaks + 1 : pillarBreaks),
                    "duplicate Crystal Pillar event ignored");
                Check(enemy.GetHealth() == pillarHealth && CrystalPillarCore.All.Count == pillars &&
                    !enemy.GetSEMan().HaveStatusEffect(CrystalPillar.FrostHash),
                    "Crystal Pillar events never create pillars, damage or slow on observers");

                // A pillar summoned by the remote player: only its owner runs the aura.
                Vector3 pillarAt = enemy.transform.position + Vector3.right * 2f;
                // A pillar record is written as the remote summoner would write it: owned by the
                // remote peer id, caster id set, ending 600,000,000 ticks (60 s) after birth.
                ZDO pillarData = ZDOMan.instance.CreateNewZDO(pillarAt,
                    StringExtensionMethods.GetStableHashCode("RenteNix_CrystalPillar"));
                pillarData.SetOwner(87654321L);
                pillarData.Set("AncientRunes.pillar.caster", remote.GetPlayerID());
                long pillarBorn = ZNet.instance.GetTime().Ticks;
                pillarData.Set("AncientRunes.pillar.born", pillarBorn);
                pillarData.Set("AncientRunes.pillar.until", pillarBorn + 600000000L);
                // The prepared ZDO goes to the pillar created on the next line.
                AccessTools.Field(typeof(ZNetView), "m_initZDO").SetValue(null, pillarData);
                CrystalPillarCore remotePillar = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab("RenteNix_CrystalPillar"), pillarAt, Quaternion.identity)
                    .GetComponent<CrystalPillarCore>();
                bool pulsedWhileRemote = false;
                watchUntil = Time.time + 1.2f;
                // For 1.2 s the pillar is kept with the remote peer id, and any pulse seen while
                // this client is not the owner is recorded.
                while (Time.time < watchUntil)
                {
                    ZNetView pillarView = remotePillar.GetComponent<ZNetView>();
                    if (pillarView.GetZDO().GetOwner() != 87654321L) pillarView.GetZDO().SetOwner(87654321L);
                    if (!pillarView.IsOwner() && remotePillar.Pulses > 0) pulsedWhileRemote = true;
                    yield return null;
                }
                Check(remotePillar.Pulses == 0 && !pulsedWhileRemote && !enemy.GetSEMan().HaveStatusEffect(CrystalPillar.FrostHash),
                    "non-owner never runs the pillar aura");
                // Claiming ownership lets this client run the aura. Within 1.1 s it must pulse and
                // frost the enemy.
                remotePillar.GetComponent<ZNetView>().ClaimOwnership();
                yield return new WaitForSeconds(1.1f);
                Check(remotePillar.Pulses > 0 && enemy.GetSEMan().HaveStatusEffect(CrystalPillar.FrostHash),
                    "new owner takes over the aura and slows the enemy");
                Check(!remote.GetSEMan().HaveStatusEffect(CrystalPillar.FrostHash) &&
                    !local.GetSEMan().HaveStatusEffect(CrystalPillar.FrostHash),
                    "players near the pillar are never slowed");
                // Shatter on the owner must destroy the pillar within 0.3 s.
                remotePillar.Shatter();
                yield return new WaitForSeconds(0.3f);
                Check(!remotePillar, "owner breaks the pillar through native death");
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-crystal-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Crystal Pillar receiver and authority; not two clients.");
                    yield break;
                }

                GameObject astralItem = PrefabManager.Instance.GetPrefab("RenteNix_AstralProjectionRune");
                Check(AstralProjection.Ready && astralItem && RuneRegistry.Supports(astralItem.GetComponent<ItemDrop>().m_itemData),
                    "Astral Projection registered for multiplayer");
                float astralHealth = enemy.GetHealth();
                int astralCasts = AstralProjection.CastVisuals, astralReturns = AstralProjection.ReturnVisuals;
                // Kinds 23 and 24 at the remote's centre should raise the astral cast and return
                // visuals once each with graphics.
                sendAt(23, remote.GetCenterPoint());
                sendAt(24, remote.GetCenterPoint());
                yield return null;
                yield return null;
                if (NetworkMagic.Graphics)
                    Check(AstralProjection.CastVisuals == astralCasts + 1 && AstralProjection.ReturnVisuals == astralReturns + 1,
                        "remote astral cast and return visuals played");
                else
                    Check(AstralProjection.CastVisuals == astralCasts && AstralProjection.ReturnVisuals == astralReturns,
                        "headless ignores Astral Projection visual events");
                seq--;
                sendAt(24, remote.GetCenterPoint());
                yield return null;
                Check(AstralProjection.ReturnVisuals == (NetworkMagic.Graphics ? astralReturns + 1 : astralReturns),
                    "duplicate Astral Projection event ignored");
                sendAt(23, remote.GetCenterPoint() + Vector3.up * 12f);
                yield return null;
                Check(AstralProjection.CastVisuals == (NetworkMagic.Graphics ? astralCasts + 1 : astralCasts),
                    "astral event far from the caster's body rejected");
                // Camera.main may be absent headless, so the filter check passes when there is no
                // main camera.
                Check(!AstralProjection.Active && (!Camera.main || !Camera.main.GetComponent<AstralVision>()) &&
                    enemy.GetHealth() == astralHealth,
                    "remote projection never moves the local camera, applies the filter or damages");
                now = ZNet.instance.GetTime().Ticks;
                // An end 100,000,000 ticks ahead is 10 seconds of network time. The 0.4 s wait
                // gives the body tracker time to read it.
                NetworkMagic.Data(remote).Set("AncientRunes.astral.until", now + 100000000L);
                yield return new WaitForSeconds(0.4f);
                Check(AstralBodies.Projecting(remote), "remote projection state read from the caster's ZDO");
                if (NetworkMagic.Graphics)
                    Check(remote.GetComponentsInChildren<Transform>().Any(t => t.name == "AncientRunes_AstralProjectionBody"),
                        "remote body stage attached");
                else
                    Check(AstralBodies.Count == 0, "headless creates no body visuals");
                NetworkMagic.Data(remote).Set("AncientRunes.astral.until", 0L);
                yield return new WaitForSeconds(0.4f);
                Check(!AstralBodies.Projecting(remote) &&
                    !remote.GetComponentsInChildren<Transform>().Any(t => t.name == "AncientRunes_AstralProjectionBody"),
                    "remote return removes the body stage");
                // A stale end one tick in the past must leave no projection and no tracked bodies.
                NetworkMagic.Data(remote).Set("AncientRunes.astral.until", now - 1L);
                yield return new WaitForSeconds(0.4f);
                Check(!AstralBodies.Projecting(remote) && AstralBodies.Count == 0,
                    "expired state ignored (stale ZDO after a disconnect)");
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-astral-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Astral Projection receiver and body state; not two clients.");
                    yield break;
                }

                GameObject breathItem = PrefabManager.Instance.GetPrefab("RenteNix_IceBreathRune");
                Check(IceBreath.Ready && breathItem && RuneRegistry.Supports(breathItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(IceBreath.FrozenHash),
                    "Ice Breath rune and Frozen status registered for multiplayer");
                float breathHealth = enemy.GetHealth();
                int breathStarts = IceBreath.StartVisuals;
                // Events are placed at the remote's mouth point, which is where the distance check
                // measures from.
                Vector3 mouth = IceBreath.Mouth(remote);
                // Kinds 25 and 26 at the mouth should raise StartVisuals once with graphics.
                sendAt(25, mouth);
                sendAt(26, mouth);
                yield return null;
                yield return null;
                Check(IceBreath.StartVisuals == (NetworkMagic.Graphics ? breathStarts + 1 : breathStarts),
                    NetworkMagic.Graphics ? "remote breath start visual played" : "headless ignores Ice Breath visual events");
                seq--;
                sendAt(25, mouth);
                yield return null;
                Check(IceBreath.StartVisuals == (NetworkMagic.Graphics ? breathStarts + 1 : breathStarts),
                    "duplicate Ice Breath event ignored");
                sendAt(25, mouth + Vector3.up * 12f);
                yield return null;
                Check(IceBreath.StartVisuals == (NetworkMagic.Graphics ? breathStarts + 1 : breathStarts),
                    "Ice Breath event far from the caster rejected");
                // The aim runs from the remote's breath origin to the enemy's centre, and the
                // stream must face it within 3 degrees.
                Vector3 breathDir = (enemy.GetCenterPoint() - IceBreath.Origin(remote)).normalized;
                now = ZNet.instance.GetTime().Ticks;
                // The breath lasts 10 s of network time, with its direction stored beside it for
                // onlookers.
                NetworkMagic.Data(remote).Set("AncientRunes.breath.until", now + 100000000L);
                NetworkMagic.Data(remote).Set("AncientRunes.breath.dir", breathDir);
                yield return new WaitForSeconds(1.2f);
                Check(BreathStreams.Breathing(remote), "remote breath state read from the caster's ZDO");
                if (NetworkMagic.Graphics)
                {
                    IceBreathStream breathStream = remote.GetComponentInChildren<IceBreathStream>();
                    Check(breathStream && Vector3.Angle(breathStream.transform.forward, breathDir) < 3f,
                        "remote stream attached to the caster and aimed from the ZDO");
                }
                else
                    Check(BreathStreams.Count == 0, "headless creates no stream visuals");
                Check(enemy.GetHealth() == breathHealth &&
                    !enemy.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Frost")) &&
                    !IceBreath.IsFrozen(enemy) && !IceBreath.Active,
                    "remote breath never damages, frosts or freezes on observers");
                // Clearing the end and sending kind 26 together must remove the stream within 0.3
                // s.
                NetworkMagic.Data(remote).Set("AncientRunes.breath.until", 0L);
                sendAt(26, mouth);
                yield return new WaitForSeconds(0.3f);
                Check(!BreathStreams.Breathing(remote) && !remote.GetComponentInChildren<IceBreathStream>(),
                    "remote end removes the stream");
                NetworkMagic.Data(remote).Set("AncientRunes.breath.until", now - 1L);
                yield return new WaitForSeconds(0.3f);
                Check(BreathStreams.Count == 0, "expired breath state ignored (stale ZDO after a disconnect)");
                // A breath from the local player aimed at the remote body must not affect it, and
                // players can never be frozen.
                Check(!IceBreath.Affects(local, IceBreath.Origin(local),
                        (remote.GetCenterPoint() - IceBreath.Origin(local)).normalized, remote) &&
                    !IceBreath.CanFreeze(remote), "players are never hit or frozen by Ice Breath");

                // Freezing is the creature owner's; everybody else reads it from the ZDO.
                Check(NetworkMagic.Owned(enemy), "fixture creature owned locally");
                BaseAI ai = enemy.GetComponent<BaseAI>();
                // The AI's enabled state is saved and forced on, so that UpdateAI below runs; the
                // saved state is restored at the end of the section.
                bool aiEnabled = ai.enabled;
                ai.enabled = true;
                enemy.GetSEMan().AddStatusEffect(IceBreath.FrozenHash, true, 0, 0f);
                yield return null;
                // The owner records the freeze as a future network time in the creature's ZDO,
                // which is what other clients read.
                Check(IceBreath.IsFrozen(enemy) &&
                    NetworkMagic.Data(enemy).GetLong(IceBreath.FrozenZdoHash, 0L) > ZNet.instance.GetTime().Ticks,
                    "owner writes the frozen state to the creature ZDO");
                // UpdateAI is called once through reflection with a 0.05 s step. A false result
                // shows the owner suspended the frozen creature's AI.
                Check(!(bool)AccessTools.Method(typeof(BaseAI), "UpdateAI").Invoke(ai, new object[] { 0.05f }),
                    "owner suspends the frozen creature's AI");
                yield return new WaitForSeconds(0.4f);
                Check(IceBreathFreeze.AnimatorPaused(enemy), "frozen creature animation held still");
                if (NetworkMagic.Graphics)
                    Check(enemy.GetComponentInChildren<IceBreathFrozenVisual>(), "frozen visual attached");
                else
                    Check(!enemy.GetComponentInChildren<IceBreathFrozenVisual>(), "headless creates no frozen visuals");
                // The enemy goes to the remote peer id, so this client must keep showing it frozen
                // from the ZDO alone.
                NetworkMagic.Data(enemy).SetOwner(87654321L);
                yield return new WaitForSeconds(0.3f);
                Check(IceBreath.IsFrozen(enemy) && IceBreathFreeze.Tracked(enemy),
                    "non-owner still sees the creature frozen from the ZDO");
                if (NetworkMagic.Graphics)
                    Check(enemy.GetComponentInChildren<IceBreathFrozenVisual>(), "non-owner keeps the frozen visual");
                NetworkMagic.Data(enemy).SetOwner(ZDOMan.GetSessionID());
                // Back with this session, a freeze end one tick in the past melts the creature
                // everywhere.
                NetworkMagic.Data(enemy).Set(IceBreath.FrozenZdoHash, ZNet.instance.GetTime().Ticks - 1L);
                yield return new WaitForSeconds(0.4f);
                Check(!IceBreath.IsFrozen(enemy) && !IceBreathFreeze.Tracked(enemy) &&
                    !enemy.GetComponentInChildren<IceBreathFrozenVisual>(),
                    "melting clears the frozen state everywhere");
                // After melting the creature stays immune, read from the ZDO, and cannot be frozen
                // again.
                Check(IceBreath.Immune(enemy) && !IceBreath.CanFreeze(enemy), "immunity follows the ZDO after melting");
                enemy.GetSEMan().RemoveStatusEffect(IceBreath.FrozenHash, true);
                // Re-adding the frozen status stands for a late freeze request. The owner must
                // refuse it because the creature is immune.
                enemy.GetSEMan().AddStatusEffect(IceBreath.FrozenHash, true, 0, 0f);
                yield return null;
                Check(!IceBreath.IsFrozen(enemy), "owner refuses a late freeze RPC on an immune creature");
                // The frozen value and status are cleared and the AI state restored, so the enemy
                // is back to normal for the next sections.
                NetworkMagic.Data(enemy).Set(IceBreath.FrozenZdoHash, 0L);
                enemy.GetSEMan().RemoveStatusEffect(IceBreath.FrozenHash, true);
                ai.enabled = aiEnabled;
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-ice-breath-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Ice Breath receiver, stream state and frozen authority; not two clients.");
                    yield break;
                }

                GameObject flightItem = PrefabManager.Instance.GetPrefab("RenteNix_ModerFlightRune");
                Check(ModerFlight.Ready && flightItem && RuneRegistry.Supports(flightItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(ModerFlight.LandingHash) &&
                    ObjectDB.instance.GetStatusEffect(ModerFlight.FlightHash),
                    "Moder Flight rune and its statuses registered for multiplayer");
                int takeoffs = ModerFlight.TakeoffVisuals, landings = ModerFlight.LandingVisuals;
                feet = remote.transform.position;
                localFeet = local.transform.position;
                // Kinds 27 and 28 at the remote's feet should raise takeoff and landing visuals
                // once each with graphics.
                sendAt(27, feet);
                sendAt(28, feet);
                yield return null;
                yield return null;
                if (NetworkMagic.Graphics)
                    Check(ModerFlight.TakeoffVisuals == takeoffs + 1 && ModerFlight.LandingVisuals == landings + 1,
                        "remote takeoff and landing visuals played");
                else
                    Check(ModerFlight.TakeoffVisuals == takeoffs && ModerFlight.LandingVisuals == landings,
                        "headless ignores Moder Flight visual events");
                seq--;
                sendAt(28, feet);
                yield return null;
                Check(ModerFlight.LandingVisuals == (NetworkMagic.Graphics ? landings + 1 : landings),
                    "duplicate Moder Flight event ignored");
                sendAt(27, feet + Vector3.up * 12f);
                yield return null;
                Check(ModerFlight.TakeoffVisuals == (NetworkMagic.Graphics ? takeoffs + 1 : takeoffs),
                    "Moder Flight event far from the caster rejected");
                Check(!ModerFlight.Active && ModerFlight.Landing == null &&
                    !local.GetSEMan().HaveStatusEffect(ModerFlight.LandingHash) &&
                    Vector3.Distance(local.transform.position, localFeet) < 0.5f,
                    "remote flight events never start a flight, a landing or move the local player");
                now = ZNet.instance.GetTime().Ticks;
                // The flight lasts 10 s of network time, read by FlightVisuals after the 0.4 s
                // wait.
                NetworkMagic.Data(remote).Set("AncientRunes.flight.until", now + 100000000L);
                yield return new WaitForSeconds(0.4f);
                Check(FlightVisuals.Flying(remote), "remote flight state read from the caster's ZDO");
                if (NetworkMagic.Graphics)
                    Check(remote.GetComponentInChildren<ModerFlightAura>(), "remote in-flight stage attached");
                else
                    Check(FlightVisuals.Count == 0, "headless creates no in-flight visuals");
                // As with Water Walking, another player's flight must not block the local player's
                // Astral Projection rune.
                ItemDrop.ItemData lockedRune = PrefabManager.Instance.GetPrefab("RenteNix_AstralProjectionRune")
                    .GetComponent<ItemDrop>().m_itemData.Clone();
                lockedRune.m_dropPrefab = PrefabManager.Instance.GetPrefab("RenteNix_AstralProjectionRune");
                Check(RuneRegistry.Blocker(local, lockedRune) == null,
                    "another player's flight never locks the local player's runes");
                NetworkMagic.Data(remote).Set("AncientRunes.flight.until", 0L);
                yield return new WaitForSeconds(0.4f);
                Check(!FlightVisuals.Flying(remote) && !remote.GetComponentInChildren<ModerFlightAura>(),
                    "remote landing removes the in-flight stage");
                NetworkMagic.Data(remote).Set("AncientRunes.flight.until", now - 1L);
                yield return new WaitForSeconds(0.4f);
                Check(!FlightVisuals.Flying(remote) && FlightVisuals.Count == 0,
                    "expired flight state ignored (stale ZDO after a disconnect)");
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-moder-flight-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Moder Flight receiver and flight state; not two clients.");
                    yield break;
                }

                GameObject madnessItem = PrefabManager.Instance.GetPrefab("RenteNix_YagluthMadnessRune");
                Check(YagluthMadness.Ready && madnessItem && RuneRegistry.Supports(madnessItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(YagluthMadness.StatusHash) is YagluthMadnessStatus,
                    "Yagluth Madness rune and status registered for multiplayer");
                int madnessCasts = YagluthMadness.CastVisuals, maddened = YagluthMadness.Applications;
                // Kind 29 at the enemy should raise CastVisuals once with graphics.
                sendAt(29, enemy.transform.position);
                yield return null;
                yield return null;
                Check(YagluthMadness.CastVisuals == (NetworkMagic.Graphics ? madnessCasts + 1 : madnessCasts),
                    NetworkMagic.Graphics ? "remote madness cast visual played" : "headless ignores the madness cast visual");
                seq--;
                sendAt(29, enemy.transform.position);
                yield return null;
                Check(YagluthMadness.CastVisuals == (NetworkMagic.Graphics ? madnessCasts + 1 : madnessCasts),
                    "duplicate madness event ignored");
                // An event placed 20 m beyond the rune's Range from the caster must be rejected.
                sendAt(29, remote.transform.position + Vector3.forward * (YagluthMadness.Range.Value + 20f));
                yield return null;
                Check(YagluthMadness.CastVisuals == (NetworkMagic.Graphics ? madnessCasts + 1 : madnessCasts),
                    "madness event beyond the rune range rejected");
                Check(YagluthMadness.Applications == maddened && !YagluthMadness.IsMad(enemy) &&
                    !enemy.GetSEMan().HaveStatusEffect(YagluthMadness.StatusHash),
                    "madness events never madden anything on observers");
                Check(NetworkMagic.Owned(enemy), "fixture creature owned locally");
                far = TestArea.Spawn(enemy.transform.position + Vector3.left * 3f, false, true);
                bossFixture = TestArea.Spawn(enemy.transform.position + Vector3.right * 3f, false, true);
                // TestRoll fixes the factions: the enemy gets 1 and every other creature 2. It is
                // reset to null in the finally.
                YagluthMadness.TestRoll = c => c == enemy ? 1 : 2;
                yield return null;
                try
                {
                    YagluthMadness.Apply(enemy);
                    YagluthMadness.Apply(far);
                    yield return null;
                    // The owner writes faction and end time to each creature's ZDO. Factions 1 and
                    // 2 differ, so the two creatures must fight.
                    Check(YagluthMadness.Group(enemy) == 1 && YagluthMadness.Group(far) == 2 &&
                        YagluthMadness.Until(enemy) > YagluthMadness.Now,
                        "owner writes faction and end time to the creature ZDO");
                    Check(BaseAI.IsEnemy(enemy, far) && BaseAI.IsEnemy(far, enemy) &&
                        BaseAI.IsEnemy(enemy, remote) && BaseAI.IsEnemy(remote, enemy),
                        "different factions fight; the remote player stays an enemy");
                    // Far moves to the remote peer id. After the wait, ownership is set again in
                    // case vanilla reclaimed it, and far must still read as mad from its ZDO.
                    NetworkMagic.Data(far).SetOwner(87654321L);
                    yield return new WaitForSeconds(0.4f);
                    NetworkMagic.Data(far).SetOwner(87654321L);
                    Check(!NetworkMagic.Owned(far) && YagluthMadness.IsMad(far) && BaseAI.IsEnemy(enemy, far),
                        "non-owner reads the faction from the ZDO (attacks and targeting on any client)");
                    if (NetworkMagic.Graphics)
                        Check(far.GetComponentInChildren<YagluthMadnessVisual>(), "non-owner shows the madness visual");
                    else
                        Check(!far.GetComponentInChildren<YagluthMadnessVisual>(), "headless creates no madness visuals");
                    // The boss fixture belongs to the remote peer id, so Apply on it must write
                    // nothing here.
                    NetworkMagic.Data(bossFixture).SetOwner(87654321L);
                    YagluthMadness.Apply(bossFixture);
                    yield return null;
                    Check(!bossFixture.GetSEMan().HaveStatusEffect(YagluthMadness.StatusHash) && !YagluthMadness.IsMad(bossFixture),
                        "non-owner never writes the madness itself (routed to the creature owner)");
                    // Writing faction 3 and a live end stands for the boss fixture's owner. This
                    // client must then treat it as hostile to both other factions.
                    NetworkMagic.Data(bossFixture).Set(YagluthMadness.GroupHash, 3, false);
                    NetworkMagic.Data(bossFixture).Set(YagluthMadness.UntilHash, YagluthMadness.Now + 100000000L);
                    yield return new WaitForSeconds(0.4f);
                    Check(MadnessTracker.Tracked(bossFixture) && BaseAI.IsEnemy(bossFixture, enemy) &&
                        BaseAI.IsEnemy(bossFixture, far),
                        "madness written by a remote owner is picked up and enforced locally");
                    // Applying madness to the local player must be refused by its owner, which is
                    // this client.
                    YagluthMadness.Apply(local);
                    yield return null;
                    yield return null;
                    Check(!YagluthMadness.IsMad(local) && !local.GetSEMan().HaveStatusEffect(YagluthMadness.StatusHash),
                        "the owner refuses madness on players");
                    Character[] fixtures = { enemy, far, bossFixture };
                    // Every fixture's end is set one unit behind Now; after 0.4 s none is mad and
                    // the tracker is empty.
                    for (int i = 0; i < fixtures.Length; i++)
                        NetworkMagic.Data(fixtures[i]).Set(YagluthMadness.UntilHash, YagluthMadness.Now - 1L);
                    yield return new WaitForSeconds(0.4f);
                    Check(!YagluthMadness.IsMad(enemy) && !YagluthMadness.IsMad(bossFixture) &&
                        !BaseAI.IsEnemy(enemy, far) && MadnessTracker.Count == 0,
                        "expired madness ignored; greydwarves allied again");
                }
                finally
                {
                    // TestRoll is cleared and the enemy's status removed, so later sections see it
                    // unmaddened.
                    YagluthMadness.TestRoll = null;
                    enemy.GetSEMan().RemoveStatusEffect(YagluthMadness.StatusHash, true);
                    foreach (Character fixture in new[] { far, bossFixture })
                        if (fixture)
                        {
                            NetworkMagic.Data(fixture).SetOwner(ZDOMan.GetSessionID());
                            ZNetScene.instance.Destroy(fixture.gameObject);
                        }
                }
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-madness-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Yagluth Madness receiver, owner authority " +
                        "and ZDO state; not two clients.");
                    yield break;
                }

                GameObject undyingItem = PrefabManager.Instance.GetPrefab("RenteNix_UndyingWillRune");
                // This section checks rune support through RuneHotbar.Supported, not
                // RuneRegistry.Supports as the others do.
                Check(UndyingWill.Ready && undyingItem && RuneHotbar.Supported(undyingItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(UndyingWill.StatusHash) is UndyingWillStatus,
                    "Undying Will rune and status registered for multiplayer");
                float remoteBefore = remote.GetHealth(), localBefore = local.GetHealth();
                int triggerVisuals = UndyingWill.TriggerVisuals, healVisuals = UndyingWill.HealVisuals;
                int conversions = UndyingWill.Conversions, triggers = UndyingWill.Triggers;
                // Kinds 32 and 33 at the remote's centre should raise the trigger and heal visuals
                // once each with graphics.
                sendAt(32, remote.GetCenterPoint());
                sendAt(33, remote.GetCenterPoint());
                yield return null;
                yield return null;
                Check(UndyingWill.TriggerVisuals == (NetworkMagic.Graphics ? triggerVisuals + 1 : triggerVisuals) &&
                    UndyingWill.HealVisuals == (NetworkMagic.Graphics ? healVisuals + 1 : healVisuals),
                    NetworkMagic.Graphics ? "remote trigger and heal visuals played" : "headless ignores Undying Will visual events");
                seq--;
                sendAt(32, remote.GetCenterPoint());
                yield return null;
                Check(UndyingWill.TriggerVisuals == (NetworkMagic.Graphics ? triggerVisuals + 1 : triggerVisuals),
                    "duplicate Undying Will event ignored");
                sendAt(32, remote.GetCenterPoint() + Vector3.up * 12f);
                yield return null;
                Check(UndyingWill.TriggerVisuals == (NetworkMagic.Graphics ? triggerVisuals + 1 : triggerVisuals),
                    "Undying Will event far from the caster rejected");
                // Neither player's health may change, neither may gain the status, and Conversions
                // and Triggers must stay the same.
                Check(remote.GetHealth() == remoteBefore && local.GetHealth() == localBefore &&
                    !local.GetSEMan().HaveStatusEffect(UndyingWill.StatusHash) &&
                    !remote.GetSEMan().HaveStatusEffect(UndyingWill.StatusHash) &&
                    UndyingWill.Conversions == conversions && UndyingWill.Triggers == triggers,
                    "Undying Will events never heal or start the status on observers");
                now = ZNet.instance.GetTime().Ticks;
                // The fire state lasts 10 s of network time on the remote player's ZDO.
                NetworkMagic.Data(remote).Set("AncientRunes.undying.until", now + 100000000L);
                yield return new WaitForSeconds(0.4f);
                Check(UndyingFireTracker.Tracked(remote), "remote Undying Will state read from the player's ZDO");
                if (NetworkMagic.Graphics)
                    Check(remote.GetComponentInChildren<UndyingWillFire>(), "blue fire attached to the remote player");
                else
                    Check(!remote.GetComponentInChildren<UndyingWillFire>(), "headless creates no fire visuals");
                Check(!UndyingWill.Active(remote) && !remote.GetSEMan().HaveStatusEffect(UndyingWill.StatusHash),
                    "observer never adds the status (owner-only conversion)");
                HitData graze = new HitData();
                graze.m_damage.m_damage = 1f;
                // A 1-point graze on the remote body must not be converted here, because another
                // client owns that player.
                remote.ApplyDamage(graze, false, false, HitData.DamageModifier.Normal);
                Check(UndyingWill.Conversions == conversions && !ReferenceEquals(UndyingWill.LastConverted, graze),
                    "no conversion for a player owned by another client");
                NetworkMagic.Data(remote).Set("AncientRunes.undying.until", 0L);
                yield return new WaitForSeconds(0.3f);
                Check(!UndyingFireTracker.Tracked(remote) && !remote.GetComponentInChildren<UndyingWillFire>(),
                    "remote end removes the blue fire");
                NetworkMagic.Data(remote).Set("AncientRunes.undying.until", now - 1L);
                yield return new WaitForSeconds(0.3f);
                Check(!UndyingFireTracker.Tracked(remote), "expired Undying Will state ignored (stale ZDO after a disconnect)");
                // Adding the status to the enemy must be refused within one frame, as only players
                // can hold it.
                enemy.GetSEMan().AddStatusEffect(UndyingWill.StatusHash, true, 0, 0f);
                yield return null;
                Check(!enemy.GetSEMan().HaveStatusEffect(UndyingWill.StatusHash), "creatures refuse the Undying Will status");
                // The remote's health is set back in case the graze lowered it.
                remote.SetHealth(remoteBefore);
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-undying-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Undying Will receiver, ZDO fire state " +
                        "and owner-only conversion; not two clients.");
                    yield break;
                }

                GameObject waveItem = PrefabManager.Instance.GetPrefab("RenteNix_EnergyWaveRune");
                Check(EnergyWave.Ready && waveItem && RuneRegistry.Supports(waveItem.GetComponent<ItemDrop>().m_itemData) &&
                    ObjectDB.instance.GetStatusEffect(EnergyWave.BurnHash) is EnergyWaveBurnStatus,
                    "Energy Wave rune and burn status registered for multiplayer");
                float waveHealth = enemy.GetHealth();
                int waveStarts = EnergyWave.StartVisuals;
                // Events are placed at the remote's emitter point, which the distance check
                // measures from.
                Vector3 emitter = EnergyWave.Emitter(remote);
                // Kinds 30 and 31 at the emitter should raise StartVisuals once with graphics.
                sendAt(30, emitter);
                sendAt(31, emitter);
                yield return null;
                yield return null;
                Check(EnergyWave.StartVisuals == (NetworkMagic.Graphics ? waveStarts + 1 : waveStarts),
                    NetworkMagic.Graphics ? "remote laser start visual played" : "headless ignores Energy Wave visual events");
                seq--;
                sendAt(30, emitter);
                yield return null;
                Check(EnergyWave.StartVisuals == (NetworkMagic.Graphics ? waveStarts + 1 : waveStarts),
                    "duplicate Energy Wave event ignored");
                sendAt(30, emitter + Vector3.up * 12f);
                yield return null;
                Check(EnergyWave.StartVisuals == (NetworkMagic.Graphics ? waveStarts + 1 : waveStarts),
                    "Energy Wave event far from the caster rejected");
                // The aim runs from the remote's origin to the enemy's centre and is stored with a
                // 10 s end.
                Vector3 waveDir = (enemy.GetCenterPoint() - EnergyWave.Origin(remote)).normalized;
                now = ZNet.instance.GetTime().Ticks;
                NetworkMagic.Data(remote).Set("AncientRunes.wave.until", now + 100000000L);
                NetworkMagic.Data(remote).Set("AncientRunes.wave.dir", waveDir);
                yield return new WaitForSeconds(0.5f);
                Check(WaveBeams.Firing(remote), "remote laser state read from the caster's ZDO");
                if (NetworkMagic.Graphics)
                {
                    EnergyWaveBeam beam = remote.GetComponentInChildren<EnergyWaveBeam>();
                    // The beam's end point must match a locally computed cast from the same origin
                    // and direction to within 0.05 m, and it must have fired at least one bolt.
                    Check(beam && Vector3.Distance(beam.Current.End,
                            EnergyWave.Cast(remote, EnergyWave.Origin(remote), waveDir).End) < 0.05f && beam.Bolts > 0,
                        "remote beam attached to the caster, aimed from the ZDO, firing native bolts");
                }
                else
                    Check(WaveBeams.Count == 0, "headless creates no beam visuals");
                Check(enemy.GetHealth() == waveHealth &&
                    !enemy.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Lightning")) &&
                    !enemy.GetSEMan().HaveStatusEffect(EnergyWave.BurnHash) && !EnergyWave.Burning(enemy) && !EnergyWave.Active,
                    "remote laser never damages, shocks or burns on observers");
                NetworkMagic.Data(remote).Set("AncientRunes.wave.until", 0L);
                sendAt(31, emitter);
                yield return new WaitForSeconds(0.3f);
                Check(!WaveBeams.Firing(remote) && !remote.GetComponentInChildren<EnergyWaveBeam>(),
                    "remote end removes the beam");
                NetworkMagic.Data(remote).Set("AncientRunes.wave.until", now - 1L);
                yield return new WaitForSeconds(0.3f);
                Check(WaveBeams.Count == 0, "expired laser state ignored (stale ZDO after a disconnect)");
                // A beam from the local player aimed at the remote body must not affect it.
                Check(!EnergyWave.Affects(local, EnergyWave.Cast(local, EnergyWave.Origin(local),
                        (remote.GetCenterPoint() - EnergyWave.Origin(local)).normalized), remote),
                    "players are never hit by the laser");

                // The burn belongs to the creature owner.
                Check(NetworkMagic.Owned(enemy), "fixture creature owned locally");
                // The hit's item level is the burn's stack count; 3 here, with the remote as
                // attacker.
                HitData burn = new HitData { m_statusEffectHash = EnergyWave.BurnHash, m_itemLevel = 3, m_point = enemy.GetCenterPoint() };
                burn.SetAttacker(remote);
                enemy.Damage(burn);
                yield return null;
                EnergyWaveBurnStatus burnStatus = enemy.GetSEMan().GetStatusEffect(EnergyWave.BurnHash) as EnergyWaveBurnStatus;
                Check(burnStatus && burnStatus.Stacks == 3 && EnergyWave.Burning(enemy) && EnergyWave.BurnStacks(enemy) == 3,
                    "owner adds the burn with the hit's stack count and writes it to the creature ZDO");
                // A level-1 burn must leave the running stacks at 3.
                HitData weaker = new HitData { m_statusEffectHash = EnergyWave.BurnHash, m_itemLevel = 1, m_point = enemy.GetCenterPoint() };
                weaker.SetAttacker(remote);
                enemy.Damage(weaker);
                yield return null;
                Check(burnStatus.Stacks == 3 && EnergyWave.BurnStacks(enemy) == 3,
                    "a lower stack count never lowers a running burn (several casters)");
                // A level-5 burn must raise the stacks to 5.
                HitData stronger = new HitData { m_statusEffectHash = EnergyWave.BurnHash, m_itemLevel = 5, m_point = enemy.GetCenterPoint() };
                stronger.SetAttacker(remote);
                enemy.Damage(stronger);
                yield return null;
                Check(burnStatus.Stacks == 5 && EnergyWave.BurnStacks(enemy) == 5, "a higher stack count raises it");
                yield return new WaitForSeconds(0.4f);
                Check(EnergyBurnTracker.Tracked(enemy), "burning creature tracked from the ZDO");
                if (NetworkMagic.Graphics)
                    Check(enemy.GetComponentInChildren<EnergyWaveBurnVisual>(), "burn visual attached");
                else
                    Check(!enemy.GetComponentInChildren<EnergyWaveBurnVisual>(), "headless creates no burn visuals");
                // For 1.3 s the enemy is kept with the remote peer id. The tick count and health
                // must not change, because only the owner ticks the fire.
                NetworkMagic.Data(enemy).SetOwner(87654321L);
                int ticks = burnStatus.Ticks;
                float burnHealth = enemy.GetHealth();
                float burnUntil = Time.time + 1.3f;
                while (Time.time < burnUntil)
                {
                    NetworkMagic.Data(enemy).SetOwner(87654321L);
                    yield return null;
                }
                Check(EnergyWave.Burning(enemy) && EnergyBurnTracker.Tracked(enemy) && burnStatus.Ticks == ticks &&
                    enemy.GetHealth() == burnHealth, "non-owner sees the burn from the ZDO and never ticks the fire");
                // Back with this session, 1.2 s must bring at least one tick and some damage.
                NetworkMagic.Data(enemy).SetOwner(ZDOMan.GetSessionID());
                yield return new WaitForSeconds(1.2f);
                Check(burnStatus.Ticks > ticks && enemy.GetHealth() < burnHealth, "the owner ticks the fire");
                // Removing the status must clear the burn, its stacks and its tracking.
                enemy.GetSEMan().RemoveStatusEffect(EnergyWave.BurnHash, true);
                yield return new WaitForSeconds(0.4f);
                Check(!EnergyWave.Burning(enemy) && EnergyWave.BurnStacks(enemy) == 0 && !EnergyBurnTracker.Tracked(enemy),
                    "ending the burn clears it everywhere");
                // A level-4 burn on the local player must be refused.
                HitData playerBurn = new HitData { m_statusEffectHash = EnergyWave.BurnHash, m_itemLevel = 4 };
                playerBurn.SetAttacker(remote);
                local.Damage(playerBurn);
                yield return null;
                Check(!local.GetSEMan().HaveStatusEffect(EnergyWave.BurnHash) && !EnergyWave.Burning(local),
                    "the owner refuses the burn on players");
                enemy.SetHealth(1000f);
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-energy-wave-network-only") >= 0)
                {
                    Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Energy Wave receiver, beam state and burn authority; not two clients.");
                    yield break;
                }

                // Unless the poison-only switch is present, this block tests Beacon, Nature, the
                // projectile replicas, Wind, Chain, Root Cage, Inner Combustion and Carcass Armor
                // before Poison Nova.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-poison-network-only") < 0)
                {
                    Check(NetworkMagic.Owned(enemy), "fixture creature owned locally");
                    float beaconBefore = enemy.GetHealth();
                    // Kind 7 aimed at the enemy must damage it within the same call, because the
                    // enemy is owned here.
                    deliver(7, enemy.GetZDOID(), 0f, 0);
                    Check(enemy.GetHealth() < beaconBefore, "remote Beacon applies damage on creature owner");
                    float settled = enemy.GetHealth();
                    seq--;
                    deliver(7, enemy.GetZDOID(), 0f, 0);
                    Check(enemy.GetHealth() == settled, "duplicate remote event ignored");
                    // Logs distance, the remote's owner, local ownership, PvP and death state, to
                    // help read a failure in the Nature checks that follow.
                    Plugin.instance.InfoLog("NETWORK_FIXTURE nature distance=" +
                        Vector3.Distance(remote.transform.position, local.transform.position).ToString("0.0") +
                        " remoteOwner=" + NetworkMagic.Data(remote).GetOwner() +
                        " localOwned=" + NetworkMagic.Owned(local) +
                        " pvp=" + local.IsPVPEnabled() +
                        " dead=" + local.IsDead());
                    // The local player is set to 5 health, so both the blessing and the healing
                    // after 1.3 s are visible.
                    local.SetHealth(5f);
                    deliver(8, local.GetZDOID(), 0f, 0);
                    Check(local.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("RenteNix_NatureBlessing")),
                        "remote Nature heals another player on its owner");
                    yield return new WaitForSeconds(1.3f);
                    Check(local.GetHealth() > 5f, "remote healing ticks");

                    // Kinds 1, 2 and 3 (with value 10 and index 555) must each create a replica
                    // with graphics.
                    deliver(1, default(ZDOID), 0f, 0);
                    deliver(2, default(ZDOID), 0f, 0);
                    deliver(3, default(ZDOID), 10f, 555);
                    if (NetworkMagic.Graphics)
                    {
                        Check(UnityEngine.Object.FindObjectsByType<LightningMissile>(FindObjectsSortMode.None).Any(p => p.Replica),
                            "Thunderclap remote replica created");
                        Check(UnityEngine.Object.FindObjectsByType<WindProjectile>(FindObjectsSortMode.None).Any(p => p.Replica),
                            "Wind Scar remote replica created");
                        Check(UnityEngine.Object.FindObjectsByType<VineProjectile>(FindObjectsSortMode.None).Any(p => p.Replica),
                            "Vine Swarm remote replica created");
                    }
                    yield return new WaitForSeconds(0.3f);
                    // After 0.3 s the enemy's health must still equal the settled value, because
                    // replicas never deal damage.
                    Check(enemy.GetHealth() == settled, "visual projectile replicas do not duplicate damage");
                    int impactPlays = ImpactEffects.Plays;
                    // Kind 4 with value 3 is the Thunderclap impact. It must play once with
                    // graphics and leave health unchanged.
                    deliver(4, default(ZDOID), 3f, 0);
                    yield return null;
                    yield return null;
                    Check(!NetworkMagic.Graphics || ImpactEffects.Plays == impactPlays + 1, "remote Thunderclap impact received once");
                    Check(enemy.GetHealth() == settled, "remote Thunderclap impact is visual only");
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-thunderclap-network-only") >= 0)
                    {
                        Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Thunderclap receiver, impact, no duplicated damage; not two clients.");
                        yield break;
                    }

                    // Kinds 13 and 14 are the Wind impact and Chain activation; kind 14 takes the
                    // remote's centre as position.
                    deliver(13, default(ZDOID), 0f, 0);
                    deliver(14, default(ZDOID), 0f, 0);
                    yield return null;
                    yield return null;
                    Check(enemy.GetHealth() == settled, "Wind impact and Chain activation events are visual only");
                    // A hand-built state snapshot is stored as base64 under the versioned state
                    // key, as the caster would write it. It names the enemy and a position 2 m in
                    // front of the local player, and its last two values repeat the 0.7 and 80
                    // passed to CreateRoot below.
                    ZPackage state = new ZPackage();
                    state.Write(1);
                    state.Write(true);
                    state.Write(1);
                    state.Write(enemy.GetZDOID());
                    state.Write(1);
                    state.Write(0);
                    state.Write(local.transform.position + Vector3.forward * 2f);
                    state.Write(Quaternion.identity);
                    state.Write(0.7f);
                    state.Write(80f);
                    NetworkMagic.Data(remote).Set("AncientRunes.state.v1", state.GetBase64());
                    yield return new WaitForSeconds(0.3f);
                    if (NetworkMagic.Graphics)
                        Check(remote.GetComponentInChildren<SurgeAura>(), "remote Surge aura follows caster");
                    if (NetworkMagic.Graphics)
                        Check(UnityEngine.Object.FindObjectsByType<ChainStageVisual>(FindObjectsSortMode.None).Length != 0,
                            "remote chain stage owner attached");
                    // The chain on the enemy must resolve to the remote caster on this client,
                    // which owns the enemy.
                    Check(NetworkMagic.ChainOwner(enemy) == remote, "remote chain control resolves on creature owner");
                    CageRoot root = UnityEngine.Object.FindObjectsByType<CageRoot>(FindObjectsSortMode.None)
                        .FirstOrDefault(c => c.Replica && c.Owner == remote);
                    Check(root && root.GetComponent<Collider>().enabled, "remote cage root has collision");
                    // Once the enemy belongs to the remote peer id, ChainOwner must return nothing
                    // here.
                    NetworkMagic.Data(enemy).SetOwner(87654321L);
                    Check(!NetworkMagic.ChainOwner(enemy), "non-owner never pulls creature");
                    NetworkMagic.Data(enemy).SetOwner(ZDOMan.GetSessionID());
                    // The cleared snapshot uses 2 as its leading value instead of 1. Within 0.4 s
                    // it must remove the aura, the root replica and the chain.
                    ZPackage cleared = new ZPackage();
                    cleared.Write(2);
                    cleared.Write(false);
                    cleared.Write(0);
                    cleared.Write(0);
                    NetworkMagic.Data(remote).Set("AncientRunes.state.v1", cleared.GetBase64());
                    yield return new WaitForSeconds(0.4f);
                    Check(!remote.GetComponentInChildren<SurgeAura>() && !root && !NetworkMagic.ChainOwner(enemy),
                        "remote cancellation removes aura chain and roots");
                    // The stored string must still equal what was written, so the observer never
                    // wrote its own state over the caster's.
                    Check(NetworkMagic.Data(remote).GetString("AncientRunes.state.v1", "") == cleared.GetBase64(),
                        "remote state not overwritten by observer");
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-wind-chain-network-only") >= 0)
                    {
                        Check(!UnityEngine.Object.FindObjectsByType<ChainStageVisual>(FindObjectsSortMode.None).Any(),
                            "remote release removes chain visual owners");
                        Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: Wind/Chain stages and ownership; not two clients.");
                        yield break;
                    }

                    // A local root with health 80 and id 99 is registered. The strikes below
                    // target that id through the index field.
                    CageRoot cage = RootCage.CreateRoot(local, enemy.transform.position, Quaternion.identity, 0.7f, 80f, false, 99);
                    RootCage.Roots.Add(cage);
                    deliver(9, local.GetZDOID(), 30f, 99);
                    // One 30-point strike leaves 80 − 30 = 50.
                    Check(Mathf.Abs(cage.Health - 50f) < 0.01f, "remote strike reduces authoritative root health");
                    seq--;
                    deliver(9, local.GetZDOID(), 30f, 99);
                    Check(Mathf.Abs(cage.Health - 50f) < 0.01f, "root hit deduplicated");
                    // A further 60 takes it to −10. Health at or below zero must disable the
                    // collider.
                    deliver(9, local.GetZDOID(), 60f, 99);
                    Check(cage.Health <= 0f && !cage.GetComponent<Collider>().enabled, "remote strike opens a cage gap");
                    RootCage.Roots.Remove(cage);

                    // The enemy is moved 2 m in front of the remote caster for the burst and
                    // ignite checks.
                    enemy.transform.position = remote.transform.position + Vector3.forward * 2f;
                    // The packet is built inline in the shared layout: kind 11 at the remote's
                    // centre, zero direction, no target.
                    ZPackage burst = new ZPackage();
                    burst.Write(1);
                    burst.Write(++seq);
                    burst.Write(11);
                    burst.Write(remote.GetZDOID());
                    burst.Write(remote.GetCenterPoint());
                    burst.Write(Vector3.zero);
                    burst.Write(ZDOID.None);
                    burst.Write(0f);
                    burst.Write(0);
                    AccessTools.Method(typeof(NetworkMagic), "Receive")
                        .Invoke(null, new object[] { 87654321L, new ZPackage(burst.GetArray()) });
                    yield return null;
                    yield return null;
                    Check(!NetworkMagic.Graphics || RenteNix.Test.PresetVfx.CombustionPreset.LastInstance,
                        "remote V3 burst received (headless skips graphics)");
                    // Kind 10 aimed at the enemy must mark it on this client, which owns it.
                    deliver(10, enemy.GetZDOID(), 0f, 0);
                    Check(InnerCombustion.Marked(enemy), "remote Ignite reaches creature owner");
                    // The ignite end is kept to prove the duplicate below did not extend it.
                    long igniteUntil = NetworkMagic.Data(enemy).GetLong("AncientRunes.ignite.until", 0L);
                    seq--;
                    deliver(10, enemy.GetZDOID(), 0f, 0);
                    Check(NetworkMagic.Data(enemy).GetLong("AncientRunes.ignite.until", 0L) == igniteUntil, "Ignite duplicate ignored");
                    HitData ignite = new HitData();
                    ignite.m_damage.m_blunt = 1f;
                    ignite.SetAttacker(remote);
                    // A 1-point blunt hit from the remote player ignites the marked enemy and uses
                    // up the mark.
                    enemy.ApplyDamage(ignite, false, false, HitData.DamageModifier.Normal);
                    Check(InnerCombustion.Burning(enemy) && !InnerCombustion.Marked(enemy), "remote attacker ignites marked enemy");
                    NetworkMagic.Data(enemy).SetOwner(87654321L);
                    float fireBefore = enemy.GetHealth();
                    // Once the enemy belongs to the remote peer id, ProcessBurn must not change
                    // its health.
                    InnerCombustion.ProcessBurn(enemy);
                    Check(enemy.GetHealth() == fireBefore, "non-owner cannot apply fire ticks");
                    NetworkMagic.Data(enemy).SetOwner(ZDOMan.GetSessionID());
                    // Back with this session, the fire is set to have started 100,000,000 units of
                    // InnerCombustion.Now ago and to end now. ProcessBurn must then apply the
                    // outstanding ticks.
                    NetworkMagic.Data(enemy).Set("AncientRunes.fire.start", InnerCombustion.Now - 100000000L);
                    NetworkMagic.Data(enemy).Set("AncientRunes.fire.until", InnerCombustion.Now);
                    InnerCombustion.ProcessBurn(enemy);
                    Check(enemy.GetHealth() < fireBefore, "new owner resumes outstanding fire ticks");
                    float fireAfter = enemy.GetHealth();
                    // A second ProcessBurn straight after must apply nothing.
                    InnerCombustion.ProcessBurn(enemy);
                    Check(enemy.GetHealth() == fireAfter, "fire ticks not duplicated");

                    Check(CarcassArmor.TryCast(local), "local armor active alongside remote");
                    // A reserve of 200 on the remote's ZDO stands for the remote player's armor.
                    NetworkMagic.Data(remote).Set("AncientRunes.carcass.reserve.v1", 200f);
                    yield return new WaitForSeconds(0.4f);
                    if (NetworkMagic.Graphics)
                    {
                        Check(remote.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("CarcassBonePlate")) == 5,
                            "remote Carcass five bone plates");
                        // Absorb returning the full 100 shows that observer armor absorbed
                        // nothing.
                        Check(CarcassArmor.Absorb(100f, remote) == 100f, "observer armor cannot absorb damage");
                    }
                    if (NetworkMagic.Graphics)
                    {
                        // The remote armor status must keep a name and an icon for the HUD.
                        StatusEffect remoteArmor = remote.GetSEMan().GetStatusEffect(
                            StringExtensionMethods.GetStableHashCode("RenteNix_CarcassArmor"));
                        Check(remoteArmor && remoteArmor.name == "RenteNix_CarcassArmor" && remoteArmor.m_icon,
                            "remote armor HUD metadata valid after template lifetime");
                    }
                    int armorHits = CarcassArmor.HitVisualCount;
                    float armorHealth = local.GetHealth();
                    // The local armor's remaining reserve is kept to prove that the remote impact
                    // leaves it unchanged.
                    float reserve = ((CarcassStatus)local.GetSEMan().GetStatusEffect(
                        StringExtensionMethods.GetStableHashCode("RenteNix_CarcassArmor"))).Remaining;
                    // Kind 12 is sent and then replayed with the same sequence number.
                    // HitVisualCount must rise by one with graphics and not at all headless.
                    deliver(12, default(ZDOID), 0f, 0);
                    seq--;
                    deliver(12, default(ZDOID), 0f, 0);
                    yield return null;
                    yield return null;
                    Check(CarcassArmor.HitVisualCount == armorHits + (NetworkMagic.Graphics ? 1 : 0),
                        "remote armor impact queued once; headless skips it");
                    Check(local.GetHealth() == armorHealth && ((CarcassStatus)local.GetSEMan().GetStatusEffect(
                            StringExtensionMethods.GetStableHashCode("RenteNix_CarcassArmor"))).Remaining == reserve,
                        "remote armor impact does not change health or reserve");
                    // A reserve of 0 must remove the remote plates, while the local status and its
                    // five plates remain.
                    NetworkMagic.Data(remote).Set("AncientRunes.carcass.reserve.v1", 0f);
                    yield return new WaitForSeconds(0.4f);
                    Check(remote.GetComponentsInChildren<Transform>().All(t => !t.name.StartsWith("CarcassBonePlate")),
                        "remote armor depletion removes plates");
                    StatusEffect localArmor = local.GetSEMan().GetStatusEffect(
                        StringExtensionMethods.GetStableHashCode("RenteNix_CarcassArmor"));
                    Check(localArmor && localArmor.name == "RenteNix_CarcassArmor", "local status survives remote removal");
                    if (NetworkMagic.Graphics)
                        Check(local.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("CarcassBonePlate")) == 5,
                            "remote removal preserves local five bone plates");
                    // The local armor is removed so later sections start without it.
                    local.GetSEMan().RemoveStatusEffect(localArmor, false);
                    yield return null;
                }

                Check(PoisonNova.Ready, "Poison Nova registered for multiplayer");
                enemy.transform.position = remote.transform.position + Vector3.forward * 2f;
                // The cloud record holds one entry: start, end 80,000,000 units of PoisonNova.Now
                // later, position and a 4 m radius. The package that later removes the cloud
                // writes 0 in place of the leading 1.
                long cloudStart = PoisonNova.Now;
                long cloudEnd = cloudStart + 80000000L;
                ZPackage clouds = new ZPackage();
                clouds.Write(1);
                clouds.Write(cloudStart);
                clouds.Write(cloudEnd);
                clouds.Write(remote.transform.position);
                clouds.Write(4f);
                NetworkMagic.Data(remote).Set("AncientRunes.poison.clouds.v1", clouds.GetBase64());
                // Single throws unless exactly one replica of the remote's cloud exists.
                yield return new WaitForSeconds(0.5f);
                PoisonCloud poisonCloud = UnityEngine.Object.FindObjectsByType<PoisonCloud>(FindObjectsSortMode.None)
                    .Single(c => c.Replica && c.Caster == remote);
                Check(poisonCloud.End == cloudEnd, "late observer preserves cloud expiry");
                // The enemy stands 2 m from the cloud's centre, inside its 4 m radius, so its
                // owner must apply vanilla poison.
                Check(enemy.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("Poison")) is SE_Poison,
                    "remote cloud applies native poison on owner");
                // The dose marker is stored on the enemy's ZDO under a key per caster ZDOID.
                string doseKey = "AncientRunes.poison.last." + remote.GetZDOID().ToString();
                long dose = NetworkMagic.Data(enemy).GetLong(doseKey, 0L);
                // A second cloud with the same start and end must not change the dose marker.
                PoisonCloud probe = new GameObject("DuplicateCloudProbe").AddComponent<PoisonCloud>();
                probe.transform.position = remote.transform.position;
                probe.InitializeRemote(remote, cloudStart, cloudEnd, 4f);
                Check(NetworkMagic.Data(enemy).GetLong(doseKey, 0L) == dose, "duplicate cloud dose deduplicated");
                UnityEngine.Object.Destroy(probe.gameObject);

                ZDO enemyData = NetworkMagic.Data(enemy);
                // The enemy goes to the remote peer id. ReleaseNearbyZDOS then runs for this
                // session, and the next check expects the enemy back under this session.
                enemyData.SetOwner(87654321L);
                AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS")
                    .Invoke(ZDOMan.instance, new object[] { ZNet.instance.GetReferencePosition(), ZDOMan.GetSessionID() });
                Check(NetworkMagic.Owned(enemy), "vanilla reclaims disconnected fixture peer (old test could misreport authority failure)");
                FieldInfo pulseField = AccessTools.Field(typeof(PoisonCloud), "lastPulse");
                // Resetting lastPulse to -1 makes each Pulse call run immediately instead of
                // waiting for the next interval.
                Action pulse = () =>
                {
                    pulseField.SetValue(poisonCloud, -1);
                    poisonCloud.Pulse();
                };
                enemyData.Set(doseKey, 0L);
                enemy.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("Poison"), false);
                // Two non-owner cases are tried: the remote peer id and owner 0. Neither the pulse
                // nor ApplyPoison may take ownership, write the marker or apply poison.
                long[] owners = { 87654321L, 0L };
                for (int i = 0; i < owners.Length; i++)
                {
                    long owner = owners[i];
                    enemyData.SetOwner(owner);
                    Check(!NetworkMagic.Owned(enemy), "fixture has no local creature authority");
                    pulse();
                    PoisonNova.ApplyPoison(enemy, remote);
                    Check(enemyData.GetOwner() == owner && enemyData.GetLong(doseKey, 0L) == 0L,
                        "non-owner cannot write dose marker");
                    Check(!enemy.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("Poison")),
                        "non-owner cannot apply native poison");
                }
                // Once owned here and with the enemy at 2 m, one pulse must record a dose and
                // apply poison.
                enemyData.SetOwner(ZDOMan.GetSessionID());
                enemy.transform.position = remote.transform.position + Vector3.forward * 2f;
                pulse();
                dose = enemyData.GetLong(doseKey, 0L);
                Check(dose > 0L && enemy.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("Poison")) is SE_Poison,
                    "new creature owner resumes native poison and records dose");
                enemy.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("Poison"), false);
                // Passing ownership away and back within the same interval must not apply the same
                // dose again.
                enemyData.SetOwner(87654321L);
                pulse();
                enemyData.SetOwner(ZDOMan.GetSessionID());
                pulse();
                Check(enemyData.GetLong(doseKey, 0L) == dose &&
                    !enemy.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("Poison")),
                    "ownership round-trip cannot duplicate the same dose");
                // The clock is advanced where applicable, then 1.2 s must give a newer dose marker
                // and fresh poison under the current owner.
                AdvanceEmptyServerClock();
                yield return new WaitForSeconds(1.2f);
                Check(NetworkMagic.Owned(enemy) && enemyData.GetLong(doseKey, 0L) > dose &&
                    enemy.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("Poison")) is SE_Poison,
                    "next interval renews poison under current owner");
                // A record with a leading 0 must remove the cloud replica within 0.4 s.
                ZPackage none = new ZPackage();
                none.Write(0);
                NetworkMagic.Data(remote).Set("AncientRunes.poison.clouds.v1", none.GetBase64());
                yield return new WaitForSeconds(0.4f);
                Check(!poisonCloud, "remote removal destroys cloud");
                Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: serialized receiver/ownership tests; not two separate machines.");
            }
            finally
            {
                // Cleanup returns the enemy and the remote body to this session before destroying
                // them. The remote is removed through its GameObject instance.
                NetworkMagic.Clear();
                if (enemy)
                {
                    NetworkMagic.Data(enemy).SetOwner(ZDOMan.GetSessionID());
                    ZNetScene.instance.Destroy(enemy.gameObject);
                }
                if (remote)
                {
                    NetworkMagic.Data(remote).SetOwner(ZDOMan.GetSessionID());
                    ZNetScene.instance.Destroy(instance);
                }
            }
        }
    }
}
