/*
 * Drives the whole in-game check from the main menu: OnMenu arms it once when the launch flag is
 * present, puts every config entry at its default with saving turned off, and starts Run wrapped
 * in Guard. Run builds a throwaway profile and world and waits for the local player. It then
 * either hands off to one focused test chosen by a further launch flag, or runs the full scenario
 * of spell, bag, chain, cage, vine, hotbar and cleanup checks. Every check goes through Require,
 * which throws on failure and logs on success, so a single exception ends the run. Guard turns
 * that exception, or a 240-second timeout, into cleanup and exit code 3, while each successful
 * branch restores the config and quits with 0.
 */
using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration; using HarmonyLib; using Jotunn.Managers; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using UnityEngine;
namespace RenteNix.Test;
internal static class GameplayTest
{
 /// <summary>
 /// started makes OnMenu act at most once per process, even if the menu is shown again. plugin is
 /// the host set there and is used by every log call and by RestoreTestConfig, so nothing here may
 /// run before OnMenu has armed the test.
 /// </summary>
 static bool started; static Plugin plugin;
 /// <summary>
 /// Holds SaveOnConfigSet as it was before the test turned it off; RestoreTestConfig puts it back.
 /// </summary>
 static bool savedAutoSave;
 /// <summary>
 /// Maps each config entry to the boxed value it had before OnMenu replaced it with its default.
 /// Keys are the entries themselves, so a repeated entry overwrites its value rather than adding a
 /// second one.
 /// </summary>
 static readonly Dictionary<ConfigEntryBase,object> savedConfig=new();
 /// <summary>
 /// Writes every saved value back and only then restores the auto-save flag, so the restores happen
 /// while saving is still off and do not each write the file. The map is cleared afterwards, so a
 /// second call restores nothing and only re-applies the flag.
 /// </summary>
 static void RestoreTestConfig()
 {
  foreach(var entry in savedConfig){entry.Key.BoxedValue=entry.Value;}
  savedConfig.Clear();
  plugin.Config.SaveOnConfigSet=savedAutoSave;
 }
 internal static void OnMenu(Plugin host)
 {
   // Both the once-only flag and the command-line switch must pass; without the switch the game
   // starts normally and nothing below is touched.
   if(started||Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-gameplay-test")<0)return;
   started=true; plugin=host;
   savedAutoSave=host.Config.SaveOnConfigSet;
   // Saving is turned off before the defaults are applied, so the defaults live only in memory and
   // the config file keeps its own values.
   host.Config.SaveOnConfigSet=false;
   foreach(var entry in host.Config)
   {
     savedConfig[entry.Value]=entry.Value.BoxedValue;
     // Resetting to defaults makes every test start from the same numbers, whatever the local
     // config holds.
     entry.Value.BoxedValue=entry.Value.DefaultValue;
   }
   // The coroutine runs on the plugin's MonoBehaviour; Guard wraps Run to catch failures and to
   // enforce the time limit.
   host.StartCoroutine(Guard(Run()));
 }
 /// <summary>
 /// Steps the wrapped enumerator by hand so that exceptions it throws can be caught. C# forbids
 /// yield return inside a try block that has a catch clause, so the step happens inside the try and
 /// the yielded value is handed to Unity after it.
 /// </summary>
 static System.Collections.IEnumerator Guard(System.Collections.IEnumerator test)
 {
   // Real time keeps counting even when the time scale changes; the limit runs from the first
   // step.
   float start=Time.realtimeSinceStartup;
   while(true)
   {
     object current;
     try
     {
       // The timeout is checked only when Unity resumes the coroutine, so a single step that never
       // yields cannot be cut short here.
       if(Time.realtimeSinceStartup-start>240f)throw new TimeoutException("Gameplay test timed out.");
       // Run drives its nested routines with MoveNext, so an exception thrown in any of them
       // surfaces here as well.
       if(!test.MoveNext())yield break;
       current=test.Current;
     }
     catch(Exception failure)
     {
       // On any failure this logs with the marker, removes wood fixtures and marked test creatures
       // within 300 units of the player, and restores the config. It then quits with status 3, so
       // a launcher can tell a failure from the 0 returned on success.
       plugin.ErrorLog("RENTENIX_GAMEPLAY_FAIL "+failure);
       ClearWoodFixtures();
       if(Player.m_localPlayer)TestArea.Reset(Player.m_localPlayer.transform.position,300f);
       RestoreTestConfig();
       Application.Quit(3); yield break;
     }
     yield return current;
   }
 }
 /// <summary>
 /// Every check funnels through here. A false value throws, which Guard turns into exit code 3; a
 /// true one logs the message with the pass marker, so the log lists every check that held, in
 /// order.
 /// </summary>
 static void Require(bool value,string message){if(!value)throw new InvalidOperationException(message);plugin.InfoLog("RENTENIX_ASSERT_PASS "+message);}
 /// <summary>
 /// Puts a fresh copy of a prefab's item into the player's inventory as a stack of one, then moves
 /// it to column slot of row 0. Run fires that row with UseHotbarItem(n), which uses column n-1: an
 /// item added at slot 2 is cast with 3. The grid position is overwritten after AddItem without
 /// checking for another item there, so callers clear the inventory first. A missing prefab or a
 /// full inventory throws and fails the run.
 /// </summary>
 static ItemDrop.ItemData Add(Player player,string prefabName,int slot)
 {
  var prefab=PrefabManager.Instance.GetPrefab(prefabName); if(!prefab)throw new InvalidOperationException("Missing "+prefabName);
  // Cloning leaves the prefab's own item data untouched. m_dropPrefab is set because the code
  // filters items by m_dropPrefab.name, as in the bag and registry checks.
  var item=prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab=prefab; item.m_stack=1;
  if(!player.GetInventory().AddItem(item))throw new InvalidOperationException("Inventory full");
  item.m_gridPos=new Vector2i(slot,0); return item;
 }
 /// <summary>
 /// Spawns through TestArea, so the creature carries the test-subject mark that TestArea.Reset
 /// later removes; tamed selects an ally instead of a hostile.
 /// </summary>
 static Character Target(Vector3 point,bool tamed)
 {
   return TestArea.Spawn(point,tamed,true);
 }
 /// <summary>
 /// Moves the main camera 3 units along world -Z and 2 up from the eye point, facing the target,
 /// and separately turns the player's look direction from the eye toward the target. The offset
 /// uses world axes, not the player's facing.
 /// </summary>
 static void Aim(Player player,Vector3 target)
 {
   Vector3 camera=player.GetEyePoint()-Vector3.forward*3f+Vector3.up*2f;
   Camera.main.transform.position=camera; Camera.main.transform.rotation=Quaternion.LookRotation(target-camera); player.SetLookDir((target-player.GetEyePoint()).normalized);
 }
 /// <summary>
 /// Renders one frame of the main camera off screen and writes it as a 1280x720 PNG into the
 /// evidence folder beside the game root's parent. File.WriteAllBytes throws if that folder does
 /// not exist, which fails the run through Guard.
 /// </summary>
 static void CaptureView(string filename="lightning-cast.png")
 {
   Camera camera=Camera.main; RenderTexture saved=camera.targetTexture,active=RenderTexture.active;
   RenderTexture buffer=RenderTexture.GetTemporary(1280,720,24);
   Texture2D image=new Texture2D(1280,720,TextureFormat.RGB24,false);
   try
   {
     // ReadPixels copies from RenderTexture.active, so the buffer must be made active after the
     // render and before the read.
     camera.targetTexture=buffer; camera.Render(); RenderTexture.active=buffer;
     image.ReadPixels(new Rect(0,0,1280,720),0,0); image.Apply();
     File.WriteAllBytes(Path.GetFullPath(Path.Combine(Paths.GameRootPath,"..","evidence",filename)),image.EncodeToPNG());
   }
   finally
   {
     // Runs even when rendering or writing throws. The camera goes back to drawing on screen, the
     // previous active texture is restored, and neither the temporary buffer nor the texture is
     // left behind.
     camera.targetTexture=saved; RenderTexture.active=active; RenderTexture.ReleaseTemporary(buffer); UnityEngine.Object.Destroy(image);
   }
 }

 /// <summary>
 /// Vine Swarm checks, used both by the vines-only flag and at the end of the full scenario. They
 /// cover a full channel with movement lock, damage and weapon retention, cancelling by reuse and
 /// by blocking, a visual-only probe, and the curve math of single vines.
 /// </summary>
 static System.Collections.IEnumerator RunVines(Player player)
 {
   // Spread is set to zero before the first cast and stays that way for the rest of this routine.
   VineSwarm.Spread.Value=0f;
   Require(VineSwarm.Give(player)!=null,"Vine Swarm rune registered");
   Cursor.visible=false; Cursor.lockState=CursorLockMode.Locked;
   // Places a hostile target 7 units along world +Z from the player; the short wait lets it finish
   // spawning before its health is read.
   Character vineEnemy=Target(player.transform.position+Vector3.forward*7f,false); yield return new WaitForSeconds(.2f);
   // SetControls is private, so it is reached by reflection. The calls below pass a move direction
   // followed by eleven flags.
   var controls=AccessTools.Method(typeof(Player),"SetControls");
   // Stamina is topped up and the cooldown cleared, so only the channel logic itself decides
   // whether the cast succeeds.
   player.AddStamina(200f); VineSwarm.NextCast=0f;
   // The right-hand item is read now so the test can later prove the channel did not swap it out.
   object vineWeapon=AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player);
   Aim(player,vineEnemy.GetCenterPoint());
   Require(VineSwarm.TryCast(player)&&VineSwarm.Active,"Vine Swarm begins channel");
   int startVines=VineSwarm.Shots; Vector3 startPosition=player.transform.position; float beforeVineHealth=vineEnemy.GetHealth();
   // Sends forward movement with the last five flags set; while channeling, the player's m_moveDir
   // must stay at zero despite this input.
   controls.Invoke(player,new object[] { Vector3.forward,false,false,false,false,false,false,true,true,true,true,true });
   Require(((Vector3)AccessTools.Field(typeof(Character),"m_moveDir").GetValue(player)).sqrMagnitude<.001f,"Vine Swarm suppresses movement controls");
   float vineStartTime=Time.time;
   // Re-aims every 0.05 s until 0.3 s past the configured duration, so the channel ends by itself
   // rather than being cancelled.
   while(Time.time-vineStartTime<VineSwarm.Duration.Value+.3f){Aim(player,vineEnemy.GetCenterPoint());yield return new WaitForSeconds(.05f);}
   // At least five shots must have left during the channel, counted from the value Shots had when
   // the channel started.
   Require(!VineSwarm.Active && VineSwarm.Shots-startVines>=5,"Vine Swarm emits repeated projectiles and ends naturally");
   Require(Vector3.Distance(player.transform.position,startPosition)<.3f,"Vine Swarm holds player position while channeling");
   Require(vineEnemy.GetHealth()<beforeVineHealth,"Vine Swarm projectiles damage hostile target");
   Require(AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player)==vineWeapon,"Vine Swarm preserves equipped weapon");
   // The same forward input with every flag cleared; now that the channel is over, it must reach
   // m_moveDir again.
   controls.Invoke(player,new object[] { Vector3.forward,false,false,false,false,false,false,false,false,false,false,false });
   Require(((Vector3)AccessTools.Field(typeof(Character),"m_moveDir").GetValue(player)).sqrMagnitude>.1f,"Vine Swarm restores movement input after channel");
   // Zero input clears the movement so the player stands still for the cancel checks.
   controls.Invoke(player,new object[] { Vector3.zero,false,false,false,false,false,false,false,false,false,false,false });
   player.AddStamina(200f); VineSwarm.NextCast=0f; Aim(player,vineEnemy.GetCenterPoint());
   Require(VineSwarm.TryCast(player),"Vine Swarm restarts for cancellation test");
   // Stamina and the shot count are read after the restart has been paid for, so the reuse below
   // must cost nothing and fire nothing more.
   float beforeCancelStamina=player.GetStamina(); int cancelShots=VineSwarm.Shots;
   Require(VineSwarm.TryCast(player)&&!VineSwarm.Active&&player.GetStamina()==beforeCancelStamina,"Vine Swarm reuse cancels without extra cost");
   // Waiting 0.3 s with no new shots shows that emission really stopped, not just that the channel
   // is marked inactive.
   yield return new WaitForSeconds(.3f); Require(VineSwarm.Shots==cancelShots,"Vine Swarm cancellation stops further emission");
   player.AddStamina(200f); VineSwarm.NextCast=0f;
   Require(VineSwarm.TryCast(player),"Vine Swarm restarts for block cancel");
   // Sets only the two flags the test treats as block input; the channel must end at once.
   controls.Invoke(player,new object[] { Vector3.zero,false,false,false,false,true,true,false,false,false,false,false });
   Require(!VineSwarm.Active,"Vine Swarm blocking cancels and frees player");
   // Clears all input again so the block state does not carry into later checks.
   controls.Invoke(player,new object[] { Vector3.zero,false,false,false,false,false,false,false,false,false,false,false });
   // Launches a single vine sideways from above the player with seed 0; it serves only the
   // screenshot and the component check.
   VineProjectile vineProbe=VineSwarm.Launch(player,player.GetCenterPoint()+Vector3.up,Vector3.right,0,0f);
   yield return new WaitForSeconds(.08f);
   // Places the camera 5 back and 2 up from the player, looking 3 units to the right, where the
   // probe is heading.
   Camera.main.transform.position=player.GetCenterPoint()+Vector3.back*5f+Vector3.up*2f;
   Camera.main.transform.rotation=Quaternion.LookRotation((player.GetCenterPoint()+Vector3.right*3f)-Camera.main.transform.position);
   RuneHotbarTest.Capture("vine-swarm.png");
   // The probe must still exist and carry no Projectile or ZNetView anywhere below it, so the
   // native visuals it shows bring none of those scripts along.
   Require(vineProbe && vineProbe.GetComponentsInChildren<Projectile>().Length==0 && vineProbe.GetComponentsInChildren<ZNetView>().Length==0,"Vine Swarm isolates native projectile visuals from gameplay scripts");
   UnityEngine.Object.Destroy(vineProbe.gameObject);
   ZNetScene.instance.Destroy(vineEnemy.gameObject);
   // Serpentine curve math and in-flight motion.
   float maxOffset=0f;
   // Samples the offset every 0.5 from 0.5 to 19.5 for seed 1234, 39 samples, keeping the largest
   // magnitude; both ends are checked separately below.
   for(float t=0.5f;t<20f;t+=0.5f)maxOffset=Mathf.Max(maxOffset,VineProjectile.PathOffset(1234,t,20f,24f,.6f,1.2f).magnitude);
   // At t equal to 0 and at t equal to the third argument, 20, the offset must be exactly zero, so
   // every vine leaves from the hand and meets the aim point.
   Require(VineProjectile.PathOffset(1234,0f,20f,24f,.6f,1.2f)==Vector2.zero && VineProjectile.PathOffset(1234,20f,20f,24f,.6f,1.2f)==Vector2.zero,
    "Vine Swarm curve starts at the hand and converges on the aim point");
   // The widest sampled offset must exceed 0.15 and stay at or under the fixed upper bound.
   Require(maxOffset>.15f && maxOffset<=.67200005f,"Vine Swarm curve deviates within CurveAmplitude");
   // Identical arguments must give identical results, and changing only the seed from 77 to 78
   // must change the result at t = 9.
   Require(VineProjectile.PathOffset(77,9f,20f,24f,.6f,1.2f)==VineProjectile.PathOffset(77,9f,20f,24f,.6f,1.2f)
    && VineProjectile.PathOffset(77,9f,20f,24f,.6f,1.2f)!=VineProjectile.PathOffset(78,9f,20f,24f,.6f,1.2f),
    "Vine Swarm curve is deterministic per seed and varies between vines");
   // Setting either the fifth or the sixth argument to zero must collapse the offset at t = 9 to
   // zero.
   Require(VineProjectile.PathOffset(77,9f,20f,24f,0f,1.2f)==Vector2.zero && VineProjectile.PathOffset(77,9f,20f,24f,.6f,0f)==Vector2.zero,
    "Vine Swarm zero intensity or frequency keeps a straight line");
   // Launches a live vine with seed 4242 sideways, 3 units above the player's centre, to watch its
   // motion frame by frame.
   VineProjectile curvedProbe=VineSwarm.Launch(player,player.GetCenterPoint()+Vector3.up*3f,Vector3.right,4242,0f);
   float maxLateral=0f; float curveStart=Time.time;
   // Samples Lateral every frame for half a second or until the vine is gone; the largest value
   // must exceed 0.1.
   while(curvedProbe && Time.time-curveStart<.5f){maxLateral=Mathf.Max(maxLateral,curvedProbe.Lateral);yield return null;}
   Require(maxLateral>.1f,$"Vine Swarm projectile serpentines in flight (lateral {maxLateral:0.00}m)");
   // The vine may already have removed itself, hence the check before Destroy.
   if(curvedProbe)UnityEngine.Object.Destroy(curvedProbe.gameObject);
   plugin.InfoLog("RENTENIX_VINES_PASS: channel, movement lock/restore, repeated projectiles, damage, equipment, reuse cancel, block cancel, native visuals, serpentine curve.");
 }
/// <summary>
/// Blessing of Nature checks, run by the nature-only flag: activation from the normal hotbar,
/// stamina cost, delayed healing over time, filtering by radius and faction, total healing, expiry,
/// weapon retention, and that the native source effect keeps its values.
/// </summary>
static System.Collections.IEnumerator RunNature(Player player)
 {
   float stable=0f;
   // Waits for three seconds in a row without cutscene or teleport; any frame in either state
   // resets the count to zero.
   while(stable<3f){stable=player.InCutscene()||player.IsTeleporting()?0f:stable+Time.deltaTime;yield return null;}
   NatureBlessing.Prepare();
   Require(NatureBlessing.Native.name=="SE_Greydwarf_shaman_heal","native Shaman healing source resolved");
   // Clears the inventory so the sword lands in column 0 and the rune in column 1, which hotbar
   // key 2 fires below.
   player.GetInventory().RemoveAll(); var sword=Add(player,"SwordBronze",0); player.EquipItem(sword,false);
   Require(RuneBag.Accepts(Add(player,"RenteNix_NatureBlessingRune",1)),"Nature rune accepted by default bag");
   // The ally 2 units to the right and the enemy 2 to the left stand close; the second ally 10
   // ahead is the out-of-range case.
   var ally=Target(player.transform.position+Vector3.right*2f,true); var enemy=Target(player.transform.position+Vector3.left*2f,false); var far=Target(player.transform.position+Vector3.forward*10f,true);
   // After a short spawn wait everyone is set to 5 health, so any later gain can only come from
   // the blessing.
   yield return new WaitForSeconds(.3f); player.SetHealth(5f);ally.SetHealth(5f);enemy.SetHealth(5f);far.SetHealth(5f);
   player.AddStamina(200f);NatureBlessing.NextCast=0f;Cursor.visible=false;Cursor.lockState=CursorLockMode.Locked;
   // Logs the player states that could block a cast, plus the prefab in column 1, so a failed
   // activation can be traced in the log.
   plugin.InfoLog("NATURE_STATE dead="+player.IsDead()+" attack="+player.InAttack()+" teleport="+player.IsTeleporting()+" cutscene="+player.InCutscene()+" attached="+player.IsAttached()+" stagger="+player.IsStaggering()+" dodge="+player.IsDodgeInvincible()+" slot="+player.GetInventory().GetItemAt(1,0)?.m_dropPrefab?.name);
   float beforeStamina=player.GetStamina();
   // Key 2 fires column 1, where the rune was added.
   AccessTools.Method(typeof(Player),"UseHotbarItem").Invoke(player,new object[] { 2 });
   Require(NatureBlessing.NextCast>Time.time,"Nature rune activates from normal hotbar");
   // Stamina must drop by exactly the configured cost, within 0.1.
   Require(Mathf.Abs(player.GetStamina()-(beforeStamina-NatureBlessing.Cost.Value))<.1f,"Nature charges activation stamina");
   // Health is still exactly 5 right after the cast, so no part of the healing is applied at once.
   Require(player.GetHealth()==5f&&ally.GetHealth()==5f,"Nature healing is not instantaneous");
   // The status effect is looked up by the stable hash of its name.
   int hash=StringExtensionMethods.GetStableHashCode("RenteNix_NatureBlessing");
   Require(player.GetSEMan().GetStatusEffect(hash)&&ally.GetSEMan().GetStatusEffect(hash),"Nature applies to caster and nearby tame");
   Require(!enemy.GetSEMan().GetStatusEffect(hash)&&!far.GetSEMan().GetStatusEffect(hash),"Nature excludes enemies and allies outside radius");
   Require(!NatureBlessing.TryCast(player),"Nature cooldown blocks repeated cast");
   yield return new WaitForSeconds(1.3f);
   // After 1.3 s health has risen but the ally is still under 25, so the healing is spread over
   // time.
   Require(player.GetHealth()>5f&&ally.GetHealth()>5f&&ally.GetHealth()<25f,"Nature restores health gradually");
   RuneHotbarTest.Capture("blessing-of-nature.png");
   // Four more seconds bring the total to 5.3 s after the cast.
   yield return new WaitForSeconds(4.0f);
   Require(!player.GetSEMan().GetStatusEffect(hash)&&!ally.GetSEMan().GetStatusEffect(hash),"Nature expires after configured duration");
   // Starting from 5, the ally must end between 24.9 and 25.2, which is about 20 healed in total
   // with a small tolerance.
   Require(ally.GetHealth()>=24.9f&&ally.GetHealth()<25.2f,"Nature delivers configured total healing");
   Require(enemy.GetHealth()==5f&&far.GetHealth()==5f,"Nature does not heal excluded creatures");
   Require(AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player)==sword,"Nature preserves equipped weapon");
   // The native effect must still hold 20 and 4, so Prepare and the blessing leave that shared
   // native object as it was.
   Require(NatureBlessing.Native.m_healthOverTime==20f&&NatureBlessing.Native.m_ttl==4f,"Native Shaman settings remain unchanged");
   plugin.InfoLog("RENTENIX_NATURE_PASS"); yield break;
  }
 /// <summary>
 /// Holds the tree, log and stump objects spawned by the Wind Scar checks, so Guard can remove them
 /// if a check fails partway through.
 /// </summary>
 private static System.Collections.Generic.List<UnityEngine.GameObject> woodFixtures = new System.Collections.Generic.List<UnityEngine.GameObject>();

 /// <summary>
 /// Destroys only fixtures that still exist, through ZNetScene, and skips all of them when there is
 /// no ZNetScene; the list is emptied either way.
 /// </summary>
 static void ClearWoodFixtures()
{
    foreach (UnityEngine.GameObject fixture in woodFixtures) { if (fixture && ZNetScene.instance) { ZNetScene.instance.Destroy(fixture); } }
    woodFixtures.Clear();
}

 /// <summary>
 /// Main test routine. It sets up the world and the player, then checks the launch flags in a fixed
 /// order and runs the first focused test that matches; only when none matches does it run the full
 /// scenario.
 /// </summary>
 static System.Collections.IEnumerator Run()
 {
  // Keeps the game updating while its window is unfocused, so the waits and frame-based checks
  // still advance.
  Application.runInBackground=true;
  while(!MagicSystem.RuneReady){yield return null;}yield return new WaitForSeconds(3f);
  // A timestamped name with the MagicTest_ prefix keeps each run's profile separate.
  string runName="MagicTest_"+DateTime.Now.ToString("yyyyMMdd_HHmmss");
  // m_firstSpawn is private, so it is cleared by reflection before saving; the save must succeed
  // or the run fails.
  var profile=new PlayerProfile(runName,FileHelpers.FileSource.Legacy);profile.SetName("Teste de Runas");AccessTools.Field(typeof(PlayerProfile),"m_firstSpawn").SetValue(profile,false);Require(profile.Save(),"fresh local profile saved");
  Game.SetProfile(runName,FileHelpers.FileSource.Legacy);
  // A world name stored in the evidence folder is reused by later runs; without that file the new
  // profile name becomes the world name and is written back.
  string reservation=Path.GetFullPath(Path.Combine(Paths.GameRootPath,"..","evidence","test-world.txt"));
  string world=File.Exists(reservation)?File.ReadAllText(reservation).Trim():runName;
  // Only a world whose name starts with the MagicTest_ prefix is accepted, so the reservation file
  // cannot point the test at any other world.
  Require(world.StartsWith("MagicTest_",StringComparison.Ordinal),"integration world has reserved name");
  Directory.CreateDirectory(Path.GetDirectoryName(reservation)); File.WriteAllText(reservation,world);
  var worldObject=World.GetCreateWorld(world,FileHelpers.FileSource.Legacy);
  // Starts a local server with this world before the main scene loads; LoadMainScene is private on
  // the menu object and is called by reflection.
  ZNet.SetServer(true,false,false,runName,"",worldObject);ZNet.ResetServerHost();
  var startup=UnityEngine.Object.FindFirstObjectByType<FejdStartup>();
  AccessTools.Method(typeof(FejdStartup),"LoadMainScene").Invoke(startup,null);
  plugin.InfoLog("RENTENIX_GAMEPLAY_WORLD "+runName);
  // Waits for the local player to exist, then for cutscene and teleport to end, plus 2 s for the
  // world to settle.
  while(!Player.m_localPlayer){yield return null;}
  var player=Player.m_localPlayer; while(player.InCutscene()||player.IsTeleporting())yield return null;yield return new WaitForSeconds(2f);
  // God mode keeps the player alive during the test; it is turned off only at the end of the full
  // scenario.
  player.SetGodMode(true);
  // Clears marked test creatures within 300 units, which also removes any left in a reused world.
  TestArea.Reset(player.transform.position,300f);
  // Profiling branch. With the extra idle flag it measures only the idle rune bar; otherwise it
  // measures idle play, 30 targets, and an open bag holding every rune.
  if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-profile-test")>=0)
  {
    if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-idle-profile-test")>=0)
    {
// Opens a bag so the runes can be moved into it; the first eight registered runes are then bound
// to slots 0 to 7 from the bag's contents.
var oldBag=RuneBag.Give(player); RuneBag.Open(player,oldBag);
      int slot=0;
      foreach(var rune in RuneRegistry.All.Take(8))
      {
         LabBench.Give(player,rune.Prefab);
         // The last matching item is taken, so the copy just given is the one moved even if an
         // older copy of the same rune exists.
         var item=player.GetInventory().GetAllItems().Last(x=>x.m_dropPrefab && x.m_dropPrefab.name==rune.Prefab);
         RuneBag.Contents.MoveItemToThis(player.GetInventory(),item);
         Require(RuneHotbar.Bind(slot++,item,RuneBag.Contents),"idle profile binding");
      }
      // Closes the bag and the inventory and turns rune mode on, so only the blue bar is on screen
      // while measuring.
      RuneBag.Close(); InventoryGui.instance.Hide(); RuneHotbar.RuneMode=true;
      yield return new WaitForSeconds(5f);
      // Three captures with 2 s between them; each waits until the profiler reports it is done.
      for(int capture=1;capture<=3;capture++)
      {
        Require(RuneHotbar.CanvasObject&&RuneHotbar.CanvasObject.activeInHierarchy&&!InventoryGui.IsVisible(),"idle blue bar visible with inventory closed");
        // No poison clouds and no active Surge may be present, so only the idle bar shows up in
        // the capture.
        Require(PoisonNova.RegisteredCloudCount==0&&!SurgeSystem.Active,"idle no clouds or surge");
        UpdateProfiler.Start(30,"blue-bar-idle-"+capture);
        while(UpdateProfiler.Active)yield return null;
        yield return new WaitForSeconds(2f);
      }
      RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: idle blue bar profiling"); Application.Quit(0); yield break;
    }
    yield return new WaitForSeconds(5f);
    UpdateProfiler.Start(30,"idle");
    while(UpdateProfiler.Active)yield return null;
    // Places thirty targets in a 6 by 5 grid 1 unit up: x is (i%6-3)*2, from -6 to 4, and z is
    // 5+(i/6)*2, from 5 to 13; for example i = 7 lands at x -4, z 7.
    for(int i=0;i<30;i++){TestArea.Spawn(player.transform.position+new Vector3((i%6-3)*2,1,5+i/6*2),false,true);}
    yield return new WaitForSeconds(3f);
    UpdateProfiler.Start(30,"30-targets");
    while(UpdateProfiler.Active)yield return null;
    var bag=RuneBag.Give(player); RuneBag.Open(player,bag);
    foreach(var rune in RuneRegistry.All)
    {
       LabBench.Give(player,rune.Prefab);
       // Unlike the idle branch, LastOrDefault is used here, so a rune whose item is not found is
       // skipped instead of failing the run.
       var item=player.GetInventory().GetAllItems().LastOrDefault(x=>x.m_dropPrefab&&x.m_dropPrefab.name==rune.Prefab);
       if(item!=null)RuneBag.Contents.MoveItemToThis(player.GetInventory(),item);
    }
    yield return new WaitForSeconds(2f);
    UpdateProfiler.Start(30,"bag-open-30-targets");
    while(UpdateProfiler.Active)yield return null;
    // Reset within 100 units removes the thirty targets before exit.
    RuneBag.Close(); TestArea.Reset(player.transform.position,100f);
    RestoreTestConfig();
    plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: update profiling captures");
    Application.Quit(0);yield break;
  }

   // Each focused flag below runs one test routine to completion, restores the config, logs its
   // pass marker and exits with 0; the first matching flag wins.
   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-audio-rune-test")>=0)
  {
   // The nested routine is stepped by hand and its values passed up, so its waits reach Unity and
   // its exceptions reach Guard.
   var audio=RuneAudioTest.Run(player); while(audio.MoveNext())yield return audio.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Rune audio"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-playback-test")>=0)
  {
   var playbackModes=PlaybackTest.Run(player); while(playbackModes.MoveNext())yield return playbackModes.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Playback modes"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-vines-test")>=0)
   {
     // Waits up to 10 s for the player to leave attack, attachment, cutscene, teleport or stagger,
     // then continues either way.
     float vinesReady=Time.time+10f;
     while((player.InAttack()||player.IsAttached()||player.InCutscene()||player.IsTeleporting()||player.IsStaggering())&&Time.time<vinesReady)yield return null;
     yield return new WaitForSeconds(1f);
     // Clears marked creatures within 100 units before the vine routine places its own target.
     TestArea.Reset(player.transform.position,100f);
     var vines=RunVines(player); while(vines.MoveNext())yield return vines.Current;
     RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Vine Swarm only"); Application.Quit(0); yield break;
   }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-corrosive-test")>=0)
  {
   var corrosion=CorrosiveRainTest.Run(player); while(corrosion.MoveNext())yield return corrosion.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Corrosive Rain only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-waterwalk-test")>=0)
  {
   var waterWalking=WaterWalkingTest.Run(player); while(waterWalking.MoveNext())yield return waterWalking.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Water Walking only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-spirit-test")>=0)
  {
   var spirit=SpiritBallTest.Run(player); while(spirit.MoveNext())yield return spirit.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Spirit Ball only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-tectonic-test")>=0)
  {
   var tectonic=TectonicSpikeTest.Run(player); while(tectonic.MoveNext())yield return tectonic.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Tectonic Spike only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-equinox-test")>=0)
  {
   var equinox=EquinoxTest.Run(player); while(equinox.MoveNext())yield return equinox.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Equinox only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-soul-test")>=0)
  {
   var soulLink=SoulLinkTest.Run(player); while(soulLink.MoveNext())yield return soulLink.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Soul Link only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-bonds-test")>=0)
  {
   var fatalBonds=FatalBondsTest.Run(player); while(fatalBonds.MoveNext())yield return fatalBonds.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Fatal Bonds only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-awaken-test")>=0)
  {
   var awakening=NatureAwakeningTest.Run(player); while(awakening.MoveNext())yield return awakening.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Nature's Awakening only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-undying-test")>=0)
  {
   var undying=UndyingWillTest.Run(player); while(undying.MoveNext())yield return undying.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Undying Will only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-energy-wave-test")>=0)
  {
   var energyWave=EnergyWaveTest.Run(player); while(energyWave.MoveNext())yield return energyWave.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Energy Wave only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-madness-test")>=0)
  {
   var madness=YagluthMadnessTest.Run(player); while(madness.MoveNext())yield return madness.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Yagluth Madness only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-moder-flight-test")>=0)
  {
   var flight=ModerFlightTest.Run(player); while(flight.MoveNext())yield return flight.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Moder Flight only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-ice-breath-test")>=0)
  {
   var iceBreath=IceBreathTest.Run(player); while(iceBreath.MoveNext())yield return iceBreath.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Ice Breath only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-astral-test")>=0)
  {
   var astralProjection=AstralProjectionTest.Run(player); while(astralProjection.MoveNext())yield return astralProjection.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Astral Projection only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-crystal-pillar-test")>=0)
  {
   var crystalPillar=CrystalPillarTest.Run(player); while(crystalPillar.MoveNext())yield return crystalPillar.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Crystal Pillar only"); Application.Quit(0); yield break;
  }

  
  if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-blob-bomb-test")>=0)
  {
    var blobBomb=BlobBombTest.Run(player); while(blobBomb.MoveNext())yield return blobBomb.Current;
    RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Blob Bomb only"); Application.Quit(0); yield break;
  }

if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-magic-missile-test")>=0)
  {
   var magicMissile=MagicMissileTest.Run(player); while(magicMissile.MoveNext())yield return magicMissile.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Magic Missile only"); Application.Quit(0); yield break;
  }

   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-poison-test")>=0)
  {
   var poison=PoisonTest.Run(player); while(poison.MoveNext())yield return poison.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Poison Nova only"); Application.Quit(0); yield break;
  }

   // Registry and hotbar checks: the number of runes and their declared traits and locks, which
   // runes flight blocks, the bag filter, and a cast through the normal hotbar.
   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-registry-test")>=0)
   {
     float registryReady=Time.time+10f;
     while((player.InCutscene()||player.IsTeleporting()||player.IsAttached()||player.InAttack())&&Time.time<registryReady)yield return null;
     // Exactly twenty-eight definitions must exist, all of them registered.
     Require(RuneRegistry.All.Count()==28&&RuneRegistry.All.All(d=>d.Registered),"all twenty-eight lab runes registered centrally");
     Require(RuneRegistry.All.Where(d=>d.Takes(RuneTraits.Passive)).Select(d=>d.Alias).SequenceEqual(new[]{"undying"})
       &&RuneRegistry.All.Where(d=>d.Takes(RuneTraits.Passive)).All(d=>d.Lock==RuneLock.None&&!d.Takes(RuneTraits.Control)&&d.SlotLabel!=null),
       "passive runes declared: undying (no lock, not control, slot label)");
     Require(RuneRegistry.All.Where(d=>d.Takes(RuneTraits.Control)).Select(d=>d.Alias).OrderBy(a=>a).SequenceEqual(new[]{"astral","breath","wave"}),
       "control runes declared: astral, breath, wave");
     // Each lock is written as alias:lock and the list sorted, so it must match exactly, which
     // also means no other rune may carry a lock.
     Require(RuneRegistry.All.Where(d=>d.Lock!=RuneLock.None).Select(d=>d.Alias+":"+d.Lock).OrderBy(a=>a).SequenceEqual(new[]{"astral:Exclusive","breath:Exclusive","flight:ControlRunes","wave:Exclusive"}),
       "rune locks declared: astral/breath/wave exclusive, flight control runes only");
     float flightReady=Time.time+10f;
     while((player.InAttack()||player.IsStaggering())&&Time.time<flightReady)yield return null;
     // TestVertical is set to 0 before the cast; it is set back to null when flight stops.
     player.AddStamina(500f); ModerFlight.NextCast=0f; ModerFlight.TestVertical=0f;
     Require(ModerFlight.TryCast(player)&&ModerFlight.Active,"flight active for the lock checks");
     var flightDef=RuneRegistry.All.First(d=>d.Alias=="flight");
     // For every rune, a loose copy of its item asks Blocker whether it may cast now: only astral,
     // breath and wave must name the flight definition, and all others must get null.
     foreach(var probe in RuneRegistry.All)
     {
       var probePrefab=PrefabManager.Instance.GetPrefab(probe.Prefab);
       var probeItem=probePrefab.GetComponent<ItemDrop>().m_itemData.Clone(); probeItem.m_dropPrefab=probePrefab;
       var blockerNow=RuneRegistry.Blocker(player,probeItem);
       bool expected=probe.Alias=="astral"||probe.Alias=="breath"||probe.Alias=="wave";
       Require(expected?blockerNow==flightDef:blockerNow==null,"in flight, "+probe.Alias+(expected?" refused (control rune)":" allowed"));
     }
     // Each of the three control runes is then cast through RuneRegistry.Cast with its cooldown
     // cleared; the cast must fail, the spell must stay inactive and flight must stay active.
     var astralItem=PrefabManager.Instance.GetPrefab("RenteNix_AstralProjectionRune").GetComponent<ItemDrop>().m_itemData.Clone(); astralItem.m_dropPrefab=PrefabManager.Instance.GetPrefab("RenteNix_AstralProjectionRune");
     AstralProjection.NextCast=0f;
     Require(!RuneRegistry.Cast(player,astralItem)&&!AstralProjection.Active&&ModerFlight.Active,"Astral Projection cast refused in flight");
     var iceItem=PrefabManager.Instance.GetPrefab("RenteNix_IceBreathRune").GetComponent<ItemDrop>().m_itemData.Clone(); iceItem.m_dropPrefab=PrefabManager.Instance.GetPrefab("RenteNix_IceBreathRune");
     IceBreath.NextCast=0f;
     Require(!RuneRegistry.Cast(player,iceItem)&&!IceBreath.Active&&ModerFlight.Active,"Ice Breath cast refused in flight");
     var waveItem=PrefabManager.Instance.GetPrefab("RenteNix_EnergyWaveRune").GetComponent<ItemDrop>().m_itemData.Clone(); waveItem.m_dropPrefab=PrefabManager.Instance.GetPrefab("RenteNix_EnergyWaveRune");
     EnergyWave.NextCast=0f;
     Require(!RuneRegistry.Cast(player,waveItem)&&!EnergyWave.Active&&ModerFlight.Active,"Energy Wave cast refused in flight");
     // Stops flight and clears its test override, then waits up to 8 s for the player to touch
     // ground, plus half a second.
     ModerFlight.Stop("registry test");ModerFlight.TestVertical=null;ModerFlight.NextCast=0f;
     float settleBeforeScenario=Time.time+8f;
     while(!player.IsOnGround()&&Time.time<settleBeforeScenario)yield return null;yield return new WaitForSeconds(.5f);
     // The previous allowlist is kept to put back after the filter check; saving has been off
     // since OnMenu, so the temporary value never reaches the file.
     string old=RuneBag.AcceptedPrefabs.Value;
     foreach(var definition in RuneRegistry.All)
     {
       var prefab=PrefabManager.Instance.GetPrefab(definition.Prefab);
       Require(prefab&&RuneHotbar.Supported(prefab.GetComponent<ItemDrop>().m_itemData),"registered hotbar support "+definition.Alias);
     }
      // A custom allowlist that names only another prefab must turn away a built-in rune.
      RuneBag.AcceptedPrefabs.Value="ExternalRune";
      Require(!RuneBag.Accepts(PrefabManager.Instance.GetPrefab("RenteNix_WindScarRune").GetComponent<ItemDrop>().m_itemData),"custom bag filter still excludes native rune");
      RuneBag.AcceptedPrefabs.Value=old;
     // Sword, shield and rune go to columns 0, 1 and 2, so the rune fires with key 3; camera and
     // look direction are set straight up before the cast.
     player.GetInventory().RemoveAll(); var sword=Add(player,"SwordBronze",0); var shield=Add(player,"ShieldWood",1); player.EquipItem(sword,false);player.EquipItem(shield,false); var runeItem=Add(player,"RenteNix_WindScarRune",2); player.AddStamina(200f);WindScar.NextCast=0f;Camera.main.transform.rotation=Quaternion.LookRotation(Vector3.up,Vector3.forward);player.SetLookDir(Vector3.up);Cursor.visible=false;Cursor.lockState=CursorLockMode.Locked;
     int before=WindScar.CastCount; AccessTools.Method(typeof(Player),"UseHotbarItem").Invoke(player,new object[] { 3 });
     Require(WindScar.CastCount==before+1,"normal hotbar casts exactly once through registry");
     Require(player.GetInventory().ContainsItem(runeItem)&&AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player)==sword&&AccessTools.Field(typeof(Humanoid),"m_leftItem").GetValue(player)==shield,"normal rune keeps item and weapons equipped");
     // A sword must still pass through the registry's item hook, so that hook does not swallow
     // ordinary equipment.
     Require(RuneRegistry.UseItem(player,player.GetInventory(),sword),"ordinary equipment passes through registry");
     var runeHotbar=RuneHotbarTest.Run(player); while(runeHotbar.MoveNext())yield return runeHotbar.Current;
     RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: common rune registry and hotbars"); Application.Quit(0); yield break;
   }

// Lab bench checks: the guard, fixture setup and reuse, catalog export, the two harmless effects,
// and the final cleanup count.
if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-bench-test")>=0)
  {
   Require(LabBench.Allowed,"bench isolated guard");
   // Setup prepares three targets; a second Setup must neither add another rune item nor leave the
   // first three targets behind.
   int targets=LabBench.Setup(player,"combustion");
   Require(targets==3,"bench prepares three targets");
   Require(Character.GetAllCharacters().Count(c=>TestArea.IsSubject(c))==3,"bench fixtures marked");
   int items=player.GetInventory().GetAllItems().Count; LabBench.Setup(player,"combustion");
   Require(player.GetInventory().GetAllItems().Count==items,"bench reuses existing rune");
   Require(Character.GetAllCharacters().Count(c=>TestArea.IsSubject(c))==3,"bench setup replaces old fixtures");
   // The exported catalog file must mention shaders in one of two spellings.
   string catalog=LabBench.ExportCatalog(); Require(File.ReadAllText(catalog).Contains("Shader")||File.ReadAllText(catalog).Contains("shader="),"catalog contains observed materials");
   LabBench.Execute(new[]{"fx","stomp"}); Require(ImpactEffects.EffectsSafe,"bench stomp has no damaging components");
   // The beacon preview is built by a stage object's Start, so two frames pass before Safe is read.
   LabBench.Execute(new[]{"fx","beacon"}); yield return null; yield return null; Require(BeaconEffects.Safe,"bench beacon has no damaging components");
   // After half a second the reset must remove exactly the three marked subjects.
   yield return new WaitForSeconds(.5f); Require(TestArea.Reset(player.transform.position,100f)==3,"bench clears marked subjects");
   RestoreTestConfig();plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: lab bench only");Application.Quit(0);yield break;
  }

if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-vfx-callback-test")>=0)
  {
   var callbacks=VfxCallbackTest.Run(player); while(callbacks.MoveNext())yield return callbacks.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: VFX callbacks"); Application.Quit(0); yield break;
  }
 if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-carcass-hit-test")>=0)
  {
   var carcassHit=CarcassHitTest.Run(player); while(carcassHit.MoveNext())yield return carcassHit.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Carcass hit callback"); Application.Quit(0); yield break;
  }
  if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-beacon-effects-test")>=0)
  {
   var beaconEffects=BeaconEffectsTest.Run(player); while(beaconEffects.MoveNext())yield return beaconEffects.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Beacon effects"); Application.Quit(0); yield break;
  }
 if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-wind-chain-effects-test")>=0)
  {
   var windChainEffects=WindChainEffectsTest.Run(player); while(windChainEffects.MoveNext())yield return windChainEffects.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Wind and Chain effects"); Application.Quit(0); yield break;
  }
  if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-projectile-catalog-test")>=0)
  {
   var projectileCatalog=ProjectileCatalogTest.Run(player); while(projectileCatalog.MoveNext())yield return projectileCatalog.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: projectile catalog"); Application.Quit(0); yield break;
  }
if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-thunderclap-test")>=0)
  {
   var thunderclap=ThunderclapEffectTest.Run(player); while(thunderclap.MoveNext())yield return thunderclap.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Thunderclap effects only"); Application.Quit(0); yield break;
  }

 // The inspection branches run synchronously, without yielding, before restoring and quitting.
 if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-nature-awaken-inspect")>=0)
  {
   NatureAwakeningInspection.Run();
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: nature awakening inspection"); Application.Quit(0); yield break;
  }

 if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-trophy-inspect")>=0)
  {
   TrophyInspection.Run(); RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: trophy inspection"); Application.Quit(0); yield break;
  }

if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-surge-test")>=0)
  {
   var surge=SurgeEffectTest.Run(player); while(surge.MoveNext())yield return surge.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Surge effects only"); Application.Quit(0); yield break;
  }

 if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-carcass-test")>=0)
  {
   var carcass=CarcassTest.Run(player); while(carcass.MoveNext())yield return carcass.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: Carcass Armor only"); Application.Quit(0); yield break;
  }

// Combustion also clears marked creatures within 300 units before the config is restored.
if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-combustion-test")>=0)
  {
   var combustion=CombustionTest.Run(player); while(combustion.MoveNext())yield return combustion.Current;
   TestArea.Reset(player.transform.position,300f);
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: focused Inner Combustion test only."); Application.Quit(0); yield break;
  }

   // Drawing table: runs the synchronous drawing checks, then places a table 2 units in front of
   // the player, opens it and captures the whole screen.
   if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-drawing-test")>=0)
  {
   RuneDrawingTest.Run(player);
   // ReadPixels here reads the screen, which holds the finished frame only after rendering, hence
   // the wait for the end of the frame.
   var fixture=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("RenteNix_DrawingTable"),player.transform.position+player.transform.forward*2f,Quaternion.identity); RuneDrawing.Open(fixture.GetComponent<RuneDrawingTable>(),player); yield return new WaitForSeconds(1f); yield return new WaitForEndOfFrame();
   var image=new Texture2D(Screen.width,Screen.height,TextureFormat.RGB24,false); image.ReadPixels(new Rect(0,0,Screen.width,Screen.height),0,0);image.Apply();
   // The texture is destroyed and the table closed and removed before the run exits.
   File.WriteAllBytes(Path.GetFullPath(Path.Combine(Paths.GameRootPath,"..","evidence","drawing-table.png")),image.EncodeToPNG()); UnityEngine.Object.Destroy(image); RuneDrawing.Close(); ZNetScene.instance.Destroy(fixture);
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: focused drawing table test only."); Application.Quit(0); yield break;
  }

 if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-nature-test")>=0)
  {
   var nature=RunNature(player); while(nature.MoveNext())yield return nature.Current;
   TestArea.Reset(player.transform.position,300f);
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: focused Blessing of Nature test only."); Application.Quit(0); yield break;
  }

 if(Array.IndexOf(Environment.GetCommandLineArgs(),"-rentenix-network-test")>=0)
  {
   var network=NetworkTest.Run(player); while(network.MoveNext())yield return network.Current;
   RestoreTestConfig(); plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: network receiver test"); Application.Quit(0); yield break;
  }

  // Declared outside the scenario block so the area checks at the end can still test these two
  // creatures.
  Character enemy,tame;
  {
  // Visual and timing safety for destructive native effect components.
  BeaconEffects.Prepare();
  // Both effect sets are prepared up front; the stomp set must resolve all three kinds of native
  // part.
  ImpactEffects.Prepare(); Require(ImpactEffects.SparkSystems>0&&ImpactEffects.ThunderClips>0&&ImpactEffects.SledgeSystems>0,"native stomp thunder, lightning particles and sledge wave resolved");
  Require(ImpactEffects.EffectsSafe,"native visual effects have no damage scripts or colliders");
  // A 24 by 24 platform 30 units above the player gives a flat arena: its centre is 1 below origin
  // and its height is 1, so its top face is 0.5 below origin.
  var platform=GameObject.CreatePrimitive(PrimitiveType.Cube);platform.name="RenteNix_TestPlatform";
  platform.GetComponent<Renderer>().sharedMaterial=new Material(Shader.Find("Sprites/Default")){color=new Color(.18f,.22f,.18f,1f),renderQueue=2000};
  // It uses the static_solid layer, the same layer the test walls below use.
  platform.layer=LayerMask.NameToLayer("static_solid");
  Vector3 origin=player.transform.position+Vector3.up*30f;
  platform.transform.position=origin-Vector3.up; platform.transform.localScale=new Vector3(24f,1f,24f);
  // TeleportTo is retried every 0.25 s until it is accepted, then the teleport is waited out.
  while(!player.TeleportTo(origin,Quaternion.identity,true)){yield return new WaitForSeconds(.25f);}
  while(player.IsTeleporting())yield return null;
  yield return new WaitForSeconds(1f);
  // Within 2 units counts as arrived; the tolerance covers the drop onto the platform.
  Require(Vector3.Distance(player.transform.position,origin)<2f,"player reached integration platform");
  // The trajectory probes start 60 units up, clear of the platform, with the arrow probe 4 units
  // further along +Z.
  Vector3 probeStart=player.transform.position+Vector3.up*60f;
  var straightProbe=new GameObject("StraightProbe").AddComponent<LightningMissile>();
  var arrowProbe=new GameObject("ArrowProbe").AddComponent<LightningMissile>();
  straightProbe.transform.position=probeStart;arrowProbe.transform.position=probeStart+Vector3.forward*4f;
  // Both probes fire horizontally along +X; only the trajectory mode differs.
  straightProbe.Initialize(player,Vector3.right,MagicSystem.TrajectoryMode.Straight);arrowProbe.Initialize(player,Vector3.right,MagicSystem.TrajectoryMode.Arrow);
  yield return new WaitForSeconds(.5f);
  // After 0.5 s the straight probe must still be within 0.01 of its starting height.
  Require(straightProbe && Mathf.Abs(straightProbe.transform.position.y-probeStart.y)<.01f,"Straight mode preserves height for a horizontal shot");
  // The expected fall is half of gravity times FlightTime squared: a gravity of 10 and a flight
  // time of 0.5, for example, give 1.25, and the measured drop must be within 0.02 of it.
  float expectedDrop=.5f*MagicSystem.Gravity.Value*arrowProbe.FlightTime*arrowProbe.FlightTime;
  float arrowDrop=probeStart.y-arrowProbe.transform.position.y;
  Require(Mathf.Abs(arrowDrop-expectedDrop)<.02f,"Arrow mode follows configured gravity");
  plugin.InfoLog($"RENTENIX_TRAJECTORY_TEST straightDrop={probeStart.y-straightProbe.transform.position.y} arrowDrop={arrowDrop} expected={expectedDrop}");
  UnityEngine.Object.Destroy(straightProbe.gameObject);UnityEngine.Object.Destroy(arrowProbe.gameObject);
  // Clears the inventory, then sword, shield and the lightning rune go to columns 0, 1 and 2.
  player.GetInventory().RemoveAll();
  var sword=Add(player,"SwordBronze",0);var shield=Add(player,"ShieldWood",1);var rune=Add(player,"RenteNix_LightningRune",2);
  player.EquipItem(sword,false);player.EquipItem(shield,false);Require(AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player)==sword && AccessTools.Field(typeof(Humanoid),"m_leftItem").GetValue(player)==shield,"sword and shield equipped");
  // The aim point is 7 ahead of origin and 0.45 down, just above the platform top; the enemy
  // stands 0.9 to one side of it and the ally 1.2 to the other.
  Vector3 impactPoint=origin+Vector3.forward*7f-Vector3.up*.45f;
  enemy=Target(impactPoint+Vector3.right*.90f+Vector3.up*.2f,false);tame=Target(impactPoint-Vector3.right*1.2f+Vector3.up*.2f,true);
  yield return new WaitForSeconds(1f);
  // IsTarget must accept the hostile creature and refuse the tamed one before anything is cast.
  Require(MagicSystem.IsTarget(enemy,player),"hostile target recognized");
  Require(!MagicSystem.IsTarget(tame,player),"tamed target excluded");
  var useHotbar=AccessTools.Method(typeof(Player),"UseHotbarItem");
  player.AddStamina(100f);
  float before=player.GetStamina();float health=enemy.GetHealth();float tameHealth=tame.GetHealth();
  // The counters are read before the cast, so each later check can demand exactly one more cast,
  // impact and damage event.
  int casts=MagicSystem.CastCount,impacts=MagicSystem.ImpactCount,hits=MagicSystem.DamageCount;
  Vector3 enemyStart=enemy.transform.position;
  plugin.InfoLog("RENTENIX_ARENA origin="+origin+" player="+player.transform.position+" target="+enemy.GetCenterPoint()+" aim="+impactPoint);
  plugin.InfoLog("RENTENIX_TARGET mass="+enemy.GetComponent<Rigidbody>().mass+" sleeping="+enemy.GetBaseAI().IsSleeping());
  Aim(player,impactPoint);
  // The rune sits in column 2 of row 0 and fires with key 3.
  useHotbar.Invoke(player,new object[] { 3 }); // hotbar order: keys 1 to 10
  Require(MagicSystem.CastCount==casts+1,"hotbar slot 3 casts rune");
  Require(AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player)==sword && AccessTools.Field(typeof(Humanoid),"m_leftItem").GetValue(player)==shield,"casting preserves both equipped weapons");
  Require(player.GetInventory().ContainsItem(rune) && rune.m_stack==1, "rune is reusable and not consumed");
  // The stamina spent must equal one cost, within 0.1.
  Require(Mathf.Abs(before-player.GetStamina()-MagicSystem.Cost.Value)<.1f,"stamina cost applied exactly once");
  // A second key press right away must not raise the cast count.
  useHotbar.Invoke(player,new object[] { 3 });Require(MagicSystem.CastCount==casts+1,"cooldown blocks repeated hotbar use");
  yield return new WaitForSeconds(.4f);
  // The screenshot is taken 0.4 s after the cast; the impact checks follow 0.6 s later.
  CaptureView("lightning-cast.png");
  yield return new WaitForSeconds(.6f);
  Require(ImpactEffects.Plays>0,"impact spawns the paired native effects");
  Require(MagicSystem.ImpactCount==impacts+1,"projectile collides and explodes exactly once");
  Require(MagicSystem.DamageCount==hits+1,"impact damages hostile target once despite multiple colliders");
  Require(enemy.GetHealth()<health,"electrical hit reduces enemy health");
  Require(Mathf.Abs(tame.GetHealth()-tameHealth)<.01f,"tamed creature takes no damage");
  // Horizontal displacement of more than 0.05 shows knockback; vertical motion is ignored by
  // projecting onto the ground plane.
  Require(Vector3.ProjectOnPlane(enemy.transform.position-enemyStart,Vector3.up).magnitude>.05f,"impact moves hostile target");
  plugin.InfoLog("RENTENIX_GAMEPLAY_DAMAGE before="+health+" after="+enemy.GetHealth()+" displacement="+Vector3.Distance(enemy.transform.position,enemyStart));
  // Insufficient stamina is checked without advancing wall time.
  MagicSystem.NextCast=0f;player.UseStamina(player.GetStamina()+10f);useHotbar.Invoke(player,new object[] { 3 });Require(MagicSystem.CastCount==casts+1,"insufficient stamina blocks casting");
  // Opaque wall test: validate the gameplay blast query, independently of player steering.
  var wall=GameObject.CreatePrimitive(PrimitiveType.Cube);wall.layer=LayerMask.NameToLayer("static_solid");wall.transform.position=origin+Vector3.forward*3f+Vector3.up;wall.transform.localScale=new Vector3(12f,8f,.4f);
  // The enemy moves to 4 ahead, behind the wall at 3, and the ally to 9 on the side;
  // SyncTransforms makes physics queries see the moved transforms at once.
  enemy.transform.position=origin+Vector3.forward*4f;tame.transform.position=origin+Vector3.right*9f;Physics.SyncTransforms();
  // Impact is triggered directly at 2 ahead, on the near side of the wall, so the blast query is
  // tested without any projectile flight.
  health=enemy.GetHealth();hits=MagicSystem.DamageCount;MagicSystem.Impact(player,origin+Vector3.forward*2f,Vector3.up,25f,3f,5f);
  yield return new WaitForSeconds(.2f);
  Require(MagicSystem.DamageCount==hits && Mathf.Abs(enemy.GetHealth()-health)<.01f,"solid wall blocks area damage");
  UnityEngine.Object.Destroy(wall);
   yield return new WaitForSeconds(8f);
   Require(SurgeSystem.Ready,"Surge registered");
   // The Surge rune goes to column 3 and fires with key 4.
   var surge=Add(player,"RenteNix_SurgeRune",3);
   player.AddStamina(200f);
   // The run speed factor is private and read by reflection; with Surge active it must equal this
   // baseline times the multiplier, within 0.01.
   float normalSpeed=(float)AccessTools.Method(typeof(Player),"GetRunSpeedFactor").Invoke(player,null);
   float surgeStaminaBefore=player.GetStamina();
   useHotbar.Invoke(player,new object[] { 4 });
   Require(SurgeSystem.Active,"Surge activates through hotbar");
   Require(Mathf.Abs(surgeStaminaBefore-player.GetStamina()-SurgeSystem.Cost.Value)<.1f,"Surge charges activation once");
   Require(Mathf.Abs((float)AccessTools.Method(typeof(Player),"GetRunSpeedFactor").Invoke(player,null)-normalSpeed*SurgeSystem.Multiplier.Value)<.01f,"Surge increases running speed");
   Require(AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player)==sword && AccessTools.Field(typeof(Humanoid),"m_leftItem").GetValue(player)==shield,"Surge preserves sword and shield");
   Require(player.GetInventory().ContainsItem(surge),"Surge rune remains in inventory");
   // ModifyRunStaminaDrain adjusts the cost passed by reference; starting from 10, the
   // activation-only mode must bring it to 0.
   float cost=10f;player.GetSEMan().ModifyRunStaminaDrain(10f,ref cost,Vector3.forward,true);
   Require(cost==0f,"ActivationOnly removes normal sprint drain");
   float staminaWhileActive=player.GetStamina();useHotbar.Invoke(player,new object[] { 4 });
   // Pressing again while Surge is active must not spend anything.
   Require(player.GetStamina()==staminaWhileActive,"Surge cannot stack or charge twice");
   // The aura must have particles but no colliders, so it cannot touch anything physically.
   // SurgeAura builds its visual in Start, so one frame passes before the aura is read.
   yield return null;
   Require(SurgeSystem.Aura.GetComponentsInChildren<ParticleSystem>().Length>0 && SurgeSystem.Aura.GetComponentsInChildren<Collider>().Length==0,"electrical aura is visual only");
   yield return new WaitForSeconds(1f);
   CaptureView("surge-native.png");
   // Waiting the configured duration plus 0.2 s lets Surge run out, after which speed must be back
   // at the baseline.
   yield return new WaitForSeconds(SurgeSystem.Duration.Value+.2f);
   Require(!SurgeSystem.Active && Mathf.Abs((float)AccessTools.Method(typeof(Player),"GetRunSpeedFactor").Invoke(player,null)-normalSpeed)<.01f,"Surge expires and restores speed");
   cost=10f;player.GetSEMan().ModifyRunStaminaDrain(10f,ref cost,Vector3.forward,true);
   // The drain from 10 must be positive again once Surge has ended; this value is reused below as
   // the normal cost.
   Require(cost>0f,"normal stamina drain restored");
   var previousMode=SurgeSystem.Mode.Value;
   // A local of its own, so the value that RestoreTestConfig uses stays untouched.
   bool surgeAutoSave=plugin.Config.SaveOnConfigSet;
   plugin.Config.SaveOnConfigSet=false;
   try
   {
     // Mode is switched only for the activation and restored in finally, even if TryCast throws.
     SurgeSystem.Mode.Value=SurgeSystem.StaminaMode.AdditionalSprintDrain;
     SurgeSystem.NextCast=0f;player.AddStamina(200f);
     Require(SurgeSystem.TryCast(player),"additional drain mode activates");
   }
   finally{SurgeSystem.Mode.Value=previousMode;plugin.Config.SaveOnConfigSet=surgeAutoSave;}
   // This check runs after Mode was restored, so it passes only if the active Surge keeps the mode
   // it was cast with; the extra must equal the configured amount above the normal cost measured
   // earlier.
   float withExtra=10f;player.GetSEMan().ModifyRunStaminaDrain(10f,ref withExtra,Vector3.forward,true);
   Require(Mathf.Abs(withExtra-cost-SurgeSystem.ExtraDrain.Value)<.01f,"additional drain adds to normal sprint cost");
   // Draining all stamina and waiting two frames must end the continuous mode.
   player.UseStamina(player.GetStamina()+10f); yield return null; yield return null;
   Require(!SurgeSystem.Active,"continuous mode ends when stamina runs out");
   plugin.InfoLog("RENTENIX_SURGE_PASS: hotbar, equipment, activation cost, speed, free sprint, duration, aura, additional drain, depletion, cleanup.");

    // Beacon scenario: target choice under the crosshair, pure damage against modifiers, armor and
    // status effects, cost, cooldown, and blocked lines of sight.
    Require(BeaconSystem.Ready&&BeaconEffects.Safe&&BeaconEffects.ParticleCount>0&&BeaconEffects.AudioCount>0,"Beacon rune and harmless Obliterator audiovisuals ready");
    // The Beacon rune goes to column 7 and fires with key 8.
    var beacon=Add(player,"RenteNix_BeaconRune",7);
    // The enemy goes back to 7 ahead with 1000 health, so the damage checks have room.
    enemy.transform.position=origin+Vector3.forward*7f; enemy.SetHealth(1000f);
    tame.transform.position=origin+Vector3.right*9f;
    yield return new WaitForSeconds(.3f);Physics.SyncTransforms();
    player.AddStamina(200f);Aim(player,enemy.GetCenterPoint());
    // FindTarget reports why it chose its target; the reason is added to the message for the log.
    Require(BeaconSystem.FindTarget(player,out string targetReason)==enemy,"Beacon selects enemy directly under crosshair: "+targetReason);
    float beaconHealthBefore=enemy.GetHealth();float stamina=player.GetStamina();int beaconCastsBefore=BeaconSystem.CastCount;
    useHotbar.Invoke(player,new object[] { 8 });
    Require(BeaconSystem.CastCount==beaconCastsBefore+1,"Beacon casts through hotbar");
    // Health lost must equal the configured damage, within 0.1.
    Require(Mathf.Abs(beaconHealthBefore-enemy.GetHealth()-BeaconSystem.Damage.Value)<.1f,"Beacon deals configured pure base damage");
    Require(Mathf.Abs(stamina-player.GetStamina()-BeaconSystem.Cost.Value)<.1f,"Beacon charges stamina once");
    Require(AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player)==sword && AccessTools.Field(typeof(Humanoid),"m_leftItem").GetValue(player)==shield && player.GetInventory().ContainsItem(beacon),"Beacon preserves weapons and reusable rune");
    useHotbar.Invoke(player,new object[] { 8 }); Require(BeaconSystem.CastCount==beaconCastsBefore+1,"Beacon cooldown prevents duplicate strike");
    yield return new WaitForSeconds(.08f); CaptureView("beacon-strike.png");
    // The enemy's modifiers are saved before lightning is switched to immune and then to very
    // weak, and they are put back afterwards.
    var damageField=AccessTools.Field(typeof(Character),"m_damageModifiers");
    var creatureModifiers=(HitData.DamageModifiers)damageField.GetValue(enemy);
    var immune=creatureModifiers;immune.m_lightning=HitData.DamageModifier.Immune;damageField.SetValue(enemy,immune);
    // With lightning immune, 100 pure damage on 1000 health must still leave 900.
    enemy.SetHealth(1000f);BeaconSystem.ApplyPureHit(player,enemy,100f);
    Require(Mathf.Abs(enemy.GetHealth()-900f)<.1f,"pure hit ignores lightning immunity");
    // With lightning very weak, the same hit must also leave exactly 900.
    var weak=creatureModifiers;weak.m_lightning=HitData.DamageModifier.VeryWeak;damageField.SetValue(enemy,weak);
    enemy.SetHealth(1000f);BeaconSystem.ApplyPureHit(player,enemy,100f);
    Require(Mathf.Abs(enemy.GetHealth()-900f)<.1f,"pure hit ignores lightning vulnerability");
    // Armor of 10000 must leave the 100 pure damage untouched.
    var hit=BeaconSystem.MakeHit(player,enemy,100f);hit.ApplyArmor(10000f);
    Require(hit.m_damage.m_damage==100f,"pure component survives armor calculation");
    // A test status effect scales incoming damage by Factor: 0.7 turns 100 into 70, taking 1000 to
    // 930; 1.2 gives 120, taking it to 880; and 0 prevents all of it, leaving 1000.
    var generalReduction=ScriptableObject.CreateInstance<BeaconTestModifier>();
    generalReduction.name="RenteNix_BeaconTestReduction";generalReduction.Factor=.70f;generalReduction.m_ttl=30f;
    var appliedReduction=enemy.GetSEMan().AddStatusEffect(generalReduction,false);
    Require(appliedReduction!=null,"test damage reduction registered through normal status system");
    enemy.SetHealth(1000f);BeaconSystem.ApplyPureHit(player,enemy,100f);
    Require(Mathf.Abs(enemy.GetHealth()-930f)<.1f,"100 pure damage respects general 30 percent reduction");
    ((BeaconTestModifier)appliedReduction).Factor=1.20f;enemy.SetHealth(1000f);BeaconSystem.ApplyPureHit(player,enemy,100f);
    Require(Mathf.Abs(enemy.GetHealth()-880f)<.1f,"100 pure damage respects general 20 percent amplification");
    ((BeaconTestModifier)appliedReduction).Factor=0f;enemy.SetHealth(1000f);BeaconSystem.ApplyPureHit(player,enemy,100f);
    Require(Mathf.Abs(enemy.GetHealth()-1000f)<.1f,"general complete damage prevention remains effective");
    // The effect is removed and the modifiers put back, so later checks see the enemy as it was
    // before.
    enemy.GetSEMan().RemoveStatusEffect(appliedReduction,true);UnityEngine.Object.Destroy(generalReduction);
    damageField.SetValue(enemy,creatureModifiers);
    // The local Harmony guard is output-type specific: no other damage is scaled.
    var untouched=new HitData(100f);untouched.ApplyModifier(.7f);
    Require(untouched.m_damage.m_damage==100f,"Beacon modifier patch leaves unrelated generic damage untouched");
    // With the cooldown cleared and stamina drained, stamina is the only reason left to refuse.
    BeaconSystem.NextCast=0f;player.UseStamina(player.GetStamina()+10f);Aim(player,enemy.GetCenterPoint());
    Require(!BeaconSystem.TryCast(player),"Beacon cannot cast without stamina");
    // Aiming 20 units straight up from the eye finds no target, and the refused cast must leave
    // stamina exactly as it was.
    player.AddStamina(200f);float staminaUnchanged=player.GetStamina();Aim(player,player.GetEyePoint()+Vector3.up*20f);
    Require(!BeaconSystem.TryCast(player)&&player.GetStamina()==staminaUnchanged,"missing target does not spend stamina");
    Aim(player,tame.GetCenterPoint());Require(!BeaconSystem.TryCast(player),"Beacon refuses tamed creatures");
    // A wall 4 ahead, between player and enemy, must block targeting; the same cube, flattened,
    // then moves 3 above the enemy to act as a roof.
    var beaconWall=GameObject.CreatePrimitive(PrimitiveType.Cube);beaconWall.layer=LayerMask.NameToLayer("static_solid");
    beaconWall.transform.position=origin+Vector3.forward*4f+Vector3.up;beaconWall.transform.localScale=new Vector3(8,8,.5f);Physics.SyncTransforms();
    Aim(player,enemy.GetCenterPoint());Require(!BeaconSystem.TryCast(player),"wall blocks Beacon targeting");
    beaconWall.transform.position=enemy.GetCenterPoint()+Vector3.up*3f;beaconWall.transform.localScale=new Vector3(5,.5f,5);Physics.SyncTransforms();
    Aim(player,enemy.GetCenterPoint());Require(!BeaconSystem.TryCast(player),"roof blocks incoming Beacon");
    UnityEngine.Object.Destroy(beaconWall);Require(RuneBag.Accepts(beacon),"default rune bag accepts Beacon");
    plugin.InfoLog("RENTENIX_BEACON_PASS: native ray, hotbar, equipment, reuse, pure damage, armor, immunity, vulnerability, general modifiers, cooldown, stamina, empty aim, tamed, walls, roof, bag.");

   Require(RuneBag.Ready,"rune bag registered");
   yield return new WaitForSeconds(8f);
   Require(WindScar.Ready,"Wind Scar registered");
   // Beacon is removed so Wind Scar can take column 7 and key 8.
   player.GetInventory().RemoveItem(beacon);
   var wind=Add(player,"RenteNix_WindScarRune",7);
   enemy.transform.position=origin+Vector3.forward*7f;enemy.SetHealth(1000f);Physics.SyncTransforms();Aim(player,enemy.GetCenterPoint());
   // Cast count, hit count, stamina and health are read first, so the checks can require exactly
   // one of each.
   player.AddStamina(200f);int windBefore=WindScar.CastCount,windHits=WindScar.Hits;float windStamina=player.GetStamina(),windStart=enemy.GetHealth();
   useHotbar.Invoke(player,new object[] { 8 });
   Require(WindScar.CastCount==windBefore+1 && Mathf.Abs(windStamina-player.GetStamina()-WindScar.Cost.Value)<.1f,"Wind Scar hotbar activation charges once");
   Require(AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player)==sword && AccessTools.Field(typeof(Humanoid),"m_leftItem").GetValue(player)==shield && player.GetInventory().ContainsItem(wind),"Wind Scar preserves weapons and reusable rune");
   useHotbar.Invoke(player,new object[] { 8 });Require(WindScar.CastCount==windBefore+1,"Wind Scar cooldown prevents repeat cast");
   yield return new WaitForSeconds(.12f);
   CaptureView("wind-scar.png");
   yield return new WaitForSeconds(.7f);
   // After 0.82 s in total the enemy must have lost exactly the configured Slash, within 0.1, from
   // a single hit.
   Require(Mathf.Abs(windStart-enemy.GetHealth() - WindScar.Slash.Value) < .1f && WindScar.Hits==windHits+1,"Wind Scar projectile deals Slash exactly once");
   Vector3 windProbeStart=origin+Vector3.up*60f;
   // The probe is launched along +X 60 above origin; after 0.4 s it must hold its height within
   // 0.01 and have moved more than 1 unit.
   WindProjectile windProbe=WindScar.Launch(player,windProbeStart,Vector3.right);
   yield return new WaitForSeconds(.4f);
   Require(windProbe && Mathf.Abs(windProbe.transform.position.y-windProbeStart.y)<.01f && windProbe.transform.position.x>windProbeStart.x+1f,"Wind Scar flies straight without gravity");
   UnityEngine.Object.Destroy(windProbe.gameObject);
   // A real tree 40 units to the side gets networked health of 1000, so the expected result is
   // 1000 minus the configured woodcut.
   var treeObject=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Beech1"),origin+Vector3.right*40f,Quaternion.identity);
   woodFixtures.Add(treeObject);
   TreeBase tree=treeObject.GetComponent<TreeBase>();
   ZDO treeData=treeObject.GetComponent<ZNetView>().GetZDO();
   treeData.Set(ZDOVars.s_health,1000f);
   Physics.SyncTransforms();

   Vector3 treeAim=treeObject.transform.position+Vector3.up;
   // Launched from 5 units in front of the tree at trunk height, heading straight into it.
   WindScar.Launch(player,treeAim-Vector3.forward*5f,Vector3.forward);
   yield return new WaitForSeconds(.6f);
   Require(Mathf.Abs(treeData.GetFloat(ZDOVars.s_health,1000f)-(1000f-WindScar.Woodcut.Value))<.1f,"Wind Scar projectile applies high woodcut damage to real tree");

   Collider treeCollider=tree.GetComponentsInChildren<Collider>().First();
   var minimumTier=AccessTools.Field(typeof(TreeBase),"m_minToolTier");
   // The minimum tool tier is set to 4 by reflection; this direct impact passes 0 as its last
   // argument, and the tree's health must not change.
   minimumTier.SetValue(tree,4);float beforeTierHit=treeData.GetFloat(ZDOVars.s_health,1000f);
   WindScar.Impact(player,treeCollider,treeAim,Vector3.forward,40f,200f,0);
   Require(treeData.GetFloat(ZDOVars.s_health,1000f)==beforeTierHit,"Wind Scar respects tree tool-tier requirement");

   // The log and stump prefabs referenced by the tree are spawned 45 units aside, each given 1000
   // health and hit directly; each must lose some health.
   foreach(var field in new[]{"m_logPrefab","m_stubPrefab"})
   {
     var woodPrefab=(GameObject)AccessTools.Field(typeof(TreeBase),field).GetValue(tree);
     var wood=UnityEngine.Object.Instantiate(woodPrefab,
       origin+Vector3.right*45f,Quaternion.identity);
     woodFixtures.Add(wood);
     ZDO woodData=wood.GetComponent<ZNetView>().GetZDO();
     woodData.Set(ZDOVars.s_health,1000f);
     yield return new WaitForSeconds(.3f);
     Collider woodCollider=wood.GetComponentsInChildren<Collider>().First();
     // These hits pass 3 as their last argument.
     WindScar.Impact(player,woodCollider,wood.transform.position,Vector3.forward,40f,200f,3);
     Require(woodData.GetFloat(ZDOVars.s_health,1000f)<1000f,$"Wind Scar cuts wood component {field}");
     ZNetScene.instance.Destroy(wood);
   }
   // The fixtures are destroyed here and the list emptied, so Guard's cleanup has nothing left to
   // remove.
   ZNetScene.instance.Destroy(treeObject);
   woodFixtures.Clear();
   // A wall between the launch origin and a target blocks damage.
   GameObject testWall=GameObject.CreatePrimitive(PrimitiveType.Cube);testWall.layer=LayerMask.NameToLayer("static_solid");
   testWall.transform.position=origin+Vector3.forward*4f+Vector3.up;testWall.transform.localScale=new Vector3(8f,8f,.5f);Physics.SyncTransforms();
   float wallBefore=enemy.GetHealth();
   // Launched from the eye straight at the enemy, with the wall 4 ahead in between.
   WindScar.Launch(player,player.GetEyePoint(),(enemy.GetCenterPoint()-player.GetEyePoint()).normalized);
   yield return new WaitForSeconds(.6f);
   Require(enemy.GetHealth()==wallBefore,"solid wall stops Wind Scar before enemy");
   UnityEngine.Object.Destroy(testWall);
   float allyBefore=tame.GetHealth();
   // An impact applied directly to the ally's collider must leave its health unchanged.
   WindScar.Impact(player,tame.GetComponentsInChildren<Collider>().First(),tame.GetCenterPoint(),Vector3.forward,40f,200f,3);
   Require(tame.GetHealth()==allyBefore,"Wind Scar does not damage allied creatures");
   WindScar.NextCast=0f;player.UseStamina(player.GetStamina()+10f);
   Require(!WindScar.TryCast(player),"Wind Scar refuses casting without stamina");
   Require(RuneBag.Accepts(wind),"default bag accepts Wind Scar");
   plugin.InfoLog("RENTENIX_WIND_PASS: hotbar, equipment, cost, cooldown, slash hit, straight trajectory, tree/log/stump woodcut, tool tier, wall, allies, stamina, bag.");
   // The bag goes to column 4 and opens with key 5; the 0.3 s wait lets the container UI appear.
   var bag=RuneBag.Give(player); bag.m_gridPos=new Vector2i(4,0);
   useHotbar.Invoke(player,new object[] { 5 });yield return new WaitForSeconds(.3f);
   Require(RuneBag.OpenItem==bag && InventoryGui.instance.IsContainerOpen(),"bag opens native container UI from hotbar");
   Require(RuneBag.View.GetInventory()==RuneBag.Contents && RuneBag.View.IsOwner(),"native container uses portable inventory");
   // The grids are private fields of InventoryGui; DropItem on them runs the same path as a drag
   // with the mouse.
   var containerGrid=(InventoryGrid)AccessTools.Field(typeof(InventoryGui),"m_containerGrid").GetValue(InventoryGui.instance);
   var playerGrid=(InventoryGrid)AccessTools.Field(typeof(InventoryGui),"m_playerGrid").GetValue(InventoryGui.instance);
   // The lightning rune dropped into the bag's top-left cell must leave the player inventory, and
   // the bag must hold one item.
   Require(containerGrid.DropItem(player.GetInventory(),rune,1,new Vector2i(0,0)),"native drag deposits lightning rune");
   Require(!player.GetInventory().ContainsItem(rune) && RuneBag.Contents.GetAllItems().Count==1,"deposit removes original and stores one rune");
   // Dropping the sword onto the occupied cell would swap it with the rune; both directions of
   // that swap must be refused, with neither inventory changed.
   Require(!containerGrid.DropItem(player.GetInventory(),sword,1,new Vector2i(0,0)),"invalid swap into bag rejected before mutation");
   var storedRune=RuneBag.Contents.GetItemAt(0,0);
   Require(!playerGrid.DropItem(RuneBag.Contents,storedRune,1,sword.m_gridPos),"reverse swap cannot smuggle a sword into bag");
   Require(player.GetInventory().ContainsItem(sword) && RuneBag.Contents.GetAllItems().Count==1,"rejected swaps preserve both inventories");
   Require(!containerGrid.DropItem(player.GetInventory(),bag,1,new Vector2i(1,0)),"bag cannot contain itself");
   // MoveItemToThis is the quick-transfer path; Surge must end up as the second stored rune.
   RuneBag.Contents.MoveItemToThis(player.GetInventory(),surge);
   Require(!player.GetInventory().ContainsItem(surge) && RuneBag.Contents.GetAllItems().Count==2,"quick transfer deposits Surge");
   // Per-item persistence is inspected through the actual bag item custom data.
   storedRune.m_customData["RenteNix.TestMarker"]="preserve-me";
   // The bag is closed first, then the player inventory is saved, passed through Base64 and loaded
   // into a fresh 8 by 4 probe; the single bag there must decode to two runes, one still carrying
   // the marker.
   RuneBag.Close();var save=new ZPackage();player.GetInventory().Save(save);
   var probe=new Inventory("PersistenceProbe",null,8,4);probe.Load(new ZPackage(save.GetBase64()));
   var restored=RuneBag.Read(probe.GetAllItems().Single(RuneBag.IsBag));
   Require(restored.GetAllItems().Count==2 && restored.GetAllItems().Any(i=>i.m_customData.TryGetValue("RenteNix.TestMarker",out var value)&&value=="preserve-me"),"character inventory roundtrip preserves contents and rune metadata");
   // A newly given bag must decode as empty, so bags do not share storage.
   Require(RuneBag.Read(RuneBag.Give(player)).GetAllItems().Count==0,"second bag has independent empty storage");
   Require(RuneBag.Open(player,bag),"bag reopens with saved contents");
   // Allowlist is checked at grid transfer time, both when desired and when
   // externally configured; existing saves are never deleted.
   string priorAccepted=RuneBag.AcceptedPrefabs.Value;bool saveOnSet=plugin.Config.SaveOnConfigSet;
   // Saving is turned off again for the allowlist change and set back in finally to the value it
   // had.
   plugin.Config.SaveOnConfigSet=false;
   try{
     // With only Stone allowed, the stored lightning rune may be taken out but not put back: after
     // the deposit attempt it must still be in the player inventory.
     RuneBag.AcceptedPrefabs.Value="Stone";
     storedRune=RuneBag.Contents.GetAllItems().First(i=>i.m_dropPrefab.name=="RenteNix_LightningRune");
     player.GetInventory().MoveItemToThis(RuneBag.Contents,storedRune);
     Require(player.GetInventory().ContainsItem(storedRune),"removed prefab can still be withdrawn");
     RuneBag.Contents.MoveItemToThis(player.GetInventory(),storedRune);Require(player.GetInventory().ContainsItem(storedRune),"removed prefab cannot be deposited again");
     // Stone in column 6 must be accepted at once; it is then taken back out.
     var allowed=Add(player,"Stone",6);RuneBag.Contents.MoveItemToThis(player.GetInventory(),allowed);
     Require(RuneBag.Contents.GetAllItems().Any(i=>i.m_dropPrefab.name=="Stone"),"allowlist changes accept another prefab immediately");
     player.GetInventory().MoveItemToThis(RuneBag.Contents,RuneBag.Contents.GetAllItems().First(i=>i.m_dropPrefab.name=="Stone"));
   }finally{RuneBag.AcceptedPrefabs.Value=priorAccepted;plugin.Config.SaveOnConfigSet=saveOnSet;}
   // With the old allowlist restored, the lightning rune goes back in.
   RuneBag.Contents.MoveItemToThis(player.GetInventory(),storedRune);
   // Fills the bag up to eight with runes from GiveRune; starting from two stored items, this adds
   // six.
   for(int fill=RuneBag.Contents.GetAllItems().Count; fill<8; fill++)
   {var alternate=MagicSystem.GiveRune(player);RuneBag.Contents.MoveItemToThis(player.GetInventory(),alternate);}
   // A ninth rune must be refused and stay in the player inventory.
   var ninth=MagicSystem.GiveRune(player);RuneBag.Contents.MoveItemToThis(player.GetInventory(),ninth);
   Require(RuneBag.Contents.GetAllItems().Count==8 && player.GetInventory().ContainsItem(ninth),"full bag rejects ninth rune without loss");
   // Existing item drops are recorded, so the new world item is found as the one not in this list
   // that carries the bag data key.
   var beforeDrops=UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
   Require(player.DropItem(player.GetInventory(),bag,1),"filled bag can be dropped");
   Require(RuneBag.OpenItem==null,"moving open bag closes the container safely");
   var itemDrop=UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).First(d=>!beforeDrops.Contains(d) && RuneBag.IsBag(d.m_itemData) && d.m_itemData.m_customData.ContainsKey("RenteNix.RuneBag.v1"));
   Require(RuneBag.Read(itemDrop.m_itemData).GetAllItems().Count==8,"world drop keeps all eight runes");
   // Save and Load are private; customData is cleared between them, so the count check passes only
   // if Load restores the contents from what Save stored.
   AccessTools.Method(typeof(ItemDrop),"Save").Invoke(itemDrop,null);
   itemDrop.m_itemData.m_customData.Clear();AccessTools.Method(typeof(ItemDrop),"Load").Invoke(itemDrop,null);
   Require(RuneBag.Read(itemDrop.m_itemData).GetAllItems().Count==8,"world item serialization preserves bag contents");
   Require(player.Pickup(itemDrop.gameObject,false,false),"filled bag can be picked up again");
   bag=player.GetInventory().GetAllItems().First(i=>RuneBag.IsBag(i)&&i.m_customData.ContainsKey("RenteNix.RuneBag.v1"));
   Require(RuneBag.Open(player,bag),"picked up bag reopens");yield return new WaitForSeconds(.3f);
   // OnTakeAll is the private handler behind the container's Take All button; it must empty the
   // bag.
   AccessTools.Method(typeof(InventoryGui),"OnTakeAll").Invoke(InventoryGui.instance,null);
   Require(RuneBag.Contents.GetAllItems().Count==0,"native Take All retrieves bag contents");
   RuneBag.Close();
   // The stored data is kept for comparison; a prefab list naming a prefab that does not exist
   // must make Read throw and leave the stored contents unchanged.
   string validData=bag.m_customData["RenteNix.RuneBag.v1"];
   bag.m_customData["RenteNix.RuneBag.prefabs.v1"]="RenteNix_MissingDependency_Test";
   bool refusedMissing=false;try{RuneBag.Read(bag);}catch(InvalidOperationException){refusedMissing=true;}
   Require(refusedMissing&&bag.m_customData["RenteNix.RuneBag.v1"]==validData,"missing prefab blocks loading without rewriting stored contents"); bag.m_customData["RenteNix.RuneBag.prefabs.v1"]="";
   plugin.InfoLog("RENTENIX_BAG_PASS: native UI, drag, quick transfer, filtering, swaps, nesting, capacity, per-item persistence, world drop/load/pickup, take all, missing dependencies.");
   // Chain rune: retarget, cancel, target loss and expiry.
   var chain=LightningChain.Give(player);Require(chain!=null && RuneBag.Accepts(chain),"Chain rune registered and accepted by bag");
   // The main target stands 6 to the right, with two extras 1.5 in front of and behind it, close
   // enough to be caught as secondary targets.
   var chainTarget=Target(player.transform.position+Vector3.right*6f,false);
   var chainExtraA=Target(chainTarget.transform.position+Vector3.forward*1.5f,false);
   var chainExtraB=Target(chainTarget.transform.position-Vector3.forward*1.5f,false);
   yield return new WaitForSeconds(.3f);
   player.AddStamina(200f);LightningChain.NextCast=0f;Aim(player,chainTarget.GetCenterPoint());
   var heldRight=AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player);
   // The aimed creature becomes Target, both extras are linked, and the count stays within
   // MaxTargets.
   Require(LightningChain.TryCast(player)&&LightningChain.Target==chainTarget,"Chain captures aimed creature");
   Require(LightningChain.IsLinked(chainExtraA)&&LightningChain.IsLinked(chainExtraB)&&LightningChain.TargetCount<=LightningChain.MaxTargets.Value,"Chain captures nearby secondary enemies within limit");
   Vector3 extraStartA=chainExtraA.transform.position,extraStartB=chainExtraB.transform.position;
   Vector3 chainStart=chainTarget.transform.position;
   float chainHealth=chainTarget.GetHealth();
   yield return new WaitForSeconds(.7f); // real FixedUpdate callbacks apply leash
   // Each captured creature must have moved more than 0.5 from where it stood.
   Require(Vector3.Distance(chainStart,chainTarget.transform.position)>.5f,"Chain physically drags creature toward leash range");
   Require(Vector3.Distance(extraStartA,chainExtraA.transform.position)>.5f && Vector3.Distance(extraStartB,chainExtraB.transform.position)>.5f,"Chain pulls all secondary targets");
   Require(chainTarget.GetHealth()==chainHealth && AccessTools.Field(typeof(Humanoid),"m_rightItem").GetValue(player)==heldRight,"Chain keeps weapons and does not damage target");
   Camera.main.transform.position=player.GetCenterPoint()+Vector3.back*7f+Vector3.up*3f;
   Camera.main.transform.rotation=Quaternion.LookRotation((player.GetCenterPoint()+chainTarget.GetCenterPoint())*.5f-Camera.main.transform.position);
   RuneHotbarTest.Capture("lightning-chain.png");
   // Casting again while linked releases everyone, even though the cooldown is running.
   Require(LightningChain.TryCast(player)&&LightningChain.Target==null,"Chain reactivation releases target during cooldown");
   Require(LightningChain.TargetCount==0,"Chain cancellation releases every target");
   ZNetScene.instance.Destroy(chainExtraA.gameObject);ZNetScene.instance.Destroy(chainExtraB.gameObject);
   // Allies, self, wall and distance invalidation.
   Require(!LightningChain.ValidTarget(tame,player)&&!LightningChain.ValidTarget(player,player),"Chain excludes allies and player");
   // The cooldown is cleared so the same creature can be caught again.
   LightningChain.NextCast=0f;Aim(player,chainTarget.GetCenterPoint());Require(LightningChain.TryCast(player),"Chain can reacquire released creature");
   // A thin wall on the Default layer sits halfway between player and target; Tick is called
   // directly instead of waiting for a frame.
   var chainWall=GameObject.CreatePrimitive(PrimitiveType.Cube);chainWall.layer=LayerMask.NameToLayer("Default");
   chainWall.transform.position=(chainTarget.GetCenterPoint()+player.GetCenterPoint())*.5f;chainWall.transform.localScale=new Vector3(.3f,4f,4f);Physics.SyncTransforms();
   LightningChain.Tick();Require(LightningChain.Target==null,"Chain breaks when solid obstacle blocks tether");
   UnityEngine.Object.Destroy(chainWall);yield return null;LightningChain.NextCast=0f;Aim(player,chainTarget.GetCenterPoint());Require(LightningChain.TryCast(player),"Chain reacquires after obstacle removed");
   // The target is moved 3 units past the maximum range, and one Tick must break the link.
   chainTarget.transform.position=player.transform.position+Vector3.right*(LightningChain.Range.Value+3f);Physics.SyncTransforms();
   LightningChain.Tick();Require(LightningChain.Target==null,"Chain breaks beyond maximum range");
   chainTarget.transform.position=player.transform.position+Vector3.right*5f;Physics.SyncTransforms();
   LightningChain.NextCast=0f;Aim(player,chainTarget.GetCenterPoint());player.AddStamina(200f);
   // The duration is shortened to 1 s and the link checked after 1.2 s; the old duration is put
   // back afterwards.
   float oldDuration=LightningChain.Duration.Value;LightningChain.Duration.Value=1f;
   Require(LightningChain.TryCast(player),"Chain starts duration probe");yield return new WaitForSeconds(1.2f);
   Require(LightningChain.Target==null,"Chain expires and releases creature");
   LightningChain.Duration.Value=oldDuration;ZNetScene.instance.Destroy(chainTarget.gameObject);
   plugin.InfoLog("RENTENIX_CHAIN_PASS: targeting, physics drag, release, equipment, no damage, ally exclusion, wall and distance break.");
   // Root Cage: deliberate circular placement, polyline trap, no player/ally damage.
   var cage=RootCage.Give(player);
   Require(cage!=null && RuneBag.Accepts(cage),"Root Cage rune registered and accepted by bag");
   Vector3 cageAim=player.transform.position+Vector3.left*5f;
   RootCage.NextCast=0f;player.AddStamina(200f);
   float cageBefore=player.GetStamina();
   // TryCast only enters placement; stamina must stay the same until Confirm.
   Require(RootCage.TryCast(player)&&RootCage.Selecting&&player.GetStamina()==cageBefore,"Root Cage enters selection without charging");
   RootCage.Cancel();Require(!RootCage.Selecting&&player.GetStamina()==cageBefore,"Root Cage cancellation is free");
   Require(RootCage.TryCast(player),"Root Cage selection restarts");
   // A point 100 above the player is not valid ground, so Confirm must fail without cost.
   Require(!RootCage.Confirm(player.transform.position+Vector3.up*100f) && player.GetStamina()==cageBefore,"Root Cage rejects invalid placement without cost");
   // GroundArea gives the ground centre for the aim point 5 units to the left of the player.
   Require(RootCage.GroundArea(player,cageAim,out Vector3 cageGround,out Vector3[] cageRing),"Root Cage validates supported circular area");
   Cursor.visible=false;Cursor.lockState=CursorLockMode.Locked;Aim(player,cageGround);RootCage.Tick();
   // AttackInput is private and static; while the preview is up it must return false, so attack
   // input stays reserved for the placement.
   Require(RootCage.Selecting && !(bool)AccessTools.Method(typeof(RootCage),"AttackInput").Invoke(null,new object[]{player}),"Root Cage preview reserves attack input");
   RuneHotbarTest.Capture("root-cage-preview.png");
   // Confirming at the validated centre ends selection and builds one root per segment.
   Require(RootCage.Confirm(cageGround)&&!RootCage.Selecting&&RootCage.Roots.Count==RootCage.SegmentCount,"Root Cage creates native root ring on confirmation");
   Require(player.GetStamina()<cageBefore&&RootCage.NextCast>Time.time,"Root Cage charges stamina and cooldown only on confirmation");
   yield return new WaitForSeconds(.6f);
   var cageRoot=RootCage.Roots[0];
   // After 0.6 s at least one enabled mesh of the first root must be between 1 and 6 units tall.
   Require(cageRoot.GetComponentsInChildren<MeshRenderer>().Any(r=>r.enabled && r.bounds.size.y>1f && r.bounds.size.y<6f),"Root Cage animated root remains visible at body height");
   // Logs every renderer of the first root for diagnosis; it checks nothing.
   foreach(var probeRoot in RootCage.Roots.Take(1))foreach(var renderer in probeRoot.GetComponentsInChildren<Renderer>())plugin.InfoLog($"CAGE_RENDER_PROBE {renderer.GetType().Name} enabled={renderer.enabled} bounds={renderer.bounds} root={probeRoot.transform.position} visual={probeRoot.Visual.position} scale={probeRoot.Visual.localScale}");
   for(int segment=0;segment<RootCage.Roots.Count;segment++)
   {
     // Direction from the centre toward the midpoint between root i and the next root, wrapping so
     // the last pairs with the first, then flattened onto the ground plane.
     Vector3 direction=((RootCage.Roots[segment].transform.position+RootCage.Roots[(segment+1)%RootCage.Roots.Count].transform.position)*.5f)-cageGround;
     direction.y=0f;
     // A 0.25 sphere cast from 1.5 above the centre, reaching Radius + 1, must hit a root, so no
     // gap between neighbours lets it through.
     Require(Physics.SphereCast(cageGround+Vector3.up*1.5f,.25f,direction.normalized,out RaycastHit adjacentOpening,RootCage.Radius.Value+1f,MagicSystem.WorldMask) && adjacentOpening.collider.GetComponent<CageRoot>(),$"Root Cage adjacent root bodies close passage {segment}");
   }
   Require(RootCage.Roots.All(r=>r.GetComponent<CapsuleCollider>()&&!r.GetComponent<BoxCollider>()),"Root Cage uses individual root bodies, no wall panels");
   // Basic trap checks root damage, rejects allies and exempts player.
   var cageEnemy=Target(cageGround+Vector3.up*.2f,false); var cageAlly=Target(cageGround+Vector3.up*.2f+Vector3.forward,true);
   float enemyHealthBefore=cageEnemy.GetHealth(),allyHealthBefore=cageAlly.GetHealth();
   Require(RootCage.Roots.All(r=>!r.CanHit(player)&&!r.CanHit(cageAlly)),"Root Cage rejects player and allies as attack targets");
   yield return new WaitForSeconds(3.5f);
   // After 3.5 s the enemy must have lost health and at least two roots must have registered hits.
   Require(cageEnemy.GetHealth()<enemyHealthBefore&&RootCage.Roots.Count(r=>r.Hits>0)>=2,"Root Cage individual roots animate and damage nearby enemy");
   Require(cageAlly.GetHealth()==allyHealthBefore,"Root Cage attacks preserve allied creature health");
   ZNetScene.instance.Destroy(cageEnemy.gameObject);ZNetScene.instance.Destroy(cageAlly.gameObject);
   // Roots carry renderers but no Character or ZNetView, so the native visuals bring no creature
   // or network behaviour.
   Require(cageRoot.GetComponentsInChildren<Character>().Length==0&&cageRoot.GetComponentsInChildren<ZNetView>().Length==0&&cageRoot.GetComponentsInChildren<Renderer>().Length>0,"Root Cage native visuals contain no enemy or network behaviour");
   // Verified collision, not authored trigger, blocks a physics body.
   Vector3 towardsRoot=cageRoot.transform.position-cageGround;towardsRoot.y=0f;
   // A ray from 1.5 above the centre toward the first root must hit it within Radius + 2.
   Require(Physics.Raycast(cageGround+Vector3.up*1.5f,towardsRoot.normalized,out RaycastHit ringHit,RootCage.Radius.Value+2f,MagicSystem.WorldMask) && ringHit.collider.GetComponent<CageRoot>(),"Root Cage collision blocks exit across ring");
   Camera.main.transform.position=cageGround+Vector3.back*12f+Vector3.up*9f;Camera.main.transform.rotation=Quaternion.LookRotation(cageGround+Vector3.up-Camera.main.transform.position);
   RuneHotbarTest.Capture("root-cage.png");
   // A sphere of 0.5 without gravity starts 1.2 inside the ring, heading toward the first root at
   // speed 8; after 0.35 s its distance along that line must still be under Radius.
   var collisionProbe=GameObject.CreatePrimitive(PrimitiveType.Sphere);collisionProbe.name="CageCollisionProbe";collisionProbe.transform.localScale=Vector3.one*.5f;
   collisionProbe.transform.position=cageGround+Vector3.up*1.5f+towardsRoot.normalized*(RootCage.Radius.Value-1.2f);
   var probeBody=collisionProbe.AddComponent<Rigidbody>();probeBody.useGravity=false;probeBody.linearVelocity=towardsRoot.normalized*8f;
   yield return new WaitForSeconds(.35f);
   Require(Vector3.Dot(collisionProbe.transform.position-cageGround,towardsRoot.normalized)<RootCage.Radius.Value,"Root Cage blocks moving physics body");
   // Destroying one root opens its own gap.
   float oldRootHealth=RootCage.Roots[1].Health;
   // Slash damage of the configured root health plus 1 destroys the first root, and the second
   // root's health must not move.
   var rootHit=new HitData();rootHit.m_damage.m_slash=RootCage.Health.Value+1f;cageRoot.Damage(rootHit);
   Require(RootCage.Roots[1].Health==oldRootHealth,"Root Cage roots have independent health");
   Require(!cageRoot.GetComponent<Collider>().enabled,"Root Cage destroyed segment immediately opens passage");
   // The same push again: with the first root's collider off, the probe must pass beyond Radius +
   // 0.3 within 0.4 s.
   probeBody.linearVelocity=towardsRoot.normalized*8f;yield return new WaitForSeconds(.4f);
   Require(Vector3.Dot(collisionProbe.transform.position-cageGround,towardsRoot.normalized)>RootCage.Radius.Value+.3f,"Root Cage destroyed segment permits physical escape");
   UnityEngine.Object.Destroy(collisionProbe);
   // The private expiry time is set one second in the past, so the next Tick removes all roots.
   AccessTools.Field(typeof(RootCage),"expires").SetValue(null,Time.time-1f);RootCage.Tick();
   Require(RootCage.Roots.Count==0,"Root Cage duration cleanup removes all roots");
   plugin.InfoLog("RENTENIX_CAGE_PASS: selection, cancellation, placement, costs, native visual isolation, collision, destruction, expiration.");

   yield return null;
   // The Vine Swarm checks run last inside the full scenario, after a one-frame pause.
   var vines=RunVines(player); while(vines.MoveNext())yield return vines.Current;
  }

  // The hotbar checks run after the spell scenario, outside its block.
  var hotbarTest=RuneHotbarTest.Run(player);
  while(hotbarTest.MoveNext())yield return hotbarTest.Current;

  // A Greydwarf instantiated directly, not through TestArea, must not count as a test subject.
  var extra=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Greydwarf"),player.transform.position+Vector3.right*3f,Quaternion.identity);Character extraCharacter=extra.GetComponent<Character>();
  Require(!TestArea.IsSubject(extraCharacter),"ordinary creature is not a test subject");
  Require(TestArea.IsSubject(enemy)&&TestArea.IsSubject(tame),"test subjects carry persistent identification");
  // Reset must remove at least the enemy and the ally while the ordinary creature survives; once
  // that creature is destroyed by hand, a second Reset must find nothing.
  Require(TestArea.Reset(player.transform.position,300f)>=2&&extraCharacter,"reset removes test enemies and allies while preserving ordinary creature");
  ZNetScene.instance.Destroy(extra);yield return null;Require(TestArea.Reset(player.transform.position,300f)==0,"reset is safe to repeat");
  plugin.InfoLog("RENTENIX_AREA_PASS: marked targets, selective cleanup, repeated reset, automatic test cleanup.");
   // God mode is turned off before exit; the config is restored last, then the game quits with
   // code 0.
   player.SetGodMode(false);
   plugin.InfoLog("RENTENIX_GAMEPLAY_PASS: hotbar, equipment, reuse, stamina, cooldown, projectile, electric damage, knockback, tame exclusion, wall occlusion.");
   RestoreTestConfig();Application.Quit(0);
 }
}
