// Stands in for the game's vanilla content: blank placeholder prefabs and status effects the plug-in looks up by name, held as inactive templates and registered into ObjectDB and ZNetScene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using IT = ItemDrop.ItemData.ItemType;
using F = Character.Faction;
using B = Heightmap.Biome;

public static class VanillaContent
{
    public static GameObject Root;
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    static Mesh cube;

    // Builds the templates once, then (every call) registers them into the current ObjectDB and ZNetScene.
    public static void Load()
    {
        if (!Root)
        {
            Prefabs.Clear(); StatusEffects.Clear();
            Root = new GameObject("VanillaPrefabs"); Root.SetActive(false); Object.DontDestroyOnLoad(Root);
            Effects(); Statuses(); Items(); Projectiles(); Creatures(); World(); Environment();
            ObjectDB.OnCopiedOtherDB += db => Register(db, null);
        }
        Register(ObjectDB.instance, ZNetScene.instance);
    }
    public static GameObject Get(string name) => Prefabs.TryGetValue(name, out var go) ? go : null;

    static void Register(ObjectDB db, ZNetScene scene)
    {
        foreach (var go in Prefabs.Values)
        {
            bool net = go.GetComponent<ZNetView>();
            if (scene) scene.AddPrefab(go, net);
            var list = net ? WorldPrefabs.NetPrefabs : WorldPrefabs.OtherPrefabs; if (!list.Contains(go)) list.Add(go);
            if (db && go.GetComponent<ItemDrop>() && !db.m_items.Contains(go)) db.m_items.Add(go);
        }
        if (db) { foreach (var se in StatusEffects) if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se); db.UpdateRegisters(); }
    }

    // ---------- building blocks ----------
    static GameObject Node(string name, Transform parent) { var go = new GameObject(name); go.transform.SetParent(parent ? parent : Root.transform, false); return go; }
    static GameObject Node(GameObject parent, string path)
    {
        Transform t = parent.transform;
        foreach (var part in path.Split('/')) { var c = t.Find(part); t = c ? c : Node(part, t).transform; }
        return t.gameObject;
    }
    static GameObject Prefab(string name, bool net, string layer = "Default")
    {
        var go = Node(name, null); go.layer = LayerMask.NameToLayer(layer); if (net) go.AddComponent<ZNetView>(); Prefabs[name] = go; return go;
    }
    static T Add<T>(GameObject go) where T : Component { var c = go.GetComponent<T>(); return c ? c : go.AddComponent<T>(); }
    static Material Mat(string name, string shader = "Standard")
    {
        if (!mats.TryGetValue(name, out var m)) mats[name] = m = new Material(Shader.Find(shader)) { name = name };
        return m;
    }
    static AudioClip Clip(string name, float seconds = 1.5f)
    {
        if (!clips.TryGetValue(name, out var c)) clips[name] = c = AudioClip.Create(name, (int)(seconds * 22050), 1, 22050, false);
        return c;
    }
    static Mesh Box(string name, Vector3 size, Vector3 center)
    {
        var m = new Mesh { name = name }; var v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = center + Vector3.Scale(size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        m.vertices = v; m.uv = v.Select(p => new Vector2(p.x, p.z)).ToArray();
        m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        m.RecalculateNormals(); m.RecalculateBounds(); return m;
    }
    static Mesh Cube => cube ??= Box("Cube", Vector3.one, Vector3.zero);
    static GameObject Model(GameObject parent, string path, Mesh mesh, params Material[] materials)
    {
        var go = Node(parent, path); go.AddComponent<MeshFilter>().sharedMesh = mesh ?? Cube; go.AddComponent<MeshRenderer>().sharedMaterials = materials; return go;
    }
    static Sprite Icon(string name, Color color)
    {
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
        tex.SetPixels(Enumerable.Repeat(color, 32 * 32).ToArray()); tex.Apply();
        var s = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f)); s.name = name; return s;
    }
    static ParticleSystem Particles(GameObject parent, string child, string material, string shader = "Legacy Shaders/Particles/Alpha Blended")
    {
        var go = child == null ? parent : Node(parent, child);
        var ps = go.AddComponent<ParticleSystem>(); Add<ParticleSystemRenderer>(go).sharedMaterial = Mat(material, shader);
        var main = ps.main; main.startLifetime = 1f; main.startSize = .5f; main.startSpeed = 2f; main.duration = 1f;
        var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 1f;
        var em = ps.emission; em.enabled = true; em.rateOverTime = 20f;
        return ps;
    }
    // Makes every system under the prefab a narrow forward cone (local +z), as a breath or jet.
    static void Cone(GameObject go, float angle, float speed)
    {
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) { var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = angle; sh.radius = .1f; var m = ps.main; m.startSpeed = speed; m.startLifetime = .8f; m.loop = true; }
    }
    static ZSFX Sound(GameObject go, params string[] clipNames)
    {
        var src = Add<AudioSource>(go); src.playOnAwake = false; src.spatialBlend = 1f;
        var z = Add<ZSFX>(go); z.m_audioClips = clipNames.Select(n => Clip(n)).ToArray(); return z;
    }
    static Light Glow(GameObject parent, string child, Color color, bool flicker = true)
    {
        var go = Node(parent, child); var l = go.AddComponent<Light>(); l.color = color; l.range = 6f; l.intensity = 2f;
        if (flicker) go.AddComponent<LightFlicker>(); return l;
    }
    // An effect prefab (not networked): one child particle system per "name:material" spec.
    static GameObject Vfx(string name, params string[] systems)
    {
        var go = Prefab(name, false);
        foreach (var s in systems) { var p = s.Split(':'); Particles(go, p[0], p.Length > 1 ? p[1] : name + "_mat"); }
        return go;
    }
    static GameObject Sfx(string name, params string[] clipNames) { var go = Prefab(name, false); Sound(go, clipNames.Length > 0 ? clipNames : new[] { name + "_01", name + "_02" }); return go; }
    static EffectList Fx(params string[] names) => new EffectList { m_effectPrefabs = names.Select(n => new EffectList.EffectData { m_prefab = Get(n), m_enabled = true }).ToArray() };
    static EffectList FxScaled(params string[] names) => new EffectList { m_effectPrefabs = names.Select(n => new EffectList.EffectData { m_prefab = Get(n), m_enabled = true, m_attach = true, m_scale = true }).ToArray() };

    // ---------- effects ----------
    static void Effects()
    {
        foreach (var n in new[] { "fx_summon_spirit_spawn", "fx_GP_Activation", "vfx_odin_despawn", "fx_dragon_land", "vfx_dragon_land", "vfx_dragon_ice_hit", "vfx_Frost",
            "vfx_Freezing", "vfx_Poison", "vfx_Wet", "vfx_WaterImpact_Raft", "fx_float_hitwater", "vfx_water_surface", "vfx_WaterImpact_VikingShip", "fx_WaterImpact_Big",
            "vfx_RockHit", "vfx_RockDestroyed", "vfx_Place_stone", "vfx_Place_wood", "vfx_crystal_hit", "vfx_crystal_destroyed", "vfx_Place_crystal", "vfx_SawDust",
            "vfx_tree_fall", "vfx_bonemass_projectile_hit", "vfx_blob_bomb_hit", "vfx_blob_summon", "vfx_footstep_water", "fx_DvergerMage_Mistile_attack", "demister_ball",
            "vfx_greydwarf_shaman_heal", "vfx_HitSparks", "vfx_blob_death", "vfx_gdking_stomp", "vfx_gdking_root_hit", "vfx_dragon_death", "vfx_goblinking_death" })
            Vfx(n, "particles", "sparks:" + n + "_sparks");
        Vfx("fx_Lightning", "bolt:lightning_bolt", "sparks:lightning_spark"); Glow(Get("fx_Lightning"), "light", new Color(.6f, .7f, 1f));
        Vfx("vfx_Burning", "flames:fire", "smoke:fire_smoke"); Glow(Get("vfx_Burning"), "light", new Color(1f, .5f, .1f));
        Vfx("vfx_Burning_blue", "flames:fire_blue", "embers:fire_blue_embers"); Glow(Get("vfx_Burning_blue"), "light", new Color(.3f, .5f, 1f));
        Sound(Node(Get("vfx_Burning_blue"), "sfx_ui_player_firedamage_ignite"), "fire_ignite_01");
        Vfx("vfx_Cold", "mist:cold_mist", "flakes:snowflakes"); Vfx("vfx_dragon_coldbreath", "breath:dragon_breath", "ice:dragon_breath_ice"); Cone(Get("vfx_dragon_coldbreath"), 12f, 12f); Glow(Get("vfx_dragon_coldbreath"), "light", new Color(.6f, .8f, 1f), false);
        Vfx("fx_goblinking_beam_hit", "impact:goblinking_beam_hit", "sparks:goblinking_beam_sparks"); Glow(Get("fx_goblinking_beam_hit"), "light", new Color(1f, .4f, .1f));
        Vfx("fx_goblinking_nova", "ring:goblinking_nova"); Particles(Get("fx_goblinking_nova"), "smoke", "Yaggesmoke", "Unlit/Transparent"); Sound(Node(Get("fx_goblinking_nova"), "sfx"), "goblinking_nova_01");
        Vfx("fx_fireball_staff_explosion", "blast:fireball_explosion", "smoke:fireball_smoke"); Glow(Get("fx_fireball_staff_explosion"), "light", new Color(1f, .6f, .2f));
        Vfx("vfx_sledge_iron_hit", "wave:sledge_wave", "dust:sledge_dust"); Vfx("vfx_sledge_hit", "wave:sledge_wave", "dust:sledge_dust");
        Vfx("vfx_troll_groundslam", "dust:groundslam_dust", "rocks:groundslam_rock"); Vfx("vfx_lox_groundslam", "dust:lox_dust", "debris:lox_rock_debris");
        var stomp = Vfx("fx_eikthyr_stomp", "sparks:lightning_spark", "ring:eikthyr_ring"); Sound(Node(stomp, "thunder"), "eikthyr_thunder_01", "eikthyr_thunder_02");
        Glow(stomp, "light", new Color(.6f, .7f, 1f)); var aoe = stomp.AddComponent<Aoe>(); aoe.m_radius = 5f; aoe.m_damage.m_lightning = 20f; stomp.AddComponent<SphereCollider>().radius = 5f;
        foreach (var n in new[] { "sfx_goblinking_beam:LaserBeam_loop", "sfx_dragon_coldbreath_start", "sfx_dragon_coldbreath_trailon", "sfx_dragon_flap", "sfx_dragon_wingflap",
            "sfx_dragon_footstep", "sfx_land", "sfx_land_water", "sfx_footstep_water", "sfx_jotunwarrior_impact_ground", "sfx_stonegolem_spikeattack_trailon", "sfx_rock_hit",
            "sfx_rock_destroyed", "sfx_dragon_coldball_launch", "sfx_Frost_Start", "sfx_sledge_hit", "sfx_bonemass_projectile_hit", "sfx_blob_bomb_hit", "sfx_tree_hit", "sfx_wood_hit",
            "sfx_crystal_hit", "sfx_lightning_hit", "sfx_gdking_stomp", "sfx_fire_loop" })
        { var p = n.Split(':'); Sfx(p[0], p.Length > 1 ? new[] { p[1] } : new string[0]); }
        Get("sfx_goblinking_beam").GetComponent<AudioSource>().loop = true;
        // The incinerator's lightning strike: damaging parts (Aoe, collider, body) plus particles, thunder and a flickering light.
        var strike = Prefab("lightningAOE", true); strike.AddComponent<Aoe>().m_radius = 4f; strike.AddComponent<SphereCollider>().radius = 4f; strike.AddComponent<Rigidbody>().isKinematic = true;
        Particles(strike, "bolt", "lightning_bolt"); Particles(strike, "sparks", "lightning_spark"); Sound(Node(strike, "thunder"), "thunder_01", "thunder_02"); Glow(strike, "light", new Color(.6f, .7f, 1f));
    }

    // ---------- status effects ----------
    static T SE<T>(string name, string title, Color icon, float ttl, EffectList start = null) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>(); se.name = name; se.m_name = title; se.m_icon = Icon(name + "Icon", icon); se.m_ttl = ttl;
        se.m_startEffects = start ?? new EffectList(); se.m_stopEffects = new EffectList(); StatusEffects.Add(se); return se;
    }
    static void Statuses()
    {
        SE<SE_Frost>("Frost", "$se_frost_name", new Color(.6f, .8f, 1f), 5f, FxScaled("vfx_Frost"));
        var burning = SE<SE_Burning>("Burning", "$se_burning_name", new Color(1f, .5f, .1f), 5f, FxScaled("vfx_Burning")); burning.m_tickEffect = Fx("sfx_fire_loop");
        var poison = SE<SE_Poison>("Poison", "$se_poison_name", new Color(.4f, .8f, .2f), 5f, FxScaled("vfx_Poison"));
        SE<SE_Stats>("Lightning", "$se_lightning_name", new Color(.7f, .8f, 1f), 2f, FxScaled("fx_Lightning"));
        var slow = SE<SE_Stats>("SlowFall", "$se_slowfall_name", new Color(.9f, .9f, 1f), 0f); slow.m_maxMaxFallSpeed = 5f; slow.m_fallDamageModifier = -1f;
        var yag = SE<SE_Stats>("GP_Yagluth", "$se_yagluth_name", new Color(.8f, .3f, .1f), 300f);
        SE<SE_Stats>("Wet", "$se_wet_name", new Color(.3f, .5f, 1f), 120f, FxScaled("vfx_Wet"));
        var heal = SE<SE_Stats>("SE_Greydwarf_shaman_heal", "$se_shamanheal_name", new Color(.5f, 1f, .5f), 5f); heal.m_ttl = 4f; heal.m_healthOverTime = 20f; heal.m_healthOverTimeDuration = 4f; heal.m_healthOverTimeInterval = 1f;
        foreach (var n in new[] { "Rested", "Cold", "Freezing", "Smoked", "Tared", "Resting", "Shelter", "CampFire", "Encumbered" }) SE<SE_Stats>(n, "$se_" + n.ToLowerInvariant() + "_name", Color.gray, 0f);
    }

    // ---------- items ----------
    static GameObject Item(string name, IT type, string title, int stack = 1, float weight = 1f, string layer = "item")
    {
        var go = Prefab(name, true, layer); var body = go.AddComponent<Rigidbody>(); body.mass = weight; go.AddComponent<BoxCollider>().size = new Vector3(.3f, .3f, .3f);
        Model(go, "attach/model", Box(name + "_mesh", new Vector3(.3f, .3f, .3f), Vector3.zero), Mat(name + "_mat"));
        var drop = go.AddComponent<ItemDrop>(); var s = drop.m_itemData.m_shared;
        s.m_name = title; s.m_itemType = type; s.m_maxStackSize = stack; s.m_weight = weight; s.m_icons = new[] { Icon(name, new Color(.5f, .45f, .4f)) };
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }
    static ItemDrop.ItemData.SharedData Shared(GameObject item) => item.GetComponent<ItemDrop>().m_itemData.m_shared;
    static void Items()
    {
        Item("Stone", IT.Material, "$item_stone", 50, 2f); Item("Wood", IT.Material, "$item_wood", 50, 2f); Item("LeatherScraps", IT.Material, "$item_leatherscraps", 50, .5f);
        Item("Crystal", IT.Material, "$item_crystal", 30, .5f);
        var sword = Shared(Item("SwordBronze", IT.OneHandedWeapon, "$item_sword_bronze", 1, 1f)); sword.m_damages.m_slash = 35f; sword.m_skillType = Skills.SkillType.Swords; sword.m_attack.m_attackType = Attack.AttackType.Horizontal;
        var shield = Shared(Item("ShieldWood", IT.Shield, "$item_shield_wood", 1, 4f)); shield.m_blockPower = 10f; shield.m_skillType = Skills.SkillType.Blocking;
        var cape = Shared(Item("CapeFeather", IT.Shoulder, "$item_cape_feather", 1, 2f)); cape.m_equipStatusEffect = StatusEffects.First(s => s.name == "SlowFall");
        foreach (var (n, hp, st) in new[] { ("LoxPie", 80f, 40f), ("Bread", 23f, 70f), ("BloodPudding", 25f, 75f) })
        { var f = Shared(Item(n, IT.Consumable, "$item_" + n.ToLowerInvariant(), 10, 1f)); f.m_food = hp; f.m_foodStamina = st; }
        foreach (var (n, fx) in new[] { ("SledgeIron", "vfx_sledge_iron_hit"), ("SledgeStagbreaker", "vfx_sledge_hit") })
        {
            var s = Shared(Item(n, IT.TwoHandedWeapon, "$item_" + n.ToLowerInvariant(), 1, 4f)); s.m_damages.m_blunt = 50f; s.m_skillType = Skills.SkillType.Clubs; s.m_toolTier = 2;
            s.m_attack.m_attackType = Attack.AttackType.Area; s.m_triggerEffect = Fx(fx, "sfx_sledge_hit"); s.m_attack.m_triggerEffect = Fx(fx);
        }
        foreach (var n in new[] { "TrophySkeleton", "TrophyGoblinKing", "TrophyEikthyr", "TrophyDragonQueen", "TrophyTheElder" }) Item(n, IT.Trophy, "$item_" + n.ToLowerInvariant(), 20, 2f);
        BonemassTrophy();
        foreach (var (n, type) in new[] { ("ArmorRootChest", IT.Chest), ("ArmorRootLegs", IT.Legs), ("HelmetRoot", IT.Helmet) }) RootArmor(Item(n, type, "$item_" + n.ToLowerInvariant(), 1, 10f));
    }
    // The trophy model has two submeshes (mud, bone), each with triangles on both sides of x = -0.8 (the crop in CarcassPlateMesh keeps x < -0.8).
    static void BonemassTrophy()
    {
        var go = Item("TrophyBonemass", IT.Trophy, "$item_trophy_bonemass", 20, 2f);
        var mesh = new Mesh { name = "bonemass_trophy" }; var v = new List<Vector3>(); var uv = new List<Vector2>();
        for (int s = 0; s < 2; s++) for (int i = 0; i < 4; i++) foreach (float x in new[] { -1.5f, -1f, 0f, 1f })
                { v.Add(new Vector3(x + i * .02f, s + i * .25f, i % 2 * .3f)); uv.Add(new Vector2(x, i)); }
        mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.subMeshCount = 2;
        for (int s = 0; s < 2; s++) { var t = new List<int>(); for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { int a = s * 16 + i * 4 + j; t.AddRange(new[] { a, a + 4, a + 1, a + 1, a + 4, a + 5 }); } mesh.SetTriangles(t, s); }
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var model = go.transform.Find("attach/model").gameObject; model.GetComponent<MeshFilter>().sharedMesh = mesh;
        model.GetComponent<MeshRenderer>().sharedMaterials = new[] { Mat("bonemass_mud", "Custom/Creature"), Mat("bonemass_bone", "Custom/Creature") };
    }
    static readonly string[] BodyBones = { "Hips", "Spine", "Chest", "Neck", "Head", "LeftUpperArm", "LeftLowerArm", "LeftHand", "RightUpperArm", "RightLowerArm", "RightHand",
        "LeftUpperLeg", "LeftLowerLeg", "LeftFoot", "RightUpperLeg", "RightLowerLeg", "RightFoot" };
    static Transform[] Skeleton(GameObject parent, float height)
    {
        var bones = new Dictionary<string, Transform>(); Transform Bone(string n, string p, Vector3 at) { var t = Node(n, p == null ? parent.transform : bones[p]).transform; t.localPosition = at; return bones[n] = t; }
        float h = height;
        Bone("Hips", null, new Vector3(0, h * .5f, 0)); Bone("Spine", "Hips", new Vector3(0, h * .1f, 0)); Bone("Chest", "Spine", new Vector3(0, h * .12f, 0));
        Bone("Neck", "Chest", new Vector3(0, h * .12f, 0)); Bone("Head", "Neck", new Vector3(0, h * .06f, 0));
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Bone(side + "UpperArm", "Chest", new Vector3(x * h * .1f, h * .08f, 0)); Bone(side + "LowerArm", side + "UpperArm", new Vector3(x * h * .15f, 0, 0)); Bone(side + "Hand", side + "LowerArm", new Vector3(x * h * .13f, 0, 0));
            Bone(side + "UpperLeg", "Hips", new Vector3(x * h * .06f, -h * .02f, 0)); Bone(side + "LowerLeg", side + "UpperLeg", new Vector3(0, -h * .23f, 0)); Bone(side + "Foot", side + "LowerLeg", new Vector3(0, -h * .23f, 0));
        }
        return BodyBones.Select(n => bones[n]).ToArray();
    }
    static SkinnedMeshRenderer Skin(GameObject parent, string child, Transform[] bones, Mesh mesh, Material material)
    {
        var smr = Node(parent, child).AddComponent<SkinnedMeshRenderer>(); smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones.Length > 0 ? bones[0] : null; smr.sharedMaterial = material; return smr;
    }
    static void RootArmor(GameObject item)
    {
        var skin = Node(item, "attach_skin"); var bones = Skeleton(Node(skin, "Armature"), 1.8f);
        Skin(skin, "root_armor", bones, Box(item.name + "_skin", new Vector3(.6f, .8f, .4f), new Vector3(0, 1.2f, 0)), Mat("RootArmor_mat", "Custom/Creature"));
    }

    // ---------- creature attacks and projectiles ----------
    static GameObject Weapon(string name, Attack.AttackType type, string projectile = null, EffectList trigger = null, int bursts = 1)
    {
        var go = Item(name, type == global::Attack.AttackType.Projectile ? IT.Bow : IT.OneHandedWeapon, name, 1, 1f);
        var s = Shared(go); s.m_attack.m_attackType = type; s.m_attack.m_attackAnimation = "attack"; s.m_attack.m_projectileBursts = bursts; s.m_damages.m_blunt = 20f;
        if (projectile != null) s.m_attack.m_attackProjectile = Get(projectile);
        if (trigger != null) s.m_triggerEffect = s.m_attack.m_triggerEffect = trigger;
        s.m_aiAttackRange = type == global::Attack.AttackType.Projectile ? 20f : 2f; s.m_aiAttackInterval = 2f;
        return go;
    }
    static Projectile Shot(string name, EffectList hit, string visualMaterial, float gravity = 0f)
    {
        var go = Prefab(name, true); var p = go.AddComponent<Projectile>(); p.m_hitEffects = hit ?? new EffectList(); p.m_gravity = gravity; p.m_ttl = 5f; p.m_rayRadius = .2f;
        var visual = Model(go, "visual", Box(name + "_mesh", new Vector3(.4f, .4f, .4f), Vector3.zero), Mat(visualMaterial)); p.m_visual = visual;
        Particles(visual, "trail", name + "_trail"); return p;
    }
    static GameObject Area(string name, float radius, string statusEffect, params string[] systems)
    {
        var go = Prefab(name, true); var aoe = go.AddComponent<Aoe>(); aoe.m_radius = radius; aoe.m_statusEffect = statusEffect ?? ""; go.AddComponent<SphereCollider>().radius = radius;
        foreach (var s in systems) { var p = s.Split(':'); Particles(go, p[0], p[1]); }
        return go;
    }
    static void Projectiles()
    {
        Shot("bonemass_throw_projectile", Fx("vfx_bonemass_projectile_hit", "sfx_bonemass_projectile_hit"), "bonemass_ball", 5f);
        var bomb = Shot("BombBlob_Poison_projectile", Fx("vfx_blob_bomb_hit", "sfx_blob_bomb_hit"), "blob_bomb", 10f); bomb.m_spawnOnHitEffects = Fx("vfx_blob_summon"); bomb.m_aoe = 3f; bomb.m_damage.m_poison = 20f;
        var beam = Shot("projectile_beam", Fx("fx_goblinking_beam_hit"), "goblinking_beam"); beam.m_damage.m_fire = 30f;
        Shot("GoblinShaman_projectile_fireball", Fx("fx_fireball_staff_explosion"), "fireball", 2f).m_damage.m_fire = 20f;
        Shot("dragon_ice_projectile", Fx("vfx_dragon_ice_hit"), "dragon_ice", 3f).m_damage.m_frost = 30f;
        Shot("Greydwarf_throw_projectile", Fx("vfx_RockHit"), "greydwarf_rock", 9.81f).m_damage.m_blunt = 10f;
        var root = Shot("gdking_root_projectile", Fx("vfx_gdking_root_hit"), "gdking_root"); root.m_ttl = 3f; root.m_damage.m_pierce = 30f;
        var wobble = Node(root.gameObject, "visual/wobble").AddComponent<RandomMovement>(); wobble.m_frequency = 4f; wobble.m_movement = .2f;
        Shot("gdking_scatter_projectile", Fx("vfx_gdking_root_hit"), "gdking_root").m_damage.m_pierce = 15f;
        var smoke = Area("bonemass_aoe", 6f, "Poison", "smoke:bonemass_aoe_smoke", "bubbles:bonemass_bubbles"); smoke.GetComponent<Aoe>().m_damage.m_poison = 30f; Glow(smoke, "light", new Color(.4f, .8f, .2f));
        Area("shaman_heal_aoe", 8f, "SE_Greydwarf_shaman_heal", "heal:shaman_heal");
        Area("blob_aoe", 2f, "Poison", "splash:blob_splash");
        var spawn = Prefab("bonemass_spawn", true); spawn.AddComponent<SpawnAbility>();
    }

    // ---------- creatures ----------
    static GameObject Creature(string name, string title, float health, F faction, float height, params GameObject[] items)
    {
        var go = Prefab(name, true, "character");
        go.AddComponent<Rigidbody>(); var cap = go.AddComponent<CapsuleCollider>(); cap.height = height; cap.radius = height * .25f; cap.center = new Vector3(0, height * .5f, 0);
        go.AddComponent<ZSyncAnimation>(); Add<CharacterDrop>(go);
        var visual = Node(go, "Visual"); var anim = visual.AddComponent<Animator>(); visual.AddComponent<CharacterAnimEvent>();
        anim.runtimeAnimatorController = new RuntimeAnimatorController { name = name + "_controller", animationClips = new[] { "Idle", "Walk", "Run", "Attack", "Death" }.Select(c => new AnimationClip { name = c, length = 1f }).ToArray() };
        var bones = Skeleton(Node(visual, "Armature"), height);
        Skin(visual, "Body", bones, Box(name + "_body", new Vector3(height * .5f, height, height * .4f), new Vector3(0, height * .5f, 0)), Mat(name + "_mat", "Custom/Creature"));
        // The body's plain mesh, the size of its capsule.
        Model(visual, "Capsule", Box(name + "_capsule", new Vector3(cap.radius * 2f, height, cap.radius * 2f), cap.center), Mat(name + "_mat", "Custom/Creature"));
        Node(go, "EyePos").transform.localPosition = new Vector3(0, height * .9f, height * .15f);
        var h = go.AddComponent<Humanoid>(); h.m_name = title; h.m_health = health; h.m_faction = faction; h.m_defaultItems = items;
        h.m_hitEffects = Fx("vfx_HitSparks"); h.m_deathEffects = Fx("vfx_blob_death");
        var ai = go.AddComponent<MonsterAI>(); ai.m_viewRange = 30f; ai.m_hearRange = 20f;
        return go;
    }
    static void Creatures()
    {
        var blob = Creature("Blob", "$enemy_blob", 50f, F.Undead, 1f, Weapon("blob_attack_aoe", global::Attack.AttackType.Area, "blob_aoe"));
        var spawn = Get("bonemass_spawn").GetComponent<SpawnAbility>(); spawn.m_spawnPrefab = new[] { blob };
        var bonemass = Creature("Bonemass", "$enemy_bonemass", 5000f, F.Boss, 5f, Weapon("bonemass_attack_aoe", global::Attack.AttackType.Projectile, "bonemass_aoe"),
            Weapon("bonemass_attack_throw", global::Attack.AttackType.Projectile, "bonemass_throw_projectile"), Weapon("bonemass_attack_punch", global::Attack.AttackType.Horizontal),
            Weapon("bonemass_attack_spawn", global::Attack.AttackType.Projectile, "bonemass_spawn"));
        bonemass.GetComponent<Character>().m_boss = true;
        var eik = Creature("Eikthyr", "$enemy_eikthyr", 500f, F.Boss, 3f, Weapon("Eikthyr_antler", global::Attack.AttackType.Horizontal), Weapon("Eikthyr_charge", global::Attack.AttackType.Horizontal),
            Weapon("Eikthyr_stomp", global::Attack.AttackType.Area, null, Fx("fx_eikthyr_stomp"))); eik.GetComponent<Character>().m_boss = true;
        Creature("gd_king", "$enemy_gdking", 2500f, F.Boss, 6f, Weapon("gd_king_shoot", global::Attack.AttackType.Projectile, "gdking_root_projectile", null, 6),
            Weapon("gd_king_scatter", global::Attack.AttackType.Projectile, "gdking_scatter_projectile", null, 2), Weapon("gd_king_stomp", global::Attack.AttackType.Area, null, Fx("vfx_gdking_stomp", "sfx_gdking_stomp")))
            .GetComponent<Character>().m_boss = true;
        var king = Creature("GoblinKing", "$enemy_goblinking", 10000f, F.Boss, 7f, Weapon("GoblinKing_Beam", global::Attack.AttackType.Projectile, "projectile_beam"),
            Weapon("GoblinKing_Nova", global::Attack.AttackType.Area, null, Fx("fx_goblinking_nova")), Weapon("GoblinKing_Meteors", global::Attack.AttackType.Projectile, "GoblinShaman_projectile_fireball"));
        king.GetComponent<Character>().m_boss = true; Node(king.transform.Find("Visual/Armature/Hips/Spine/Chest/Neck/Head").gameObject, "BeamRoot").transform.localPosition = new Vector3(0, 0, .6f);
        Shared(Get("GoblinKing_Beam")).m_attack.m_startEffect = Fx("sfx_goblinking_beam");
        var dragon = Creature("Dragon", "$enemy_dragon", 7500f, F.Boss, 6f, Weapon("dragon_bite", global::Attack.AttackType.Horizontal),
            Weapon("dragon_coldbreath", global::Attack.AttackType.Area, null, Fx("vfx_dragon_coldbreath")), Weapon("dragon_spit_shotgun", global::Attack.AttackType.Projectile, "dragon_ice_projectile"));
        dragon.GetComponent<Character>().m_boss = true; dragon.GetComponent<Character>().m_flying = true;
        Shared(Get("dragon_coldbreath")).m_attack.m_startEffect = Fx("sfx_dragon_coldbreath_start"); Shared(Get("dragon_coldbreath")).m_attack.m_trailStartEffect = Fx("sfx_dragon_coldbreath_trailon");
        var throwRock = Weapon("Greydwarf_throw", global::Attack.AttackType.Projectile, "Greydwarf_throw_projectile");
        var claw = Weapon("Greydwarf_attack", global::Attack.AttackType.Horizontal);
        Creature("Greydwarf", "$enemy_greydwarf", 40f, F.ForestMonsters, 1.6f, claw, throwRock);
        Creature("Greyling", "$enemy_greyling", 20f, F.ForestMonsters, 1f, Weapon("Greyling_attack", global::Attack.AttackType.Horizontal));
        Creature("Greydwarf_Elite", "$enemy_greydwarfbrute", 150f, F.ForestMonsters, 2.2f, Weapon("Greydwarf_elite_attack", global::Attack.AttackType.Horizontal));
        Creature("Greydwarf_Frozen", "$enemy_greydwarf", 60f, F.ForestMonsters, 1.6f, claw, throwRock);
        var shamanItems = new[] { Weapon("Greydwarf_shaman_attack", global::Attack.AttackType.Projectile, "Greydwarf_throw_projectile"), Weapon("Greydwarf_shaman_heal", global::Attack.AttackType.Area, "shaman_heal_aoe") };
        Shared(shamanItems[1]).m_attack.m_attackType = global::Attack.AttackType.Projectile;
        Creature("Greydwarf_Shaman", "$enemy_greydwarfshaman", 60f, F.ForestMonsters, 1.6f, shamanItems);
        Creature("Greydwarf_Shaman_Frozen", "$enemy_greydwarfshaman", 80f, F.ForestMonsters, 1.6f, shamanItems);
        Creature("StoneGolem", "$enemy_stonegolem", 800f, F.MountainMonsters, 5f, Weapon("StoneGolem_clubs", global::Attack.AttackType.Horizontal));
        Creature("Abomination", "$enemy_abomination", 800f, F.ForestMonsters, 5f, Weapon("Abomination_attack1", global::Attack.AttackType.Horizontal));
        Creature("BlobLava", "$enemy_bloblava", 100f, F.Demon, 1f, Weapon("BlobLava_attack", global::Attack.AttackType.Area, "blob_aoe"));
        Creature("BlobTar", "$enemy_blobtar", 200f, F.Undead, 1f, Weapon("BlobTar_attack", global::Attack.AttackType.Area, "blob_aoe"));
        Creature("Surtling", "$enemy_surtling", 20f, F.Demon, 1.2f, Weapon("imp_fireball_attack", global::Attack.AttackType.Projectile, "GoblinShaman_projectile_fireball"));
        var serpent = Creature("Serpent", "Serpent", 800f, F.SeaMonsters, 2f, Weapon("Serpent_bite", global::Attack.AttackType.Horizontal)).GetComponent<Character>(); serpent.m_swimDepth = 2f; serpent.m_canSwim = true;
        var skel = Creature("Skeleton_Friendly", "$enemy_skeleton", 40f, F.Players, 1.8f, Weapon("skeleton_sword_friendly", global::Attack.AttackType.Horizontal));
        Object.DestroyImmediate(skel.GetComponent<CharacterDrop>());
        var tame = skel.AddComponent<Tameable>(); tame.m_startsTamed = true; tame.m_commandable = true; tame.m_unsummonDistance = 100f; tame.m_unsummonOnOwnerLogoutSeconds = 3f;
        var timed = skel.AddComponent<CharacterTimedDestruction>(); timed.m_timeoutMin = timed.m_timeoutMax = 300f;
        foreach (var (n, summoned) in new[] { ("TentaRoot", false), ("staff_greenroots_tentaroot", true) })
        {
            var r = Creature(n, "$enemy_tentaroot", 20f, summoned ? F.Players : F.ForestMonsters, 4f, Weapon(n + "_attack", global::Attack.AttackType.Horizontal));
            r.AddComponent<CharacterTimedDestruction>(); Sound(r, "tentaroot_idle_01"); var lod = r.AddComponent<LODGroup>(); lod.SetLODs(new[] { new LOD(.1f, r.GetComponentsInChildren<Renderer>(true)) });
            r.GetComponent<Character>().m_aiSkipTarget = summoned;
        }
        foreach (var n in new[] { "Wisp", "LuredWisp" })
        {
            var w = Prefab(n, true); w.AddComponent<Rigidbody>().useGravity = false; w.AddComponent<SphereCollider>().radius = .3f; w.AddComponent<Animator>();
            Model(w, "ball", Box("wisp_ball", Vector3.one * .3f, Vector3.zero), Mat("wisp", "Unlit/Transparent")); Particles(w, "glow", "wisp_glow"); Particles(w, "sparkles", "item_particle");
            Glow(w, "light", new Color(.8f, .9f, 1f));
        }
        PlayerPrefab();
    }
    static void PlayerPrefab()
    {
        var go = Prefab("Player", true, "character"); go.AddComponent<Rigidbody>(); var cap = go.AddComponent<CapsuleCollider>(); cap.height = 1.8f; cap.radius = .4f; cap.center = new Vector3(0, .9f, 0);
        go.AddComponent<ZSyncAnimation>(); go.AddComponent<Skills>();
        var visual = Node(go, "Visual"); var anim = visual.AddComponent<Animator>(); visual.AddComponent<CharacterAnimEvent>();
        anim.runtimeAnimatorController = new RuntimeAnimatorController { name = "player_controller", animationClips = new[] { "Idle", "Run", "Jump", "Attack", "kneel", "sit" }.Select(c => new AnimationClip { name = c, length = 1f }).ToArray() };
        var bones = Skeleton(Node(visual, "Armature"), 1.8f);
        var body = Skin(visual, "body", bones, Box("player_body", new Vector3(.5f, 1.8f, .3f), new Vector3(0, .9f, 0)), Mat("PlayerSkin", "Custom/Player"));
        Node(go, "EyePos").transform.localPosition = new Vector3(0, 1.7f, .1f);
        var vis = go.AddComponent<VisEquipment>(); vis.m_bodyModel = body; vis.m_rightHand = bones.First(b => b.name == "RightHand"); vis.m_leftHand = bones.First(b => b.name == "LeftHand");
        var steps = go.AddComponent<FootStep>();
        steps.m_effects.Add(new FootStep.StepEffect { m_name = "water", m_motionType = FootStep.MotionType.Jog | FootStep.MotionType.Run | FootStep.MotionType.Swimming, m_material = FootStep.GroundMaterial.Water, m_effectPrefabs = new[] { Get("sfx_footstep_water"), Get("vfx_footstep_water") } });
        var p = go.AddComponent<Player>(); p.m_waterEffects = Fx("vfx_water_surface"); p.m_jumpEffects = Fx("sfx_land");
        go.AddComponent<PlayerController>();
    }

    // ---------- world objects ----------
    static GameObject Static(string name, Vector3 size, string material, string shader = "Custom/StaticRock", string layer = "static_solid")
    {
        var go = Prefab(name, true, layer); Model(go, "model", Box(name + "_mesh", size, new Vector3(0, size.y * .5f, 0)), Mat(material, shader));
        var col = go.AddComponent<BoxCollider>(); col.size = size; col.center = new Vector3(0, size.y * .5f, 0); return go;
    }
    static Destructible Breakable(GameObject go, float health, int tier, DestructibleType type = DestructibleType.Default)
    {
        var d = go.AddComponent<Destructible>(); d.m_health = health; d.m_minToolTier = tier; d.m_destructibleType = type; d.m_hitEffect = Fx("vfx_RockHit", "sfx_rock_hit"); d.m_destroyedEffect = Fx("vfx_RockDestroyed", "sfx_rock_destroyed"); return d;
    }
    static void Tree(string name, float health, string log, string stub)
    {
        var logGo = Static(log, new Vector3(.6f, .6f, 6f), "beech_bark", "Custom/Vegetation", "Default"); var tl = logGo.AddComponent<TreeLog>(); tl.m_health = 60f; logGo.AddComponent<Rigidbody>().mass = 100f;
        tl.m_hitEffect = Fx("vfx_SawDust", "sfx_wood_hit"); tl.m_destroyedEffect = Fx("vfx_tree_fall");
        var stubGo = Static(stub, new Vector3(.7f, .5f, .7f), "beech_bark", "Custom/Vegetation"); Breakable(stubGo, 40f, 0, DestructibleType.Tree).m_hitEffect = Fx("vfx_SawDust", "sfx_wood_hit");
        var tree = Static(name, new Vector3(.7f, 8f, .7f), "beech_bark", "Custom/Vegetation"); Model(tree, "leaves", Box(name + "_leaves", new Vector3(4f, 3f, 4f), new Vector3(0, 7f, 0)), Mat("beech_leaf", "Custom/Vegetation"));
        var tb = tree.AddComponent<TreeBase>(); tb.m_health = health; tb.m_logPrefab = logGo; tb.m_stubPrefab = stubGo;
        tb.m_hitEffect = Fx("vfx_SawDust", "sfx_tree_hit"); tb.m_destroyedEffect = Fx("vfx_tree_fall");
    }
    static Piece Building(string name, Vector3 size, string material, float health, WearNTear.MaterialType type, string place = "vfx_Place_wood")
    {
        var go = Static(name, size, material, "Custom/Piece", "piece"); var w = go.AddComponent<WearNTear>(); w.m_health = health;
        w.m_hitEffect = Fx("vfx_SawDust", "sfx_wood_hit"); w.m_destroyedEffect = Fx("vfx_RockDestroyed");
        var p = go.AddComponent<Piece>(); p.m_name = "$piece_" + name; p.m_placeEffect = Fx(place); return p;
    }
    static void World()
    {
        foreach (var n in new[] { "Rock_3", "Rock_4", "Rock_7", "Rock_7_meadows", "rock1_mountain", "rock2_mountain", "rock3_mountain", "rock4_coast", "rock2_heath", "HeathRockPillar", "rock_mistlands1", "caverock_ice_stalagmite" })
            Breakable(Static(n, n.Contains("7") || n.Contains("Pillar") ? new Vector3(4f, 3f, 4f) : new Vector3(2f, 1.5f, 2f), "rock_" + n.ToLowerInvariant()), n == "Rock_4" ? 50f : 200f, 0);
        Breakable(Static("MineRock_Obsidian", new Vector3(2f, 1.5f, 2f), "obsidian"), 100f, 2);
        var tin = Static("MineRock_Tin", new Vector3(2f, 1.5f, 2f), "rock_tin"); var mr = tin.AddComponent<MineRock>(); mr.m_health = 100f; mr.m_minToolTier = 1; mr.m_hitEffect = Fx("vfx_RockHit", "sfx_rock_hit"); mr.m_destroyedEffect = Fx("vfx_RockDestroyed");
        Tree("Beech1", 100f, "Beech_log", "Beech_Stub"); Tree("Pinetree_01", 100f, "PineTree_log", "Pinetree_01_Stub");
        Breakable(Static("Beech_small1", new Vector3(1f, 2f, 1f), "beech_leaf", "Custom/Vegetation"), 20f, 0, DestructibleType.Tree);
        Building("woodwall", new Vector3(2f, 2f, .2f), "wood_wall", 400f, WearNTear.MaterialType.Wood);
        Building("piece_table", new Vector3(1.5f, 1f, 1f), "wood_table", 400f, WearNTear.MaterialType.Wood);
        Building("crystal_wall_1x1", new Vector3(1f, 1f, .2f), "crystal_exterior_wall", 400f, WearNTear.MaterialType.Stone, "vfx_Place_crystal").GetComponent<WearNTear>().m_hitEffect = Fx("vfx_crystal_hit", "sfx_crystal_hit");
        Get("crystal_wall_1x1").GetComponent<WearNTear>().m_destroyedEffect = Fx("vfx_crystal_destroyed");
        foreach (var (n, size) in new[] { ("fire_pit", 1.2f), ("hearth", 2f), ("bonfire", 2.5f) })
        {
            var piece = Building(n, new Vector3(size, .4f, size), "stone_" + n, 600f, WearNTear.MaterialType.Stone, "vfx_Place_stone"); var fire = piece.gameObject.AddComponent<Fireplace>(); fire.m_name = "$piece_" + n;
            var on = Node(piece.gameObject, "_enabled"); Particles(on, "flames", "fire"); Glow(on, "light", new Color(1f, .6f, .2f)); fire.m_enabledObject = on;
        }
        Static("TarLiquid", new Vector3(6f, .3f, 6f), "tar", "Custom/Water", "Default");
        // A pond: a trigger box with a water volume whose surface is the object's own height.
        var pond = Static("Water", new Vector3(6f, .5f, 6f), "water", "Custom/Water", "Water"); pond.GetComponent<BoxCollider>().isTrigger = true;
        pond.AddComponent<WaterVolume>().m_size = new Vector3(6f, 3f, 6f);
        var crystal = Prefab("Pickable_MountainCaveCrystal", true, "piece"); crystal.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        var pick = crystal.AddComponent<Pickable>(); pick.m_itemPrefab = Get("Crystal"); pick.m_amount = 1;
        Model(crystal, "crystal", Box("cave_crystal", new Vector3(.6f, 1.6f, .6f), new Vector3(0, 1f, 0)), Mat("crystal_exterior", "Standard"), Mat("crystal_interior", "Standard"));
        crystal.AddComponent<LODGroup>(); Sound(crystal, "crystal_hum_01").m_playOnAwake = false;
        var incin = Static("incinerator", new Vector3(3f, 4f, 3f), "incinerator_stone", "Custom/Piece", "piece"); var inc = incin.AddComponent<Incinerator>(); inc.m_lightingAOEs = Get("lightningAOE");
        // The zones' vegetation (rocks, trees, bushes) and the creatures' spawn list, by biome: lists only, the stand-in world places none.
        foreach (var (n, biome) in new[] { ("Rock_3", B.Meadows), ("Rock_4", B.Meadows), ("Rock_7_meadows", B.Meadows), ("rock4_coast", B.Meadows), ("Beech1", B.Meadows), ("Beech_small1", B.Meadows),
            ("Rock_7", B.BlackForest), ("MineRock_Tin", B.BlackForest), ("Pinetree_01", B.BlackForest), ("rock1_mountain", B.Mountain), ("rock2_mountain", B.Mountain), ("rock3_mountain", B.Mountain),
            ("caverock_ice_stalagmite", B.Mountain), ("MineRock_Obsidian", B.Mountain), ("rock2_heath", B.Plains), ("HeathRockPillar", B.Plains), ("rock_mistlands1", B.Mistlands) })
            WorldPrefabs.Vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = n, m_prefab = Get(n), m_biome = biome, m_inForest = biome == B.BlackForest });
        var spawns = Node(Root, "SpawnSystemList").AddComponent<SpawnSystemList>();
        foreach (var (n, biome) in new[] { ("Greyling", B.Meadows), ("Greydwarf", B.BlackForest), ("Greydwarf_Elite", B.BlackForest), ("Greydwarf_Shaman", B.BlackForest), ("Greydwarf_Frozen", B.Mountain),
            ("Greydwarf_Shaman_Frozen", B.Mountain), ("StoneGolem", B.Mountain), ("Blob", B.Swamp), ("Abomination", B.Swamp), ("BlobTar", B.Plains), ("Serpent", B.Ocean) })
            spawns.m_spawners.Add(new SpawnSystem.SpawnData { m_name = n, m_prefab = Get(n), m_biome = biome });
    }

    // The Bonemass environment's rain (a particle prefab) and ambient loop, on the world's environment list.
    static void Environment()
    {
        var rain = Node("BonemassRain", null); var ps = Particles(rain, null, "swamp_rain"); var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(40f, 1f, 40f);
        var main = ps.main; main.startSpeed = 8f; var env = WorldPrefabs.Environments.FirstOrDefault(e => e.m_name == "Bonemass");
        if (env == null) WorldPrefabs.Environments.Add(env = new EnvSetup { m_name = "Bonemass", m_isWet = true, m_rainCloudAlpha = .8f });
        env.m_psystems = new[] { rain }; env.m_ambientLoop = Clip("swamp_ambient_loop", 4f); env.m_ambientVol = .4f;
    }
}
