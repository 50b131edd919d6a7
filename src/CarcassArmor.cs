/*
 * Gives players a rune that grants a status effect holding a damage reserve, and routes every call
 * of Character.ApplyDamage through Absorb so that each hit on the local player loses a capped
 * amount to that reserve. Tick writes the local player's reserve into per-player network data five
 * times a second. It also copies other players' values into local status effects, so their plates
 * appear on this client. CarcassStatus builds the plate visuals one step late and tears them down
 * in Stop. Register must run before TryCast or Apply can succeed, because both need the template
 * it creates. CarcassHitTest drives one real hit through a physics trigger and checks the
 * resulting numbers.
 */
using BepInEx.Configuration; using HarmonyLib; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using System; using System.Collections.Generic; using System.Reflection; using System.Reflection.Emit; using UnityEngine;
namespace RenteNix.Test {
  static class CarcassArmor {
    /// <summary>
    /// template stays null and Ready stays false until Register completes. HitVisualCount counts
    /// only the hit visuals actually requested, and the self-test compares it before and after a
    /// hit. nextSync is an unscaled-time deadline that throttles Tick.
    /// </summary>
    internal const string RuneName = "RenteNix_CarcassArmorRune"; internal static ConfigEntry<float> Capacity, Block, VisualVolume; internal static bool Ready; internal static Sprite Icon; static CarcassStatus template; internal static int HitVisualCount; internal const string ReserveKey = "AncientRunes.carcass.reserve.v1"; static float nextSync;
    internal static void Initialize(Plugin p, Harmony h) {
      VisualVolume = p.Config.Bind("CarcassArmor", "VisualVolume", 1.08f, new ConfigDescription("Volume visual da armadura e dos ossos. 1 = tamanho base. Atualiza durante a magia; apenas visual neste cliente.", new AcceptableValueRange<float>(1f, 1.5f)));
      // Capacity is read only in TryCast, so a change applies at the next activation. Block is
      // read inside Absorb on every hit.
      Capacity = p.Config.Bind("CarcassArmor", "BarrierHealth", 200f, new ConfigDescription("Reserva de absorcao. Aplicada na proxima ativacao.", new AcceptableValueRange<float>(1f,5000f), new ConfigurationManagerAttributes{IsAdminOnly=true}));
      Block = p.Config.Bind("CarcassArmor", "MaxAbsorptionPerHit", 40f, new ConfigDescription("Maximo FLAT absorvido por golpe ou tick de dano. Atualiza imediatamente.", new AcceptableValueRange<float>(0f,1000f), new ConfigurationManagerAttributes{IsAdminOnly=true}));
      // Register removes itself from this event only after registration succeeds, so a run that
      // throws stays subscribed.
      PrefabManager.OnVanillaPrefabsAvailable += Register; CommandManager.Instance.AddConsoleCommand(new Command());
      // The transpiler throws if it cannot find its insertion point, and then the patch is not
      // applied.
      h.Patch(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage)), transpiler: new HarmonyMethod(typeof(CarcassArmor), nameof(DamagePatch)));
    }
    /// <summary>
    /// Passes every instruction through unchanged. Right after the second call to GetTotalDamage,
    /// the damage float is still on the stack; pushing `this` and calling Absorb(float, Character)
    /// consumes both values and leaves the reduced damage in the same place. The first call is left
    /// alone. The count check runs only once Harmony has enumerated the whole method.
    /// </summary>
    static IEnumerable<CodeInstruction> DamagePatch(IEnumerable<CodeInstruction> input) { int count = 0; foreach (var ins in input) { yield return ins; if (ins.Calls(AccessTools.Method(typeof(HitData), nameof(HitData.GetTotalDamage)))) if (++count == 2) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CarcassArmor), nameof(Absorb))); } } if (count != 2) throw new InvalidOperationException("Carcass Armor: unexpected ApplyDamage layout."); }
    /// <summary>
    /// The status lookup runs for every character, but only the local, living player with the
    /// effect and more than 0.1 damage is reduced. Example: damage 100, Block 40, Remaining 200
    /// absorbs 40, leaving 160 and returning 60. With Remaining 25 it absorbs 25, returns 75 and
    /// removes the status.
    /// </summary>
    internal static float Absorb(float damage, Character character) { var status = character.GetSEMan().GetStatusEffect("RenteNix_CarcassArmor".GetStableHashCode()) as CarcassStatus; if (!status || character != Player.m_localPlayer || character.IsDead() || damage <= .1f) return damage; float amount = Mathf.Min(damage, Block.Value, status.Remaining); status.Remaining -= amount; if (amount > 0) { PlayHit(character.GetCenterPoint()); NetworkMagic.CarcassHit(Player.m_localPlayer, character.GetCenterPoint()); } if (status.Remaining <= 0) character.GetSEMan().RemoveStatusEffect(status, false); return damage - amount; }
    /// <summary>
    /// Draws the icon in code: pixels more than 29 from the centre are clear, a vertical bar plus
    /// two strokes that spread apart lower down are cyan, and the rest is dark brown. (y-26)/2 uses
    /// integer division. The status template is created only after the item registers, so a failed
    /// registration leaves Ready false.
    /// </summary>
    static void Register() { var item = new CustomItem(RuneName, "Stone", new ItemConfig { Name = "Runa de Carcass Armor", Description = "Cinco placas de gosma absorvem dano. Reserva compartilhada; absorcao fixa por golpe. Prototipo experimental gratuito." }); var shared = item.ItemDrop.m_itemData.m_shared; shared.m_itemType = ItemDrop.ItemData.ItemType.Material; shared.m_maxStackSize = 1; shared.m_maxQuality = 1; shared.m_weight = .2f; var tex = new Texture2D(64,64); var pixels=new Color[4096]; for(int y=0;y<64;y++) for(int x=0;x<64;x++){ bool shield=Math.Abs(x-32)<3&&y>12&&y<51||y>28&&y<48&&Math.Abs(Math.Abs(x-32)-(y-26)/2)<3; pixels[y*64+x]=Vector2.Distance(new Vector2(x,y),new Vector2(32,32))>29?Color.clear:shield?new Color(.2f,.85f,1f):new Color(.19f,.12f,.07f); } tex.SetPixels(pixels); tex.Apply(); Icon=Sprite.Create(tex,new Rect(0,0,64,64),new Vector2(.5f,.5f)); shared.m_icons=new[]{Icon}; if(!RuneRegistry.RegisterItem(item)) throw new Exception("Carcass registration failed"); template = ScriptableObject.CreateInstance<CarcassStatus>(); template.name="RenteNix_CarcassArmor"; template.m_name="Carcass Armor"; template.m_icon=Icon; template.m_tooltip="Absorcao fixa de dano; cinco placas compartilham a reserva."; Ready=true; PrefabManager.OnVanillaPrefabsAvailable-=Register; }
    internal static bool Active(Character c)=>c&&c.GetSEMan().HaveStatusEffect("RenteNix_CarcassArmor".GetStableHashCode());
    /// <summary>
    /// When graphics are off, nothing is shown and the counter does not move.
    /// </summary>
    internal static void PlayHit(Vector3 point){if(!NetworkMagic.Graphics)return;HitVisualCount++;RuneStageBurst.Play("CarcassArmorHit",point);}
    /// <summary>
    /// Runs at most once per 0.2 unscaled seconds. The owning local player publishes Remaining, or
    /// 0 when dead or without the effect. Every other player is read back: a dead player or a
    /// reserve that is zero, negative, NaN or infinite removes the local copy of the effect.
    /// Otherwise the effect is added if missing and its Remaining is overwritten. Those copies
    /// never absorb anything, because Absorb acts only on the local player.
    /// </summary>
    internal static void Tick() { if(!ZNetScene.instance||Time.unscaledTime<nextSync)return; nextSync=Time.unscaledTime+.2f; foreach(var player in Player.GetAllPlayers()){var data=NetworkMagic.Data(player); if(data==null)continue;var status=player.GetSEMan().GetStatusEffect("RenteNix_CarcassArmor".GetStableHashCode()) as CarcassStatus;if(player==Player.m_localPlayer&&NetworkMagic.Owned(player))data.Set(ReserveKey,!player.IsDead()&&status?status.Remaining:0f);else if(NetworkMagic.Graphics){float reserve=data.GetFloat(ReserveKey);if(player.IsDead()||reserve<=0||float.IsNaN(reserve)||float.IsInfinity(reserve)){if(status)player.GetSEMan().RemoveStatusEffect(status,false);}else{if(!status)status=Apply(player,reserve);if(status)status.Remaining=reserve;}}}}
    /// <summary>
    /// A second cast while the effect is active is refused with a message rather than refilling the
    /// reserve.
    /// </summary>
    internal static bool TryCast(Player p){if(!p||p!=Player.m_localPlayer||p.IsDead()||p.IsTeleporting()||p.InCutscene()||p.InAttack()||p.IsAttached())return false;if(p.GetSEMan().HaveStatusEffect("RenteNix_CarcassArmor".GetStableHashCode())){MagicSystem.Say(p,"Carcass Armor ainda ativa.");return false;}return Apply(p,Capacity.Value)!=null;}
    /// <summary>
    /// Returns null before Register has built the template, or if the added effect is not a
    /// CarcassStatus.
    /// </summary>
    static CarcassStatus Apply(Player player,float remaining){if(!template)return null;var status = player.GetSEMan().AddStatusEffect(template,false) as CarcassStatus;if(status)status.Remaining=remaining;return status;}
    /// <summary>
    /// Gives a clone of the registered item data with its drop prefab set. It does nothing if there
    /// is no local player or the prefab is not registered yet.
    /// </summary>
    sealed class Command:ConsoleCommand{public override string Name=>"rentenix_carcass";public override string Help=>"Entrega a runa Carcass Armor no laboratorio.";public override void Run(string[] args){var player=Player.m_localPlayer;if(!player)return;var prefab=PrefabManager.Instance.GetPrefab(RuneName);if(!prefab)return;var item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();item.m_dropPrefab=prefab;if(!player.GetInventory().AddItem(item))MagicSystem.Say(player,"Inventario cheio.");}}
  }
  /// <summary>
  /// Status effect whose Remaining value is the single reserve shared by all five plates. Its
  /// visuals are owned objects that Stop destroys.
  /// </summary>
  public sealed class CarcassStatus:StatusEffect {
    /// <summary>
    /// visualsStopped lets the deferred visual callback see that Stop has already run.
    /// </summary>
    public float Remaining; bool visualsStopped; List<GameObject> plates=new List<GameObject>(); Material material; CarcassRootVisual rootVisual; Mesh plateMesh; Material[] trophyMaterials; PresetVfx.AttachedStatusPreset customVisual; RuneAudioVoice voice;
    /// <summary>
    /// Rounds up, so a reserve of 0.3 still shows 1.
    /// </summary>
    public override string GetIconText()=>Mathf.CeilToInt(Remaining).ToString();
    /// <summary>
    /// Clears every visual reference before base setup so nothing from earlier state is destroyed
    /// twice. The deferred callback checks again that the effect is not stopped, the character is
    /// alive and the effect is still present, because any of these can change before it runs.
    /// </summary>
    public override void Setup(Character character) { plates=new List<GameObject>(); material=null; rootVisual=null; plateMesh=null; trophyMaterials=null; customVisual=null;voice=null; base.Setup(character); visualsStopped=false; DeferredVisual.Run(character.transform,()=>{if(!visualsStopped&&character&&!character.IsDead()&&CarcassArmor.Active(character))CreateVisual(character);}); }
    void CreateVisual(Character character) {
      // Visuals are tried in order: preset, root visual, cropped trophy mesh, then Blob-material
      // spheres. The sound starts whichever one wins.
      if(!NetworkMagic.Graphics)return;voice=RuneAudio.Play("CarcassArmor",character.GetCenterPoint(),character.transform);customVisual=PresetVfx.AttachedStatusPreset.Create(character,"CarcassArmor");if(customVisual)return;
      rootVisual=CarcassRootVisual.Create(character);if(rootVisual)return;
      // A failed trophy crop is only logged, and the code falls through to the sphere plates.
      try{plateMesh=CarcassPlateMesh.Create(out trophyMaterials);}catch(Exception error){Plugin.instance.InfoLog("CARCASS_TROPHY_FALLBACK "+error.Message);}
      // The Blob material is required only when the trophy mesh failed. It is copied so that Stop
      // can destroy the copy without touching the shared material.
      var blob=PrefabManager.Instance.GetPrefab("Blob");var source=blob?blob.GetComponentInChildren<SkinnedMeshRenderer>(true):null;if(!plateMesh&&(!source||!source.sharedMaterial)){Plugin.instance.InfoLog("CARCASS_VISUAL_MISSING Blob material");return;}if(!plateMesh)material=new Material(source.sharedMaterial);var animator=character.GetComponentInChildren<Animator>();
      // Same index order as the offsets below: 0 and 1 are arms, 2 is the chest, 3 and 4 are legs.
      var bones=new[]{HumanBodyBones.LeftUpperArm,HumanBodyBones.RightUpperArm,HumanBodyBones.Chest,HumanBodyBones.LeftUpperLeg,HumanBodyBones.RightUpperLeg};
      var local=new[]{new Vector3(-.3f,1.4f,0),new Vector3(.3f,1.4f,0),new Vector3(0,1.25f,.15f),new Vector3(-.16f,.65f,.1f),new Vector3(.16f,.65f,.1f)};
      for(int i=0;i<5;i++){
        // Bones are used only with a humanoid animator; otherwise the plates hang from the
        // character root at fixed offsets.
        Transform bone=animator&&animator.isHuman?animator.GetBoneTransform(bones[i]):null;
        // A sphere primitive comes with a collider, which is destroyed so the plate does not take
        // part in physics.
        GameObject plate=plateMesh?new GameObject():GameObject.CreatePrimitive(PrimitiveType.Sphere);
        plate.name="CarcassPlate"+i;
        if(plateMesh){
          plate.AddComponent<MeshFilter>().sharedMesh=plateMesh;
          plate.AddComponent<MeshRenderer>().sharedMaterials=trophyMaterials;
        } else UnityEngine.Object.Destroy(plate.GetComponent<Collider>());
        plate.transform.SetParent(bone?bone:character.transform,false);
        plate.transform.localPosition=bone?new Vector3(0,0,.07f):local[i];
        // Index 2 (chest) is wide and flat, 0 and 1 are arm pads, and 3 and 4 are taller leg
        // plates.
        plate.transform.localScale=i==2?new Vector3(.55f,.55f,.25f):i<2?new Vector3(.36f,.32f,.34f):new Vector3(.28f,.45f,.30f);
        // Divides by the parent's absolute world scale so the plate keeps its intended world size.
        // Example: under a bone with lossy scale 0.01, a local 0.36 becomes 36, which is 0.36 in
        // the world again.
        Vector3 scale=plate.transform.localScale,parentScale=plate.transform.parent.lossyScale;plate.transform.localScale=new Vector3(scale.x/Mathf.Abs(parentScale.x),scale.y/Mathf.Abs(parentScale.y),scale.z/Mathf.Abs(parentScale.z));
        // Trophy plates face the same way as the character; spheres keep whatever rotation they
        // get from their parent.
        if(plateMesh)plate.transform.rotation=character.transform.rotation;
        // For bone-attached plates this world position replaces the local offset set above: 0.16
        // forward for the chest and 0.1 for the others, 0.28 down for the legs, and 0.06 outward
        // for each arm.
        if(bone)plate.transform.position=bone.position+character.transform.forward*(i==2?.16f:.1f)+(i>=3?-character.transform.up*.28f:Vector3.zero)+(i<2?character.transform.right*(i==0?-.06f:.06f):Vector3.zero);
        if(!plateMesh)plate.GetComponent<Renderer>().sharedMaterial=material;
        plates.Add(plate);
      }
    }
    /// <summary>
    /// Marks the effect stopped first, so a pending deferred callback cannot build visuals
    /// afterwards. It destroys only objects this effect created, including the copied materials and
    /// the cropped mesh.
    /// </summary>
    public override void Stop(){visualsStopped=true;base.Stop();if(rootVisual)UnityEngine.Object.Destroy(rootVisual.gameObject);if(customVisual)UnityEngine.Object.Destroy(customVisual.gameObject);if(voice)UnityEngine.Object.Destroy(voice.gameObject);foreach(var p in plates)if(p)UnityEngine.Object.Destroy(p);plates.Clear();if(material)UnityEngine.Object.Destroy(material);if(plateMesh)UnityEngine.Object.Destroy(plateMesh);if(trophyMaterials!=null)foreach(var m in trophyMaterials)if(m)UnityEngine.Object.Destroy(m);}
    /// <summary>
    /// Lets the effect also end itself once the reserve reaches zero, not only through Absorb's
    /// removal.
    /// </summary>
    public override bool IsDone()=>Remaining<=0||base.IsDone();
  }
  /// <summary>
  /// Marker component placed on the test prefab; the test checks that no impact copy carries it.
  /// </summary>
  sealed class CarcassHitRemovalProbe:MonoBehaviour{}
  /// <summary>
  /// Applies 100 damage once, from inside a physics trigger callback. Deferred is true when no new
  /// impact instance exists immediately after the damage call, meaning the visual was not created
  /// inside the callback. The cast throws if the armor effect is gone.
  /// </summary>
  sealed class CarcassHitTriggerProbe:MonoBehaviour{internal Player Player;internal bool Fired,Deferred;internal float Health,Reserve;void OnTriggerEnter(Collider other){if(Fired)return;Fired=true;Player.SetMaxHealth(500);Player.SetHealth(500);var before=PresetVfx.CombustionPreset.LastInstance;var hit=new HitData();hit.m_damage.m_damage=100;Player.ApplyDamage(hit,false,false,HitData.DamageModifier.Normal);Deferred=PresetVfx.CombustionPreset.LastInstance==before;Health=Player.GetHealth();Reserve=((CarcassStatus)Player.GetSEMan().GetStatusEffect("RenteNix_CarcassArmor".GetStableHashCode())).Remaining;}}
  internal static class CarcassHitTest {
    /// <summary>
    /// Throws on the first failure, which skips the later checks but still runs Run's cleanup.
    /// </summary>
    static void Check(bool ok,string text){if(!ok)throw new Exception(text);Plugin.instance.InfoLog("CARCASS_HIT_PASS "+text);}
    /// <summary>
    /// Backs up CarcassArmorHit.json next to LabOverride and points it at a hidden test prefab
    /// carrying a particle system, a collider and the removal probe. It then fixes the damage rate
    /// and health, casts the armor, and places a kinematic trigger and a box collider at the same
    /// point 30 units up so physics reports an overlap. The expected 440 health and 160 reserve
    /// follow from 100 damage, with 40 absorbed out of a reserve of 200. The finally block restores
    /// the file, prefab list, status, damage rate and health.
    /// </summary>
    internal static System.Collections.IEnumerator Run(Player p){string path=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride),"CarcassArmorHit.json");byte[] original=System.IO.File.ReadAllBytes(path);float oldMax=p.GetMaxHealth(),oldHealth=p.GetHealth(),oldRate=Game.m_localDamgeTakenRate;GameObject trigger=null,contact=null,fixture=null;bool forbidden=false;Application.LogCallback log=(message,stack,type)=>{if(message.Contains("Destroying components immediately is not permitted"))forbidden=true;};Application.logMessageReceived+=log;try{fixture=new GameObject("AncientRunes_CarcassHitTestPrefab");fixture.SetActive(false);fixture.AddComponent<ParticleSystem>();fixture.AddComponent<BoxCollider>();fixture.AddComponent<CarcassHitRemovalProbe>();PrefabManager.Instance.AddPrefab(new CustomPrefab(fixture,false));System.IO.File.WriteAllText(path,"{\"schema\":2,\"compose\":false,\"prefab\":\"AncientRunes_CarcassHitTestPrefab\"}");Game.m_localDamgeTakenRate=1;p.SetMaxHealth(500);p.SetHealth(500);float deadline=Time.time+10;while((p.InCutscene()||p.IsTeleporting()||p.IsAttached())&&Time.time<deadline)yield return null;Check(CarcassArmor.TryCast(p),"armor activated");yield return null;yield return null;Vector3 point=p.transform.position+Vector3.up*30;trigger=new GameObject("CarcassHitPhysicsProbe");trigger.transform.position=point;var probe=trigger.AddComponent<CarcassHitTriggerProbe>();probe.Player=p;trigger.AddComponent<SphereCollider>().isTrigger=true;var body=trigger.AddComponent<Rigidbody>();body.isKinematic=true;body.useGravity=false;contact=new GameObject("CarcassHitContact");contact.transform.position=point;contact.AddComponent<BoxCollider>();Physics.SyncTransforms();int beforeHits=CarcassArmor.HitVisualCount;yield return new WaitForSeconds(.3f);Check(probe.Fired,"damage invoked inside real physics trigger");Check(probe.Deferred,"preset creation deferred outside trigger");Check(!forbidden,"no forbidden DestroyImmediate log");Check(Mathf.Abs(probe.Health-440)<.01f&&probe.Reserve==160,"100 damage still absorbs 40 from 200 reserve");Check(CarcassArmor.HitVisualCount==beforeHits+(NetworkMagic.Graphics?1:0),"one impact requested per absorbed hit");if(NetworkMagic.Graphics){var impact=PresetVfx.CombustionPreset.LastInstance;Check(impact&&impact.GetComponentsInChildren<ParticleSystem>(true).Length!=0,"impact preset appears after callback");Check(impact.GetComponentsInChildren<Collider>(true).Length==0&&impact.GetComponentsInChildren<ZNetView>(true).Length==0&&impact.GetComponentsInChildren<CarcassHitRemovalProbe>(true).Length==0,"impact copy has no physics or network components");}}
    finally{Application.logMessageReceived-=log;if(fixture){PrefabManager.Instance.RemovePrefab(fixture.name);UnityEngine.Object.Destroy(fixture);}if(trigger)UnityEngine.Object.Destroy(trigger);if(contact)UnityEngine.Object.Destroy(contact);p.GetSEMan().RemoveStatusEffect("RenteNix_CarcassArmor".GetStableHashCode(),false);Game.m_localDamgeTakenRate=oldRate;p.SetMaxHealth(oldMax);p.SetHealth(oldHealth);System.IO.File.WriteAllBytes(path,original);}}
  }
  /// <summary>
  /// Builds a plate mesh from one side of the TrophyBonemass model.
  /// </summary>
  static class CarcassPlateMesh {
    /// <summary>
    /// Keeps only triangles whose three vertices all have x below -0.8. Shared vertices are copied
    /// once through the index map, and each of the two submeshes keeps its own triangles. It throws
    /// when the model is missing or unreadable or does not have exactly two submeshes, and
    /// CreateVisual catches this.
    /// </summary>
    internal static Mesh Create(out Material[] materials){materials=null;var trophy=PrefabManager.Instance.GetPrefab("TrophyBonemass");var model=trophy?trophy.transform.Find("attach/model"):null;if(!model)throw new Exception("Trophy model missing");var source=model.GetComponent<MeshFilter>().sharedMesh;if(!source||!source.isReadable||source.subMeshCount!=2)throw new Exception("Unexpected trophy mesh");var original=source.vertices;var originalUv=source.uv;var originalNormals=source.normals;var map=new Dictionary<int,int>();var v=new List<Vector3>();var uv=new List<Vector2>();var n=new List<Vector3>();var t=new List<int>[]{new List<int>(),new List<int>()};for(int i=0;i<2;i++){var triangles=source.GetTriangles(i);for(int k=0;k<triangles.Length;k+=3){if(original[triangles[k]].x>=-.8f||original[triangles[k+1]].x>=-.8f||original[triangles[k+2]].x>=-.8f)continue;for(int j=0;j<3;j++){int oldIndex=triangles[k+j],newIndex;if(!map.TryGetValue(oldIndex,out newIndex)){newIndex=v.Count;map.Add(oldIndex,newIndex);v.Add(original[oldIndex]);uv.Add(originalUv[oldIndex]);n.Add(originalNormals[oldIndex]);}t[i].Add(newIndex);}}}
      // Throws if either submesh ends up empty. It rescales the crop to a unit box around the
      // origin and turns it 180 degrees about Y. Example: bounds size (0.2,0.4,0.1) with a vertex
      // 0.1 right of centre gives x = 0.5, then -0.5 after the turn. Normals are multiplied by the
      // size and renormalised to match the rescale. Both materials are copies so that Stop can
      // destroy them.
      if(t[0].Count==0||t[1].Count==0)throw new Exception("Empty trophy crop");Bounds bounds=new Bounds(v[0],Vector3.zero);foreach(Vector3 position in v)bounds.Encapsulate(position);Vector3 s=bounds.size;Quaternion shellTurn=Quaternion.Euler(0,180,0);for(int i=0;i<v.Count;i++){Vector3 local=v[i]-bounds.center;v[i]=shellTurn*new Vector3(local.x/s.x,local.y/s.y,local.z/s.z);n[i]=(shellTurn*Vector3.Scale(n[i],s)).normalized;}var mesh=new Mesh{name="AncientRunes_CarcassTrophySide"};mesh.SetVertices(v);mesh.SetUVs(0,uv);mesh.SetNormals(n);mesh.subMeshCount=2;for(int i=0;i<2;i++)mesh.SetTriangles(t[i],i);mesh.RecalculateBounds();mesh.RecalculateTangents();var sourceMaterials=model.GetComponent<MeshRenderer>().sharedMaterials;materials=new Material[2];for(int i=0;i<2;i++)materials[i]=new Material(sourceMaterials[i]);Plugin.instance.InfoLog("CARCASS_TROPHY_CROP vertices="+v.Count+" mudTriangles="+(t[0].Count/3)+" boneTriangles="+(t[1].Count/3));return mesh;}
  }
}
