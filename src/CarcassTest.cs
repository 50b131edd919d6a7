/*
 * Runs an acceptance check of the carcass armour on a live player as a coroutine: it casts the
 * spell, inspects the status effect, overlay objects and live resize, then applies scripted hits
 * and verifies health and reserve. Any failed Check throws and ends the coroutine, and the finally
 * block restores volume, config saving, damage rate and health whatever the outcome.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace RenteNix.Test;

// Real-game-state acceptance, not a renderer-only imitation.
 internal static class CarcassTest{
  /// <summary>
  /// Throws with the step's text on failure; otherwise logs it as passed.
  /// </summary>
  private static void Check(bool ok,string text){if(!ok)throw new System.Exception(text);Plugin.instance.InfoLog("CARCASS_PASS "+text);}

  /// <summary>
  /// Saving is switched off so the temporary volume changes are not written to the config file.
  /// </summary>
  internal static IEnumerator Run(Player p){float oldVolume=CarcassArmor.VisualVolume.Value;bool saveConfig=Plugin.instance.Config.SaveOnConfigSet;Plugin.instance.Config.SaveOnConfigSet=false;float oldMax=p.GetMaxHealth(),oldHealth=p.GetHealth(),oldRate=Game.m_localDamgeTakenRate;
   // Damage rate 1 keeps hits unscaled; the loop waits at most ten seconds for the player to leave
   // attached, attack, teleport or cutscene states.
   try{Game.m_localDamgeTakenRate=1f;p.SetMaxHealth(500f);p.SetHealth(500f);for(float until=Time.time+10f;(p.IsAttached()||p.InAttack()||p.IsTeleporting()||p.InCutscene())&&Time.time<until;)yield return null;
    Check(CarcassArmor.Ready,"registered");Check(CarcassArmor.TryCast(p),"cast");yield return null;
    // The proxy check compares against the current setting, whatever its value.
    var status=p.GetSEMan().GetStatusEffect("RenteNix_CarcassArmor".GetStableHashCode()) as CarcassStatus;Check(status&&status.Remaining==200f,"reserve 200");yield return new WaitForSeconds(.5f);Check(status&&status.name=="RenteNix_CarcassArmor"&&status.m_icon&&status.GetIconText()=="200","status native object and HUD metadata survive activation");Check(p.GetComponentInChildren<CarcassRootVisual>(),"root overlay created");Check(p.GetComponentsInChildren<SkinnedMeshRenderer>().Count(m=>m.sharedMaterials.Any(mat=>mat&&mat.name=="CarcassRoot_BonemassMud"))>=2,"root chest and legs with mud material");Check(p.GetComponentsInChildren<Transform>().Where(t=>t.name.StartsWith("CarcassVolume_")).All(t=>Mathf.Abs(t.localScale.x-CarcassArmor.VisualVolume.Value)<.001f),"volume proxies 1.08");Check(p.GetComponentsInChildren<MeshFilter>().Count(m=>m.sharedMesh&&m.sharedMesh.name=="CarcassRoot_TrophyBones")==5,"five bone-only plates");
    // Two frames let the setting event and the following LateUpdate run before the scale is
    // checked.
    CarcassArmor.VisualVolume.Value=1.25f;yield return null;yield return null;Check(p.GetComponentsInChildren<Transform>().Where(t=>t.name.StartsWith("CarcassVolume_")).All(t=>Mathf.Abs(t.localScale.x-1.25f)<.001f),"volume updates live");CarcassArmor.VisualVolume.Value=oldVolume;yield return null;yield return null;
    // The screenshot is taken only with graphics, through a reflected call.
    if(NetworkMagic.Graphics){var camera=Camera.main;camera.transform.position=p.transform.position+p.transform.forward*3f+Vector3.up*1.5f;camera.transform.LookAt(p.transform.position+Vector3.up);AccessTools.Method(typeof(GameplayTest),"CaptureView").Invoke(null,new object[]{"carcass-armor.png"});}
    // Each hit carries only plain damage and goes straight to ApplyDamage.
    p.SetMaxHealth(500f);p.SetHealth(500f);System.Action<float> hit=amount=>{var data=new HitData();data.m_damage.m_damage=amount;p.ApplyDamage(data,false,false,HitData.DamageModifier.Normal);};int before=CarcassArmor.HitVisualCount;hit(100f);Check(CarcassArmor.HitVisualCount==before+1,"one visual impact per absorbed hit");Plugin.instance.InfoLog("CARCASS_DAMAGE health="+p.GetHealth()+" reserve="+status.Remaining);
    // From 500 health and 200 reserve: a 100 hit leaves 440 and 160, a 25 hit is taken wholly by
    // the reserve (135), three more 100 hits leave 15, and the last 100 hit uses those 15, so
    // health falls 85 from 260 to 175 and the status ends.
    Check(Mathf.Abs(p.GetHealth()-440f)<.01f&&status.Remaining==160f,"100 hit absorbs 40");hit(25f);Check(Mathf.Abs(p.GetHealth()-440f)<.01f&&status.Remaining==135f,"25 fully absorbed");hit(100f);hit(100f);hit(100f);Check(status.Remaining==15f,"reserve 15");hit(100f);Check(Mathf.Abs(p.GetHealth()-175f)<.01f&&!p.GetSEMan().HaveStatusEffect("RenteNix_CarcassArmor".GetStableHashCode()),"last 15 absorbed and depleted");
    // Two frames pass so the overlay's removal after the status ends can take effect before
    // checking.
    yield return null;yield return null;Check(!p.GetComponentInChildren<CarcassRootVisual>()&&!p.GetComponentsInChildren<Transform>().Any(t=>t.name.StartsWith("CarcassVolume_")),"root overlay and proxies removed");Check(p.GetComponentsInChildren<Transform>().All(t=>!t.name.StartsWith("CarcassPlate")&&!t.name.StartsWith("CarcassBonePlate")),"plates removed");
   }finally{CarcassArmor.VisualVolume.Value=oldVolume;Plugin.instance.Config.SaveOnConfigSet=saveConfig;Game.m_localDamgeTakenRate=oldRate;p.SetMaxHealth(oldMax);p.SetHealth(oldHealth);}}
 }
