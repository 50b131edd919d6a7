/*
 * Developer tools for a game magic mod, working only in a single-player host session. TestArea
 * registers the console commands and a Harmony prefix on MonsterAI.UpdateAI; spawned training
 * targets carry flags in their network data (ZDO), and that prefix reads the flags to keep flagged
 * targets idle. ThunderclapEffects and ThunderclapProjectileVisual play preset effects where one
 * exists and fall back to the built-in lightning visuals where none does. ThunderclapEffectTest is
 * a coroutine that temporarily rewrites the preset JSON files on disk to exercise both paths, and
 * restores their original bytes in its finally block. TrophyInspection writes mesh, transform and
 * material data for several prefabs to JSON files.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
namespace RenteNix.Test;
internal static class TestArea {
 internal const string SubjectKey="RenteNix.TestSubject.v1", FrozenKey="RenteNix.TestSubjectFrozen.v1";
 static string legacyWorld;
 internal static void Initialize(HarmonyLib.Harmony harmony){
  // Resolves "../evidence/test-world.txt" relative to the game root; when that file is absent,
  // legacyWorld stays empty and IsLegacy matches nothing.
  string marker=Path.GetFullPath(Path.Combine(BepInEx.Paths.GameRootPath,"..","evidence","test-world.txt"));
  legacyWorld=File.Exists(marker)?File.ReadAllText(marker).Trim():"";
  CommandManager.Instance.AddConsoleCommand(new ResetCommand());CommandManager.Instance.AddConsoleCommand(new SpawnCommand());CommandManager.Instance.AddConsoleCommand(new FoodCommand());
  // The prefix runs before every MonsterAI.UpdateAI call; when it returns false, the original
  // method is skipped.
  harmony.Patch(HarmonyLib.AccessTools.Method(typeof(MonsterAI),"UpdateAI"),prefix:new HarmonyLib.HarmonyMethod(typeof(TestArea),nameof(UpdateAI)));
 }
 /// <summary>
 /// True only when there is a local player, this instance is the server and no peers are connected,
 /// so every command and the AI prefix do nothing in multiplayer.
 /// </summary>
 static bool Local=>Player.m_localPlayer&&ZNet.instance&&ZNet.instance.IsServer()&&ZNet.instance.GetPeerConnections()==0;
 static ZDO Data(Character subject)=>subject?subject.GetComponent<ZNetView>()?.GetZDO():null;
 /// <summary>
 /// Matches creatures spawned without ZDO flags: in the world named by the marker file, a
 /// non-player whose name with "(Clone)" stripped is Greydwarf and whose max health is within 0.1
 /// of 1000.
 /// </summary>
 internal static bool IsLegacy(Character subject)=>subject&&!(subject is Player)&&!string.IsNullOrEmpty(legacyWorld)&&ZNet.instance&&ZNet.instance.GetWorldName()==legacyWorld&&subject.name.Replace("(Clone)","")=="Greydwarf"&&Mathf.Abs(subject.GetMaxHealth()-1000f)<0.1f;
 internal static bool IsSubject(Character subject)=>subject&&!(subject is Player)&&((Data(subject)?.GetBool(SubjectKey)??false)||IsLegacy(subject));
 static bool UpdateAI(MonsterAI __instance,ref bool __result){
  if(!Local)return true;Character character=__instance.GetComponent<Character>();
  // Setting __result to false and returning false skips the original UpdateAI, so frozen targets
  // and tamed legacy targets stay idle.
  if((Data(character)?.GetBool(FrozenKey)??false)||(IsLegacy(character)&&character.IsTamed())){__result=false;return false;}
  return true;
 }
 internal static Character Spawn(Vector3 point,bool ally=false,bool frozen=false,bool summoned=false,bool passive=false,bool tame=false){
  ally|=summoned||tame;frozen|=passive;
  GameObject instance=UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Greydwarf"),point,Quaternion.identity);
  // FrozenKey is written for allies too, so the UpdateAI prefix keeps allies passive after the
  // spawn call returns.
  Character character=instance.GetComponent<Character>();Data(character).Set(SubjectKey,true);Data(character).Set(FrozenKey,frozen||ally);
  character.SetMaxHealth(1000f);character.SetHealth(1000f);character.SetTamed(ally);
  // Disabling every BaseAI component stops AI updates right away, independent of the Harmony
  // prefix.
  if(frozen||ally)foreach(BaseAI ai in instance.GetComponents<BaseAI>())ai.enabled=false;
  return character;
 }
 internal static int Reset(Vector3 center,float radius){
  if(!Local)return 0;int removed=0;
  // Loops over a copied array, so destroying characters during the loop cannot change the
  // collection being enumerated. Only marked or legacy subjects within the radius, boundary
  // included, are removed.
  foreach(Character c in Character.GetAllCharacters().ToArray())if(IsSubject(c)&&Vector3.Distance(center,c.transform.position)<=radius){
   // Claims ownership of the network object before asking ZNetScene to destroy it; objects whose
   // view is invalid are skipped and not counted.
   ZNetView view=c.GetComponent<ZNetView>();if(view&&view.IsValid()){view.ClaimOwnership();ZNetScene.instance.Destroy(c.gameObject);removed++;}
  }
  Plugin.instance.InfoLog("RENTENIX_AREA_RESET removed="+removed+" radius="+radius);return removed;
 }
 sealed class FoodCommand:ConsoleCommand{
  public override string Name=>"rentenix_food";
  public override string Help=>"Entrega uma torta de lox, um pao e um pudim de sangue para testes no laboratorio.";
  public override void Run(string[] args){
   if(!Local)return;Player player=Player.m_localPlayer;
   if(args.Length!=0){MagicSystem.Say(player,"Uso: rentenix_food");return;}
   int delivered=0;
   foreach(string prefab in new[]{"LoxPie","Bread","BloodPudding"}){
    GameObject item=PrefabManager.Instance.GetPrefab(prefab);ItemDrop drop=item?item.GetComponent<ItemDrop>():null;
    if(!drop){MagicSystem.Say(player,"Comida indisponivel: "+prefab);continue;}
    // Each item is a clone of the prefab's item data with its drop prefab set and a stack of 1, so
    // the prefab's own ItemDrop is left unchanged.
    ItemDrop.ItemData data=drop.m_itemData.Clone();data.m_dropPrefab=item;data.m_stack=1;
    // AddItem returning false means the inventory had no room; that item is reported and skipped,
    // and the final count shows n of 3.
    if(player.GetInventory().AddItem(data))delivered++;else MagicSystem.Say(player,"Sem espaco para: "+prefab);
   }
   MagicSystem.Say(player,"Comidas de teste adicionadas: "+delivered+"/3.");
  }
 }
 sealed class ResetCommand:ConsoleCommand{
  public override string Name=>"rentenix_reset";
  public override string Help=>"Remove alvos de teste carregados em 100m, sem loot. Opcional: raio de 10 a 300m. Nao remove criaturas comuns.";
  public override void Run(string[] args){
   if(!Local)return;
   // The radius stays 100 when no argument is given; TryParse overwrites it when an argument is
   // present.
   const float limit=300;float radius=100;
   // Accepts at most one argument, which must parse, must not be NaN and must lie within 10 to
   // 300; for example "50" is accepted and "5" shows the usage message.
   if(args.Length>1||(args.Length==1&&(!float.TryParse(args[0],out radius)||float.IsNaN(radius)||radius<10||radius>limit))){
    MagicSystem.Say(Player.m_localPlayer,"Uso: rentenix_reset [raio de 10 a 300]");return;
   }
   int removed=Reset(Player.m_localPlayer.transform.position,radius);
   MagicSystem.Say(Player.m_localPlayer,"Area limpa: "+removed+" alvos de teste removidos.");
  }
 }
 sealed class SpawnCommand:ConsoleCommand{
  public override string Name=>"rentenix_targets";
  public override string Help=>"Cria alvos marcados. Uso: rentenix_targets [1-10] [enemy|ally]. Padrao: 3 inimigos; aliados ficam passivos.";
  public override void Run(string[] args){
   if(!Local)return;
   // count defaults to 3. A first argument must be an integer from 1 to 10, and a second argument
   // must be exactly "enemy" or "ally".
   int count=3;if(args.Length>2||(args.Length!=0&&(!int.TryParse(args[0],out count)||count<1||count>10))||(args.Length==2&&args[1]!="enemy"&&args[1]!="ally")){MagicSystem.Say(Player.m_localPlayer,"Uso: rentenix_targets [1-10] [enemy|ally]");return;}
   bool ally=args.Length==2&&args[1]=="ally";
   // The look direction is flattened onto the ground plane; if the player looks almost straight up
   // or down, world forward is used instead.
   Player player=Player.m_localPlayer;Vector3 flat=Vector3.ProjectOnPlane(player.GetLookDir(),Vector3.up).normalized;if(flat.sqrMagnitude<.1f)flat=Vector3.forward;
   Vector3 side=Vector3.Cross(Vector3.up,flat);
   for(int i=0;i<count;i++){
    // Targets are placed in rows of four, each row 3m further out starting at 7m. Sideways offsets
    // are centred on min(count,4), spaced 2m apart. With count 6: first row at 7m with offsets
    // -3,-1,1,3, second row at 10m with offsets -3,-1. Each probe starts 4m up.
    Vector3 probe=player.transform.position+flat*(7+i/4*3)+side*((i%4-(Mathf.Min(count,4)-1)/2f)*2)+Vector3.up*4;
    // Casts down up to 15m onto world geometry; positions with no ground hit are skipped without a
    // replacement, so fewer targets than requested can appear.
    if(!Physics.Raycast(probe,Vector3.down,out var hit,15,MagicSystem.WorldMask,QueryTriggerInteraction.Ignore))continue;
    // frozen is passed as ally, so enemy targets keep their AI and allies are frozen.
    Spawn(hit.point+Vector3.up*.2f,ally,ally);
   }
   MagicSystem.Say(player,ally?"Alvos aliados passivos criados.":"Inimigos de teste criados.");
  }
 }
}
internal sealed class ThunderclapEffects:MonoBehaviour{
 float radius;
 internal static void Launch(Vector3 point){
  if(!NetworkMagic.Graphics)return;
  PresetVfx.CombustionPreset.Play(point,"ThunderclapLaunch");
  RuneAudio.Play("ThunderclapLaunch",point);
 }
 /// <summary>
 /// radius is assigned after AddComponent but before the component's Start runs, which happens on a
 /// later frame, so Start sees the value.
 /// </summary>
 internal static void Impact(Vector3 point,float radius){if(NetworkMagic.Graphics)new GameObject("AncientRunes_ThunderclapImpactStage"){transform={position=point}}.AddComponent<ThunderclapEffects>().radius=radius;}
 void Start(){
  Vector3 point=transform.position;
  bool playedLoaded=PresetVfx.CombustionPreset.Play(point,"ThunderclapImpact");
  bool hasAudioOverride=RuneAudio.HasOverride("ThunderclapImpact");
  RuneAudio.Play("ThunderclapImpact",point);
  // Without a loaded preset, the lightning burst is used as the fallback visual.
  if(!playedLoaded)LightningVisual.Burst(point,radius);
  // The two flags tell ImpactEffects which parts are missing: the visual when no preset played,
  // the sound when there is no audio override.
  if(!playedLoaded||!hasAudioOverride)ImpactEffects.Play(point,radius,!playedLoaded,!hasAudioOverride);
  Destroy(gameObject);
 }
}
internal sealed class ThunderclapProjectileVisual:MonoBehaviour{
 GameObject visual;ParticleSystem[] particles;string mode;float nextCheck;
 internal static bool Create(Transform projectile){
  // Returns false when no preset plays, so the caller keeps its default projectile visual.
  if(!PresetVfx.CombustionPreset.Play(projectile.position,"ThunderclapProjectile"))return false;
  projectile.gameObject.AddComponent<ThunderclapProjectileVisual>().Adopt();return true;
 }
 void Adopt(){
  visual=PresetVfx.CombustionPreset.LastInstance;mode=PresetVfx.CombustionPreset.LastPlayback;
  // Reparenting keeps the world pose, and then local position and rotation are zeroed so the
  // effect sits exactly on the projectile and moves with it.
  visual.transform.SetParent(transform,true);visual.transform.localPosition=Vector3.zero;visual.transform.localRotation=Quaternion.identity;
  particles=visual.GetComponentsInChildren<ParticleSystem>(true);
 }
 void Update(){
  // An adopted preset with no particle systems has nothing to monitor, so it is left running as
  // is.
  if(particles!=null&&particles.Length==0&&visual)return;
  // Only "repeat" playback is restarted, and the check runs at most every 0.25 s.
  if(mode!="repeat"||Time.time<nextCheck)return;
  nextCheck=Time.time+.25f;
  // The effect is kept while any particle system is still alive; once all have finished, it is
  // destroyed and played again, then adopted again.
  if(visual)foreach(ParticleSystem ps in particles)if(ps&&ps.IsAlive(false))return;
  if(visual)Destroy(visual);
  if(PresetVfx.CombustionPreset.Play(transform.position,"ThunderclapProjectile"))Adopt();
 }
}
internal static class ThunderclapEffectTest {
 /// <summary>
 /// A failed check throws, which ends the coroutine and runs the finally blocks; each passing check
 /// writes one log line.
 /// </summary>
 static void Check(bool b,string s){if(!b)throw new Exception(s);Plugin.instance.InfoLog("THUNDERCLAP_EFFECT_PASS "+s);}
 internal static System.Collections.IEnumerator Run(Player p){
  string folder=Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride);
  Dictionary<string,byte[]>saved=new Dictionary<string,byte[]>();string[]names={"ThunderclapLaunch","ThunderclapProjectile","ThunderclapImpact"};
  GameObject missile=null;
  // Saves the original bytes of the three preset files so the outer finally can restore them
  // exactly.
  foreach(string n in names){string path=Path.Combine(folder,n+".json");saved[path]=File.ReadAllBytes(path);}
  try{
   // Setting every preset to useDefault makes the first fixture use the built-in visuals.
   foreach(string path in saved.Keys)File.WriteAllText(path,"{\"useDefault\":true}");
   missile=new GameObject("ThunderclapFixture");missile.transform.position=p.transform.position+Vector3.up*10;
   LightningMissile basic=missile.AddComponent<LightningMissile>();basic.Replica=true;basic.Initialize(p,Vector3.up,MagicSystem.TrajectoryMode.Straight);
   // Waiting two frames lets the missile's Start and first Update run before checking its
   // components.
   yield return null;yield return null;
   Check(missile.GetComponent<LineRenderer>(),"default projectile retained");
   UnityEngine.Object.Destroy(missile);yield return null;
   // The target is spawned frozen so it stays in place at 5m, and the shots are checked against
   // its full 1000 health.
   Character enemy=TestArea.Spawn(p.transform.position+Vector3.forward*5,false,true);
   enemy.SetMaxHealth(1000);enemy.SetHealth(1000);
   try{
    Vector3 target=enemy.GetCenterPoint();int before=MagicSystem.ImpactCount;int fx=ImpactEffects.Plays;
    // The missile starts 2m in front of the target's centre and flies toward it, so one impact,
    // one effect play and some damage are expected within 0.5 s.
    missile=new GameObject("DirectHitFixture");missile.transform.position=target-Vector3.forward*2;
    LightningMissile direct=missile.AddComponent<LightningMissile>();direct.Initialize(p,Vector3.forward,MagicSystem.TrajectoryMode.Straight);
    yield return new WaitForSeconds(.5f);
    Check(MagicSystem.ImpactCount==before+1,"direct enemy hit triggers exactly one explosion");
    Check(ImpactEffects.Plays==fx+1,"direct enemy hit plays explosion");
    Check(enemy.GetHealth()<1000,"direct enemy hit deals area damage");
    target=enemy.GetCenterPoint();before=MagicSystem.ImpactCount;
    // This missile starts inside the target; the check expects one impact, recorded within 2m of
    // the target.
    missile=new GameObject("OverlappingHitFixture");missile.transform.position=target;
    LightningMissile overlap=missile.AddComponent<LightningMissile>();overlap.Initialize(p,Vector3.forward,MagicSystem.TrajectoryMode.Straight);
    yield return new WaitForSeconds(.2f);
    Check(MagicSystem.ImpactCount==before+1,"overlapping enemy triggers once");
    Check(Vector3.Distance(MagicSystem.LastImpact,target)<2,"overlapping hit stays at enemy, not world origin");
   }finally{if(enemy)UnityEngine.Object.Destroy(enemy.gameObject);}
   // Rewrites every preset to a continuous fx_Lightning prefab, to check that presets are picked
   // up at run time.
   foreach(string n in names)File.WriteAllText(Path.Combine(folder,n+".json"),"{\"schema\":2,\"prefab\":\"fx_Lightning\",\"effectPlayback\":\"continuous\"}");
   missile=new GameObject("ThunderclapCustomFixture");missile.transform.position=p.transform.position+Vector3.up*10;
   LightningMissile visual=missile.AddComponent<LightningMissile>();visual.Replica=true;visual.Initialize(p,Vector3.up,MagicSystem.TrajectoryMode.Straight);
   yield return null;yield return null;
   Check(missile.GetComponent<ThunderclapProjectileVisual>()&&!missile.GetComponent<LineRenderer>(),"preset replaces projectile without rebuild");
   var customVisual=PresetVfx.CombustionPreset.LastInstance;
   Check(customVisual&&customVisual.transform.parent==missile.transform,"preset follows projectile");
   // The replica missile must not raise DamageCount during the 0.2 s wait.
   int damage=MagicSystem.DamageCount;yield return new WaitForSeconds(.2f);
   Check(MagicSystem.DamageCount==damage,"replica visual has no damage");
   UnityEngine.Object.Destroy(missile);yield return null;yield return null;
   // The preset instance was parented to the missile, so destroying the missile must also destroy
   // the visual within two frames.
   Check(!customVisual,"projectile visual cleaned up");
   ThunderclapEffects.Impact(p.transform.position+Vector3.forward*3,3);
   yield return null;yield return null;
   // The preset file says continuous, but the check expects the impact to report "once".
   Check(PresetVfx.CombustionPreset.LastPlayback=="once","impact always one shot");
   Check(MagicSystem.DamageCount==damage,"visual impact leaves damage unchanged");
  }finally{
   if(missile)UnityEngine.Object.Destroy(missile);
   foreach(var pair in saved)File.WriteAllBytes(pair.Key,pair.Value);
  }
 }
}
internal static class TrophyInspection {
 internal static void Run() {
  var prefab=Jotunn.Managers.PrefabManager.Instance.GetPrefab("TrophyBonemass");
  if(!prefab)throw new Exception("TrophyBonemass missing");
  // Takes the shared mesh from the attach/model child. Vertices become [x,y,z] arrays, and
  // triangles become one index array per submesh.
  var meshSource=prefab.transform.Find("attach/model").GetComponent<MeshFilter>().sharedMesh;
  var geometry=new Newtonsoft.Json.Linq.JObject{
   ["vertices"]=new Newtonsoft.Json.Linq.JArray(meshSource.vertices.Select(v=>new Newtonsoft.Json.Linq.JArray(v.x,v.y,v.z))),
   ["triangles"]=new Newtonsoft.Json.Linq.JArray(Enumerable.Range(0,meshSource.subMeshCount).Select(i=>new Newtonsoft.Json.Linq.JArray((object)meshSource.GetTriangles(i))))
  };
  File.WriteAllText(Path.Combine(Directory.GetParent(BepInEx.Paths.GameRootPath).FullName,"evidence","bonemass-mesh.json"),geometry.ToString());
  var nodes=new Newtonsoft.Json.Linq.JArray();
  foreach(string candidate in new[]{"ArmorRootChest","ArmorRootLegs","HelmetRoot"}){
   var obj=Jotunn.Managers.PrefabManager.Instance.GetPrefab(candidate);
   if(!obj)continue;
   // Includes inactive children. Each node records its local transform as strings, its component
   // type names, its mesh, and bone names with "null" for empty slots.
   foreach(Transform tr in obj.GetComponentsInChildren<Transform>(true)){
    var skinned=tr.GetComponent<SkinnedMeshRenderer>();var mf=tr.GetComponent<MeshFilter>();
    nodes.Add(new Newtonsoft.Json.Linq.JObject{
     ["prefab"]=candidate,["node"]=tr.name,["parent"]=tr.parent?tr.parent.name:"",
     ["position"]=tr.localPosition.ToString(),["rotation"]=tr.localEulerAngles.ToString(),["scale"]=tr.localScale.ToString(),
     ["components"]=new Newtonsoft.Json.Linq.JArray(tr.GetComponents<Component>().Select(c=>c.GetType().Name)),
     ["mesh"]=skinned&&skinned.sharedMesh?skinned.sharedMesh.name:(mf&&mf.sharedMesh?mf.sharedMesh.name:""),
     ["readable"]=skinned&&skinned.sharedMesh?skinned.sharedMesh.isReadable:false,
     ["bones"]=skinned?new Newtonsoft.Json.Linq.JArray(skinned.bones.Select(b=>b?b.name:"null")):new Newtonsoft.Json.Linq.JArray(),
     ["rootBone"]=skinned&&skinned.rootBone?skinned.rootBone.name:""
    });
   }
  }
  File.WriteAllText(Path.Combine(Directory.GetParent(BepInEx.Paths.GameRootPath).FullName,"evidence","root-armor-inspection.json"),nodes.ToString());
  var results=new Newtonsoft.Json.Linq.JArray();
  foreach(Transform tr in prefab.GetComponentsInChildren<Transform>(true)){
   // Builds the path up to and including the root name. For attach/model it gives "model", then
   // "attach/model", then "TrophyBonemass/attach/model". The root itself keeps just its own name.
   string path=tr.name;var p=tr.parent;while(p&&tr!=prefab.transform){path=p.name+"/"+path;if(p==prefab.transform)break;p=p.parent;}
   var item=new Newtonsoft.Json.Linq.JObject{
    ["path"]=path,["active"]=tr.gameObject.activeSelf,
    ["components"]=new Newtonsoft.Json.Linq.JArray(tr.GetComponents<Component>().Select(c=>c?c.GetType().Name:"missing"))
   };
   var r=tr.GetComponent<Renderer>();var mf=tr.GetComponent<MeshFilter>();var skinned=tr.GetComponent<SkinnedMeshRenderer>();
   // A MeshFilter mesh is preferred; otherwise the skinned mesh is used. Nodes without either get
   // no mesh entry.
   var mesh=mf?mf.sharedMesh:skinned?skinned.sharedMesh:null;
   if(mesh){
    var subs=new Newtonsoft.Json.Linq.JArray();
    // Index counts are stored as strings, one entry per submesh.
    for(int s=0;s<mesh.subMeshCount;s++)subs.Add(new Newtonsoft.Json.Linq.JObject{["index"]=s,["indices"]=mesh.GetIndexCount(s).ToString()});
    item["mesh"]=new Newtonsoft.Json.Linq.JObject{["name"]=mesh.name,["vertices"]=mesh.vertexCount,["readable"]=mesh.isReadable,["submeshes"]=subs,["bounds"]=mesh.bounds.ToString()};
   }
   if(r){
    var mats=new Newtonsoft.Json.Linq.JArray();
    foreach(Material m in r.sharedMaterials){
     // Empty material slots are recorded as "null" so material positions still match the
     // renderer's slots.
     if(!m){mats.Add("null");continue;}
     var textures=new Newtonsoft.Json.Linq.JObject();
     // Only texture properties that actually have a texture are listed, keyed by property name.
     foreach(string prop in m.GetTexturePropertyNames()){var t=m.GetTexture(prop);if(t)textures[prop]=t.name;}
     mats.Add(new Newtonsoft.Json.Linq.JObject{["name"]=m.name,["shader"]=m.shader.name,["textures"]=textures});
    }
    item["materials"]=mats;
   }
   results.Add(item);
  }
  // CreateDirectory does nothing when the folder already exists.
  string dir=Path.Combine(Directory.GetParent(BepInEx.Paths.GameRootPath).FullName,"evidence");Directory.CreateDirectory(dir);
  File.WriteAllText(Path.Combine(dir,"bonemass-trophy-inspection.json"),results.ToString());
  Plugin.instance.InfoLog("TROPHY_INSPECTION_SAVED "+results.Count+" nodes");
 }
}
