/*
 * Builds visual-only copies of effect prefabs, plays a cast announcement at a point, and keeps a
 * marker icon beside the name label of each mad character on the enemy HUD. Copy instantiates a
 * prefab under an inactive staging object, strips it, places it, and activates it. Create and the
 * burst's fallback both go through Copy. UpdateHuds reads EnemyHud's private hud dictionary by
 * reflection on every call. It adds, moves, or hides one named icon child per label, and it counts
 * the active icons in Shown.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RenteNix.Test;

/// <summary>
/// Visual-only copies of effect prefabs for Yagluth's madness. The prefab is instantiated
/// under an inactive staging parent, stripped of scripts, colliders, rigidbodies and lights
/// (and audio unless kept), its mesh renderers are hidden, and it is then reparented or
/// placed in the world, scaled and activated.
/// </summary>
internal static class YagluthMadnessDefault
{
    /// <summary>
    /// A stripped copy of any prefab, parented to <paramref name="parent"/> or placed at
    /// <paramref name="position"/>. loop: particle systems are set to loop with no stop action.
    /// keepAudio: the copy's audio sources are kept instead of removed.
    /// </summary>
    internal static GameObject Copy(string prefab, Transform parent, Vector3 position, float scale,
        bool loop, bool keepAudio)
    {
        GameObject source = PrefabManager.Instance.GetPrefab(prefab);
        if (!source) return null;
        // The staging parent is inactive, so the copy is inactive in the hierarchy while it is
        // being stripped, and its scripts' Awake and OnEnable do not run first.
        GameObject stage = new GameObject("AncientRunes_MadnessStaging");
        stage.SetActive(false);
        GameObject go = UnityEngine.Object.Instantiate(source, stage.transform, false);
        // DestroyImmediate is used because Destroy would wait until the end of the frame, after
        // the copy has already been activated below.
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            UnityEngine.Object.DestroyImmediate(mb);
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(c);
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(rb);
        foreach (var light in go.GetComponentsInChildren<Light>(true))
            UnityEngine.Object.DestroyImmediate(light);
        if (!keepAudio)
            foreach (var audio in go.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(audio);
        // With mesh renderers disabled, what stays visible is mainly particle systems, plus audio
        // when keepAudio is set.
        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            mr.enabled = false;
        go.name = "AncientRunes_MadnessDefault_" + prefab;
        if (parent)
        {
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
        }
        else
        {
            // Detaching from the stage here is needed because the stage is destroyed further down,
            // and it would take any child with it.
            go.transform.SetParent(null, false);
            go.transform.position = position;
        }
        // For an unparented copy this local rotation is also its world rotation.
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one * scale;
        // When loop is false, the particle systems keep the prefab's own loop and stop settings.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            if (loop)
            {
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
            }
        }
        // Logs each particle system's scaling mode, simulation space, maximum start size, world x
        // scale and material/shader names, with "-" where there is none.
        Plugin.instance.InfoLog("YAGLUTH_MADNESS_FX " + prefab + " " + string.Join("; ", go.GetComponentsInChildren<ParticleSystem>(true)
            .Select(ps => { var m = ps.main; var r = ps.GetComponent<ParticleSystemRenderer>();
                return ps.name + " mode=" + m.scalingMode + " space=" + m.simulationSpace
                    + " size=" + m.startSize.constantMax.ToString("0.0") + " lossy=" + ps.transform.lossyScale.x.ToString("0.0")
                    + " mat=" + (r && r.sharedMaterial ? r.sharedMaterial.name + "/" + (r.sharedMaterial.shader ? r.sharedMaterial.shader.name : "-") : "-"); })));
        // Safe only because the copy was reparented away from the stage above; Destroy is deferred
        // to the end of the frame.
        UnityEngine.Object.Destroy(stage);
        go.SetActive(true);
        return go;
    }

    internal static GameObject Create(Transform parent)
    {
        // Returns null when the prefab is not found, as Copy does.
        return Copy("GoblinShaman_projectile_fireball", parent, Vector3.zero, TargetScale, true, false);
    }

    /// <summary>
    /// TargetScale is used only by Create; CastScale multiplies the fallback nova size in the
    /// burst.
    /// </summary>
    internal static float TargetScale = 0.45f;

    internal static float CastScale = 1f;
}

/// <summary>
/// Announces Yagluth's madness cast at a point: plays the cast sound, then the combustion
/// preset effect, falling back to a stripped copy of the nova effect scaled by the madness radius.
/// </summary>
internal sealed class YagluthMadnessBurst : MonoBehaviour
{
    internal static void Play(Vector3 point)
    {
        // The caller only places a host object, and the sound and effect start from Start, not
        // here.
        GameObject go = new GameObject("AncientRunes_YagluthMadnessCast");
        go.transform.position = point;
        go.AddComponent<YagluthMadnessBurst>();
    }

    private void Start()
    {
        Vector3 p = transform.position;
        RuneAudioVoice voice = RuneAudio.Play("YagluthMadnessCast", p, null);
        if (voice)
            voice.AudibleAtLeast(YagluthMadness.AudibleDistance); // an alert, not ambience
        // The stripped nova copy is used only when the preset's Play returns false. Its scale is
        // CastScale times Radius/8 clamped to 0.5..2.5: a radius of 20 gives 2.5, 12 gives 1.5,
        // and 2 gives 0.5.
        if (!PresetVfx.CombustionPreset.Play(p, "YagluthMadnessCast"))
        {
            // fallback: a stripped copy of the nova effect, destroyed after a delay
            GameObject copy = YagluthMadnessDefault.Copy("fx_goblinking_nova", null, p,
                YagluthMadnessDefault.CastScale * Mathf.Clamp(YagluthMadness.Radius.Value / 8f, 0.5f, 2.5f), false, true);
            if (copy)
                UnityEngine.Object.Destroy(copy, 8f);
        }
        // The host is single-use; the fallback copy has no parent and lives on until its own
        // 8-second timer runs out.
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>Yagluth's madness markers on his EnemyHud bar.</summary>
internal static class MadnessHud
{
    private const string Name = "AncientRunes_MadnessIcon";

    private static readonly System.Reflection.FieldInfo hudsField =
        AccessTools.Field(typeof(EnemyHud), "m_huds");

    // Entry fields are resolved once off the first entry.
    private static System.Reflection.FieldInfo charField;
    private static System.Reflection.FieldInfo nameField;
    private static System.Reflection.PropertyInfo widthProp;

    internal static int Shown; // icons active in the last pass (debug)

    internal static void UpdateHuds(EnemyHud __instance)
    {
        // It skips only when nothing is tracked and the last pass showed nothing. So after
        // tracking empties, one more pass still runs to hide the icons that are left.
        if (!NetworkMagic.Graphics || !YagluthMadness.Icon
            || (MadnessTracker.Count == 0 && Shown == 0))
            return;
        if (!(hudsField.GetValue(__instance) is System.Collections.IDictionary huds) || huds.Count == 0)
            return; // field missing or no huds: indicator stays off

        // Shown is reset before the loop, so it counts only this pass.
        Shown = 0;
        foreach (DictionaryEntry pair in huds)
        {
            object entry = pair.Value;
            if (entry is null) continue;
            // Both fields are taken from the first non-null entry's type and reused for all later
            // entries and calls.
            if (charField is null)
            {
                Type t = entry.GetType();
                charField = AccessTools.Field(t, "m_character");
                nameField = AccessTools.Field(t, "m_name");
            }
            var ch = charField.GetValue(entry) as Character;
            var label = nameField.GetValue(entry) as Component;
            if (!ch || !label) continue;
            bool mad = MadnessTracker.Tracked(ch) && YagluthMadness.IsMad(ch);
            // The icon is found by name, so one child per label is made once and reused across
            // passes.
            Transform icon = label.transform.Find(Name);
            if (!mad)
            {
                if (icon) icon.gameObject.SetActive(false);
                continue;
            }
            if (!icon)
            {
                GameObject go = new GameObject(Name, typeof(RectTransform), typeof(Image));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(label.transform, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                // Centre anchors with a right-edge pivot let the anchoredPosition below set where
                // the icon's right edge sits, measured from the label's centre.
                rt.pivot = new Vector2(1f, 0.5f);
                rt.sizeDelta = new Vector2(24f, 24f);
                Image img = go.GetComponent<Image>();
                img.sprite = YagluthMadness.Icon;
                img.preserveAspect = true;
                img.raycastTarget = false;
                icon = rt;
            }
            if (widthProp is null)
                widthProp = AccessTools.Property(label.GetType(), "preferredWidth");
            // With a preferred width of 100, x is -53, so the icon ends 3 units left of centred
            // text. With no such property the 60 fallback gives -33.
            float width = widthProp != null ? (float)widthProp.GetValue(label, null) : 60f;
            ((RectTransform)icon).anchoredPosition = new Vector2(-width * 0.5f - 3f, 0f);
            icon.gameObject.SetActive(true);
            Shown++;
        }
    }
}
