/*
 * Runs an in-game check of the bomb spell and provides two helper behaviours it relies on.
 * BlobBombBurst is a throwaway object: Play creates it at a point, and its Start plays the stage's
 * audio and either the preset effect or the fallback list, then destroys it. BlobBombSlime keeps
 * every live slime in a shared static set. Only on the network owner, it stamps a birth time and a
 * deadline into the synced ZDO and later kills the slime once that deadline passes. BlobBombTest
 * first writes a markdown report on the game's native projectiles, then runs numbered scenarios on
 * a floating deck that compare BlobBomb's counters before and after each cast, and restores the
 * area in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace RenteNix.Test
{
    // Plays a stage's sound and preset effect at a point, falling back to the given effects.
    internal sealed class BlobBombBurst : MonoBehaviour
    {
        /// <summary>
        /// Play fills these right after AddComponent. Start reads them, and Unity runs Start only
        /// after Awake, so the values are set by then.
        /// </summary>
        string stage;
        EffectList fallback;

        internal static void Play(Vector3 point, string stage, EffectList fallback)
        {
            // The position is set in the initializer so that Start later reads the burst point
            // from the transform. The stage appears in the object name only to identify it in the
            // scene.
            BlobBombBurst burst = new GameObject("AncientRunes_" + stage) { transform = { position = point } }
                .AddComponent<BlobBombBurst>();
            burst.stage = stage;
            burst.fallback = fallback;
        }

        /// <summary>
        /// Runs once, after Play has set the fields. The fallback effects are created only when the
        /// preset reports it did not play. Either way the helper object is destroyed in the same
        /// call, so it never outlives one burst.
        /// </summary>
        void Start()
        {
            Vector3 point = transform.position;
            RuneAudio.Play(stage, point, null);
            if (!PresetVfx.CombustionPreset.Play(point, stage) && fallback != null)
                fallback.Create(point, Quaternion.identity);
            Destroy(gameObject);
        }
    }

    // A summoned slime: remembers its caster and expires after a deadline.
    public sealed class BlobBombSlime : MonoBehaviour
    {
        /// <summary>
        /// Registry of every slime component alive on this client, filled in Awake and emptied in
        /// OnDestroy. Callers that destroy slimes iterate a ToArray copy, because OnDestroy changes
        /// the set during the loop.
        /// </summary>
        internal static readonly HashSet<BlobBombSlime> All = new HashSet<BlobBombSlime>();
        ZNetView view;
        Character character;
        /// <summary>
        /// Time.time before which Update returns early. It limits the owner work to one pass every
        /// half second.
        /// </summary>
        float next;
        /// <summary>
        /// Set before the killing damage or the unsummon, so Update does not call Expire again
        /// while the slime is still dying.
        /// </summary>
        internal bool Dying;
        internal bool Valid => view && view.IsValid();
        /// <summary>
        /// These read the synced ZDO, so every peer sees the same values. Each returns 0 when the
        /// view is missing or invalid, and an Until of 0 also means the deadline has not been
        /// stamped yet.
        /// </summary>
        internal long Caster => Valid ? view.GetZDO().GetLong("AncientRunes.blob.caster") : 0;
        internal long Born => Valid ? view.GetZDO().GetLong("AncientRunes.blob.born") : 0;
        internal long Until => Valid ? view.GetZDO().GetLong("AncientRunes.blob.until") : 0;

        void Awake()
        {
            view = GetComponent<ZNetView>();
            character = GetComponent<Character>();
            All.Add(this);
        }

        void OnDestroy() => All.Remove(this);

        // Lifetime is owner-driven: the owner stamps the birth time and deadline on its first tick.
        void Update()
        {
            // Only the owner of the network object stamps or kills, so peers never write the
            // deadline twice. Non-owners and invalid views skip the whole pass.
            if (Time.time < next || !Valid || !view.IsOwner() || !ZNet.instance) return;
            next = Time.time + 0.5f;
            // Times are server ticks of 100 ns, not Time.time, and they live on the ZDO, so a new
            // owner reads the same deadline. Example: a SlimeDuration of 30 gives until = now +
            // 300,000,000 ticks.
            long now = ZNet.instance.GetTime().Ticks;
            if (Until == 0)
            {
                // The duration is read once, on the first owner pass. Changing SlimeDuration later
                // does not move a deadline that is already stamped.
                view.GetZDO().Set("AncientRunes.blob.until", now + (long)(BlobBomb.SlimeDuration.Value * TimeSpan.TicksPerSecond));
                view.GetZDO().Set("AncientRunes.blob.born", now);
            }
            else if (now >= Until && !Dying) Expire();
        }

        internal void Expire()
        {
            // Does nothing for a missing or already dead character, so a repeated call adds no
            // second lethal hit.
            if (!character || character.IsDead()) return;
            Dying = true;
            HitData hit = new HitData { m_point = transform.position };
            // An oversized generic damage value, so a single application kills the slime whatever
            // its health.
            hit.m_damage.m_damage = 99999f;
            character.ApplyDamage(hit, false, true);
        }

        internal void Unsummon()
        {
            Dying = true;
            Tameable tameable = GetComponent<Tameable>();
            // Tameable's UnSummon is reached through AccessTools by name. Without a Tameable
            // component, only the Dying flag changes.
            if (tameable) AccessTools.Method(typeof(Tameable), "UnSummon").Invoke(tameable, null);
        }
    }

    // Blob Bomb test automation. `Start-Lab.ps1 -BlobBombTest`. Writes the native projectile report,
    // then launches bombs on a floating platform in front of the player along the look dir.
    internal static class BlobBombTest
    {
        /// <summary>
        /// Throws on the first failure, which ends the Run coroutine and sends it through its
        /// finally cleanup. Passes and the failing check are logged under fixed prefixes.
        /// </summary>
        static void Check(bool ok, string what)
        {
            if (!ok) throw new Exception("BLOB_BOMB_FAIL " + what);
            Plugin.instance.InfoLog("BLOB_BOMB_PASS " + what);
        }

        // Static evidence: the game's existing projectiles, as the client actually has them.
        internal static void Inspect()
        {
            // The report is markdown in Portuguese. Every table row added below must keep the same
            // six-column order as this header.
            List<string> lines = new List<string>
            {
                "# Blob Bomb — inspeção de projéteis nativos",
                "",
                "Gerado por `Start-Lab.ps1 -BlobBombTest` na cópia do lab. Lista projéteis com quique " +
                    "(`m_bounce`) ou que criam algo ao impactar (`m_spawnOnHit`/`m_randomSpawnOnHit`).",
                ""
            };
            lines.Add("| Prefab | Item que dispara | Quique | Spawn ao impactar | Direção/velocidade dos filhos | AoE |");
            lines.Add("|---|---|---|---|---|---|");
            // prefab -> weapon
            Dictionary<string, string> owner = new Dictionary<string, string>();
            // Maps each projectile prefab name to the first item whose primary or secondary attack
            // fires it. Later items that fire the same projectile are ignored by the ContainsKey
            // check.
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                if (!drop) continue;
                foreach (Attack attack in new[] { drop.m_itemData.m_shared.m_attack, drop.m_itemData.m_shared.m_secondaryAttack })
                    if (attack != null && attack.m_attackProjectile && !owner.ContainsKey(attack.m_attackProjectile.name))
                        owner[attack.m_attackProjectile.name] = item.name + " (" + Localization.instance.Localize(drop.m_itemData.m_shared.m_name) + ")";
            }
            // Only prefabs that carry a Projectile component, sorted by name so the report lists
            // them in the same order on every run.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs
                         .Where(delegate(GameObject p) { return p && p.GetComponent<Projectile>(); })
                         .OrderBy(delegate(GameObject p) { return p.name; }))
            {
                Projectile p = prefab.GetComponent<Projectile>();
                // Skips projectiles that neither bounce nor spawn anything on hit. A null or empty
                // random list counts as no random spawn.
                if (!p.m_bounce && !p.m_spawnOnHit && (p.m_randomSpawnOnHit == null || p.m_randomSpawnOnHit.Count == 0)) continue;
                // Example: a fixed spawn of a creature prefab with count 3 reads "Name x3
                // (criatura)". Random spawns are appended after a semicolon, and null entries are
                // skipped.
                string spawn = p.m_spawnOnHit ? p.m_spawnOnHit.name + " x" + p.m_spawnCount +
                    (p.m_spawnOnHit.GetComponent<Projectile>() ? " (projétil)" : p.m_spawnOnHit.GetComponent<Character>() ? " (criatura)" : "") : "";
                if (p.m_randomSpawnOnHit != null && p.m_randomSpawnOnHit.Count > 0)
                    spawn += (spawn == "" ? "" : "; ") + "aleatório: " +
                        string.Join("/", p.m_randomSpawnOnHit.Where(delegate(GameObject g) { return g; }).Select(delegate(GameObject g) { return g.name; })) +
                        " x" + p.m_randomSpawnOnHitCount;
                // A projectile with no known firing item shows a dash. The child direction and
                // speed column stays empty when there is no fixed spawn.
                lines.Add("| " + prefab.name + " | " + (owner.TryGetValue(prefab.name, out string w) ? w : "—") +
                    " | " + (p.m_bounce ? "sim, máx " + p.m_maxBounces + ", força " + p.m_bouncePower +
                        ", rugosidade " + p.m_bounceRoughness + ", vel. mín " + p.m_minBounceVel : "não") +
                    " | " + (spawn == "" ? "—" : spawn) +
                    " | " + (p.m_spawnOnHit ? "hemisfério=" + p.m_spawnProjectileHemisphereDir + ", aleatoriedade=" + p.m_spawnProjectileRandomDir +
                        (p.m_spawnProjectileNewVelocity ? ", vel " + p.m_spawnProjectileMinVel + "–" + p.m_spawnProjectileMaxVel : "") +
                        ", herda dano=" + p.m_projectilesInheritHitData + ", divide=" + p.m_divideDamageBetweenProjectiles : "") +
                    " | " + p.m_aoe + " (gravidade " + p.m_gravity + ", ttl " + p.m_ttl + ") |");
            }

            // Bonemass's summoning attacks, component by component.
            lines.Add("");
            lines.Add("## Invocações do Bonemass");
            Humanoid bonemass = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Bonemass").GetComponent<Humanoid>();
            // m_defaultItems is not public, so it is read through AccessTools and cast to a
            // GameObject array.
            foreach (GameObject item in (GameObject[])AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(bonemass))
            {
                GameObject projectile = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
                string detail = "";
                // Items without a projectile still get a line, marked as having none.
                if (projectile)
                {
                    SpawnAbility spawn = projectile.GetComponent<SpawnAbility>();
                    if (spawn) detail = " SpawnAbility: " + string.Join("/", spawn.m_spawnPrefab.Where(delegate(GameObject g) { return g; })
                        .Select(delegate(GameObject g) { return g.name; })) + " " + spawn.m_minToSpawn + "–" + spawn.m_maxToSpawn + " máx " + spawn.m_maxSpawned;
                    Projectile p = projectile.GetComponent<Projectile>();
                    if (p && p.m_spawnOnHit) detail += " spawnOnHit: " + p.m_spawnOnHit.name;
                }
                lines.Add("- " + item.name + " → " + (projectile ? projectile.name : "(sem projétil)") + detail);
            }
            GameObject blob = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Blob");
            if (blob)
            {
                Character c = blob.GetComponent<Character>();
                lines.Add("");
                lines.Add("## Blob");
                // The bool casts turn Unity's component existence test into True or False in the
                // text. Melee attacks, which have no projectile, are written as "melee".
                lines.Add("- vida " + c.m_health + ", facção " + c.m_faction + ", Tameable=" + (bool)blob.GetComponent<Tameable>() +
                    ", CharacterDrop=" + (bool)blob.GetComponent<CharacterDrop>() + ", ataques: " + string.Join(", ",
                    ((GameObject[])AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(blob.GetComponent<Humanoid>())).Select(delegate(GameObject i)
                    { return i.name + "→" + (i.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile ? i.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile.name : "melee"); })));
            }
            // A ready-made tamed creature, as a reference for an allied summon.
            GameObject friendly = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Skeleton_Friendly");
            if (friendly)
            {
                Tameable t = friendly.GetComponent<Tameable>();
                CharacterTimedDestruction timed = friendly.GetComponent<CharacterTimedDestruction>();
                lines.Add("");
                lines.Add("## Skeleton_Friendly (referência de invocação aliada)");
                // Each value falls back to false, 0 or "não" when the matching component is
                // absent.
                lines.Add("- facção " + friendly.GetComponent<Character>().m_faction + ", startsTamed=" + (t && t.m_startsTamed) +
                    ", commandable=" + (t && t.m_commandable) + ", unsummonDistance=" + (t ? t.m_unsummonDistance : 0) +
                    ", logout=" + (t ? t.m_unsummonOnOwnerLogoutSeconds : 0) + ", timed=" + (timed ? timed.m_timeoutMin + "–" + timed.m_timeoutMax : "não") +
                    ", drops=" + (bool)friendly.GetComponent<CharacterDrop>());
            }
            // Writes the report into an evidence folder that sits beside the directory holding the
            // preset's LabOverride file.
            string path = Path.Combine(Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "..", "evidence", "blob-bomb-native-inspection.md");
            File.WriteAllLines(path, lines);
            Plugin.instance.InfoLog("BLOB_BOMB_INSPECTION " + Path.GetFullPath(path));
        }

        /// <summary>
        /// Yields one frame at a time until the condition holds or the timeout passes. It does not
        /// say which happened, so callers test the condition again afterwards.
        /// </summary>
        static IEnumerator WaitFor(Func<bool> done, float seconds)
        {
            float end = Time.time + seconds;
            while (!done() && Time.time < end) yield return null;
        }

        static void KillSlimes()
        {
            // Iterates a snapshot, because each destroy runs OnDestroy and removes that slime from
            // the set. Ownership is claimed before the networked destroy so that this client
            // performs it.
            foreach (BlobBombSlime slime in BlobBombSlime.All.ToArray())
                if (slime && slime.Valid && ZNetScene.instance)
                {
                    slime.GetComponent<ZNetView>().ClaimOwnership();
                    ZNetScene.instance.Destroy(slime.gameObject);
                }
        }

        /// <summary>
        /// Accessor for Projectile's private bounce counter. The scenarios use it to watch how many
        /// times a shell or fragment has bounced.
        /// </summary>
        static readonly AccessTools.FieldRef<Projectile, int> BounceCount = AccessTools.FieldRefAccess<Projectile, int>("m_bounceCount");

        internal static IEnumerator Run(Player p)
        {
            // Let the player finish materialising before measuring or casting.
            float deadline = Time.time + 10f;
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline) yield return null;

            // The report is written before anything else. An exception here ends the run before
            // the deck is built.
            Inspect();
            Check(true, "native inspection written");
            Check(BlobBomb.Ready, "registered");
            GameObject bomb = Jotunn.Managers.PrefabManager.Instance.GetPrefab("RenteNix_BlobBombRune");
            Check(bomb && RuneHotbar.Supported(bomb.GetComponent<ItemDrop>().m_itemData), "hotbar support");
            Check(RuneBag.Accepts(bomb.GetComponent<ItemDrop>().m_itemData), "rune bag accepts by default");
            foreach (string prefabName in new[] { "RenteNix_BlobBombProjectile", "RenteNix_BlobBombFragment", "RenteNix_BlobBombSlime" })
                Check(ZNetScene.instance.GetPrefab(prefabName) && ZNetScene.instance.GetPrefab(prefabName).GetComponent<ZNetView>(), "networked prefab registered " + prefabName);
            GameObject slimePrefab = ZNetScene.instance.GetPrefab("RenteNix_BlobBombSlime");
            // Checked on the prefab itself. The CharacterDrop search includes inactive children.
            Check(slimePrefab.GetComponent<Tameable>().m_startsTamed && slimePrefab.GetComponent<Character>().m_faction == Character.Faction.Players &&
                  !slimePrefab.GetComponentInChildren<CharacterDrop>(true), "slime prefab: tamed, player faction, no loot");
            Projectile projectile = ZNetScene.instance.GetPrefab("RenteNix_BlobBombProjectile").GetComponent<Projectile>();
            // Ensures the cloned projectile has an empty fixed spawn and an empty hit-effect list,
            // so impacts create nothing from them.
            Check(!projectile.m_spawnOnHit && projectile.m_hitEffects.m_effectPrefabs.Length == 0,
                "native Blob spawn removed from cloned projectile");
            foreach (string stage in new[] { "BlobBombLaunch", "BlobBombProjectile", "BlobBombExplosion",
                         "BlobBombFragment", "BlobBombFragmentExplosion", "BlobBombSummon" })
            {
                // Passes when graphics are off or when the preset declines the stage. A stage that
                // is accepted while graphics are on fails the check.
                bool accepted = PresetVfx.CombustionPreset.Play(p.transform.position, stage);
                Check(!NetworkMagic.Graphics || !accepted, "effect stage accepted with default " + stage);
            }

            TestArea.Reset(p.transform.position, 100f);
            KillSlimes();
            // A deck to land on, floating above the spawn mesh: the tests measure the exact burst
            // sphere, so the floor must be flat and well clear of the terrain.
            Vector3 forward = Vector3.ProjectOnPlane(p.GetLookDir(), Vector3.up).normalized;
            // Looking straight up or down leaves a near-zero horizontal vector. World forward is
            // used then, so the test points stay defined.
            if (forward.sqrMagnitude < 0.1f) forward = Vector3.forward;
            GameObject platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.name = "BlobBomb_TestPlatform";
            // The cube is placed on the terrain layer so impacts on it count as ground.
            platform.layer = LayerMask.NameToLayer("terrain");
            Vector3 deck = p.transform.position + Vector3.up * 80f;
            // The 1 m thick cube is lowered by half its height, so its top face lies exactly at
            // deck, 80 m above the player. At 60 by 60 m it holds the test points, the farthest
            // about 16 m out.
            platform.transform.position = deck - Vector3.up * 0.5f;
            platform.transform.localScale = new Vector3(60f, 1f, 60f);
            try
            {
                // Low fixed fragment speeds and a cap of 6 make the counts below predictable: both
                // ground fragments fit under the cap.
                BlobBomb.FragmentMinSpeed.Value = 3f;
                BlobBomb.FragmentMaxSpeed.Value = 4f;
                BlobBomb.MaxSlimes.Value = 6;

                // 1. The shell explodes on a direct hit, before the ground.
                Character enemy = TestArea.Spawn(deck + forward * 6f + Vector3.up * 0.2f, summoned: false, passive: true);
                // The short pause lets the spawned enemy settle before the shell is aimed at its
                // center.
                yield return new WaitForSeconds(0.5f);
                // Counters are captured before each cast, and the checks compare differences
                // rather than absolute values, because earlier steps have already raised them.
                int before = BlobBomb.Explosions, beforeFragment = BlobBomb.FragmentExplosions, beforeSummon = BlobBomb.Summons;
                // Dropped straight down from 4 m above the enemy's center, so it meets the enemy
                // before the deck.
                Projectile shell = BlobBomb.Launch(p, enemy.GetCenterPoint() + Vector3.up * 4f, Vector3.down);
                Check(Mathf.Approximately(shell.m_rayRadius, BlobBomb.BombCollisionRadius.Value), "bomb collision radius from F1");
                // Waits up to 3 s for the burst, then 0.3 s more, so any fragments or summons
                // would already exist when checked.
                yield return WaitFor(delegate { return BlobBomb.Explosions > before; }, 3f);
                yield return new WaitForSeconds(0.3f);
                Check(BlobBomb.Explosions == before + 1, "bomb hits the enemy directly");
                Check(enemy.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Poison")), "direct hit applies native poison");
                // Fragments are found as live BlobBombShell components whose Fragment flag is set.
                Check(!UnityEngine.Object.FindObjectsByType<BlobBombShell>(FindObjectsSortMode.None).Any(delegate(BlobBombShell f) { return f.Fragment; }) && BlobBomb.Summons == beforeSummon,
                    "direct hit: no split, no slimes");

                // A fragment that hits a creature: same burst and status effect, no fragments, no slime.
                Character other = TestArea.Spawn(deck - forward * 6f + Vector3.up * 0.2f, summoned: false, passive: true);
                yield return new WaitForSeconds(0.3f);
                beforeFragment = BlobBomb.FragmentExplosions;
                // The fragment is built straight from its prefab with a downward velocity of 10
                // m/s, not produced by a split. This tests the fragment's own hit handling on its
                // own.
                UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("RenteNix_BlobBombFragment"),
                        other.GetCenterPoint() + Vector3.up * 3f, Quaternion.identity)
                    .GetComponent<Projectile>().Setup(p, Vector3.down * 10f, -1f, null, null, null);
                yield return WaitFor(delegate { return BlobBomb.FragmentExplosions > beforeFragment; }, 3f);
                Check(BlobBomb.FragmentExplosions == beforeFragment + 1 && other.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Poison")),
                    "fragment direct hit applies poison");
                Check(BlobBomb.Summons == beforeSummon, "fragment that hits a creature summons nothing");

                // 2. Ground impact: one explosion, two fragments, no extra bounces, one slime each.
                Vector3 impactPoint = deck + forward * 14f + Vector3.right * 8f;
                before = BlobBomb.Explosions;
                beforeFragment = BlobBomb.FragmentExplosions;
                // Dropped 3 m above a point about 16 m out and away from both spawned creatures,
                // so it strikes the deck.
                shell = BlobBomb.Launch(p, impactPoint + Vector3.up * 3f, Vector3.down);
                yield return WaitFor(delegate { return BlobBomb.Explosions > before; }, 3f);
                // Snapshot taken right after the burst. Fragments destroyed later compare as null
                // and are skipped by the loop below.
                List<Projectile> frags = UnityEngine.Object.FindObjectsByType<BlobBombShell>(FindObjectsSortMode.None).Where(delegate(BlobBombShell f) { return f.Fragment; }).Select(delegate(BlobBombShell f) { return f.GetComponent<Projectile>(); }).ToList();
                Check(BlobBomb.Explosions == before + 1 && frags.Count == 2,
                    "ground hit splits into FragmentCount fragments (" + frags.Count + ")");
                int maxBounce = 0;
                float until = Time.time + 8f;
                // Samples the highest bounce count every frame until both fragments have burst or
                // 8 s pass.
                while (Time.time < until && BlobBomb.FragmentExplosions < beforeFragment + 2)
                {
                    foreach (Projectile f in frags)
                        if (f) maxBounce = Mathf.Max(maxBounce, BounceCount(f));
                    yield return null;
                }
                Check(BlobBomb.FragmentExplosions == beforeFragment + 2 && maxBounce == 0,
                    "fragments land without extra bounces (" + maxBounce + ")");
                Check(BlobBomb.Summons == beforeSummon + 2,
                    "each fragment that lands becomes one slime");
                yield return new WaitForSeconds(0.5f);
                // Read 0.5 s after the summons, which leaves time for the owner's throttled pass
                // to stamp birth and deadline.
                List<BlobBombSlime> slimes = BlobBomb.ActiveSlimes(p.GetPlayerID());
                Check(slimes.Count == 2, "two active slimes for the caster");
                foreach (BlobBombSlime s in slimes)
                {
                    Component c = s;
                    Character slimeCharacter = c.GetComponent<Character>();
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    // An ally here is tamed, not an enemy of the caster, and still an enemy of the
                    // passive test creature.
                    Check(slimeCharacter.IsTamed() && !BaseAI.IsEnemy(p, slimeCharacter) && BaseAI.IsEnemy(slimeCharacter, enemy),
                        "slime is an ally and hostile to monsters");
                    Check(Mathf.Abs(slimeCharacter.GetMaxHealth() - BlobBomb.SlimeHealth.Value) < 0.01f, "slime health from F1");
                    Check(ai && ai.GetFollowTarget() == p.gameObject, "slime follows the caster");
                }

                // 3. A slime's hit takes its damage from the config.
                HitData hit = new HitData { m_point = enemy.GetCenterPoint() };
                // The 999 blunt is expected to be replaced during Damage. After the call, the same
                // HitData must hold SlimeBlunt and SlimePoison.
                hit.m_damage.m_blunt = 999f;
                hit.SetAttacker(slimes[0].GetComponent<Character>());
                enemy.Damage(hit);
                Check(Mathf.Approximately(hit.m_damage.m_blunt, BlobBomb.SlimeBlunt.Value) &&
                      Mathf.Approximately(hit.m_damage.m_poison, BlobBomb.SlimePoison.Value), "slime hit uses SlimeBlunt/SlimePoison");

                // 4. Slime cap: one more summon, 4m behind the player, is refused.
                BlobBomb.MaxSlimes.Value = 2;
                // Two slimes are already out and the cap is now 2, so this summon must add
                // nothing.
                BlobBomb.Summon(p, deck + forward * -4f);
                yield return new WaitForSeconds(0.5f);
                Check(BlobBomb.ActiveSlimes(p.GetPlayerID()).Count == 2, "MaxSlimes caps active summons");

                // 5. Expiry: a slime past its deadline is damaged away by its owner's tick.
                BlobBombSlime last = BlobBomb.ActiveSlimes(p.GetPlayerID()).Last();
                // Backdates the deadline by one tick, so the owner's next pass, at most 0.5 s
                // away, sees now >= Until and calls Expire.
                last.GetComponent<ZNetView>().GetZDO().Set("AncientRunes.blob.until", ZNet.instance.GetTime().Ticks - 1);
                yield return WaitFor(delegate { return !last || last.GetComponent<Character>().IsDead(); }, 3f);
                Check(!last || last.GetComponent<Character>().IsDead(), "slime expires after SlimeDuration");
                // Clears the remaining slime so the bounce scenario starts with no summons.
                KillSlimes();
                yield return new WaitForSeconds(0.3f);

                // 6. BombBounces: a slow graze bounces at most BombBounces times before it bursts.
                TestArea.Reset(deck, 50f);
                yield return new WaitForSeconds(0.3f);
                // Allows one bounce and no fragments, so the single burst must follow exactly one
                // bounce and create nothing more.
                BlobBomb.BombBounces.Value = 1;
                BlobBomb.FragmentCount.Value = 0;
                before = BlobBomb.Explosions;
                int beforeSummonBounce = BlobBomb.Summons;
                // Launched 8 m behind the deck center and 3 m up, along a 45° downward diagonal,
                // so it meets the deck at a glancing angle.
                shell = BlobBomb.Launch(p, deck - forward * 8f + Vector3.up * 3f, (forward - Vector3.up).normalized);
                int bombBounce = 0;
                until = Time.time + 6f;
                while (Time.time < until && BlobBomb.Explosions == before)
                {
                    if (shell) bombBounce = Mathf.Max(bombBounce, BounceCount(shell));
                    yield return null;
                }
                Check(BlobBomb.Explosions == before + 1 && bombBounce == 1, "bomb bounces BombBounces times then explodes (" + bombBounce + ")");
                yield return new WaitForSeconds(0.3f);
                // No fragments and no summons after the burst.
                Check(!UnityEngine.Object.FindObjectsByType<BlobBombShell>(FindObjectsSortMode.None).Any(delegate(BlobBombShell s) { return s.Fragment; }) && BlobBomb.Summons == beforeSummonBounce,
                    "FragmentCount=0: only the explosion");

                // 7. Cast budget: stamina and cooldown like the other runes.
                BlobBomb.NextCast = 0f;
                p.AddStamina(500f);
                float stamina = p.GetStamina();
                int casts = BlobBomb.CastCount;
                Check(BlobBomb.TryCast(p), "cast from rune");
                // A second cast in the same frame must be refused by the cooldown.
                Check(!BlobBomb.TryCast(p), "cooldown blocks immediate recast");
                Check(BlobBomb.CastCount == casts + 1 && p.GetStamina() < stamina, "stamina spent once");
                // Keeps the scene for 4 s after the last cast, before cleanup runs.
                yield return new WaitForSeconds(4f);
            }
            finally
            {
                // Runs after success or after a thrown Check. It removes the slimes, the deck and
                // whatever remains in a 150 m area around the player.
                KillSlimes();
                UnityEngine.Object.Destroy(platform);
                TestArea.Reset(p.transform.position, 150f);
            }
        }
    }
}
