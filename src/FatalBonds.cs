/*
 * Registers a craftable rune that links a hostile target and its nearby enemies into one group,
 * and shares part of any damage one member takes with all the others. Initialize binds the
 * settings, patches Character.ApplyDamage and defers item and status-effect creation until the
 * game's prefabs exist. A cast picks the target from the screen center, grows a chain of links
 * outward, and stamps every member with a FatalBondsStatus. That status writes the group, packed
 * node and expiry into the creature's ZDO. The damage postfix reads those ZDO values back to find
 * the receivers for each share.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test;

/// <summary>
/// Static entry point holding the rune's settings, shared state and debug counters; it runs on
/// every client, and each client keeps its own cooldown and counters.
/// </summary>
internal static class FatalBonds
{
    internal const string RuneName = "RenteNix_FatalBondsRune";
    internal const string StatusName = "RenteNix_FatalBonds";
    internal const string EchoName = "RenteNix_FatalBondsEcho";
    internal const string CastStage = "FatalBondsCast";
    internal const string JumpStage = "FatalBondsJump";
    internal const string MarkStage = "FatalBondsMark";
    internal const string EchoStage = "FatalBondsEcho";
    /// <summary>
    /// These ZDO keys are hashed once into GroupHash, UntilHash and NodeHash below, and every
    /// reader and writer of bond data uses those hashes.
    /// </summary>
    internal const string GroupKey = "AncientRunes.bonds.group";
    internal const string UntilKey = "AncientRunes.bonds.until";
    internal const string NodeKey = "AncientRunes.bonds.node";
    internal const string NativeSkull = "TrophySkeleton";
    internal const string NativeJumpFx = "fx_Lightning";
    internal static readonly int GroupHash = GroupKey.GetStableHashCode();
    internal static readonly int UntilHash = UntilKey.GetStableHashCode();
    internal static readonly int NodeHash = NodeKey.GetStableHashCode();
    internal static ConfigEntry<float> SharePercent;
    internal static ConfigEntry<float> JumpRange;
    internal static ConfigEntry<float> Range;
    internal static ConfigEntry<float> Duration;
    internal static ConfigEntry<float> Cost;
    internal static ConfigEntry<float> Cooldown;
    internal static ConfigEntry<int> MaxBonds;
    internal static ConfigEntry<bool> AffectBosses;
    internal static ConfigEntry<bool> RequireLineOfSight;
    /// <summary>
    /// Set only at the end of Register, so casting is refused until the item and status effects
    /// exist.
    /// </summary>
    internal static bool Ready;
    /// <summary>
    /// Time.time at which the next cast is allowed; it is reset to 0 whenever a different player
    /// casts.
    /// </summary>
    internal static float NextCast;
    /// <summary>
    /// Counters are only incremented for logging and checks; no code shown here reads them to make
    /// a decision.
    /// </summary>
    internal static int CastCount;
    internal static int Applications;
    internal static int Shares;
    internal static int CastVisuals;
    internal static int JumpVisuals;
    internal static int EchoVisuals;
    internal static float SharedTotal;
    internal static Sprite Icon;
    internal static GameObject JumpFx;
    /// <summary>
    /// When non-zero, NewGroup returns this fixed id instead of a random one.
    /// </summary>
    internal static int TestGroup;
    /// <summary>
    /// Group ids that this client has applied and drawn itself; DrawnLocally reads it and Clear
    /// empties it.
    /// </summary>
    private static readonly HashSet<int> drawn = [];
    private static Player lastCaster;
    /// <summary>
    /// When set, FindTarget skips the camera raycast and returns whatever this delegate picks.
    /// </summary>
    internal static Func<Player, Character> TestAim;

    /// <summary>
    /// The hash is computed again on every access rather than cached like the ZDO key hashes.
    /// </summary>
    internal static int StatusHash => StatusName.GetStableHashCode();
    internal static int EchoHash => EchoName.GetStableHashCode();

    /// <summary>
    /// Must run before the world loads so that Register can hook OnVanillaPrefabsAvailable;
    /// ApplyDamage gets both a prefix and a postfix, so the prefix can capture state before the
    /// damage lands.
    /// </summary>
    internal static void Initialize(Plugin p, Harmony h)
    {
        SharePercent = Bind(p, "SharePercent", 10f, 1f, 100f, "Porcentagem do dano que as outras criaturas conectadas sentem. 10 = um golpe de 100 causa 10 em cada uma das outras.");
        JumpRange = Bind(p, "JumpRange", 8f, 2f, 25f, "Distancia maxima em metros para a corrente saltar de uma criatura para outra.");
        Range = Bind(p, "Range", 30f, 5f, 60f, "Alcance da mira no primeiro alvo.");
        Duration = Bind(p, "Duration", 10f, 2f, 60f, "Duracao da conexao em segundos. Reconectar uma criatura renova a duracao.");
        Cost = Bind(p, "Stamina", 25f, 0f, 100f, "Custo de estamina, cobrado quando a corrente conecta.");
        Cooldown = Bind(p, "Cooldown", 20f, 0f, 600f, "Recarga em segundos, iniciada na conjuracao.");
        // The count includes the first target, so the minimum of 2 always allows at least one
        // jump.
        MaxBonds = p.Config.Bind("FatalBonds", "MaxBonds", 5, new ConfigDescription("Total de criaturas conectadas, contando o primeiro alvo (5 = o alvo + 4).", new AcceptableValueRange<int>(2, 12), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        AffectBosses = p.Config.Bind("FatalBonds", "AffectBosses", true, new ConfigDescription("Permite conectar chefes (o dano neles tambem e sentido pelos outros, e vice-versa).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        RequireLineOfSight = p.Config.Bind("FatalBonds", "RequireLineOfSight", true, new ConfigDescription("A corrente so salta entre criaturas sem parede ou terreno no meio.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        CommandManager.Instance.AddConsoleCommand(new Command());
        h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
            prefix: new HarmonyMethod(typeof(FatalBonds), nameof(BeforeDamage)),
            postfix: new HarmonyMethod(typeof(FatalBonds), nameof(AfterDamage)));
    }

    /// <summary>
    /// Every float setting shares the FatalBonds section, a clamped range and admin-only editing.
    /// </summary>
    private static ConfigEntry<float> Bind(Plugin p, string key, float value, float min, float max, string help)
    {
        return p.Config.Bind("FatalBonds", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Runs once, when the game's prefabs first become available, and unsubscribes itself at the
    /// end.
    /// </summary>
    private static void Register()
    {
        // Draws the 64x64 fallback icon pixel by pixel; each pixel gets the first matching color
        // in the chain below.
        Texture2D sheet = new(64, 64, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float radius = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32));
                // Maps the polar angle into one of ten equal sectors (2π divided by 0.2π) and
                // gives the position inside that sector from 0 to 1, so the ring repeats ten times
                // per turn.
                float angle = Mathf.Repeat(Mathf.Atan2(y - 32, x - 32) + Mathf.PI, Mathf.PI * .2f) / (Mathf.PI * .2f);
                // A pixel is ring only within 2.4 of radius 25.5, outside the 0.42–0.58 gap of its
                // sector, and, in the inner band within 1 of that radius, only at positions
                // 0.3–0.42 or 0.58–0.7, which leaves each segment hollow in the middle.
                bool chain = Mathf.Abs(radius - 25.5f) < 2.4f && angle is < .42f or > .58f &&
                    (Mathf.Abs(radius - 25.5f) >= 1f || angle is >= .3f and <= .7f);
                bool skull = Mathf.Pow((x - 32) / 12f, 2) + Mathf.Pow((y - 36) / 11f, 2) < 1;
                bool jaw = Mathf.Abs(x - 32) < 7 && y is > 21 and < 29;
                bool eyes = Mathf.Pow((x - 27) / 3.2f, 2) + Mathf.Pow((y - 35) / 3.6f, 2) < 1 ||
                    Mathf.Pow((x - 37) / 3.2f, 2) + Mathf.Pow((y - 35) / 3.6f, 2) < 1;
                bool nose = Mathf.Abs(x - 32) < 1.5f && y is > 28 and < 32;
                bool teeth = jaw && x % 3 == 0 && y > 23;
                // Priority order: beyond radius 29.5 transparent, then ring, then dark details,
                // then the pale ellipse and bar, otherwise a dark background.
                pixels[y * 64 + x] = radius > 29.5f ? Color.clear :
                    chain ? new Color(.72f, .62f, .82f) :
                    (eyes || nose || teeth) ? new Color(.25f, .05f, .08f) :
                    (skull || jaw) ? new Color(.92f, .88f, .8f) : new Color(.07f, .05f, .1f);
            }
        }
        sheet.SetPixels(pixels);
        sheet.Apply();
        Sprite generatedIcon = Sprite.Create(sheet, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        CustomItem rune = new(RuneName, "Stone", new ItemConfig { Name = "Runa de Fatal Bonds", Description = "Mire em um inimigo: uma corrente salta dele para os inimigos proximos e os prende num mesmo destino. Por alguns segundos, parte de todo dano que um deles sofre e sentida por todos os outros." });
        var shared = rune.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 1;
        shared.m_weight = .2f;
        shared.m_teleportable = true;
        shared.m_icons = [generatedIcon];
        // Failing registration aborts Register before Ready is set, so the rune can never be cast.
        if (!RuneRegistry.RegisterItem(rune)) throw new InvalidOperationException("Fatal Bonds registration failed");
        GameObject nativeIcon = PrefabManager.Instance.GetPrefab(NativeSkull);
        // Prefers the icon of the game's TrophySkeleton item and falls back to the generated
        // sprite when that prefab is missing.
        Icon = nativeIcon ? nativeIcon.GetComponent<ItemDrop>().m_itemData.GetIcon() : generatedIcon;
        var status = ScriptableObject.CreateInstance<FatalBondsStatus>();
        status.name = StatusName;
        status.m_name = "Fatal Bonds";
        status.m_tooltip = "Conectada: sente parte do dano das outras criaturas da mesma corrente.";
        status.m_icon = Icon;
        // This TTL only holds until the first use; Setup and ResetTime re-read Duration, so config
        // changes take effect on later bonds.
        status.m_ttl = Duration.Value;
        status.m_startEffects = new EffectList();
        status.m_stopEffects = new EffectList();
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false));
        // The echo marker is registered only so that its name hash exists; echo hits carry that
        // hash to tell themselves apart from normal damage.
        var echo = ScriptableObject.CreateInstance<FatalBondsEchoMarker>();
        echo.name = EchoName;
        echo.m_name = "Fatal Bonds";
        echo.m_startEffects = new EffectList();
        echo.m_stopEffects = new EffectList();
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(echo, false));
        JumpFx = PrefabManager.Instance.GetPrefab(NativeJumpFx);
        // If the lightning prefab is not available directly, this reads SEMan's private static
        // lightning effect hash by reflection and looks for a start-effect prefab with the same
        // name.
        if (!JumpFx)
        {
            int hash = (int)AccessTools.Field(typeof(SEMan), "s_statusEffectLightning").GetValue(null);
            StatusEffect se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(hash) : null;
            JumpFx = se?.m_startEffects?.m_effectPrefabs?.FirstOrDefault(e => e != null && e.m_prefab && e.m_prefab.name == NativeJumpFx)?.m_prefab;
        }
        Ready = true;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        Plugin.instance.InfoLog("RENTENIX_FATAL_BONDS_REGISTERED icon=" + (Icon ? Icon.name : "none") + " jumpFx=" + (JumpFx ? JumpFx.name : "missing"));
    }

    /// <summary>
    /// Network time in ticks, or 0 when there is no ZNet, which makes every stored expiry look like
    /// it lies in the future.
    /// </summary>
    internal static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0;
    /// <summary>
    /// Returns 0 for an invalid character, for missing data, for group 0, or once the stored expiry
    /// has passed, so an expired bond reads as unbonded even while its group id is still in the
    /// ZDO.
    /// </summary>
    internal static int Group(Character c)
    {
        if (!c) return 0;
        var data = NetworkMagic.Data(c);
        if (data == null) return 0;
        int g = data.GetInt(GroupHash);
        return g != 0 && data.GetLong(UntilHash) > Now ? g : 0;
    }
    internal static bool Bonded(Character c) => Group(c) != 0;
    internal static long Until(Character c)
    {
        var data = NetworkMagic.Data(c);
        return data != null ? data.GetLong(UntilHash) : 0;
    }
    /// <summary>
    /// Packs a link into one int: index 3 with parent 1 gives 3*16+1+1 = 50, and Unpack gives 50/16
    /// = 3 and 50%16-1 = 1. The first link (index 0, parent -1) packs to 0. Parents stay well below
    /// 15 because MaxBonds is at most 12.
    /// </summary>
    internal static int Pack(int index, int parent) => index * 16 + parent + 1;
    internal static void Unpack(int node, out int index, out int parent)
    {
        index = node / 16;
        parent = node % 16 - 1;
    }
    internal static int Node(Character c)
    {
        var data = NetworkMagic.Data(c);
        return data != null ? data.GetInt(NodeHash) : 0;
    }
    /// <summary>
    /// With a null caster the hostility check is skipped; FatalBondsStatus.CanAdd relies on this.
    /// Players, dead, tamed and AI-less characters are always rejected, and bosses are rejected
    /// when AffectBosses is off.
    /// </summary>
    internal static bool CanAffect(Player caster, Character c)
    {
        return c && c is not Player && !c.IsDead() && !c.IsTamed() && c.GetBaseAI() != null &&
            (AffectBosses.Value || !c.IsBoss()) && (caster == null || BaseAI.IsEnemy(caster, c));
    }
    /// <summary>
    /// With RequireLineOfSight off, every pair counts as clear.
    /// </summary>
    private static bool ClearPath(Vector3 a, Vector3 b) => !RequireLineOfSight.Value || !Physics.Linecast(a, b, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore);
    internal static void Apply(Character c, int group, int index, int parent)
    {
        // The group and packed node ride in the two level arguments; FatalBondsStatus.SetLevel
        // reads them back as itemLevel and skillLevel.
        c.GetSEMan().AddStatusEffect(StatusHash, true, group, Pack(index, parent));
        Applications++;
    }
    /// <summary>
    /// The random maximum is exclusive, so ids range from 1 to int.MaxValue-1 and never equal the 0
    /// that means unbonded.
    /// </summary>
    internal static int NewGroup() => TestGroup != 0 ? TestGroup : UnityEngine.Random.Range(1, int.MaxValue);
    /// <summary>
    /// Breadth-first growth: the cursor walks the chain in order, and each member adds its nearest
    /// untaken candidates that are within JumpRange and in clear sight, up to the slots left. With
    /// MaxBonds 5, if the first target reaches only 2 foes, the cursor moves on to those 2 to fill
    /// the last 2 slots. Each link's Parent is the index of the member it jumped from.
    /// </summary>
    internal static List<Link> SelectBonds(Player caster, Character first)
    {
        List<Link> chain = [new Link { Target = first, Parent = -1 }];
        HashSet<Character> taken = [first];
        // Candidates are collected once, with the first target and unaffectable characters
        // removed.
        var candidates = Character.GetAllCharacters().Where(c => c != first && CanAffect(caster, c)).ToList();
        for (int cursor = 0; cursor < chain.Count && chain.Count < MaxBonds.Value; cursor++)
        {
            Character from = chain[cursor].Target;
            Vector3 origin = from.GetCenterPoint();
            foreach (Character target in candidates
                .Where(c => !taken.Contains(c) && Vector3.Distance(origin, c.GetCenterPoint()) <= JumpRange.Value && ClearPath(origin, c.GetCenterPoint()))
                .OrderBy(c => (c.GetCenterPoint() - origin).sqrMagnitude)
                .Take(MaxBonds.Value - chain.Count)
                .ToList())
            {
                taken.Add(target);
                chain.Add(new Link { Target = target, Parent = cursor });
            }
        }
        return chain;
    }
    private static bool Local(Player p) { return p && p == Player.m_localPlayer && ZNet.instance && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene(); }
    /// <summary>
    /// Casts from the screen center and lets only the nearest non-caster hit decide. If that hit is
    /// terrain, a non-hostile creature, beyond Range from the eye, or blocked between the eye and
    /// the hit point, no target is found.
    /// </summary>
    internal static Character FindTarget(Player player)
    {
        if (TestAim != null) return TestAim(player);
        if (!Camera.main) return null;
        Ray ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f));
        // The ray is lengthened by the camera-to-eye distance, so Range ends up measured from the
        // player's eye and not from the camera.
        foreach (var hit in Physics.RaycastAll(ray, Range.Value + Vector3.Distance(ray.origin, player.GetEyePoint()), MagicSystem.CollisionMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            Character c = hit.collider.GetComponentInParent<Character>();
            if (c == player) continue;
            return CanAffect(player, c) && Vector3.Distance(player.GetEyePoint(), hit.point) <= Range.Value &&
                !Physics.Linecast(player.GetEyePoint(), hit.point, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore) ? c : null;
        }
        return null;
    }
    internal static bool TryCast(Player player)
    {
        if (!Local(player) || !Ready) return false;
        if (player.IsAttached() || player.InAttack() || player.IsStaggering() || player.IsDodgeInvincible()) return false;
        // Switching the local player resets the cooldown, since NextCast is shared by whichever
        // player casts.
        if (lastCaster != player) { lastCaster = player; NextCast = 0; }
        if (Time.time < NextCast) { MagicSystem.Say(player, "Fatal Bonds recarregando: " + (NextCast - Time.time).ToString("0.0") + "s"); return false; }
        Character first = FindTarget(player);
        if (!first) { MagicSystem.Say(player, "Mire em uma criatura hostil com caminho livre."); return false; }
        if (!player.HaveStamina(Cost.Value)) { MagicSystem.Say(player, "Estamina insuficiente para Fatal Bonds."); return false; }
        // Stamina is checked before casting but only charged afterwards, and the cooldown starts
        // on a successful cast even when only the first target is linked.
        int connected = Cast(player, first);
        player.UseStamina(Cost.Value);
        NextCast = Time.time + Cooldown.Value;
        CastCount++;
        // A count of 1 means the chain found nothing beyond the first target.
        MagicSystem.Say(player, connected == 1 ? "Fatal Bonds: nenhuma outra criatura ao alcance da corrente." : "Fatal Bonds: " + connected + " criaturas presas ao mesmo destino por " + Duration.Value.ToString("0.#") + "s.");
        return true;
    }
    internal static int Cast(Player caster, Character first)
    {
        var bonds = SelectBonds(caster, first);
        int group = NewGroup();
        // Applying in list order keeps each node's index equal to its position in bonds, which is
        // what the packed parent indices point to.
        for (int i = 0; i < bonds.Count; i++) Apply(bonds[i].Target, group, i, bonds[i].Parent);
        drawn.Add(group);
        PlayCast(caster, bonds);
        NetworkMagic.BondsCast(caster, first, group);
        Plugin.instance.InfoLog("FATAL_BONDS_CAST group=" + group + " targets=" + bonds.Count + " links=" + string.Join(",", bonds.Select((b, i) => i + "<" + b.Parent)));
        return bonds.Count;
    }
    /// <summary>
    /// The flag is captured before damage, so a hit that kills a bonded creature still shares its
    /// damage. It also skips all the work when no bonds are being tracked.
    /// </summary>
    private static void BeforeDamage(Character __instance, out bool __state) { __state = __instance && !__instance.IsDead() && BondTracker.Count > 0; }
    private static void AfterDamage(Character __instance, HitData hit, bool __state)
    {
        // Echo hits carry EchoHash and are skipped, which stops one share from setting off another
        // share in an endless loop; only owners that NetworkMagic.Owned accepts share damage.
        if (!__state || hit == null || __instance is Player || hit.m_statusEffectHash == EchoHash || !NetworkMagic.Owned(__instance)) return;
        int group = Group(__instance);
        if (group == 0) return;
        float total = hit.GetTotalDamage();
        if (total <= .1f) return;
        // A 100-damage hit at SharePercent 10 deals 10 to each other member. At that share, totals
        // below 0.5 fall under the 0.05 floor and are not shared.
        float amount = total * SharePercent.Value / 100;
        if (amount < .05f) return;
        List<Character> receivers = BondTracker.Members(group).Where(c => c != __instance).ToList();
        if (receivers.Count == 0) return;
        Character attacker = hit.GetAttacker();
        foreach (Character target in receivers)
        {
            // Each receiver takes the full amount; it is not split among them.
            target.Damage(EchoHit(target, amount, attacker, __instance.GetCenterPoint()));
            Shares++;
            SharedTotal += amount;
        }
        Vector3 from = __instance.GetCenterPoint();
        PlayEcho(__instance, receivers);
        if (Player.m_localPlayer) NetworkMagic.BondsEcho(Player.m_localPlayer, from, group);
    }
    /// <summary>
    /// Builds a plain damage hit with no push, no stagger, and no block or dodge, pointed from the
    /// source to the target, and falls back to straight up when the two are within 0.1 m.
    /// </summary>
    internal static HitData EchoHit(Character target, float amount, Character attacker, Vector3 from)
    {
        HitData hit = new();
        hit.m_damage.m_damage = amount;
        hit.m_point = target.GetCenterPoint();
        Vector3 direction = target.GetCenterPoint() - from;
        hit.m_dir = direction.sqrMagnitude > .01f ? direction.normalized : Vector3.up;
        hit.m_pushForce = 0;
        hit.m_staggerMultiplier = 0;
        hit.m_dodgeable = false;
        hit.m_blockable = false;
        hit.m_ranged = true;
        hit.m_statusEffectHash = EchoHash;
        if (attacker) hit.SetAttacker(attacker);
        return hit;
    }
    /// <summary>
    /// Draws the caster-to-first arc, then each link from its parent member, so the visuals follow
    /// the same tree that SelectBonds built; bonds always holds at least the first target.
    /// </summary>
    internal static void PlayCast(Player caster, List<Link> bonds)
    {
        if (!NetworkMagic.Graphics) return;
        CastVisuals++;
        BondBurst.Play(CastStage, caster.GetCenterPoint(), caster.transform);
        BondArc.Jump(caster, bonds[0].Target);
        JumpVisuals++;
        BondBurst.Play(JumpStage, bonds[0].Target.GetCenterPoint(), bonds[0].Target.transform);
        for (int i = 1; i < bonds.Count; i++)
        {
            BondArc.Jump(bonds[bonds[i].Parent].Target, bonds[i].Target);
            JumpVisuals++;
            BondBurst.Play(JumpStage, bonds[i].Target.GetCenterPoint(), bonds[i].Target.transform);
        }
    }
    /// <summary>
    /// Remote clients only learn the caster, first target and group, so they draw the opening arc,
    /// and only when the target is within Range+5 m of the caster.
    /// </summary>
    internal static void PlayCastRemote(Player caster, Character first, int group)
    {
        if (!NetworkMagic.Graphics || !caster) return;
        CastVisuals++;
        BondBurst.Play(CastStage, caster.GetCenterPoint(), caster.transform);
        if (first && Vector3.Distance(caster.transform.position, first.transform.position) <= Range.Value + 5) BondArc.Jump(caster, first);
    }
    internal static void PlayJumpSeen(Character parent, Character target)
    {
        if (!NetworkMagic.Graphics || !target) return;
        JumpVisuals++;
        if (parent) BondArc.Jump(parent, target);
        BondBurst.Play(JumpStage, target.GetCenterPoint(), target.transform);
    }
    internal static void PlayEcho(Character source, List<Character> receivers)
    {
        if (!NetworkMagic.Graphics) return;
        foreach (Character target in receivers)
        {
            if (!target) continue;
            EchoVisuals++;
            BondArc.Echo(source, target);
            BondBurst.Play(EchoStage, target.GetCenterPoint(), target.transform);
        }
    }
    /// <summary>
    /// A remote echo only carries its origin point, so the source is taken to be the group member
    /// nearest that point; nothing is drawn if that member is more than 4 m away or fewer than 2
    /// members are tracked.
    /// </summary>
    internal static void PlayEchoRemote(Vector3 from, int group)
    {
        if (!NetworkMagic.Graphics) return;
        var members = BondTracker.Members(group).ToList();
        if (members.Count < 2) return;
        Character source = members.OrderBy(c => (c.GetCenterPoint() - from).sqrMagnitude).First();
        if (Vector3.Distance(source.GetCenterPoint(), from) > 4) return;
        PlayEcho(source, members.Where(c => c != source).ToList());
    }
    internal static bool DrawnLocally(int group) { return drawn.Contains(group); }
    internal static void Tick() { BondTracker.Tick(); }
    internal static void Clear() { BondTracker.Clear(); drawn.Clear(); }
    /// <summary>
    /// Clones the prefab's item data and re-links the drop prefab; returns null and informs the
    /// player when the inventory is full.
    /// </summary>
    internal static ItemDrop.ItemData Give(Player player)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!player.GetInventory().AddItem(item)) { MagicSystem.Say(player, "Inventario cheio."); return null; }
        return item;
    }
    private sealed class Command : ConsoleCommand
    {
        public override string Name => "rentenix_bonds";
        public override string Help => "Entrega a runa Fatal Bonds.";
        public override void Run(string[] args) { if (Player.m_localPlayer && ZNet.instance && FatalBonds.Give(Player.m_localPlayer) != null) MagicSystem.Say(Player.m_localPlayer, "Runa de Fatal Bonds recebida. Arraste para a hotbar."); }
    }
    internal struct Link { internal Character Target; internal int Parent; }
}
/// <summary>
/// Status carried by every bonded creature; the owning client mirrors its group, node and expiry
/// into the ZDO so that other code can read the bond.
/// </summary>
public sealed class FatalBondsStatus : StatusEffect
{
    private ZNetView view;
    private int group;
    public override bool CanAdd(Character character) => FatalBonds.CanAffect(null, character) && base.CanAdd(character);
    public override void Setup(Character character)
    {
        // TTL is set before base.Setup so that the effect starts with the current Duration.
        m_ttl = FatalBonds.Duration.Value;
        base.Setup(character);
        view = character ? character.GetComponent<ZNetView>() : null;
    }
    public override void ResetTime() { m_ttl = FatalBonds.Duration.Value; base.ResetTime(); }
    public override void SetLevel(int itemLevel, float skillLevel)
    {
        base.SetLevel(itemLevel, skillLevel);
        // Only the owner of a valid view writes ZDO data, and a zero level is ignored because 0
        // means no group.
        if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance || itemLevel == 0) return;
        group = itemLevel;
        ZDO data = view.GetZDO();
        data.Set(FatalBonds.GroupHash, group);
        data.Set(FatalBonds.NodeHash, Mathf.RoundToInt(skillLevel));
        // The expiry is the remaining lifetime in ticks: with a TTL of 10 and elapsed time 0, it
        // is Now plus 100,000,000.
        data.Set(FatalBonds.UntilHash, FatalBonds.Now + (long)((m_ttl - m_time) * TimeSpan.TicksPerSecond));
        if (m_character) BondTracker.Register(m_character);
        Plugin.instance.InfoLog("FATAL_BONDS_APPLIED target=" + (m_character ? m_character.name : "?") + " group=" + group + " node=" + Mathf.RoundToInt(skillLevel) + " seconds=" + m_ttl);
    }
    public override void Stop()
    {
        base.Stop();
        // The bond ends early only while the ZDO still holds this effect's group and a future
        // expiry, so a newer bond with a different group is not cut short.
        if (view && view.IsValid() && view.IsOwner() && view.GetZDO().GetInt(FatalBonds.GroupHash) == group && FatalBonds.Until(m_character) > FatalBonds.Now)
            view.GetZDO().Set(FatalBonds.UntilHash, FatalBonds.Now);
    }
}
public sealed class FatalBondsEchoMarker : StatusEffect
{
    /// <summary>
    /// Never attachable to a character; its hash only marks echo hits.
    /// </summary>
    public override bool CanAdd(Character character) => false;
}
