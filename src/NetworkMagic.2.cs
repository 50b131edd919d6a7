/*
 * Carries rune-magic effects between clients in two ways: one-shot events sent over a routed RPC,
 * and a per-player state string that each client writes into its own player ZDO every 0.2 s and
 * reads back from every other player. Event senders apply damage or healing directly when this
 * client owns the target, and otherwise send the event so the owner applies it. Receive validates
 * each packet and applies damage, healing and root hits only where this client owns the affected
 * object. Tick must run every frame: it registers the RPC, publishes and decodes state, rebuilds
 * the creature-to-remote-caster map that ChainOwner reads, and draws remote chains. Clear drops
 * all of it when the scene shuts down.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenteNix.Test;

internal static class NetworkMagic
{
    /// <summary>
    /// Both names carry a version suffix, and Receive also rejects packets whose leading int is not
    /// 1.
    /// </summary>
    private const string Rpc = "AncientRunes.v1";
    private const string StateKey = "AncientRunes.state.v1";
    /// <summary>
    /// The routed-RPC instance the handler was registered on, compared by reference so that a new
    /// session triggers re-registration.
    /// </summary>
    private static ZRoutedRpc? registered;
    /// <summary>
    /// Time.time at which Tick next publishes and reads state; zero makes the next Tick do it at
    /// once.
    /// </summary>
    private static float nextState;
    /// <summary>
    /// One counter serves both RPC packets and published state and is incremented before each
    /// write, so the values one receiver sees rise but may skip numbers.
    /// </summary>
    private static int sequence;
    /// <summary>
    /// True while Receive handles a packet; Send checks it so effects applied for a remote caster
    /// are not sent again.
    /// </summary>
    internal static bool Receiving;
    private static readonly Dictionary<ZDOID, RemoteState> states = new();
    /// <summary>
    /// Creature to the remote player whose chain holds it, rebuilt on each state pass in Tick.
    /// </summary>
    private static readonly Dictionary<Character, Player> chainOwners = new();
    /// <summary>
    /// Highest accepted sequence per sending peer, used to drop replayed and late packets.
    /// </summary>
    private static readonly Dictionary<long, int> received = new();

    /// <summary>
    /// False when there is no graphics device, as in a headless run; visual-only work is skipped
    /// then.
    /// </summary>
    internal static bool Graphics => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

    internal static void Initialize(Harmony h)
    {
        // Runs Clear before ZNetScene shuts down, so remote auras, lines and roots do not outlive
        // the scene.
        h.Patch(AccessTools.Method(typeof(ZNetScene), "Shutdown"),
            prefix: new HarmonyMethod(typeof(NetworkMagic), nameof(Clear)));
    }

    internal static ZDO? Data(Character c) => c ? c.GetComponent<ZNetView>()?.GetZDO() : null;
    internal static bool Owned(Character c) => c && c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsOwner();

    private static Character? Find(ZDOID id)
    {
        var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        return go ? go.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Answers only on the client that owns the creature, so only that client decides who pulls it.
    /// A chain linked locally wins; otherwise it returns the remote caster from the last state
    /// pass, provided that player still exists and is alive.
    /// </summary>
    internal static Player? ChainOwner(Character c)
    {
        if (!Owned(c)) return null;
        // Control freshly cast on the owner's client wins over older state.
        if (LightningChain.IsLinked(c) && LightningChain.caster) return LightningChain.caster;
        return chainOwners.TryGetValue(c, out var p) && p && !p.IsDead() ? p : null;
    }

    private static void Ensure()
    {
        if (ZRoutedRpc.instance == null || ReferenceEquals(registered, ZRoutedRpc.instance)) return;
        registered = ZRoutedRpc.instance;
        registered.Register<ZPackage>(Rpc, Receive);
        // Sequence numbers from a previous session do not apply to the new one.
        received.Clear();
        Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_READY v1");
    }

    /// <summary>
    /// Only the local player may send, and not from inside Receive. Packet order: version 1,
    /// sequence, kind, caster ZDOID, position, direction, target ZDOID, value, index; Receive reads
    /// the same order.
    /// </summary>
    private static void Send(int kind, Player caster, Vector3 pos, Vector3 dir,
        ZDOID target = default, float value = 0f, int index = 0)
    {
        Ensure();
        if (Receiving || !caster || caster != Player.m_localPlayer || registered == null || Data(caster) == null) return;
        var p = new ZPackage();
        p.Write(1);
        p.Write(++sequence);
        p.Write(kind);
        p.Write(caster.GetZDOID());
        p.Write(pos);
        p.Write(dir);
        p.Write(target);
        p.Write(value);
        p.Write(index);
        registered.InvokeRoutedRPC(0L, Rpc, p);
    }

    internal static void Projectile(int kind, Player caster, Vector3 pos, Vector3 dir)
        => Send(kind, caster, pos, dir);

    /// <summary>
    /// Kind 4; the radius travels in value and receivers clamp it to 0.1–20.
    /// </summary>
    internal static void Impact(Player caster, Vector3 pos, float radius)
        => Send(4, caster, pos, Vector3.zero, value: radius);

    internal static void BeaconVisual(Player caster, Vector3 pos)
        => Send(5, caster, pos, Vector3.zero);

    internal static void NatureVisual(Player caster, Vector3 pos)
        => Send(6, caster, pos, Vector3.zero);

    /// <summary>
    /// Applies the hit here when this client owns the target; otherwise sends kind 7 so the owner
    /// applies it after its own range and target checks.
    /// </summary>
    internal static void Beacon(Player caster, Character target)
    {
        if (Owned(target)) BeaconSystem.ApplyPureHit(caster, target, BeaconSystem.Damage.Value);
        else Send(7, caster, target.transform.position, Vector3.zero, target.GetZDOID());
    }

    internal static void Heal(Player caster, Character target)
    {
        if (Owned(target)) NatureBlessing.ApplyHeal(target);
        else Send(8, caster, target.transform.position, Vector3.zero, target.GetZDOID());
    }

    /// <summary>
    /// Only hits dealt by the local player are forwarded, as kind 9 addressed to the root owner's
    /// ZDOID, with damage clamped to 0–10000 and the root named by its NetworkIndex.
    /// </summary>
    internal static void RootHit(CageRoot root, HitData hit)
    {
        if (hit.GetAttacker() is Player p && p && p == Player.m_localPlayer)
            Send(9, p, root.transform.position, Vector3.zero, root.Owner.GetZDOID(),
                Mathf.Clamp(hit.GetTotalDamage(), 0f, 10000f), root.NetworkIndex);
    }

    private static void Receive(long sender, ZPackage package)
    {
        try
        {
            // Packets over 512 bytes or with another version are rejected before anything else is
            // read.
            if (package.Size() > 512 || package.ReadInt() != 1) return;
            int seq = package.ReadInt();
            // A sequence at or below the last accepted one from this peer is a duplicate or
            // arrived late.
            if (received.TryGetValue(sender, out var last) && seq <= last) return;
            int kind = package.ReadInt();
            var caster = Find(package.ReadZDOID()) as Player;
            var pos = package.ReadVector3();
            var dir = package.ReadVector3();
            var target = package.ReadZDOID();
            float value = package.ReadSingle();
            int index = package.ReadInt();
            // The caster must be a live player whose ZDO is owned by the sending peer, so a peer
            // can act only as its own player; non-finite positions, directions or values are
            // dropped.
            if (!caster || caster.IsDead() || Data(caster) == null || Data(caster).GetOwner() != sender
                || !Finite(pos) || !Finite(dir) || float.IsNaN(value) || float.IsInfinity(value)) return;
            // Visual kinds 1–6 are skipped when the caster is the local player; kinds 7–9 still
            // run.
            if (caster == Player.m_localPlayer && kind <= 6) return;
            if (Vector3.Distance(caster.transform.position, pos) > 130f)
                return;
            // Recorded only after validation, so a rejected packet does not block a later valid
            // one with the same number.
            received[sender] = seq;

            void Visual()
            {
                if (!Graphics) return;
                switch (kind)
                {
                    case 1:
                        // Projectiles accept only a roughly unit direction: squared length
                        // 0.5–1.5, i.e. length about 0.71–1.22.
                        if (dir.sqrMagnitude < 0.5f || dir.sqrMagnitude > 1.5f)
                            break;
                        var g = new GameObject("AncientRunes_RemoteMissile") { transform = { position = pos } };
                        var p = g.AddComponent<LightningMissile>();
                        p.Replica = true;
                        p.Initialize(caster, dir);
                        break;
                    case 2:
                        if (dir.sqrMagnitude > .5f && dir.sqrMagnitude < 1.5f)
                            WindScar.Launch(caster, pos, dir).Replica = true;
                        break;
                    case 3:
                        if (dir.sqrMagnitude > .5f && dir.sqrMagnitude < 1.5f)
                            VineSwarm.Launch(caster, pos, dir).Replica = true;
                        break;
                    case 4:
                        // A sent radius of 50 draws at 20; one of 0 draws at 0.1.
                        float radius = Mathf.Clamp(value, .1f, 20f);
                        LightningVisual.Burst(pos, radius);
                        ImpactEffects.Play(pos, radius);
                        break;
                    case 5:
                        BeaconEffects.Play(pos);
                        break;
                    case 6:
                        NatureBlessing.PlayVisual(pos);
                        break;
                }
            }

            // Set before any effect runs; the finally block resets it on every exit, including the
            // early return below and exceptions.
            Receiving = true;
            if (!Graphics && kind >= 1 && kind <= 6) return;
            switch (kind)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                    Visual();
                    break;
                case 7:
                    var beam = Find(target);
                    // Applied only on the creature's owner, to a valid target of the caster,
                    // within beacon range plus 3 m of slack.
                    if (Owned(beam) && MagicSystem.IsTarget(beam, caster)
                        && Vector3.Distance(caster.transform.position, beam.transform.position)
                           <= BeaconSystem.Range.Value + 3f)
                        BeaconSystem.ApplyPureHit(caster, beam, BeaconSystem.Damage.Value);
                    break;
                case 8:
                    var healed = Find(target);
                    // Heals only a living, owned character that is tamed or a player with PvP off,
                    // within the blessing radius plus 1 m.
                    if (Owned(healed) && !healed.IsDead()
                        && (healed.IsTamed() || healed is Player pv && !pv.IsPVPEnabled())
                        && Vector3.Distance(caster.transform.position, healed.transform.position)
                           <= NatureBlessing.Radius.Value + 1f)
                        NatureBlessing.ApplyHeal(healed);
                    break;
                case 9:
                    // Only the client of the player named as target applies the hit, and only to
                    // its root with the matching index that lies within 1 m of the reported
                    // position.
                    if (Player.m_localPlayer && target == Player.m_localPlayer.GetZDOID())
                    {
                        var root = RootCage.Roots.FirstOrDefault(r => r && r.NetworkIndex == index);
                        if (root && Vector3.Distance(root.transform.position, pos) < 1f
                            && Vector3.Distance(caster.transform.position, pos) < 130f)
                            root.Damage(new HitData { m_damage = { m_damage = value } });
                    }
                    break;
            }
        }
        catch (System.Exception e)
        {
            // A read past the end of a short package or an error in an effect ends up here; the
            // packet is logged and dropped.
            Plugin.instance.ErrorLog("ANCIENT_RUNES_PACKET_REJECTED " + e.Message);
        }
        finally { Receiving = false; }
    }

    private static bool Finite(Vector3 p)
        => !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
           && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);

    /// <summary>
    /// Mirror of one remote player's published state: surge aura, chain targets with their lines,
    /// and cage root copies, rebuilt by Apply whenever the string changes and drawn every frame.
    /// </summary>
    private sealed class RemoteState
    {
        internal string? Last;
        /// <summary>
        /// Time.time when the string last changed; Tick clears the state once this is older than 2
        /// s.
        /// </summary>
        internal float Seen;
        internal Player? Owner;
        internal Character[] Targets = System.Array.Empty<Character>();
        private GameObject? aura;
        private readonly List<LineRenderer> lines = new();
        private readonly Dictionary<int, CageRoot> roots = new();

        /// <summary>
        /// Decodes the layout Tick writes: sequence (read and ignored), surge flag, chain count and
        /// ZDOIDs, root count, then per root its index, position, rotation, radius and health.
        /// Out-of-range counts throw, and Tick then clears the whole state.
        /// </summary>
        internal void Apply(Player owner, string raw)
        {
            Owner = owner;
            if (string.IsNullOrEmpty(raw) || raw.Length > 20_000) { Clear(); return; }
            var p = new ZPackage(raw);
            p.ReadInt();
            bool surge = p.ReadBool();
            // The aura is parented to the caster so it follows them, and it changes only when the
            // flag flips.
            if (surge && !aura && NetworkMagic.Graphics)
            {
                aura = new GameObject("AncientRunes_RemoteSurge");
                aura.transform.SetParent(owner.transform, false);
                aura.AddComponent<SurgeAura>();
            }
            else if (!surge && aura)
            {
                UnityEngine.Object.Destroy(aura);
                aura = null;
            }

            int count = p.ReadInt();
            if (count is < 0 or > 12)
                throw new System.Exception("chain count");
            Targets = new Character[count];
            // Targets not present on this client stay null, and Draw disables their lines.
            for (int i = 0; i < count; i++) Targets[i] = Find(p.ReadZDOID());
            // Lines are created only with graphics, one per target; the loop below trims extras
            // either way.
            while (NetworkMagic.Graphics && lines.Count < count)
            {
                var lineObj = new GameObject("AncientRunes_RemoteChain");
                lines.Add(LightningVisual.Line(lineObj, 17, .065f));
            }
            while (lines.Count > count)
            {
                Object.Destroy(lines[lines.Count - 1].gameObject);
                lines.RemoveAt(lines.Count - 1);
            }

            count = p.ReadInt();
            if (count is < 0 or > 40)
                throw new System.Exception("root count");
            var seen = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                int index = p.ReadInt();
                var pos = p.ReadVector3();
                var rot = p.ReadQuaternion();
                float radius = p.ReadSingle();
                float health = p.ReadSingle();
                // Invalid roots are skipped and not added to seen, so an existing copy for that
                // index is removed as stale below.
                if (!NetworkMagic.Finite(pos)
                    || Vector3.Distance(pos, owner.transform.position) > 150f
                    || radius < .1f || radius > 3f || health <= 0f || health > 2000f) continue;
                seen.Add(index);
                roots.TryGetValue(index, out var root);
                // A root that moved more than 0.1 m is rebuilt at the new place; health and
                // rotation are updated in place.
                if (root && Vector3.Distance(root.transform.position, pos) > .1f)
                {
                    UnityEngine.Object.Destroy(root.gameObject);
                    root = null;
                }
                if (!root)
                {
                    root = RootCage.CreateRoot(owner, pos, rot, radius, health, true, index);
                    roots[index] = root;
                }
                root.Health = health;
                root.transform.rotation = rot;
            }

            // ToArray copies the keys so that entries can be removed inside the loop.
            foreach (var stale in roots.Keys.Where(k => !seen.Contains(k)).ToArray())
            {
                if (roots[stale]) UnityEngine.Object.Destroy(roots[stale].gameObject);
                roots.Remove(stale);
            }
        }

        /// <summary>
        /// Draws a segment from the caster to the first target, and from the first target to each
        /// later one; when the first target is missing, every segment starts at the caster.
        /// </summary>
        internal void Draw()
        {
            if (!Owner) return;
            for (int i = 0; i < Targets.Length && i < lines.Count; i++)
            {
                var l = lines[i];
                l.enabled = Targets[i];
                if (!Targets[i]) continue;
                var start = i == 0 || !Targets[0] ? Owner.GetCenterPoint() : Targets[0].GetCenterPoint();
                var end = Targets[i].GetCenterPoint();
                for (int n = 0; n < 17; n++)
                {
                    // Each point lies on the straight segment plus a vertical wobble of up to 0.12
                    // m scaled by sin(u·π): at n = 8, u = 0.5 and the scale is 1; at n = 0 and n =
                    // 16 it is 0, so the ends stay fixed.
                    float u = n / 16f;
                    l.SetPosition(n, Vector3.Lerp(start, end, u)
                        + Vector3.up * Mathf.Sin(n * 9 + Time.time * 30) * .12f * Mathf.Sin(u * Mathf.PI));
                }
            }
        }

        internal void Clear()
        {
            if (aura) UnityEngine.Object.Destroy(aura);
            aura = null;
            foreach (var l in lines)
                if (l) UnityEngine.Object.Destroy(l.gameObject);
            lines.Clear();
            foreach (var r in roots.Values)
                if (r) UnityEngine.Object.Destroy(r.gameObject);
            roots.Clear();
            Targets = System.Array.Empty<Character>();
        }
    }

    /// <summary>
    /// State publishing and decoding run every 0.2 s; drawing runs on every call.
    /// </summary>
    internal static void Tick()
    {
        Ensure();
        if (!ZNetScene.instance)
        {
            if (states.Count > 0) Clear();
            return;
        }
        if (Time.time >= nextState)
        {
            nextState = Time.time + .2f;
            var me = Player.m_localPlayer;
            if (me && Owned(me))
            {
                var pkg = new ZPackage();
                // The new sequence makes each publication a different string, so observers see a
                // change every 0.2 s while this player keeps publishing.
                pkg.Write(++sequence);
                // A dead player publishes no surge, chain or roots, so observers remove them.
                pkg.Write(SurgeSystem.Active && !me.IsDead());
                var chain = me.IsDead() ? System.Array.Empty<Character>() : LightningChain.LinkedTargets;
                pkg.Write(chain.Length);
                foreach (var t in chain) pkg.Write(t.GetZDOID());
                var protectedRoots = me.IsDead() ? System.Array.Empty<CageRoot>()
                    : RootCage.Roots.Where(r => r && r.Health > 0f).ToArray();
                pkg.Write(protectedRoots.Length);
                foreach (var r in protectedRoots)
                {
                    pkg.Write(r.NetworkIndex);
                    pkg.Write(r.transform.position);
                    pkg.Write(r.transform.rotation);
                    pkg.Write(r.GetComponent<CapsuleCollider>().radius);
                    pkg.Write(r.Health);
                }
                // Only the local player's ZDO is written; other players' strings are only read.
                Data(me).Set(StateKey, pkg.GetBase64());
            }
            chainOwners.Clear();
            var observers = Player.GetAllPlayers();
            var seen = new HashSet<ZDOID>();
            foreach (var remote in observers)
            {
                if (!remote || remote == me || remote.IsDead() || Data(remote) == null) continue;
                var id = remote.GetZDOID();
                seen.Add(id);
                if (!states.TryGetValue(id, out var s)) states[id] = s = new RemoteState();
                var raw = Data(remote).GetString(StateKey, "");
                // Only a changed string is decoded and refreshes Seen; after a decode error the
                // state stays cleared until the string changes again.
                if (raw != s.Last)
                {
                    s.Last = raw;
                    s.Seen = Time.time;
                    try { s.Apply(remote, raw); }
                    catch (System.Exception e)
                    {
                        s.Clear();
                        Plugin.instance.ErrorLog("ANCIENT_RUNES_STATE_REJECTED " + e.Message);
                    }
                }
                // No change for over 2 s means the owner stopped publishing. Otherwise each target
                // that is a valid non-boss target within chain range plus 2 m goes to this remote,
                // unless a player earlier in the list already holds it.
                if (Time.time - s.Seen > 2f) s.Clear();
                else
                    foreach (var target in s.Targets)
                        if (MagicSystem.IsTarget(target, remote) && !target.IsBoss()
                            && Vector3.Distance(target.transform.position, remote.transform.position)
                                < LightningChain.Range.Value + 2f && !chainOwners.ContainsKey(target))
                            chainOwners[target] = remote;
            }
            // Players that left, died or lost their ZDO since the last pass are cleared and
            // forgotten.
            foreach (var gone in states.Keys.Where(k => !seen.Contains(k)).ToArray()) { states[gone].Clear(); states.Remove(gone); }
        }
        foreach (var s in states.Values) s.Draw();
    }

    /// <summary>
    /// Setting nextState to zero makes the next Tick publish and read at once.
    /// </summary>
    internal static void Clear()
    {
        foreach (var s in states.Values) s.Clear();
        states.Clear();
        chainOwners.Clear();
        received.Clear();
        nextState = 0f;
    }
}
