/*
 * Plays configured sounds for named spell stages. RuneAudio reads a JSON map from stage name to
 * one or more layer selections, either embedded in the assembly or reread from a lab folder, and
 * Play spawns a RuneAudioVoice holding up to eight layers. Each layer gets its own 3D AudioSource,
 * and a coroutine resolves its clip from already loaded clips or a custom WAV or OGG file, waits
 * out its delay and starts it. The voice ends with its stage's effect, or once no layer is
 * pending, looping or still playing, and then releases the clips it loaded and aborts open
 * requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RenteNix.Test
{
    /// <summary>
    /// One layer of a stage's sound, read from JSON. source is "native", "custom" or "none"; native
    /// clips are matched by name, samples, frequency and channels, and custom ones by file. volume,
    /// distance and delay are clamped where they are used.
    /// </summary>
    internal sealed class RuneAudioSelection
    {
        public string source;
        public string name;
        public string file;
        public string label;
        public int samples;
        public int frequency;
        public int channels;
        public float volume = .5f;
        public float distance = 25f;
        public float delay;
        public bool loop;
    }

    internal static class RuneAudio
    {
        /// <summary>
        /// Layers past eight are dropped, and delays are clamped to the range 0 to 10 s.
        /// </summary>
        internal const int MaxLayers = 8;
        internal const float MaxDelay = 10f;
        private static readonly Dictionary<string, AudioClip> natives = new Dictionary<string, AudioClip>();
        private static string lastJson;
        private static Dictionary<string, List<RuneAudioSelection>> selections;
        internal static bool TestMuted;
        /// <summary>
        /// Only these stages may loop; a loop flag on any other stage is ignored.
        /// </summary>
        private static readonly HashSet<string> loopable = new HashSet<string>
        {
            "InnerCombustionIgnite", "InnerCombustionFire", "PoisonNovaCloud", "CarcassArmor", "Surge",
            "ThunderclapProjectile", "WindScarProjectile", "MagicMissileProjectile", "BlobBombProjectile", "BlobBombFragment",
            "CrystalPillarAura", "CrystalPillarFrost", "LightningChainLink", "LightningChainTarget", "AstralProjectionBody",
            "IceBreathStream", "IceBreathFrost", "IceBreathFrozen", "ModerFlightFlying", "WaterWalkingSurface",
            "WaterWalkingFootLeft", "WaterWalkingFootRight", "CorrosiveRainArea", "CorrosiveRainCloud", "CorrosiveRainTarget",
            "YagluthMadnessTarget", "EnergyWaveBeam", "EnergyWaveImpact", "EnergyWaveShock", "EnergyWaveBurn",
            "UndyingWillActive", "FatalBondsMark", "SoulLinkMark", "EquinoxTurning"
        };
        /// <summary>
        /// Non-null only when Plugin.IsLab holds and a lab.marker file sits in the parent of the
        /// game root; audio then comes from an audio folder beside that file.
        /// </summary>
        internal static string LabFolder
        {
            get
            {
                if (!Plugin.IsLab) return null;
                DirectoryInfo parent = Directory.GetParent(BepInEx.Paths.GameRootPath);
                return parent != null && File.Exists(Path.Combine(parent.FullName, "lab.marker"))
                    ? Path.Combine(parent.FullName, "audio") : null;
            }
        }
        internal static bool Loopable(string stage) => loopable.Contains(stage);

        /// <summary>
        /// A property's value may be a single object or an array; both become a list, with null
        /// entries removed.
        /// </summary>
        private static Dictionary<string, List<RuneAudioSelection>> Parse(string json)
        {
            var result = new Dictionary<string, List<RuneAudioSelection>>();
            foreach (JProperty property in JObject.Parse(json).Properties())
            {
                List<RuneAudioSelection> values = property.Value.Type == JTokenType.Array
                    ? property.Value.ToObject<List<RuneAudioSelection>>()
                    : new List<RuneAudioSelection> { property.Value.ToObject<RuneAudioSelection>() };
                result[property.Name] = values.Where(s => s != null).ToList();
            }
            return result;
        }

        /// <summary>
        /// In lab mode the file is reread on every call and reparsed only when its text changed.
        /// Otherwise the embedded resource is read once and cached.
        /// </summary>
        private static Dictionary<string, List<RuneAudioSelection>> Selections()
        {
            string labFolder = LabFolder, json;
            if (labFolder != null)
                json = File.ReadAllText(Path.Combine(labFolder, "assignments.json"));
            else
            {
                // Both fields are set together after the first parse, so from then on this returns
                // the cache.
                if (selections != null && lastJson != null) return selections;
                using (var stream = typeof(RuneAudio).Assembly.GetManifestResourceStream("RuneAudioAssignments.json"))
                using (var reader = new StreamReader(stream)) json = reader.ReadToEnd();
            }
            if (json != lastJson)
            {
                selections = Parse(json);
                lastJson = json;
            }
            return selections;
        }

        /// <summary>
        /// Any failure to read or parse, such as a missing file, counts as having no entry.
        /// </summary>
        internal static bool HasOverride(string stage)
        {
            try { return Selections()?.ContainsKey(stage) == true; }
            catch { return false; }
        }

        /// <summary>
        /// Returns null when graphics are off, when the stage has no entry, or when all its layers
        /// are "none". Exceptions are logged and also give null.
        /// </summary>
        internal static RuneAudioVoice Play(string stage, Vector3 point, Transform parent = null)
        {
            if (!NetworkMagic.Graphics) return null;
            try
            {
                var all = Selections();
                if (all == null || !all.TryGetValue(stage, out List<RuneAudioSelection> chosen)) return null;
                var active = chosen.Where(s => s.source != "none").Take(MaxLayers).ToList();
                if (active.Count == 0) return null;
                var obj = new GameObject("AncientRunes_Audio_" + stage);
                obj.transform.position = point;
                // The voice keeps its world position when parented, then moves with the parent.
                if (parent) obj.transform.SetParent(parent, true);
                var voice = obj.AddComponent<RuneAudioVoice>();
                voice.Begin(stage, active);
                return voice;
            }
            catch (Exception exception)
            {
                Plugin.instance.InfoLog("RUNE_AUDIO_SKIPPED " + stage + ": " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Cached by full signature. A cached clip that has since been destroyed fails Unity's null
        /// check, which triggers a new search. When nothing matches, null is returned and nothing
        /// is cached, so the search runs again next time.
        /// </summary>
        internal static AudioClip Native(RuneAudioSelection s)
        {
            string key = s.name + "|" + s.samples + "|" + s.frequency + "|" + s.channels;
            if (natives.TryGetValue(key, out AudioClip clip) && clip) return clip;
            clip = Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(c => c && c.name == s.name
                && c.samples == s.samples && c.frequency == s.frequency && c.channels == s.channels);
            if (clip) natives[key] = clip;
            return clip;
        }
    }

    internal sealed class RuneAudioVoice : MonoBehaviour
    {
        private string stage;
        /// <summary>
        /// Found above the voice in the hierarchy in Begin; the stages bound to them stop when they
        /// end.
        /// </summary>
        private Character target;
        private PoisonCloud cloud;
        private sealed class Layer
        {
            internal AudioSource source;
            internal AudioClip owned;
            internal UnityWebRequest request;
            /// <summary>
            /// pending stays true until the clip is ready and its delay has passed; failed marks a
            /// layer that got no clip.
            /// </summary>
            internal bool pending = true, failed;
            /// <summary>
            /// After this time a non-looping layer counts as finished even if it is still playing:
            /// clip length plus 1 s.
            /// </summary>
            internal float expires;
        }
        private readonly List<Layer> layers = new List<Layer>();
        internal bool Playing => layers.Any(l => l.source && l.source.isPlaying);
        internal bool Looping => layers.Any(l => !l.failed && l.source && l.source.loop);
        internal int LayerCount => layers.Count;

        /// <summary>
        /// Called once after AddComponent. Each layer's coroutine runs up to its first yield right
        /// away.
        /// </summary>
        internal void Begin(string stage, IList<RuneAudioSelection> sounds)
        {
            this.stage = stage;
            target = GetComponentInParent<Character>();
            cloud = GetComponentInParent<PoisonCloud>();
            for (int index = 0; index < sounds.Count; index++)
            {
                var selection = sounds[index];
                var source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1; source.rolloffMode = AudioRolloffMode.Linear;
                // Linear rolloff from 1 unit out to the configured distance, which is clamped to 1
                // to 100.
                source.minDistance = 1; source.maxDistance = Mathf.Clamp(selection.distance, 1f, 100f);
                source.volume = Mathf.Clamp01(selection.volume);
                source.mute = RuneAudio.TestMuted;
                // Looping needs both the selection's flag and a stage in the loopable set.
                source.loop = selection.loop && RuneAudio.Loopable(stage);
                var layer = new Layer { source = source };
                layers.Add(layer);
                StartCoroutine(Load(layer, selection, index));
            }
        }

        private IEnumerator Load(Layer l, RuneAudioSelection s, int index)
        {
            // The delay counts from Begin, so load time falls inside it rather than being added: a
            // 2 s delay with a 0.5 s load still starts at 2 s, and a load longer than the delay
            // plays as soon as it finishes.
            float due = Time.time + Mathf.Clamp(s.delay, 0f, RuneAudio.MaxDelay);
            if (s.source == "native")
                l.source.clip = RuneAudio.Native(s);
            else if (s.source == "custom")
            {
                // Only a bare file name is accepted; any directory part fails the layer.
                if (string.IsNullOrEmpty(s.file) || Path.GetFileName(s.file) != s.file
                    || s.file.Contains("/") || s.file.Contains("\\")) { Fail(l, index); yield break; }
                string extension = Path.GetExtension(s.file).ToLowerInvariant();
                if (extension != ".wav" && extension != ".ogg") { Fail(l, index); yield break; }
                string labFolder = RuneAudio.LabFolder;
                // Custom files come from the lab's assets folder, or else from an audio folder
                // next to the plugin assembly.
                string path = labFolder != null ? Path.Combine(labFolder, "assets", s.file) : Path.Combine(
                    Path.GetDirectoryName(typeof(RuneAudio).Assembly.Location), "audio", s.file);
                if (!File.Exists(path)) { Fail(l, index); yield break; }
                l.request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri,
                    extension == ".wav" ? AudioType.WAV : AudioType.OGGVORBIS);
                l.request.timeout = 15;
                yield return l.request.SendWebRequest();
                if (l.request.result == UnityWebRequest.Result.Success)
                {
                    l.owned = DownloadHandlerAudioClip.GetContent(l.request);
                    l.source.clip = l.owned;
                }
                // A failed request leaves the clip empty, so the check below fails the layer.
                l.request.Dispose(); l.request = null;
            }
            // Layers whose source was destroyed or that got no clip fail here, including those
            // with an unknown source value.
            if (!l.source || !l.source.clip) { Fail(l, index); yield break; }
            while (Time.time < due) yield return null;
            l.pending = false;
            l.expires = Time.time + l.source.clip.length + 1f;
            l.source.Play();
        }

        private void Fail(Layer l, int index)
        {
            l.pending = false; l.failed = true;
            // The layer number starts at 1 and is shown only when the voice has more than one
            // layer.
            Plugin.instance.InfoLog("RUNE_AUDIO_MISSING " + stage + (layers.Count > 1 ? " #" + (index + 1) : ""));
        }
        /// <summary>
        /// Only raises each layer's range, capped at 100; it never lowers it.
        /// </summary>
        internal void AudibleAtLeast(float distance)
        {
            foreach (var layer in layers)
                if (layer.source && layer.source.maxDistance < distance) layer.source.maxDistance = Mathf.Min(distance, 100f);
        }

        private void Update()
        {
            // The fire stages follow the target's center and end when it dies or InnerCombustion
            // stops reporting it as marked or burning. CarcassArmor ends with the armor, and
            // PoisonNovaCloud at the cloud's end time.
            if (stage == "InnerCombustionIgnite" || stage == "InnerCombustionFire")
            {
                if (!target || target.IsDead()
                    || (stage == "InnerCombustionIgnite" ? !InnerCombustion.Marked(target) : !InnerCombustion.Burning(target)))
                {
                    Destroy(gameObject); return;
                }
                transform.position = target.GetCenterPoint();
            }
            if (stage == "CarcassArmor" && (!target || target.IsDead() || !CarcassArmor.Active(target)))
            { Destroy(gameObject); return; }
            if (stage == "PoisonNovaCloud" && (!cloud || PoisonNova.Now >= cloud.End)) { Destroy(gameObject); return; }
            // The voice stays while any usable layer is pending, looping, or playing before its
            // expiry; otherwise it destroys itself, including when every layer failed.
            foreach (var l in layers)
                if (!l.failed && l.source && (l.pending || l.source.loop || l.source.isPlaying && Time.time < l.expires)) return;
            Destroy(gameObject);
        }

        private void OnDisable()
        {
            foreach (var l in layers) if (l.source) l.source.Stop();
        }

        /// <summary>
        /// Aborts loads still in flight and destroys only the clips this voice created; native
        /// clips are shared and left alone.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var l in layers)
            {
                if (l.request != null)
                {
                    l.request.Abort(); l.request.Dispose(); l.request = null;
                }
                if (l.source) l.source.Stop();
                if (l.owned) Destroy(l.owned);
            }
        }
    }
}
