/*
 * Adds a rune item that, when used by the local player, strikes the enemy at screen centre.
 * Register waits for the vanilla prefabs before creating the item and its drawn icon. The UseItem
 * prefix hands the rune to TryCast, which checks state, cooldown, target and stamina before
 * spending anything. ApplyPureHit marks one pending hit; the RPC_Damage prefix tags the matching
 * HitData in a weak table, and the ApplyModifier postfix then scales the tagged hit's damage by
 * the modifier.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace RenteNix.Test {
internal static class BeaconSystem {
 internal const string RuneName="RenteNix_BeaconRune";
 internal static ConfigEntry<float> Damage,Cost,Cooldown,Range;
 internal static bool Ready; internal static float NextCast; internal static int CastCount;
 /// <summary>
 /// Keyed by HitData reference, so a tag disappears once its hit is collected.
 /// </summary>
 static readonly ConditionalWeakTable<HitData,object> pureHits=new ConditionalWeakTable<HitData,object>();
 static Player lastCaster; static Character pendingTarget; static Player pendingCaster; static bool pendingConsumed;
 sealed class BeaconCommand : ConsoleCommand { public override string Name=>"rentenix_beacon"; public override string Help=>"Entrega a runa Lightning Beacon experimental."; public override void Run(string[] args){if(Player.m_localPlayer&&ZNet.instance)Give(Player.m_localPlayer);} }
 internal static void Initialize(Plugin host,Harmony harmony){
  Damage=Bind(host,"PureDamage",100f,1f,5000f,"Dano puro base. Ignora armadura/resistencias por tipo; modificadores gerais continuam validos.");
  Cost=Bind(host,"ActivationStamina",25f,0f,200f,"Custo por raio. Sem alvo valido, nao cobra estamina.");
  Cooldown=Bind(host,"Cooldown",6f,0f,120f,"Recarga em segundos, contada desde o raio.");
  Range=Bind(host,"Range",50f,5f,100f,"Alcance em metros. Exige inimigo na mira, linha de visao e 30 metros livres acima do alvo.");
  PrefabManager.OnVanillaPrefabsAvailable+=Register; CommandManager.Instance.AddConsoleCommand(new BeaconCommand());
  // The prefix returns false for the rune, so vanilla UseItem never runs for it.
  harmony.Patch(AccessTools.Method(typeof(Humanoid),"UseItem"),prefix:new HarmonyMethod(typeof(BeaconSystem),nameof(Use)));
  harmony.Patch(AccessTools.Method(typeof(Character),"RPC_Damage"),prefix:new HarmonyMethod(typeof(BeaconSystem),nameof(TagReceivedHit)));
  harmony.Patch(AccessTools.Method(typeof(HitData),nameof(HitData.ApplyModifier),new[]{typeof(float)}),postfix:new HarmonyMethod(typeof(BeaconSystem),nameof(ModifyPureDamage)));
 }
 static ConfigEntry<float> Bind(Plugin host,string key,float value,float min,float max,string text)=>host.Config.Bind("Beacon",key,value,new ConfigDescription(text,new AcceptableValueRange<float>(min,max),new ConfigurationManagerAttributes{IsAdminOnly=true}));
 static void Register(){
  var item=new CustomItem(RuneName,"Stone",new ItemConfig{Name="Runa de Lightning Beacon",Description="Invoca um raio do ceu sobre o inimigo na mira. Dano puro, sem explosao em area. Requer caminho livre e alvo descoberto. Use na hotbar mantendo suas armas."});
  var shared=item.ItemDrop.m_itemData.m_shared; shared.m_itemType=ItemDrop.ItemData.ItemType.Material; shared.m_maxStackSize=1; shared.m_maxQuality=1; shared.m_weight=.2f;
  var icon=new Texture2D(64,64,TextureFormat.RGBA32,false);
  var pixels=new Color[4096];
  // The icon is a 64x64 image with a ring and a zigzag bolt drawn on a dark disc.
  for(int y=0;y<64;y++)for(int x=0;x<64;x++){
   float distance=new Vector2(x-32,y-32).magnitude;
   // The bolt's centre column is 27+y%13 for rows 15 to 54: row 25 gives 39 and row 26 gives 27,
   // so it zigzags every 13 rows, 5 pixels wide.
   bool bolt=y>14&&y<55&&Math.Abs(x-(27+y%13))<3;
   // An ellipse centred at (32,14) with radii 19 and 6, drawn where the equation is within 0.25 of
   // 1.
   bool ring=Mathf.Abs(Mathf.Pow((x-32)/19f,2)+Mathf.Pow((y-14)/6f,2)-1)<.25f;
   pixels[y*64+x]=distance>29?Color.clear:bolt||ring?new Color(.9f,1,1,1):new Color(.12f,.17f,.32f,1);
  }
  icon.SetPixels(pixels); icon.Apply(); shared.m_icons=new[]{Sprite.Create(icon,new Rect(0,0,64,64),new Vector2(.5f,.5f))};
  if(!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Beacon registration failed");
  // The handler unsubscribes only after success; a failed AddItem throws first and leaves Ready
  // false.
  Ready=true; PrefabManager.OnVanillaPrefabsAvailable-=Register; Plugin.instance.InfoLog("RENTENIX_BEACON_REGISTERED");
 }
 static bool Use(Humanoid __instance,Inventory inventory,ItemDrop.ItemData item){
  if(item?.m_dropPrefab==null||item.m_dropPrefab.name!=RuneName)return true;
  // Only the local player's own inventory holding the item casts, but the rune is swallowed in
  // every case.
  if(__instance is Player player&&player&&player==Player.m_localPlayer&&(inventory==null||inventory==player.GetInventory())&&player.GetInventory().ContainsItem(item))TryCast(player);
  return false;
 }
 internal static Character FindTarget(Player player,out string reason){
  reason="Mire diretamente em um inimigo."; if(!Camera.main)return null;
  var ray=Camera.main.ViewportPointToRay(new Vector3(.5f,.5f));
  // The ray starts at the camera, so its length adds the camera-to-eye distance: with Range 50 and
  // the camera 4 m behind, it reaches 54 m. Hits are sorted nearest first, and the first
  // non-caster hit decides the result.
  foreach(var hit in Physics.RaycastAll(ray,Range.Value+Vector3.Distance(ray.origin,player.GetEyePoint()),MagicSystem.CollisionMask,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){
   var target=hit.collider.GetComponentInParent<Character>(); if(target==player)continue;
   if(!MagicSystem.IsTarget(target,player))return null;
   if(Vector3.Distance(player.GetEyePoint(),hit.point)>Range.Value){reason="Alvo fora do alcance.";return null;}
   if(Physics.Linecast(player.GetEyePoint(),hit.point,MagicSystem.WorldMask,QueryTriggerInteraction.Ignore)){reason="O caminho ate o alvo esta bloqueado.";return null;}
   // The target needs 30 m of open sky above its centre.
   if(Physics.Raycast(target.GetCenterPoint(),Vector3.up,30f,MagicSystem.WorldMask,QueryTriggerInteraction.Ignore)){reason="O alvo esta sob cobertura.";return null;}
   return target;
  }
  return null;
 }
 internal static bool TryCast(Player player){
  if(!ZNet.instance)return false;
  if(player.IsDead()||player.InCutscene()||player.IsTeleporting()||player.IsAttached()||player.InAttack()||player.IsDodgeInvincible()||player.IsStaggering())return false;
  // Switching player resets the cooldown so a previous player's timer does not carry over.
  if(lastCaster!=player){NextCast=0;lastCaster=player;}
  if(Time.time<NextCast){MagicSystem.Say(player,"Beacon recarregando.");return false;}
  var target=FindTarget(player,out var reason); if(!target){MagicSystem.Say(player,reason);return false;}
  if(!player.HaveStamina(Cost.Value)){MagicSystem.Say(player,"Estamina insuficiente para Beacon.");return false;}
  // Preparing the effect before spending means a setup failure costs neither stamina nor cooldown;
  // the impact point is taken now.
  BeaconEffects.Prepare(); var point=target.transform.position;
  player.UseStamina(Cost.Value); NextCast=Time.time+Cooldown.Value;
  NetworkMagic.Beacon(player,target); BeaconEffects.Play(point); NetworkMagic.BeaconVisual(player,point); CastCount++;
  Plugin.instance.InfoLog("RENTENIX_BEACON_CAST target="+target.name+" pureBase="+Damage.Value);
  return true;
 }
 /// <summary>
 /// The whole amount goes into the generic damage field, striking downward with no stagger or push;
 /// it can be dodged but not blocked.
 /// </summary>
 internal static HitData MakeHit(Player player,Character target,float amount){
  var hit=new HitData{m_point=target.GetCenterPoint(),m_dir=Vector3.down,m_ranged=true,m_dodgeable=true,m_blockable=false,m_backstabBonus=1f,m_staggerMultiplier=0,m_pushForce=0};
  hit.m_damage.m_damage=amount; hit.SetAttacker(player); return hit;
 }
 internal static void ApplyPureHit(Player player,Character target,float amount){
  // The previous pending state is saved and restored in finally, so nested calls and exceptions
  // leave an outer hit intact.
  var oldTarget=pendingTarget;var oldCaster=pendingCaster;var oldConsumed=pendingConsumed;
  pendingTarget=target;pendingCaster=player;pendingConsumed=false;
  try{target.Damage(MakeHit(player,target,amount));}finally{pendingTarget=oldTarget;pendingCaster=oldCaster;pendingConsumed=oldConsumed;}
 }
 static void TagReceivedHit(Character __instance,HitData __1){
  // Only the first hit on the pending target from the pending caster with positive damage is
  // tagged while ApplyPureHit is running.
  if(!pendingConsumed&&pendingTarget&&__instance==pendingTarget&&__1.GetAttacker()==pendingCaster&&__1.m_damage.m_damage>0){
   pendingConsumed=true;
   pureHits.GetValue(__1,_=>new object());
  }
 }
 static void ModifyPureDamage(HitData __instance,float __0){
  // For a tagged hit, damage of 100 with a modifier of 0.5 becomes 50.
  if(pureHits.TryGetValue(__instance,out _))__instance.m_damage.m_damage*=__0;
 }
 internal static ItemDrop.ItemData Give(Player player){
  // Setting the drop prefab lets Use recognise the clone by name; full inventories return null.
  var prefab=PrefabManager.Instance.GetPrefab(RuneName); var item=prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab=prefab;
  if(!player.GetInventory().AddItem(item)){MagicSystem.Say(player,"Inventario cheio.");return null;}
  return item;
 }
}
}
