/*
 * Runs an in-game self-test of the homing missile spell as a coroutine, stopping at the first
 * failed check by throwing. It waits until the player is free to act, checks that the rune is
 * registered and accepted, and then fires test missiles: one into open sky, then several at
 * spawned enemies on a temporary platform high above the player. It reads and changes shared
 * MagicMissile config and counters, and rewrites three VFX preset files for a while. Try/finally
 * blocks remove the platform and restore the preset files even when a check fails.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test;

internal static class MagicMissileTest
{
    /// <summary>
    /// A failed check throws, which ends the coroutine at that step; each passing check logs a PASS
    /// line with its message, so the log shows how far the run got.
    /// </summary>
    private static void Check(bool ok, string msg)
    {
        if (!ok) throw new System.Exception(msg);
        Plugin.instance.InfoLog("MAGIC_MISSILE_PASS " + msg);
    }

    /// <summary>
    /// Random.Range with ints excludes the upper bound, so each test missile gets an id from 9000
    /// to 9999.
    /// </summary>
    private static MagicMissileProjectile Fire(Player p, Vector3 start, Vector3 dir, bool replica = false)
    {
        return MagicMissile.Launch(p, start, dir, 9000 + UnityEngine.Random.Range(0, 1000), replica);
    }

    internal static IEnumerator Run(Player p)
    {
        // Waits at most 10 seconds for the player to leave attack, attachment, cutscene or
        // teleport states, then carries on either way.
        float deadline = Time.time + 10f;
        while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline)
            yield return null;

        Check(MagicMissile.Ready, "registered");
        var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("RenteNix_MagicMissileRune");
        Check(prefab && RuneHotbar.Supported(prefab.GetComponent<ItemDrop>().m_itemData), "hotbar support");
        Check(RuneBag.Accepts(prefab.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");
        TestArea.Reset(p.transform.position, 100f);
        // If the player looks straight up or down, the flattened vector is near zero, so world
        // forward is used instead.
        Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
        if (forward.sqrMagnitude < .1f) forward = Vector3.forward;
        // Cross(up, forward) gives the horizontal axis at right angles to forward; it is used to
        // place an enemy off the missile's straight path.
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        // A point 40 m above the player gives the first shot open air with nothing to home on.
        Vector3 sky = p.transform.position + Vector3.up * 40f;
        MagicMissileProjectile shot = Fire(p, sky, forward);
        yield return new WaitForSeconds(.5f);
        Check(shot && Vector3.Angle(shot!.Direction, forward) < .5f && !shot!.Target, "flies straight without a target");
        // After 0.5 s a missile at full speed covers Speed×0.5; the check asks only for Speed×0.3
        // (9 m at a speed of 30) to leave room for frame timing.
        Check(Vector3.Distance(shot!.transform.position, sky) > MagicMissile.Speed.Value * .3f, "projectile advances at configured speed");
        if (NetworkMagic.Graphics) Check(shot!.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.name.StartsWith("MagicMissileOrb")) == 3, "three orbs: head and two-orb tail");
        UnityEngine.Object.Destroy(shot!.gameObject);
        yield return null;

        var platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
        platform.name = "MagicMissile_TestPlatform";
        platform.layer = LayerMask.NameToLayer("static_solid");
        // The cube's centre is 0.5 m under deck and it is 1 m thick, so its top face lies at deck
        // height, 80 m above the player and out of the way of the real terrain.
        Vector3 deck = p.transform.position + Vector3.up * 80f;
        platform.transform.position = deck - Vector3.up * .5f;
        platform.transform.localScale = new Vector3(40f, 1f, 40f);
        platform.transform.rotation = Quaternion.LookRotation(forward);
        try
        {
            // The first enemy stands 12 m ahead and 4 m to the side, off the missile's line; the
            // second stands 6 m behind the launch point.
            Character enemy = TestArea.Spawn(deck + forward * 12f + right * 4f + Vector3.up * .2f, false, true);
            Character behind = TestArea.Spawn(deck - forward * 6f + Vector3.up * .2f, false, true);
            yield return new WaitForSeconds(.5f);
            Check(Mathf.Abs(enemy.transform.position.y - deck.y) < 1f, "fixture enemy rests on platform");
            MagicMissile.RequireLineOfSight.Value = false;
            float hp = enemy.GetHealth(), hpBehind = behind.GetHealth();
            int hits = MagicMissile.Hits, locks = MagicMissile.Locks, impacts = MagicMissile.ImpactVisuals;
            // This takes deck's x and z with the enemy's centre height, so the missile starts over
            // the platform origin at the enemy's height, heading straight forward.
            Vector3 launch = deck + Vector3.up * enemy.GetCenterPoint().y - Vector3.up * deck.y;
            shot = Fire(p, launch, forward);
            // The missile destroys itself on impact, so the wait ends once shot turns Unity-null
            // or after 4 seconds.
            float until = Time.time + 4f;
            while (shot && Time.time < until) yield return null;
            Check(MagicMissile.Locks > locks, "enemy nearby acquired as target");
            Check(MagicMissile.Hits == hits + 1 && enemy.GetHealth() < hp, "homing missile hits the off-axis enemy");
            Check(behind.GetHealth() == hpBehind, "enemy behind the missile is ignored");
            Check(!shot, "missile removed after impact");
            if (NetworkMagic.Graphics)
            {
                yield return null;
                Check(MagicMissile.ImpactVisuals == impacts + 1, "impact visual once");
            }

            hp = enemy.GetHealth(); hits = MagicMissile.Hits;
            // A replica launched 3 m in front of the enemy would reach it within 0.6 s, so
            // unchanged health and hit count show that replicas deal no damage.
            shot = Fire(p, enemy.GetCenterPoint() - forward * 3f, forward, true);
            yield return new WaitForSeconds(.6f);
            Check(enemy.GetHealth() == hp && MagicMissile.Hits == hits, "replica deals no damage");

            // A seek radius of zero must leave the missile flying straight, even with an enemy 3 m
            // to the side.
            MagicMissile.SeekRadius.Value = 0f;
            shot = Fire(p, enemy.GetCenterPoint() - forward * 10f + right * 3f, forward);
            yield return new WaitForSeconds(.4f);
            Check(shot && !shot!.Target && Vector3.Angle(shot!.Direction, forward) < .5f, "SeekRadius 0 disables homing");
            UnityEngine.Object.Destroy(shot!.gameObject);
            // Puts SeekRadius back to its default so the later cast checks run with normal
            // settings.
            MagicMissile.SeekRadius.Value = (float)MagicMissile.SeekRadius.DefaultValue;

            if (NetworkMagic.Graphics)
            {
                // Saves the bytes of the three missile preset files, overwrites them with a
                // continuous lightning preset, and restores them in the finally block even if a
                // check throws.
                string dir = System.IO.Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride);
                var saved = new System.Collections.Generic.Dictionary<string, byte[]>();
                foreach (string slot in new[] { "MagicMissileLaunch", "MagicMissileProjectile", "MagicMissileImpact" })
                {
                    string file = System.IO.Path.Combine(dir, slot + ".json");
                    saved[file] = System.IO.File.ReadAllBytes(file);
                }
                try
                {
                    foreach (string file in saved.Keys)
                        System.IO.File.WriteAllText(file, "{\"schema\":2,\"prefab\":\"fx_Lightning\",\"effectPlayback\":\"continuous\"}");
                    shot = Fire(p, sky, forward, true);
                    // Waits three frames so the projectile can load the rewritten preset and swap
                    // its orbs for it.
                    yield return null; yield return null; yield return null;
                    Check(shot!.GetComponentsInChildren<MeshRenderer>(false).All(r => !r.name.StartsWith("MagicMissileOrb")), "projectile preset replaces the orbs");
                    var visual = shot!.GetComponentInChildren<RuneStageVisual>();
                    Check(visual && visual!.Custom, "projectile preset follows missile");
                    UnityEngine.Object.Destroy(shot!.gameObject);
                    yield return null;
                    hp = enemy.GetHealth();
                    MagicMissileImpact.Play(enemy.GetCenterPoint());
                    yield return null; yield return null;
                    // The file asks for continuous playback, so LastPlayback being "once" shows
                    // that impact presets are forced to one-shot.
                    Check(PresetVfx.CombustionPreset.LastPlayback == "once" && enemy.GetHealth() == hp, "impact preset is one-shot and visual only");
                }
                finally
                {
                    foreach (var file in saved) System.IO.File.WriteAllBytes(file.Key, file.Value);
                }
            }
        }
        finally
        {
            UnityEngine.Object.Destroy(platform);
        }

        // Clears the cooldown and adds stamina so the first TryCast cannot fail because of earlier
        // shots or a low stamina bar.
        MagicMissile.NextCast = 0;
        p.AddStamina(500);
        float stamina = p.GetStamina();
        int casts = MagicMissile.CastCount;
        Check(MagicMissile.TryCast(p), "cast from rune");
        Check(!MagicMissile.TryCast(p), "cooldown blocks immediate recast");
        Check(MagicMissile.CastCount == casts + 1 && p.GetStamina() < stamina, "stamina spent once");
        TestArea.Reset(p.transform.position, 100f);
    }
}
