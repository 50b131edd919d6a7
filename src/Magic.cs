/*
 * Two gameplay pieces. CageRoot is a spawned root creature: each frame it samples an idle or
 * attack clip, bakes its skinned meshes into static meshes, picks the nearest valid target within
 * range and line of sight, and deals blunt damage once per attack. RuneBag is an 8-slot bag item
 * whose contents are serialized into the item's custom data. Opening the bag loads them into a
 * temporary hidden Container shown in the inventory GUI, saves on every change, and tears the view
 * down in Close. Harmony prefixes on inventory and container methods enforce the configured prefab
 * list while the bag is open.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace RenteNix.Test
{
 /// <summary>
 /// Health, Target and timing are per-instance; replica instances animate but forward damage
 /// elsewhere and never strike.
 /// </summary>
 public sealed class CageRoot:MonoBehaviour,IDestructible
 {
  internal float Health;internal bool Replica;internal int NetworkIndex;internal Transform Visual;internal Vector3 BaseOffset;internal Vector3 VisualScale;internal Player Owner;internal Character Target;internal int Hits;
  /// <summary>
  /// attackStart starts at -100 so the elapsed time already exceeds the attack clip, and the idle
  /// branch runs from the first frame.
  /// </summary>
  Animator animator;SkinnedMeshRenderer[] skins;Mesh[] animatedMeshes;AnimationClip idle;AnimationClip attack;float age;float attackStart=-100;float nextAttack;float nextSearch;bool struck;
  /// <summary>
  /// Must run before the first Update, which reads the attack clip. Each SkinnedMeshRenderer is
  /// disabled and replaced by a MeshFilter and MeshRenderer showing a baked copy that BakePose
  /// refreshes. First throws if no clip is named Idle or Attack (case-insensitive).
  /// </summary>
  internal void SetupAnimation(Animator source)
  {
   animator=source;skins=source.GetComponentsInChildren<SkinnedMeshRenderer>(true);animatedMeshes=new Mesh[skins.Length];
   for(int i=0;i<skins.Length;i++){SkinnedMeshRenderer skin=skins[i];animatedMeshes[i]=new Mesh();skin.BakeMesh(animatedMeshes[i]);skin.gameObject.AddComponent<MeshFilter>().sharedMesh=animatedMeshes[i];skin.gameObject.AddComponent<MeshRenderer>().sharedMaterials=skin.sharedMaterials;skin.enabled=false;}
   AnimationClip[] clips=source.runtimeAnimatorController.animationClips;idle=clips.First(c=>c.name.Equals("Idle",StringComparison.OrdinalIgnoreCase));attack=clips.First(c=>c.name.Equals("Attack",StringComparison.OrdinalIgnoreCase));
  }
  /// <summary>
  /// Bakes with Visual at identity, then reapplies VisualScale and the rise-from-ground offset.
  /// </summary>
  void BakePose()
  {
   if(Visual){Visual.localScale=Vector3.one;Visual.localPosition=Vector3.zero;Visual.localRotation=Quaternion.identity;}
   if(skins==null)return;for(int i=0;i<skins.Length;i++)if(skins[i])skins[i].BakeMesh(animatedMeshes[i]);
   // The offset sinks 2 units at age 0, 1 unit at age 0.125 and none from 0.25 s on.
   if(Visual){Visual.localScale=VisualScale;Visual.localPosition=BaseOffset+Vector3.down*(1-Mathf.Clamp01(age/0.25f))*2;}
  }
  /// <summary>
  /// The baked meshes were created with new Mesh, so they are destroyed with the component.
  /// </summary>
  void OnDestroy(){if(animatedMeshes!=null)foreach(Mesh m in animatedMeshes)if(m)Destroy(m);}
  internal bool CanHit(Character target)
  {
   // Rejects when there is no owner, the cage is dead, MagicSystem.IsTarget refuses the target, or
   // the target is beyond AttackRange.
   if(!Owner||Health<=0||!MagicSystem.IsTarget(target,Owner)||Vector3.Distance(transform.position,target.transform.position)>RootCage.AttackRange.Value)return false;
   // Casts from 1.3 units above the root to the target's centre against WorldMask, ignoring
   // triggers. Any hit collider that does not belong to this cage blocks the shot.
   Vector3 source=transform.position+Vector3.up*1.3f;Vector3 to=target.GetCenterPoint();RaycastHit[] hits=Physics.RaycastAll(source,(to-source).normalized,Vector3.Distance(source,to),MagicSystem.WorldMask,QueryTriggerInteraction.Ignore);for(int i=0;i<hits.Length;i++)if(hits[i].collider.GetComponentInParent<CageRoot>()!=this)return false;return true;
  }
  void Update()
  {
   // The finally bakes the pose even when UpdateRoot returns early or throws.
   try{UpdateRoot();}finally{BakePose();}
  }
  void UpdateRoot()
  {
   if(!Owner||Owner.IsDead()||!ZNet.instance)return;
   if(Replica&&!Visual)return;
   age+=Time.deltaTime;
   if(Visual)Visual.localPosition=BaseOffset+Vector3.down*(1-Mathf.Clamp01(age/0.25f))*2;
   if(Visual)Visual.localScale=Vector3.one;
   float elapsed=Time.time-attackStart;
   // While the attack clip plays, the idle branch and target search are skipped.
   if(elapsed<attack.length)
   {
    attack.SampleAnimation(animator.gameObject,elapsed);
    // Damage lands once, at 40% of the clip. For a 1.0 s clip that is 0.4 s in; struck prevents a
    // second hit.
    if(!struck&&elapsed>=attack.length*0.4f)
    {
     struck=true;
     // CanHit is checked again at strike time, so a target that moved out of range or behind cover
     // is not hit.
     if(!Replica&&CanHit(Target)){HitData hit=new HitData{m_point=Target.GetCenterPoint(),m_dir=(Target.transform.position-transform.position).normalized,m_blockable=true,m_dodgeable=true,m_staggerMultiplier=1};hit.m_damage.m_blunt=RootCage.AttackDamage.Value;hit.SetAttacker(Owner);Target.Damage(hit);Hits++;}
    }
    return;
   }
   // Idle loops by taking the age modulo the clip length, floored at 0.1 s so the modulo never
   // divides by zero.
   idle.SampleAnimation(animator.gameObject,age%Mathf.Max(.1f,idle.length));
   // Waits 0.4 s after spawning, honours the attack cooldown, and searches at most every 0.2 s.
   if(age<0.4f||Time.time<nextAttack||Time.time<nextSearch)return;
   nextSearch=Time.time+0.2f;
   Target=Character.GetAllCharacters().Where(CanHit).OrderBy(c=>(c.transform.position-transform.position).sqrMagnitude).FirstOrDefault();
   if(!Target)return;
   // Turns only around the vertical axis, and skips nearly zero horizontal offsets that
   // LookRotation cannot use.
   Vector3 dir=Target.transform.position-transform.position;dir.y=0;if(dir.sqrMagnitude>.01f)transform.rotation=Quaternion.LookRotation(dir);
   // The cooldown is at least the clip length, so attacks never overlap. With an interval of 0.5
   // and a 1.2 s clip, the next attack comes 1.2 s later.
   attackStart=Time.time;nextAttack=Time.time+Mathf.Max(RootCage.AttackInterval.Value,attack.length);struck=false;
  }
  public DestructibleType GetDestructibleType(){return DestructibleType.Default;}
  /// <summary>
  /// Replicas pass the hit to NetworkMagic.RootHit and change nothing locally. Otherwise negative
  /// totals count as zero, and at zero health the collider and component are disabled before the
  /// object is destroyed.
  /// </summary>
  public void Damage(HitData hit){if(Health<=0)return;if(Replica){NetworkMagic.RootHit(this,hit);return;}Health-=Mathf.Max(0,hit.GetTotalDamage());if(Health>0)return;Collider col=GetComponent<Collider>();if(col)col.enabled=false;enabled=false;Target=null;Destroy(gameObject);}
 }
 internal static class RuneBag
 {
  /// <summary>
  /// Only one bag is open at a time: Contents, OpenItem, View and owner describe it. Current reads
  /// InventoryGui's private current container, and closing stops Close from re-entering itself.
  /// </summary>
  internal const string PrefabName="RenteNix_RuneBag";internal const string DataKey="RenteNix.RuneBag.v1";internal const string ManifestKey="RenteNix.RuneBag.prefabs.v1";internal static ConfigEntry<string>AcceptedPrefabs;internal static Inventory Contents;internal static ItemDrop.ItemData OpenItem;internal static Container View;internal static bool Ready;static readonly FieldInfo Current=AccessTools.Field(typeof(InventoryGui),"m_currentContainer");static Player owner;static bool closing;
  sealed class BagCommand:ConsoleCommand{public override string Name=>"rentenix_bag";public override string Help=>"Entrega uma bolsa de runas com 8 espacos experimental.";public override void Run(string[] args){if(Player.m_localPlayer&&ZNet.instance)Give(Player.m_localPlayer);}}
  internal static bool IsBag(ItemDrop.ItemData item)=>item!=null&&item.m_dropPrefab&&item.m_dropPrefab.name==PrefabName;
  /// <summary>
  /// Names may be separated by commas, semicolons or line breaks and are trimmed and compared
  /// exactly. A bag never accepts another bag.
  /// </summary>
  internal static bool Accepts(ItemDrop.ItemData item)=>item?.m_dropPrefab&&!IsBag(item)&&AcceptedPrefabs.Value.Split(new[]{',',';','\n','\r'},StringSplitOptions.RemoveEmptyEntries).Any(name=>string.Equals(name.Trim(),item.m_dropPrefab.name,StringComparison.Ordinal));
  internal static void Initialize(Plugin host,Harmony harmony)
  {
   // The chained checks append newer rune names only when the saved value exactly equals an
   // earlier default list, so lists edited by hand stay untouched.
   AcceptedPrefabs=host.Config.Bind("RuneBag","AcceptedPrefabs","RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune,RenteNix_WindScarRune,RenteNix_LightningChainRune,RenteNix_RootCageRune,RenteNix_VineSwarmRune,RenteNix_NatureBlessingRune",new ConfigDescription("Nomes exatos dos prefabs aceitos, separados por virgula. Remover um nome impede novos depositos, mas permite retirar itens guardados. Bolsas de runas deste mod nunca podem ser guardadas em outra bolsa.",null,new ConfigurationManagerAttributes{IsAdminOnly=true}));if(AcceptedPrefabs.Value=="RenteNix_LightningRune,RenteNix_SurgeRune")AcceptedPrefabs.Value+=",RenteNix_BeaconRune";if(AcceptedPrefabs.Value=="RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune")AcceptedPrefabs.Value+=",RenteNix_WindScarRune";if(AcceptedPrefabs.Value=="RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune,RenteNix_WindScarRune")AcceptedPrefabs.Value+=",RenteNix_LightningChainRune";if(AcceptedPrefabs.Value=="RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune,RenteNix_WindScarRune,RenteNix_LightningChainRune")AcceptedPrefabs.Value+=",RenteNix_RootCageRune";if(AcceptedPrefabs.Value=="RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune,RenteNix_WindScarRune,RenteNix_LightningChainRune,RenteNix_RootCageRune")AcceptedPrefabs.Value+=",RenteNix_VineSwarmRune";if(AcceptedPrefabs.Value=="RenteNix_LightningRune,RenteNix_SurgeRune,RenteNix_BeaconRune,RenteNix_WindScarRune,RenteNix_LightningChainRune,RenteNix_RootCageRune,RenteNix_VineSwarmRune")AcceptedPrefabs.Value+=",RenteNix_NatureBlessingRune";
   PrefabManager.OnVanillaPrefabsAvailable+=Register;CommandManager.Instance.AddConsoleCommand(new BagCommand());
   // Each prefix returns false to skip the original method, and most do so only for the bag's view
   // or contents.
   Patch(harmony,typeof(Humanoid),"UseItem","Use");Patch(harmony,typeof(Container),"IsOwner","IsOwner");Patch(harmony,typeof(Container),"SetInUse","SetInUse");Patch(harmony,typeof(Container),"StackAll","StackContainer");Patch(harmony,typeof(Container),"TakeAll","TakeAll");Patch(harmony,typeof(InventoryGrid),"DropItem","Drop");Patch(harmony,typeof(Inventory),"StackAll","Stack");
   // Patches every AddItem overload that returns bool and takes the item first.
   foreach(var method in typeof(Inventory).GetMethods().Where(m=>m.Name=="AddItem"&&m.ReturnType==typeof(bool)&&m.GetParameters().Length>0&&m.GetParameters()[0].ParameterType==typeof(ItemDrop.ItemData)))harmony.Patch(method,prefix:new HarmonyMethod(typeof(RuneBag),nameof(Add)));
   foreach(var method in typeof(Inventory).GetMethods().Where(m=>m.Name=="RemoveItem"&&m.GetParameters().Length>0&&m.GetParameters()[0].ParameterType==typeof(ItemDrop.ItemData)))harmony.Patch(method,prefix:new HarmonyMethod(typeof(RuneBag),nameof(Removing)));
  }
  static void Patch(Harmony h,Type t,string method,string prefix)=>h.Patch(AccessTools.Method(t,method),prefix:new HarmonyMethod(typeof(RuneBag),prefix));
  static void Register()
  {
   // Clones LeatherScraps as the base item.
   CustomItem item=new CustomItem(PrefabName,"LeatherScraps",new ItemConfig{Name="Bolsa de Runas",Description="8 espacos para runas. Use com o botao direito ou pela hotbar para abrir. Arraste runas para a hotbar azul para criar atalhos. Prefabs aceitos configuraveis no F1."});
   ItemDrop.ItemData.SharedData shared=item.ItemDrop.m_itemData.m_shared;shared.m_itemType=ItemDrop.ItemData.ItemType.Material;shared.m_maxStackSize=1;shared.m_maxQuality=1;shared.m_weight=1;
   var texture=new Texture2D(64,64,TextureFormat.RGBA32,false);var pixels=new Color[4096];
   // Paints the 64x64 icon procedurally: brown where the ellipse or body band covers a pixel, a
   // darker band, and a cyan stripe; everything else is transparent.
   for(int y=0;y<64;y++)for(int x=0;x<64;x++){bool handle=Mathf.Pow((x-32)/23f,2)+Mathf.Pow((y-27)/24f,2)<1,body=y>=45&&y<57&&x>20&&x<44,rune=y>14&&y<41&&Math.Abs(x-(26+y%14))<3;pixels[y*64+x]=handle||body?rune?Color.cyan:y>45&&y<50?new Color(.12f,.08f,.04f):new Color(.45f,.28f,.12f):Color.clear;}
   texture.SetPixels(pixels);texture.Apply();shared.m_icons=new[]{Sprite.Create(texture,new Rect(0,0,64,64),new Vector2(.5f,.5f))};
   // Unsubscribes after success so the item is registered once. A rejected registration throws and
   // leaves Ready false.
   if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Rune bag registration failed");Ready=true;PrefabManager.OnVanillaPrefabsAvailable-=Register;Plugin.instance.InfoLog("RENTENIX_BAG_REGISTERED");
  }
  static void Say(string text){if(Player.m_localPlayer)Player.m_localPlayer.Message(MessageHud.MessageType.Center,text);}
  /// <summary>
  /// Using a bag always skips vanilla UseItem, but it only opens for the local player using it from
  /// their own inventory.
  /// </summary>
  static bool Use(Humanoid __instance,Inventory inventory,ItemDrop.ItemData item)
  {
   if(!IsBag(item))return true;
   if(__instance is Player player&&player&&player==Player.m_localPlayer&&(inventory==null||inventory==player.GetInventory()))Open(player,item);
   return false;
  }
  /// <summary>
  /// A bag with no stored data yields an empty 4x2 inventory. Stored data is loaded only if a
  /// manifest exists and every prefab it lists is known to ObjectDB; otherwise Read throws and the
  /// item's data stays as it was.
  /// </summary>
  internal static Inventory Read(ItemDrop.ItemData item){Inventory result=new Inventory("Bolsa de Runas",null,4,2);if(item.m_customData.TryGetValue(DataKey,out string data)){if(!item.m_customData.TryGetValue(ManifestKey,out string manifest))throw new InvalidOperationException("Missing bag manifest; contents preserved");foreach(string name in manifest.Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries))if(!ObjectDB.instance.GetItemPrefab(name))throw new InvalidOperationException("Missing item prefab: "+name);result.Load(new ZPackage(data));}return result;}
  internal static bool Open(Player player,ItemDrop.ItemData item)
  {
   if(!ZNet.instance||!IsBag(item)||!player.GetInventory().ContainsItem(item)||player.IsDead()||player.IsTeleporting())return false;
   // Using the bag that is already open toggles it closed.
   if(ReferenceEquals(OpenItem,item)){Close();return true;}
   Close();Inventory loaded;
   try{loaded=Read(item);}catch(Exception e){Plugin.instance.ErrorLog("RENTENIX_BAG_LOAD_BLOCKED "+e);Say("Nao foi possivel carregar a bolsa. Conteudo preservado; confira os mods dos itens guardados.");return false;}
   // Builds an inactive holder under the player and swaps the loaded inventory into its
   // Container's private m_inventory. Every later change then triggers Save through m_onChanged.
   if(InventoryGui.instance.IsContainerOpen())InventoryGui.instance.Hide();owner=player;OpenItem=item;Contents=loaded;GameObject holder=new GameObject("RenteNix_BagView");holder.SetActive(false);holder.transform.SetParent(player.transform,false);View=holder.AddComponent<Container>();AccessTools.Field(typeof(Container),"m_inventory").SetValue(View,Contents);Contents.m_onChanged+=Save;InventoryGui.instance.Show(View,1);AccessTools.Field(typeof(InventoryGui),"m_firstContainerUpdate").SetValue(InventoryGui.instance,true);Plugin.instance.InfoLog("RENTENIX_BAG_OPEN items="+Contents.GetAllItems().Count);return true;
  }
  /// <summary>
  /// Writes the inventory as base64 plus a newline-separated list of distinct prefab names, which
  /// Read checks before loading.
  /// </summary>
  internal static void Save(){if(OpenItem==null||Contents==null)return;ZPackage data=new ZPackage();Contents.Save(data);OpenItem.m_customData[DataKey]=data.GetBase64();OpenItem.m_customData[ManifestKey]=string.Join("\n",Contents.GetAllItems().Select(i=>i.m_dropPrefab.name).Distinct());}
  /// <summary>
  /// Saves first, and hides the GUI only if it still shows this view, so a container opened
  /// elsewhere stays open.
  /// </summary>
  internal static void Close(){if(closing||OpenItem==null)return;closing=true;try{Save();if(InventoryGui.instance&&Current.GetValue(InventoryGui.instance)as Container==View)InventoryGui.instance.Hide();Contents.m_onChanged-=Save;if(View)UnityEngine.Object.Destroy(View.gameObject);Contents=null;OpenItem=null;View=null;owner=null;}finally{closing=false;}}
  /// <summary>
  /// Closes when the owner changes, dies or teleports, loses the bag item, or the GUI shows another
  /// container.
  /// </summary>
  internal static void Tick(){if(OpenItem==null)return;if(!owner||owner!=Player.m_localPlayer||owner.IsDead()||owner.IsTeleporting()||!owner.GetInventory().ContainsItem(OpenItem)||!InventoryGui.instance||Current.GetValue(InventoryGui.instance)as Container!=View||!ZNet.instance)Close();}
  static bool IsOwner(Container __instance,ref bool __result){if(__instance!=View||!View)return true;__result=true;return false;}
  static bool SetInUse(Container __instance)=>!View||__instance!=View;
  /// <summary>
  /// Contents.StackAll pulls from the player's inventory into the bag and is itself handled by the
  /// Stack prefix.
  /// </summary>
  static bool StackContainer(Container __instance){if(!View||__instance!=View)return true;Contents.StackAll(owner.GetInventory(),false);return false;}
  /// <summary>
  /// Moves everything from the bag into the inventory of the one taking.
  /// </summary>
  static bool TakeAll(Container __instance,Humanoid __0,ref bool __result){if(!View||__instance!=View)return true;__0.GetInventory().MoveAll(Contents);__result=true;return false;}
  /// <summary>
  /// Refuses items outside the accepted list, but lets through items already in the bag so they can
  /// be moved inside it.
  /// </summary>
  static bool Add(Inventory __instance,ItemDrop.ItemData __0,ref bool __result){if(Contents==null||__instance!=Contents||Accepts(__0)||Contents.ContainsItem(__0))return true;Say("Esta bolsa nao aceita esse item. Configure os prefabs no F1.");__result=false;return false;}
  /// <summary>
  /// Blocks dragging a refused item into the bag, and blocks swaps that would push a refused item
  /// into it. Refused items already inside are moved by swapping grid positions directly, which
  /// bypasses the Add check.
  /// </summary>
  static bool Drop(InventoryGrid __instance,Inventory __0,ItemDrop.ItemData __1,int __2,Vector2i __3,ref bool __result){if(Contents==null)return true;Inventory destination=__instance.GetInventory();var replaced=destination.GetItemAt(__3.x,__3.y);if(destination==Contents&&__0!=Contents&&!Accepts(__1)||__0==Contents&&destination!=Contents&&replaced!=null&&!Accepts(replaced)){Say("Troca bloqueada: a bolsa aceita apenas os prefabs configurados.");__result=false;return false;}if(__0==Contents&&destination==Contents&&!Accepts(__1)){Vector2i source=__1.m_gridPos;__1.m_gridPos=__3;if(replaced!=null&&replaced!=__1)replaced.m_gridPos=source;Save();__result=true;return false;}return true;}
  /// <summary>
  /// Moves only accepted items whose shared name already appears in the bag. If a stack of 10
  /// leaves 3 behind, 7 are counted as moved.
  /// </summary>
  static bool Stack(Inventory __instance,Inventory __0,ref int __result){if(Contents==null||__instance!=Contents)return true;int moved=0;foreach(ItemDrop.ItemData item in __0.GetAllItems().ToArray())if(Accepts(item)&&Contents.GetAllItems().Any(i=>i.m_shared.m_name==item.m_shared.m_name)){int stack=item.m_stack;Contents.MoveItemToThis(__0,item);moved+=__0.ContainsItem(item)?stack-item.m_stack:stack;}__result=moved;return false;}
  /// <summary>
  /// Removing the open bag from its owner's inventory closes it first, so its contents are saved
  /// into the item.
  /// </summary>
  static void Removing(Inventory __instance,ItemDrop.ItemData __0){if(OpenItem!=null&&ReferenceEquals(__0,OpenItem)&&owner&&__instance==owner.GetInventory())Close();}
  /// <summary>
  /// Returns null and shows a message when the inventory is full.
  /// </summary>
  internal static ItemDrop.ItemData Give(Player player){GameObject prefab=PrefabManager.Instance.GetPrefab(PrefabName);ItemDrop.ItemData item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();item.m_dropPrefab=prefab;if(!player.GetInventory().AddItem(item)){Say("Inventario cheio.");return null;}return item;}
 }
}
