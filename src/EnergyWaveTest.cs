/*
 * Runs the Energy Wave rune through a scripted session in a live game and turns each expectation
 * into a pass log line or a thrown exception. Run first waits for the player to be idle and calls
 * Inspect, which writes a markdown report of the native beam prefabs. It then pins the spell's
 * config entries, builds a floating deck, spawns dummies, rocks and a wall, and steps through
 * casts using yield-based waits. Helpers such as Place, Kill, Center and FireAfterResistance
 * supply positions and expected numbers to the checks. A failed Check ends the coroutine, and the
 * finally block in Run restores the changed config values, removes spawned objects and returns the
 * player to the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNix.Test;

// In-game checks for the Energy Wave beam-channel rune.
internal static class EnergyWaveTest
{
    /// <summary>
    /// Reflected handle to Player.SetControls, used by Push. The argument array passed to Invoke
    /// must match that method's parameter list in count and types, or the call throws.
    /// </summary>
    private static readonly System.Reflection.MethodInfo setControls = AccessTools.Method(typeof(Player), "SetControls");
    /// <summary>
    /// Field accessor for the character's move direction. It is read after the rooted phase to show
    /// the requested movement was zeroed, not just that the player stood still.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Vector3> moveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

    /// <summary>
    /// A passing check only logs, while a failing one throws, so the first failure ends Run and
    /// jumps to its finally block. The ENERGY_WAVE_PASS and ENERGY_WAVE_FAIL prefixes mark the
    /// outcome in the log.
    /// </summary>
    private static void Check(bool ok, string what)
    {
        if (!ok) throw new Exception("ENERGY_WAVE_FAIL " + what);
        Plugin.instance.InfoLog("ENERGY_WAVE_PASS " + what);
    }

    /// <summary>
    /// Lists each component type once across the object and its inactive children. Transform is
    /// dropped, and the implicit bool test skips null entries such as missing scripts.
    /// </summary>
    private static string Comps(GameObject go) => string.Join(", ",
        go.GetComponentsInChildren<Component>(true).Where(c => c && !(c is Transform)).Select(c => c.GetType().Name).Distinct());

    /// <summary>
    /// Renders the hierarchy depth-first with two spaces of indent per level, showing each node's
    /// components and local transform. Inactive objects get a suffix, so the report shows parts
    /// that are disabled in the prefab.
    /// </summary>
    private static string Tree(Transform t, int depth = 0)
    {
        var line = new string(' ', depth * 2) + "- " + t.name + " [" +
            string.Join(",", t.GetComponents<Component>().Where(c => c && !(c is Transform)).Select(c => c.GetType().Name)) + "]"
            + " pos=" + t.localPosition.ToString("0.00") + " rot=" + t.localEulerAngles.ToString("0") + " scale=" + t.localScale.ToString("0.00")
            + (t.gameObject.activeSelf ? "" : " (inativo)");
        // The recursion has no depth limit; it follows the prefab's actual children.
        foreach (Transform child in t) line += "\n" + Tree(child, depth + 1);
        return line;
    }

    /// <summary>
    /// Appends one markdown section for a prefab: a heading, a component summary and a hierarchy
    /// block. Detail lines follow for whichever of projectile, area damage, renderers, lights,
    /// timed destruction, sound and particles are present. A missing prefab still gets its heading
    /// plus a not-found note, so the report keeps every requested name.
    /// </summary>
    private static void Prefab(List<string> lines, string name)
    {
        var go = PrefabManager.Instance.GetPrefab(name);
        lines.Add("## `" + name + "`");
        lines.Add("");
        // The early return keeps the rest of the method from touching a null object.
        if (!go) { lines.Add("Não encontrado."); lines.Add(""); return; }
        lines.Add("Componentes: " + Comps(go));
        lines.Add("");
        lines.Add("```");
        lines.Add(Tree(go.transform));
        lines.Add("```");
        lines.Add("");
        // Projectile is looked for only on the root, while Aoe, renderers, lights, sound and
        // particles are also searched through children.
        var proj = go.GetComponent<Projectile>();
        if (proj)
        {
            lines.Add("- Projectile: " + IceBreathTest.Simple(proj).Replace("m_", ""));
            lines.Add("  - dano: " + IceBreathTest.Simple(proj.m_damage).Replace("m_", ""));
            lines.Add("  - hitEffects: " + IceBreathTest.Effects(proj.m_hitEffects));
            lines.Add("  - hitWaterEffects: " + IceBreathTest.Effects(proj.m_hitWaterEffects));
            lines.Add("  - spawnOnHit: " + (proj.m_spawnOnHit ? proj.m_spawnOnHit.name : "—"));
        }
        // Passing true includes inactive children, which matches how Comps and Tree see the
        // prefab.
        var aoe = go.GetComponentInChildren<Aoe>(true);
        if (aoe)
        {
            lines.Add("- Aoe: " + IceBreathTest.Simple(aoe).Replace("m_", ""));
            lines.Add("  - dano: " + IceBreathTest.Simple(aoe.m_damage).Replace("m_", ""));
            lines.Add("  - hitEffects: " + IceBreathTest.Effects(aoe.m_hitEffects));
        }
        foreach (var lr in go.GetComponentsInChildren<LineRenderer>(true))
            lines.Add("- LineRenderer " + lr.name + ": pontos=" + lr.positionCount + " largura=" + lr.startWidth + "–" + lr.endWidth +
                " worldSpace=" + lr.useWorldSpace + " mat=" + (lr.sharedMaterial ? lr.sharedMaterial.name + "(" + lr.sharedMaterial.shader.name + ")" : "—") + " cor=" + lr.startColor);
        foreach (var tr in go.GetComponentsInChildren<TrailRenderer>(true))
            lines.Add("- TrailRenderer " + tr.name + ": time=" + tr.time + " largura=" + tr.startWidth + "–" + tr.endWidth + " mat=" + (tr.sharedMaterial ? tr.sharedMaterial.name : "—"));
        foreach (var lh in go.GetComponentsInChildren<Light>(true))
            lines.Add("- Light " + lh.name + ": " + lh.type + " range=" + lh.range + " intensity=" + lh.intensity + " cor=" + lh.color);
        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            lines.Add("- MeshRenderer " + mr.name + ": mats=" + string.Join("/", mr.sharedMaterials.Where(m => m).Select(m => m.name + "(" + m.shader.name + ")")) +
                " mesh=" + (mr.GetComponent<MeshFilter>()?.sharedMesh ? mr.GetComponent<MeshFilter>().sharedMesh.name : "—"));
        var timed = go.GetComponent<TimedDestruction>();
        if (timed) lines.Add("- TimedDestruction " + timed.m_timeout + " s");
        // The sound line takes its loop flag from the first AudioSource found in children and
        // pairs it with the first ZSFX.
        var sfx = go.GetComponentInChildren<ZSFX>(true);
        var sfxAudio = go.GetComponentInChildren<AudioSource>(true);
        if (sfx) lines.Add("- Som: " + string.Join(", ", sfx.m_audioClips.Where(c => c).Select(c => c.name + " (" + c.length.ToString("0.00") + " s)")) +
            " loop=" + (sfxAudio && sfxAudio.loop) + " vol=" + sfx.m_minVol + "–" + sfx.m_maxVol);
        // The particle table header is written only when at least one particle system exists;
        // IceBreathTest.Particles supplies its rows.
        if (go.GetComponentInChildren<ParticleSystem>(true))
        {
            lines.Add("");
            lines.Add("| Sistema | rot / escala local | simulação / escala | loop | vida / velocidade (alcance) | forma | emissão | material |");
            lines.Add("|---|---|---|---|---|---|---|---|");
            lines.Add(IceBreathTest.Particles(go));
        }
        lines.Add("");
    }

    // Writes a report of the native pieces the laser is built from: the Yagluth prefab, his default attacks and
    // every effect prefab they reach (projectile spawn-on-hit included), the fire/electricity status effects,
    // and the rocks the beam can break.
    internal static void Inspect()
    {
        // The report opens with a title and a line stamped with the running game's version string.
        // Everything after it is built up in order and written once at the end.
        var lines = new List<string>
        {
            "# Energy Wave — inspeção do laser nativo do Yagluth", "",
            "Gerado por `Start-Lab.ps1 -EnergyWaveTest` na cópia do lab (Valheim " + Version.GetVersionString() + "). Somente leitura.", ""
        };
        // GoblinKing is looked up as a Humanoid. If the prefab or the component is missing, the
        // boss part of the report is only the heading and the crawl below starts empty.
        var king = PrefabManager.Instance.GetPrefab("GoblinKing");
        var character = king ? king.GetComponent<Humanoid>() : null;
        lines.Add("## Yagluth (prefab `GoblinKing`)");
        lines.Add("");
        // seeds collects the starting prefab names taken from the attacks. seen records names
        // already written, so the crawl and the later name search skip them.
        var seeds = new HashSet<string>();
        var seen = new HashSet<string>();
        if (character)
        {
            lines.Add("- Nome " + character.m_name + ", vida " + character.m_health + ", escala " + king.transform.localScale);
            // Finds the first transform named BeamRoot anywhere under the boss, inactive ones
            // included.
            var beamRoot = king.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "BeamRoot");
            if (beamRoot)
            {
                var chain = new List<string>();
                // Walks up from BeamRoot to just below the root, inserting each name at the front,
                // so the path reads from the root side. For example, BeamRoot under Hand under
                // Spine gives Spine/Hand/BeamRoot.
                for (var t = beamRoot; t && t != king.transform; t = t.parent) chain.Insert(0, t.name);
                lines.Add("- Origem do laser `BeamRoot`: " + string.Join("/", chain) + " local=" + beamRoot.localPosition.ToString("0.00"));
            }
            // m_defaultItems is read by reflection. A null or non-array value becomes an empty
            // array, so the loop does nothing.
            var items = AccessTools.Field(typeof(Humanoid), "m_defaultItems").GetValue(character) as GameObject[] ?? new GameObject[0];
            foreach (var item in items.Where(i => i))
            {
                // Each default item is expected to carry an ItemDrop. Its shared data holds both
                // the attack settings and the item-level effect lists listed below.
                var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                var attack = shared.m_attack;
                lines.Add(""); lines.Add("### " + item.name); lines.Add("");
                lines.Add("- Tipo " + attack.m_attackType + ", animação `" + attack.m_attackAnimation + "`, alcance IA " + shared.m_aiAttackRange +
                    " (mín " + shared.m_aiAttackRangeMin + "), intervalo IA " + shared.m_aiAttackInterval + ", ângulo IA " + shared.m_aiAttackMaxAngle);
                lines.Add("- Attack: " + IceBreathTest.Simple(attack).Replace("m_", ""));
                lines.Add("- Dano do item: " + IceBreathTest.Simple(shared.m_damages).Replace("m_", ""));
                lines.Add("- Status do ataque: " + (shared.m_attackStatusEffect ? shared.m_attackStatusEffect.name : "—"));
                lines.Add("- startEffect: " + IceBreathTest.Effects(attack.m_startEffect));
                lines.Add("- triggerEffect: " + IceBreathTest.Effects(attack.m_triggerEffect));
                lines.Add("- trailStartEffect: " + IceBreathTest.Effects(attack.m_trailStartEffect));
                lines.Add("- burstEffect: " + IceBreathTest.Effects(attack.m_burstEffect));
                lines.Add("- hitEffect: " + IceBreathTest.Effects(attack.m_hitEffect));
                lines.Add("- Efeitos do item (start/hit/trigger/trail): " + IceBreathTest.Effects(shared.m_startEffect) + " | " + IceBreathTest.Effects(shared.m_hitEffect) +
                    " | " + IceBreathTest.Effects(shared.m_triggerEffect) + " | " + IceBreathTest.Effects(shared.m_trailStartEffect));
                // The attack projectile and every effect prefab from the nine effect lists seed
                // the crawl. The HashSet drops names that appear in several lists.
                if (attack.m_attackProjectile) seeds.Add(attack.m_attackProjectile.name);
                // Null lists and entries without a prefab are skipped.
                foreach (var effects in new[] { attack.m_startEffect, attack.m_triggerEffect, attack.m_trailStartEffect, attack.m_burstEffect, attack.m_hitEffect,
                    shared.m_startEffect, shared.m_hitEffect, shared.m_triggerEffect, shared.m_trailStartEffect })
                    foreach (var data in effects?.m_effectPrefabs ?? new EffectList.EffectData[0])
                        if (data != null && data.m_prefab) seeds.Add(data.m_prefab.name);
            }
        }
        lines.Add("");
        // Breadth-first crawl: each dequeued prefab is written once, then its projectile
        // spawn-on-hit, projectile hit effects and area hit effects are enqueued. This follows
        // chains such as a bolt that spawns an explosion that spawns further effects, all the way
        // to the end.
        var pending = new Queue<string>(seeds);
        while (pending.Count > 0)
        {
            var name = pending.Dequeue();
            // HashSet.Add returns false for a name already handled, which also stops cycles where
            // two prefabs reference each other.
            if (!seen.Add(name)) continue;
            // A name that no longer resolves still gets a not-found section from Prefab, and the
            // null checks below keep the crawl going.
            var go = PrefabManager.Instance.GetPrefab(name);
            Prefab(lines, name);
            var proj = go ? go.GetComponent<Projectile>() : null;
            if (proj)
            {
                if (proj.m_spawnOnHit) pending.Enqueue(proj.m_spawnOnHit.name);
                foreach (var data in proj.m_hitEffects?.m_effectPrefabs ?? new EffectList.EffectData[0])
                    if (data != null && data.m_prefab) pending.Enqueue(data.m_prefab.name);
            }
            var aoe = go ? go.GetComponentInChildren<Aoe>(true) : null;
            if (aoe)
                foreach (var data in aoe.m_hitEffects?.m_effectPrefabs ?? new EffectList.EffectData[0])
                    if (data != null && data.m_prefab) pending.Enqueue(data.m_prefab.name);
        }
        lines.Add("## Outros prefabs com beam/goblinking no nome");
        lines.Add("");
        // Merges the networked and non-networked prefab lists by name. On a clash the networked
        // one wins because it is added first.
        var all = new Dictionary<string, GameObject>();
        foreach (var go in ZNetScene.instance.m_prefabs) if (go && !all.ContainsKey(go.name)) all[go.name] = go;
        foreach (var go in ZNetScene.instance.m_nonNetViewPrefabs) if (go && !all.ContainsKey(go.name)) all[go.name] = go;
        foreach (var kv in all.OrderBy(k => k.Key))
        {
            var n = kv.Key.ToLowerInvariant();
            // Prefabs whose names contain any of the five keywords, and that the crawl has not
            // already written, get a one-line component summary in name order.
            if (n.Contains("beam") || n.Contains("goblinking") || n.Contains("lightning") || n.Contains("burning") || n.Contains("shock"))
                if (!seen.Contains(kv.Key)) lines.Add("- " + kv.Key + ": " + Comps(kv.Value));
        }
        lines.Add("");
        lines.Add("## Status nativos (fogo/eletricidade)");
        lines.Add("");
        // Status effects qualify by substring match on their lowercased asset name. A status that
        // matches several keywords is still listed only once.
        foreach (var status in ObjectDB.instance.m_StatusEffects.Where(s => s && new[] { "burn", "fire", "lightning", "shock", "spark" }.Any(w => s.name.ToLowerInvariant().Contains(w))))
        {
            var burning = status as SE_Burning;
            lines.Add("- " + status.name + " (" + status.GetType().Name + ") nome=" + status.m_name + " ttl=" + status.m_ttl + " icon=" + (status.m_icon ? status.m_icon.name : "—") +
                (burning ? " damageInterval=" + burning.m_damageInterval + " tick=" + IceBreathTest.Effects(burning.m_tickEffect) : "") +
                " start=" + IceBreathTest.Effects(status.m_startEffects));
            // Start-effect prefabs not yet written are marked as seen and queued with an SE:
            // prefix. The prefix keeps them apart from the attack names already in the same set.
            foreach (var data in status.m_startEffects?.m_effectPrefabs ?? new EffectList.EffectData[0])
                if (data != null && data.m_prefab && seen.Add(data.m_prefab.name)) seeds.Add("SE:" + data.m_prefab.name);
        }
        lines.Add("");
        // ToList takes a snapshot of the prefixed names before their sections are written. The
        // three-character prefix is cut off to get the prefab name back.
        foreach (var name in seeds.Where(x => x.StartsWith("SE:")).Select(x => x.Substring(3)).ToList()) Prefab(lines, name);
        lines.Add("## Pedras e obstáculos (amostra de ferramentas)");
        lines.Add("");
        foreach (var kv in all.OrderBy(k => k.Key))
        {
            var go = kv.Value;
            var rock = go.GetComponent<MineRock>();
            var rock5 = go.GetComponent<MineRock5>();
            var destructible = go.GetComponent<Destructible>();
            // && binds tighter than ||. MineRock and MineRock5 objects are therefore always
            // listed, while a Destructible is listed only when its name contains rock; a
            // Destructible named after a tree with no rock component is left out.
            if (rock || rock5 || destructible && kv.Key.ToLowerInvariant().Contains("rock"))
                lines.Add("- " + kv.Key + ": " + (rock ? "MineRock tier=" + rock.m_minToolTier + " hp=" + rock.m_health : "") +
                    (rock5 ? "MineRock5 tier=" + rock5.m_minToolTier + " hp=" + rock5.m_health : "") +
                    (destructible ? " Destructible tier=" + destructible.m_minToolTier + " hp=" + destructible.m_health + " type=" + destructible.m_destructibleType : ""));
        }
        // The report goes to an evidence folder beside the parent of the directory holding the lab
        // override path. File.WriteAllLines throws if that folder does not exist, which ends Run
        // before any spell check.
        var path = Path.Combine(Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "..", "evidence", "energy-wave-native-inspection.md");
        File.WriteAllLines(path, lines);
        Plugin.instance.InfoLog("ENERGY_WAVE_INSPECTION " + Path.GetFullPath(path));
    }

    /// <summary>
    /// Yields once per frame until the condition holds or the time budget runs out. It does not say
    /// which of the two happened, so callers repeat the condition in a Check afterward.
    /// </summary>
    private static IEnumerator WaitFor(Func<bool> done, float seconds)
    {
        var end = Time.time + seconds;
        while (!done() && Time.time < end) yield return null;
    }

    /// <summary>
    /// While the server counts zero players, adds one fixed timestep to the network time per
    /// physics step. It stops once a player is counted or the network object is gone. Checks such
    /// as the ZDO until timestamp compare against this time.
    /// </summary>
    private static IEnumerator DriveClock()
    {
        // Traverse gives writable access to the private m_netTime field, so the loop can advance
        // it in place.
        var clock = Traverse.Create(ZNet.instance).Field<double>("m_netTime");
        while (ZNet.instance && ZNet.instance.GetNrOfPlayers() == 0)
        {
            yield return new WaitForFixedUpdate();
            clock.Value += Time.fixedDeltaTime;
        }
    }

    /// <summary>
    /// Waits a fixed number of rendered frames. It is used where an object or status needs a frame
    /// or two to settle, rather than a fixed time.
    /// </summary>
    private static IEnumerator Frames(int n) { for (var i = 0; i < n; i++) yield return null; }

    /// <summary>
    /// Looks for the game's own Lightning status by its stable hash; the beam is expected to apply
    /// it alongside the mod's burn.
    /// </summary>
    private static bool Shocked(Character c) => c && c.GetSEMan().HaveStatusEffect("Lightning".GetStableHashCode());

    /// <summary>
    /// Returns the mod's burn status on the character, or null when the character is null, the
    /// status is absent, or the status with that hash is of another type.
    /// </summary>
    private static EnergyWaveBurnStatus Burn(Character c)
    {
        return c ? c.GetSEMan().GetStatusEffect(EnergyWave.BurnHash) as EnergyWaveBurnStatus : null;
    }

    /// <summary>
    /// Moves both the transform and the rigidbody and clears velocity. This way the physics step
    /// neither snaps the player back nor carries old momentum into the rooted-movement check.
    /// </summary>
    private static void Place(Player p, Vector3 at)
    {
        p.transform.position = at;
        var body = p.GetComponent<Rigidbody>();
        if (body)
        {
            body.position = at;
            body.linearVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Feeds one frame of input through SetControls with a forward move and several flags set. The
    /// positional booleans map to that method's parameters in order; Run calls this every frame of
    /// the rooted phase.
    /// </summary>
    private static void Push(Player p)
    {
        setControls.Invoke(p, new object[] { Vector3.forward, true, true, true, true, false, false, true, false, true, false, true });
    }

    /// <summary>
    /// Plain Instantiate of a registered prefab. It returns null when the name is unknown, so
    /// callers check the result before using it.
    /// </summary>
    private static GameObject SpawnNative(string prefab, Vector3 at)
    {
        var go = PrefabManager.Instance.GetPrefab(prefab);
        return go ? UnityEngine.Object.Instantiate(go, at, Quaternion.identity) : null;
    }

    /// <summary>
    /// Networked objects are destroyed through ZNetScene after taking ownership. Objects without a
    /// valid view fall back to a plain Destroy, and null or already destroyed input is ignored.
    /// </summary>
    private static void Kill(GameObject go)
    {
        if (!go) return;
        var view = go.GetComponent<ZNetView>();
        if (view && view.IsValid() && ZNetScene.instance) { view.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
        else UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Aim point for rocks: the combined bounds of all enabled, solid colliders, so the beam is
    /// aimed at the body rather than at the object's pivot. With no such collider it falls back to
    /// the object's position.
    /// </summary>
    private static Vector3 Center(GameObject go)
    {
        var colliders = go.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
        if (colliders.Length == 0) return go.transform.position;
        var bounds = colliders[0].bounds;
        foreach (var c in colliders) bounds.Encapsulate(c.bounds);
        return bounds.center;
    }

    /// <summary>
    /// Expected burn damage per stack. A hit carrying only fire damage is run through the target's
    /// damage modifiers and its total is read back. If this returns 2 for FirePerStack 2, a tick at
    /// 3 stacks is expected to deal 6.
    /// </summary>
    private static float FireAfterResistance(Character c, float raw)
    {
        var hit = new HitData();
        hit.m_damage.m_fire = raw;
        hit.ApplyResistance(c.GetDamageModifiers(), out _);
        return hit.GetTotalDamage();
    }

    /// <summary>
    /// Order matters: later checks reuse the burn object, targets and config values set up by
    /// earlier steps, so steps cannot be reordered or skipped one by one. Every waiting step
    /// yields, so the method must run as a coroutine.
    /// </summary>
    internal static IEnumerator Run(Player p)
    {
        // Waits up to 10 seconds for attack, attachment, cutscene and teleport to end; after that
        // the test proceeds regardless.
        var settle = Time.time + 10f;
        while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < settle) yield return null;
        Inspect();
        Check(true, "native inspection written");
        // Starts the clock driver only when the server counts no players. The driver runs as a
        // separate coroutine alongside this one.
        if (ZNet.instance && ZNet.instance.GetNrOfPlayers() == 0)
        {
            Plugin.instance.InfoLog("ENERGY_WAVE_CLOCK server counts 0 players; test drives the network clock");
            Plugin.instance.StartCoroutine(DriveClock());
        }
        Check(EnergyWave.Ready, "registered");
        var prefab = PrefabManager.Instance.GetPrefab("RenteNix_EnergyWaveRune");
        // The hotbar and rune bag gates are asked about this rune's item data.
        var item = prefab.GetComponent<ItemDrop>().m_itemData;
        Check(RuneHotbar.Supported(item) && RuneBag.Accepts(item), "hotbar and rune bag support");
        string alias;
        // The lab bench maps the short alias wave to the rune prefab name.
        Check(LabBench.Runes.TryGetValue("wave", out alias) && alias == "RenteNix_EnergyWaveRune", "bench alias 'wave'");
        var burnStatus = ObjectDB.instance.GetStatusEffect(EnergyWave.BurnHash);
        var burning = ObjectDB.instance.GetStatusEffect("Burning".GetStableHashCode());
        // The custom burn status must reuse the exact icon sprite of the native Burning status,
        // compared by reference.
        Check(burnStatus is EnergyWaveBurnStatus && burnStatus.m_icon && burning && burnStatus.m_icon == burning.m_icon,
            "energy burn status registered with the native Burning icon");
        Check(EnergyWave.BoltPrefab && EnergyWave.HitPrefab && EnergyWave.LoopSfxPrefab && EnergyWave.BurnFxPrefab,
            "native Yagluth beam bolt, hit, loop sound and burning fx resolved");
        // Each entry compares a config default to its expected value. The casts unbox the stored
        // default and must match the entry's declared type. BreakBuildings passes when its default
        // is false.
        var defaults = new Dictionary<string, bool>
        {
            { "Range", (float)EnergyWave.Range.DefaultValue == 30f },
            { "BeamWidth", (float)EnergyWave.BeamWidth.DefaultValue == 1f },
            { "TickInterval", (float)EnergyWave.TickInterval.DefaultValue == 0.25f },
            { "Lightning", (float)EnergyWave.LightningDamagePerSecond.DefaultValue == 16f },
            { "FirePerStack", (float)EnergyWave.FirePerStack.DefaultValue == 2f },
            { "StackSeconds", (float)EnergyWave.StackSeconds.DefaultValue == 1f },
            { "MaxStacks", (int)EnergyWave.MaxStacks.DefaultValue == 10 },
            { "BurnInterval", (float)EnergyWave.BurnInterval.DefaultValue == 1f },
            { "BurnLinger", (float)EnergyWave.BurnLinger.DefaultValue == 4f },
            { "Obstacle", (float)EnergyWave.ObstacleDamagePerSecond.DefaultValue == 80f },
            { "ToolTier", (int)EnergyWave.ToolTier.DefaultValue == 4 },
            { "BreakBuildings", !(bool)EnergyWave.BreakBuildings.DefaultValue },
            { "Stamina", (float)EnergyWave.Stamina.DefaultValue == 10f },
            { "StaminaPerSecond", (float)EnergyWave.StaminaPerSecond.DefaultValue == 15f },
            { "MaxDuration", (float)EnergyWave.MaxDuration.DefaultValue == 5f },
            { "Cooldown", (float)EnergyWave.Cooldown.DefaultValue == 10f }
        };
        // The message lists only the failing keys. On a pass the parentheses are empty; on a
        // failure they name the wrong defaults.
        Check(defaults.Values.All(v => v), "F1 defaults (" + string.Join(",", defaults.Where(kv => !kv.Value).Select(kv => kv.Key)) + ")");
        // Plays each effect stage once at the player. With graphics on, Play must report success
        // exactly when a custom preset exists for that stage; headless, the check always passes.
        foreach (var stage in new[] { "EnergyWaveStart", "EnergyWaveBeam", "EnergyWaveImpact", "EnergyWaveShock", "EnergyWaveBurn" })
        {
            var custom = PresetVfx.CombustionPreset.HasCustom(stage);
            var ok = PresetVfx.CombustionPreset.Play(p.transform.position, stage);
            Check(!NetworkMagic.Graphics || ok == custom, "effect stage accepted with " + (custom ? "the user's custom preset " : "default ") + stage);
        }
        // Worked against the current config, with StackSeconds 1 and MaxStacks 10: exposure of 0
        // or 0.99 s gives 1 stack, 1.0 s gives 2, 2.5 s gives 3, and 100 s is capped at 10. That
        // is one stack at zero plus one per full second.
        Check(EnergyWave.Stacks(0f) == 1 && EnergyWave.Stacks(0.99f) == 1 && EnergyWave.Stacks(1.0f) == 2 &&
              EnergyWave.Stacks(2.5f) == 3 && EnergyWave.Stacks(100f) == 10, "stacks grow 1 per second of exposure up to MaxStacks");

        // Pins every setting to the values the later numbers assume, such as a start cost of 10
        // stamina, a 10 s cooldown and a 4 s linger. The finally block restores only the entries
        // the test changes later.
        EnergyWave.Range.Value = 30f;
        EnergyWave.BeamWidth.Value = 1f;
        EnergyWave.TickInterval.Value = 0.25f;
        EnergyWave.LightningDamagePerSecond.Value = 16f;
        EnergyWave.FirePerStack.Value = 2f;
        EnergyWave.StackSeconds.Value = 1f;
        EnergyWave.MaxStacks.Value = 10;
        EnergyWave.BurnInterval.Value = 1f;
        EnergyWave.BurnLinger.Value = 4f;
        EnergyWave.ObstacleDamagePerSecond.Value = 80f;
        EnergyWave.ToolTier.Value = 4;
        EnergyWave.BreakBuildings.Value = false;
        EnergyWave.Stamina.Value = 10f;
        EnergyWave.StaminaPerSecond.Value = 15f;
        EnergyWave.MaxDuration.Value = 5f;
        EnergyWave.Cooldown.Value = 10f;

        // start is kept for the cleanup and for returning the player at the end.
        var start = p.transform.position;
        TestArea.Reset(start, 150f);
        var forward = Vector3.forward;
        var right = Vector3.right;
        // The test runs on a private deck well above the ground.
        var platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
        platform.name = "EnergyWave_TestPlatform";
        // The deck uses the terrain layer, unlike the test wall, which is placed on Default.
        platform.layer = LayerMask.NameToLayer("terrain");
        var deck = start + Vector3.up * 80f;
        // A cube 1 m thick, centred half a metre below deck, puts its top face exactly at deck
        // height, spanning 80 m by 80 m.
        platform.transform.position = deck - Vector3.up * 0.5f;
        platform.transform.localScale = new Vector3(80f, 1f, 80f);
        // These are declared outside the try so the finally block can remove whatever was created
        // before a failure.
        GameObject wall = null, rock = null, hard = null, building = null;
        try
        {
            // The player starts 0.3 m above the deck and drops onto it; the half-second wait lets
            // physics settle.
            Place(p, deck + Vector3.up * 0.3f);
            p.SetLookDir(forward);
            yield return new WaitForSeconds(0.5f);

            // The beam origin is read once here for the open-air cast and the target checks; later
            // casts read it again.
            var eye = EnergyWave.Origin(p);
            // AimOverride fixes the beam direction independently of the camera, so the geometry
            // below is exact.
            EnergyWave.AimOverride = forward;
            // Placement: targets on the line at 6 m and 12 m, one at 8 m but 3 m to the side
            // against a 1 m beam width, one at 33 m past the 30 m range, and an ally at 3 m. All
            // stand 0.2 m above the deck.
            var front = TestArea.Spawn(deck + forward * 6f + Vector3.up * 0.2f);
            var back = TestArea.Spawn(deck + forward * 12f + Vector3.up * 0.2f);
            var side = TestArea.Spawn(deck + forward * 8f + right * 3f + Vector3.up * 0.2f);
            var far = TestArea.Spawn(deck + forward * (EnergyWave.Range.Value + 3f) + Vector3.up * 0.2f);
            var ally = TestArea.Spawn(deck + forward * 3f + Vector3.up * 0.2f, true);
            // 2000 health keeps the targets alive through the channel and the later burn ticks, so
            // their health drops stay measurable.
            foreach (var c in new[] { front, back, side, far }) c.SetMaxHealth(2000f);
            foreach (var c in new[] { front, back, side, far }) c.SetHealth(2000f);
            yield return new WaitForSeconds(0.5f);

            // Casts straight ahead with nothing in the way. The result carries the start, the end,
            // whether a surface was hit, and the blocking collider.
            var ray = EnergyWave.Cast(p, eye, forward);
            // In open air the end point lies the full Range from the start, within 1 cm.
            Check(!ray.HitSurface && Mathf.Abs(Vector3.Distance(ray.Start, ray.End) - EnergyWave.Range.Value) < 0.01f, "open-air beam reaches Range (30 m)");
            Check(EnergyWave.Affects(p, ray, front) && EnergyWave.Affects(p, ray, back), "enemies along the beam are hit, the beam goes through them");
            Check(!EnergyWave.Affects(p, ray, side), "enemy beside the beam is not hit");
            Check(!EnergyWave.Affects(p, ray, far), "enemy beyond Range is not hit");
            Check(!EnergyWave.Affects(p, ray, ally) && !EnergyWave.Affects(p, ray, p), "allies and players are never hit");

            // Start: look-locked, rooted, spends Stamina, and the beam takes over until Stop.
            float hpFront = front.GetHealth(), hpBack = back.GetHealth(), hpSide = side.GetHealth(), hpFar = far.GetHealth(),
                  hpAlly = ally.GetHealth(), hpPlayer = p.GetHealth();
            // Clearing NextCast removes any cooldown, and the extra stamina ensures the activation
            // cost can be paid. Later casts repeat this pair.
            EnergyWave.NextCast = 0f;
            p.AddStamina(500f);
            var stamina0 = p.GetStamina();
            var visualsBefore = EnergyWave.StartVisuals;
            var castsBefore = EnergyWave.CastCount;
            Check(EnergyWave.TryCast(p) && EnergyWave.Active && EnergyWave.CastCount == castsBefore + 1, "cast starts the channel");
            var castAt = Time.time;
            // The stamina spent is accepted between 9.9 and 11, around the activation cost of 10.
            Check(stamina0 - p.GetStamina() >= 9.9f && stamina0 - p.GetStamina() < 11f, "activation spends Stamina 10");
            var zdo = NetworkMagic.Data(p);
            // The published until timestamp must lie ahead of the network time, and the published
            // direction must be within 1 degree of the aim.
            Check(zdo.GetLong("AncientRunes.wave.until", 0L) > ZNet.instance.GetTime().Ticks &&
                  Vector3.Angle(zdo.GetVec3("AncientRunes.wave.dir", Vector3.zero), forward) < 1f, "beam state and aim published on the caster ZDO");
            var pos0 = p.transform.position;
            // attacked is OR-ed every frame, so a single frame spent in an attack fails the check.
            var attacked = false;
            var t = 0f;
            // For 0.6 s the input is pushed every frame while the channel holds the caster.
            while (t < 0.6f)
            {
                Push(p);  // the client asks to move, sprint and swing; the beam ignores them
                attacked |= p.InAttack();
                yield return null;
                t += Time.deltaTime;
            }
            // Only horizontal drift is measured, within 0.15 m, so settling onto the deck does not
            // count. The move direction must be zero, no attack may have started and no dodge
            // invulnerability may be active.
            Check(Vector3.Distance(Vector3.ProjectOnPlane(p.transform.position - pos0, Vector3.up), Vector3.zero) < 0.15f &&
                  moveDir(p) == Vector3.zero && !attacked && !p.IsDodgeInvincible(), "caster is rooted: move/jump/dodge/attack input ignored");

            if (NetworkMagic.Graphics)
            {
                // Visual checks run only with graphics; headless, the beam must create no visual
                // at all.
                Check(EnergyWave.StartVisuals == visualsBefore + 1, "start visual played once");
                Check(WaveBeams.Count == 1, "beam visual attached to the caster");
                var beam = p.GetComponentInChildren<EnergyWaveBeam>();
                // After about 0.6 s the stream must hold at least four bolts; the count is written
                // into the message.
                Check(beam && beam.HasNative && beam.Bolts >= 4, "default beam is a stream of native Yagluth bolts (" + (beam ? beam.Bolts : 0) + " so far)");
                var bolts = UnityEngine.Object.FindObjectsByType<EnergyWaveBolt>(FindObjectsSortMode.None);
                // Every live bolt must fly within 3 degrees of the aim, and at least one must have
                // a particle system playing.
                Check(bolts.Length > 0 && bolts.All(b => Vector3.Angle(b.Velocity, forward) < 3f) &&
                      bolts.Any(b => b.GetComponentsInChildren<ParticleSystem>().Any(ps => ps.isPlaying)),
                    "bolts fly along the aim with native particles playing (" + bolts.Length + ")");
                // The loop sound is recognised by its clip name prefix on a looping, playing
                // source under the beam.
                Check(beam.GetComponentsInChildren<AudioSource>().Any(a => a.loop && a.isPlaying && a.clip && a.clip.name.StartsWith("LaserBeam")),
                    "native Yagluth laser loop plays while channeling");
            }
            else Check(WaveBeams.Count == 0, "headless creates no beam visuals");

            // Channeling locks the rune controls, so other runes are refused on this player.
            LabBench.Give(p, "RenteNix_WindScarRune");
            // Last picks the newest matching stack, so the rune just given is the one cast.
            var other = p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab && i.m_dropPrefab.name == "RenteNix_WindScarRune");
            WindScar.NextCast = 0f;
            var windBefore = WindScar.CastCount;
            // Casting another rune must fail and leave that rune's cast counter unchanged.
            Check(!RuneRegistry.Cast(p, other) && WindScar.CastCount == windBefore, "other runes blocked while firing");
            t = 0f;
            // Waits another 0.6 s, but never past 1.1 s after the cast started.
            while (t < 0.6f && Time.time - castAt < 1.1f)
            {
                p.AddStamina(5f);  // keep the drain from ending the beam mid-wait
                yield return null;
                t += Time.deltaTime;
            }

            // Damage, shock and burn after ~1 s in the beam.
            yield return WaitFor(() => Time.time - castAt >= 1.1f, 2f);
            Check(front.GetHealth() < hpFront && back.GetHealth() < hpBack,
                "enemies in the beam take damage (front " + (hpFront - front.GetHealth()).ToString("0.0") + ", back " + (hpBack - back.GetHealth()).ToString("0.0") + ")");
            Check(Shocked(front) && Shocked(back), "native Lightning (electricity) status applied by the beam");
            var burn = Burn(front);
            // At 1.1 s of exposure the stack count must be at least 2, and the status and the
            // published stack count must agree.
            Check(burn && EnergyWave.Burning(front) && EnergyWave.BurnStacks(front) == burn.Stacks && burn.Stacks >= 2,
                "burn on the target with stacks in its status and ZDO (x" + (burn ? burn.Stacks : 0) + " after ~1 s)");
            // Exact equality is used: the side, far, ally and caster targets must not have lost
            // any health at all.
            Check(side.GetHealth() == hpSide && far.GetHealth() == hpFar && !Shocked(side) && !Burn(side), "enemies beside/beyond the beam untouched");
            Check(ally.GetHealth() == hpAlly && !Burn(ally) && p.GetHealth() == hpPlayer && !Burn(p) && !Shocked(p), "ally and caster untouched");

            // Stacks and fire damage grow with the exposure.
            var ticks = new List<float>();
            var stackLog = new List<int>();
            // Starting from the current tick count means only ticks that happen during this window
            // are recorded.
            var lastTick = burn.Ticks;
            // The channel started about 1.1 s ago, so a further 3.2 s ends near 4.3 s, inside the
            // 5 s MaxDuration. The loop also ends if the beam stops.
            var until = Time.time + 3.2f;
            while (Time.time < until && EnergyWave.Active)
            {
                p.AddStamina(5f);
                // Each new tick records its fire damage and the stack count it used, as a pair.
                if (burn && burn.Ticks != lastTick)
                {
                    lastTick = burn.Ticks;
                    ticks.Add(burn.LastTick);
                    stackLog.Add(burn.LastTickStacks);
                }
                yield return null;
            }
            // Expected damage per stack for this target. The log line records the raw ticks, the
            // stacks and this unit.
            var unit = FireAfterResistance(front, EnergyWave.FirePerStack.Value);
            Plugin.instance.InfoLog("ENERGY_WAVE_TICKS fire=" + string.Join(",", ticks.Select(x => x.ToString("0.00"))) +
                " stacks=" + string.Join(",", stackLog) + " unit=" + unit.ToString("0.00"));
            // Pairs each tick with its stack count. With unit 2, ticks at 2, 3 and 4 stacks must
            // read 4, 6 and 8, each within 0.05.
            Check(ticks.Count >= 2 && ticks.Zip(stackLog, (x, k) => Mathf.Abs(x - unit * k) < 0.05f).All(x => x),
                "each burn tick deals FirePerStack x stacks after fire resistance (" + string.Join(", ", ticks.Select(x => x.ToString("0.0"))) + ")");
            // Stack counts must never fall between ticks and must end higher than they started,
            // and the last tick must deal more than the first.
            Check(stackLog.Zip(stackLog.Skip(1), (a, b) => b >= a).All(x => x) && stackLog.Last() > stackLog.First() &&
                  ticks.Last() > ticks.First(), "stacks and fire damage grow with time in the beam (" + string.Join(">", stackLog) + ")");

            // Reuse of the rune stops it and starts the cooldown measured from the end.
            Check(EnergyWave.TryCast(p) && !EnergyWave.Active && EnergyWave.LastStopReason == "rune", "reusing the rune stops the laser");
            var stopAt = Time.time;
            var stacksAtStop = burn.Stacks;
            // The cooldown is measured from the stop, so NextCast must equal the stop time plus
            // the 10 s cooldown, within 0.05 s.
            Check(Mathf.Abs(EnergyWave.NextCast - (stopAt + 10f)) < 0.05f, "cooldown 10 s counted from the end");
            Check(zdo.GetLong("AncientRunes.wave.until", 0L) == 0L, "beam state cleared on the ZDO");
            // After 0.3 s the beam visual must be gone, with or without graphics.
            yield return new WaitForSeconds(0.3f);
            Check(WaveBeams.Count == 0 && !p.GetComponentInChildren<EnergyWaveBeam>(), "beam removed when the laser ends");
            Check(!EnergyWave.TryCast(p) && !EnergyWave.Active, "cooldown blocks immediate recast");

            // Leaving the beam: the target keeps burning at the same stacks, then the burn ends
            // BurnLinger after the last hit and its stacks reset.
            var ticksAtStop = burn.Ticks;
            var hpStop = front.GetHealth();
            // 2.2 s at a 1 s burn interval leaves room for at least one more tick. The same status
            // object must still be present, with unchanged stacks.
            yield return new WaitForSeconds(2.2f);
            Check(Burn(front) == burn && burn.Ticks > ticksAtStop && front.GetHealth() < hpStop && burn.Stacks == stacksAtStop,
                "burn keeps ticking at the same stacks after leaving the beam");
            // Waits up to 4 more seconds for the burn to disappear. The total time since the stop
            // must fall between 3.2 and 5.2 s, around the 4 s BurnLinger.
            yield return WaitFor(() => !Burn(front), 4f);
            var elapsed = Time.time - stopAt;
            Check(!Burn(front) && !EnergyWave.Burning(front) && EnergyWave.BurnStacks(front) == 0 && elapsed > 3.2f && elapsed < 5.2f,
                "burn ends BurnLinger (4 s) after the last hit and its stacks reset (" + elapsed.ToString("0.0") + " s)");
            var hpEnd = front.GetHealth();
            // A further 1.2 s, longer than one burn interval, must pass without any health loss.
            yield return new WaitForSeconds(1.2f);
            Check(front.GetHealth() == hpEnd, "no damage after the burn ends");
            yield return new WaitForSeconds(0.3f);
            Check(!EnergyBurnTracker.Tracked(front), "burn tracker released the target");

            // Exposure builds in the beam and decays once the aim leaves the target.
            EnergyWave.NextCast = 0f;
            p.AddStamina(500f);
            Check(EnergyWave.TryCast(p), "recast");
            yield return new WaitForSeconds(1.3f);
            // After 1.3 s in the beam, exposure must exceed 0.9 s, and the burn must be a new
            // status object rather than the one that ended.
            var exposureIn = EnergyWave.Exposure(front);
            var rebased = Burn(front);
            Check(rebased && rebased != burn, "new burn after the previous one ended");
            EnergyWave.AimOverride = -forward;  // aim away: the timer must decay out of the beam
            // After 0.6 s aimed away, exposure must have dropped by more than 0.4.
            yield return new WaitForSeconds(0.6f);
            var exposureOut = EnergyWave.Exposure(front);
            Check(exposureIn > 0.9f && exposureOut < exposureIn - 0.4f, "exposure decays out of the beam (" + exposureIn.ToString("0.00") + " -> " + exposureOut.ToString("0.00") + ")");
            // Stopping here clears the beam before the area is reset for the surface tests; the
            // aim goes back to forward.
            EnergyWave.Stop("test");
            EnergyWave.AimOverride = forward;
            TestArea.Reset(deck, 60f);
            yield return new WaitForSeconds(0.3f);

            // Surfaces: a plain wall stops the beam and is not breakable.
            wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "EnergyWave_TestWall";
            wall.layer = LayerMask.NameToLayer("Default");
            wall.transform.position = deck + forward * 4f + Vector3.up * 1.5f;
            wall.transform.localScale = new Vector3(6f, 3.5f, 0.3f);
            // The hidden target at 7 m stands behind the wall on the same line.
            var hidden = TestArea.Spawn(deck + forward * 7f + Vector3.up * 0.2f);
            yield return new WaitForSeconds(0.3f);
            var blocked = EnergyWave.Cast(p, EnergyWave.Origin(p), forward);
            Check(blocked.HitSurface && blocked.Blocker == wall.GetComponent<Collider>() && Vector3.Distance(blocked.Start, blocked.End) < 4.2f, "a wall stops the beam");
            // Obstacle returning null for the wall's collider means the beam has nothing to damage
            // there.
            Check(!EnergyWave.Affects(p, blocked, hidden) && EnergyWave.Obstacle(blocked.Blocker) == null, "no hit through the wall; a plain wall is not breakable");
            // The wall has no network view, so it is destroyed directly, and the field is cleared
            // so the finally block skips it.
            UnityEngine.Object.Destroy(wall);
            wall = null;
            Kill(hidden.gameObject);
            yield return new WaitForSeconds(0.2f);

            // A native Rock_4 and the harder obsidian, in sequence: the beam ends on the rock,
            // damages it when the tool tier allows, and is blocked by the harder rock below the tier.
            rock = SpawnNative("Rock_4", deck + forward * 7f);
            hard = SpawnNative("MineRock_Obsidian", deck + forward * 7f + right * 6f);
            Check(rock && hard, "native rocks spawned");
            yield return new WaitForSeconds(0.5f);
            // The aim goes from the beam origin to the collider centre, so the beam meets the
            // rock's body.
            var rockDir = (Center(rock) - EnergyWave.Origin(p)).normalized;
            var onRock = EnergyWave.Cast(p, EnergyWave.Origin(p), rockDir);
            Check(onRock.HitSurface && EnergyWave.Obstacle(onRock.Blocker) is Destructible, "the beam ends on the rock, which is breakable");
            EnergyWave.AimOverride = rockDir;
            EnergyWave.NextCast = 0f;
            p.AddStamina(500f);
            var obstacleHitsBefore = EnergyWave.ObstacleHits;
            Check(EnergyWave.TryCast(p), "cast at the rock");
            // A destroyed rock compares equal to null, which is what both the wait and the next
            // check test; the budget is 4 s.
            yield return WaitFor(() => !rock, 4f);
            Check(!rock && EnergyWave.ObstacleHits > obstacleHitsBefore, "the beam breaks a native rock (" + (EnergyWave.ObstacleHits - obstacleHitsBefore) + " hits)");
            EnergyWave.Stop("test");
            // The hard rock's health is read from its ZDO, falling back to the component's base
            // health when the ZDO has no entry. A missing Destructible gives 0.
            var hardD = hard.GetComponentInChildren<Destructible>();
            var hardHp = hardD ? hardD.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, hardD.m_health) : 0f;
            var hardDir = (Center(hard) - EnergyWave.Origin(p)).normalized;
            EnergyWave.ToolTier.Value = 1;  // below the hard rock's tier 2: the beam ends on it without damage
            EnergyWave.AimOverride = hardDir;
            EnergyWave.NextCast = 0f;
            p.AddStamina(500f);
            Check(EnergyWave.TryCast(p), "cast at a tier-2 rock with ToolTier 1");
            // 1.2 s of channeling at ToolTier 1 must leave that stored health exactly unchanged.
            yield return new WaitForSeconds(1.2f);
            EnergyWave.Stop("test");
            Check(hard && hardD && hardD.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, hardD.m_health) == hardHp,
                "rock above the tool tier is not damaged");
            // Back at ToolTier 4, the same rock must break within 4 s.
            EnergyWave.ToolTier.Value = 4;
            EnergyWave.NextCast = 0f;
            p.AddStamina(500f);
            Check(EnergyWave.TryCast(p), "cast again with ToolTier 4");
            yield return WaitFor(() => !hard, 4f);
            EnergyWave.Stop("test");
            Check(!hard, "ToolTier 4 breaks the tier-2 rock");

            // Buildings: spared unless BreakBuildings is on; a native wood wall proves object targets.
            building = SpawnNative("woodwall", deck + forward * 5f + right * -6f);
            // Two frames let the spawned piece finish setting up before its components are read.
            yield return Frames(2);
            var piece = building ? building.GetComponent<WearNTear>() : null;
            var buildingCollider = building ? building.GetComponentInChildren<Collider>() : null;
            Check(piece && buildingCollider, "native wood wall spawned");
            // With BreakBuildings off, Obstacle gives null for the building; with it on, it must
            // return the wall's own WearNTear. The setting is switched back straight after.
            Check(EnergyWave.Obstacle(buildingCollider) == null, "buildings are spared by default (they only block)");
            EnergyWave.BreakBuildings.Value = true;
            Check(EnergyWave.Obstacle(buildingCollider) == piece, "BreakBuildings allows damaging buildings");
            EnergyWave.BreakBuildings.Value = false;
            Kill(building);
            building = null;

            // Players never receive the energy burn.
            var direct = new HitData { m_statusEffectHash = EnergyWave.BurnHash, m_itemLevel = 5 };
            direct.SetAttacker(p);
            p.Damage(direct);
            // Three frames give the status system time to add the effect if it were going to.
            yield return Frames(3);
            Check(!Burn(p) && !EnergyWave.Burning(p), "players never receive the energy burn");

            // Stamina: running out ends the laser, spending is per second, activation needs 10.
            EnergyWave.AimOverride = forward;
            EnergyWave.NextCast = 0f;
            p.AddStamina(500f);
            Check(EnergyWave.TryCast(p), "recast for stamina");
            // Spending all stamina must end the channel within three frames, with the reason
            // stamina.
            p.UseStamina(p.GetStamina());
            yield return Frames(3);
            Check(!EnergyWave.Active && EnergyWave.LastStopReason == "stamina", "running out of stamina ends the laser");
            EnergyWave.NextCast = 0f;
            yield return Frames(2);
            // 5 stamina is below the activation cost of 10, so the cast must be refused even with
            // the cooldown cleared.
            p.UseStamina(p.GetStamina());
            p.AddStamina(5f);
            Check(!EnergyWave.TryCast(p) && !EnergyWave.Active, "activation refused without enough stamina");
            p.AddStamina(500f);
            EnergyWave.NextCast = 0f;
            // Expected drain over the next second: 10 to activate plus about 15 at 15 per second,
            // 25 in all, accepted between 22 and 28.
            var stamina1 = p.GetStamina();
            Check(EnergyWave.TryCast(p), "recast for drain");
            yield return new WaitForSeconds(1.0f);
            var drained = stamina1 - p.GetStamina();
            Check(drained >= 22f && drained < 28f, "StaminaPerSecond 15 drains while firing (" + drained.ToString("0.0") + " in ~1 s incl. 10 to start)");
            EnergyWave.Stop("test");

            // Duration limit ends the laser too.
            EnergyWave.NextCast = 0f;
            // With MaxDuration 1 and no drain, only the duration limit can end this channel,
            // within the 2 s wait.
            EnergyWave.MaxDuration.Value = 1f;
            EnergyWave.StaminaPerSecond.Value = 0f;
            p.AddStamina(500f);
            Check(EnergyWave.TryCast(p), "recast with MaxDuration 1");
            yield return WaitFor(() => !EnergyWave.Active, 2f);
            Check(!EnergyWave.Active && EnergyWave.LastStopReason == "duration", "MaxDuration ends the laser");
            EnergyWave.MaxDuration.Value = 5f;
            EnergyWave.StaminaPerSecond.Value = 15f;

            // Screenshots run only when the game was started with this command-line flag.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-energy-wave-capture") >= 0)
            {
                // Stepping the nested enumerator by hand keeps it inside this try, so the finally
                // block still cleans up after it.
                var capture = Capture(p, deck, forward);
                while (capture.MoveNext()) yield return capture.Current;
            }
        }
        finally
        {
            // Runs on success and on any failed Check: it stops the beam, clears the aim override
            // and restores the config entries the test changed.
            EnergyWave.Stop("test end");
            EnergyWave.AimOverride = null;
            EnergyWave.ToolTier.Value = 4;
            EnergyWave.BreakBuildings.Value = false;
            EnergyWave.MaxDuration.Value = 5f;
            EnergyWave.StaminaPerSecond.Value = 15f;
            // The wall is destroyed directly since it has no network view; the rocks and the
            // building go through Kill, which ignores ones already gone.
            foreach (var go in new[] { wall })
                if (go) UnityEngine.Object.Destroy(go);
            foreach (var go in new[] { rock, hard, building }) Kill(go);
            UnityEngine.Object.Destroy(platform);
            TestArea.Reset(start, 150f);
            TestArea.Reset(deck, 60f);
            // The player is returned half a metre above the original start.
            Place(p, start + Vector3.up * 0.5f);
        }
    }

    // Optional final frame for docs/media: capture the beam locked on a surface or a rock.
    private static IEnumerator Capture(Player p, Vector3 deck, Vector3 forward)
    {
        // Sets up a fixed scene and takes screenshots in order: a native bolt reference, three
        // views of the beam through two dummies, a burn close-up, and, if the rock spawned, the
        // beam on it before and after. The screenshots go to the same evidence folder as the
        // inspection report.
        var folder = Path.Combine(Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "..", "evidence");
        TestArea.Reset(deck, 60f);
        yield return new WaitForSeconds(0.3f);
        Place(p, deck + Vector3.up * 0.3f);
        p.SetLookDir(forward);
        // A 30 s limit and no stamina drain keep the channel alive through every shot.
        EnergyWave.MaxDuration.Value = 30f;
        EnergyWave.StaminaPerSecond.Value = 0f;
        var a = TestArea.Spawn(deck + forward * 6f + Vector3.up * 0.2f);
        var b = TestArea.Spawn(deck + forward * 10f + Vector3.up * 0.2f);
        // 5000 health keeps both dummies alive for the whole session.
        a.SetMaxHealth(5000f); a.SetHealth(5000f); b.SetMaxHealth(5000f); b.SetHealth(5000f);
        var rock = SpawnNative("Rock_4", deck + forward * 16f);
        yield return new WaitForSeconds(0.5f);
        // The aim point is halfway between the two dummies, pushed 2 m further forward, so the
        // beam passes through both.
        var target = (a.GetCenterPoint() + b.GetCenterPoint()) * 0.5f;
        var dir = target - EnergyWave.Origin(p) + forward * 2f;
        var aim = dir.normalized;
        var cam = Camera.main;
        var gc = GameCamera.instance;
        // The game camera is disabled so it does not override the manual camera placement; it is
        // re-enabled at the end.
        if (gc) gc.enabled = false;
        var shot = 0;
        cam.transform.position = deck + new Vector3(-5f, 2.5f, 1f);
        cam.transform.LookAt(deck + forward * 7f + Vector3.up * 1.2f);
        // The reference bolts start 1.5 m in front of the emitter and fly toward the same end
        // point the beam would reach.
        var targetPoint = EnergyWave.Cast(p, EnergyWave.Origin(p), aim).End;
        var source = EnergyWave.Emitter(p);
        var emitter = source + (targetPoint - source).normalized * 1.5f;
        for (var i = 0; i < 12; i++)    // native reference at the same aim, for side-by-side comparison
        {
            var reference = UnityEngine.Object.Instantiate(EnergyWave.BoltPrefab, emitter, Quaternion.LookRotation(targetPoint - emitter))
                .GetComponent<Projectile>();
            // Each bolt is set up at 40 m/s with an empty hit. One screenshot is taken after the
            // seventh bolt, at i equal to 6.
            reference.Setup(p, (targetPoint - emitter).normalized * EnergyWaveBeam.BoltSpeed, 0f, new HitData(), null, null);
            yield return new WaitForSeconds(0.1f);
            if (i == 6) UnityEngine.ScreenCapture.CaptureScreenshot(Path.GetFullPath(Path.Combine(folder, "energy-wave-0-native-reference-a.png")));
        }
        // CaptureScreenshot writes at the end of the frame, which is why a wait follows before the
        // path is logged.
        UnityEngine.ScreenCapture.CaptureScreenshot(Path.GetFullPath(Path.Combine(folder, "energy-wave-0-native-reference.png")));
        yield return new WaitForSeconds(3.0f);
        Plugin.instance.InfoLog("ENERGY_WAVE_CAPTURE " + Path.GetFullPath(Path.Combine(folder, "energy-wave-0-native-reference.png")));
        EnergyWave.AimOverride = aim;
        // Obstacle damage of 0 keeps the rock behind the dummies intact for its own shot later.
        EnergyWave.ObstacleDamagePerSecond.Value = 0f;
        EnergyWave.NextCast = 0f;
        p.AddStamina(1000f);
        EnergyWave.TryCast(p);
        // Three camera offsets from the deck. The third, at z 14, looks back from beyond the
        // targets and gets 2.5 s instead of 1.5 s.
        var views = new[] { new Vector3(-5f, 2.5f, 1f), new Vector3(5f, 3f, -3f), new Vector3(-3f, 2f, 14f) };
        foreach (var view in views)
        {
            cam.transform.position = deck + view;
            cam.transform.LookAt(deck + forward * 7f + Vector3.up * 1.2f);
            yield return new WaitForSeconds(view.z > 5f ? 2.5f : 1.5f);
            // shot is pre-incremented, so files are numbered 1, 2 and 3, then 4 for the burn
            // close-up.
            var path = Path.GetFullPath(Path.Combine(folder, "energy-wave-" + (++shot) + ".png"));
            UnityEngine.ScreenCapture.CaptureScreenshot(path);
            yield return new WaitForSeconds(0.5f);
            // Each log line records the burn stacks on both dummies at that moment.
            Plugin.instance.InfoLog("ENERGY_WAVE_CAPTURE " + path + " stacks=" + EnergyWave.BurnStacks(a) + "/" + EnergyWave.BurnStacks(b));
        }
        // Close-up of the burning target after the beam stops.
        EnergyWave.Stop("capture");
        // The close-up camera sits 2 m off to the side and behind, and 1 m above, the first
        // dummy's centre.
        cam.transform.position = a.GetCenterPoint() + new Vector3(-2f, 1f, -2f);
        cam.transform.LookAt(a.GetCenterPoint());
        yield return new WaitForSeconds(0.6f);
        var close = Path.GetFullPath(Path.Combine(folder, "energy-wave-" + (++shot) + "-burn.png"));
        UnityEngine.ScreenCapture.CaptureScreenshot(close);
        yield return new WaitForSeconds(0.5f);
        Plugin.instance.InfoLog("ENERGY_WAVE_CAPTURE " + close);
        if (rock)
        {
            // Obstacle damage goes back to 80 before aiming at the rock, so the second rock shot,
            // 1.5 s after the first, can show it broken.
            EnergyWave.ObstacleDamagePerSecond.Value = 80f;
            var rockDir = (Center(rock) - EnergyWave.Origin(p)).normalized;
            EnergyWave.AimOverride = rockDir;
            EnergyWave.NextCast = 0f;
            EnergyWave.TryCast(p);
            cam.transform.position = deck + new Vector3(4f, 3f, 10f);
            cam.transform.LookAt(Center(rock));
            yield return new WaitForSeconds(0.4f);
            UnityEngine.ScreenCapture.CaptureScreenshot(Path.GetFullPath(Path.Combine(folder, "energy-wave-" + (++shot) + "-rock.png")));
            yield return new WaitForSeconds(1.5f);
            UnityEngine.ScreenCapture.CaptureScreenshot(Path.GetFullPath(Path.Combine(folder, "energy-wave-" + (++shot) + "-rock-broken.png")));
            yield return new WaitForSeconds(0.5f);
            EnergyWave.Stop("capture");
            // The log records whether the rock actually broke.
            Plugin.instance.InfoLog("ENERGY_WAVE_CAPTURE rock broken=" + !rock);
        }
        // Kill ignores a rock that was already destroyed; the config entries and the game camera
        // are restored after it.
        Kill(rock);
        EnergyWave.ObstacleDamagePerSecond.Value = 80f;
        EnergyWave.MaxDuration.Value = 5f;
        EnergyWave.StaminaPerSecond.Value = 15f;
        if (gc) gc.enabled = true;
    }
}
