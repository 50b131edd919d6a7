/*
 * Gives the local player a rune item that, when used, wraps them in a lightning aura and
 * multiplies their run speed until a timer, a state change or a lack of stamina ends the effect.
 * SurgeSystem holds the whole effect as shared static state. TryCast checks the player and the
 * cooldown, copies the admin settings into the Active fields, spawns the aura object and charges
 * stamina once. Tick ends the effect when a condition fails, and Stop removes it. Two Harmony
 * postfixes read the copied settings to change run speed and sprint stamina drain for the owner
 * only. SurgeAura builds the visual when the aura starts, and SurgeEffectTest rewrites the preset
 * file to test both visual paths before restoring it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RenteNix.Test
{
    internal static class SurgeEffectTest
    {
        /// <summary>
        /// Throws to abort the test at the first failed check; otherwise logs a pass line tagged
        /// with the message.
        /// </summary>
        static void Check(bool value, string message)
        {
            if (!value) throw new Exception(message);
            Plugin.instance.InfoLog("SURGE_EFFECT_PASS " + message);
        }

        /// <summary>
        /// Coroutine; every step yields frames so that aura Start calls and deferred destroys have
        /// finished before the next check runs.
        /// </summary>
        internal static IEnumerator Run(Player p)
        {
            string preset = Path.Combine(Path.GetDirectoryName(
                RenteNix.Test.PresetVfx.CombustionPreset.LabOverride), "Surge.json");
            // Keeps the exact original bytes so the finally block can put the preset file back
            // unchanged, even if a check throws.
            byte[] original = File.ReadAllBytes(preset);
            try
            {
                // Waits at most 10 seconds for the player to leave states that TryCast rejects;
                // after that it goes on and the cast check may fail.
                float until = Time.time + 10f;
                while ((p.IsAttached() || p.InAttack()
                    || p.IsTeleporting() || p.InCutscene()) && Time.time < until) yield return null;
                File.WriteAllText(preset, "{\"useDefault\":true}");
                // Clears any running effect, resets the cooldown and adds 200 stamina, which
                // covers the largest allowed activation cost.
                SurgeSystem.Stop(); SurgeSystem.NextCast = 0f; p.AddStamina(200f);
                // Two frames let SurgeAura.Start build the visual before the particle systems are
                // counted.
                Check(SurgeSystem.TryCast(p), "default cast"); yield return null; yield return null;
                Check(SurgeSystem.Aura.GetComponentsInChildren<ParticleSystem>().Length != 0,
                    "default lightning preserved");
                SurgeSystem.Stop(); yield return null;
                File.WriteAllText(preset,
                    "{\"schema\":2,\"prefab\":\"fx_Lightning\",\"effectPlayback\":\"continuous\"}");
                // The cast is made right after the file changes, with no rebuild step, so the
                // preset must be read at cast time.
                SurgeSystem.NextCast = 0f; p.AddStamina(200f);
                Check(SurgeSystem.TryCast(p), "custom cast without rebuild");
                yield return null; yield return null;
                RenteNix.Test.PresetVfx.AttachedStatusPreset custom =
                    SurgeSystem.Aura.GetComponentInChildren<RenteNix.Test.PresetVfx.AttachedStatusPreset>();
                Check(custom != null, "custom aura attached");
                yield return new WaitForSeconds(0.5f);
                // The Unity bool conversion is false for a destroyed object, so this also proves
                // the custom object was not destroyed early.
                Check(custom && SurgeSystem.Active, "custom survives while active");
                SurgeSystem.Stop(); yield return null; yield return null;
                // Destroy takes effect at the end of a frame, so the test waits two frames before
                // expecting the child preset to be gone.
                Check(!custom && !SurgeSystem.Active, "custom removed on stop");
            }
            finally { SurgeSystem.Stop(); File.WriteAllBytes(preset, original); }
        }
    }

    internal static class SurgeSystem
    {
        /// <summary>
        /// ActivationOnly makes sprinting free; AdditionalSprintDrain keeps normal drain and adds
        /// ExtraDrain on top.
        /// </summary>
        internal enum StaminaMode { ActivationOnly, AdditionalSprintDrain }
        internal const string RuneName = "RenteNix_SurgeRune";
        /// <summary>
        /// Admin-only settings. They are read only inside TryCast, so edits apply from the next
        /// activation.
        /// </summary>
        internal static ConfigEntry<StaminaMode> Mode;
        internal static ConfigEntry<float> Duration, Cost, Multiplier, ExtraDrain, Cooldown;
        internal static bool Ready;
        internal static Player Owner;
        /// <summary>
        /// Both values use Time.time. The cooldown is counted from activation: with Duration 10 and
        /// Cooldown 15, a recast is allowed 5 seconds after the effect ends.
        /// </summary>
        internal static float EndsAt, NextCast;
        internal static StaminaMode ActiveMode;
        /// <summary>
        /// Copies of the settings taken at cast time, so the patches are not affected by edits made
        /// while the effect runs.
        /// </summary>
        internal static float ActiveMultiplier, ActiveDrain;
        internal static GameObject Aura;
        /// <summary>
        /// Remembers the last caster so that a different player object resets the effect and the
        /// cooldown.
        /// </summary>
        static Player lastOwner;
        static Plugin host;
        /// <summary>
        /// Needs both fields. Stop clears both, and a destroyed Aura also compares equal to null.
        /// </summary>
        internal static bool Active { get { return Owner != null && Aura != null; } }

        internal static void Initialize(Plugin plugin, Harmony harmony)
        {
            host = plugin;
            Mode = host.Config.Bind("Surge", "StaminaMode", StaminaMode.ActivationOnly,
                new ConfigDescription("ActivationOnly: custo inicial e corrida gratuita. " +
                    "AdditionalSprintDrain: custo inicial, corrida normal e gasto adicional " +
                    "enquanto corre. Alteracoes valem na proxima ativacao.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Duration = Bind("Duration", 10f, 1f, 60f, "Duracao em segundos, nos dois modos.");
            Cost = Bind("ActivationStamina", 20f, 0f, 200f,
                "Estamina gasta uma vez na ativacao, nos dois modos.");
            Multiplier = Bind("RunSpeedMultiplier", 1.8f, 1f, 4f,
                "Multiplicador da velocidade de corrida; nao altera caminhada.");
            ExtraDrain = Bind("AdditionalStaminaPerSecond", 6f, 0f, 50f,
                "Gasto adicional por segundo de corrida apenas no modo AdditionalSprintDrain.");
            Cooldown = Bind("Cooldown", 15f, 0f, 120f,
                "Recarga em segundos contada desde a ativacao; nao permite acumular efeitos.");
            // Registration waits for vanilla prefabs because the rune is cloned from the Stone
            // item.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            CommandManager.Instance.AddConsoleCommand(new SurgeCommand());
            harmony.Patch(AccessTools.Method(typeof(Player), "GetRunSpeedFactor"),
                postfix: new HarmonyMethod(typeof(SurgeSystem), "Speed"));
            // The Drain postfix takes the second argument of ModifyRunStaminaDrain by position, as
            // __1.
            harmony.Patch(AccessTools.Method(typeof(SEMan), "ModifyRunStaminaDrain"),
                postfix: new HarmonyMethod(typeof(SurgeSystem), "Drain"));
        }

        /// <summary>
        /// The range makes the configuration keep each value between min and max, for example a
        /// Duration from 1 to 60.
        /// </summary>
        static ConfigEntry<float> Bind(string key, float value, float min, float max, string description)
        {
            return host.Config.Bind("Surge", key, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(min, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        static void Register()
        {
            CustomItem item = new CustomItem(RuneName, "Stone", new ItemConfig
            {
                Name = "Runa de Eikthyr Surge",
                Description = "Envolve voce em eletricidade e acelera a corrida. " +
                    "Use na hotbar mantendo suas armas. Configure pelo F1."
            });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1; shared.m_maxQuality = 1; shared.m_weight = 0.2f;
            // Draws a 64x64 icon: transparent outside radius 29, dark fill inside, and two slanted
            // cyan strokes between rows 15 and 49.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float radius = new Vector2(x - 32, y - 32).magnitude;
                // The strokes are 5 pixels wide. At y=32 they cover x 18 to 22 and x 32 to 36; at
                // y=16 the integer offset 8 moves them to x 26 to 30 and x 40 to 44.
                bool bolt = (Math.Abs(x - (20 + Math.Abs(y - 32) / 2)) < 3 ||
                    Math.Abs(x - (34 + Math.Abs(y - 32) / 2)) < 3) && y > 14 && y < 50;
                pixels[y * 64 + x] = radius > 29 ? Color.clear :
                    bolt ? Color.cyan : new Color(0.08f, 0.18f, 0.23f, 1f);
            }
            tex.SetPixels(pixels); tex.Apply();
            shared.m_icons = new[] { Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
            // If registration fails, the exception leaves Ready false and the handler still
            // subscribed.
            if (!RuneRegistry.RegisterItem(item))
                throw new InvalidOperationException("Surge rune registration failed");
            // Unsubscribing makes the registration run only once.
            Ready = true; PrefabManager.OnVanillaPrefabsAvailable -= Register;
            host.InfoLog("RENTENIX_SURGE_REGISTERED");
        }

        internal static bool TryCast(Player player)
        {
            if (!ZNet.instance || player.IsDead() || player.InCutscene() || player.IsTeleporting()
                || player.IsAttached() || player.InAttack() || player.IsDodgeInvincible()
                || player.IsStaggering()) return false;
            // A new player object clears the old effect and cooldown.
            if (lastOwner != player) { Stop(); NextCast = 0f; lastOwner = player; }
            // One effect at a time; casting again never stacks or extends it.
            if (Active || Time.time < NextCast)
            {
                player.Message(MessageHud.MessageType.Center, "Surge ativo ou recarregando.");
                return false;
            }
            if (!player.HaveStamina(Cost.Value))
            {
                player.Message(MessageHud.MessageType.Center, "Estamina insuficiente para Surge.");
                return false;
            }
            Owner = player; ActiveMode = Mode.Value; ActiveMultiplier = Multiplier.Value;
            ActiveDrain = ExtraDrain.Value; EndsAt = Time.time + Duration.Value; NextCast = Time.time + Cooldown.Value;
            // Attaches the aura at the player's origin; its SurgeAura.Start builds the visuals
            // later.
            Aura = new GameObject("RenteNix_SurgeAura"); Aura.transform.SetParent(player.transform, false);
            Aura.AddComponent<SurgeAura>();
            // Stamina is taken only after every check has passed, so a refused cast costs nothing.
            player.UseStamina(Cost.Value);
            player.Message(MessageHud.MessageType.Center, "Eikthyr Surge: " + Duration.Value.ToString("0") + "s");
            host.InfoLog("RENTENIX_SURGE_CAST mode=" + ActiveMode + " duration=" + Duration.Value);
            return true;
        }

        internal static void Tick()
        {
            // Removes an orphaned aura whose owner was already cleared.
            if (Owner == null) { if (Aura) Stop(); return; }
            // Ends on timeout, death, teleport, attachment, owner no longer the local player, lost
            // network, a destroyed aura, or, in drain mode, running out of stamina.
            if (!Aura || Owner != Player.m_localPlayer || Owner.IsDead() || Owner.IsTeleporting()
                || Owner.IsAttached() || Time.time >= EndsAt || !ZNet.instance ||
                (ActiveMode == StaminaMode.AdditionalSprintDrain && !Owner.HaveStamina())) Stop();
        }

        /// <summary>
        /// Can be called any number of times. The fields are cleared at once, so Active is false
        /// before Unity's deferred destroy happens.
        /// </summary>
        internal static void Stop()
        {
            if (Aura) UnityEngine.Object.Destroy(Aura); Aura = null; Owner = null;
        }

        /// <summary>
        /// Scales only the owner's run factor, for example 1.0 becomes 1.8 with the default
        /// setting; walking is unaffected.
        /// </summary>
        static void Speed(Player __instance, ref float __result)
        {
            if (!Active || Owner != __instance) return;
            __result *= ActiveMultiplier;
        }

        static void Drain(SEMan __instance, ref float __1)
        {
            if (!Active || Owner.GetSEMan() != __instance) return;
            // ActivationOnly sets the drain to 0. The other mode adds ActiveDrain, for example 6
            // more with the default setting.
            __1 = ActiveMode == StaminaMode.ActivationOnly ? 0f : __1 + ActiveDrain;
        }

        internal static void Give(Player player)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(RuneName);
            // Clones the item data so the stack in the inventory does not share the prefab's
            // instance, and links the drop prefab so the item can be dropped.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (!player.GetInventory().AddItem(item))
                player.Message(MessageHud.MessageType.Center, "Inventario cheio.");
        }

        sealed class SurgeCommand : ConsoleCommand
        {
            public override string Name { get { return "rentenix_surge"; } }
            public override string Help { get { return "Entrega a runa Surge experimental."; } }
            public override void Run(string[] args)
            {
                // Does nothing outside a world or without a local player.
                if (Player.m_localPlayer && ZNet.instance) Give(Player.m_localPlayer);
            }
        }
    }

    /// <summary>
    /// Attaches a local Lightning visual to the owner, using a custom preset when one exists.
    /// Clones of the native effect lose their behaviours, colliders, rigidbodies
    /// and audio sources.
    /// </summary>
    public sealed class SurgeAura : MonoBehaviour
    {
        /// <summary>
        /// Name of the last native effect prefab that was cloned.
        /// </summary>
        internal static string SourceName;

        void Start()
        {
            // Builds no visual or sound when graphics are off, so the test's particle check
            // depends on this flag.
            if (!NetworkMagic.Graphics) return;
            Character character = GetComponentInParent<Character>();
            RuneAudio.Play("Surge", character.GetCenterPoint(), transform);
            RenteNix.Test.PresetVfx.AttachedStatusPreset custom =
                RenteNix.Test.PresetVfx.AttachedStatusPreset.Create(character, "Surge");
            if (custom)
            {
                // A custom preset is re-parented under the aura with its world position kept, so
                // Stop removes it with the aura.
                custom.transform.SetParent(transform, true);
                return;
            }
            // Reads the private static hash that SEMan uses for the lightning status.
            int hash = (int)AccessTools.Field(typeof(SEMan), "s_statusEffectLightning").GetValue(null);
            StatusEffect native = ObjectDB.instance.GetStatusEffect(hash);
            if (!native) throw new InvalidOperationException("Native Lightning status not found");
            // Clones are made under an inactive parent so their components stay inactive until the
            // stripping below has removed them.
            GameObject staging = new GameObject("SurgeInactiveStaging");
            staging.SetActive(false);
            try
            {
                foreach (EffectList.EffectData data in native.m_startEffects.m_effectPrefabs)
                {
                    if (!data.m_enabled || !data.m_prefab || data.m_prefab.name != "fx_Lightning") continue;
                    SourceName = data.m_prefab.name;
                    Plugin.instance.InfoLog("RENTENIX_SURGE_NATIVE source=" + SourceName + " components=" +
                        string.Join(",", Array.ConvertAll(data.m_prefab.GetComponentsInChildren<Component>(true),
                        c => c ? c.GetType().Name : "null")));
                    // Removes behaviours, colliders, rigidbodies and audio so only the renderers
                    // and particles remain.
                    GameObject clone = UnityEngine.Object.Instantiate(data.m_prefab, staging.transform, false);
                    foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                        UnityEngine.Object.DestroyImmediate(behaviour);
                    foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
                        UnityEngine.Object.DestroyImmediate(collider);
                    foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
                        UnityEngine.Object.DestroyImmediate(body);
                    foreach (AudioSource audio in clone.GetComponentsInChildren<AudioSource>(true))
                        UnityEngine.Object.DestroyImmediate(audio);
                    // Stays inactive while it is moved under the active aura.
                    clone.SetActive(false);
                    clone.transform.SetParent(transform, false);
                    // Turns the character's centre point into the aura's local space.
                    clone.transform.localPosition = transform.InverseTransformPoint(
                        GetComponentInParent<Character>().GetCenterPoint());
                    // Sets the scale to the character's diameter when the effect entry asks for
                    // scaling.
                    if (data.m_scale) clone.transform.localScale = Vector3.one *
                        GetComponentInParent<Character>().GetRadius() * 2f;
                    foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule main = ps.main;
                        // Looping with no stop action keeps the particles alive for the whole
                        // effect instead of ending after one burst.
                        main.loop = true;
                        main.stopAction = ParticleSystemStopAction.None;
                        Plugin.instance.InfoLog("RENTENIX_SURGE_PARTICLE " + ps.name
                            + " shape=" + ps.shape.shapeType);
                    }
                    clone.SetActive(true);
                    foreach (ParticleSystem particles in clone.GetComponentsInChildren<ParticleSystem>())
                        particles.Play();
                }
                // If no fx_Lightning entry produced a child, this throws rather than leaving an
                // empty aura.
                if (transform.childCount == 0) throw new InvalidOperationException("Native Lightning visual missing");
            }
            finally { UnityEngine.Object.Destroy(staging); }
        }
    }
}
