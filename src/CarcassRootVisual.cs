/*
 * Builds a mud-and-bone overlay on a character by re-skinning chest and leg armour meshes onto
 * scaled proxy bones and fixing five plates to humanoid joints. Create parents a root to the
 * wearer and runs Build, which must finish or the whole overlay is torn down. Every generated
 * object goes into one list so OnDestroy can remove pieces that live outside the root.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RenteNix.Test;

 internal sealed class CarcassRootVisual : MonoBehaviour {
  private Material material;Mesh boneMesh;Material boneMaterial;
  /// <summary>
  /// boneSizes and bonePositions hold each plate's scale and offset at volume 1, index-matched with
  /// bonePlates, so resizing multiplies from the base instead of compounding.
  /// </summary>
  private readonly List<GameObject> objects=new List<GameObject>();private readonly List<Transform> volumeBones=new List<Transform>(),bonePlates=new List<Transform>();private readonly List<Vector3> boneSizes=new List<Vector3>(),bonePositions=new List<Vector3>();
  private bool volumeDirty;
  /// <summary>
  /// Only sets a flag, so several setting changes in one frame are applied once in LateUpdate.
  /// </summary>
  private void VolumeChanged(object sender,EventArgs e){volumeDirty=true;}
  private void LateUpdate(){if(volumeDirty)ApplyVolume();}
  /// <summary>
  /// At v=1.25 a plate with base offset (0,0,0.2) moves to (0,0,0.25) and grows by a quarter;
  /// destroyed transforms are skipped.
  /// </summary>
  private void ApplyVolume(){volumeDirty=false;float v=CarcassArmor.VisualVolume.Value;foreach(Transform t in volumeBones)if(t)t.localScale=Vector3.one*v;for(int i=0;i<bonePlates.Count;i++)if(bonePlates[i]){bonePlates[i].localScale=boneSizes[i]*v;bonePlates[i].localPosition=bonePositions[i]*v;}}
  /// <summary>
  /// Destroying the root runs OnDestroy, which removes whatever Build had already made; callers get
  /// null.
  /// </summary>
  internal static CarcassRootVisual Create(Character wearer){var root=new GameObject("CarcassRootOverlay");root.transform.SetParent(wearer.transform,false);var visual=root.AddComponent<CarcassRootVisual>();try{visual.Build(wearer);return visual;}catch(Exception exception){Plugin.instance.InfoLog("CARCASS_ROOT_FALLBACK "+exception.Message);Destroy(root);return null;}}
  private void Build(Character wearer){var vis=wearer.GetComponentInChildren<VisEquipment>();var body=vis?(SkinnedMeshRenderer)AccessTools.Field(typeof(VisEquipment),"m_bodyModel").GetValue(vis):null;if(!body)throw new Exception("Player body missing");
    var mudSource=PrefabManager.Instance.GetPrefab("TrophyBonemass").transform.Find("attach/model").GetComponent<MeshRenderer>().sharedMaterials[0];material=new Material(mudSource){name="CarcassRoot_BonemassMud"};var proxies=new Dictionary<string,Transform>();
    // Each proxy is childed to its bone, so scaling it swells the skinned mesh around that bone;
    // repeated bone names are ignored.
    foreach(Transform tracked in body.bones)if(tracked&&!proxies.ContainsKey(tracked.name)){var proxy=new GameObject("CarcassVolume_"+tracked.name);objects.Add(proxy);proxy.transform.SetParent(tracked,false);proxy.transform.localScale=Vector3.one*CarcassArmor.VisualVolume.Value;volumeBones.Add(proxy.transform);proxies.Add(tracked.name,proxy.transform);}
    // Part roots sit under the body's parent, not under this object, which is why they are tracked
    // in objects.
    foreach(string prefabName in new[]{"ArmorRootChest","ArmorRootLegs"}){var source=PrefabManager.Instance.GetPrefab(prefabName).transform.Find("attach_skin");var partRoot=new GameObject("CarcassRoot_"+prefabName);objects.Add(partRoot);partRoot.transform.SetParent(body.transform.parent,false);partRoot.transform.position=body.transform.position;partRoot.transform.rotation=body.transform.parent.rotation;
      // The stack holds the path from the renderer up to attach_skin so it is rebuilt top-down
      // with the same local transforms; the last pop is the renderer itself and reuses clone.
      foreach(SkinnedMeshRenderer renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true)){var clone=new GameObject(renderer.name);clone.transform.SetParent(partRoot.transform,false);var ancestors=new Stack<Transform>();for(Transform ancestor=renderer.transform;ancestor!=source;ancestor=ancestor.parent)ancestors.Push(ancestor);var cloneParent=partRoot.transform;
        while(ancestors.Count>0){var ancestor=ancestors.Pop();var copy=ancestors.Count==0?clone:new GameObject(ancestor.name);copy.transform.SetParent(cloneParent,false);copy.transform.localPosition=ancestor.localPosition;copy.transform.localRotation=ancestor.localRotation;copy.transform.localScale=ancestor.localScale;cloneParent=copy.transform;}
        // A null or unmatched bone throws and aborts the whole overlay. Bounds are widened 1.8
        // times because the proxies enlarge the mesh.
        var copyRenderer=clone.AddComponent<SkinnedMeshRenderer>();copyRenderer.sharedMesh=renderer.sharedMesh;copyRenderer.rootBone=body.rootBone;copyRenderer.bones=renderer.bones.Select(bone=>bone&&proxies.TryGetValue(bone.name,out Transform proxy)?proxy:throw new Exception("Missing armor bone")).ToArray();copyRenderer.sharedMaterials=Enumerable.Repeat(material,renderer.sharedMesh.subMeshCount).ToArray();copyRenderer.localBounds=new Bounds(renderer.localBounds.center,renderer.localBounds.size*1.8f);copyRenderer.quality=renderer.quality;copyRenderer.updateWhenOffscreen=false;}}
    AddBones(wearer);CarcassArmor.VisualVolume.SettingChanged+=VolumeChanged;ApplyVolume();
    Plugin.instance.InfoLog("CARCASS_ROOT_OVERLAY ready chest/legs bones=5 volume="+CarcassArmor.VisualVolume.Value);
  }
  /// <summary>
  /// Only the plate mesh's second submesh and material are kept. s and y are forward and downward
  /// offsets per joint.
  /// </summary>
  private void AddBones(Character wearer){Material[] source;boneMesh=CarcassPlateMesh.Create(out source);boneMaterial=source[1];Destroy(source[0]);int[] triangles=boneMesh.GetTriangles(1);boneMesh.subMeshCount=1;boneMesh.SetTriangles(triangles,0);boneMesh.name="CarcassRoot_TrophyBones";Animator animator=wearer.GetComponentInChildren<Animator>();HumanBodyBones[] joints={HumanBodyBones.LeftUpperArm,HumanBodyBones.RightUpperArm,HumanBodyBones.Chest,HumanBodyBones.LeftUpperLeg,HumanBodyBones.RightUpperLeg};float[] s={.18f,.18f,.27f,.2f,.2f},y={0,0,0,.25f,.25f};
    // Arms shift 0.1 sideways (left negative) and legs drop 0.25. desired is a world size, divided
    // by the bone's lossy scale so the plate reaches it whatever the bone's scale.
    for(int i=0;i<5;i++){var bone=animator&&animator.isHuman?animator.GetBoneTransform(joints[i]):null;if(!bone)throw new Exception("Armor joint missing");var plate=new GameObject("CarcassBonePlate"+i);objects.Add(plate);plate.transform.SetParent(bone,false);plate.transform.rotation=wearer.transform.rotation;Vector3 side=i==2?Vector3.zero:(i<2?wearer.transform.right*(i==0?-.1f:.1f):Vector3.zero);plate.transform.position=bone.position+wearer.transform.forward*s[i]-wearer.transform.up*y[i]+side;Vector3 desired=i==2?new Vector3(.57f,.57f,.15f):(i<2?new Vector3(.36f,.36f,.18f):new Vector3(.28f,.47f,.13f));Vector3 ls=bone.lossyScale;plate.transform.localScale=new Vector3(desired.x/Mathf.Abs(ls.x),desired.y/Mathf.Abs(ls.y),desired.z/Mathf.Abs(ls.z));
      plate.AddComponent<MeshFilter>().sharedMesh=boneMesh;plate.AddComponent<MeshRenderer>().sharedMaterial=boneMaterial;bonePlates.Add(plate.transform);boneSizes.Add(plate.transform.localScale);bonePositions.Add(plate.transform.localPosition);}}
  /// <summary>
  /// The setting event is static and must be unhooked here.
  /// </summary>
  void OnDestroy(){CarcassArmor.VisualVolume.SettingChanged-=VolumeChanged;if(boneMesh)Destroy(boneMesh);if(boneMaterial)Destroy(boneMaterial);foreach(var item in objects)if(item)Destroy(item);if(material)Destroy(material);}
 }
