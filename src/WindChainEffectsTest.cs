/*
 * Backs up six preset JSON files that sit next to CombustionPreset.LabOverride, then rewrites them
 * first as default presets and later as custom presets, and checks the visual result frame by
 * frame. The checks run on replica wind projectiles and on a hand-built chain line. Check throws
 * on the first failure and logs every pass. The finally block destroys leftover objects and writes
 * the saved bytes back, including when a check throws.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using RenteNix.Test.PresetVfx;
using UnityEngine;

namespace RenteNix.Test;
internal static class WindChainEffectsTest{
 /// <summary>
 /// The exception message is the check's label, so a failing run stops at the first broken
 /// expectation and names it.
 /// </summary>
 static void Check(bool b,string s){if(!b)throw new System.Exception(s);Plugin.instance.InfoLog("WIND_CHAIN_EFFECT_PASS "+s);}
 internal static IEnumerator Run(Player player){
  var keys=new[]{"WindScarLaunch","WindScarProjectile","WindScarImpact","LightningChainLaunch","LightningChainLink","LightningChainTarget"};
  var saved=new Dictionary<string,byte[]>();var dir=Path.GetDirectoryName(CombustionPreset.LabOverride);GameObject wind=null,chain=null;
  // Backups are read before the try block, so a missing preset file throws before any file is
  // overwritten.
  foreach(var k in keys){var p=Path.Combine(dir,k+".json");saved[p]=File.ReadAllBytes(p);}
  try{
   // The keys of saved are full file paths, so every preset file gets the same content.
   foreach(var k in saved.Keys)File.WriteAllText(k,"{\"useDefault\":true}");
   var w=WindScar.Launch(player,player.transform.position+Vector3.up*15,Vector3.up);w.Replica=true;wind=w.gameObject;
   // Two frames let Start build the ribbons and run Draw before anything is inspected.
   yield return null;yield return null;
   // Without graphics no ribbons are created, so this passes trivially; with graphics, all six
   // ribbons must stay enabled.
   Check(!NetworkMagic.Graphics||wind.GetComponentsInChildren<LineRenderer>().Count(l=>l.enabled)==6,"default Wind X preserved");
   Object.Destroy(wind);yield return null;
   foreach(var k in saved.Keys)File.WriteAllText(k,"{\"schema\":2,\"prefab\":\"fx_Lightning\",\"effectPlayback\":\"continuous\"}");
   // The headless path ends the test here, after confirming that Play creates no RuneStageBurst.
   if(!NetworkMagic.Graphics){RuneStageBurst.Play("WindScarImpact",player.transform.position);Check(!Object.FindObjectsByType<RuneStageBurst>(FindObjectsSortMode.None).Any(),"headless skips visual bursts");yield break;}
   w=WindScar.Launch(player,player.transform.position+Vector3.up*15,Vector3.up);w.Replica=true;wind=w.gameObject;yield return null;yield return null;yield return null;
   Check(wind.GetComponentInChildren<RuneStageVisual>().Custom,"custom wind projectile");
   // Replica skips Impact, so WindScar.Hits must be unchanged after 0.1 s of flight.
   Check(wind.GetComponentsInChildren<LineRenderer>().All(l=>!l.enabled),"custom replaces X");var hits=WindScar.Hits;yield return new WaitForSeconds(.1f);Check(hits==WindScar.Hits,"replica no damage");
   chain=new GameObject("TestChain");var line=LightningVisual.Line(chain,2,.1f);var start=player.GetCenterPoint();ChainStageVisual.Set(line,start,start+Vector3.forward*4);
   yield return null;yield return null;yield return null;
   Check(chain.GetComponentsInChildren<RuneStageVisual>().Count(v=>v.Custom)==2,"custom link and target attached");Check(!line.enabled,"custom link replaces default line");
   // The link's z scale tracks the endpoint distance, 4 for start to start plus forward times 4.
   var link=chain.transform.Find("AncientRunes_LightningChainLink");Check(Mathf.Abs(link.localScale.z-4)<.01f,"link length follows endpoints");
   ChainStageVisual.Set(line,start,start+Vector3.right*7);yield return null;yield return null;Check(Mathf.Abs(link.localScale.z-7)<.01f,"moving endpoints resize link");
   // Particle systems are gathered before the destroy calls; two frames later each destroyed
   // object casts to false.
   var visuals=chain.GetComponentsInChildren<ParticleSystem>();Object.Destroy(chain);Object.Destroy(wind);yield return null;yield return null;
   // The preset asks for continuous playback, yet the impact burst must report "once".
   Check(visuals.All(v=>!v),"release cleans visuals");RuneStageBurst.Play("WindScarImpact",start);yield return null;yield return null;Check(CombustionPreset.LastPlayback=="once","impact is one shot");
  }finally{if(wind)Object.Destroy(wind);if(chain)Object.Destroy(chain);foreach(var p in saved)File.WriteAllBytes(p.Key,p.Value);}
 }
}
