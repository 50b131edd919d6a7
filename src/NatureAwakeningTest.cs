/*
 * Drives an in-game coroutine that runs every check of the nature-awakening rune in order, and
 * aborts on the first failure. It lays a temporary platform 80 m above the player and spawns
 * rocks, trees, ore, fires and tar on it. Each object is resolved to a creature choice, some are
 * awakened, and their expiry is forced to see what comes back. It then edits the lab rule file and
 * restores it, checks stamina cost and cooldown, and searches the world for deep water to test the
 * serpent. Checks throw through the final cleanup block, so allegiance forcing, cooldown, spawned
 * objects and the player position are always put back.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using RenteNix.Test.PresetVfx;

namespace RenteNix.Test
{
    internal static class NatureAwakeningTest
    {
        /// <summary>
        /// Throws on failure so the calling coroutine stops at once. Passes are logged with a fixed
        /// prefix, and failures carry one in the exception message, so a log scan can tell the two
        /// apart.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            if (!ok) throw new System.Exception("NATURE_AWAKENING_FAIL " + what);
            Plugin.instance.InfoLog("NATURE_AWAKENING_PASS " + what);
        }

        /// <summary>
        /// Ends on whichever comes first, the condition or the timeout, and does not say which.
        /// Callers therefore assert the condition again afterwards. With done already true it
        /// finishes without yielding a frame.
        /// </summary>
        private static IEnumerator WaitFor(System.Func<bool> done, float seconds)
        {
            float end = Time.time + seconds;
            while (!done() && Time.time < end) yield return null;
        }

        /// <summary>
        /// Sets the rigidbody position and clears its velocity as well as the transform. Without
        /// this, physics could carry the player on with leftover motion after the teleport.
        /// </summary>
        private static void Place(Player p, Vector3 at)
        {
            p.transform.position = at;
            var body = p.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Objects with synced initial scale get their scale through the network view. All others
        /// only get their local transform scaled.
        /// </summary>
        private static GameObject Spawn(string prefab, Vector3 at, float scale)
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            var view = go.GetComponent<ZNetView>();
            if (view.m_syncInitialScale) view.SetLocalScale(Vector3.one * scale);
            else go.transform.localScale = Vector3.one * scale;
            return go;
        }

        /// <summary>
        /// Returns the first valid networked object of that prefab strictly within the radius, or
        /// null when there is none. The order is unsorted, so it suits presence checks rather than
        /// picking the nearest.
        /// </summary>
        private static GameObject Near(string prefab, Vector3 at, float radius)
        {
            return Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v && v.IsValid() && Utils.GetPrefabName(v.gameObject) == prefab
                            && Vector3.Distance(v.transform.position, at) < radius)
                .Select(v => v.gameObject).FirstOrDefault();
        }

        /// <summary>
        /// Counts every item drop within 8 m, whoever dropped it. Callers take a count before and
        /// after an event and compare the two.
        /// </summary>
        private static int Drops(Vector3 at)
        {
            return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(d => d && Vector3.Distance(d.transform.position, at) < 8f);
        }

        /// <summary>
        /// Copies the set to an array first, because destroying creatures while iterating the live
        /// collection could change it. Each creature is claimed before the networked destroy.
        /// </summary>
        private static void Clean()
        {
            foreach (var c in AwakenedCreature.All.ToArray())
                if (c && ZNetScene.instance && c.GetComponent<ZNetView>().IsValid())
                {
                    c.GetComponent<ZNetView>().ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
        }

        /// <summary>
        /// Silently ignores null, destroyed or already invalid objects, so it can be called on
        /// things that may have vanished already.
        /// </summary>
        private static void Remove(GameObject go)
        {
            if (go && ZNetScene.instance && go.GetComponent<ZNetView>().IsValid())
            {
                go.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
        }

        /// <summary>
        /// Takes four screenshots of the serpent, two looks times two camera sides, into an
        /// evidence folder beside the game root. The game camera is disabled so it does not move
        /// the main camera back each frame. The finally block re-enables it even when the serpent
        /// disappears and the loop breaks early.
        /// </summary>
        private static IEnumerator Capture(Character serpent)
        {
            var folder = Path.Combine(Directory.GetParent(Paths.GameRootPath).FullName, "evidence");
            var camera = Camera.main;
            var gameCamera = GameCamera.instance;
            if (gameCamera) gameCamera.enabled = false;
            try
            {
                // Each pass applies look 0 or 1 to the serpent. After both passes the creature is
                // set back to the normal water look.
                for (var look = 0; look < 2; look++)
                {
                    NatureAwakening.Watery(serpent.gameObject, look);
                    var sea = ZoneSystem.instance.m_waterLevel;
                    foreach (var side in new[] { new Vector3(5f, 0f, 5f), new Vector3(-7f, 0f, 2f) })
                    {
                        if (!serpent) yield break;
                        var center = serpent.GetCenterPoint();
                        // The first side puts the camera 5 m off in x and z at a fixed 3.5 m above
                        // sea level. The second side is simply 7 m back in x and 2 m in z from the
                        // serpent's centre, at the centre's height.
                        camera.transform.position = side.x > 0 ? new Vector3(center.x + side.x, sea + 3.5f, center.z + side.z) : center + side;
                        camera.transform.LookAt(center);
                        Plugin.instance.InfoLog("NATURE_AWAKENING_CAPTURE serpent y="
                            + serpent.transform.position.y.ToString("0.0") + " sea=" + sea + " swimming="
                            + serpent.IsSwimming());
                        // The pause lets the new look and camera pose settle before the shot.
                        yield return new WaitForSeconds(0.6f);
                        var image = Path.Combine(folder, "water-serpent-look" + look + "-"
                            + (side.x > 0 ? "a" : "b") + ".png");
                        ScreenCapture.CaptureScreenshot(image);
                        // The screenshot is written at the end of the frame, so one frame passes
                        // before the path is logged.
                        yield return null;
                        Plugin.instance.InfoLog("NATURE_AWAKENING_CAPTURE " + image);
                    }
                }
                NatureAwakening.Watery(serpent.gameObject, NatureAwakening.WaterLook);
            }
            finally
            {
                if (gameCamera) gameCamera.enabled = true;
            }
        }

        internal static IEnumerator Run(Player p)
        {
            // Waits up to 10 s for the player to leave any attack, seat, cutscene or teleport
            // before moving them around.
            var deadline = Time.time + 10f;
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < deadline) yield return null;

            Check(NatureAwakening.Ready, "registered");

            // Falls back to the Jotunn prefab registry when the scene does not know the rune
            // prefab.
            var item = ZNetScene.instance.GetPrefab("RenteNix_NatureAwakeningRune")
                       ?? PrefabManager.Instance.GetPrefab("RenteNix_NatureAwakeningRune");
            Check(item && RuneHotbar.Supported(item.GetComponent<ItemDrop>().m_itemData)
                  && RuneBag.Accepts(item.GetComponent<ItemDrop>().m_itemData),
                "rune item, hotbar and bag support");

            // Every awakened clone must be a character with the awakening component, have no drop
            // table even on inactive children, and sync its spawn scale.
            foreach (var name in NatureAwakening.Creatures)
            {
                var clone = ZNetScene.instance.GetPrefab("RenteNix_Awakened_" + name);
                Check(clone && clone.GetComponent<Character>() && clone.GetComponent<AwakenedCreature>()
                      && !clone.GetComponentInChildren<CharacterDrop>(true)
                      && clone.GetComponent<ZNetView>().m_syncInitialScale,
                    "clone " + name + " without loot and with synced scale");
            }

            foreach (var preset in new[] { "NatureAwakeningAwaken", "NatureAwakeningReturn" })
            {
                // With graphics on, Play must report that no custom preset played (the stage keeps
                // its default effect), and no custom preset may be selected.
                var played = CombustionPreset.Play(p.transform.position, preset);
                Check(!NetworkMagic.Graphics || !played, "effect stage accepted with default " + preset);
                Check(!CombustionPreset.HasCustom(preset), "default selection " + preset);
            }

            var start = p.transform.position;
            // The same reset runs again in the cleanup block, so the 150 m area is cleared both
            // before and after the test.
            TestArea.Reset(start, 150f);
            Clean();

            var platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.name = "NatureAwakening_TestPlatform";
            platform.layer = LayerMask.NameToLayer("terrain");
            // The 1 m thick cube is centred 0.5 m below the deck point, so its top face lies
            // exactly at deck height, 80 m above the start. At 80 by 80 m it carries every spawn
            // below, which lie within 26 m of the centre.
            var deck = start + Vector3.up * 80f;
            platform.transform.position = deck - Vector3.up * 0.5f;
            platform.transform.localScale = new Vector3(80f, 1f, 80f);

            // Held null outside this test. The test sets it to true or false before each awakening
            // to pin the allegiance it then asserts.
            NatureAwakening.ForceAlly = null;
            GameObject raft = null;
            try
            {
                // One frame lets the platform collider exist before anything is spawned on it.
                yield return null;
                // The biome is sampled at the deck, and the tree creature checks below only apply
                // in three of them.
                var biome = WorldGenerator.instance.GetBiome(deck);
                Plugin.instance.InfoLog("NATURE_AWAKENING_TEST biome=" + biome);

                var smallRock = Spawn("Rock_4", deck + Vector3.forward * 6f, 1f);
                var bigRock = Spawn("Rock_7_meadows", deck + Vector3.forward * 12f, 2f);
                var bush = Spawn("Beech_small1", deck + Vector3.right * 8f, 1f);
                var pine = Spawn("Pinetree_01", deck - Vector3.right * 14f, 1.5f);
                var ore = Spawn("MineRock_Tin", deck - Vector3.forward * 10f, 1f);
                yield return null;

                var chosenSmall = NatureAwakening.Resolve(smallRock, smallRock.transform.position);
                var chosenBig = NatureAwakening.Resolve(bigRock, bigRock.transform.position);
                Check(chosenSmall != null && chosenBig != null
                      && chosenSmall.Creature == "StoneGolem" && chosenBig.Creature == "StoneGolem",
                    "rocks wake as Stone Golem");
                Plugin.instance.InfoLog("NATURE_AWAKENING_TEST smallRock h=" + chosenSmall.Height
                    + " scale=" + chosenSmall.Scale + " hp=" + chosenSmall.Health
                    + " bigRock h=" + chosenBig.Height + " scale=" + chosenBig.Scale
                    + " hp=" + chosenBig.Health);
                // A 1x Rock_4 against a 2x Rock_7_meadows must give strictly smaller height, scale
                // and health.
                Check(chosenSmall.Height < chosenBig.Height && chosenSmall.Scale < chosenBig.Scale
                      && chosenSmall.Health < chosenBig.Health,
                    "bigger rock, bigger and tougher golem");
                // Both ends of the range allow 0.01 of float slack. The rule itself must read
                // exactly 100 and 200 so the later file edit is a real change.
                Check(chosenSmall.Rule.Id == "rocks"
                      && chosenSmall.Health >= chosenSmall.Rule.MinHealth - 0.01f
                      && chosenBig.Health <= chosenSmall.Rule.MaxHealth + 0.01f
                      && chosenSmall.Rule.MinHealth == 100f && chosenSmall.Rule.MaxHealth == 200f,
                    "golem health inside the rule range 100..200 (" + chosenSmall.Health.ToString("0")
                    + ".." + chosenBig.Health.ToString("0") + ")");

                var chosenBush = NatureAwakening.Resolve(bush, bush.transform.position);
                var chosenPine = NatureAwakening.Resolve(pine, pine.transform.position);
                if (biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest
                    || biome == Heightmap.Biome.Plains)
                {
                    Check(chosenBush != null && chosenBush.Creature == "Greyling",
                        "young beech wakes as a Greyling (h=" + (chosenBush != null ? chosenBush.Height : 0f).ToString("0.0") + ")");
                    Check(chosenPine != null && chosenPine.Creature == "Greydwarf_Elite",
                        "tall pine wakes as a Greydwarf Brute (h=" + (chosenPine != null ? chosenPine.Height : 0f).ToString("0.0") + ")");
                }
                Check(NatureAwakening.Resolve(ore, ore.transform.position) == null, "ore deposits are never awakened");

                // Picks a point 4 m to the side of and 1 m above the pine base. The gap is the
                // shortest distance from that point to the surface of any solid collider. With no
                // solid colliders it stays 0 and the check fails.
                var aside = pine.transform.position + Vector3.right * 4f + Vector3.up;
                var gap = pine.GetComponentsInChildren<Collider>()
                    .Where(x => !x.isTrigger).Select(x => Vector3.Distance(NatureAwakening.Surface(x, aside), aside)).DefaultIfEmpty(0f).Min();
                Check(gap > 3f, "standing 4 m from a tall tree does not count as touching it (gap "
                    + gap.ToString("0.0") + " m)");
                Remove(ore);
                Remove(pine);

                NatureAwakening.ForceAlly = true;
                // The position and scale are read now because awakening removes the rock.
                var rockPos = bigRock.transform.position;
                var rockScale = bigRock.transform.localScale;
                var golem = NatureAwakening.Awaken(p, chosenBig);
                Check(golem, "golem awakened");
                yield return null;
                yield return null;
                Check(!bigRock, "the rock is gone while awake");
                var golemComp = golem.GetComponent<AwakenedCreature>();
                var golemView = golem.GetComponent<ZNetView>();
                // With allegiance forced to ally, the golem must be tamed, flagged as ally, and
                // not an enemy of the player.
                Check(golem.IsTamed() && golemComp.Ally && !BaseAI.IsEnemy(golem, p),
                    "ally roll: tamed, never an enemy of the player");
                Check(Mathf.Abs(golem.GetMaxHealth() - chosenBig.Health) < 1f
                      && Mathf.Abs(golem.transform.localScale.y - chosenBig.Scale) < 0.01f,
                    "health and size from the rock (" + golem.GetMaxHealth().ToString("0") + ", "
                    + golem.transform.localScale.y.ToString("0.00") + ")");
                // The creature must store the stable hash of the rock's prefab name so it can
                // bring that prefab back later.
                Check(golemComp.ObjectHash == StringExtensionMethods.GetStableHashCode("Rock_7_meadows"),
                    "object stored in the creature ZDO");

                // Moving far from the rock does not carry it along: it comes
                // back where the creature stands
                var stepped = rockPos + Vector3.right * 6f;
                // The golem and its rigidbody are moved 6 m to the side of the old rock spot, to
                // show the rock returns where the creature is, not where it was.
                golem.transform.position = stepped + Vector3.up * 0.3f;
                var golemBody = golem.GetComponent<Rigidbody>();
                if (golemBody)
                {
                    golemBody.position = golem.transform.position;
                    golemBody.velocity = Vector3.zero;
                }
                yield return null;
                var lastAt = golem.transform.position;
                // Sets the stored end time one tick before the current network time, so the awake
                // period is already over. The test then waits up to 3 s for the creature to go.
                golemView.GetZDO().Set("AncientRunes.awaken.until", ZNet.instance.GetTime().Ticks - 1L);
                yield return WaitFor(() => !golem, 3f);
                yield return null;
                // Takes the Rock_7_meadows nearest the golem's last position, among all loaded
                // ones.
                var back = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .Where(v => v && v.IsValid() && Utils.GetPrefabName(v.gameObject) == "Rock_7_meadows")
                    .Select(v => v.gameObject).OrderBy(g => Vector3.Distance(g.transform.position, lastAt)).FirstOrDefault();
                // Only horizontal distance is measured, since the returned rock may sit at a
                // different height. If no rock is found, 99 is used so the check fails.
                var backDistance = back ? Vector2.Distance(new Vector2(back.transform.position.x, back.transform.position.z),
                    new Vector2(lastAt.x, lastAt.z)) : 99f;
                // Also requires no rock within 0.2 m of the original spot, and a scale within 0.01
                // of the original.
                Check(!golem && back && backDistance < 1.5f && !Near("Rock_7_meadows", rockPos, 0.2f)
                      && Vector3.Distance(back.transform.localScale, rockScale) < 0.01f,
                    "when Duration ends it turns back into the same rock, where the creature stands, same size (off by "
                    + backDistance.ToString("0.00") + " m)");

                // hostile roll
                NatureAwakening.ForceAlly = false;
                // Drops near the bush are counted before awakening, so existing items do not count
                // against the creature.
                var drops = Drops(bush.transform.position);
                var bushPos = bush.transform.position;
                var greyling = NatureAwakening.Awaken(p, NatureAwakening.Resolve(bush, bushPos));
                Check(greyling, "bush awakened");
                yield return null;
                yield return null;
                Check(!greyling.IsTamed() && BaseAI.IsEnemy(greyling, p), "hostile roll: an enemy of the player");
                // A 99999 damage hit kills the greyling before its time ends.
                var blow = new HitData { m_point = greyling.GetCenterPoint() };
                blow.m_damage.m_damage = 99999f;
                greyling.Damage(blow);
                yield return WaitFor(() => !greyling, 5f);
                // The extra half second gives any drop time to spawn before the count is compared.
                yield return new WaitForSeconds(0.5f);
                Check(!greyling && !Near("Beech_small1", bushPos, 0.5f), "dying before the time ends: the object is gone");
                Check(Drops(bushPos) == drops, "awakened creatures drop nothing");

                // a campfire consumed by the awakening does not come back
                var firepit = Spawn("fire_pit", deck - Vector3.forward * 6f, 1f);
                yield return null;
                // With fuel set to 0 the fire counts as unlit and must resolve to nothing. Setting
                // fuel to 5 then makes it count as burning. The 0.2 s waits let the change take
                // effect.
                firepit.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
                yield return new WaitForSeconds(0.2f);
                Check(NatureAwakening.Resolve(firepit, firepit.transform.position) == null,
                    "an unlit campfire does nothing");
                firepit.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 5f);
                yield return new WaitForSeconds(0.2f);
                var surtlingRule = NatureAwakening.Resolve(firepit, firepit.transform.position);
                Check(surtlingRule != null && surtlingRule.Creature == "Surtling",
                    "a burning campfire wakes a Surtling");
                foreach (var kind in new[] { "hearth", "bonfire" })
                {
                    // The hearth goes 5 m to one side and the bonfire 5 m to the other. Each must
                    // match a rule named after itself and get exactly that rule's minimum scale.
                    var fuel = Spawn(kind, deck - Vector3.forward * 6f + Vector3.right * (kind == "hearth" ? -5 : 5), 1f);
                    yield return null;
                    fuel.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 5f);
                    yield return new WaitForSeconds(0.2f);
                    var hit = NatureAwakening.Resolve(fuel, fuel.transform.position);
                    Check(hit != null && hit.Creature == "Surtling" && hit.Rule.Id == kind
                          && Mathf.Abs(hit.Scale - hit.Rule.MinScale) < 0.01f,
                        "a burning " + kind + " wakes a Surtling of its own size ("
                        + (hit != null ? hit.Scale : 0f).ToString("0.00") + "x)");
                    Remove(fuel);
                }
                var firePos = firepit.transform.position;
                var surtling = NatureAwakening.Awaken(p, surtlingRule);
                yield return null;
                yield return null;
                // Two frames after awakening, the fire pit must already be gone.
                Check(surtling && !firepit, "the campfire is consumed");
                surtling.GetComponent<ZNetView>().GetZDO().Set("AncientRunes.awaken.until", ZNet.instance.GetTime().Ticks - 1L);
                yield return WaitFor(() => !surtling, 3f);
                yield return null;
                Check(!surtling && !Near("fire_pit", firePos, 0.5f),
                    "the Surtling fades out and the campfire does not come back");

                var tar = Spawn("TarLiquid", deck - Vector3.right * 6f, 1f);
                yield return null;
                var lump = NatureAwakening.Resolve(tar, tar.transform.position);
                Check(lump != null && lump.Creature == "BlobTar", "tar wakes a Growth");
                var growth = NatureAwakening.Awaken(p, lump);
                yield return null;
                // Unlike rocks and fires, the tar object must still exist after a Growth rises
                // from it.
                Check(growth && tar, "the tar pit stays");
                growth.GetComponent<ZNetView>().GetZDO().Set("AncientRunes.awaken.until", ZNet.instance.GetTime().Ticks - 1L);
                yield return WaitFor(() => !growth, 3f);
                Check(!growth && tar, "the Growth sinks back, nothing else spawns");
                Remove(tar);

                // data layer: edit the lab file, the next rock reads it
                var rulesPath = AwakeningRules.LabPath;
                Check(rulesPath != null && File.Exists(rulesPath), "lab rule file present");
                // The original text is kept so the cleanup block can restore it even if a check in
                // between throws.
                var original = File.ReadAllText(rulesPath);
                try
                {
                    var doc = JObject.Parse(original);
                    var rockRule = doc["rules"].First(r => (string)r["id"] == "rocks");
                    // Min and max health are both set to 300, so any rock must resolve to exactly
                    // 300. A damage of 2 should turn a 10 blunt hit into 20, and a speed of 1.5
                    // scales run and walk speed.
                    rockRule["minHealth"] = 300;
                    rockRule["maxHealth"] = 300;
                    rockRule["damage"] = 2d;
                    rockRule["speed"] = 1.5;
                    File.WriteAllText(rulesPath, doc.ToString());
                    // The write times are set 2, 4 and 6 s ahead for the three rewrites. This
                    // gives each rewrite a distinct, later timestamp than the one before.
                    File.SetLastWriteTimeUtc(rulesPath, System.DateTime.UtcNow.AddSeconds(2));

                    var another = Spawn("Rock_4", deck + Vector3.right * 14f, 1f);
                    yield return null;
                    var fresh = NatureAwakening.Resolve(another, another.transform.position);
                    Check(fresh != null && Mathf.Abs(fresh.Health - 300f) < 0.01f,
                        "edited rule read live (health 300)");
                    NatureAwakening.ForceAlly = false;
                    var stone = NatureAwakening.Awaken(p, fresh);
                    yield return null;
                    yield return null;
                    // The unmodified clone prefab is the baseline. The stone's run and walk speeds
                    // must be exactly 1.5 times the prefab's.
                    var baseGolem = ZNetScene.instance.GetPrefab("RenteNix_Awakened_StoneGolem").GetComponent<Character>();
                    Check(Mathf.Abs(stone.m_runSpeed - baseGolem.m_runSpeed * 1.5f) < 0.01f
                          && Mathf.Abs(stone.m_walkSpeed - baseGolem.m_walkSpeed * 1.5f) < 0.01f,
                        "speed multiplier applied (" + stone.m_runSpeed.ToString("0.00") + ")");

                    var target = TestArea.Spawn(deck + Vector3.right * 18f + Vector3.up * 0.2f, false, true);
                    // the creature's own hit is multiplied by the creature's rule
                    var scaled = new HitData { m_point = target.GetCenterPoint() };
                    scaled.m_damage.m_blunt = 10f;
                    scaled.SetAttacker(stone);
                    target.Damage(scaled);
                    // The hit object is changed in place during Damage, so its blunt value
                    // afterwards shows the multiplier: 10 times 2 gives 20.
                    Check(Mathf.Abs(scaled.m_damage.m_blunt - 20f) < 0.01f,
                        "damage multiplier applied to hits dealt by the creature (" + scaled.m_damage.m_blunt + ")");
                    // The same hit from the player must stay at 10, proving only the creature's
                    // own hits are scaled.
                    var playerHit = new HitData { m_point = target.GetCenterPoint() };
                    playerHit.m_damage.m_blunt = 10f;
                    playerHit.SetAttacker(p);
                    target.Damage(playerHit);
                    Check(Mathf.Abs(playerHit.m_damage.m_blunt - 10f) < 0.01f, "other attackers unchanged");

                    // a broken file keeps the last valid rules
                    File.WriteAllText(rulesPath, "{ broken");
                    File.SetLastWriteTimeUtc(rulesPath, System.DateTime.UtcNow.AddSeconds(4));
                    // A fresh rock resolved after the file was broken must still get the 300
                    // health from the last file that parsed.
                    var fallback = NatureAwakening.Resolve(Spawn("Rock_4", deck + Vector3.right * 22f, 1f), Vector3.zero);
                    Check(fallback != null && Mathf.Abs(fallback.Health - 300f) < 0.01f
                          && AwakeningRules.LastError != "",
                        "invalid file keeps the last valid rules");
                    Clean();
                }
                finally
                {
                    // Restores the original text and stamps it 6 s ahead so it is the newest
                    // write.
                    File.WriteAllText(rulesPath, original);
                    File.SetLastWriteTimeUtc(rulesPath, System.DateTime.UtcNow.AddSeconds(6));
                }
                var restored = NatureAwakening.Resolve(Spawn("Rock_4", deck + Vector3.right * 26f, 1f), Vector3.zero);
                // Health back at or under the original 200 maximum shows the restored rules are
                // being read.
                Check(restored.Health <= 200f, "original rules restored");
                Clean();

                // cost and cooldown at a rock, one visible rock in reach
                NatureAwakening.ForceAlly = true;
                // A 1.5x rock 2 m from the spot where the player is placed is the only object in
                // reach for the real cast.
                var touching = Spawn("Rock_4", deck + Vector3.right * 2f, 1.5f);
                Place(p, deck + Vector3.up * 0.3f);
                yield return new WaitForSeconds(0.3f);
                // Clears any running cooldown and tops up stamina, so the cast can only fail for
                // lack of a target.
                NatureAwakening.NextCast = 0f;
                p.AddStamina(500f);
                var stamina = p.GetStamina();
                var casts = NatureAwakening.CastCount;
                Check(NatureAwakening.TryCast(p), "rune awakens the touched rock");
                // The cooldown must end more than its length minus 1 s from now. With the default
                // 300 s, NextCast must lie over 299 s ahead, which allows for frame time.
                Check(NatureAwakening.CastCount == casts + 1 && p.GetStamina() < stamina
                      && NatureAwakening.NextCast - Time.time > NatureAwakening.Cooldown.Value - 1f,
                    "stamina spent and cooldown started (" + NatureAwakening.Cooldown.Value + "s)");
                Check(Mathf.Approximately(NatureAwakening.Cooldown.Value, 300f), "default cooldown is 5 minutes");
                Check(!NatureAwakening.TryCast(p), "cooldown blocks immediate recast");
                NatureAwakening.NextCast = 0f;

                Clean();
                yield return null;
                // About 30 m from every spawned object, a cast must fail and cost no stamina.
                Place(p, deck + Vector3.forward * 30f + Vector3.up * 0.3f);
                yield return new WaitForSeconds(0.2f);
                stamina = p.GetStamina();
                Check(!NatureAwakening.TryCast(p) && Mathf.Approximately(p.GetStamina(), stamina),
                    "nothing natural in reach: no cost");
                Remove(touching);
                Remove(smallRock);
                Remove(back);

                // water: no water, no serpent - only deep enough water counts
                Check(NatureAwakening.ResolveWater(deck) == null, "no water under the point: no serpent");
                // find deep open water, put a raft on it and stand on the raft
                var level = ZoneSystem.instance.m_waterLevel;
                Vector3 deep = default;
                bool found = false;
                // Searches rings 64 m apart out to 3968 m, each with 16 directions 22.5 degrees
                // apart. For example step 128 and i 4 give a point 128 m along +x. A point counts
                // as deep open water only if all nine terrain heights on a 3 by 3 grid, 12 m
                // apart, lie at least 12 m under sea level.
                for (var step = 64; step <= 4000 && !found; step += 64)
                    for (var i = 0; i < 16 && !found; i++)
                    {
                        var at = start + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * step;
                        var open = true;
                        for (var ix = -1f; ix <= 1f && open; ix++)
                            for (var iz = -1f; iz <= 1f && open; iz++)
                                if (WorldGenerator.instance.GetHeight(at.x + ix * 12f, at.z + iz * 12f) > level - 12f)
                                    open = false;
                        if (open)
                        {
                            deep = new Vector3(at.x, level, at.z);
                            found = true;
                        }
                    }
                Check(found, "deep water found near the test spot (" + deep.ToString("0") + ")");
                // A 4 by 4 m cube on the terrain layer, 1.5 m above the water surface, gives the
                // player something to stand on while the distant zone loads.
                raft = GameObject.CreatePrimitive(PrimitiveType.Cube);
                raft.name = "NatureAwakening_TestRaft";
                raft.layer = LayerMask.NameToLayer("terrain");
                raft.transform.position = deep + Vector3.up * 1.5f;
                raft.transform.localScale = new Vector3(4f, 1f, 4f);
                Place(p, deep + Vector3.up * 2.3f);
                var sample = deep + Vector3.forward * 5f;
                WaterVolume wv = null;
                var until = Time.time + 40f;
                // Waits up to 40 s, placing the player back on the raft every half second. A water
                // level under -1000 at the sample point 5 m away is taken as no water surface yet.
                while (Time.time < until
                       && (!ZoneSystem.instance.IsZoneLoaded(sample)
                           || Floating.GetWaterLevel(sample - Vector3.up * 0.3f, ref wv) < -1000f))
                {
                    Place(p, deep + Vector3.up * 2.3f);
                    yield return new WaitForSeconds(0.5f);
                }
                var water = NatureAwakening.ResolveWater(sample);
                Check(water != null && water.Creature == "Serpent" && water.Rule.Id == "water"
                      && water.Kind == NatureAwakening.Kind.Water,
                    "deep water wakes a Water Serpent (depth " + (water != null ? water.Height : 0f).ToString("0.0") + " m)");
                Check(water.Health >= water.Rule.MinHealth - 0.01f && water.Health <= water.Rule.MaxHealth + 0.01f
                      && water.Scale >= water.Rule.MinScale - 0.01f && water.Scale <= water.Rule.MaxScale + 0.01f,
                    "serpent size and health from the depth (" + water.Scale.ToString("0.00") + "x, "
                    + water.Health.ToString("0") + ")");
                var minimumDepth = water.Rule.MinObjectHeight;
                // The water rule must have a positive minimum depth and refuse water 0.5 m
                // shallower than that.
                Check(minimumDepth > 0f && !water.Rule.Matches("Water", water.Biome, minimumDepth - 0.5f),
                    "water shallower than " + minimumDepth + " m is refused");

                NatureAwakening.ForceAlly = true;
                // The return counter is read before awakening, so exactly one return can be
                // checked at the end.
                var returns = NatureAwakening.Returns;
                var serpent = NatureAwakening.Awaken(p, water);
                Check(serpent, "Water Serpent awakened");
                yield return new WaitForSeconds(1.5f);
                // Collects the names of every material on the serpent's skinned meshes, inactive
                // ones included. All of them must carry the water serpent prefix.
                var materialNames = serpent.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(r => r.sharedMaterials).Where(m => m).Select(m => m.name).ToArray();
                Check(serpent.m_name == "Water Serpent" && materialNames.Length > 0
                      && materialNames.All(n => n.StartsWith("AncientRunes_WaterSerpent")),
                    "named Water Serpent and drawn with water (" + string.Join(",", materialNames.Distinct()) + ")");
                Check(serpent.IsTamed() && Mathf.Abs(serpent.GetMaxHealth() - water.Health) < 1f
                      && Mathf.Abs(serpent.transform.localScale.y - water.Scale) < 0.01f,
                    "ally serpent with the rule's health and size");
                Check(serpent.InWater() && serpent.transform.position.y < level + 0.5f,
                    "it rises in the water, not on land (y " + serpent.transform.position.y.ToString("0.0") + ")");
                var lowest = 99f;
                // A target is put 6 m under the serpent while its height is watched for 5 s, and
                // removed afterwards.
                var bait = TestArea.Spawn(serpent.transform.position - Vector3.up * 6f, false, false);
                var swimLine = serpent.GetComponent<AwakenedCreature>().SurfaceLine;
                var worst = 0f;
                var watch = serpent.GetComponent<AwakenedCreature>();
                var end = Time.time + 5f;
                while (Time.time < end && serpent)
                {
                    var line = watch.SurfaceLine;
                    var y = serpent.transform.position.y;
                    lowest = Mathf.Min(lowest, y);
                    // Tracks the deepest the serpent gets below the swim line as it stands each
                    // frame. The line itself moves with the waves.
                    worst = Mathf.Min(worst, y - line);
                    swimLine = line;
                    yield return null;
                }
                Plugin.instance.InfoLog("NATURE_AWAKENING_TEST serpent below its swim line at most "
                    + (-worst).ToString("0.00") + " m (waves move the line)");
                // Recomputes lowest relative to the final swim line. For example, a worst of -0.3
                // and a line of 30.1 give 29.8, which passes because it is within 0.5 m.
                lowest = swimLine + worst;
                if (bait) Remove(bait.gameObject);
                Check(serpent && lowest >= swimLine - 0.5f,
                    "it stays at the surface (lowest " + lowest.ToString("0.00")
                    + ", swim line " + swimLine.ToString("0.00") + ")");

                // Screenshots only run when the game was started with this argument. The
                // enumerator is stepped here so its waits pass through this coroutine.
                if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-rentenix-awaken-capture") >= 0)
                {
                    var capture = Capture(serpent);
                    while (capture.MoveNext()) yield return capture.Current;
                }

                serpent.GetComponent<ZNetView>().GetZDO().Set("AncientRunes.awaken.until",
                    ZNet.instance.GetTime().Ticks - 1L);
                yield return WaitFor(() => !serpent, 3f);
                // The serpent must vanish and the return counter must rise by exactly one.
                Check(!serpent && NatureAwakening.Returns == returns + 1,
                    "when the time ends it sinks back into the water, nothing is left behind");
            }
            finally
            {
                // Runs on success and on any thrown check. It clears forced allegiance and
                // cooldown, removes creatures, the platform and the raft, resets the area and puts
                // the player back 0.5 m above the start.
                NatureAwakening.ForceAlly = null;
                NatureAwakening.NextCast = 0f;
                Clean();
                Object.Destroy(platform);
                if (raft) Object.Destroy(raft);
                TestArea.Reset(start, 150f);
                Place(p, start + Vector3.up * 0.5f);
            }
        }
    }
}
