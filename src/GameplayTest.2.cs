/*
 * Runs an in-game integration test of the rune spells, but only when the process was started with
 * the "-rentenix-gameplay-test" flag. OnMenu saves every plugin config value, sets each one to its
 * default with auto-save off, and starts Run inside Guard on the plugin's coroutine runner. Run
 * creates a fresh profile and a world with a reserved name, loads the main scene and waits for the
 * local player. It then runs a focused Nature or network probe, or the full sequence of rune
 * checks; each check goes through Require, which logs a pass line or throws. Guard turns a throw
 * or a 240-second overrun into a failure log line, cleanup and exit code 3, while each success
 * path restores config itself and quits with 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenteNix.Test
{
    /// <summary>
    /// All state is static and shared by every method here, so one test run per process is assumed;
    /// OnMenu fills it and RestoreTestConfig, ClearWoodFixtures and Guard consume it.
    /// </summary>
    internal static class GameplayTest
    {
        /// <summary>
        /// Set once OnMenu has passed its flag check, so later menu visits return early instead of
        /// starting a second run.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Captured in OnMenu; Guard, Require and the restore helpers dereference it, so they rely
        /// on OnMenu having run first.
        /// </summary>
        private static Plugin plugin;
        /// <summary>
        /// Maps each config entry to the value it had before the test replaced it with its default;
        /// RestoreTestConfig writes these back and empties the map, so a second restore changes
        /// nothing.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, object> savedConfig = new();
        /// <summary>
        /// The config's SaveOnConfigSet value before OnMenu turned it off, put back by
        /// RestoreTestConfig.
        /// </summary>
        private static bool savedAutoSave;
        /// <summary>
        /// Networked tree and wood objects the Wind Scar checks spawn; tracking them lets Guard
        /// destroy them if a check throws before Run removes them itself.
        /// </summary>
        private static readonly List<GameObject> woodFixtures = [];

        /// <summary>
        /// Auto-save is still off while each entry is assigned, so the loop does not save the file
        /// once per entry; the saved flag is set back only after every value is in place.
        /// </summary>
        private static void RestoreTestConfig()
        {
            foreach (var entry in savedConfig) entry.Key.BoxedValue = entry.Value;
            savedConfig.Clear();
            plugin.Config.SaveOnConfigSet = savedAutoSave;
        }

        /// <summary>
        /// The Unity bool checks skip fixtures that are already destroyed and skip the whole call
        /// when no network scene exists; the list is cleared in every case, so a later call does
        /// nothing.
        /// </summary>
        private static void ClearWoodFixtures()
        {
            foreach (GameObject fixture in woodFixtures)
                if (fixture && ZNetScene.instance) ZNetScene.instance.Destroy(fixture);
            woodFixtures.Clear();
        }

        /// <summary>
        /// Called with the plugin instance; returns at once unless the test flag is on the command
        /// line or a run has already started.
        /// </summary>
        internal static void OnMenu(Plugin host)
        {
            if (started || Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-gameplay-test") < 0) return;
            started = true;
            plugin = host;
            // Auto-save is turned off before defaults are written, so the user's config file is
            // not overwritten with defaults during the run.
            savedAutoSave = host.Config.SaveOnConfigSet;
            host.Config.SaveOnConfigSet = false;
            // Every entry is reset to its DefaultValue, so checks that compare against values such
            // as Cost.Value or Duration.Value measure the defaults, whatever the user had set.
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in host.Config)
            {
                savedConfig[entry.Value] = entry.Value.BoxedValue;
                entry.Value.BoxedValue = entry.Value.DefaultValue;
            }
            // Run is wrapped rather than started directly, so each of its steps goes through
            // Guard's exception and timeout handling.
            host.StartCoroutine(Guard(Run()));
        }

        // A Mono exception would otherwise escape IEnumerator.MoveNext and never
        // reach Coroutine logging/exit-code handling. Convert any failure into an
        // explicit evidence line and nonzero process result.
        private static IEnumerator Guard(IEnumerator test)
        {
            // Real time ignores timeScale and starts counting when the coroutine starts, so the
            // 240-second budget covers world creation and loading as well as the checks.
            float testStarted = Time.realtimeSinceStartup;
            while (true)
            {
                // C# does not allow yield return inside a try block that has a catch clause, so
                // the inner value is captured inside the try and yielded after it.
                object next;
                try
                {
                    // The limit is only checked when the inner routine regains control, so a long
                    // wait such as WaitForSeconds(8f) always finishes before the overrun is
                    // noticed.
                    if (Time.realtimeSinceStartup - testStarted > 240f)
                        throw new TimeoutException("Gameplay test timed out.");
                    // Normal completion ends Guard without any cleanup; the success paths in Run
                    // restore config and quit on their own.
                    if (!test.MoveNext()) yield break;
                    next = test.Current;
                }
                catch (Exception error)
                {
                    plugin.ErrorLog("RENTENIX_GAMEPLAY_FAIL " + error);
                    ClearWoodFixtures();
                    // Clears test creatures within 300 units of the player if one still exists,
                    // before config is restored and the process exits with code 3.
                    if (Player.m_localPlayer) TestArea.Reset(Player.m_localPlayer.transform.position, 300f);
                    RestoreTestConfig();
                    Application.Quit(3);
                    yield break;
                }
                // Passing through the inner routine's yield object (null or a WaitForSeconds)
                // keeps its waiting behaviour unchanged under the guard.
                yield return next;
            }
        }

        /// <summary>
        /// On false this throws, which Guard turns into the failure line and exit code 3; on true
        /// it logs the same message as pass evidence, so each message serves as both the success
        /// record and the failure reason.
        /// </summary>
        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
            plugin.InfoLog("RENTENIX_ASSERT_PASS " + message);
        }

        /// <summary>
        /// Clones the prefab's item data, gives it one unit and the prefab as its drop prefab, then
        /// adds it. The grid position is overwritten after AddItem, so slot picks the hotbar
        /// column: an item added at slot 2 is the one UseHotbarItem(3) activates later. Throws for
        /// an unknown prefab or a full inventory.
        /// </summary>
        private static ItemDrop.ItemData Add(Player player, string prefabName, int slot)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            if (!prefab) throw new InvalidOperationException("Missing " + prefabName);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            if (!player.GetInventory().AddItem(item)) throw new InvalidOperationException("Inventory full");
            item.m_gridPos = new Vector2i(slot, 0);
            return item;
        }

        /// <summary>
        /// Every creature the checks spawn goes through TestArea.Spawn, which is why IsSubject
        /// recognises them and Reset removes them later.
        /// </summary>
        private static Character Target(Vector3 point, bool tamed)
        {
            return TestArea.Spawn(point, tamed, true);
        }

        /// <summary>
        /// Puts the camera 3 units toward world -Z and 2 up from the eye, not relative to the
        /// player's facing, and turns both the camera and the player's look direction toward
        /// target. With the eye at (0, 31, 0) the camera sits at (0, 33, -3). Spells that aim from
        /// either the camera or the look direction then hit the same point.
        /// </summary>
        private static void Aim(Player player, Vector3 target)
        {
            Vector3 eye = player.GetEyePoint();
            Vector3 cameraPosition = eye - Vector3.forward * 3f + Vector3.up * 2f;
            Camera.main.transform.position = cameraPosition;
            Camera.main.transform.rotation = Quaternion.LookRotation(target - cameraPosition);
            player.SetLookDir((target - eye).normalized);
        }

        /// <summary>
        /// Renders the main camera once into a temporary 1280x720 texture with a 24-bit depth
        /// buffer and saves it as a PNG. The finally block puts back the camera's target and the
        /// active render texture, releases the temporary texture and destroys the readback image
        /// even if the write throws.
        /// </summary>
        private static void CaptureView(string filename = "lightning-cast.png")
        {
            Camera camera = Camera.main;
            RenderTexture previousTarget = camera.targetTexture;
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(1280, 720, 24);
            Texture2D image = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            try
            {
                camera.targetTexture = target;
                camera.Render();
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                image.Apply();
                // Resolves to an evidence folder next to the game root's parent folder;
                // File.WriteAllBytes does not create folders, so that folder must already exist.
                File.WriteAllBytes(Path.GetFullPath(Path.Combine(Paths.GameRootPath, "..", "evidence", filename)),
                    image.EncodeToPNG());
            }
            finally
            {
                camera.targetTexture = previousTarget;
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(target);
                Object.Destroy(image);
            }
        }

        /// <summary>
        /// Waits until the player has spent 3 seconds in a row outside cutscenes and teleports; any
        /// blocked frame resets the counter to zero.
        /// </summary>
        private static IEnumerator RunNature(Player player)
        {
            float stable = 0f;
            while (stable < 3f)
            {
                stable = player.InCutscene() || player.IsTeleporting() ? 0f : stable + Time.deltaTime;
                yield return null;
            }
            // Prepare must run before Native is read, because the check below inspects the healing
            // effect it resolves.
            NatureBlessing.Prepare();
            Require(NatureBlessing.Native.name == "SE_Greydwarf_shaman_heal", "native Shaman healing source resolved");
            // Emptying the inventory makes the rune added at slot 1 the only item in hotbar column
            // 1, which UseHotbarItem(2) activates.
            player.GetInventory().RemoveAll();
            ItemDrop.ItemData sword = Add(player, "SwordBronze", 0);
            player.EquipItem(sword, false);
            Require(RuneBag.Accepts(Add(player, "RenteNix_NatureBlessingRune", 1)),
                "Nature rune accepted by default bag");
            Character ally = Target(player.transform.position + Vector3.right * 2f, true);
            Character enemy = Target(player.transform.position + Vector3.left * 2f, false);
            Character far = Target(player.transform.position + Vector3.forward * 10f, true);
            // A short wait lets the three spawned creatures finish spawning before their health is
            // set.
            yield return new WaitForSeconds(.3f);
            // Player, ally, enemy and far creature all start at 5 health, so every later health
            // check is a difference from a shared base.
            player.SetHealth(5f);
            ally.SetHealth(5f);
            enemy.SetHealth(5f);
            far.SetHealth(5f);
            player.AddStamina(200f);
            // Clearing the cooldown makes sure the hotbar cast below is not blocked by an earlier
            // cast.
            NatureBlessing.NextCast = 0f;
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            // Logs each state that could stop a cast, plus the prefab in column 1, so a failed
            // activation can be diagnosed from the log.
            plugin.InfoLog("NATURE_STATE dead=" + player.IsDead() + " attack=" + player.InAttack()
                + " teleport=" + player.IsTeleporting() + " cutscene=" + player.InCutscene()
                + " attached=" + player.IsAttached() + " stagger=" + player.IsStaggering()
                + " dodge=" + player.IsDodgeInvincible()
                + " slot=" + player.GetInventory().GetItemAt(1, 0)?.m_dropPrefab?.name);
            // Stamina is read just before the cast, so the check below sees only this activation's
            // cost.
            float stamina = player.GetStamina();
            AccessTools.Method(typeof(Player), "UseHotbarItem").Invoke(player, [2]);
            Require(NatureBlessing.NextCast > Time.time, "Nature rune activates from normal hotbar");
            Require(Mathf.Abs(player.GetStamina() - (stamina - NatureBlessing.Cost.Value)) < .1f,
                "Nature charges activation stamina");
            // Exact equality with 5 right after the cast shows that no health was added on the
            // cast frame itself.
            Require(player.GetHealth() == 5f && ally.GetHealth() == 5f,
                "Nature healing is not instantaneous");
            // Status effects are looked up by the stable hash of their name, so this hash must
            // match the effect name the rune applies.
            int status = "RenteNix_NatureBlessing".GetStableHashCode();
            Require(player.GetSEMan().GetStatusEffect(status) && ally.GetSEMan().GetStatusEffect(status),
                "Nature applies to caster and nearby tame");
            Require(!enemy.GetSEMan().GetStatusEffect(status) && !far.GetSEMan().GetStatusEffect(status),
                "Nature excludes enemies and allies outside radius");
            // A direct TryCast right after the hotbar cast must fail, because NextCast now lies in
            // the future.
            Require(!NatureBlessing.TryCast(player), "Nature cooldown blocks repeated cast");
            yield return new WaitForSeconds(1.3f);
            // After 1.3 seconds the ally must be above its 5 health but below 25, which is the 5
            // starting health plus the 20 expected in total.
            Require(player.GetHealth() > 5f && ally.GetHealth() > 5f && ally.GetHealth() < 25f,
                "Nature restores health gradually");
            RuneHotbarTest.Capture("blessing-of-nature.png");
            // Together with the earlier 1.3-second wait, 5.3 seconds have now passed since the
            // cast, enough for the effect to have ended.
            yield return new WaitForSeconds(4f);
            Require(!player.GetSEMan().GetStatusEffect(status) && !ally.GetSEMan().GetStatusEffect(status),
                "Nature expires after configured duration");
            // The window of 24.9 to 25.2 brackets 5 + 20; a shorter or larger total fails it.
            Require(ally.GetHealth() >= 24.9f && ally.GetHealth() < 25.2f,
                "Nature delivers configured total healing");
            Require(enemy.GetHealth() == 5f && far.GetHealth() == 5f,
                "Nature does not heal excluded creatures");
            Require(AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == sword,
                "Nature preserves equipped weapon");
            // Checks that the shared native effect asset still has its own 20 healing and 4-second
            // lifetime after the rune used it.
            Require(NatureBlessing.Native.m_healthOverTime == 20f && NatureBlessing.Native.m_ttl == 4f,
                "Native Shaman settings remain unchanged");
            plugin.InfoLog("RENTENIX_NATURE_PASS");
        }

        private static IEnumerator Run()
        {
            // Keeps the game running when its window is not focused, then waits for rune
            // registration plus 3 more seconds before building the profile.
            Application.runInBackground = true;
            while (!MagicSystem.RuneReady) yield return null;
            yield return new WaitForSeconds(3f);

            // The timestamp makes each run's profile name new, in the form
            // MagicTest_yyyyMMdd_HHmmss.
            string profileName = "MagicTest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            PlayerProfile profile = new(profileName, FileHelpers.FileSource.Legacy);
            profile.SetName("Teste de Runas");
            // The private first-spawn flag is cleared through reflection before the save, so the
            // saved profile is stored with it set to false.
            AccessTools.Field(typeof(PlayerProfile), "m_firstSpawn").SetValue(profile, false);
            Require(profile.Save(), "fresh local profile saved");
            Game.SetProfile(profileName, FileHelpers.FileSource.Legacy);
            string worldNameFile = Path.GetFullPath(Path.Combine(Paths.GameRootPath, "..", "evidence", "test-world.txt"));
            // A world name saved by an earlier run in evidence/test-world.txt is reused; otherwise
            // this run's profile name is used, and the name is then written back for later runs.
            string worldName = File.Exists(worldNameFile) ? File.ReadAllText(worldNameFile).Trim() : profileName;
            // Only a world whose name starts with MagicTest_ is created or loaded; any other name
            // in the file stops the run here.
            Require(worldName.StartsWith("MagicTest_", System.StringComparison.Ordinal), "integration world has reserved name");
            File.WriteAllText(worldNameFile, worldName);
            World world = World.GetCreateWorld(worldName, FileHelpers.FileSource.Legacy);
            ZNet.SetServer(true, false, false, profileName, "", world);
            ZNet.ResetServerHost();
            FejdStartup startup = Object.FindFirstObjectByType<FejdStartup>();
            // The menu's private LoadMainScene is called through reflection, after the profile and
            // server settings above are in place.
            AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(startup, null);
            plugin.InfoLog("RENTENIX_GAMEPLAY_WORLD " + profileName);
            while (!Player.m_localPlayer) yield return null;
            // After the player exists, the run waits until no cutscene or teleport is running,
            // plus two more seconds, before enabling god mode and clearing old test creatures near
            // the spawn point.
            Player player = Player.m_localPlayer;
            while (player.InCutscene() || player.IsTeleporting()) yield return null;
            yield return new WaitForSeconds(2f);
            player.SetGodMode(true);
            TestArea.Reset(player.transform.position);

            // With this flag only the Nature checks run; the area is reset, config restored and
            // the process exits with code 0.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-nature-test") >= 0)
            {
                // A focused probe avoids systems unrelated to this rune and proves
                // the normal hotbar, cost, healing, scope and exclusions directly.
                IEnumerator nature = RunNature(player);
                while (nature.MoveNext()) yield return nature.Current;
                TestArea.Reset(player.transform.position);
                RestoreTestConfig();
                plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: focused Blessing of Nature test only.");
                Application.Quit(0);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-network-test") >= 0)
            {
                // Nested routines are advanced by hand instead of being started as separate
                // coroutines, so their yields and exceptions go through Run and therefore through
                // Guard.
                IEnumerator network = NetworkTest.Run(player);
                while (network.MoveNext()) yield return network.Current;
                RestoreTestConfig();
                plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: network receiver test");
                Application.Quit(0);
                yield break;
            }

            // Both effect sets are prepared first so the counts and the safety flag checked below
            // are filled in.
            BeaconEffects.Prepare();
            ImpactEffects.Prepare();
            Require(ImpactEffects.SparkSystems > 0 && ImpactEffects.ThunderClips > 0 && ImpactEffects.SledgeSystems > 0,
                "native stomp thunder, lightning particles and sledge wave resolved");
            Require(ImpactEffects.EffectsSafe,
                "native visual effects have no damage scripts or colliders");
            // The platform is 24 by 1 by 24 with its centre one unit below origin, so its top lies
            // 0.5 below origin; the player lands just below origin, inside the 2-unit tolerance
            // checked later.
            GameObject platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.name = "RenteNix_TestPlatform";
            // A plain Sprites/Default material with render queue 2000 keeps the platform visible
            // in captures.
            platform.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                color = new Color(.18f, .22f, .18f, 1f),
                renderQueue = 2000
            };
            // On the static_solid layer the platform counts as solid world for the game's physics
            // queries, including the wall occlusion checks later.
            platform.layer = LayerMask.NameToLayer("static_solid");
            Vector3 origin = player.transform.position + Vector3.up * 30f;
            platform.transform.position = origin - Vector3.up;
            platform.transform.localScale = new Vector3(24f, 1f, 24f);
            // The server can spend a few redundant zone-bootstrap frames
            // requesting the same destination. That is not a missing platform;
            // retry until the normal server handshake has accepted the teleport.
            while (!player.TeleportTo(origin, Quaternion.identity, true)) yield return new WaitForSeconds(.25f);
            while (player.IsTeleporting()) yield return null;
            // A one-second pause after the teleport lets the player settle on the platform before
            // its position is checked.
            yield return new WaitForSeconds(1f);
            Require(Vector3.Distance(player.transform.position, origin) < 2f, "player reached integration platform");

            // Measuring one registered projectile per mode as it moves over a few
            // game frames proves there is no drag curve or skipped gravity contribution.
            Vector3 probeStart = player.transform.position + Vector3.up * 60f;
            // The probes are bare objects placed 60 units above the player and 4 units apart, so
            // neither hits the platform or the other during its 0.5-second flight.
            LightningMissile straightProbe = new GameObject("StraightProbe").AddComponent<LightningMissile>();
            LightningMissile arrowProbe = new GameObject("ArrowProbe").AddComponent<LightningMissile>();
            straightProbe.transform.position = probeStart;
            arrowProbe.transform.position = probeStart + Vector3.forward * 4f;
            straightProbe.Initialize(player, Vector3.right, MagicSystem.TrajectoryMode.Straight);
            arrowProbe.Initialize(player, Vector3.right, MagicSystem.TrajectoryMode.Arrow);
            yield return new WaitForSeconds(.5f);
            // A horizontal straight shot must keep its height within 0.01 after 0.5 seconds.
            Require(straightProbe && Mathf.Abs(straightProbe.transform.position.y - probeStart.y) < .01f,
                "Straight mode preserves height for a horizontal shot");
            // Expected drop is half of gravity times flight time squared, using the probe's own
            // FlightTime; with gravity 10 and a flight time of 0.5 the drop is 1.25.
            float expectedArrowDrop = .5f * MagicSystem.Gravity.Value * arrowProbe.FlightTime * arrowProbe.FlightTime;
            float arrowDrop = probeStart.y - arrowProbe.transform.position.y;
            Require(Mathf.Abs(arrowDrop - expectedArrowDrop) < .02f,
                "Arrow mode follows configured gravity");
            plugin.InfoLog("RENTENIX_TRAJECTORY_TEST straightDrop="
                + (probeStart.y - straightProbe.transform.position.y) + " arrowDrop=" + arrowDrop
                + " expected=" + expectedArrowDrop);
            Object.Destroy(straightProbe.gameObject);
            Object.Destroy(arrowProbe.gameObject);

            // After the inventory is cleared, sword, shield and rune fill columns 0, 1 and 2, so
            // the rune answers hotbar key 3.
            player.GetInventory().RemoveAll();
            ItemDrop.ItemData sword = Add(player, "SwordBronze", 0);
            ItemDrop.ItemData shield = Add(player, "ShieldWood", 1);
            ItemDrop.ItemData rune = Add(player, "RenteNix_LightningRune", 2);
            player.EquipItem(sword, false);
            player.EquipItem(shield, false);
            Require(AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == sword &&
                AccessTools.Field(typeof(Humanoid), "m_leftItem").GetValue(player) == shield,
                "sword and shield equipped");
            // The aim point is 7 ahead and 0.45 below origin, just above the platform's top at
            // -0.5; the enemy stands 0.9 to one side of it and the tame creature 1.2 to the other,
            // so both lie close to the impact.
            Vector3 impactPoint = origin + Vector3.forward * 7f - Vector3.up * .45f;
            Character enemy = Target(impactPoint + Vector3.right * .9f + Vector3.up * .2f, false);
            Character tame = Target(impactPoint - Vector3.right * 1.2f + Vector3.up * .2f, true);
            // One second lets the spawned creatures initialise before target recognition is
            // checked.
            yield return new WaitForSeconds(1f);
            Require(MagicSystem.IsTarget(enemy, player), "hostile target recognized");
            Require(!MagicSystem.IsTarget(tame, player), "tamed target excluded");

            MethodInfo useHotbar = AccessTools.Method(typeof(Player), "UseHotbarItem");
            player.AddStamina(100f);
            float stamina = player.GetStamina();
            float health = enemy.GetHealth();
            float tameHealth = tame.GetHealth();
            // Counters are read before the cast, and each later check compares against these
            // values, so earlier activity does not matter.
            int casts = MagicSystem.CastCount;
            int impacts = MagicSystem.ImpactCount;
            int hits = MagicSystem.DamageCount;
            Vector3 enemyStart = enemy.transform.position;
            plugin.InfoLog("RENTENIX_ARENA origin=" + origin + " player=" + player.transform.position +
                " target=" + enemy.GetCenterPoint() + " aim=" + impactPoint);
            plugin.InfoLog("RENTENIX_TARGET mass=" + enemy.GetComponent<Rigidbody>().mass +
                " sleeping=" + enemy.GetBaseAI().IsSleeping());
            Aim(player, impactPoint);
            useHotbar.Invoke(player, [3]);
            Require(MagicSystem.CastCount == casts + 1, "hotbar slot 3 casts rune");
            Require(AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == sword &&
                AccessTools.Field(typeof(Humanoid), "m_leftItem").GetValue(player) == shield,
                "casting preserves both equipped weapons");
            Require(player.GetInventory().ContainsItem(rune) && rune.m_stack == 1, "rune is reusable and not consumed");
            // Stamina before minus after must equal Cost.Value within 0.1, which fails if the cost
            // is charged twice or not at all.
            Require(Mathf.Abs(stamina - player.GetStamina() - MagicSystem.Cost.Value) < .1f,
                "stamina cost applied exactly once");
            // A second activation in the same frame must leave CastCount at casts + 1 because the
            // cooldown is running.
            useHotbar.Invoke(player, [3]);
            Require(MagicSystem.CastCount == casts + 1, "cooldown blocks repeated hotbar use");
            // The capture is taken 0.4 seconds into the flight; the later 0.6-second wait gives
            // the projectile a full second to land before impact counters are checked.
            yield return new WaitForSeconds(.4f);
            CaptureView();
            yield return new WaitForSeconds(.6f);
            Require(ImpactEffects.Plays > 0, "impact spawns the paired native effects");
            Require(MagicSystem.ImpactCount == impacts + 1, "projectile collides and explodes exactly once");
            Require(MagicSystem.DamageCount == hits + 1,
                "impact damages hostile target once despite multiple colliders");
            Require(enemy.GetHealth() < health, "electrical hit reduces enemy health");
            Require(Mathf.Abs(tame.GetHealth() - tameHealth) < .01f, "tamed creature takes no damage");
            // Only horizontal movement is measured, because the vertical part is projected away.
            Require(Vector3.ProjectOnPlane(enemy.transform.position - enemyStart, Vector3.up).magnitude > .05f,
                "impact moves hostile target");
            plugin.InfoLog("RENTENIX_GAMEPLAY_DAMAGE before=" + health + " after=" + enemy.GetHealth() +
                " displacement=" + Vector3.Distance(enemy.transform.position, enemyStart));

            // The cooldown is cleared and more stamina than the player holds is spent, so only the
            // stamina check can block this cast and CastCount stays at casts + 1.
            MagicSystem.NextCast = 0f;
            player.UseStamina(player.GetStamina() + 10f);
            useHotbar.Invoke(player, [3]);
            Require(MagicSystem.CastCount == casts + 1, "insufficient stamina blocks casting");

            // Solid obstruction must occlude the native area query and prevent a
            // remote enemy from being damaged through the wall.
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The wall stands 3 ahead of origin, the enemy 4 ahead behind it and the impact 2
            // ahead in front of it, so the wall lies between blast and enemy; the tame creature is
            // moved 9 to the side, away from the blast.
            wall.layer = LayerMask.NameToLayer("static_solid");
            wall.transform.position = origin + Vector3.forward * 3f + Vector3.up;
            wall.transform.localScale = new Vector3(12f, 8f, .4f);
            enemy.transform.position = origin + Vector3.forward * 4f;
            tame.transform.position = origin + Vector3.right * 9f;
            // Transforms were set directly, so colliders are synced before the area query runs in
            // the same frame.
            Physics.SyncTransforms();
            health = enemy.GetHealth();
            hits = MagicSystem.DamageCount;
            // The impact is triggered directly at a fixed point instead of by a projectile, so
            // only the occlusion rule is tested.
            MagicSystem.Impact(player, origin + Vector3.forward * 2f, Vector3.up,
                25f, 3f, 5f);
            yield return new WaitForSeconds(.2f);
            Require(MagicSystem.DamageCount == hits && Mathf.Abs(enemy.GetHealth() - health) < .01f,
                "solid wall blocks area damage");
            Object.Destroy(wall);
            yield return new WaitForSeconds(8f);

            Require(SurgeSystem.Ready, "Surge registered");
            // The Surge rune goes in column 3, which hotbar key 4 activates.
            ItemDrop.ItemData surge = Add(player, "RenteNix_SurgeRune", 3);
            player.AddStamina(200f);
            // Base run speed is read through the private method before activation, as the
            // reference for the speed checks during and after Surge.
            float normalSpeed = (float)AccessTools.Method(typeof(Player), "GetRunSpeedFactor")
                .Invoke(player, null);
            stamina = player.GetStamina();
            useHotbar.Invoke(player, [4]);
            Require(SurgeSystem.Active, "Surge activates through hotbar");
            Require(Mathf.Abs(stamina - player.GetStamina() - SurgeSystem.Cost.Value) < .1f,
                "Surge charges activation once");
            // Running speed while active must equal the base speed times Multiplier.Value within
            // 0.01.
            Require(Mathf.Abs((float)AccessTools.Method(typeof(Player), "GetRunSpeedFactor")
                .Invoke(player, null)
                - normalSpeed * SurgeSystem.Multiplier.Value) < .01f,
                "Surge increases running speed");
            Require(AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == sword &&
                AccessTools.Field(typeof(Humanoid), "m_leftItem").GetValue(player) == shield,
                "Surge preserves sword and shield");
            Require(player.GetInventory().ContainsItem(surge), "Surge rune remains in inventory");
            // A sprint drain of 10 passed through the status manager must come back as 0 while
            // Surge is active in its default mode.
            float drain = 10f;
            player.GetSEMan().ModifyRunStaminaDrain(10f, ref drain, Vector3.forward, true);
            Require(drain == 0f, "ActivationOnly removes normal sprint drain");
            float chargedStamina = player.GetStamina();
            useHotbar.Invoke(player, [4]);
            // Exact equality shows the second activation neither charged stamina nor started a
            // second effect.
            Require(player.GetStamina() == chargedStamina, "Surge cannot stack or charge twice");
            Require(SurgeSystem.Aura.GetComponentsInChildren<ParticleSystem>().Length > 0
                && SurgeSystem.Aura.GetComponentsInChildren<Collider>().Length == 0,
                "electrical aura is visual only");
            yield return new WaitForSeconds(1f);
            CaptureView("surge-native.png");
            // The one-second wait plus Duration plus 0.2 seconds puts the check after the effect's
            // end.
            yield return new WaitForSeconds(SurgeSystem.Duration.Value + .2f);
            Require(!SurgeSystem.Active && Mathf.Abs((float)AccessTools.Method(typeof(Player),
                "GetRunSpeedFactor")
                .Invoke(player, null) - normalSpeed) < .01f, "Surge expires and restores speed");

            // Drain is measured again after expiry; this value is also the baseline for the
            // extra-drain check below.
            drain = 10f;
            player.GetSEMan().ModifyRunStaminaDrain(10f, ref drain, Vector3.forward, true);
            Require(drain > 0f, "normal stamina drain restored");

            // The mode is switched only for the activation, with auto-save off, and the finally
            // block restores both even if TryCast throws.
            SurgeSystem.StaminaMode previousMode = SurgeSystem.Mode.Value;
            bool previousAutoSave = plugin.Config.SaveOnConfigSet;
            plugin.Config.SaveOnConfigSet = false;
            try
            {
                SurgeSystem.Mode.Value = SurgeSystem.StaminaMode.AdditionalSprintDrain;
                SurgeSystem.NextCast = 0f;
                player.AddStamina(200f);
                Require(SurgeSystem.TryCast(player), "additional drain mode activates");
            }
            finally
            {
                SurgeSystem.Mode.Value = previousMode;
                plugin.Config.SaveOnConfigSet = previousAutoSave;
            }
            float additionalDrain = 10f;
            player.GetSEMan().ModifyRunStaminaDrain(10f, ref additionalDrain, Vector3.forward, true);
            // The drain must exceed the restored baseline by exactly ExtraDrain.Value, within
            // 0.01.
            Require(Mathf.Abs(additionalDrain - drain - SurgeSystem.ExtraDrain.Value) < .01f,
                "additional drain adds to normal sprint cost");
            // Spending more than the player's stamina empties it; two frames later the continuous
            // mode must have ended.
            player.UseStamina(player.GetStamina() + 10f);
            yield return null;
            yield return null;
            Require(!SurgeSystem.Active, "continuous mode ends when stamina runs out");
            plugin.InfoLog("RENTENIX_SURGE_PASS: hotbar, equipment, activation cost, speed, free sprint, "
                + "duration, aura, additional drain, depletion, cleanup.");
            Require(BeaconSystem.Ready && BeaconEffects.Safe && BeaconEffects.ParticleCount > 0
                && BeaconEffects.AudioCount > 0, "Beacon rune and harmless Obliterator audiovisuals ready");
            // The Beacon rune goes in column 7, so hotbar key 8 casts it; the enemy gets 1000
            // health so one strike cannot kill it.
            ItemDrop.ItemData beacon = Add(player, "RenteNix_BeaconRune", 7);
            enemy.transform.position = origin + Vector3.forward * 7f;
            enemy.SetHealth(1000f);
            tame.transform.position = origin + Vector3.right * 9f;
            // The wait and sync let the moved creatures settle before the crosshair ray is cast.
            yield return new WaitForSeconds(.3f);
            Physics.SyncTransforms();
            player.AddStamina(200f);
            Aim(player, enemy.GetCenterPoint());
            string beaconReject;
            // The reject reason from FindTarget is appended to the message, so the log shows why
            // targeting failed.
            Require(BeaconSystem.FindTarget(player, out beaconReject) == enemy,
                "Beacon selects enemy directly under crosshair: " + beaconReject);
            health = enemy.GetHealth();
            stamina = player.GetStamina();
            int beaconCasts = BeaconSystem.CastCount;
            useHotbar.Invoke(player, [8]);
            Require(BeaconSystem.CastCount == beaconCasts + 1, "Beacon casts through hotbar");
            // Lost health must equal Damage.Value within 0.1, which fails if armour or resistances
            // changed the strike.
            Require(Mathf.Abs(health - enemy.GetHealth() - BeaconSystem.Damage.Value) < .1f,
                "Beacon deals configured pure base damage");
            Require(Mathf.Abs(stamina - player.GetStamina() - BeaconSystem.Cost.Value) < .1f,
                "Beacon charges stamina once");
            Require(AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == sword &&
                AccessTools.Field(typeof(Humanoid), "m_leftItem").GetValue(player) == shield &&
                player.GetInventory().ContainsItem(beacon), "Beacon preserves weapons and reusable rune");
            useHotbar.Invoke(player, [8]);
            Require(BeaconSystem.CastCount == beaconCasts + 1, "Beacon cooldown prevents duplicate strike");
            // The capture is taken 0.08 seconds after the strike, while the strike visuals are
            // still showing.
            yield return new WaitForSeconds(.08f);
            CaptureView("beacon-strike.png");

            // The damage modifiers are copied out, a changed copy is written back through
            // reflection, and the original copy is restored after the modifier checks.
            FieldInfo damageField = AccessTools.Field(typeof(Character), "m_damageModifiers");
            HitData.DamageModifiers originalModifiers = (HitData.DamageModifiers)damageField.GetValue(enemy);
            HitData.DamageModifiers overriddenModifiers = originalModifiers;
            overriddenModifiers.m_lightning = HitData.DamageModifier.Immune;
            damageField.SetValue(enemy, overriddenModifiers);
            enemy.SetHealth(1000f);
            BeaconSystem.ApplyPureHit(player, enemy, 100f);
            // Even when the enemy is immune to lightning, 100 pure damage takes 1000 down to 900.
            Require(Mathf.Abs(enemy.GetHealth() - 900f) < .1f, "pure hit ignores lightning immunity");
            overriddenModifiers.m_lightning = HitData.DamageModifier.VeryWeak;
            damageField.SetValue(enemy, overriddenModifiers);
            enemy.SetHealth(1000f);
            BeaconSystem.ApplyPureHit(player, enemy, 100f);
            Require(Mathf.Abs(enemy.GetHealth() - 900f) < .1f, "pure hit ignores lightning vulnerability");
            HitData pureHit = BeaconSystem.MakeHit(player, enemy, 100f);
            // An armour value of 10000 would cut normal damage sharply, yet the pure part must
            // stay at exactly 100.
            pureHit.ApplyArmor(10000f);
            Require(pureHit.m_damage.m_damage == 100f, "pure component survives armor calculation");

            // A test status effect with a scaling Factor: 0.7 should leave 1000 - 70 = 930, 1.2
            // gives 1000 - 120 = 880, and 0 leaves 1000.
            var reduction = ScriptableObject.CreateInstance<BeaconTestModifier>();
            reduction.name = "RenteNix_BeaconTestReduction";
            reduction.Factor = .7f;
            reduction.m_ttl = 30f;
            StatusEffect appliedModifier = enemy.GetSEMan().AddStatusEffect(reduction);
            Require(appliedModifier != null, "test damage reduction registered through normal status system");
            enemy.SetHealth(1000f);
            BeaconSystem.ApplyPureHit(player, enemy, 100f);
            Require(Mathf.Abs(enemy.GetHealth() - 930f) < .1f,
                "100 pure damage respects general 30 percent reduction");
            ((BeaconTestModifier)appliedModifier).Factor = 1.2f;
            enemy.SetHealth(1000f);
            BeaconSystem.ApplyPureHit(player, enemy, 100f);
            Require(Mathf.Abs(enemy.GetHealth() - 880f) < .1f,
                "100 pure damage respects general 20 percent amplification");
            ((BeaconTestModifier)appliedModifier).Factor = 0f;
            enemy.SetHealth(1000f);
            BeaconSystem.ApplyPureHit(player, enemy, 100f);
            Require(Mathf.Abs(enemy.GetHealth() - 1000f) < .1f,
                "general complete damage prevention remains effective");
            // The status effect, its asset and the original modifiers are removed or restored
            // before the generic-hit check.
            enemy.GetSEMan().RemoveStatusEffect(appliedModifier, true);
            Object.Destroy(reduction);
            damageField.SetValue(enemy, originalModifiers);
            // A plain 100-damage hit scaled by 0.7 must still report 100 in m_damage, so the pure
            // rules reach only hits the Beacon builds.
            HitData genericHit = new(100f);
            genericHit.ApplyModifier(.7f);
            Require(genericHit.m_damage.m_damage == 100f,
                "Beacon modifier patch leaves unrelated generic damage untouched");

            // The cooldown is cleared and stamina emptied, so only the stamina check can block
            // this cast.
            BeaconSystem.NextCast = 0f;
            player.UseStamina(player.GetStamina() + 10f);
            Aim(player, enemy.GetCenterPoint());
            Require(!BeaconSystem.TryCast(player), "Beacon cannot cast without stamina");
            player.AddStamina(200f);
            stamina = player.GetStamina();
            // Aiming 20 units straight up from the eye finds no target, and stamina must stay at
            // its exact value.
            Aim(player, player.GetEyePoint() + Vector3.up * 20f);
            Require(!BeaconSystem.TryCast(player) && player.GetStamina() == stamina,
                "missing target does not spend stamina");
            Aim(player, tame.GetCenterPoint());
            Require(!BeaconSystem.TryCast(player), "Beacon refuses tamed creatures");

            // The wall stands 4 ahead of origin and the enemy 7 ahead, so the crosshair ray hits
            // the wall first.
            GameObject testWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            testWall.layer = LayerMask.NameToLayer("static_solid");
            testWall.transform.position = origin + Vector3.forward * 4f + Vector3.up;
            testWall.transform.localScale = new Vector3(8f, 8f, .5f);
            Physics.SyncTransforms();
            Aim(player, enemy.GetCenterPoint());
            Require(!BeaconSystem.TryCast(player), "wall blocks Beacon targeting");
            // Use a solid roof rather than a front wall here; a wall would
            // already block targeting before the incoming strike is checked.
            testWall.transform.position = enemy.GetCenterPoint() + Vector3.up * 3f;
            // A flat 5 by 5 slab 3 units above the enemy's centre covers it from above without
            // lying in the line of sight.
            testWall.transform.localScale = new Vector3(5f, .5f, 5f);
            Physics.SyncTransforms();
            Aim(player, enemy.GetCenterPoint());
            Require(!BeaconSystem.TryCast(player), "roof blocks incoming Beacon");
            Object.Destroy(testWall);
            Require(RuneBag.Accepts(beacon), "default rune bag accepts Beacon");
            plugin.InfoLog("RENTENIX_BEACON_PASS: native ray, hotbar, equipment, reuse, pure damage, armor, "
                + "immunity, vulnerability, general modifiers, cooldown, stamina, empty aim, tamed, walls, roof, bag.");

            Require(RuneBag.Ready, "rune bag registered");
            // An eight-second pause separates the Beacon checks from Wind Scar.
            yield return new WaitForSeconds(8f);
            Require(WindScar.Ready, "Wind Scar registered");
            // Removing the Beacon frees column 7, so hotbar key 8 now casts Wind Scar.
            player.GetInventory().RemoveItem(beacon);
            ItemDrop.ItemData wind = Add(player, "RenteNix_WindScarRune", 7);
            enemy.transform.position = origin + Vector3.forward * 7f;
            enemy.SetHealth(1000f);
            Physics.SyncTransforms();
            Aim(player, enemy.GetCenterPoint());
            player.AddStamina(200f);
            int scarCasts = WindScar.CastCount;
            int scarHits = WindScar.Hits;
            stamina = player.GetStamina();
            health = enemy.GetHealth();
            useHotbar.Invoke(player, [8]);
            Require(WindScar.CastCount == scarCasts + 1
                && Mathf.Abs(stamina - player.GetStamina() - WindScar.Cost.Value) < .1f,
                "Wind Scar hotbar activation charges once");
            Require(AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == sword
                && AccessTools.Field(typeof(Humanoid), "m_leftItem").GetValue(player) == shield
                && player.GetInventory().ContainsItem(wind),
                "Wind Scar preserves weapons and reusable rune");
            useHotbar.Invoke(player, [8]);
            Require(WindScar.CastCount == scarCasts + 1, "Wind Scar cooldown prevents repeat cast");
            // The capture is taken 0.12 seconds after the cast; the later 0.7-second wait lets the
            // projectile reach the enemy before damage is checked.
            yield return new WaitForSeconds(.12f);
            CaptureView("wind-scar.png");
            yield return new WaitForSeconds(.7f);
            Require(Mathf.Abs(health - enemy.GetHealth() - WindScar.Slash.Value) < .1f
                && WindScar.Hits == scarHits + 1, "Wind Scar projectile deals Slash exactly once");
            // Evaluate flight independent of target damage. If another effect
            // moves the focused NPC after gameplay, a before/after target height
            // comparison gives a false gravity failure.
            Vector3 windProbeStart = origin + Vector3.up * 60f;
            // The probe is launched 60 units above origin, clear of every collider, and after 0.4
            // seconds must be at the same height but more than 1 unit along +X.
            WindProjectile windProbe = WindScar.Launch(player, windProbeStart, Vector3.right);
            yield return new WaitForSeconds(.4f);
            Require(windProbe && Mathf.Abs(windProbe.transform.position.y - windProbeStart.y) < .01f
                && windProbe.transform.position.x > windProbeStart.x + 1f,
                "Wind Scar flies straight without gravity");
            Object.Destroy(windProbe.gameObject);

            // The tree is placed 40 units to the side and added to woodFixtures before any check,
            // so Guard can destroy it if a check fails.
            GameObject treeObject = Object.Instantiate(
                Jotunn.Managers.PrefabManager.Instance.GetPrefab("Beech1"),
                origin + Vector3.right * 40f, Quaternion.identity);
            woodFixtures.Add(treeObject);
            TreeBase tree = treeObject.GetComponent<TreeBase>();
            ZDO treeData = treeObject.GetComponent<ZNetView>().GetZDO();
            // Tree health is stored as 1000 in the network data, so the woodcut damage can be read
            // as a plain difference.
            treeData.Set(ZDOVars.s_health, 1000f);
            Physics.SyncTransforms();
            Vector3 treeAim = treeObject.transform.position + Vector3.up;
            // The projectile starts 5 units in front of the tree, 1 unit up, flying along +Z into
            // the trunk.
            WindScar.Launch(player, treeAim - Vector3.forward * 5f, Vector3.forward);
            yield return new WaitForSeconds(.6f);
            // Stored health must be 1000 minus Woodcut.Value within 0.1.
            Require(Mathf.Abs(treeData.GetFloat(ZDOVars.s_health, 1000f)
                - (1000f - WindScar.Woodcut.Value)) < .1f,
                "Wind Scar projectile applies high woodcut damage to real tree");
            Collider treeCollider = tree.GetComponentsInChildren<Collider>().First();
            // The tree's private minimum tool tier is raised to 4 through reflection before a
            // direct impact, and the stored health must not change.
            AccessTools.Field(typeof(TreeBase), "m_minToolTier").SetValue(tree, 4);
            float beforeSecondHit = treeData.GetFloat(ZDOVars.s_health, 1000f);
            WindScar.Impact(player, treeCollider, treeAim, Vector3.forward, 40f, 200f, 0);
            Require(treeData.GetFloat(ZDOVars.s_health, 1000f) == beforeSecondHit,
                "Wind Scar respects tree tool-tier requirement");
            // Each of the tree's log and stump prefabs is spawned 45 units to the side with 1000
            // stored health and hit directly; each must lose some health and is destroyed before
            // the next one.
            foreach (string fieldName in new[] { "m_logPrefab", "m_stubPrefab" })
            {
                GameObject wood = (GameObject)AccessTools.Field(typeof(TreeBase), fieldName)
                    .GetValue(tree);
                Vector3 woodPosition = origin + Vector3.right * 45f;
                GameObject woodObject = Object.Instantiate(wood, woodPosition, Quaternion.identity);
                woodFixtures.Add(woodObject);
                ZDO woodData = woodObject.GetComponent<ZNetView>().GetZDO();
                woodData.Set(ZDOVars.s_health, 1000f);
                // A short wait before the first child collider is read and hit.
                yield return new WaitForSeconds(.3f);
                Collider woodCollider = woodObject.GetComponentsInChildren<Collider>().First();
                WindScar.Impact(player, woodCollider, woodObject.transform.position, Vector3.forward,
                    40f, 200f, 3);
                Require(woodData.GetFloat(ZDOVars.s_health, 1000f) < 1000f,
                    "Wind Scar cuts wood component " + fieldName);
                ZNetScene.instance.Destroy(woodObject);
            }
            // The tree is destroyed and the list emptied, so Guard no longer holds objects that
            // are already gone.
            ZNetScene.instance.Destroy(treeObject);
            woodFixtures.Clear();

            // The same 8 by 8 wall 4 units ahead sits between the eye and the enemy 7 units ahead,
            // so a straight launch toward the enemy must stop at it.
            GameObject windWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            windWall.layer = LayerMask.NameToLayer("static_solid");
            windWall.transform.position = origin + Vector3.forward * 4f + Vector3.up;
            windWall.transform.localScale = new Vector3(8f, 8f, .5f);
            Physics.SyncTransforms();
            health = enemy.GetHealth();
            WindScar.Launch(player, player.GetEyePoint(), (enemy.GetCenterPoint() - player.GetEyePoint()).normalized);
            yield return new WaitForSeconds(.6f);
            Require(enemy.GetHealth() == health, "solid wall stops Wind Scar before enemy");
            Object.Destroy(windWall);
            health = tame.GetHealth();
            // A direct impact on the tame creature's collider bypasses the flight, so only the
            // ally filter is tested.
            WindScar.Impact(player, tame.GetComponentsInChildren<Collider>().First(),
                tame.GetCenterPoint(), Vector3.forward, 40f, 200f, 3);
            Require(tame.GetHealth() == health, "Wind Scar does not damage allied creatures");
            // With the cooldown cleared and stamina emptied, TryCast can only fail on stamina.
            WindScar.NextCast = 0f;
            player.UseStamina(player.GetStamina() + 10f);
            Require(!WindScar.TryCast(player), "Wind Scar refuses casting without stamina");
            Require(RuneBag.Accepts(wind), "default bag accepts Wind Scar");
            plugin.InfoLog("RENTENIX_WIND_PASS: hotbar, equipment, cost, cooldown, slash hit, straight trajectory, "
                + "tree/log/stump woodcut, tool tier, wall, allies, stamina, bag.");

        ItemDrop.ItemData bag = RuneBag.Give(player);
        // Keep the live bag away from 0,0 while tests create temporary runes;
        // otherwise Inventory.AddItem may merge every probe into the container.
        bag.m_gridPos = new Vector2i(4, 0);
        // Hotbar key 5 opens the bag, which was moved to column 4.
        useHotbar.Invoke(player, [5]);
        yield return new WaitForSeconds(.3f);
        Require(RuneBag.OpenItem == bag && InventoryGui.instance.IsContainerOpen(),
            "bag opens native container UI from hotbar");
        Require(RuneBag.View.GetInventory() == RuneBag.Contents && RuneBag.View.IsOwner(),
            "native container uses portable inventory");
        // The player and container grids are private fields of the inventory screen, read through
        // reflection so drops go through the game's own drag code.
        InventoryGrid container = (InventoryGrid)AccessTools.Field(typeof(InventoryGui), "m_containerGrid")
            .GetValue(InventoryGui.instance);
        InventoryGrid playerGrid = (InventoryGrid)AccessTools.Field(typeof(InventoryGui), "m_playerGrid")
            .GetValue(InventoryGui.instance);
        // Dropping the lightning rune at cell 0,0 of the container grid must move it, leaving
        // exactly one item in the bag.
        Require(container.DropItem(player.GetInventory(), rune, 1, new Vector2i(0, 0)),
            "native drag deposits lightning rune");
        Require(!player.GetInventory().ContainsItem(rune) && RuneBag.Contents.GetAllItems().Count == 1,
            "deposit removes original and stores one rune");
        // Prove native drag cannot transfer invalid content in either
        // direction. The failed operation must not remove the source first.
        Require(!container.DropItem(player.GetInventory(), sword, 1, new Vector2i(0, 0)),
            "invalid swap into bag rejected before mutation");
        ItemDrop.ItemData bagRune = RuneBag.Contents.GetItemAt(0, 0);
        // The reverse drag puts the bag rune onto the sword's cell, which would swap the sword
        // into the bag, and must be refused.
        Require(!playerGrid.DropItem(RuneBag.Contents, bagRune, 1, sword.m_gridPos),
            "reverse swap cannot smuggle a sword into bag");
        Require(player.GetInventory().ContainsItem(sword) && RuneBag.Contents.GetAllItems().Count == 1,
            "rejected swaps preserve both inventories");
        Require(!container.DropItem(player.GetInventory(), bag, 1, new Vector2i(1, 0)),
            "bag cannot contain itself");
        // MoveItemToThis is the quick-transfer path; afterwards the bag must hold two runes.
        RuneBag.Contents.MoveItemToThis(player.GetInventory(), surge);
        Require(!player.GetInventory().ContainsItem(surge) && RuneBag.Contents.GetAllItems().Count == 2,
            "quick transfer deposits Surge");
        // A custom-data marker on the stored rune checks that per-item metadata survives the save.
        bagRune.m_customData["RenteNix.TestMarker"] = "preserve-me";
        RuneBag.Close();
        // The player inventory is saved, encoded as base64 and loaded into a fresh 8 by 4
        // inventory. Single requires exactly one bag there, which holds because the second bag is
        // added only after this check.
        ZPackage suppliedItems = new();
        player.GetInventory().Save(suppliedItems);
        Inventory supplied = new("PersistenceProbe", null, 8, 4);
        supplied.Load(new ZPackage(suppliedItems.GetBase64()));
        Inventory restored = RuneBag.Read(supplied.GetAllItems().Single(RuneBag.IsBag));
        Require(restored.GetAllItems().Count == 2 && restored.GetAllItems().Any(i =>
            i.m_customData.TryGetValue("RenteNix.TestMarker", out string value)
            && value == "preserve-me"),
            "character inventory roundtrip preserves contents and rune metadata");
        // Give adds a second bag to the player inventory, and that bag stays there. Later lookups
        // therefore filter on the "RenteNix.RuneBag.v1" key as well as IsBag, which is how the
        // filled bag is told apart from this fresh one.
        Require(RuneBag.Read(RuneBag.Give(player)).GetAllItems().Count == 0,
            "second bag has independent empty storage");
        // Reopening the first bag must work after the second bag was added.
        Require(RuneBag.Open(player, bag), "bag reopens with saved contents");
        // The allowlist is replaced by Stone with auto-save off, and both are restored in finally
        // even if a check throws.
        string originalAccepted = RuneBag.AcceptedPrefabs.Value;
        bool savedConfigState = plugin.Config.SaveOnConfigSet;
        plugin.Config.SaveOnConfigSet = false;
        try
        {
            RuneBag.AcceptedPrefabs.Value = "Stone";
            bagRune = RuneBag.Contents.GetAllItems().First(i =>
                i.m_dropPrefab.name == "RenteNix_LightningRune");
            player.GetInventory().MoveItemToThis(RuneBag.Contents, bagRune);
            Require(player.GetInventory().ContainsItem(bagRune), "removed prefab can still be withdrawn");
            RuneBag.Contents.MoveItemToThis(player.GetInventory(), bagRune);
            // Once the lightning rune is off the allowlist, depositing it fails, so it stays in
            // the player inventory.
            Require(player.GetInventory().ContainsItem(bagRune), "removed prefab cannot be deposited again");
            ItemDrop.ItemData newlyAllowed = Add(player, "Stone", 6);
            RuneBag.Contents.MoveItemToThis(player.GetInventory(), newlyAllowed);
            Require(RuneBag.Contents.GetAllItems().Any(i => i.m_dropPrefab.name == "Stone"),
                "allowlist changes accept another prefab immediately");
            // The stone is taken back out, so the bag again holds only runes before the capacity
            // test.
            player.GetInventory().MoveItemToThis(RuneBag.Contents, RuneBag.Contents.GetAllItems()
                .First(i => i.m_dropPrefab.name == "Stone"));
        }
        finally
        {
            RuneBag.AcceptedPrefabs.Value = originalAccepted;
            plugin.Config.SaveOnConfigSet = savedConfigState;
        }
        // With the allowlist restored the lightning rune goes back in, leaving two items.
        RuneBag.Contents.MoveItemToThis(player.GetInventory(), bagRune);
        // The loop fills the bag from its current count to 8; from two items it adds six fillers.
        for (int i = RuneBag.Contents.GetAllItems().Count; i < 8; i++)
        {
            ItemDrop.ItemData filler = MagicSystem.GiveRune(player);
            RuneBag.Contents.MoveItemToThis(player.GetInventory(), filler);
        }
        // A ninth rune must stay in the player inventory without being lost.
        ItemDrop.ItemData extra = MagicSystem.GiveRune(player);
        RuneBag.Contents.MoveItemToThis(player.GetInventory(), extra);
        Require(RuneBag.Contents.GetAllItems().Count == 8 && player.GetInventory().ContainsItem(extra),
            "full bag rejects ninth rune without loss");

        // The existing drops are recorded so the new drop can be found as the one not in this
        // list.
        ItemDrop[] previousDrops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
        Require(player.DropItem(player.GetInventory(), bag, 1), "filled bag can be dropped");
            Require(RuneBag.OpenItem == null, "moving open bag closes the container safely");
            ItemDrop dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .First(d => !previousDrops.Contains(d) && RuneBag.IsBag(d.m_itemData)
                    && d.m_itemData.m_customData.ContainsKey("RenteNix.RuneBag.v1"));
            Require(RuneBag.Read(dropped.m_itemData).GetAllItems().Count == 8,
                "world drop keeps all eight runes");
            // The dropped item goes through its private Save and Load methods with custom data
            // cleared in between, so the eight-rune count after Load comes only from what Save
            // stored.
            AccessTools.Method(typeof(ItemDrop), "Save").Invoke(dropped, null);
            dropped.m_itemData.m_customData.Clear();
            AccessTools.Method(typeof(ItemDrop), "Load").Invoke(dropped, null);
            Require(RuneBag.Read(dropped.m_itemData).GetAllItems().Count == 8,
                "world item serialization preserves bag contents");
            Require(player.Pickup(dropped.gameObject, false, false), "filled bag can be picked up again");
            bag = player.GetInventory().GetAllItems().First(i => RuneBag.IsBag(i)
                && i.m_customData.ContainsKey("RenteNix.RuneBag.v1"));
            Require(RuneBag.Open(player, bag), "picked up bag reopens");
            yield return new WaitForSeconds(.3f);
            // The private Take All handler of the inventory screen is called through reflection
            // while the bag is open.
            AccessTools.Method(typeof(InventoryGui), "OnTakeAll")
                .Invoke(InventoryGui.instance, null);
            Require(RuneBag.Contents.GetAllItems().Count == 0, "native Take All retrieves bag contents");
            RuneBag.Close();

            // The stored contents are kept, and the prefab list is set to a name that does not
            // exist. Read must throw InvalidOperationException and leave the contents string
            // exactly as it was.
            string validData = bag.m_customData["RenteNix.RuneBag.v1"];
            bag.m_customData["RenteNix.RuneBag.prefabs.v1"] = "RenteNix_MissingDependency_Test";
            bool blocked = false;
            try
            {
                RuneBag.Read(bag);
            }
            catch (InvalidOperationException) { blocked = true; }
            Require(blocked && bag.m_customData["RenteNix.RuneBag.v1"] == validData,
                "missing prefab blocks loading without rewriting stored contents");
            bag.m_customData["RenteNix.RuneBag.prefabs.v1"] = "";
            plugin.InfoLog("RENTENIX_BAG_PASS: native UI, drag, quick transfer, filtering, swaps, nesting, "
                + "capacity, per-item persistence, world drop/load/pickup, take all, missing dependencies.");

            // Three enemies close together: one aimed target and two secondary links.
            ItemDrop.ItemData chain = LightningChain.Give(player);
            Require(chain != null && RuneBag.Accepts(chain), "Chain rune registered and accepted by bag");
            Character chainTarget = Target(player.transform.position + Vector3.right * 6f, false);
            Character secondary = Target(chainTarget.transform.position + Vector3.forward * 1.5f, false);
            Character remove = Target(chainTarget.transform.position - Vector3.forward * 1.5f, false);
            yield return new WaitForSeconds(.3f);
            player.AddStamina(200f);
            LightningChain.NextCast = 0f;
            Aim(player, chainTarget.GetCenterPoint());
            // The right-hand item is recorded before the cast, so the check below can show the
            // cast kept it.
            object heldRight = AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player);
            Require(LightningChain.TryCast(player) && LightningChain.Target == chainTarget,
                "Chain captures aimed creature");
            Require(LightningChain.IsLinked(secondary) && LightningChain.IsLinked(remove)
                && LightningChain.TargetCount <= LightningChain.MaxTargets.Value,
                "Chain captures nearby secondary enemies within limit");
            Vector3 attackStart = secondary.transform.position, attackStart2 = remove.transform.position;
            Vector3 chainStart = chainTarget.transform.position;
            float chainHealth = chainTarget.GetHealth();
            // After 0.7 seconds each linked creature must have moved more than 0.5 units from
            // where it started.
            yield return new WaitForSeconds(.7f);
            Require(Vector3.Distance(chainStart, chainTarget.transform.position) > .5f,
                "Chain physically drags creature toward leash range");
            Require(Vector3.Distance(attackStart, secondary.transform.position) > .5f
                && Vector3.Distance(attackStart2, remove.transform.position) > .5f,
                "Chain pulls all secondary targets");
            Require(chainTarget.GetHealth() == chainHealth
                && AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == heldRight,
                "Chain keeps weapons and does not damage target");
            // The camera is placed behind and above the player, aimed at the midpoint between
            // player and target, so the tether shows in the capture.
            Camera.main.transform.position = player.GetCenterPoint() + Vector3.back * 7f + Vector3.up * 3f;
            Camera.main.transform.rotation = Quaternion.LookRotation((player.GetCenterPoint()
                + chainTarget.GetCenterPoint()) * .5f - Camera.main.transform.position);
            RuneHotbarTest.Capture("lightning-chain.png");
            // A second TryCast while linked releases the target instead of starting a new link,
            // and every link must be cleared.
            Require(LightningChain.TryCast(player) && LightningChain.Target == null,
                "Chain reactivation releases target during cooldown");
            Require(LightningChain.TargetCount == 0, "Chain cancellation releases every target");
            ZNetScene.instance.Destroy(secondary.gameObject);
            ZNetScene.instance.Destroy(remove.gameObject);
            Require(!LightningChain.ValidTarget(tame, player) && !LightningChain.ValidTarget(player, player),
                "Chain excludes allies and player");
            LightningChain.NextCast = 0f;
            Aim(player, chainTarget.GetCenterPoint());
            Require(LightningChain.TryCast(player), "Chain can reacquire released creature");
            // A thin slab on the Default layer is put halfway between player and target; one
            // direct Tick must then break the tether.
            GameObject blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            blocker.layer = LayerMask.NameToLayer("Default");
            blocker.transform.position = (chainTarget.GetCenterPoint() + player.GetCenterPoint()) * .5f;
            blocker.transform.localScale = new Vector3(.3f, 4f, 4f);
            Physics.SyncTransforms();
            LightningChain.Tick();
            Require(LightningChain.Target == null, "Chain breaks when solid obstacle blocks tether");
            Object.Destroy(blocker);
            // Object.Destroy takes effect at the end of the frame, so one frame passes before
            // casting past the spot where the blocker was.
            yield return null;
            LightningChain.NextCast = 0f;
            Aim(player, chainTarget.GetCenterPoint());
            Require(LightningChain.TryCast(player), "Chain reacquires after obstacle removed");
            // Moving the target 3 units beyond Range.Value and calling Tick must break the link.
            chainTarget.transform.position = player.transform.position
                + Vector3.right * (LightningChain.Range.Value + 3f);
            Physics.SyncTransforms();
            LightningChain.Tick();
            Require(LightningChain.Target == null, "Chain breaks beyond maximum range");
            chainTarget.transform.position = player.transform.position + Vector3.right * 5f;
            Physics.SyncTransforms();
            LightningChain.NextCast = 0f;
            Aim(player, chainTarget.GetCenterPoint());
            player.AddStamina(200f);
            float originalDuration = LightningChain.Duration.Value;
            // Auto-save is still off from OnMenu here; Duration is shortened to 1 second, so the
            // link must be gone after 1.2 seconds.
            LightningChain.Duration.Value = 1f;
            Require(LightningChain.TryCast(player), "Chain starts duration probe");
            yield return new WaitForSeconds(1.2f);
            Require(LightningChain.Target == null, "Chain expires and releases creature");
            LightningChain.Duration.Value = originalDuration;
            ZNetScene.instance.Destroy(chainTarget.gameObject);
            plugin.InfoLog("RENTENIX_CHAIN_PASS: targeting, physics drag, release, equipment, no damage, "
                + "ally exclusion, wall and distance break.");

            ItemDrop.ItemData cageRune = RootCage.Give(player);
            Require(cageRune != null && RuneBag.Accepts(cageRune), "Root Cage rune registered and accepted by bag");
            Vector3 cageCenter = player.transform.position + Vector3.left * 5f;
            RootCage.NextCast = 0f;
            player.AddStamina(200f);
            float stagedStamina = player.GetStamina();
            // Starting the cast only enters placement mode, and stamina must stay at its exact
            // value.
            Require(RootCage.TryCast(player) && RootCage.Selecting && player.GetStamina() == stagedStamina,
                "Root Cage enters selection without charging");
            RootCage.Cancel();
            Require(!RootCage.Selecting && player.GetStamina() == stagedStamina, "Root Cage cancellation is free");
            Require(RootCage.TryCast(player), "Root Cage selection restarts");
            // A point 100 units above the player is not valid ground, so Confirm must refuse it
            // without charging.
            Require(!RootCage.Confirm(player.transform.position + Vector3.up * 100f)
                && player.GetStamina() == stagedStamina, "Root Cage rejects invalid placement without cost");
            Vector3 cageGround; Vector3[] segments;
            // GroundArea supplies the ground point that both the aim and the confirmation use.
            Require(RootCage.GroundArea(player, cageCenter, out cageGround, out segments),
                "Root Cage validates supported circular area");
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            Aim(player, cageGround);
            RootCage.Tick();
            // AttackInput is a private static method called through reflection; while placing, it
            // must report false so the attack button does not swing.
            Require(RootCage.Selecting && !(bool)AccessTools.Method(typeof(RootCage), "AttackInput")
                .Invoke(null, [player]), "Root Cage preview reserves attack input");
            RuneHotbarTest.Capture("root-cage-preview.png");
            // Confirmation must create exactly SegmentCount roots and end placement mode.
            Require(RootCage.Confirm(cageGround) && !RootCage.Selecting && RootCage.Roots.Count == RootCage.SegmentCount,
                "Root Cage creates native root ring on confirmation");
            Require(player.GetStamina() < stagedStamina && RootCage.NextCast > Time.time,
                "Root Cage charges stamina and cooldown only on confirmation");
            // After 0.6 seconds the first root must have an enabled mesh between 1 and 6 units
            // tall.
            yield return new WaitForSeconds(.6f);
            CageRoot cageRoot = RootCage.Roots[0];
            Require(cageRoot.GetComponentsInChildren<MeshRenderer>().Any(r => r.enabled
                && r.bounds.size.y > 1f && r.bounds.size.y < 6f),
                "Root Cage animated root remains visible at body height");
            // Logs the renderers of the first root only, as diagnostics for the height check
            // above.
            foreach (CageRoot sampledRoot in RootCage.Roots.Take(1))
            {
                foreach (Renderer renderer in sampledRoot.GetComponentsInChildren<Renderer>())
                    plugin.InfoLog("CAGE_RENDER_PROBE " + renderer.GetType().Name
                        + " enabled=" + renderer.enabled + " bounds=" + renderer.bounds
                        + " root=" + sampledRoot.transform.position
                        + " visual=" + sampledRoot.Visual.position
                        + " scale=" + sampledRoot.Visual.localScale);
            }
            // Each root is paired with the next one, and the modulo wraps the last root back to
            // the first; with 8 roots, root 7 pairs with root 0. A 0.25 sphere cast from 1.5 above
            // the centre toward each gap's midpoint must hit a root within Radius + 1.
            for (int i = 0; i < RootCage.Roots.Count; i++)
            {
                Vector3 midpoint = (RootCage.Roots[i].transform.position
                    + RootCage.Roots[(i + 1) % RootCage.Roots.Count].transform.position) * .5f;
                Vector3 passage = midpoint - cageGround;
                passage.y = 0f;
                Require(Physics.SphereCast(cageGround + Vector3.up * 1.5f, .25f,
                    passage.normalized, out RaycastHit segmentHit, RootCage.Radius.Value + 1f,
                    MagicSystem.WorldMask) && segmentHit.collider.GetComponent<CageRoot>(),
                    "Root Cage adjacent root bodies close passage " + i);
            }
            Require(RootCage.Roots.All(r => r.GetComponent<CapsuleCollider>()
                && !r.GetComponent<BoxCollider>()), "Root Cage uses individual root bodies, no wall panels");
            // The enemy stands at the centre and the ally 1 unit ahead of it, both inside the
            // ring.
            Character cageEnemy = Target(cageGround + Vector3.up * .2f, false);
            Character cageAlly = Target(cageGround + Vector3.up * .2f + Vector3.forward, true);
            float enemyHealthBeforeCage = cageEnemy.GetHealth();
            float allyHealthBeforeCage = cageAlly.GetHealth();
            Require(RootCage.Roots.All(r => !r.CanHit(player) && !r.CanHit(cageAlly)),
                "Root Cage rejects player and allies as attack targets");
            yield return new WaitForSeconds(3.5f);
            // After 3.5 seconds the enemy must have lost health and at least two roots must have
            // landed hits.
            Require(cageEnemy.GetHealth() < enemyHealthBeforeCage && RootCage.Roots.Count(r => r.Hits > 0) >= 2,
                "Root Cage individual roots animate and damage nearby enemy");
            Require(cageAlly.GetHealth() == allyHealthBeforeCage,
                "Root Cage attacks preserve allied creature health");
            ZNetScene.instance.Destroy(cageEnemy.gameObject);
            ZNetScene.instance.Destroy(cageAlly.gameObject);
            // A root must carry renderers but no Character or network view, so it is not treated
            // as a creature or a networked object.
            Require(cageRoot.GetComponentsInChildren<Character>().Length == 0
                && cageRoot.GetComponentsInChildren<ZNetView>().Length == 0
                && cageRoot.GetComponentsInChildren<Renderer>().Length > 0,
                "Root Cage native visuals contain no enemy or network behaviour");
            // The flattened direction toward the first root is reused by the ray and the physics
            // probe below.
            Vector3 towardsRoot = cageRoot.transform.position - cageGround; towardsRoot.y = 0f;
            Require(Physics.Raycast(cageGround + Vector3.up * 1.5f, towardsRoot.normalized, out RaycastHit ringHit,
                RootCage.Radius.Value + 2f, MagicSystem.WorldMask) && ringHit.collider.GetComponent<CageRoot>(),
                "Root Cage collision blocks exit across ring");
            Camera.main.transform.position = cageGround + Vector3.back * 12f + Vector3.up * 9f;
            Camera.main.transform.rotation = Quaternion.LookRotation(cageGround + Vector3.up
                - Camera.main.transform.position);
            RuneHotbarTest.Capture("root-cage.png");
            // The sphere starts 1.2 inside the ring and is pushed outward at 8 units per second
            // without gravity; if nothing stopped it, in 0.35 seconds it would end 1.6 past the
            // radius, so staying inside proves the root blocked it.
            GameObject cageCollisionProbe = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            cageCollisionProbe.name = "CageCollisionProbe";
            cageCollisionProbe.transform.localScale = Vector3.one * .5f;
            cageCollisionProbe.transform.position = cageGround + Vector3.up * 1.5f
                + towardsRoot.normalized * (RootCage.Radius.Value - 1.2f);
            Rigidbody cageProbeBody = cageCollisionProbe.AddComponent<Rigidbody>();
            cageProbeBody.useGravity = false;
            cageProbeBody.linearVelocity = towardsRoot.normalized * 8f;
            yield return new WaitForSeconds(.35f);
            Require(Vector3.Dot(cageCollisionProbe.transform.position - cageGround, towardsRoot.normalized)
                < RootCage.Radius.Value, "Root Cage blocks moving physics body");
            // Root 0 takes slash damage of its full health plus 1. Root 1's health must not
            // change, and root 0's collider must be disabled at once.
            float cageHealth = RootCage.Roots[1].Health;
            HitData cageHit = new(); cageHit.m_damage.m_slash = RootCage.Health.Value + 1f;
            cageRoot.Damage(cageHit);
            Require(RootCage.Roots[1].Health == cageHealth,
                "Root Cage roots have independent health");
            Require(!cageRoot.GetComponent<Collider>().enabled,
                "Root Cage destroyed segment immediately opens passage");
            // The probe is pushed again toward the destroyed root and must end more than 0.3 past
            // the radius.
            cageProbeBody.linearVelocity = towardsRoot.normalized * 8f;
            yield return new WaitForSeconds(.4f);
            Require(Vector3.Dot(cageCollisionProbe.transform.position - cageGround, towardsRoot.normalized)
                > RootCage.Radius.Value + .3f, "Root Cage destroyed segment permits physical escape");
            Object.Destroy(cageCollisionProbe);
            // The private expiry time is set one second into the past through reflection, so the
            // next Tick runs the duration cleanup at once.
            AccessTools.Field(typeof(RootCage), "expires").SetValue(null, Time.time - 1f);
            RootCage.Tick();
            Require(RootCage.Roots.Count == 0, "Root Cage duration cleanup removes all roots");
            plugin.InfoLog("RENTENIX_CAGE_PASS: selection, cancellation, placement, costs, native visual isolation, "
                + "collision, destruction, expiration.");

            yield return null;
            // Spread is set to zero before the channel test; auto-save is still off from OnMenu.
            VineSwarm.Spread.Value = 0f;
            ItemDrop.ItemData vineRune = VineSwarm.Give(player);
            Require(vineRune != null, "Vine Swarm rune registered");
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            Character vineEnemy = Target(player.transform.position + Vector3.forward * 7f, false);
            yield return new WaitForSeconds(.2f);
            // SetControls is private and called through reflection to feed fixed input states to
            // the player.
            MethodInfo controls = AccessTools.Method(typeof(Player), "SetControls");
            player.AddStamina(200f);
            VineSwarm.NextCast = 0f;
            object vineWeapon = AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player);
            Aim(player, vineEnemy.GetCenterPoint());
            Require(VineSwarm.TryCast(player) && VineSwarm.Active, "Vine Swarm begins channel");
            int startVines = VineSwarm.Shots; Vector3 startPosition = player.transform.position;
            float beforeVineHealth = vineEnemy.GetHealth();
            // Forward movement input is sent while channelling, and the player's move direction
            // must stay near zero.
            controls.Invoke(player, [Vector3.forward, false, false, false, false, false, false,
                true, true, true, true, true]);
            Require(((Vector3)AccessTools.Field(typeof(Character), "m_moveDir").GetValue(player)).sqrMagnitude < .001f,
                "Vine Swarm suppresses movement controls");
            float vineStart = Time.time;
            // The player is re-aimed every 0.05 seconds until 0.3 seconds after the channel's
            // duration, so every shot faces the enemy.
            while (Time.time - vineStart < VineSwarm.Duration.Value + .3f)
            {
                Aim(player, vineEnemy.GetCenterPoint());
                yield return new WaitForSeconds(.05f);
            }
            // At least five shots must have been fired and the channel must have ended without
            // help.
            Require(!VineSwarm.Active && VineSwarm.Shots - startVines >= 5,
                "Vine Swarm emits repeated projectiles and ends naturally");
            Require(Vector3.Distance(player.transform.position, startPosition) < .3f,
                "Vine Swarm holds player position while channeling");
            Require(vineEnemy.GetHealth() < beforeVineHealth, "Vine Swarm projectiles damage hostile target");
            Require(AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == vineWeapon,
                "Vine Swarm preserves equipped weapon");
            // The same forward input after the channel must give a real move direction; input is
            // then cleared so the player does not walk during later checks.
            controls.Invoke(player, [Vector3.forward, false, false, false, false, false, false,
                false, false, false, false, false]);
            Require(((Vector3)AccessTools.Field(typeof(Character), "m_moveDir").GetValue(player)).sqrMagnitude > .1f,
                "Vine Swarm restores movement input after channel");
            controls.Invoke(player, [Vector3.zero, false, false, false, false, false, false,
                false, false, false, false, false]);

            player.AddStamina(200f);
            VineSwarm.NextCast = 0f;
            Aim(player, vineEnemy.GetCenterPoint());
            Require(VineSwarm.TryCast(player), "Vine Swarm restarts for cancellation test");
            float vineStamina = player.GetStamina();
            int cancelShots = VineSwarm.Shots;
            // A second TryCast while channelling cancels it, costs no stamina, and no shots follow
            // in the next 0.3 seconds.
            Require(VineSwarm.TryCast(player) && !VineSwarm.Active && player.GetStamina() == vineStamina,
                "Vine Swarm reuse cancels without extra cost");
            yield return new WaitForSeconds(.3f);
            Require(VineSwarm.Shots == cancelShots, "Vine Swarm cancellation stops further emission");
            player.AddStamina(200f);
            VineSwarm.NextCast = 0f;
            Require(VineSwarm.TryCast(player), "Vine Swarm restarts for block cancel");
            // This input state is the one the check below treats as blocking; it must end the
            // channel, and input is cleared afterwards.
            controls.Invoke(player, [Vector3.zero, false, false, false, false, true, true,
                false, false, false, false, false]);
            Require(!VineSwarm.Active, "Vine Swarm blocking cancels and frees player");
            controls.Invoke(player, [Vector3.zero, false, false, false, false, false, false,
                false, false, false, false, false]);
            // A single probe is launched 1 unit above the player's centre toward +X and captured
            // after 0.08 seconds, then checked for projectile or network components.
            VineProjectile vineProbe = VineSwarm.Launch(player, player.GetCenterPoint()
                + Vector3.up, Vector3.right);
            yield return new WaitForSeconds(.08f);
            Camera.main.transform.position = player.GetCenterPoint() + Vector3.back * 5f + Vector3.up * 2f;
            Camera.main.transform.rotation = Quaternion.LookRotation(player.GetCenterPoint()
                + Vector3.right * 3f - Camera.main.transform.position);
            RuneHotbarTest.Capture("vine-swarm.png");
            Require(vineProbe && vineProbe.GetComponentsInChildren<Projectile>().Length == 0
                && vineProbe.GetComponentsInChildren<ZNetView>().Length == 0,
                "Vine Swarm isolates native projectile visuals from gameplay scripts");
            Object.Destroy(vineProbe.gameObject);
            ZNetScene.instance.Destroy(vineEnemy.gameObject);
            plugin.InfoLog("RENTENIX_VINES_PASS: channel, movement lock/restore, repeated projectiles, damage, "
                + "equipment, reuse cancel, block cancel, native visuals.");

            // The hotbar routine runs nested, so its yields and failures also go through Guard.
            IEnumerator hotbarTest = RuneHotbarTest.Run(player);
            while (hotbarTest.MoveNext()) yield return hotbarTest.Current;
            // The Greydwarf is instantiated directly instead of through Target, so it carries no
            // test-subject marking.
            GameObject nontargetPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Greydwarf");
            GameObject nontargetObject = Object.Instantiate(nontargetPrefab,
                player.transform.position + Vector3.right * 3f, Quaternion.identity);
            Character nontarget = nontargetObject.GetComponent<Character>();
            Require(!TestArea.IsSubject(nontarget), "ordinary creature is not a test subject");
            Require(TestArea.IsSubject(enemy) && TestArea.IsSubject(tame),
                "test subjects carry persistent identification");
            // Reset must remove at least the marked enemy and tame creature and leave the ordinary
            // creature in place.
            Require(TestArea.Reset(player.transform.position) >= 2 && nontarget,
                "reset removes test enemies and allies while preserving ordinary creature");
            ZNetScene.instance.Destroy(nontargetObject);
            yield return null;
            // After the ordinary creature is destroyed and a frame has passed, a second Reset must
            // find nothing to remove.
            Require(TestArea.Reset(player.transform.position) == 0, "reset is safe to repeat");
            plugin.InfoLog("RENTENIX_AREA_PASS: marked targets, selective cleanup, repeated reset, "
                + "automatic test cleanup.");
            player.SetGodMode(false);
            plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: hotbar, equipment, reuse, stamina, cooldown, "
                + "projectile, electric damage, knockback, tame exclusion, wall occlusion.");
            // Success path: config values and auto-save are restored before the process exits with
            // code 0.
            RestoreTestConfig();
            Application.Quit(0);
        }
    }
}
