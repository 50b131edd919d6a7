/*
 * Runs an in-game self-test of the ice-breath rune and stops at the first failed assertion. Each
 * assertion goes through Check, which either logs a pass line or throws. Run first waits for the
 * player to settle and writes a Markdown report on the game's native breath assets through
 * Inspect. It then builds a raised platform with spawned targets and tests targeting, damage,
 * Frost, freezing, melting, immunity, stamina, duration and cooldown, with an optional screenshot
 * pass through Capture. A finally block restores the configuration and clears the area. A last
 * phase runs on open ground and checks that a live monster really stalls while frozen.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    /// <summary>
    /// The test helpers share IceBreath's static state (NextCast, AimOverride, the config entries)
    /// with the rune itself, so each step sets the values it depends on before it acts.
    /// </summary>
    internal static class IceBreathTest
    {
        /// <summary>
        /// The first false condition throws, which ends the enclosing coroutine. Every later step
        /// of Run is then skipped, apart from its finally block.
        /// </summary>
        private static void Check(bool ok, string what)
        {
            // The log line and the exception message carry fixed prefixes, so a log scan can count
            // passes and spot the failing step by its description.
            if (!ok)
                throw new Exception("ICE_BREATH_FAIL " + what);
            // A pass is logged only after the condition holds, so the last pass line before an
            // exception names the step that preceded the failure.
            Plugin.instance.InfoLog("ICE_BREATH_PASS " + what);
        }

        // Every public instance field of an object, as "name=value".
        internal static string Simple(object o)
        {
            // A null object gives the literal "null" rather than an empty list.
            if (o == null)
                return "null";
            List<string> list = new List<string>();
            // Only public instance fields are read, so properties and private state never appear
            // in the report.
            foreach (System.Reflection.FieldInfo fi in o.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Values are read through reflection on the runtime type, so a boxed struct such
                // as a damage set lists its own fields.
                object v = fi.GetValue(o);
                // Scalars, strings, enums and vectors print their own text, and a null field
                // prints "null". Other reference values, such as arrays or nested objects, are
                // left out of the list.
                if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Vector3)
                    list.Add(fi.Name + "=" + ((v as UnityEngine.Object) is UnityEngine.Object u ? (u ? u.name : "null") : (v ?? "null")));
                else if (v is UnityEngine.Object obj)
                    list.Add(fi.Name + "=" + (obj ? obj.name : "null"));
            }
            // For example, an object whose public fields are a float 5 and a null string gives
            // "a=5, b=null".
            return string.Join(", ", list);
        }

        /// <summary>
        /// Renders an effect list as a single report cell.
        /// </summary>
        internal static string Effects(EffectList list)
        {
            // A null list, a missing prefab array or an empty array all give a dash, so the report
            // cell is never blank.
            if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0)
                return "—";
            // Null entries are skipped. Each remaining entry shows its prefab name followed by its
            // own public fields. Replace removes every "m_" in that text, including any inside
            // values.
            return string.Join("; ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(list.m_effectPrefabs, e => e != null),
                e => (e.m_prefab ? e.m_prefab.name : "null") + " (" + Simple(e).Replace("m_", "") + ")"));
        }

        /// <summary>
        /// Builds one Markdown table row per particle system under the object, inactive children
        /// included. The columns match the header written by Inspect.
        /// </summary>
        internal static string Particles(UnityEngine.GameObject go)
        {
            List<string> lines = new List<string>();
            // The true argument also reaches disabled children, so systems that are switched on
            // only at runtime are still listed.
            foreach (UnityEngine.ParticleSystem ps in go.GetComponentsInChildren<UnityEngine.ParticleSystem>(true))
            {
                var main = ps.main;
                var shape = ps.shape;
                var emission = ps.emission;
                UnityEngine.ParticleSystemRenderer r = ps.GetComponent<UnityEngine.ParticleSystemRenderer>();
                // This is an estimated travel distance that ignores drag, gravity and curves. A
                // maximum start speed of 10 with a maximum lifetime of 1.5 s reports about 15.0 m.
                float reach = main.startSpeed.constantMax * main.startLifetime.constantMax;
                // The path is taken relative to the inspected prefab, so rows name child objects,
                // not scene positions.
                lines.Add("| " + Path(ps.transform, go.transform) + " | " + ps.transform.localEulerAngles.ToString("0") + " / " + ps.transform.localScale.ToString("0.00")
                    + " | " + main.simulationSpace + " / " + main.scalingMode + " | loop=" + main.loop + " dur=" + main.duration
                    + " | life=" + main.startLifetime.constantMin + "–" + main.startLifetime.constantMax + " speed=" + main.startSpeed.constantMin + "–" + main.startSpeed.constantMax + " (≈" + reach.ToString("0.0") + " m) size=" + main.startSize.constantMax
                    + " | " + (shape.enabled ? shape.shapeType + " angle=" + shape.angle + " radius=" + shape.radius + " rot=" + shape.rotation.ToString("0") : "—")
                    + " | rate=" + emission.rateOverTime.constantMax + " max=" + main.maxParticles
                    + " | " + (r && r.sharedMaterial ? r.sharedMaterial.name + "(" + (r.sharedMaterial.shader ? r.sharedMaterial.shader.name : "") + ") mode=" + r.renderMode : "—") + " |");
            }
            // An object with no particle systems gives an empty string, which leaves the table
            // with only its header.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Walks up the parents until it reaches root and builds a slash-separated path from the
        /// top down.
        /// </summary>
        private static string Path(UnityEngine.Transform t, UnityEngine.Transform root)
        {
            List<string> parts = new List<string>();
            // The loop also stops when t runs out of parents, so a transform outside root gives
            // its full path up to the scene root.
            while (t && t != root)
            {
                // Inserting at index 0 puts ancestors first. A child "Fx" under "Breath" under
                // root gives "Breath/Fx".
                parts.Insert(0, t.name);
                t = t.parent;
            }
            // When t is root itself, no names are collected and a fixed label is returned.
            return parts.Count > 0 ? string.Join("/", parts) : "(raiz)";
        }

        // Lab-only inspection of the Moder's native attack, projectile and breath assets (read-only,
        // nothing is instantiated into the scene). Evidence document only — fails nothing.
        internal static void Inspect()
        {
            // Report lines are gathered in memory and written in a single call at the end, so a
            // failure partway through leaves no partial file.
            List<string> doc = new List<string>
            {
                "# Ice Breath — inspeção do sopro nativo da Moder",
                "",
                "Gerado por `Start-Lab.ps1 -IceBreathTest` na cópia do lab (Valheim " + Version.GetVersionString() + "). "
                    + "Somente leitura: nada foi instanciado na cena.",
                ""
            };
            // A missing prefab leaves h null, and the section then notes the absence instead of
            // throwing.
            GameObject dragon = PrefabManager.Instance.GetPrefab("Dragon");
            Humanoid h = dragon ? dragon.GetComponent<Humanoid>() : null;
            doc.Add("## Moder (prefab `Dragon`)");
            doc.Add("");
            if (!h)
                doc.Add("Prefab Dragon não encontrado.");
            else
            {
                doc.Add("- Nome: " + h.m_name + ", vida " + h.m_health + ", chefe=" + h.m_boss + ", facção " + h.m_faction + ", escala " + dragon.transform.localScale);
                List<GameObject> items = new List<GameObject>();
                // The item arrays are read by name through reflection. A null array becomes empty,
                // so the concatenation never throws.
                foreach (string field in new[] { "m_defaultItems", "m_randomWeapon", "m_randomArmor", "m_randomShield" })
                    items.AddRange(AccessTools.Field(typeof(Humanoid), field).GetValue(h) as GameObject[] ?? new GameObject[0]);
                // Random item sets add their items to the same pool, so every weapon the prefab
                // could carry gets inspected.
                foreach (Humanoid.ItemSet set in AccessTools.Field(typeof(Humanoid), "m_randomSets").GetValue(h) as Humanoid.ItemSet[] ?? new Humanoid.ItemSet[0])
                    items.AddRange(set.m_items ?? new GameObject[0]);
                // The lambda uses Unity's object truth test to drop missing entries. Distinct
                // lists an item found in several arrays only once.
                doc.Add("- Itens de ataque: " + string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(items, i => i), i => i.name).Distinct()));
                doc.Add("");
                foreach (GameObject item in System.Linq.Enumerable.Where(items, i => i).Distinct())
                {
                    // Objects without an ItemDrop give null through the conditional access and are
                    // skipped.
                    ItemDrop.ItemData.SharedData s = item.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                    if (s == null)
                        continue;
                    Attack a = s.m_attack;
                    doc.Add("### " + item.name);
                    doc.Add("");
                    doc.Add("- Tipo " + a.m_attackType + ", animação `" + a.m_attackAnimation + "`, alcance IA " + s.m_aiAttackRange
                        + " (mín " + s.m_aiAttackRangeMin + "), intervalo IA " + s.m_aiAttackInterval + ", ângulo IA " + s.m_aiAttackMaxAngle);
                    doc.Add("- Ataque: range=" + a.m_attackRange + " angle=" + a.m_attackAngle + " height=" + a.m_attackHeight + " offset=" + a.m_attackOffset + " rayWidth=" + a.m_attackRayWidth);
                    doc.Add("- Projétil: " + (a.m_attackProjectile ? a.m_attackProjectile.name : "—") + " ×" + a.m_projectiles
                        + ", rajadas " + a.m_projectileBursts + " a cada " + a.m_burstInterval + " s, velocidade " + a.m_projectileVelMin + "–" + a.m_projectileVel
                        + ", imprecisão " + a.m_projectileAccuracyMin + "–" + a.m_projectileAccuracy);
                    doc.Add("- Dano do item: " + Simple(s.m_damages).Replace("m_", ""));
                    doc.Add("- Status do ataque: " + (s.m_attackStatusEffect ? s.m_attackStatusEffect.name : "—"));
                    doc.Add("- startEffect: " + Effects(a.m_startEffect));
                    doc.Add("- triggerEffect: " + Effects(a.m_triggerEffect));
                    doc.Add("- trailStartEffect: " + Effects(a.m_trailStartEffect));
                    doc.Add("- burstEffect: " + Effects(a.m_burstEffect));
                    doc.Add("- hitEffect: " + Effects(a.m_hitEffect));
                    doc.Add("- Efeitos do item (start/hit/trigger/trail): "
                        + Effects(s.m_startEffect) + " | " + Effects(s.m_hitEffect) + " | " + Effects(s.m_triggerEffect) + " | " + Effects(s.m_trailStartEffect));
                    // The projectile section appears only when the attack's projectile prefab
                    // actually carries a Projectile component.
                    Projectile p = a.m_attackProjectile ? a.m_attackProjectile.GetComponent<Projectile>() : null;
                    if (p)
                    {
                        doc.Add("- Projectile `" + a.m_attackProjectile.name + "`: " + Simple(p).Replace("m_", ""));
                        doc.Add("  - dano: " + Simple(p.m_damage).Replace("m_", ""));
                        doc.Add("  - hitEffects: " + Effects(p.m_hitEffects));
                    }
                    doc.Add("");
                }
            }

            // Each named prefab gets a section. Missing ones get a one-line note, and the loop
            // moves on.
            foreach (string name in new[] { "vfx_dragon_coldbreath", "dragon_ice_projectile", "vfx_dragon_ice_hit", "vfx_Cold", "vfx_Frost", "vfx_Freezing" })
            {
                GameObject go = PrefabManager.Instance.GetPrefab(name);
                doc.Add("## `" + name + "`");
                doc.Add("");
                if (!go)
                {
                    doc.Add("Não encontrado.");
                    doc.Add("");
                    continue;
                }
                // Lists the distinct component types across the whole hierarchy. Transforms are
                // omitted because every object has them.
                doc.Add("Componentes: " + string.Join(", ", System.Linq.Enumerable.Where(go.GetComponentsInChildren<Component>(true), c => c && !(c is Transform)).Select(c => c.GetType().Name).Distinct()) + "; escala " + go.transform.localScale);
                // When TimedDestruction is present, its timeout is reported as the prefab's
                // lifetime.
                TimedDestruction td = go.GetComponent<TimedDestruction>();
                if (td)
                    doc.Add("TimedDestruction: " + td.m_timeout + " s");
                doc.Add("");
                doc.Add("| Sistema | rot / escala local | simulação / escala | loop | vida / velocidade (alcance) | forma | emissão | material |");
                doc.Add("|---|---|---|---|---|---|---|---|");
                doc.Add(Particles(go));
                doc.Add("");
            }

            // Sound prefabs are summarised on one line each: their clips with lengths, loop flag,
            // volume range and mixer group.
            foreach (string name in new[] { "sfx_dragon_coldbreath_start", "sfx_dragon_coldbreath_trailon", "sfx_dragon_coldball_launch", "sfx_Frost_Start" })
            {
                GameObject go = PrefabManager.Instance.GetPrefab(name);
                ZSFX zsfx = go ? go.GetComponentInChildren<ZSFX>(true) : null;
                AudioSource au = go ? go.GetComponentInChildren<AudioSource>(true) : null;
                // Everything after the clip list depends on zsfx. Without a ZSFX, the whole line
                // falls back to the not-found text. A missing AudioSource only shows as loop false
                // and a dash for the mixer.
                doc.Add("- Som `" + name + "`: " + (zsfx ? string.Join(", ", System.Linq.Enumerable.Where(zsfx.m_audioClips, c => c).Select(c => c.name + " (" + c.length.ToString("0.00") + " s)"))
                    + "; loop=" + (au && au.loop) + " vol=" + zsfx.m_minVol + "–" + zsfx.m_maxVol + " mixer=" + (au && au.outputAudioMixerGroup ? au.outputAudioMixerGroup.name : "—") : "não encontrado"));
            }

            doc.Add("");
            doc.Add("## Status nativos de gelo / congelamento");
            doc.Add("");
            // A status is listed when it is an SE_Frost or when its lowercased name contains any
            // of the given fragments. This keeps cold-themed statuses of other types in the
            // report.
            foreach (StatusEffect se in System.Linq.Enumerable.Where(ObjectDB.instance.m_StatusEffects, (StatusEffect s) => s && (s is SE_Frost || new[] { "frost", "freez", "frozen", "ice", "cold" }.Any(w => s.name.ToLowerInvariant().Contains(w)))))
            {
                SE_Frost frost = se as SE_Frost;
                // Frost-specific timings are added only for SE_Frost instances. Other statuses
                // report just their ttl.
                doc.Add("- " + se.name + " (" + se.GetType().Name + ") ttl=" + se.m_ttl + (frost ? " freezeTimeEnemy=" + frost.m_freezeTimeEnemy + " freezeTimePlayer=" + frost.m_freezeTimePlayer + " minSpeedFactor=" + frost.m_minSpeedFactor : ""));
            }
            // The report goes to an evidence folder next to the parent of the directory holding
            // the lab override file. WriteAllLines does not create folders, so that folder must
            // already exist.
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "..", "evidence", "ice-breath-native-inspection.md");
            File.WriteAllLines(path, doc);
            // The full path is logged so the report can be found after a headless run.
            Plugin.instance.InfoLog("ICE_BREATH_INSPECTION " + System.IO.Path.GetFullPath(path));
        }

        /// <summary>
        /// The wait ends as soon as the condition holds or the deadline passes, whichever comes
        /// first. It never fails on its own, so every caller checks the condition again afterwards.
        /// </summary>
        private static System.Collections.IEnumerator WaitFor(Func<bool> done, float seconds)
        {
            // The deadline uses scaled game time, so a paused or slowed game stretches the wait
            // accordingly.
            float deadline = Time.time + seconds;
            while (!done() && Time.time < deadline)
                yield return null;
        }

        // On a headless server with no players, advances the network clock in lockstep with fixed
        // physics steps.
        private static System.Collections.IEnumerator DriveClock()
        {
            // The field is not public, so it is read and written through reflection.
            var netTime = AccessTools.Field(typeof(ZNet), "m_netTime");
            // The loop ends once a player connects or the network object disappears, so the
            // driving stops by itself.
            while (ZNet.instance && ZNet.instance.GetNrOfPlayers() == 0)
            {
                // Advancing after each fixed step keeps the network clock in step with physics.
                // Timings measured on the network clock then match simulated time.
                yield return new WaitForFixedUpdate();
                // Each pass adds exactly one fixed timestep. With a step of 0.02 s, fifty steps
                // advance the network clock by one second.
                netTime.SetValue(ZNet.instance, (double)netTime.GetValue(ZNet.instance) + Time.fixedDeltaTime);
            }
        }

        /// <summary>
        /// Yields n frames. With n of zero, it finishes at once.
        /// </summary>
        private static System.Collections.IEnumerator Frames(int n)
        {
            for (int i = 0; i < n; i++)
                yield return null;
        }

        /// <summary>
        /// Checks for the native Frost status by the stable hash of its name. A destroyed or null
        /// character gives false instead of throwing.
        /// </summary>
        private static bool Frosted(Character c) => c && c.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Frost"));

        /// <summary>
        /// Checks for the rune's own Frozen status through the hash IceBreath exposes.
        /// </summary>
        private static bool FrozenSE(Character c) => c && c.GetSEMan().HaveStatusEffect(IceBreath.FrozenHash);

        // Movement speed the Frost status would currently allow, out of 10.
        private static float SlowedSpeed(Character c)
        {
            // With no Frost present, the speed stays at 10. The result is then exactly the base
            // speed out of 10.
            StatusEffect frost = c.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("Frost"));
            float speed = 10f;
            // ModifySpeed lowers the value by reference. A result of 6 means a 40 percent
            // slowdown.
            if (frost)
                frost.ModifySpeed(10f, ref speed, c, Vector3.forward);
            return speed;
        }

        /// <summary>
        /// Both members are cached once for the type, because the rooting check calls SetControls
        /// on every frame of its loop.
        /// </summary>
        private static readonly System.Reflection.MethodInfo setControls = AccessTools.Method(typeof(Player), "SetControls");
        /// <summary>
        /// Gives read access to the character's current movement direction, which the rooting check
        /// expects to stay zero.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> moveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

        // Trample the caster's rooted state every frame: movement input, jumping, dodging and attacking.
        private static void Push(Player p)
        {
            // The arguments press forward movement together with the other inputs. A caster who is
            // truly rooted ignores all of them.
            setControls.Invoke(p, new object[] { Vector3.forward, true, true, true, true, false, false, true, false, true, false, true });
        }

        // Moves a player to a point and stops its body.
        private static void Place(Player p, Vector3 at)
        {
            // The transform and the rigidbody are both set, so the physics body does not pull the
            // player back to where it was.
            p.transform.position = at;
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = at;
                // Zeroing the velocity stops a fall or slide from carrying on after the move, for
                // example when lifting the player onto the platform 80 m up.
                body.linearVelocity = Vector3.zero;
            }
        }

        // Solid terrain right under a point; out when the surface is too steep to stand on.
        private static bool Ground(Vector3 around, out Vector3 point)
        {
            // On failure, point keeps the input position, so callers must check the return value
            // before using it.
            point = around;
            // The ray starts 30 m above and reaches 80 m, so it finds ground from 30 m above to 50
            // m below the point. Triggers are ignored, and a normal whose y is under 0.7 (steeper
            // than about 45°) is refused.
            if (!Physics.Raycast(around + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 80f, MagicSystem.WorldMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f)
                return false;
            point = hit.point;
            return true;
        }

        /// <summary>
        /// Removes every live crystal pillar so leftovers from earlier steps cannot block the
        /// breath or become targets.
        /// </summary>
        private static void KillPillars()
        {
            // Iterating a copied array keeps the loop stable while pillars are destroyed.
            foreach (CrystalPillarCore pillar in CrystalPillarCore.All.ToArray())
            {
                // Invalid pillars, or a missing network scene, are skipped instead of destroyed.
                if (pillar && pillar.Valid && ZNetScene.instance)
                {
                    // Ownership is claimed first, and the destroy then goes through the network
                    // scene rather than straight through Unity.
                    pillar.GetComponent<ZNetView>().ClaimOwnership();
                    ZNetScene.instance.Destroy(pillar.gameObject);
                }
            }
        }

        // The native breath, the Frost→Frozen→ice progression, the breath stream and the frozen
        // monster's animation/AI stall — error paths and misuse included.
        internal static System.Collections.IEnumerator Run(Player p)
        {
            // Waits up to 10 s for any attack, attachment, cutscene or teleport to finish. After
            // that, the test goes ahead regardless.
            float settled = Time.time + 10f;
            while ((p.InAttack() || p.IsAttached() || p.InCutscene() || p.IsTeleporting()) && Time.time < settled)
                yield return null;

            // Native inspection, registration, hotbar/bag/bench support and resolved assets.
            Inspect();
            // Always passes. It only logs that the report was written, since Inspect would have
            // thrown otherwise.
            Check(true, "native inspection written");
            // Only a headless server with no connected players needs the clock driven. On a
            // graphical client, or with players online, the network time advances normally.
            if (!NetworkMagic.Graphics && ZNet.instance && ZNet.instance.GetNrOfPlayers() == 0)
            {
                Plugin.instance.InfoLog("ICE_BREATH_CLOCK headless server counts 0 players; test drives the network clock");
                // Runs as a separate coroutine on the plugin, so the clock keeps moving while this
                // test waits.
                Plugin.instance.StartCoroutine(DriveClock());
            }
            Check(IceBreath.Ready, "registered");
            // Throws if the rune prefab is missing. Registration has been checked just above, so
            // the prefab is expected to exist.
            ItemDrop.ItemData rune = PrefabManager.Instance.GetPrefab("RenteNix_IceBreathRune").GetComponent<ItemDrop>().m_itemData;
            Check(RuneHotbar.Supported(rune) && RuneBag.Accepts(rune), "hotbar and rune bag support");
            // The bench alias has to map to the exact rune prefab name, not just be present.
            Check(LabBench.Runes.TryGetValue("breath", out string runeName) && runeName == "RenteNix_IceBreathRune", "bench alias 'breath'");
            Check(ObjectDB.instance.GetStatusEffect(IceBreath.FrozenHash) is IceBreathFrozenStatus, "Frozen status registered");
            // Each reference relies on Unity's object truth test, so an asset that failed to load
            // fails this check.
            Check(IceBreath.BreathPrefab && IceBreath.StartSfxPrefab && IceBreath.TrailSfxPrefab && IceBreath.IceMaterial, "native breath vfx, sounds and ice material resolved");

            // F1 defaults.
            Check(IceBreath.Range.DefaultValue.Equals(10f) && IceBreath.ConeAngle.DefaultValue.Equals(35f) && IceBreath.TickInterval.DefaultValue.Equals(0.25f)
                && IceBreath.FrostDamagePerSecond.DefaultValue.Equals(20f) && IceBreath.FreezeBuildupSeconds.DefaultValue.Equals(1.5f) && IceBreath.FreezeDuration.DefaultValue.Equals(3f)
                && IceBreath.FreezeImmunity.DefaultValue.Equals(4f) && !(bool)IceBreath.BossesCanFreeze.DefaultValue
                && IceBreath.Stamina.DefaultValue.Equals(10f) && IceBreath.StaminaPerSecond.DefaultValue.Equals(15f)
                && IceBreath.MaxDuration.DefaultValue.Equals(5f) && IceBreath.Cooldown.DefaultValue.Equals(8f),
                "F1 defaults match the specification");

            // The effect stages accept the default selection and hold no custom choice.
            foreach (string stage in new[] { "IceBreathStart", "IceBreathStream", "IceBreathFrost", "IceBreathFrozen" })
            {
                // On a graphical client, the default selection must play nothing here. On a
                // headless server, any result passes.
                bool played = PresetVfx.CombustionPreset.Play(p.transform.position, stage);
                Check(!NetworkMagic.Graphics || !played, "effect stage accepted with default " + stage);
                Check(!PresetVfx.CombustionPreset.HasCustom(stage), "default selection " + stage);
            }

            // Functional values are set to the F1 defaults.
            IceBreath.Range.Value = 10f;
            IceBreath.ConeAngle.Value = 35f;
            IceBreath.TickInterval.Value = 0.25f;
            IceBreath.FrostDamagePerSecond.Value = 20f;
            IceBreath.FreezeBuildupSeconds.Value = 1.5f;
            IceBreath.FreezeDuration.Value = 3f;
            IceBreath.FreezeImmunity.Value = 4f;
            IceBreath.BossesCanFreeze.Value = false;
            IceBreath.Stamina.Value = 10f;
            IceBreath.StaminaPerSecond.Value = 15f;
            IceBreath.MaxDuration.Value = 5f;
            IceBreath.Cooldown.Value = 8f;

            // A cleared area with a raised platform, no bystanders.
            Vector3 start = p.transform.position;
            // Clears creatures within 150 m of the start before anything is built.
            TestArea.Reset(start, 150f);
            KillPillars();
            Vector3 forward = Vector3.forward, right = Vector3.right;
            // The platform acts as an isolated stage high above the terrain. It sits on the
            // terrain layer, so ground raycasts and line-of-sight checks treat it as solid ground.
            GameObject platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
            platform.name = "IceBreath_TestPlatform";
            platform.layer = LayerMask.NameToLayer("terrain");
            Vector3 deck = start + Vector3.up * 80f;
            // The cube is 1 m thick and centred half a metre down, so its top face lies exactly at
            // deck.
            platform.transform.position = deck - Vector3.up * 0.5f;
            platform.transform.localScale = new Vector3(60f, 1f, 60f);
            GameObject wall = null;

            // Saved here so the finally block can put the pillar radius back after the test
            // shrinks it.
            float pillarRadius = CrystalPillar.Radius.Value;
            try
            {
                // The player stands 0.3 m above the deck and drops onto it during the half-second
                // wait.
                Place(p, deck + Vector3.up * 0.3f);
                p.SetLookDir(forward);
                yield return new WaitForSeconds(0.5f);
                // Fixing the aim makes the cone independent of camera and look direction for the
                // checks that follow.
                IceBreath.AimOverride = forward;
                // Layout along forward: front at 5 m, in the cone; far at Range + 3 = 13 m, out of
                // range; side at 5 m but 60° off the aim; ally at 3 m, 1 m right; boss at 7 m, 1.2
                // m left (about 10° off); pillar at 2.5 m, 1.2 m left.
                Character front = TestArea.Spawn(deck + forward * 5f + Vector3.up * 0.2f, false, true);
                Character far = TestArea.Spawn(deck + forward * (IceBreath.Range.Value + 3f) + Vector3.up * 0.2f, false, true);
                Character side = TestArea.Spawn(deck + Quaternion.Euler(0f, 60f, 0f) * forward * 5f + Vector3.up * 0.2f, false, true);
                Character ally = TestArea.Spawn(deck + forward * 3f + right * 1f + Vector3.up * 0.2f, true, true);
                Character boss = TestArea.Spawn(deck + forward * 7f - right * 1.2f + Vector3.up * 0.2f, false, true);
                // Marking the spawned creature as a boss brings in the BossesCanFreeze rule
                // without needing a real boss.
                boss.m_boss = true;
                // A radius of 2 keeps the summoned pillar small enough to stand inside the cone
                // next to the other targets.
                CrystalPillar.Radius.Value = 2f;
                Character pillar = CrystalPillar.Summon(p, deck + forward * 2.5f - right * 1.2f);
                yield return new WaitForSeconds(0.5f);

                // All targeting checks use the same mouth origin and the fixed forward aim, so
                // their results depend only on where each target stands.
                Vector3 origin = IceBreath.Origin(p);
                Check(IceBreath.Affects(p, origin, forward, front) && IceBreath.Affects(p, origin, forward, boss), "enemies inside the cone are targeted");
                Check(!IceBreath.Affects(p, origin, forward, far), "enemy beyond Range is not targeted");
                Check(!IceBreath.Affects(p, origin, forward, side), "enemy outside the cone angle is not targeted");
                Check(!IceBreath.Affects(p, origin, forward, ally) && !IceBreath.Affects(p, origin, forward, pillar) && !IceBreath.Affects(p, origin, forward, p), "allies, Crystal Pillars and players are never targeted");
                // Health is captured before the cast, so later comparisons measure only the
                // breath's effect.
                float hpFront = front.GetHealth();
                float hpFar = far.GetHealth();
                float hpSide = side.GetHealth();
                float hpAlly = ally.GetHealth();
                float hpBoss = boss.GetHealth();
                float hpPillar = pillar.GetHealth();
                float hpPlayer = p.GetHealth();

                // Activation spends Stamina 10 once and starts the 5 s channel; the caster is rooted.
                IceBreath.NextCast = 0f;
                // The large top-up makes sure the cost and drain checks are never cut short by an
                // empty stamina bar.
                p.AddStamina(500f);
                float stamina0 = p.GetStamina();
                int oldStart = IceBreath.StartVisuals;
                int oldCasts = IceBreath.CastCount;
                // A successful cast must report true, mark the breath active and raise the cast
                // counter by exactly one.
                Check(IceBreath.TryCast(p) && IceBreath.Active && IceBreath.CastCount == oldCasts + 1, "cast starts the channel");
                float castAt = Time.time;
                // The window from 9.9 to 11 allows for a frame of drain or regeneration around the
                // cost of 10.
                Check(stamina0 - p.GetStamina() >= 9.9f && stamina0 - p.GetStamina() < 11f, "activation spends Stamina 10 (" + stamina0.ToString("0.0") + " -> " + p.GetStamina().ToString("0.0") + ")");
                ZDO net = NetworkMagic.Data(p);
                // The until value is compared in network-clock ticks, so it must lie in the
                // future. The published direction must be within 1° of the aim.
                Check(net.GetLong("AncientRunes.breath.until", 0) > ZNet.instance.GetTime().Ticks && Vector3.Angle(net.GetVec3("AncientRunes.breath.dir", Vector3.zero), forward) < 1f, "breath state and aim published on the caster ZDO");
                // Checks the stored end and start times, not elapsed time, so this holds the
                // moment the cast begins.
                Check(Mathf.Abs(IceBreath.EndsAt - IceBreath.StartedAt - 5f) < 0.01f, "MaxDuration 5 s");
                Vector3 pos0 = p.transform.position;
                bool attacked = false;
                // For about 0.6 s, the controls are pushed every frame and any attack start is
                // recorded.
                for (float t = 0f; t < 0.6f; t += Time.deltaTime)
                {
                    Push(p);
                    attacked |= p.InAttack();
                    yield return null;
                }
                // Only horizontal displacement counts, so settling or gravity on the platform
                // cannot fail the rooting check.
                bool planar = Vector3.Distance(Vector3.ProjectOnPlane(p.transform.position - pos0, Vector3.up), Vector3.zero) < 0.15f;
                Check(planar && moveDir(p) == Vector3.zero && !attacked && !p.IsDodgeInvincible(), "caster is rooted: move/jump/dodge/attack input ignored (" + Vector3.Distance(p.transform.position, pos0).ToString("0.00") + " m)");

                // Graphical client only: the attached stream and its owned flying-cold particles.
                if (NetworkMagic.Graphics)
                {
                    // Exactly one start visual per cast. A double play would raise the counter by
                    // two.
                    Check(IceBreath.StartVisuals == oldStart + 1, "start visual played once");
                    Check(BreathStreams.Count == 1, "stream visual attached to the caster");
                    IceBreathStream stream = p.GetComponentInChildren<IceBreathStream>();
                    // At least one particle system must already be playing, not just exist.
                    Check(stream && stream.HasNative && System.Linq.Enumerable.Any(stream.GetComponentsInChildren<ParticleSystem>(), ps => ps.isPlaying), "default stream is the native Moder cold breath, playing");
                    Check(System.Linq.Enumerable.Any(stream.GetComponentsInChildren<AudioSource>(), (AudioSource a) => a.loop && a.isPlaying && a.clip), "native breath sound loops while channeling");
                    Check(Vector3.Angle(stream.transform.forward, forward) < 2f, "stream follows the aim");
                    // Particle velocities are summed across all systems. The direction of the
                    // total shows where the plume as a whole is flying.
                    Vector3 motion = Vector3.zero;
                    int count = 0;
                    foreach (ParticleSystem ps in stream.GetComponentsInChildren<ParticleSystem>())
                    {
                        ParticleSystem.Particle[] list = new ParticleSystem.Particle[ps.particleCount];
                        int n = ps.GetParticles(list);
                        Vector3 slice = Vector3.zero;
                        Vector3 offset = Vector3.zero;
                        for (int i = 0; i < n; i++)
                        {
                            // Systems simulating in local space have their velocities turned into
                            // world directions first, so every term is compared in the same space.
                            Vector3 v = ps.main.simulationSpace == ParticleSystemSimulationSpace.World ? list[i].velocity : ps.transform.TransformDirection(list[i].velocity);
                            motion += v;
                            slice += v;
                            // The average position relative to the stream is only logged. It helps
                            // explain a failed direction check.
                            offset += (ps.main.simulationSpace == ParticleSystemSimulationSpace.World ? list[i].position : ps.transform.TransformPoint(list[i].position)) - stream.transform.position;
                            count++;
                        }
                        Plugin.instance.InfoLog("ICE_BREATH_PARTICLES " + ps.name + " n=" + n + " playing=" + ps.isPlaying + " emitting=" + ps.isEmitting + " vel=" + slice.ToString("0.0") + " offset=" + (n > 0 ? (offset / n).ToString("0.0") : "-") + " fwd=" + ps.transform.forward.ToString("0.00")
                            + " space=" + ps.main.simulationSpace + " collision=" + (ps.collision.enabled ? ps.collision.type + "/" + ps.collision.collidesWith.value + "/loss=" + ps.collision.lifetimeLoss.constantMax : "off")
                            + " life=" + ps.main.startLifetime.constantMin.ToString("0.00") + "-" + ps.main.startLifetime.constantMax.ToString("0.00") + "/" + ps.main.startLifetime.mode
                            + " speed=" + ps.main.startSpeed.constantMax.ToString("0.0") + " rate=" + ps.emission.rateOverTime.constantMax + " mode=" + ps.emission.rateOverTime.mode);
                    }
                    // The summed motion has to be within 45° of the aim, and at least one particle
                    // must exist. An empty plume fails rather than passing on a zero vector.
                    Check(count > 0 && Vector3.Angle(motion, forward) < 45f, "breath particles fly along the aim (" + count + " particles, " + Vector3.Angle(motion, forward).ToString("0") + "°)");
                }
                else
                {
                    // A headless server must create no stream objects at all.
                    Check(BreathStreams.Count == 0, "headless creates no stream visuals");
                }

                // Only the breath is accepted while it is running.
                LabBench.Give(p, "RenteNix_WindScarRune");
                // Last picks the copy just given, in case the inventory already held another wind
                // rune.
                ItemDrop.ItemData wind = System.Linq.Enumerable.Last(p.GetInventory().GetAllItems(), i => i.m_dropPrefab && i.m_dropPrefab.name == "RenteNix_WindScarRune");
                // Clearing the wind rune's cooldown ensures a refusal can only come from the
                // active breath.
                WindScar.NextCast = 0f;
                int windCasts = WindScar.CastCount;
                Check(!RuneRegistry.Cast(p, wind) && WindScar.CastCount == windCasts, "other runes blocked while breathing");
                GameObject sword = PrefabManager.Instance.GetPrefab("SwordBronze");
                // A clone is used so the prefab's shared item data is never added to the inventory
                // itself. Setting the drop prefab lets the weapon comparison below recognise it.
                ItemDrop.ItemData item = sword.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = sword;
                p.GetInventory().AddItem(item);
                // Both the refused use and the unchanged weapon are required, so a use that is
                // refused but still equips the sword fails.
                Check(!RuneRegistry.UseItem(p, p.GetInventory(), item) && p.GetCurrentWeapon()?.m_dropPrefab != sword, "items cannot be used while breathing");

                // The cone damages and frosts every targeted creature, and never the others or the caster.
                yield return WaitFor(() => Time.time - castAt >= 1.05f, 2f);
                // The elapsed exposure time sets the upper bound on damage that follows.
                float exposure = Time.time - castAt;
                float frontLost = hpFront - front.GetHealth();
                // The damage must be positive and no more than FrostDamagePerSecond times the
                // exposure plus 0.3 s of slack. At 20 per second over 1.05 s, that caps it at 27.
                Check(frontLost > 0f && frontLost <= IceBreath.FrostDamagePerSecond.Value * (exposure + 0.3f), "native Frost damage on the enemy in the cone (" + frontLost.ToString("0.0") + " in " + exposure.ToString("0.00") + " s)");
                Check(Frosted(front), "native Frost status applied by the frost damage");
                float slowed = SlowedSpeed(front);
                // A result below 7 out of 10 means Frost slows the target by more than 30 percent.
                Check(slowed < 7f, "Frost slows the target with useful strength (" + slowed.ToString("0.00") + "/10)");
                // Exact equality is required, so even one tick of damage on an excluded creature
                // fails.
                Check(far.GetHealth() == hpFar && side.GetHealth() == hpSide && !Frosted(far) && !Frosted(side), "enemies out of range/angle untouched");
                Check(ally.GetHealth() == hpAlly && !Frosted(ally) && pillar.GetHealth() == hpPillar, "ally and Crystal Pillar untouched");
                Check(p.GetHealth() == hpPlayer && !Frosted(p) && !FrozenSE(p), "caster never hurt, frosted or frozen");
                // Bosses still take damage and Frost. Only freezing is governed by the boss
                // option.
                Check(boss.GetHealth() < hpBoss && Frosted(boss), "boss takes damage and Frost");

                // Continuous cold converges on the freeze; the creature freezes once and stays frozen.
                Check(IceBreath.Cold(front) > 0.5f && !IceBreath.IsFrozen(front), "cold accumulates before freezing (" + IceBreath.Cold(front).ToString("0.00") + " s)");
                // The wait allows 1.5 s more, so the freeze is looked for at about 1.05 to 2.55 s
                // after the cast.
                yield return WaitFor(() => IceBreath.IsFrozen(front), 1.5f);
                float frozenAt = Time.time;
                // Kept in network-clock ticks, so the melt time can later be measured on the same
                // clock as the freeze.
                long frozenNet = IceBreath.Now;
                // With a buildup of 1.5 s, the freeze has to land 1.3 to 2.1 s after the cast.
                Check(IceBreath.IsFrozen(front) && FrozenSE(front) && frozenAt - castAt >= 1.3f && frozenAt - castAt <= 2.1f, "1.5 s of exposure freezes the enemy (" + (frozenAt - castAt).ToString("0.00") + " s)");
                // A cold value of exactly zero means the boss builds up no cold at all, not merely
                // that it did not reach the threshold.
                Check(!IceBreath.IsFrozen(boss) && !FrozenSE(boss) && IceBreath.Cold(boss) == 0f, "boss does not freeze (BossesCanFreeze off)");

                // The frozen creature's own animation stops while its AI is suspended.
                yield return new WaitForSeconds(0.4f);
                // The short wait gives the freeze owner time to pause the animator before this is
                // checked.
                Check(IceBreathFreeze.Tracked(front) && IceBreathFreeze.AnimatorPaused(front), "frozen creature animation paused by its owner");
                if (NetworkMagic.Graphics)
                {
                    IceBreathFrozenVisual visual = front.GetComponentInChildren<IceBreathFrozenVisual>();
                    // At least one renderer has to carry the ice material, and the visual must
                    // report at least one material swap.
                    Check(visual && visual.Swapped > 0 && System.Linq.Enumerable.Any(front.GetComponentsInChildren<Renderer>(), r => System.Linq.Enumerable.Contains(r.sharedMaterials, IceBreath.IceMaterial)), "frozen creature wears the native ice/crystal material");
                }
                else
                {
                    Check(!front.GetComponentInChildren<IceBreathFrozenVisual>(), "headless creates no frozen visuals");
                }

                // The rune again ends the breath early and starts the cooldown.
                Check(IceBreath.TryCast(p) && !IceBreath.Active && IceBreath.LastStopReason == "rune", "reusing the rune stops the breath");
                // The cooldown is measured from this moment, when the breath is stopped by hand.
                float stoppedAt = Time.time;
                // With a cooldown of 8 s, NextCast must be within 0.05 s of the stop time plus 8.
                Check(Mathf.Abs(IceBreath.NextCast - (stoppedAt + 8f)) < 0.05f, "cooldown counted from the end");
                Check(net.GetLong("AncientRunes.breath.until", 0) == 0, "breath state cleared on the ZDO");
                // Allows time for the stream object to be removed before it is checked.
                yield return new WaitForSeconds(0.3f);
                Check(BreathStreams.Count == 0 && !p.GetComponentInChildren<IceBreathStream>(), "stream removed when the breath ends");
                Check(!IceBreath.TryCast(p) && !IceBreath.Active, "cooldown blocks immediate recast");
                // The health after the stop is compared across 0.6 s, so any leftover tick would
                // show up.
                float hpAfter = front.GetHealth();
                yield return new WaitForSeconds(0.6f);
                Check(front.GetHealth() == hpAfter, "no damage after the breath ends");

                // 3.0 s later — measured on the real network clock — the status fades, the animation
                // resumes and every swap is undone.
                yield return WaitFor(() => !IceBreath.IsFrozen(front), 10f);
                // Wall-clock time is kept only for the log. The pass condition uses the network
                // time.
                float melt = Time.time - frozenAt;
                // The tick difference is converted to seconds. For example, 30,000,000 ticks
                // become 3.0 s.
                float meltNet = (float)((IceBreath.Now - frozenNet) / (double)TimeSpan.TicksPerSecond);
                Plugin.instance.InfoLog("ICE_BREATH_CLOCK melt net=" + meltNet.ToString("0.00") + " s frame=" + melt.ToString("0.00") + " s");
                // The freeze must last between 2.5 and 3.6 s on the network clock when
                // FreezeDuration is 3.
                Check(!IceBreath.IsFrozen(front) && meltNet > 2.5f && meltNet < 3.6f, "freeze lasts FreezeDuration 3 s on the network clock (" + meltNet.ToString("0.00") + " s)");
                // Allows time for the freeze owner to release the creature and restore its
                // materials.
                yield return new WaitForSeconds(0.5f);
                Check(!IceBreathFreeze.Tracked(front) && !IceBreathFreeze.AnimatorPaused(front), "animation resumes after melting");
                // No renderer may still carry the ice material, and the frozen visual component
                // must be gone.
                Check(!System.Linq.Enumerable.Any(front.GetComponentsInChildren<Renderer>(), r => System.Linq.Enumerable.Contains(r.sharedMaterials, IceBreath.IceMaterial)) && !front.GetComponentInChildren<IceBreathFrozenVisual>(), "original materials restored after melting");

                // After melting, FreezeImmunity (4 s) blocks refreezing the same creature.
                int freezes = IceBreath.Freezes;
                // The immunity that starts at melting must already be in force and must block
                // freezing.
                Check(IceBreath.Immune(front) && !IceBreath.CanFreeze(front), "FreezeImmunity blocks refreezing");
                // A direct freeze call on the immune creature must be ignored, so the freeze count
                // has to stay the same.
                IceBreath.Freeze(front);
                yield return Frames(3);
                Check(!IceBreath.IsFrozen(front) && IceBreath.Freezes == freezes, "immune target is not refrozen");
                // Shortening the immunity to 0.5 s shows the length comes from configuration. More
                // than 0.5 s has already passed since melting, so freezing must be allowed again.
                IceBreath.FreezeImmunity.Value = 0.5f;
                yield return new WaitForSeconds(0.2f);
                Check(IceBreath.CanFreeze(front), "immunity length from F1");

                // No breath means no cold starts, and accumulated cold melts away.
                IceBreath.FreezeImmunity.Value = 4f;
                // Clears the cooldown from the earlier stop so the recast can succeed.
                IceBreath.NextCast = 0f;
                p.AddStamina(500f);
                // With immunity at zero, only the length of exposure decides whether the creature
                // freezes. That is the subject of this step.
                IceBreath.FreezeImmunity.Value = 0f;
                Check(IceBreath.TryCast(p), "recast");
                // Exposure of 0.8 s stays under the 1.5 s buildup, so cold gathers without
                // reaching a freeze.
                yield return new WaitForSeconds(0.8f);
                float coldIn = IceBreath.Cold(front);
                // Aiming backwards moves the cone off the creature while the breath stays active,
                // so the cold can only decay.
                IceBreath.AimOverride = -forward;
                yield return new WaitForSeconds(0.55f);
                float coldOut = IceBreath.Cold(front);
                // Cold must have built up beyond 0.4 and then fallen by more than 0.3 within 0.55
                // s away from the breath.
                Check(coldIn > 0.4f && coldOut < coldIn - 0.3f, "cold decays outside the breath (" + coldIn.ToString("0.00") + " -> " + coldOut.ToString("0.00") + ")");
                yield return new WaitForSeconds(0.8f);
                // After a further 0.8 s, the cold has to be exactly zero.
                Check(IceBreath.Cold(front) == 0f && !IceBreath.IsFrozen(front), "cold fully gone, no freeze");
                IceBreath.AimOverride = forward;

                // Walls block sight and cover: a wall between the mouth and a creature means no damage.
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The wall sits 3.5 m forward, between the mouth and front at 5 m. It is 6 m wide
                // and 3.5 m tall, so it covers the whole line of sight.
                wall.name = "IceBreath_TestWall";
                wall.layer = LayerMask.NameToLayer("Default");
                wall.transform.position = deck + forward * 3.5f + Vector3.up * 1.5f;
                wall.transform.localScale = new Vector3(6f, 3.5f, 0.3f);
                // Stamina is topped up so the breath is still active when the wall is checked.
                p.AddStamina(500f);
                // Allows physics time to register the new collider before the line-of-sight check.
                yield return new WaitForSeconds(0.1f);
                float hpWall = front.GetHealth();
                Check(!IceBreath.Affects(p, IceBreath.Origin(p), forward, front), "wall blocks line of sight");
                yield return new WaitForSeconds(0.8f);
                // The breath must still be active, which shows that the unchanged health comes
                // from the wall and not from the breath having ended.
                Check(IceBreath.Active && front.GetHealth() == hpWall, "no damage through walls (breath still active)");
                UnityEngine.Object.Destroy(wall);
                wall = null;

                // Running out of stamina ends the breath, and the drain is StaminaPerSecond.
                Check(IceBreath.Active, "breath active before draining stamina");
                // Using up all stamina should end the breath on its next update, which happens
                // within the three frames waited next.
                p.UseStamina(p.GetStamina());
                yield return Frames(3);
                Check(!IceBreath.Active && IceBreath.LastStopReason == "stamina", "running out of stamina ends the breath");
                // Stopping for stamina starts a cooldown, so NextCast is cleared before activation
                // is tested again.
                IceBreath.NextCast = 0f;
                yield return Frames(2);

                // Activation needs the Stamina 10 cost.
                p.UseStamina(p.GetStamina());
                // Five stamina is below the cost of 10, so the cast must be refused.
                p.AddStamina(5f);
                Check(!IceBreath.TryCast(p) && !IceBreath.Active, "activation refused without enough stamina");
                p.AddStamina(500f);

                IceBreath.NextCast = 0f;
                // Stamina is measured from just before the cast, so the figure includes the
                // activation cost.
                float staminaBefore = p.GetStamina();
                Check(IceBreath.TryCast(p), "recast for drain");
                yield return new WaitForSeconds(1f);
                float drained = staminaBefore - p.GetStamina();
                // The expected figure is 10 to start plus 15 for about one second, or 25. The
                // check allows 22 to 28.
                Check(drained >= 22f && drained < 28f, "StaminaPerSecond 15 drains while breathing (" + drained.ToString("0.0") + " in ~1 s incl. 10 to start)");
                // Stopping by hand and clearing the cooldown leaves a clean state for the duration
                // test.
                IceBreath.Stop("test");
                IceBreath.NextCast = 0f;

                // MaxDuration ends the breath even with stamina left.
                IceBreath.MaxDuration.Value = 1f;
                // With stamina drain at zero, only MaxDuration can end this breath. A 1 s limit
                // within a 2 s wait has to stop it with the duration reason.
                IceBreath.StaminaPerSecond.Value = 0f;
                p.AddStamina(500f);
                Check(IceBreath.TryCast(p), "recast with MaxDuration 1");
                yield return WaitFor(() => !IceBreath.Active, 2f);
                Check(!IceBreath.Active && IceBreath.LastStopReason == "duration", "MaxDuration ends the breath");
                IceBreath.MaxDuration.Value = 5f;
                IceBreath.StaminaPerSecond.Value = 15f;

                // Bosses only freeze when the session option allows it (default: off).
                IceBreath.BossesCanFreeze.Value = true;
                // CanFreeze is asked directly with the option on and off. The boss's cold and
                // immunity play no part in this check.
                Check(IceBreath.CanFreeze(boss), "BossesCanFreeze on allows freezing bosses");
                IceBreath.BossesCanFreeze.Value = false;
                Check(!IceBreath.CanFreeze(boss), "BossesCanFreeze off protects bosses");

                // Optional view: the breath washing over a cluster, and the freeze close-up.
                if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "-rentenix-ice-breath-capture") >= 0)
                {
                    // The capture runs inside the try block, so the finally block restores
                    // whatever settings it changes.
                    System.Collections.IEnumerator capture = Capture(p, deck, forward);
                    // The capture's yields are passed on one by one, so its waits run as part of
                    // this test's coroutine.
                    while (capture.MoveNext())
                        yield return capture.Current;
                }
            }
            finally
            {
                // The finally block runs on success and on any failed check. It stops the breath
                // and puts back every setting the steps changed.
                IceBreath.Stop("test end");
                IceBreath.AimOverride = null;
                IceBreath.FreezeImmunity.Value = 4f;
                IceBreath.MaxDuration.Value = 5f;
                IceBreath.StaminaPerSecond.Value = 15f;
                IceBreath.BossesCanFreeze.Value = false;
                // The saved pillar radius is restored before the remaining pillars are removed.
                CrystalPillar.Radius.Value = pillarRadius;
                KillPillars();
                if (wall)
                    UnityEngine.Object.Destroy(wall);
                UnityEngine.Object.Destroy(platform);
                // The start area and the deck area are both cleared, since creatures were spawned
                // around each.
                TestArea.Reset(start, 150f);
                TestArea.Reset(deck, 60f);
                // The player is returned to the start, 0.5 m up, so it lands on its original
                // ground.
                Place(p, start + Vector3.up * 0.5f);
            }

            // An active unfrozen monster really does move and attack, and a frozen one
            // stops — no movement, no turning, no attack, paused animation, no hit.
            yield return new WaitForSeconds(1f);
            // The search centres on the player's horizontal look direction. A near-vertical look
            // falls back to world forward.
            Vector3 look = p.GetLookDir();
            Vector3 flatLook = Vector3.ProjectOnPlane(look, Vector3.up).normalized;
            if (flatLook.sqrMagnitude < 0.1f)
                flatLook = Vector3.forward;
            Vector3 monsterSpot = Vector3.zero, lureSpot = Vector3.zero;
            bool fits = false;
            // Distances are tried in the order 22, 26, 30, 18 m, and each distance tries eight
            // headings. The first spot that fits wins.
            foreach (float distance in new[] { 22f, 26f, 30f, 18f })
            {
                foreach (int deg in new[] { 0, 45, -45, 90, -90, 135, -135, 180 })
                {
                    Vector3 heading = Quaternion.Euler(0f, deg, 0f) * flatLook;
                    // A spot fits when the ground there and 6 m further out are both standable.
                    // The spot must be within 8 m of the start's height, and the lure spot within
                    // 2 m of the spot.
                    if (!Ground(start + heading * distance, out Vector3 spot) || !Ground(spot + heading * 6f, out Vector3 lurePoint) || Mathf.Abs(spot.y - start.y) >= 8f || Mathf.Abs(lurePoint.y - spot.y) >= 2f)
                        continue;
                    // The monster stands at monsterSpot, and the pillar lure goes 6 m beyond it along
                    // the same line.
                    monsterSpot = spot;
                    lureSpot = lurePoint;
                    fits = true;
                    break;
                }
                if (fits)
                    break;
            }
            // If no heading at any distance fits, this check throws. The monster test then does
            // not run, and the final cleanup at the end of Run is skipped.
            Check(fits, "open ground for the AI test");
            // The pillar gives the monster something to move towards and attack, and its health
            // shows whether a hit landed.
            Character lure = CrystalPillar.Summon(p, lureSpot);
            lure.GetHealth();
            Character monster = TestArea.Spawn(monsterSpot + Vector3.up * 0.3f, false, false);
            MonsterAI ai = monster.GetComponent<MonsterAI>();
            Vector3 m0 = monster.transform.position;
            // Allows up to 15 s for the monster to move 1.5 m or start an attack. This proves it
            // is active before the freeze.
            yield return WaitFor(() => Vector3.Distance(monster.transform.position, m0) > 1.5f || monster.InAttack(), 15f);
            Check(Vector3.Distance(monster.transform.position, m0) > 1.5f || monster.InAttack(), "active monster moves/attacks before the freeze (" + Vector3.Distance(monster.transform.position, m0).ToString("0.0") + " m, target=" + (ai.GetTargetCreature() ? ai.GetTargetCreature().name : "none") + ")");

            IceBreath.FreezeImmunity.Value = 4f;
            // Immunity is reset first, so any immunity left from earlier steps cannot block this
            // freeze.
            IceBreath.Freeze(monster);
            yield return Frames(2);
            Check(IceBreath.IsFrozen(monster) && FrozenSE(monster), "freeze applied to the live monster");
            yield return new WaitForSeconds(0.3f); // let any running attack wind down before the freeze holds
            Vector3 m1 = monster.transform.position;
            Quaternion r1 = monster.transform.rotation;
            int attackStarts = 0;
            bool wasAttacking = monster.InAttack();
            // A direct call to the AI update, with a step of 0.05 s, must return false while the
            // monster is frozen.
            bool aiResult = (bool)AccessTools.Method(typeof(BaseAI), "UpdateAI").Invoke(ai, new object[] { 0.05f });
            // The lure may have been destroyed, so its health is read only when it still exists.
            float lureFrozenHp = lure ? lure.GetHealth() : 0f;
            // Over 2 s, each change from not attacking to attacking counts as one new attack
            // start.
            for (float t = 0f; t < 2f; t += Time.deltaTime)
            {
                bool now = monster.InAttack();
                if (now && !wasAttacking)
                    attackStarts++;
                wasAttacking = now;
                yield return null;
            }
            // Only horizontal drift counts. A frozen monster may still settle vertically.
            float drift = Vector3.Distance(Vector3.ProjectOnPlane(monster.transform.position - m1, Vector3.up), Vector3.zero);
            float turned = Quaternion.Angle(r1, monster.transform.rotation);
            Check(!aiResult, "AI update is suspended while frozen");
            Check(drift < 0.3f && turned < 5f, "frozen monster does not move or turn (" + drift.ToString("0.00") + " m, " + turned.ToString("0.0") + "°)");
            // When the lure no longer exists, the hit condition is treated as met, and only the
            // attack count and paused animator decide the check.
            Check(attackStarts == 0 && IceBreathFreeze.AnimatorPaused(monster) && (!lure || lure.GetHealth() == lureFrozenHp), "frozen monster starts no attacks, lands no hits and its animation is paused");
            // The wait is 3.5 s, just beyond the 3 s freeze, so the melt is normally seen within
            // it.
            yield return WaitFor(() => !IceBreath.IsFrozen(monster), 3.5f);
            Vector3 m2 = monster.transform.position;
            float lureMelt = lure ? lure.GetHealth() : 0f;
            // Allows up to 6 s for the monster to move 0.5 m, start an attack or damage the lure.
            yield return WaitFor(() => Vector3.Distance(monster.transform.position, m2) > 0.5f || monster.InAttack() || (lure && lure.GetHealth() < lureMelt), 6f);
            Check(!IceBreath.IsFrozen(monster) && (Vector3.Distance(monster.transform.position, m2) > 0.5f || monster.InAttack() || (lure && lure.GetHealth() < lureMelt)), "monster acts again after melting");
            // Removes the lure and any other pillars, then clears the area around the start.
            KillPillars();
            TestArea.Reset(start, 150f);
        }

        /// <summary>
        /// Stages screenshots of the breath over two targets and then a close-up of the frozen one.
        /// The images go to the same evidence folder as the report.
        /// </summary>
        private static System.Collections.IEnumerator Capture(Player p, Vector3 deck, Vector3 forward)
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PresetVfx.CombustionPreset.LabOverride), "..", "evidence");
            KillPillars();
            // Clears the deck of earlier targets so only the two staged creatures appear in the
            // images.
            TestArea.Reset(deck, 60f);
            yield return new WaitForSeconds(0.3f);
            Place(p, deck + Vector3.up * 0.3f);
            p.SetLookDir(forward);
            // A slight downward tilt lets the plume pass over creatures standing on the deck.
            IceBreath.AimOverride = forward + Vector3.down * 0.08f;
            // Zero immunity, a 30 s duration and no stamina drain keep the breath running through
            // all the shots.
            IceBreath.FreezeImmunity.Value = 0f;
            IceBreath.MaxDuration.Value = 30f;
            Character front = TestArea.Spawn(deck + forward * 5f + Vector3.up * 0.2f, false, true);
            Character side = TestArea.Spawn(deck + forward * 7f + Vector3.right * 1.5f + Vector3.up * 0.2f, false, true);
            yield return new WaitForSeconds(0.5f);
            IceBreath.NextCast = 0f;
            // The large top-up makes sure the cast cannot fail for lack of stamina.
            p.AddStamina(1000f);
            IceBreath.StaminaPerSecond.Value = 0f;
            IceBreath.TryCast(p);

            // The native breath plume is white and nearly transparent; these angles show it washing
            // over a target. The game camera is re-enabled afterwards.
            Camera cam = Camera.main;
            GameCamera gc = GameCamera.instance;
            // The game camera is turned off so it does not overwrite the manual camera position on
            // every frame.
            if (gc)
                gc.enabled = false;
            int shot = 0;
            // Three viewpoints around the deck are used, each aimed 4 m ahead of the deck and 1.2
            // m up.
            foreach (Vector3 offset in new[] { new Vector3(-5f, 2.5f, 1f), new Vector3(4f, 3f, -4f), new Vector3(-2f, 2f, 10f) })
            {
                cam.transform.position = deck + offset;
                cam.transform.LookAt(deck + forward * 4f + Vector3.up * 1.2f);
                // The third viewpoint, 10 m forward, waits 2.2 s instead of 1.2 s, so more
                // exposure time builds up before its shot.
                yield return new WaitForSeconds(offset.z > 5f ? 2.2f : 1.2f);
                string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, "ice-breath-" + (++shot) + ".png"));
                // Each shot gets a numbered file name, and the path is made absolute before
                // capturing.
                ScreenCapture.CaptureScreenshot(path);
                // The half-second pause gives the screenshot time to be written before its path is
                // logged.
                yield return new WaitForSeconds(0.5f);
                Plugin.instance.InfoLog("ICE_BREATH_CAPTURE " + path + " frozen=" + IceBreath.IsFrozen(front) + "/" + IceBreath.IsFrozen(side));
            }

            // Stopping the breath ends the stream. Stamina drain goes back to 15 at once, and the
            // other settings are restored by the caller's finally block.
            IceBreath.Stop("capture");
            IceBreath.StaminaPerSecond.Value = 15f;
            // The close-up camera sits 2 m back, 2 m to the side and 1 m up from the front
            // creature's centre.
            cam.transform.position = front.GetCenterPoint() + new Vector3(-2f, 1f, -2f);
            cam.transform.LookAt(front.GetCenterPoint());
            yield return new WaitForSeconds(0.6f);
            string close = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, "ice-breath-" + (++shot) + "-frozen.png"));
            ScreenCapture.CaptureScreenshot(close);
            yield return new WaitForSeconds(0.5f);
            Plugin.instance.InfoLog("ICE_BREATH_CAPTURE " + close);
            // The game camera is turned back on only at the very end. If a step throws before
            // this, it stays off.
            if (gc)
                gc.enabled = true;
        }
    }
}
