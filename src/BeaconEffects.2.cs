/*
 * Builds, once, an inert copy of the Obliterator's lightning visual and spawns timed instances of
 * it. Prepare clones the prefab under a hidden holder, strips components other than ZSFX and
 * LightFlicker, colliders and rigidbodies, and makes particles and sounds play once with no delay.
 * Play makes sure Prepare has run, then spawns and activates a copy that is destroyed after 8
 * seconds. The counters and the Safe flag record what the template holds and how often it played.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Linq;
using UnityEngine;
namespace RenteNix.Test {
internal static class BeaconEffects {
 static GameObject holder;
 static GameObject template;
 internal static int ParticleCount, AudioCount, Plays; internal static bool Safe; internal static GameObject LastEffect;
 internal static void Prepare() {
  // Unity's bool conversion makes this true once the template exists, so the setup runs only once;
  // a failed attempt leaves it unset and the next call tries again.
  if ((bool)template) return;
  Incinerator host=PrefabManager.Instance.GetPrefab("incinerator").GetComponent<Incinerator>();
  object value=AccessTools.Field(typeof(Incinerator),"m_lightingAOEs").GetValue(host);
  // The field value is cast to GameObject and checked, so a missing visual throws here before any
  // holder is created.
  GameObject source=(GameObject)value; if (!source) throw new InvalidOperationException("Obliterator lightning visual missing");
  holder=new GameObject("RenteNix_BeaconTemplates");
  // Cloning into an inactive, persistent parent keeps the copy from waking up while it is being
  // stripped.
  holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
  template=UnityEngine.Object.Instantiate(source,holder.transform,false);
  template.name="RenteNix_BeaconVisual";
  // Only sound (ZSFX) and light flicker behaviours survive; every other script on the visual is
  // removed.
  foreach(var behaviour in template.GetComponentsInChildren<MonoBehaviour>(true)) if(!(behaviour is ZSFX)&&!(behaviour is LightFlicker)) UnityEngine.Object.DestroyImmediate(behaviour);
  foreach(var collider in template.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
  foreach(var body in template.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
  foreach(var particle in template.GetComponentsInChildren<ParticleSystem>(true)) { var main=particle.main; main.loop=false; main.startDelay=0f; main.stopAction=ParticleSystemStopAction.None; Plugin.instance.InfoLog("RENTENIX_BEACON_PARTICLE name="+particle.name+" local="+particle.transform.localPosition+" size="+main.startSize.constantMax); }
  // Volumes drop to 65%, so a range of 1.0 becomes 0.65, and the delays are zeroed so the sound
  // starts with the particles.
  foreach(var effect in template.GetComponentsInChildren<ZSFX>(true)) { effect.m_minVol*=0.65f; effect.m_maxVol*=0.65f; effect.m_minDelay=effect.m_maxDelay=0f; effect.m_useVibration=false; }
  template.SetActive(false);
  ParticleCount=template.GetComponentsInChildren<ParticleSystem>(true).Length;
  // Counts only non-null clips, through Unity's bool conversion.
  AudioCount=template.GetComponentsInChildren<ZSFX>(true).Sum(s=>s.m_audioClips.Count(c=>c));
  Safe=template.GetComponentsInChildren<Aoe>(true).Length==0&&template.GetComponentsInChildren<ZNetView>(true).Length==0&&template.GetComponentsInChildren<Collider>(true).Length==0;
  Plugin.instance.InfoLog("RENTENIX_BEACON_EFFECT source="+source.name+" particles="+ParticleCount+" audio="+AudioCount+" safe="+Safe);
 }
 internal static void Play(Vector3 point) {
  Prepare();
  LastEffect=UnityEngine.Object.Instantiate(template,point,Quaternion.identity);
  LastEffect.SetActive(true); Plays++;
  UnityEngine.Object.Destroy(LastEffect,8f);
 }
}
}
