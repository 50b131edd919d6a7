/*
 * Sends spell events between players over one routed RPC and publishes each player's ongoing spell
 * state into that player's ZDO. Local spell code calls a sender helper, which numbers the event
 * with a shared counter and writes a fixed field order. Receive reads the same order, drops stale
 * or malformed packets, and checks that the sending peer owns the caster and that positions are
 * plausible. It then dispatches by kind to visuals, or, for targeted kinds, applies the effect
 * only on the client that owns the target. Tick publishes local surge, chain and root state five
 * times a second, mirrors other players' state into RemoteState objects and draws their chain
 * lines every frame. Clear tears all of this down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace RenteNix.Test
{
    // Einheitlicher Ablauf. Der lokale Spieler entscheidet den Treffer und besitzt seine Zauber-ZDO.
    // Gruppenpakete über Hosts transportieren nur sequenzierte Ereignisse und normale Zustände.
    internal static class NetworkMagic
    {
        /// <summary>
        /// RPC name shared by Send and the handler registered in Ensure; peers using a different
        /// name never exchange events.
        /// </summary>
        const string Rpc = "AncientRunes.v1";
        /// <summary>
        /// ZDO key holding the base64 state written in Tick and read back for every other player.
        /// </summary>
        const string StateKey = "AncientRunes.state.v1";
        /// <summary>
        /// The ZRoutedRpc instance the handler was registered on; when the instance changes, Ensure
        /// registers again.
        /// </summary>
        static ZRoutedRpc registered;
        /// <summary>
        /// Time.time at which Tick next publishes and reads state.
        /// </summary>
        static float nextState;
        /// <summary>
        /// One counter feeds both event packets and state packets, so the event sequences a peer
        /// sees can skip numbers but always rise.
        /// </summary>
        static int sequence;
        /// <summary>
        /// True only while Receive runs, so effects triggered by a handler that call Send again are
        /// not broadcast a second time.
        /// </summary>
        internal static bool Receiving;
        /// <summary>
        /// False when Unity runs without a graphics device; Receive and RemoteState then skip
        /// creating visual objects.
        /// </summary>
        internal static bool Graphics { get { return SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null; } }
        internal static void Initialize(Harmony h)
        {
            // Clear runs as a Harmony prefix before ZNetScene.Shutdown, so remote visuals and
            // replicas are gone before the scene objects they hang on.
            h.Patch(AccessTools.Method(typeof(ZNetScene), "Shutdown"), prefix: new HarmonyMethod(typeof(NetworkMagic), "Clear"));
        }
        /// <summary>
        /// One RemoteState per other player, keyed by that player's ZDOID; Tick removes entries for
        /// players no longer listed or dead.
        /// </summary>
        static readonly Dictionary<ZDOID, RemoteState> states = new Dictionary<ZDOID, RemoteState>();
        /// <summary>
        /// Characters linked by a remote player's chain, mapped to that player; rebuilt from
        /// scratch on every state pass.
        /// </summary>
        static readonly Dictionary<Character, Player> chainOwners = new Dictionary<Character, Player>();
        /// <summary>
        /// Highest accepted event sequence per sending peer; anything at or below it is dropped as
        /// a duplicate or out of order.
        /// </summary>
        static readonly Dictionary<long, int> received = new Dictionary<long, int>();
        /// <summary>
        /// Reads the private m_nview field directly; View falls back to GetComponent when the field
        /// is unset.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, ZNetView> nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        static ZNetView View(Character c)
        {
            // Unity's bool conversion also treats destroyed characters as missing.
            if (!c) return null;
            ZNetView v = nview(c);
            return v ? v : c.GetComponent<ZNetView>();
        }
        /// <summary>
        /// Null when the character has no network view or the view has no ZDO, which Send and
        /// Receive treat as a reason to skip.
        /// </summary>
        internal static ZDO Data(Character c) { ZNetView v = View(c); return v ? v.GetZDO() : null; }
        internal static bool Owned(Character c) { ZNetView v = View(c); return v && v.IsOwner(); }
        /// <summary>
        /// Resolves a ZDOID to a loaded Character; null when there is no scene, the object is not
        /// instantiated on this client, or it has no Character component.
        /// </summary>
        static Character Find(ZDOID id)
        {
            if (!ZNetScene.instance) return null;
            GameObject instance = ZNetScene.instance.FindInstance(id);
            return instance ? instance.GetComponent<Character>() : null;
        }
        /// <summary>
        /// Returns the player whose lightning chain currently links c, but only on the client that
        /// owns c, so the owner alone acts on the link.
        /// </summary>
        internal static Player ChainOwner(Character c)
        {
            // Fast exit: no remote chains recorded and c is not on a local chain.
            if (chainOwners.Count == 0 && (!LightningChain.caster || !LightningChain.IsLinked(c))) return null;
            Player owner;
            if (!Owned(c)) return null;
            // A link from the local caster takes precedence over any remote owner recorded for the
            // same character.
            if (LightningChain.IsLinked(c) && LightningChain.caster) return LightningChain.caster;
            // Remote owners come from the chainOwners map built in Tick; a dead or destroyed owner
            // yields null.
            return chainOwners.TryGetValue(c, out owner) && owner && !owner.IsDead() ? owner : null;
        }
        static void Ensure()
        {
            // Returns early with no RPC system, or when the handler is already on the current
            // instance; a new session gets a fresh registration.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            registered.Register<ZPackage>(Rpc, Receive);
            // Sequences from a previous session would otherwise block a peer whose counter
            // restarted lower.
            received.Clear();
            Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_READY v1");
        }
        /// <summary>
        /// Field order written here (version, sequence, kind, caster, pos, dir, target, value,
        /// index) must match the reads in Receive exactly.
        /// </summary>
        static void Send(int kind, Player caster, Vector3 pos, Vector3 dir, ZDOID target = default(ZDOID), float value = 0f, int index = 0)
        {
            Ensure();
            // Only the local player can send, and never while a received packet is being handled
            // or before the player has a ZDO.
            if (Receiving || !caster || caster != Player.m_localPlayer || registered == null || Data(caster) == null) return;
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(++sequence);
            package.Write(kind);
            package.Write(caster.GetZDOID());
            package.Write(pos);
            package.Write(dir);
            package.Write(target);
            package.Write(value);
            package.Write(index);
            // Target 0L addresses all peers; Receive ignores copies for which the caster is the
            // local player on visual-only kinds.
            registered.InvokeRoutedRPC(0L, Rpc, package);
        }
        /// <summary>
        /// Kind comes from the caller; Receive handles kinds 1 and 2 as missile and wind scar
        /// launches with a unit direction.
        /// </summary>
        internal static void Projectile(int kind, Player caster, Vector3 pos, Vector3 dir) { Send(kind, caster, pos, dir, default(ZDOID), 0f); }
        internal static void VineLaunch(Player caster, Vector3 pos, Vector3 dir, int seed, float aimDistance)
        { Send(3, caster, pos, dir, default(ZDOID), aimDistance, seed); }
        internal static void Impact(Player caster, Vector3 pos, float radius) { Send(4, caster, pos, Vector3.zero, default(ZDOID), radius); }
        /// <summary>
        /// Sends the caster's centre point because the receiver accepts kind 15 only within 3 units
        /// of that point.
        /// </summary>
        internal static void BeaconCast(Player caster) { Send(15, caster, caster.GetCenterPoint(), Vector3.zero); }
        internal static void BeaconVisual(Player caster, Vector3 pos) { Send(5, caster, pos, Vector3.zero); }
        internal static void NatureVisual(Player caster, Vector3 pos) { Send(6, caster, pos, Vector3.zero); }
        /// <summary>
        /// Applies the hit directly when this client owns the target; otherwise asks the owner, who
        /// re-checks targeting and range before applying it.
        /// </summary>
        internal static void Beacon(Player caster, Character target)
        {
            if (Owned(target)) BeaconSystem.ApplyPureHit(caster, target, BeaconSystem.Damage.Value);
            else Send(7, caster, target.transform.position, Vector3.zero, target.GetZDOID());
        }
        /// <summary>
        /// Same split as Beacon: owners heal directly, others send kind 8 for the owner to
        /// validate.
        /// </summary>
        internal static void Heal(Player caster, Character target)
        {
            if (Owned(target)) NatureBlessing.ApplyHeal(target);
            else Send(8, caster, target.transform.position, Vector3.zero, target.GetZDOID());
        }
        /// <summary>
        /// Same split for the combustion mark, sent as kind 10.
        /// </summary>
        internal static void Ignite(Player caster, Character target)
        {
            if (Owned(target)) InnerCombustion.ApplyMark(target);
            else Send(10, caster, target.transform.position, Vector3.zero, target.GetZDOID());
        }
        internal static void MissileLaunch(Player caster, Vector3 pos, Vector3 dir, int id) { Send(16, caster, pos, dir, default(ZDOID), 0f, id); }
        /// <summary>
        /// The missile id in index lets receivers attach the lock to the replica started by kind
        /// 16.
        /// </summary>
        internal static void MissileLock(Player caster, Character target, int id) { Send(17, caster, target.transform.position, Vector3.zero, target.GetZDOID(), 0f, id); }
        internal static void MissileImpact(Player caster, Vector3 pos, int id) { Send(18, caster, pos, Vector3.zero, default(ZDOID), 0f, id); }
        internal static void BlobExplosion(Player caster, Vector3 pos, bool fragment) { Send(19, caster, pos, Vector3.zero, default(ZDOID), 0f, fragment ? 1 : 0); }
        internal static void BlobSummon(Player caster, Vector3 pos) { Send(20, caster, pos, Vector3.zero); }
        internal static void PillarSummon(Player caster, Vector3 pos) { Send(21, caster, pos, Vector3.zero); }
        internal static void PillarBreak(Player sender, Vector3 pos) { Send(22, sender, pos, Vector3.zero); }
        internal static void AstralCast(Player caster, Vector3 pos) { Send(23, caster, pos, Vector3.zero); }
        internal static void AstralReturn(Player caster, Vector3 pos) { Send(24, caster, pos, Vector3.zero); }
        internal static void BreathStart(Player caster, Vector3 pos) { Send(25, caster, pos, Vector3.zero); }
        internal static void BreathEnd(Player caster, Vector3 pos) { Send(26, caster, pos, Vector3.zero); }
        internal static void FlightTakeoff(Player caster, Vector3 feet) { Send(27, caster, feet, Vector3.zero); }
        internal static void FlightLanding(Player caster, Vector3 feet) { Send(28, caster, feet, Vector3.zero); }
        internal static void MadnessCast(Player caster, Vector3 pos) { Send(29, caster, pos, Vector3.zero); }
        internal static void WaveStart(Player caster, Vector3 pos) { Send(30, caster, pos, Vector3.zero); }
        internal static void WaveEnd(Player caster, Vector3 pos) { Send(31, caster, pos, Vector3.zero); }
        internal static void UndyingTrigger(Player caster, Vector3 pos) { Send(32, caster, pos, Vector3.zero); }
        internal static void UndyingHeal(Player caster, Vector3 pos) { Send(33, caster, pos, Vector3.zero); }
        /// <summary>
        /// The object hash travels in index so receivers can select the affected object.
        /// </summary>
        internal static void AwakenVisual(Player sender, Vector3 pos, int objectHash) { Send(34, sender, pos, Vector3.zero, default(ZDOID), 0f, objectHash); }
        internal static void ReturnVisual(Player sender, Vector3 pos, int objectHash) { Send(35, sender, pos, Vector3.zero, default(ZDOID), 0f, objectHash); }
        /// <summary>
        /// Carries the first bound character as target and the group number in index.
        /// </summary>
        internal static void BondsCast(Player caster, Character first, int group) { Send(36, caster, caster.GetCenterPoint(), Vector3.zero, first.GetZDOID(), 0f, group); }
        internal static void BondsEcho(Player sender, Vector3 pos, int group) { Send(37, sender, pos, Vector3.zero, default(ZDOID), 0f, group); }
        internal static void SoulCast(Player caster, Character ally) { Send(38, caster, caster.GetCenterPoint(), Vector3.zero, ally.GetZDOID()); }
        internal static void SoulTransfer(Player caster, Character ally) { Send(39, caster, caster.GetCenterPoint(), Vector3.zero, ally.GetZDOID()); }
        internal static void TectonicCast(Player caster, Vector3 origin, Vector3 dir, int seed) { Send(40, caster, origin, dir, default(ZDOID), 0f, seed); }
        internal static void TectonicImpact(Player caster, Vector3 point) { Send(41, caster, point, Vector3.zero); }
        internal static void SpiritLaunch(Player caster, Vector3 pos, Vector3 dir) { Send(42, caster, pos, dir); }
        internal static void SpiritHit(Player caster, Vector3 point) { Send(43, caster, point, Vector3.zero); }
        internal static void SpiritEnd(Player caster, Vector3 point) { Send(44, caster, point, Vector3.zero); }
        internal static void SpiritRelease(Player caster, Vector3 point) { Send(45, caster, point, Vector3.zero); }
        internal static void WaterWalkCast(Player caster, Vector3 at) { Send(46, caster, at, Vector3.zero); }
        internal static void WaterWalkSink(Player caster, Vector3 at) { Send(47, caster, at, Vector3.zero); }
        internal static void CorrosiveRainCast(Player caster, Vector3 at) { Send(48, caster, at, Vector3.zero); }
        internal static void CorrosiveRainEnd(Player caster, Vector3 at) { Send(49, caster, at, Vector3.zero); }
        internal static void WindImpact(Player caster, Vector3 point) { Send(13, caster, point, Vector3.zero); }
        internal static void ChainLaunch(Player caster) { Send(14, caster, caster.GetCenterPoint(), Vector3.zero); }
        internal static void CarcassHit(Player caster, Vector3 point) { Send(12, caster, point, Vector3.zero); }
        internal static void CombustionVisual(Player caster, Vector3 point) { Send(11, caster, point, Vector3.zero); }
        /// <summary>
        /// Forwards damage the local player deals to another player's cage root, addressed to the
        /// root owner by ZDOID and to the root by its NetworkIndex.
        /// </summary>
        internal static void RootHit(CageRoot root, HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            // Hits from anyone but the local player are not forwarded, since each client only
            // reports its own actions.
            if (!attacker || attacker != Player.m_localPlayer) return;
            // Damage is clamped to 0..10000 before sending; for example a hit totalling 25000 is
            // sent as 10000.
            Send(9, attacker, root.transform.position, Vector3.zero, root.Owner.GetZDOID(), Mathf.Clamp(hit.GetTotalDamage(), 0f, 10000f), root.NetworkIndex);
        }
        /// <summary>
        /// Registered handler for every event packet; any read failure throws into the catch and
        /// the packet is dropped with a log line.
        /// </summary>
        static void Receive(long sender, ZPackage package)
        {
            // The finally block resets Receiving on every exit path, including the early returns
            // taken after it was set.
            try
            {
                // Gültigkeitsprüfung vor jeder Interpretation.
                if (package.Size() > 512 || package.ReadInt() != 1) return;
                // Example: last accepted 7 from this sender, so 7 or lower is dropped and 8
                // passes.
                int seq = package.ReadInt();
                int last; if (received.TryGetValue(sender, out last) && seq <= last) return;
                int kind = package.ReadInt();
                // Non-player casters, or casters not loaded here, become null and are rejected
                // below.
                Player caster = Find(package.ReadZDOID()) as Player;
                Vector3 pos = package.ReadVector3(), dir = package.ReadVector3();
                ZDOID target = package.ReadZDOID(); float value = package.ReadSingle();
                int index = package.ReadInt();
                // The sending peer must own the caster's ZDO, so a peer can only issue events for
                // its own player; non-finite vectors or values are rejected too.
                if (!caster || caster.IsDead() || Data(caster) == null || Data(caster).GetOwner() != sender ||
                    !Finite(pos) || !Finite(dir) || float.IsNaN(value) || float.IsInfinity(value)) return;
                // Visual kinds from the local player are already shown locally; targeted kinds 7
                // to 10 still pass because they may need applying on this client.
                if (caster == Player.m_localPlayer && (kind <= 6 || (kind >= 11 && kind <= 49))) return;
                // Positions more than 130 units from the caster are ignored.
                if (Vector3.Distance(caster.transform.position, pos) > 130f) return;
                // The sequence is recorded only after validation, so a rejected packet does not
                // block a later valid one with the same number.
                received[sender] = seq;
                // Set before dispatch so any Send reached from a handler returns early.
                Receiving = true;
                // Support-less clients keep their local gameplay, never create unmanaged VFX.
                if (!Graphics && ((kind >= 1 && kind <= 6) || (kind >= 11 && kind <= 49))) return;
                // Dispatch by kind; launches require dir to be about unit length (squared length
                // between 0.5 and 1.5), many visuals require pos within 3 units of the caster's
                // centre, kind 4 clamps its radius to 0.1..20, and an unknown kind, or one failing
                // its check, does nothing.
                if (kind == 1 && dir.sqrMagnitude >= .5f && dir.sqrMagnitude <= 1.5f)
                {
                    // Replica missiles run with Replica set, so only the caster's own client
                    // resolves their hits.
                    GameObject go = new GameObject("AncientRunes_RemoteMissile") { transform = { position = pos } };
                    go.AddComponent<LightningMissile>().Replica = true;
                    go.GetComponent<LightningMissile>().Initialize(caster, dir);
                }
                else if (kind == 2 && dir.sqrMagnitude > .5f && dir.sqrMagnitude < 1.5f)
                    WindScar.Launch(caster, pos, dir).Replica = true;
                else if (kind == 3 && dir.sqrMagnitude > .5f && dir.sqrMagnitude < 1.5f)
                    VineSwarm.Launch(caster, pos, dir, index, Mathf.Clamp(value, 0f, VineSwarm.Range.Value)).Replica = true;
                else if (kind == 4) { float radius = Mathf.Clamp(value, .1f, 20f); ThunderclapEffects.Impact(pos, radius); }
                else if (kind == 15 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) RuneStageBurst.Play("BeaconCast", pos);
                else if (kind == 5) BeaconEffects.Play(pos);
                else if (kind == 6) NatureBlessing.PlayVisual(pos);
                else if (kind == 7)
                {
                    // Only the target's owner applies the beacon hit, after rechecking targeting
                    // and the beacon range plus 3 units of slack.
                    Character t = Find(target);
                    if (Owned(t) && MagicSystem.IsTarget(t, caster) && Vector3.Distance(caster.transform.position, t.transform.position) <= BeaconSystem.Range.Value + 3f)
                        BeaconSystem.ApplyPureHit(caster, t, BeaconSystem.Damage.Value);
                }
                else if (kind == 8)
                {
                    Character t = Find(target);
                    // Heals only living tamed creatures or players without PvP, within the
                    // blessing radius plus 1 unit.
                    if (Owned(t) && !t.IsDead() && (t.IsTamed() || (t is Player && !t.IsPVPEnabled())) &&
                        Vector3.Distance(caster.transform.position, t.transform.position) <= NatureBlessing.Radius.Value + 1f)
                        NatureBlessing.ApplyHeal(t);
                }
                else if (kind == 10)
                {
                    Character t = Find(target);
                    // Marks only when the target is inside the combustion radius plus 1 from the
                    // caster's centre, with line of sight if configured.
                    if (Owned(t) && MagicSystem.IsTarget(t, caster) && RuneAreaDebug.Contains(caster.GetCenterPoint(), t.GetCenterPoint(), InnerCombustion.Radius.Value + 1f, InnerCombustion.RequireLineOfSight.Value))
                        InnerCombustion.ApplyMark(t);
                }
                else if (kind == 13) RuneStageBurst.Play("WindScarImpact", pos);
                else if (kind == 16 && dir.sqrMagnitude > .5f && dir.sqrMagnitude < 1.5f && index > 0)
                    MagicMissile.LaunchReplica(caster, pos, dir, index);
                else if (kind == 17) MagicMissile.LockReplica(caster, index, Find(target));
                else if (kind == 18) MagicMissile.ImpactReplica(caster, index, pos);
                else if (kind == 19) BlobBomb.PlayExplosion(pos, index == 1);
                else if (kind == 20) BlobBomb.PlaySummon(pos);
                else if (kind == 21) CrystalPillar.PlaySummon(pos);
                else if (kind == 22) CrystalPillar.PlayBreak(pos);
                else if (kind == 23 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) AstralProjection.PlayCast(pos);
                else if (kind == 24 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) AstralProjection.PlayReturn(pos);
                else if (kind == 25 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) IceBreath.PlayStart(pos);
                else if (kind == 26 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) BreathStreams.Refresh();
                else if (kind == 27 && Vector3.Distance(caster.transform.position, pos) < 3f) ModerFlight.PlayTakeoff(pos);
                else if (kind == 28 && Vector3.Distance(caster.transform.position, pos) < 3f) ModerFlight.PlayLanding(pos);
                else if (kind == 30 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) EnergyWave.PlayStart(pos);
                else if (kind == 31 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) WaveBeams.Refresh();
                else if (kind == 32 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) UndyingWill.PlayTrigger(pos);
                else if (kind == 33 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) UndyingWill.PlayHeal(pos);
                else if (kind == 34 && Vector3.Distance(caster.transform.position, pos) <= NatureAwakening.Reach.Value + 4f) NatureAwakening.PlayAwaken(pos, index, false);
                else if (kind == 35) NatureAwakening.PlayReturn(pos, index, false);
                else if (kind == 36 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) FatalBonds.PlayCastRemote(caster, Find(target), index);
                else if (kind == 37) FatalBonds.PlayEchoRemote(pos, index);
                else if (kind == 38 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) SoulLink.PlayCastRemote(caster, Find(target));
                else if (kind == 39 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) SoulLink.PlayTransferRemote(caster, Find(target));
                else if (kind == 40 && dir.sqrMagnitude > .5f && dir.sqrMagnitude < 1.5f && Vector3.Distance(caster.transform.position, pos) < 4f) TectonicSpike.PlayRemote(caster, pos, dir, index);
                else if (kind == 41 && Vector3.Distance(caster.transform.position, pos) <= TectonicSpike.Range.Value + 10f) TectonicSpike.PlayImpact(pos);
                else if (kind == 42 && dir.sqrMagnitude > .5f && dir.sqrMagnitude < 1.5f && Vector3.Distance(caster.GetEyePoint(), pos) < 4f) SpiritBall.PlayLaunch(pos);
                else if (kind == 43) SpiritBall.PlayHit(pos);
                else if (kind == 44) { SpiritBalls.End(caster); SpiritBall.PlayEnd(pos); }
                else if (kind == 45) SpiritBall.PlayRelease(pos);
                else if (kind == 46 && Vector3.Distance(caster.transform.position, pos) < 4f) WaterWalking.PlayCast(pos);
                else if (kind == 47 && Vector3.Distance(caster.transform.position, pos) < 4f) WaterWalking.PlaySink(pos);
                else if (kind == 48 && Vector3.Distance(caster.transform.position, pos) < 4f) CorrosiveRain.PlayCast(pos);
                else if (kind == 49 && Vector3.Distance(caster.transform.position, pos) < 4f) { CorrosiveRains.Refresh(); CorrosiveRain.PlayEnd(pos); }
                else if (kind == 29 && Vector3.Distance(caster.transform.position, pos) <= YagluthMadness.Range.Value + 5f) YagluthMadness.PlayCast(pos);
                else if (kind == 14 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) RuneStageBurst.Play("LightningChainLaunch", pos);
                else if (kind == 12 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f) CarcassArmor.PlayHit(pos);
                else if (kind == 11 && Vector3.Distance(caster.GetCenterPoint(), pos) < 3f)
                    InnerCombustion.Smoke(pos, InnerCombustion.Radius.Value);
                else if (kind == 9 && Player.m_localPlayer && target == Player.m_localPlayer.GetZDOID())
                {
                    // Kind 9 applies only on the client whose player owns the cage; the root is
                    // found by the index the attacker sent.
                    CageRoot root = RootCage.Roots.FirstOrDefault(r => r && r.NetworkIndex == index);
                    // The root must sit within 1 unit of the reported position, so a stale index
                    // pointing at a moved or rebuilt root is ignored.
                    if (root && Vector3.Distance(root.transform.position, pos) < 1f && Vector3.Distance(caster.transform.position, pos) < 130f)
                    {
                        // Builds a plain hit carrying only the forwarded damage amount.
                        HitData hit = new HitData(); hit.m_damage.m_damage = value; root.Damage(hit);
                    }
                }
            }
            catch (Exception e) { Plugin.instance.ErrorLog("ANCIENT_RUNES_PACKET_REJECTED " + e.Message); }
            finally { Receiving = false; }
        }
        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }
        /// <summary>
        /// Runs every frame; state exchange is throttled to every 0.2 seconds, while chain line
        /// drawing happens each frame.
        /// </summary>
        internal static void Tick()
        {
            Ensure();
            // Without a scene, leftover remote state is torn down once and nothing else runs.
            if (!ZNetScene.instance) { if (states.Count > 0) Clear(); return; }
            if (Time.time >= nextState)
            {
                // 0.2 seconds gives five publish and read passes per second.
                nextState = Time.time + 0.2f;
                Player local = Player.m_localPlayer;
                if (local && Owned(local))
                {
                    ZPackage package = new ZPackage();
                    package.Write(++sequence);
                    package.Write(SurgeSystem.Active && !local.IsDead());
                    // A dead local player publishes an empty chain and no roots, which removes its
                    // lines and replicas on other clients.
                    Character[] chain = local.IsDead() ? new Character[0] : LightningChain.LinkedTargets;
                    package.Write(chain.Length);
                    foreach (Character target in chain) package.Write(target.GetZDOID());
                    // Only living roots are published.
                    CageRoot[] roots = local.IsDead() ? new CageRoot[0] : RootCage.Roots.Where(r => r && r.Health > 0f).ToArray();
                    package.Write(roots.Length);
                    // Per root: index, position, rotation, collider radius, health;
                    // RemoteState.Apply reads them in this order.
                    foreach (CageRoot root in roots) { package.Write(root.NetworkIndex); package.Write(root.transform.position); package.Write(root.transform.rotation); package.Write(root.GetComponent<CapsuleCollider>().radius); package.Write(root.Health); }
                    // Written to the player's own ZDO; other clients read the key in their own
                    // Tick.
                    Data(local).Set(StateKey, package.GetBase64());
                }
                // Rebuilt from all remote states below on every pass.
                chainOwners.Clear();
                HashSet<ZDOID> seen = new HashSet<ZDOID>();
                foreach (Player p in Player.GetAllPlayers())
                    if (p && p != local && !p.IsDead() && Data(p) != null)
                    {
                        // Dead players are skipped and never marked as seen, so their state is
                        // removed below.
                        ZDOID id = p.GetZDOID(); seen.Add(id);
                        RemoteState st; if (!states.TryGetValue(id, out st)) { st = new RemoteState(); states[id] = st; }
                        string raw = Data(p).GetString(StateKey);
                        // A state is applied only when its string changes; if parsing throws,
                        // visuals are cleared, and because Last is already set the same string is
                        // not retried.
                        if (raw != st.Last) { st.Last = raw; st.Seen = Time.time; try { st.Apply(p, raw); } catch (Exception e) { st.Clear(); Plugin.instance.ErrorLog("ANCIENT_RUNES_STATE_REJECTED " + e.Message); } }
                        // With a fresh string every 0.2 seconds, a state unchanged for over 2
                        // seconds is treated as stalled and cleared.
                        if (Time.time - st.Seen > 2f) st.Clear();
                        else foreach (Character target in st.Targets)
                                if (MagicSystem.IsTarget(target, p) && !target.IsBoss() && Vector3.Distance(target.transform.position, p.transform.position) < LightningChain.Range.Value + 2f && !chainOwners.ContainsKey(target)) chainOwners[target] = p;
                    }
                // Players gone from the list or dead lose their visuals and entry.
                foreach (ZDOID id in states.Keys.Where(k => !seen.Contains(k)).ToArray()) { states[id].Clear(); states.Remove(id); }
            }
            // Chain lines follow the characters every frame between state updates.
            foreach (RemoteState st in states.Values) st.Draw();
        }
        /// <summary>
        /// Stops every spell system's scene-bound effects and drops all remote state; reached from
        /// the ZNetScene.Shutdown prefix and from Tick when the scene is gone.
        /// </summary>
        internal static void Clear()
        {
            AstralProjection.Stop("scene shutdown"); AstralBodies.Clear(); IceBreath.Stop("scene shutdown"); BreathStreams.Clear(); IceBreathFreeze.Clear(); ModerFlight.Stop("scene shutdown"); ModerFlight.ClearLanding(); FlightVisuals.Clear();
            YagluthMadness.Clear(); EnergyWave.Clear(); UndyingWill.Clear(); FatalBonds.Clear(); SoulLink.Clear(); Equinox.Clear(); TectonicSpike.Clear(); SpiritBall.Clear(); WaterWalking.Clear(); CorrosiveRain.Clear(); PoisonNova.Clear(); MagicMissile.ClearReplicas();
            foreach (RemoteState st in states.Values) st.Clear();
            // Resetting nextState makes the next scene publish and read on its first Tick.
            states.Clear(); chainOwners.Clear(); received.Clear(); nextState = 0f;
        }
        /// <summary>
        /// Mirrors one remote player's published state: surge aura, chain lines to linked targets
        /// and replica cage roots.
        /// </summary>
        sealed class RemoteState
        {
            /// <summary>
            /// Last is the raw string last applied and Seen the time it changed; Targets may hold
            /// nulls for characters not loaded here.
            /// </summary>
            internal string Last; internal float Seen; internal Player Owner; internal Character[] Targets = new Character[0];
            /// <summary>
            /// Lines pair with Targets by position; roots are keyed by the index the owner
            /// publishes.
            /// </summary>
            readonly List<LineRenderer> lines = new List<LineRenderer>(); readonly Dictionary<int, CageRoot> roots = new Dictionary<int, CageRoot>();
            GameObject aura;
            /// <summary>
            /// Reads the format written in Tick; counts out of range throw, and Tick then clears
            /// this state.
            /// </summary>
            internal void Apply(Player owner, string raw)
            {
                Owner = owner;
                if (string.IsNullOrEmpty(raw) || raw.Length > 20000) { Clear(); return; }
                // The leading sequence number is read and discarded.
                ZPackage package = new ZPackage(raw); package.ReadInt();
                bool surge = package.ReadBool();
                // The aura is parented to the owner so it follows them, and is only created when
                // graphics exist.
                if (surge && !aura && NetworkMagic.Graphics) { aura = new GameObject("AncientRunes_RemoteSurge"); aura.transform.SetParent(owner.transform, false); aura.AddComponent<SurgeAura>(); }
                else if (!surge && aura) { UnityEngine.Object.Destroy(aura); aura = null; }
                int count = package.ReadInt();
                // At most 12 chain targets are accepted.
                if (count < 0 || count > 12) throw new Exception("chain count");
                Targets = new Character[count];
                for (int i = 0; i < count; i++) Targets[i] = NetworkMagic.Find(package.ReadZDOID());
                // Extra lines are created only with graphics; without them lines stays empty and
                // Draw draws nothing.
                while (NetworkMagic.Graphics && lines.Count < count) { GameObject go = new GameObject("AncientRunes_RemoteChain"); lines.Add(LightningVisual.Line(go, 17, .065f)); }
                // Surplus lines from a longer earlier chain are destroyed.
                while (lines.Count > count) { UnityEngine.Object.Destroy(lines[lines.Count - 1].gameObject); lines.RemoveAt(lines.Count - 1); }
                // At most 40 roots are accepted.
                count = package.ReadInt(); if (count < 0 || count > 40) throw new Exception("root count");
                HashSet<int> seen = new HashSet<int>();
                for (int i = 0; i < count; i++)
                {
                    int id = package.ReadInt(); Vector3 p = package.ReadVector3(); Quaternion quat = package.ReadQuaternion(); float radius = package.ReadSingle(), hp = package.ReadSingle();
                    // Entries that fail these limits are skipped and not marked seen, so an
                    // existing replica with that id is removed below.
                    if (!NetworkMagic.Finite(p) || Vector3.Distance(p, owner.transform.position) > 150f || radius < .1f || radius > 3f || hp <= 0f || hp > 2000f) continue;
                    seen.Add(id);
                    CageRoot root; roots.TryGetValue(id, out root);
                    // A root moved by more than 0.1 units is rebuilt rather than moved.
                    if (root && Vector3.Distance(root.transform.position, p) > .1f) { UnityEngine.Object.Destroy(root.gameObject); root = null; }
                    // New replicas are created through RootCage with replica flags and the owner's
                    // id.
                    if (!root) { root = RootCage.CreateRoot(owner, p, quat, radius, hp, replica: true, index: id); roots[id] = root; }
                    root.Health = hp; root.transform.rotation = quat;
                }
                // Replicas whose ids were absent or rejected in this state are destroyed.
                foreach (int id in roots.Keys.Where(k => !seen.Contains(k)).ToArray()) { if (roots[id]) UnityEngine.Object.Destroy(roots[id].gameObject); roots.Remove(id); }
            }
            /// <summary>
            /// Draws the first link from the owner and every later link from the first target, each
            /// as a 17-point wavy line.
            /// </summary>
            internal void Draw()
            {
                if (!Owner) return;
                for (int i = 0; i < Targets.Length && i < lines.Count; i++)
                {
                    // Lines for missing targets are hidden rather than destroyed, so they return
                    // when the target loads.
                    LineRenderer line = lines[i]; line.enabled = Targets[i];
                    if (!Targets[i]) continue;
                    // If the first target is missing, later links start at the owner instead.
                    Vector3 from = i == 0 || !Targets[0] ? Owner.GetCenterPoint() : Targets[0].GetCenterPoint(), to = Targets[i].GetCenterPoint();
                    ChainStageVisual.Set(line, from, to);
                    // Offset is sin(j*9 + time*30) * 0.12 * sin(t*pi); the envelope is 0 at both
                    // ends and peaks at 0.12 units at j = 8, t = 0.5.
                    for (int j = 0; j < 17; j++) { float t = j / 16f; line.SetPosition(j, Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(j * 9 + Time.time * 30f) * .12f * Mathf.Sin(t * Mathf.PI)); }
                }
            }
            /// <summary>
            /// Destroys everything this state created and resets Targets, leaving the object ready
            /// for a later Apply.
            /// </summary>
            internal void Clear()
            {
                if (aura) UnityEngine.Object.Destroy(aura); aura = null;
                foreach (LineRenderer line in lines) if (line) UnityEngine.Object.Destroy(line.gameObject);
                lines.Clear();
                foreach (CageRoot root in roots.Values) if (root) UnityEngine.Object.Destroy(root.gameObject);
                roots.Clear(); Targets = new Character[0];
            }
        }
    }
}
