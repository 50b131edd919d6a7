/*
 * Binds admin-only settings and a console command, and registers the rune item once vanilla
 * prefabs exist. TryCast checks the player's state, cooldown and stamina, aims through the screen
 * centre, then spawns a local WindProjectile and mirrors it through NetworkMagic. The projectile
 * advances by sphere casts and calls Impact on its first valid hit. Impact sends slash damage to
 * characters and chop damage to trees, logs and tree destructibles. NextCast, CastCount and Hits
 * are shared static counters that the test also reads.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace RenteNix.Test;
internal static class WindScar{
 /// <summary>
 /// These entries stay null until Initialize runs; TryCast, Register and every projectile read
 /// them.
 /// </summary>
 internal const string RuneName="RenteNix_WindScarRune";internal static ConfigEntry<float>Slash,Woodcut,Speed,Cost,Cooldown,Range;internal static ConfigEntry<int>ToolTier;
 /// <summary>
 /// The cooldown belongs to the last player who cast. The command hands out the rune only when both
 /// a local player and ZNet exist.
 /// </summary>
 internal static bool Ready;internal static float NextCast;internal static int CastCount,Hits;static Player lastCaster;static Material material;sealed class WindCommand:ConsoleCommand{public override string Name=>"rentenix_wind";public override string Help=>"Entrega a runa Wind Scar experimental.";public override void Run(string[]args){if(Player.m_localPlayer&&ZNet.instance)WindScar.Give(Player.m_localPlayer);}}
 internal static void Initialize(Plugin host,Harmony harmony){
  // Each float is limited by its range, for example Speed 5 to 80 with a default of 22.
  Slash=Bind(host,"SlashDamage",40,0,1000,"Dano de corte contra inimigos. Respeita as resistencias normais.");Woodcut=Bind(host,"WoodcutDamage",200,0,5000,"Dano de corte de madeira contra arvores, troncos e tocos.");Speed=Bind(host,"Speed",22,5,80,"Velocidade do projetil reto em m/s.");Range=Bind(host,"Range",50,5,100,"Distancia maxima percorrida em metros.");Cost=Bind(host,"Stamina",15,0,200,"Estamina por disparo.");Cooldown=Bind(host,"Cooldown",2,.1f,30,"Recarga em segundos.");
  ToolTier=host.Config.Bind("WindScar","ToolTier",3,new ConfigDescription("Nivel de ferramenta para cortar madeira; arvores acima desse requisito continuam protegidas.",new AcceptableValueRange<int>(0,4),new ConfigurationManagerAttributes{IsAdminOnly=true}));
  // Register waits for vanilla prefabs because the item is built from the "Stone" prefab.
  PrefabManager.OnVanillaPrefabsAvailable+=Register;CommandManager.Instance.AddConsoleCommand(new WindCommand());
 }
 static ConfigEntry<float>Bind(Plugin host,string key,float value,float min,float max,string description)=>host.Config.Bind("WindScar",key,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max),new ConfigurationManagerAttributes{IsAdminOnly=true}));
 static void Register(){
  CustomItem item=new(RuneName,"Stone",new ItemConfig{Name="Runa de Wind Scar",Description="Lanca um X de vento em linha reta. Corta inimigos e causa grande dano a arvores, troncos e tocos. Para no primeiro obstaculo. Use na hotbar sem guardar as armas."});
  var data=item.ItemDrop.m_itemData.m_shared;data.m_itemType=ItemDrop.ItemData.ItemType.Material;data.m_maxStackSize=1;data.m_maxQuality=1;data.m_weight=.2f;
  // The icon is a 64 by 64 texture. Pixels more than 29 from the centre are transparent. The two
  // bands |x-y|<3 and |x+y-63|<3, limited to 12<x<52, form the light X. For example, (32,32) lies
  // on the first diagonal, while (20,40) gets the dark fill.
  var icon=new Texture2D(64,64,TextureFormat.RGBA32,false);var pixels=new Color[4096];for(int y=0;y<64;y++)for(int x=0;x<64;x++){bool cross=(System.Math.Abs(x-y)<3||System.Math.Abs(x+y-63)<3)&&x>12&&x<52;pixels[y*64+x]=new Vector2(x-32,y-32).magnitude>29?Color.clear:cross?new Color(.7f,1,.85f):new Color(.1f,.22f,.18f);}icon.SetPixels(pixels);icon.Apply();data.m_icons=new[]{Sprite.Create(icon,new Rect(0,0,64,64),new Vector2(.5f,.5f))};
  // Unsubscribing makes registration run once; a rejected registration throws before Ready is set.
  if(!RuneRegistry.RegisterItem(item))throw new System.InvalidOperationException("Wind Scar registration failed");Ready=true;PrefabManager.OnVanillaPrefabsAvailable-=Register;Plugin.instance.InfoLog("RENTENIX_WIND_REGISTERED");
 }
 internal static bool TryCast(Player player){
  if(!ZNet.instance||player.IsDead()||player.InCutscene()||player.IsTeleporting()||player.IsAttached()||player.InAttack()||player.IsDodgeInvincible()||player.IsStaggering())return false;
  // Switching to a different player clears NextCast, so a new caster never inherits the old
  // cooldown.
  if(lastCaster!=player){NextCast=0;lastCaster=player;}if(Time.time<NextCast){MagicSystem.Say(player,"Wind Scar recarregando.");return false;}
  if(!player.HaveStamina(Cost.Value)){MagicSystem.Say(player,"Estamina insuficiente.");return false;}
  var origin=player.GetEyePoint()-Vector3.up*.3f;var direction=player.GetLookDir();
  // Aim defaults to the point at full range along the screen-centre ray.
  if(Camera.main){Ray ray=Camera.main.ViewportPointToRay(new Vector3(.5f,.5f));Vector3 target=ray.GetPoint(Range.Value);
   // Hits are tried nearest first. Characters that IsTarget rejects are passed over, and points
   // not ahead of origin along the look direction are skipped, which drops hits between the camera
   // and the caster.
   foreach(var h in Physics.RaycastAll(ray,Range.Value,MagicSystem.CollisionMask,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){var hit=h.collider.GetComponentInParent<Character>();if(hit&&!MagicSystem.IsTarget(hit,player))continue;if(Vector3.Dot(h.point-origin,player.GetLookDir())>0){target=h.point;break;}}
   direction=(target-origin).normalized;
  }
  // Stamina is spent and the cooldown starts only after the launch and network message.
  Launch(player,origin,direction);NetworkMagic.Projectile(2,player,origin,direction);player.UseStamina(Cost.Value);NextCast=Time.time+Cooldown.Value;CastCount++;return true;
 }
 internal static WindProjectile Launch(Player player,Vector3 point,Vector3 direction){var projectile=new GameObject("RenteNix_WindScar"){transform={position=point}}.AddComponent<WindProjectile>();projectile.Initialize(player,direction);return projectile;}
 /// <summary>
 /// Stagger is zeroed and the backstab bonus is 1; the tier is narrowed to short.
 /// </summary>
 internal static HitData Hit(Player owner,Vector3 point,Vector3 direction,float slash,float wood,int tier){HitData hit=new(){m_point=point,m_dir=direction,m_toolTier=(short)tier,m_ranged=true,m_dodgeable=true,m_blockable=true,m_staggerMultiplier=0,m_backstabBonus=1};hit.m_damage.m_slash=slash;hit.m_damage.m_chop=wood;hit.SetAttacker(owner);return hit;}
 /// <summary>
 /// Characters are checked first; a character that IsTarget rejects takes no damage and stops the
 /// lookup. Each damaged object adds one to Hits.
 /// </summary>
 internal static void Impact(Player owner,Collider collider,Vector3 point,Vector3 direction,float slash,float wood,int tier){var character=collider.GetComponentInParent<Character>();if(character){if(MagicSystem.IsTarget(character,owner)){character.Damage(Hit(owner,point,direction,slash,0,tier));Hits++;}return;}var tree=collider.GetComponentInParent<TreeBase>();if(tree){tree.Damage(Hit(owner,point,direction,0,wood,tier));Hits++;return;}var log=collider.GetComponentInParent<TreeLog>();if(log){log.Damage(Hit(owner,point,direction,0,wood,tier));Hits++;return;}var structure=collider.GetComponentInParent<Destructible>();if(structure&&structure.GetDestructibleType()==DestructibleType.Tree){structure.Damage(Hit(owner,point,direction,0,wood,tier));Hits++;}}
 /// <summary>
 /// The material is built once and cached. Alpha is sin(pi*y/63)^1.6 times a streak factor between
 /// 0.4 and 1, so rows 0 and 63 are transparent and the middle rows are densest.
 /// </summary>
 internal static Material GetMaterial(){if(material)return material;var texture=new Texture2D(128,64,TextureFormat.RGBA32,false){wrapMode=TextureWrapMode.Repeat};var pixels=new Color[128*64];for(int y=0;y<64;y++)for(int x=0;x<128;x++){float edge=y/63f;float body=Mathf.Pow(Mathf.Sin(edge*Mathf.PI),1.6f);float streaks=.4f+.6f*Mathf.Pow(.5f+.5f*Mathf.Sin(edge*42+x*.12f+Mathf.Sin(x*.08f)*2),3);pixels[y*128+x]=new Color(.8f,1,.9f,body*streaks);}texture.SetPixels(pixels);texture.Apply();material=new Material(Shader.Find("Sprites/Default")){name="RenteNix_WindStreaks",mainTexture=texture,color=new Color(.8f,1,.9f,.85f)};return material;}
 /// <summary>
 /// The shared item data is cloned and given its drop prefab; a full inventory returns null.
 /// </summary>
 internal static ItemDrop.ItemData Give(Player player){var prefab=PrefabManager.Instance.GetPrefab(RuneName);var item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();item.m_dropPrefab=prefab;if(!player.GetInventory().AddItem(item)){MagicSystem.Say(player,"Inventario cheio.");return null;}return item;}
}
public sealed class WindProjectile:MonoBehaviour{
 /// <summary>
 /// fade below zero means the blade is still flying; from zero it counts the seconds of fade-out.
 /// </summary>
 internal bool Replica;Player owner;Vector3 direction;float speed,slash,wood,range,distance,age,fade=-1;readonly LineRenderer[]ribbons=new LineRenderer[6];RuneStageVisual custom;bool customReplaced;int tier;
 /// <summary>
 /// Values are copied at launch, so later config edits leave blades already in flight unchanged.
 /// The fallback lifetime is range/speed+2, for example 50/22+2, about 4.3 s.
 /// </summary>
 internal void Initialize(Player player,Vector3 aim){owner=player;direction=aim.normalized;speed=WindScar.Speed.Value;slash=WindScar.Slash.Value;wood=WindScar.Woodcut.Value;tier=WindScar.ToolTier.Value;range=WindScar.Range.Value;transform.rotation=Quaternion.LookRotation(direction);Destroy(gameObject,range/speed+2);}
 void Start(){
  // Without graphics no ribbons or custom visual are created.
  if(!NetworkMagic.Graphics)return;RuneStageBurst.Play("WindScarLaunch",transform.position);custom=RuneStageVisual.Attach(transform,"WindScarProjectile");
  // The first two ribbons are wide (0.38) and form the X; the other four are thin 0.1 streaks.
  for(int i=0;i<ribbons.Length;i++){var child=new GameObject("WindRibbon");child.transform.SetParent(transform,false);var line=child.AddComponent<LineRenderer>();ribbons[i]=line;line.useWorldSpace=false;line.positionCount=25;line.sharedMaterial=WindScar.GetMaterial();line.widthCurve=new AnimationCurve(new Keyframe(0,0),new Keyframe(.3f,1),new Keyframe(.65f,.8f),new Keyframe(1,0));line.widthMultiplier=i<2?.38f:.1f;line.textureMode=LineTextureMode.Stretch;}Destroy(gameObject,range/speed+2);Draw();
 }
 /// <summary>
 /// Each step is capped at the remaining range; at 22 m/s and a 0.02 s fixed step, that is 0.44 m.
 /// The first accepted hit moves the blade to the contact point and starts the fade. A replica
 /// starts the fade but deals no damage and sends no message.
 /// </summary>
 void FixedUpdate(){if(!owner||owner.IsDead()){Destroy(gameObject);return;}if(fade>=0)return;float step=Mathf.Min(speed*Time.fixedDeltaTime,range-distance);foreach(var h in Physics.SphereCastAll(transform.position,.6f,direction,step,MagicSystem.CollisionMask,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){var character=h.collider.GetComponentInParent<Character>();if(character&&!MagicSystem.IsTarget(character,owner))continue;if(!Replica){WindScar.Impact(owner,h.collider,h.point,direction,slash,wood,tier);RuneStageBurst.Play("WindScarImpact",h.point);NetworkMagic.WindImpact(owner,h.point);}if(custom)Destroy(custom.gameObject);transform.position+=direction*h.distance;fade=0;return;}transform.position+=direction*step;distance+=step;if(distance>=range){fade=0;if(custom)Destroy(custom.gameObject);}}
 /// <summary>
 /// The fade lasts 0.18 s before the object is destroyed.
 /// </summary>
 void Update(){age+=Time.deltaTime;if(fade>=0){fade+=Time.deltaTime;if(fade>=.18f){Destroy(gameObject);return;}}Draw();}
 /// <summary>
 /// Once the custom visual reports Custom, customReplaced stays true and the ribbons stay hidden.
 /// Even ribbons use side +1 and odd ribbons -1, so each pair draws both diagonals as p runs from
 /// -1 to 1. Alpha falls linearly during the fade, for example 0.5 at fade 0.09.
 /// </summary>
 void Draw(){for(int i=0;i<ribbons.Length;i++)if(ribbons[i]){customReplaced|=custom&&custom.Custom;ribbons[i].enabled=!customReplaced;float alpha=fade<0?1:1-fade/.18f;ribbons[i].startColor=new Color(.75f,1,.9f,alpha*(i<2?1:.5f));ribbons[i].endColor=new Color(1,1,1,alpha*.5f);for(int j=0;j<25;j++){float p=j/24f*2-1;float side=i%2==0?1:-1;float crossing=Mathf.Sin(p*7+age*20+i)*.035f;float drift=i<2?0:(i/2)*.12f*Mathf.Sin(p*3+age*6);ribbons[i].SetPosition(j,new Vector3(p*1.05f+drift,side*p*1.05f+crossing,-Mathf.Sin(p*Mathf.PI)*.12f-drift));}}}
}
