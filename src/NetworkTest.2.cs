/*
 * Tests NetworkMagic on one client by faking a second player: a player ZDO owned by an invented
 * peer id is instantiated, hand-built packets are fed to the private Receive, and state strings
 * are written into that player's ZDO for Tick to read. It checks event damage and healing,
 * sequence deduplication, projectile copies, remote surge, chain and root state and its removal,
 * and remote root hits, and it stops at the first failed check. The finally block clears
 * NetworkMagic and destroys both fixtures.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenteNix.Test;

internal static class NetworkTest
{
    /// <summary>
    /// A failure throws, which ends the coroutine and runs its finally block.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        if (!ok) throw new System.InvalidOperationException(message);
        Plugin.instance.InfoLog("NETWORK_ASSERT " + message);
    }

    internal static IEnumerator Run(Player local)
    {
        // Needs 3 s in a row without a cutscene or teleport; either one resets the count.
        float stable = 0f;
        while (stable < 3f)
        {
            stable = local.InCutscene() || local.IsTeleporting() ? 0f : stable + Time.deltaTime;
            yield return null;
        }
        var prefab = ZNetScene.instance.GetPrefab("Player");
        var pos = local.transform.position + Vector3.right * 3f;
        var zdo = ZDOMan.instance.CreateNewZDO(pos, "Player".GetStableHashCode());
        // This id stands in for the remote peer; Receive requires the caster's ZDO owner to equal
        // the sender.
        zdo.SetOwner(87654321L);
        zdo.Set(ZDOVars.s_health, 25f);
        // Setting the static m_initZDO makes the network view of the next instantiated object
        // attach to this prepared ZDO.
        AccessTools.Field(typeof(ZNetView), "m_initZDO").SetValue(null, zdo);
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        var remote = go.GetComponent<Player>();
        yield return new WaitForSeconds(.2f);
        var enemy = TestArea.Spawn(local.transform.position + Vector3.forward * 4f, false, true);
        enemy.SetMaxHealth(1000f);
        enemy.SetHealth(1000f);
        int seq = 0;
        void Deliver(int kind, ZDOID target, float value, int index)
        {
            // Set again before every packet so the ownership check in Receive passes.
            NetworkMagic.Data(remote)!.SetOwner(87654321L);
            var p = new ZPackage();
            p.Write(1);
            p.Write(++seq);
            p.Write(kind);
            p.Write(remote.GetZDOID());
            p.Write(enemy.transform.position);
            p.Write(Vector3.forward);
            p.Write(target);
            p.Write(value);
            p.Write(index);
            // A new ZPackage built from the bytes is read from the start; Receive is private, so
            // it is called through reflection.
            AccessTools.Method(typeof(NetworkMagic), "Receive")
                .Invoke(null, new object[] { 87654321L, new ZPackage(p.GetArray()) });
        }
        try
        {
            Check(NetworkMagic.Owned(enemy), "fixture creature owned locally");
            float before = enemy.GetHealth();
            Deliver(7, enemy.GetZDOID(), 0f, 0);
            Check(enemy.GetHealth() < before, "remote Beacon applies damage on creature owner");
            float after = enemy.GetHealth();
            // Stepping back makes the next packet reuse the last sequence, which Receive must
            // drop.
            seq--;
            Deliver(7, enemy.GetZDOID(), 0f, 0);
            Check(enemy.GetHealth() == after, "duplicate remote event ignored");
            local.SetHealth(5f);
            // Heals the local player, whose client owns it.
            Deliver(8, local.GetZDOID(), 0f, 0);
            Check(local.GetSEMan().GetStatusEffect("RenteNix_NatureBlessing".GetStableHashCode()), "remote Nature heals another player on its owner");
            yield return new WaitForSeconds(1.3f);
            Check(local.GetHealth() > 5f, "remote healing ticks");
            Deliver(1, default, 0f, 0);
            Deliver(2, default, 0f, 0);
            Deliver(3, default, 0f, 0);
            if (NetworkMagic.Graphics)
            {
                Check(UnityEngine.Object.FindObjectsByType<LightningMissile>(FindObjectsSortMode.None).Any(p => p.Replica), "Thunderclap remote replica created");
                Check(UnityEngine.Object.FindObjectsByType<WindProjectile>(FindObjectsSortMode.None).Any(p => p.Replica), "Wind Scar remote replica created");
                Check(UnityEngine.Object.FindObjectsByType<VineProjectile>(FindObjectsSortMode.None).Any(p => p.Replica), "Vine Swarm remote replica created");
            }
            yield return new WaitForSeconds(.3f);
            // The three projectile packets must not have changed the enemy's health.
            Check(enemy.GetHealth() == after, "visual projectile replicas do not duplicate damage");

            var st = new ZPackage();
            // Same layout as Tick: sequence 1, surge on, one chain target, one root with index 0,
            // a position, a rotation, radius 0.7 and health 80.
            st.Write(1); st.Write(true); st.Write(1); st.Write(enemy.GetZDOID()); st.Write(1); st.Write(0);
            st.Write(local.transform.position + Vector3.forward * 2f); st.Write(Quaternion.identity);
            st.Write(.7f); st.Write(80f);
            NetworkMagic.Data(remote)!.Set("AncientRunes.state.v1", st.GetBase64());
            // 0.3 s spans at least one 0.2 s state pass in Tick.
            yield return new WaitForSeconds(.3f);
            if (NetworkMagic.Graphics)
                Check(remote.GetComponentInChildren<SurgeAura>(), "remote Surge aura follows caster");
            Check(NetworkMagic.ChainOwner(enemy) == remote, "remote chain control resolves on creature owner");
            var root = UnityEngine.Object.FindObjectsByType<CageRoot>(FindObjectsSortMode.None).FirstOrDefault(c => c.Replica && c.Owner == remote);
            Check(root && root.GetComponent<Collider>().enabled, "remote cage root has collision");
            // With the creature owned by the fake peer, this client must not report a chain owner.
            NetworkMagic.Data(enemy)!.SetOwner(87654321L);
            Check(!NetworkMagic.ChainOwner(enemy), "non-owner never pulls creature");
            NetworkMagic.Data(enemy)!.SetOwner(ZDOMan.GetSessionID());
            var clear = new ZPackage();
            // Sequence 2 makes this string differ from the last one, with surge off and no targets
            // or roots.
            clear.Write(2); clear.Write(false); clear.Write(0); clear.Write(0);
            NetworkMagic.Data(remote)!.Set("AncientRunes.state.v1", clear.GetBase64());
            yield return new WaitForSeconds(.4f);
            Check(!remote.GetComponentInChildren<SurgeAura>() && !root && !NetworkMagic.ChainOwner(enemy), "remote cancellation removes aura chain and roots");
            Check(NetworkMagic.Data(remote)!.GetString("AncientRunes.state.v1", "") == clear.GetBase64(), "remote state not overwritten by observer");

            // A local root with index 99 and 80 health at the enemy's position, where Deliver's
            // packets point; a hit of 30 leaves 50.
            var health = RootCage.CreateRoot(local, enemy.transform.position, Quaternion.identity, .7f, 80f, false, 99);
            RootCage.Roots.Add(health);
            Deliver(9, local.GetZDOID(), 30f, 99);
            Check(Mathf.Abs(health.Health - 50f) < .01f, "remote strike reduces authoritative root health");
            seq--;
            Deliver(9, local.GetZDOID(), 30f, 99);
            Check(Mathf.Abs(health.Health - 50f) < .01f, "root hit deduplicated");
            // 60 more exceeds the remaining 50.
            Deliver(9, local.GetZDOID(), 60f, 99);
            Check(health.Health <= 0f && !health.GetComponent<Collider>().enabled, "remote strike opens a cage gap");
            RootCage.Roots.Remove(health);
            Plugin.instance.InfoLog("ANCIENT_RUNES_NETWORK_TEST_PASS: serialized receiver/ownership tests; not two separate machines.");
        }
        finally
        {
            NetworkMagic.Clear();
            // Each fixture is handed back to the local session before it is destroyed.
            if (enemy) { NetworkMagic.Data(enemy)!.SetOwner(ZDOMan.GetSessionID()); ZNetScene.instance.Destroy(enemy.gameObject); }
            if (remote) { NetworkMagic.Data(remote)!.SetOwner(ZDOMan.GetSessionID()); ZNetScene.instance.Destroy(go); }
        }
    }
}
