/*
 * Tracks characters burning from the energy wave. It gives each one a flame effect sized to the
 * target and scaled by stack count, and adds a stack-count icon beside its name on enemy health
 * bars. EnergyBurnTracker polls every 0.25 seconds and reads burn state through
 * EnergyWave.Burning. EnergyWaveBurnVisual reads the stack count on its own timer and changes
 * particle emission only when that count changes. EnergyBurnHud walks the EnemyHud's private bar
 * map by reflection and uses the tracker to decide which bars get an icon.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Reflection;

namespace RenteNix.Test
{
    /// <summary>Explicit burn trackers: no broad object scan, only owner-published targets.</summary>
    internal static class EnergyBurnTracker
    {
        private static readonly Dictionary<Character, EnergyWaveBurnVisual> burning =
            new Dictionary<Character, EnergyWaveBurnVisual>();
        private static float next;
        internal static int Count { get { return burning.Count; } }

        internal static bool Tracked(Character c)
        {
            return c && burning.ContainsKey(c);
        }

        internal static void Tick()
        {
            // Without a network instance, all tracking and visuals are dropped.
            if (!ZNet.instance)
            {
                if (burning.Count > 0)
                {
                    Clear();
                }
                return;
            }
            if (Time.time < next)
            {
                return;
            }
            next = Time.time + 0.25f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c is Player || burning.ContainsKey(c) || !EnergyWave.Burning(c))
                {
                    continue;
                }
                // A null value marks a tracked target that has no visual yet. The loop below fills
                // it in when graphics are on.
                burning[c] = null;
            }
            // Removal uses a copied key array because the dictionary changes during the loop.
            foreach (Character c in burning.Keys.ToArray())
            {
                EnergyWaveBurnVisual visual = burning[c];
                if (!c || c.IsDead() || !EnergyWave.Burning(c))
                {
                    if (visual)
                    {
                        ZNetScene.Destroy(visual.gameObject);
                    }
                    burning.Remove(c);
                }
                else if (NetworkMagic.Graphics && !visual)
                {
                    GameObject rootObject = new GameObject("AncientRunes_EnergyWaveBurnHolder");
                    rootObject.transform.SetParent(c.transform, false);
                    rootObject.transform.position = c.GetCenterPoint();
                    EnergyWaveBurnVisual b = rootObject.AddComponent<EnergyWaveBurnVisual>();
                    b.Target = c;
                    burning[c] = b;
                }
            }
        }

        internal static void Clear()
        {
            foreach (EnergyWaveBurnVisual b in burning.Values)
            {
                if (b)
                {
                    ZNetScene.Destroy(b.gameObject);
                }
            }
            burning.Clear();
        }
    }

    internal sealed class EnergyWaveBurnVisual : MonoBehaviour
    {
        internal Character Target;
        private RuneStageVisual stage;
        private GameObject fire;
        private ParticleSystem[] systems;
        private float[] rates;
        private float next;
        private int shown = -1;
        internal bool HasNative { get { return fire != null; } }

        private void Start()
        {
            stage = RuneStageVisual.Attach(transform, "EnergyWaveBurn");
            // With a custom burn preset, or with no target, only the stage visual is used and
            // HasNative stays false.
            if (PresetVfx.CombustionPreset.HasCustom("EnergyWaveBurn") || !Target)
            {
                return;
            }
            // Scale is the target radius times 1.6, clamped to the range 0.6 to 3. Radius 0.5
            // gives 0.8, and radius 3 gives 3.
            fire = EnergyWave.Copy(EnergyWave.BurnFxPrefab, transform, Vector3.zero,
                Quaternion.identity, Mathf.Clamp(Target.GetRadius() * 1.6f, 0.6f, 3f), true);
            if (!fire)
            {
                return;
            }
            systems = fire.GetComponentsInChildren<ParticleSystem>(true);
            rates = new float[systems.Length];
            for (int i = 0; i < systems.Length; ++i)
            {
                ParticleSystem.MainModule main = systems[i].main;
                // Looping with no stop action keeps the fire running for as long as the holder
                // exists. The original emission rates are saved as the base for stack scaling.
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
                rates[i] = systems[i].emission.rateOverTimeMultiplier;
            }
            fire.SetActive(true);
        }

        private void Update()
        {
            if (!fire || !Target || Time.time < next)
            {
                return;
            }
            next = Time.time + 0.25f;
            int stacks = EnergyWave.BurnStacks(Target);
            // shown starts at -1, so the first read always applies a scale.
            if (stacks == shown)
            {
                return;
            }
            shown = stacks;
            // Emission goes from 40% at one stack to full at MaxStacks. With MaxStacks 5 and 3
            // stacks, t is 0.5, giving 0.7. Mathf.Lerp clamps t, so 0 stacks gives 0.4 and stacks
            // above the cap give 1. A cap of 1 or less always gives full emission.
            float amount = Mathf.Lerp(0.4f, 1f,
                EnergyWave.MaxStacks.Value <= 1 ? 1f : (stacks - 1f) / (EnergyWave.MaxStacks.Value - 1f));
            for (int i = 0; i < systems.Length; ++i)
            {
                if (systems[i])
                {
                    ParticleSystem.EmissionModule emission = systems[i].emission;
                    emission.rateOverTimeMultiplier = rates[i] * amount;
                }
            }
        }
    }

    internal static class EnergyBurnHud
    {
        private const string Name = "AncientRunes_EnergyBurnIcon";
        private static readonly FieldInfo hudsField =
            AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static FieldInfo charField;
        private static FieldInfo nameField;
        private static PropertyInfo widthProp;
        internal static int Shown;

        internal static void UpdateHuds(EnemyHud __instance)
        {
            // Runs only while there are tracked burns, or icons left from the last pass. This way
            // icons are hidden once after tracking empties, and then the work stops.
            if (!NetworkMagic.Graphics || !EnergyWave.BurnIcon
                || (EnergyBurnTracker.Count == 0 && Shown == 0))
            {
                return;
            }
            IDictionary map = hudsField.GetValue(__instance) as IDictionary;
            if (map == null || map.Count == 0)
            {
                return;
            }
            Shown = 0;
            foreach (DictionaryEntry entry in map)
            {
                object hud = entry.Value;
                if (hud == null)
                {
                    continue;
                }
                // The bar's field lookups are resolved from the first bar's type and cached for
                // all later bars and calls.
                if (charField == null)
                {
                    Type type = hud.GetType();
                    charField = AccessTools.Field(type, "m_character");
                    nameField = AccessTools.Field(type, "m_name");
                }
                Character c = charField.GetValue(hud) as Character;
                Component nameText = nameField.GetValue(hud) as Component;
                if (!c || !nameText)
                {
                    continue;
                }
                // Only tracked characters get an icon, so a bar shows no stacks for a target the
                // tracker has already dropped.
                int stacks = EnergyBurnTracker.Tracked(c) ? EnergyWave.BurnStacks(c) : 0;
                // The icon is found by name under the name text, so it is built once per bar and
                // then reused.
                Transform icon = nameText.transform.Find(Name);
                if (stacks <= 0)
                {
                    if (icon)
                    {
                        icon.gameObject.SetActive(false);
                    }
                    continue;
                }
                if (!icon)
                {
                    GameObject obj = new GameObject(Name, typeof(RectTransform), typeof(Image));
                    RectTransform rect = (RectTransform)obj.transform;
                    rect.SetParent(nameText.transform, false);
                    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                    rect.pivot = new Vector2(0f, 0.5f);
                    rect.sizeDelta = new Vector2(22f, 22f);
                    Image image = obj.GetComponent<Image>();
                    image.sprite = EnergyWave.BurnIcon;
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                    icon = rect;
                    // The count label is a clone of the name text object, so it reuses that
                    // object's text component and styling. Its children are removed, and it is
                    // anchored just right of the icon.
                    GameObject countObj = UnityEngine.Object.Instantiate(nameText.gameObject, rect, false);
                    countObj.name = "Count";
                    foreach (Transform child in countObj.transform)
                    {
                        UnityEngine.Object.Destroy(child.gameObject);
                    }
                    RectTransform countRect = (RectTransform)countObj.transform;
                    countRect.anchorMin = countRect.anchorMax = new Vector2(1f, 0.5f);
                    countRect.pivot = new Vector2(0f, 0.5f);
                    countRect.anchoredPosition = new Vector2(2f, 0f);
                }
                Component label = icon.Find("Count")?.GetComponent(nameText.GetType());
                // The text is set by reflection on the label's own component type.
                System.Reflection.PropertyInfo textProp = label
                    ? AccessTools.Property(label.GetType(), "text") : null;
                if (textProp != null)
                {
                    textProp.SetValue(label, "x" + stacks, null);
                }
                if (widthProp == null)
                {
                    widthProp = AccessTools.Property(nameText.GetType(), "preferredWidth");
                }
                // Half the name's preferred width plus 3 puts the icon's left edge just past the
                // right end of text centered on the name. Without the property, a width of 60 is
                // assumed, giving x 33.
                float width = widthProp != null ? (float)widthProp.GetValue(nameText, null) : 60f;
                ((RectTransform)icon).anchoredPosition = new Vector2(width * 0.5f + 3f, 0f);
                icon.gameObject.SetActive(true);
                // Shown counts the icons made visible this pass, which keeps the next call running
                // while any remain.
                ++Shown;
            }
        }
    }
}
