/*
 * Lets the local player raise a temporary crystal pillar where they aim, with a cold aura that
 * slows enemies around it. At startup, Initialize binds the settings, adds a console command and
 * patches the player's attack input; Register later builds the rune item, a Frost status copy and
 * the pillar prefab once vanilla prefabs exist. At runtime, TryCast opens a selection, and Tick
 * draws the aura ring each frame and calls Confirm on attack. Confirm checks the ground and
 * stamina, then Summon spawns the pillar, stamps its owner and lifetime into the ZDO and breaks
 * the caster's oldest pillars when over the limit. The shared static selection state and the
 * swallowAttack flag stop the confirming click from also swinging a weapon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
namespace RenteNix.Test;
/// <summary>
/// Static holder for every part of the pillar rune: settings, registration, area selection,
/// summoning and the aura helpers used by CrystalPillarCore.
/// </summary>
internal static class CrystalPillar
{
    internal const string RuneName = "RenteNix_CrystalPillarRune";
    internal const string PillarPrefab = "RenteNix_CrystalPillar";
    internal const string FrostName = "RenteNix_CrystalPillarFrost";
    internal const string NativeBase = "staff_greenroots_tentaroot";
    internal const string NativeCrystal = "Pickable_MountainCaveCrystal"; internal const string NativeCrystalPiece = "crystal_wall_1x1"; internal const string NativeFrost = "Frost";
        /// <summary>
        /// ZDO keys on each pillar for the caster's player ID and its birth and expiry times in
        /// network ticks.
        /// </summary>
        internal const string CasterKey="AncientRunes.pillar.caster",BornKey="AncientRunes.pillar.born",UntilKey="AncientRunes.pillar.until";
    /// <summary>
    /// SlowLinger is the lifetime of one Frost application, four AuraTick intervals long;
    /// PillarHeight and PillarRadius size the prefab's visual and collider.
    /// </summary>
    internal const float AuraTick = 0.5f,SlowLinger=2f,PillarHeight=3.2f,PillarRadius=.75f;
    internal static ConfigEntry<float>Radius,Duration,Health,SlowStrength,Cost,Cooldown,Range,Noise,VisualHeight,VisualWidth; internal static ConfigEntry<int> MaxPillars;
    /// <summary>
    /// Ready stays false until Register finishes, and TryCast refuses to start before then. The
    /// counters only ever increase, once per cast, Frost application or visual played.
    /// </summary>
    internal static bool Ready; internal static float NextCast; internal static int CastCount,FrostApplications,SummonVisuals,BreakVisuals;
    /// <summary>
    /// selector is non-null only while an area is being chosen. lastCaster lets the cooldown reset
    /// when a different Player object casts. swallowAttack keeps attack input blocked until the
    /// buttons are released.
    /// </summary>
    private static Player selector; private static Player lastCaster; private static LineRenderer preview; private static Material lineMaterial; private static bool swallowAttack;
        private static GameObject pillar;
        private static EffectList nativeSummon,nativeBreak;
    internal static int FrostHash=>StringExtensionMethods.GetStableHashCode(FrostName);
    internal static bool Selecting=>selector;
    /// <summary>
    /// Creates the line material on first use and reuses it after that.
    /// </summary>
    internal static Material LineMaterial=>lineMaterial?lineMaterial:lineMaterial=new Material(Shader.Find("Sprites/Default"));

    internal static void Initialize(Plugin p,Harmony h)
    {
        Radius=Bind(p,"Radius",6,2,15,"Raio da aura de gelo em metros. Inimigos dentro dela recebem Frost (lentidao) continuamente.");
        Duration=Bind(p,"Duration",30,5,300,"Duracao do pilar em segundos.");
        Health=Bind(p,"PillarHealth",300,10,5000,"Vida do pilar. Monstros podem escolher ataca-lo; ao chegar a zero ele se quebra e a aura acaba.");
        SlowStrength=Bind(p,"SlowStrength",.5f,.05f,.9f,"Forca da lentidao do Frost: fracao da velocidade removida dentro da aura (0,5 = metade da velocidade). Resistencias nativas a gelo reduzem ou anulam.");
        Cost=Bind(p,"Stamina",25,0,100,"Custo de estamina, cobrado ao confirmar uma area valida.");
        Cooldown=Bind(p,"Cooldown",20,0,300,"Recarga em segundos, iniciada na confirmacao.");
        Range=Bind(p,"Range",25,5,60,"Alcance da selecao de area.");
        Noise=Bind(p,"NoiseRange",12,0,40,"Ressonancia do cristal: alcance de ruido (como os passos de um jogador) que faz monstros por perto notarem o pilar mesmo de costas. 0 = so quem o enxergar.");
        VisualHeight=Bind(p,"VisualHeight",PillarHeight,1,10,"Altura do pilar em metros (visual e corpo fisico). Nao altera dano, vida, lentidao nem raio da aura. Vale tambem para pilares ja erguidos.");
        VisualWidth=Bind(p,"VisualWidth",1,.3f,3,"Largura do pilar (multiplicador). Menor = mais fino e alto; maior = mais largo. Nao altera dano, vida, lentidao nem raio da aura.");
        // The pillar limit is an int, so it is bound directly instead of through the float-only
        // Bind helper, with the same admin-only flag.
        MaxPillars=p.Config.Bind("CrystalPillar","MaxPillars",1,new ConfigDescription("Pilares ativos por jogador. Ao passar, o mais antigo se quebra.",new AcceptableValueRange<int>(1,5),new ConfigurationManagerAttributes{IsAdminOnly=true}));
        // Prefabs can only be cloned once vanilla prefabs are loaded, so registration waits for
        // this event. Register unsubscribes itself, so it runs once.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        CommandManager.Instance.AddConsoleCommand(new Command());
        // The prefix on PlayerAttackInput lets AttackInput block weapon swings while selecting or
        // just after.
        h.Patch(AccessTools.Method(typeof(Player),"PlayerAttackInput"),prefix:new HarmonyMethod(typeof(CrystalPillar),nameof(AttackInput)));
    }
    /// <summary>
    /// Every float setting goes in the CrystalPillar section, clamped to [min, max] and marked
    /// admin-only.
    /// </summary>
    static ConfigEntry<float> Bind(Plugin p,string key,float value,float min,float max,string help)=>p.Config.Bind("CrystalPillar",key,value,new ConfigDescription(help,new AcceptableValueRange<float>(min,max),new ConfigurationManagerAttributes{IsAdminOnly=true}));

    static void Register()
    {
        // The rune is a clone of Stone, changed into a single-stack, teleportable material below.
        var rune=new CustomItem(RuneName,"Stone",new ItemConfig{Name="Runa de Crystal Pillar",Description="Selecione uma area no chao e confirme com ataque para erguer um pilar de cristal da Moder. A aura de gelo aplica Frost (lentidao) nos inimigos proximos, nunca em jogadores ou aliados. Monstros podem atacar o pilar ate quebra-lo. Reutilize para cancelar a selecao."});
        var s=rune.ItemDrop.m_itemData.m_shared;s.m_itemType=ItemDrop.ItemData.ItemType.Material;s.m_maxStackSize=1;s.m_maxQuality=1;s.m_weight=.2f;s.m_teleportable=true;
        var texture=new Texture2D(64,64,TextureFormat.RGBA32,false);var colors=new Color[64*64];
        // Draws a 64×64 icon procedurally. Pixels more than 29 from the centre are transparent, a
        // ring sits at distance 25±1.6, and a tapering stem with two slanted side shards fills the
        // middle over a dark background.
        for(int y=0;y<64;y++)for(int x=0;x<64;x++){float r=Vector2.Distance(new Vector2(x,y),new Vector2(32,32));bool stem=y>12&&y<54&&Mathf.Abs(x-32)<6-Mathf.Max(0,y-44)*.6f;bool left=y>14&&y<38&&Mathf.Abs(x-21-(y-14)*.12f)<3.5f-Mathf.Max(0,y-32)*.5f;bool right=y>14&&y<34&&Mathf.Abs(x-43+(y-14)*.12f)<3f-Mathf.Max(0,y-28)*.5f;bool shine=stem&&x<31&&x>28;bool ring=Mathf.Abs(r-25)<1.6f;colors[y*64+x]=r>29?Color.clear:ring?new Color(.55f,.9f,1):shine?new Color(.92f,1,1):stem?new Color(.45f,.78f,.98f):(left||right)?new Color(.32f,.6f,.88f):new Color(.08f,.12f,.2f);}
        texture.SetPixels(colors);texture.Apply();s.m_icons=[Sprite.Create(texture,new Rect(0,0,64,64),new Vector2(.5f,.5f))];
        // A failed registration stops Register with an exception, so Ready never becomes true and
        // casting stays disabled.
        if(!RuneRegistry.RegisterItem(rune))throw new InvalidOperationException("Crystal Pillar registration failed");
        GameObject crystal=PrefabManager.Instance.GetPrefab(NativeCrystalPiece);
        WearNTear nativeWear=crystal?crystal.GetComponent<WearNTear>():null;
        Piece nativePiece=crystal?crystal.GetComponent<Piece>():null;
        // Summon and break effects are taken from the crystal wall piece when it exists; otherwise
        // both become empty lists through Safe.
        nativeSummon=Safe(nativePiece?nativePiece.m_placeEffect:null);nativeBreak=Safe(nativeWear?nativeWear.m_destroyedEffect:null);
        RegisterFrost();
        pillar=PrefabManager.Instance.CreateClonedPrefab(PillarPrefab,NativeBase);
        // ConfigurePillar throws if the cave crystal prefab is missing, which also leaves Ready
        // false.
        ConfigurePillar(pillar,nativeWear);
        PrefabManager.Instance.AddPrefab(new CustomPrefab(pillar,false));
        Ready=true;PrefabManager.OnVanillaPrefabsAvailable-=Register;
        Plugin.instance.InfoLog($"RENTENIX_CRYSTAL_PILLAR_REGISTERED base={NativeBase} crystal={NativeCrystal} summonFx={nativeSummon.m_effectPrefabs.Length} breakFx={nativeBreak.m_effectPrefabs.Length}");
    }

    /// <summary>
    /// Keeps only effect entries whose prefab has no ZNetView anywhere in its hierarchy, counting
    /// inactive children. A null list gives an empty list, so the Length values logged in Register
    /// are always readable.
    /// </summary>
    internal static EffectList Safe(EffectList list) => new()
    {
        m_effectPrefabs=(list?.m_effectPrefabs??[]).Where(e=>e!=null&&e.m_prefab&&!e.m_prefab.GetComponentInChildren<ZNetView>(true)).ToArray()
    };
    static void RegisterFrost()
    {
        // The custom slow is a copy of the native Frost status, so registration fails loudly when
        // Frost cannot be found.
        if(Jotunn.Managers.PrefabManager.Cache.GetPrefab<StatusEffect>(NativeFrost) is not SE_Frost source)throw new InvalidOperationException("Native Frost status missing");
        var effect=ScriptableObject.CreateInstance<CrystalPillarFrost>();
        // Copies every instance field declared on SE_Frost and its base types up to
        // ScriptableObject. DeclaredOnly makes each class level copy just its own fields, once.
        // SetValue needs the target to be an SE_Frost, so CrystalPillarFrost must derive from it.
        for(Type? t=typeof(SE_Frost);t!=null&&t!=typeof(ScriptableObject);t=t.BaseType)foreach(var f in t.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly))f.SetValue(effect,f.GetValue(source));
        // Renaming makes FrostHash, the stable hash of FrostName, find this effect. The 2 s
        // lifetime makes the slow wear off shortly after it is no longer reapplied.
        effect.name=FrostName;effect.m_ttl=SlowLinger;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect,false));
    }
    /// <summary>
    /// Sets a Humanoid field by name through reflection, and does nothing when that field does not
    /// exist.
    /// </summary>
    static void SetArray(Humanoid h,string field,object value){var f=AccessTools.Field(typeof(Humanoid),field);if(f!=null)f.SetValue(h,value);}
    static void ConfigurePillar(GameObject go,WearNTear wear)
    {
        go.transform.localScale=Vector3.one;
        // The pillar is a stripped Humanoid in the Players faction. Equipment arrays are emptied,
        // stagger is disabled, all hit variants share the crystal's hit effect, and the death
        // effect is empty.
        var h=go.GetComponent<Humanoid>();h.m_name="Pilar de cristal";h.m_faction=Character.Faction.Players;h.m_health=Health.Value;h.m_boss=false;h.m_staggerDamageFactor=0;h.m_aiSkipTarget=false;SetArray(h,"m_defaultItems",new GameObject[0]);SetArray(h,"m_randomWeapon",new GameObject[0]);SetArray(h,"m_randomArmor",new GameObject[0]);SetArray(h,"m_randomShield",new GameObject[0]);SetArray(h,"m_randomSets",new Humanoid.ItemSet[0]);EffectList hit=wear?wear.m_hitEffect:new EffectList();h.m_hitEffects=h.m_critHitEffects=h.m_backstabHitEffects=hit;h.m_deathEffects=new EffectList();
        // DamageModifiers is a struct, so it is copied, edited and assigned back. Poison and frost
        // make the pillar immune.
        var m=h.m_damageModifiers;m.m_poison=HitData.DamageModifier.Immune;m.m_frost=HitData.DamageModifier.Immune;h.m_damageModifiers=m;
        int character=LayerMask.NameToLayer("character");
        // Any child on the character_ghost layer is moved to the ordinary character layer.
        foreach(var t in go.GetComponentsInChildren<Transform>(true))if(t.gameObject.layer==LayerMask.NameToLayer("character_ghost"))t.gameObject.layer=character;
        m=h.m_damageModifiers;
        m.m_pickaxe=HitData.DamageModifier.Normal;
        h.m_damageModifiers=m;
        // Removing timed destruction and drops means the pillar only ends through its own core
        // logic and never leaves loot.
        foreach(var a in go.GetComponentsInChildren<CharacterTimedDestruction>(true))Object.DestroyImmediate(a);
        foreach(var d in go.GetComponentsInChildren<CharacterDrop>(true))Object.DestroyImmediate(d);
        // All perception and movement ranges are zeroed, so the inherited MonsterAI neither
        // notices nor wanders toward anything.
        var ai=go.GetComponent<MonsterAI>();if(ai){ai.m_viewRange=0;ai.m_hearRange=0;ai.m_alertRange=0;ai.m_attackPlayerObjects=false;ai.m_enableHuntPlayer=false;ai.m_randomMoveRange=0;}
        foreach(var l in go.GetComponentsInChildren<LODGroup>(true))Object.DestroyImmediate(l);
        // Remove all until the native crystal child below can be measured and rebuilt.
        foreach(var r in go.GetComponentsInChildren<Renderer>(true))Object.DestroyImmediate(r);
        GameObject nativeCrystal=PrefabManager.Instance.GetPrefab(NativeCrystal);
        if(!nativeCrystal)throw new InvalidOperationException("Native crystal missing: "+NativeCrystal);
        // The clone is made under an inactive holder, so its behaviours are stripped before any of
        // them become active. The holder is destroyed once the visual has been moved onto the
        // pillar.
        var holderGo=new GameObject("AncientRunes_CrystalStaging");holderGo.SetActive(false);
        var visual=Object.Instantiate(nativeCrystal,holderGo.transform,false);
        foreach(var beh in visual.GetComponentsInChildren<MonoBehaviour>(true))Object.DestroyImmediate(beh);
        foreach(var col in visual.GetComponentsInChildren<Collider>(true))Object.DestroyImmediate(col);
        foreach(var l in visual.GetComponentsInChildren<LODGroup>(true))Object.DestroyImmediate(l);
        foreach(var rb in visual.GetComponentsInChildren<Rigidbody>(true))Object.DestroyImmediate(rb);
        foreach(var src in visual.GetComponentsInChildren<AudioSource>(true))Object.DestroyImmediate(src);
        // Turns on every child the native prefab may have left inactive; they show once parented
        // under the pillar.
        foreach(var t in visual.GetComponentsInChildren<Transform>(true))t.gameObject.SetActive(true);
        visual.name="CrystalPillarVisual";visual.transform.SetParent(go.transform,false);
        visual.transform.localPosition=Vector3.zero;visual.transform.localRotation=Quaternion.identity;visual.transform.localScale=Vector3.one;
        Object.Destroy(holderGo);
        // Mesh bounds can be off-centre/rotated (the crystal's geometry is often lifted), so scale on its
        // true vertical extent and lay the lowest vertex on the ground centred on the pillar.
        var bounds=new Bounds();bool first=true;
        foreach(var mf in visual.GetComponentsInChildren<MeshFilter>(true))if(mf.sharedMesh){var b=mf.sharedMesh.bounds;
            // Each mesh's eight bounding-box corners are moved into the visual's local space and
            // merged, so rotated child meshes are measured correctly. For example, local bounds
            // centred at (0,1,0) with extents (.5,1,.5) add corners from y=0 to y=2.
            for(int i=0;i<8;i++){Vector3 c=b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));Vector3 v=visual.transform.InverseTransformPoint(mf.transform.TransformPoint(c));if(first){bounds=new Bounds(v,Vector3.zero);first=false;}else bounds.Encapsulate(v);} }
        // If the measured height is 1.6, the scale is 3.2/1.6=2, and a lowest point at y=.4 gives
        // localPosition.y=-.8, which puts the base at ground level. With no meshes the bounds stay
        // empty and the .1 floor gives a scale of 32 instead of a division by zero.
        float visualScale=PillarHeight/Mathf.Max(.1f,bounds.size.y);
        visual.transform.localScale=Vector3.one*visualScale;
        visual.transform.localPosition=new(-bounds.center.x*visualScale,-bounds.min.y*visualScale,-bounds.center.z*visualScale);
        var capsule=go.GetComponent<CapsuleCollider>();
        // Keeping the native humanoid collider makes creatures queue shoulder-to-shoulder around it.
        // The radius deliberately does not follow the wider visual model.
        if(capsule){capsule.direction=1;capsule.height=PillarHeight;capsule.center=Vector3.up*PillarHeight*.5f;capsule.radius=PillarRadius;}
        go.AddComponent<CrystalPillarCore>();
        Plugin.instance.InfoLog($"RENTENIX_CRYSTAL_PILLAR_VISUAL skipTarget={h.m_aiSkipTarget} layer={LayerMask.LayerToName(go.layer)} bounds={bounds.size} scale={visualScale} capsule={(capsule?capsule.radius:0f)} renderers={visual.GetComponentsInChildren<Renderer>(true).Length} lights={visual.GetComponentsInChildren<Light>(true).Length} ai={ai!=null}");
    }
    /// <summary>
    /// Only the living local player, in a running network session, not teleporting or in a
    /// cutscene, may select or cast.
    /// </summary>
    static bool Local(Player p)=>p&&p==Player.m_localPlayer&&ZNet.instance&&!p.IsDead()&&!p.IsTeleporting()&&!p.InCutscene();
    internal static bool TryCast(Player player)
    {
        // A second use while selecting cancels and counts as handled. Mounted, attacking,
        // staggered or dodging players cannot start a selection.
        if(!Local(player)||!Ready)return false;if(selector){Cancel();return true;}if(player.IsAttached()||player.InAttack()||player.IsStaggering()||player.IsDodgeInvincible())return false;
        // NextCast is a single shared value, so switching to another Player object clears the
        // cooldown.
        if(lastCaster!=player){lastCaster=player;NextCast=0;}
        // For example, with NextCast=25 and Time.time=22.34, the message reads 2.7s.
        if(Time.time<NextCast){MagicSystem.Say(player,"Crystal Pillar recarregando: "+(NextCast-Time.time).ToString("0.0")+"s");return false;}
        // 65 points: 64 ring segments plus a final point equal to the first, which closes the
        // loop.
        selector=player;preview=new GameObject("RenteNix_PillarArea").AddComponent<LineRenderer>();preview.sharedMaterial=LineMaterial;preview.sortingOrder=20;preview.widthMultiplier=.1f;preview.positionCount=65;preview.useWorldSpace=true;
        MagicSystem.Say(player,"Crystal Pillar: mire no chao. Ataque confirma; bloquear, Esc ou reutilizar cancela.");return true;
    }
    internal static void Cancel(){selector=null;if(preview)Object.Destroy(preview.gameObject);preview=null;}
    internal static bool GroundPoint(Player player,Vector3 candidate,out Vector3 center)
    {
        // center starts as the candidate so the out value is set on every early return; Aim relies
        // on this.
        center=candidate;if(!Local(player)||Vector3.Distance(player.GetEyePoint(),candidate)>Range.Value)return false;
        // Ground must lie between .5 m above and 1.5 m below the candidate. Normal.y<.6 rejects
        // slopes steeper than about 53°.
        if(!Physics.Raycast(candidate+Vector3.up*.5f,Vector3.down,out RaycastHit hit,2,MagicSystem.WorldMask,QueryTriggerInteraction.Ignore)||hit.normal.y<.6f)return false;
        center=hit.point;if(Physics.Linecast(player.GetEyePoint(),center+Vector3.up*.2f,MagicSystem.WorldMask,QueryTriggerInteraction.Ignore))return false;
        // With defaults (BodyRadius .75, Height 3.2), the capsule runs from 1.05 to 2.45 m with
        // radius .6. It therefore checks roughly .45 to 3.05 m above the ground for world
        // geometry.
        if(Physics.CheckCapsule(center+Vector3.up*(BodyRadius+.3f),center+Vector3.up*Mathf.Max(BodyRadius+.3f,Height-BodyRadius),BodyRadius*.8f,MagicSystem.WorldMask,QueryTriggerInteraction.Ignore))return false;
        return true;
    }
    private static bool Aim(out Vector3 point)
    {
        point=Vector3.zero;if(!selector||!Camera.main)return false;var ray=Camera.main.ViewportPointToRay(new Vector3(.5f,.5f));
        // The ray length adds the camera-to-eye distance, so a pulled-back camera does not shorten
        // the reach; GroundPoint still applies Range from the eyes.
        if(!Physics.Raycast(ray,out RaycastHit hit,Range.Value+Vector3.Distance(ray.origin,selector.GetEyePoint()),MagicSystem.WorldMask,QueryTriggerInteraction.Ignore))return false;
        point=hit.point;return GroundPoint(selector,point,out point);
    }
    internal static bool Confirm(Vector3 candidate)
    {
        // Checks are ordered area, then stamina, and stamina is only charged after a successful
        // Summon. A failed check leaves the selection open so the player can aim again.
        Player player=selector;if(!GroundPoint(player,candidate,out Vector3 point)){if(player)MagicSystem.Say(player,"Area invalida.");return false;}
        if(!player.HaveStamina(Cost.Value)){MagicSystem.Say(player,"Estamina insuficiente para Crystal Pillar.");return false;}
        Summon(player,point);player.UseStamina(Cost.Value);NextCast=Time.time+Cooldown.Value;CastCount++;Cancel();return true;
    }
    internal static Character Summon(Player caster,Vector3 point)
    {
        var go=Object.Instantiate(pillar,point,Quaternion.Euler(0,UnityEngine.Random.Range(0f,360f),0));var c=go.GetComponent<Character>();
        // Times are network ticks: a 30 s duration adds 30×10,000,000 = 300,000,000 ticks to the
        // birth time.
        var z=go.GetComponent<ZNetView>().GetZDO();long now=ZNet.instance.GetTime().Ticks;z.Set(CasterKey,caster.GetPlayerID());z.Set(BornKey,now);z.Set(UntilKey,now+(long)(Duration.Value*TimeSpan.TicksPerSecond));
        c.SetMaxHealth(Health.Value);c.SetHealth(Health.Value);PlaySummon(point);NetworkMagic.PillarSummon(caster,point);
        // Active lists the caster's pillars oldest first, and the surplus over MaxPillars is
        // shattered from the front. With three active and a limit of one, indices 0 and 1 break.
        var mine=Active(caster.GetPlayerID());for(int i=0;i<mine.Count-MaxPillars.Value;i++)mine[i].Shatter();
        Plugin.instance.InfoLog($"CRYSTAL_PILLAR_SUMMON point={point} active={Active(caster.GetPlayerID()).Count}");return c;
    }
    /// <summary>
    /// Skips destroyed, invalid or dying cores and orders the rest by birth time, which Summon
    /// relies on.
    /// </summary>
    internal static List<CrystalPillarCore> Active(long caster)=>CrystalPillarCore.All.Where(p=>p&&p.Valid&&!p.Dying&&p.Caster==caster).OrderBy(p=>p.Born).ToList();
    /// <summary>
    /// Only living, untamed, non-player enemies of the pillar that are not pillars themselves are
    /// affected. With Radius 6 and a target radius of .5, the target must be within 6.5 m
    /// horizontally and under Height+3 (6.2 m by default) vertically.
    /// </summary>
    internal static bool Affects(Character pillarCharacter,Vector3 center,Character c)=>c&&c!=pillarCharacter&&c is not Player&&!c.IsDead()&&!c.IsTamed()&&!c.GetComponent<CrystalPillarCore>()&&BaseAI.IsEnemy(pillarCharacter,c)&&Horizontal(center,c.transform.position)<=Radius.Value+c.GetRadius()&&Mathf.Abs(c.transform.position.y-center.y)<Height+3;
    internal static float Height=>VisualHeight is null?PillarHeight:VisualHeight.Value;
    /// <summary>
    /// Falls back to defaults before the settings are bound. Width 3 gives 2.25, clamped to 2;
    /// width .3 gives .225, raised to .3.
    /// </summary>
    internal static float BodyRadius=>Mathf.Clamp(PillarRadius*(VisualWidth is null?1:VisualWidth.Value),.3f,2);
    internal static float Horizontal(Vector3 a,Vector3 b){a.y=b.y=0;return Vector3.Distance(a,b);}
    /// <summary>
    /// Each call adds the custom Frost by its hash and counts one application.
    /// </summary>
    internal static void ApplyFrost(Character target){target.GetSEMan().AddStatusEffect(FrostHash,true,0,0,-1);FrostApplications++;}
    internal static void PlaySummon(Vector3 point)
    {
        // When graphics are off, no effect plays and the counter stays unchanged.
        if(!NetworkMagic.Graphics)return;
        SummonVisuals++;
        BlobBombBurst.Play(point,"CrystalPillarSummon",nativeSummon);
    }
    internal static void PlayBreak(Vector3 point)
    {
        if(!NetworkMagic.Graphics)return;
        BreakVisuals++;
        BlobBombBurst.Play(point+Vector3.up*1.2f,"CrystalPillarBreak",nativeBreak);
    }
    /// <summary>
    /// Harmony prefix: returning false skips the game's attack input for that frame. Zeroing both
    /// queued attack timers also drops any swing buffered earlier.
    /// </summary>
    private static bool AttackInput(Player __instance)
    {
        if(__instance!=Player.m_localPlayer)return true;
        // Other players, and a local player who is neither selecting nor just finished, pass
        // through untouched.
        if(!selector&&!swallowAttack)return true;
        AccessTools.Field(typeof(Player),"m_queuedAttackTimer").SetValue(__instance,0f);AccessTools.Field(typeof(Player),"m_queuedSecondAttackTimer").SetValue(__instance,0f);return false;
    }
    internal static void Tick()
    {
        CrystalPillarFrostVisuals.Tick();
        // The swallow lasts until both attack buttons are released, so the press that confirmed or
        // cancelled never becomes a swing.
        if(swallowAttack&&!ZInput.GetButton("Attack")&&!ZInput.GetButton("SecondaryAttack"))swallowAttack=false;
        if(!selector)return;if(!Local(selector)||!RuneHotbar.CanUseInput(selector)){Cancel();return;}
        // Escape, Block or secondary attack cancel and swallow the press, which keeps a secondary
        // attack from firing.
        if(Input.GetKeyDown(KeyCode.Escape)||ZInput.GetButtonDown("Block")||ZInput.GetButtonDown("SecondaryAttack")){Cancel();swallowAttack=true;return;}
        var ok=Aim(out Vector3 p);
        // Aim leaves the point at zero only when nothing was hit. A hit that fails GroundPoint
        // still returns a point, which is drawn in red.
        if(p==Vector3.zero)preview.enabled=false;
        else
        {
            preview.enabled=true;preview.startColor=preview.endColor=ok?new Color(.55f,.9f,1):new Color(1,.2f,.15f);
            // Each ring point is dropped onto the ground from 3 m above over 6 m and lifted .12 m
            // so it stays visible; i=64 repeats angle 0.
            for(int i=0;i<65;i++){float a=i*Mathf.PI*2/64;Vector3 pt=p+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*Radius.Value;if(Physics.Raycast(pt+Vector3.up*3,Vector3.down,out RaycastHit h,6,MagicSystem.WorldMask,QueryTriggerInteraction.Ignore))pt.y=h.point.y;preview.SetPosition(i,pt+Vector3.up*.12f);}
        }
        if(ZInput.GetButtonDown("Attack"))
        {
            // Set before confirming, so the attack stays blocked whether or not the cast succeeds.
            swallowAttack=true;
            if(ok)Confirm(p);else MagicSystem.Say(selector,"Mire em um chao livre e relativamente plano dentro do alcance.");
        }
    }
    internal static ItemDrop.ItemData? Give(Player player)
    {
        // The clone keeps its drop prefab so the rune can be dropped back into the world.
        var prefab=PrefabManager.Instance.GetPrefab(RuneName);var data=prefab.GetComponent<ItemDrop>().m_itemData.Clone();data.m_dropPrefab=prefab;
        // Returns null, and tells the player, when the inventory has no room.
        if(!player.GetInventory().AddItem(data)){MagicSystem.Say(player,"Inventario cheio.");return null;}return data;
    }
    /// <summary>
    /// Console command that gives the local player one rune, only while in a network session.
    /// </summary>
    private sealed class Command:ConsoleCommand
    {
        public override string Name=>"rentenix_pillar";public override string Help=>"Entrega a runa Crystal Pillar.";
        public override void Run(string[] args){if(Player.m_localPlayer&&ZNet.instance&&CrystalPillar.Give(Player.m_localPlayer)!=null)MagicSystem.Say(Player.m_localPlayer,"Runa de Crystal Pillar recebida. Arraste para a hotbar.");}
    }
}
