/*
 * Drives a scripted check of spell-stage audio as a Unity coroutine. It rewrites assignments.json
 * in the lab folder with custom, native and layered clip selections, fires spell effects, waits
 * fixed intervals, and asserts on the RuneAudioVoice objects and AudioSources that appear. Check
 * throws on the first failed assertion, which ends the coroutine. The finally block writes back
 * the settings bytes read at the start, resets muting, destroys leftover voices and deletes only
 * the asset files this run created.
 */
using System.Collections;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace RenteNix.Test;

static class RuneAudioTest
{
    /// <summary>
    /// A failure throws instead of logging, so the run stops and goes straight to the finally
    /// cleanup. Each pass is logged under a fixed RUNE_AUDIO_PASS prefix.
    /// </summary>
    static void Check(bool ok, string message)
    {
        if (!ok) throw new System.Exception(message);
        Plugin.instance.InfoLog("RUNE_AUDIO_PASS " + message);
    }
    internal static IEnumerator Run(Player p)
    {
        var folder = RuneAudio.LabFolder;
        var path = System.IO.Path.Combine(folder, "assignments.json");
        // This read happens before the try, so the finally can always restore the exact prior
        // bytes. If the file is missing, it throws before any state is touched.
        var original = System.IO.File.ReadAllBytes(path);
        // Holds only the assets this run wrote, so files that were already in assets are never
        // deleted.
        var copied = new System.Collections.Generic.List<string>();
        try
        {
            RuneAudio.TestMuted = true;
            var settings = new System.Collections.Generic.Dictionary<string, RuneAudioSelection>();
            foreach (var ext in new[] { "wav", "ogg" })
            {
                var bytes = System.IO.File.ReadAllBytes(System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, "../../valheim-vfx-workbench/evidence/audio-fixtures/tone." + ext)));
                // The asset name is the lowercase hex SHA-256 of the clip bytes plus its
                // extension, so identical content maps to the same name and an existing copy is
                // reused.
                string hash; using (var sha = System.Security.Cryptography.SHA256.Create()) hash = System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                var file = hash + "." + ext;
                var copiedPath = System.IO.Path.Combine(folder, "assets", file);
                if (!System.IO.File.Exists(copiedPath)) { System.IO.File.WriteAllBytes(copiedPath, bytes); copied.Add(copiedPath); }
                var selection = new RuneAudioSelection { source = "custom", file = file, volume = 0.1f, loop = false };
                settings["InnerCombustion"] = selection;
                System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(settings));
                InnerCombustion.Smoke(p.GetCenterPoint(), 5f);
                yield return new WaitForSeconds(0.25f);
                Check(Object.FindObjectsByType<RuneAudioVoice>(FindObjectsSortMode.None).Any(v => v.Playing), "custom burst plays " + ext);
                yield return new WaitForSeconds(1.30f);
                // By now 1.55 seconds have passed since the burst (0.25 + 1.30), and no voice may
                // remain anywhere, so the one-shot has to destroy itself within that window.
                Check(!Object.FindFirstObjectByType<RuneAudioVoice>(), "one-shot cleans itself " + ext);
                // Loop is set only after this iteration's file was written, so the burst check ran
                // unlooped. The same instance is then shared by the three persistent stages, which
                // end up pointing at the last extension's file.
                selection.loop = true;
                settings["InnerCombustionIgnite"] = selection;
                settings["InnerCombustionFire"] = selection;
                settings["PoisonNovaCloud"] = selection;
                settings["PoisonNovaBurst"] = new RuneAudioSelection { source = "custom", file = file, volume = 0.1f };
            }
            // Takes the first loaded clip longer than one second. First throws if there is none.
            var clip = Resources.FindObjectsOfTypeAll<AudioClip>().First(c => c && c.length > 1f);
            // A native selection identifies a built-in clip by its name plus frequency, sample
            // count and channel count, not by a file.
            settings["InnerCombustion"] = new RuneAudioSelection { source = "native", name = clip.name, frequency = clip.frequency, samples = clip.samples, channels = clip.channels };
            System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(settings));
            var native = RuneAudio.Play("InnerCombustion", p.GetCenterPoint(), null);
            Check(native && native.Playing, "native clip resolves by stable metadata");
            Object.Destroy(native.gameObject);
            // Values are boxed to object so that one key can hold an array of layers while the
            // others keep single selections. The settings dictionary itself stays unlayered.
            var layered = settings.ToDictionary(k => k.Key, k => (object)k.Value);
            layered["InnerCombustion"] = new[] {
                new RuneAudioSelection { source = "native", name = clip.name, frequency = clip.frequency, samples = clip.samples, channels = clip.channels, volume = 0.1f, distance = 20f },
                new RuneAudioSelection { source = "native", name = clip.name, frequency = clip.frequency, samples = clip.samples, channels = clip.channels, volume = 0.2f, distance = 60f, delay = 0.6f }
            };
            System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(layered));
            var both = RuneAudio.Play("InnerCombustion", p.GetCenterPoint(), null);
            var sources = both ? both.GetComponents<AudioSource>() : new AudioSource[0];
            // sources[1] must be the second layer, carrying its own 60 distance and 0.2 volume.
            Check(both && both.LayerCount == 2 && sources.Length == 2 && Mathf.Approximately(sources[1].maxDistance, 60f) && Mathf.Approximately(sources[1].volume, 0.2f), "two layered sounds with their own settings in one stage");
            yield return new WaitForSeconds(.2f);
            // At 0.2 s the second layer, with its 0.6 delay, must still be silent. At 0.9 s (0.2 +
            // 0.7) it must be playing.
            Check(sources[0].isPlaying && !sources[1].isPlaying, "first layer plays at once, second waits its delay");
            yield return new WaitForSeconds(.7f);
            Check(sources[1].isPlaying, "delayed layer starts after its delay");
            foreach (var v in Object.FindObjectsByType<RuneAudioVoice>(FindObjectsSortMode.None)) Object.Destroy(v.gameObject);
            // Object.Destroy takes effect at the end of the frame, so waiting one frame keeps the
            // destroyed voices out of the later counts.
            yield return null;

            // Rewrites the single-selection settings: native InnerCombustion, plus looping Ignite,
            // Fire and Cloud.
            System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(settings));
            var target = TestArea.Spawn(p.transform.position + Vector3.forward * 3f, false, true);
            // The large health pool keeps the target alive through the damage step.
            target.SetHealth(1000f);
            InnerCombustion.ApplyMark(target);
            yield return new WaitForSeconds(.3f);
            Check(target.GetComponentsInChildren<RuneAudioVoice>().Count(v => v.Playing) == 1, "Ignite audio starts once");
            yield return new WaitForSeconds(1.2f);
            Check(target.GetComponentsInChildren<RuneAudioVoice>().Count(v => v.Playing) == 1, "Ignite loop survives clip end without duplicates");
            var hit = new HitData { m_point = target.GetCenterPoint() }; hit.m_damage.m_blunt = 1f; hit.SetAttacker(p);
            // ApplyDamage is not public, so it is called by reflection. The next check expects
            // burning with still exactly one playing voice: the fire voice replaces the Ignite
            // voice instead of adding to it.
            AccessTools.Method(typeof(Character), "ApplyDamage").Invoke(target, new object[] { hit, false, false, HitData.DamageModifier.Normal });
            yield return new WaitForSeconds(.5f);
            Check(target.GetComponentsInChildren<RuneAudioVoice>().Count(v => v.Playing) == 1 && InnerCombustion.Burning(target), "fire replaces Ignite audio");

            PoisonNova.NextCast = 0f;
            Check(PoisonNova.TryCast(p), "Poison cast");
            yield return new WaitForSeconds(.3f);
            // Single throws unless exactly one cloud exists.
            var cloud = Object.FindObjectsByType<PoisonCloud>(FindObjectsSortMode.None).Single();
            Check(cloud.GetComponentsInChildren<RuneAudioVoice>().Count(v => v.Playing) == 2, "Poison burst and cloud independent");
            yield return new WaitForSeconds(1.2f);
            // After 1.5 s the non-looping burst has ended, leaving only the looping cloud voice.
            Check(cloud.GetComponentsInChildren<RuneAudioVoice>().Count(v => v.Playing) == 1, "only persistent cloud loop remains");
            yield return new WaitForSeconds(10f);
            // Ten seconds later the cloud must be destroyed and no voice may exist on the target
            // or anywhere else.
            Check(!cloud && target.GetComponentsInChildren<RuneAudioVoice>().Length == 0 && !Object.FindFirstObjectByType<RuneAudioVoice>(), "all stage voices cleaned at expiry");
        }
        finally
        {
            RuneAudio.TestMuted = false;
            System.IO.File.WriteAllBytes(path, original);
            foreach (var v in Object.FindObjectsByType<RuneAudioVoice>(FindObjectsSortMode.None)) Object.Destroy(v.gameObject);
            foreach (var file in copied) if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
        }
    }
}
