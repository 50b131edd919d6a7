// Stand-in for UnityEngine's audio (AudioClip with real sample data, AudioSource timed by Time.time), animation (Animator, clips, curves) and UnityEngine.Networking (UnityWebRequest reading file:// URIs, WAV decoding).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// AudioClip keeps its samples in a flat interleaved float array, and AudioSource works out its
    /// play position and isPlaying from Time.time each time they are read. Animator stores
    /// parameter values in a dictionary keyed by name hash. UnityWebRequest.SendWebRequest reads a
    /// local file at once and passes the bytes to its download handler's Receive, which decodes a
    /// texture or audio and sets error on failure. The request turns that error into its result,
    /// then finishes the operation it returns.
    /// </summary>
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var c = new AudioClip { name = name, samples = Math.Max(0, lengthSamples), channels = Math.Max(1, channels), frequency = Math.Max(1, frequency) };
            c.data = new float[c.samples * c.channels];
            if (pcmreadercallback != null) { pcmsetpositioncallback?.Invoke(0); pcmreadercallback(c.data); }
            return c;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels; this.data = (float[])this.data.Clone();
            for (int i = 0; i < data.Length && this.data.Length > 0; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }
    }
    public class AudioSource : Behaviour
    {
        float startedAt = float.NaN, pausedAt = float.NaN, offset; bool playing; int owner;
        List<(AudioClip clip, float end)> shots = new List<(AudioClip, float)>();
        void Own() { if (owner != GetInstanceID()) { shots = new List<(AudioClip, float)>(); playing = false; startedAt = pausedAt = float.NaN; owner = GetInstanceID(); } }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        float Elapsed => !float.IsNaN(pausedAt) ? pausedAt : float.IsNaN(startedAt) ? 0f : Math.Max(0f, Time.time - startedAt) * Math.Abs(pitch) + offset;
        public bool isPlaying
        {
            get
            {
                Own(); shots.RemoveAll(s => Time.time >= s.end);
                bool main = playing && float.IsNaN(pausedAt) && clip != null && (loop || Elapsed < clip.length);
                if (playing && !main && float.IsNaN(pausedAt) && !loop) playing = false;
                return main || shots.Count > 0;
            }
        }
        public float time
        {
            get { Own(); if (clip == null || clip.length <= 0f) return 0f; float e = Elapsed; return loop ? e % clip.length : Math.Min(e, clip.length); }
            set { Own(); offset = value; startedAt = Time.time; if (!float.IsNaN(pausedAt)) pausedAt = value; }
        }
        public void Play() { Own(); playing = true; startedAt = Time.time; pausedAt = float.NaN; offset = 0f; }
        public void Stop() { Own(); playing = false; startedAt = pausedAt = float.NaN; offset = 0f; shots.Clear(); }
    }

    // ---- animation ----
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4 }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
    }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
    public class Avatar : Object { public bool isHuman { get; internal set; } }
    [DisallowMultipleComponent]
    public class Animator : Behaviour
    {
        Dictionary<int, object> values = new Dictionary<int, object>(); Animator owner;
        Dictionary<int, object> V { get { if (owner != this) { values = new Dictionary<int, object>(values); owner = this; } return values; } }
        public static int StringToHash(string name)
        {
            unchecked { uint h = 0xFFFFFFFFu; foreach (char c in name ?? "") { h ^= c; for (int k = 0; k < 8; k++) h = (h & 1) != 0 ? 0xEDB88320u ^ (h >> 1) : h >> 1; } return (int)~h; }
        }
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null ? avatar.isHuman : GetBoneTransform(HumanBodyBones.Hips) != null || GetBoneTransform(HumanBodyBones.LeftFoot) != null;
        /// <summary>
        /// Names here are the decimal strings of the stored hashes, not the parameter names Unity
        /// reports from the controller.
        /// </summary>
        public AnimatorControllerParameter[] parameters => values.Keys.Select(k => new AnimatorControllerParameter { name = k.ToString(), type = values[k] is bool ? AnimatorControllerParameterType.Bool : values[k] is int ? AnimatorControllerParameterType.Int : AnimatorControllerParameterType.Float }).ToArray();
        T Get<T>(int id, T def) => V.TryGetValue(id, out var o) && o is T t ? t : def;
        public void SetFloat(int id, float value) => V[id] = value;
        public void SetBool(int id, bool value) => V[id] = value;
        public bool GetBool(int id) => Get(id, false);
        // Clips carry no curves here, so stepping the animator moves nothing.
        public void Update(float deltaTime) { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string n = humanBoneId.ToString();
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n || t.name.EndsWith(":" + n) || t.name.Replace(" ", "") == n);
        }
        /// <summary>
        /// Always zero in this stub, while Unity reports the avatar velocity from the last
        /// evaluated frame.
        /// </summary>
        public Vector3 velocity => Vector3.zero;
    }
    public class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public int intParameter { get; set; }
        public float time { get; set; }
    }
    public class AnimationClip : Motion
    {
        AnimationEvent[] ev = new AnimationEvent[0];
        float len = -1f;
        public float length { get => len >= 0 ? len : 0f; set => len = value; }
        public AnimationEvent[] events { get => (AnimationEvent[])ev.Clone(); set => ev = (AnimationEvent[])value.Clone(); }
        // A clip carries no curves here, so sampling leaves the object as it is.
        public void SampleAnimation(GameObject go, float time) { }
    }
    public class Motion : Object { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        Action<AsyncOperation> done;
        internal void Finish() { isDone = true; done?.Invoke(this); done = null; }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        public string error { get; internal set; }
        internal virtual void Receive(byte[] b, UnityWebRequest req) { bytes = b; }
        public void Dispose() { }
    }
    public class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; private set; }
        public DownloadHandlerTexture() { }
        /// <summary>
        /// The readable flag is ignored in this stub, while in Unity it decides whether the
        /// downloaded texture's pixels can be read from script.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }
        internal override void Receive(byte[] b, UnityWebRequest req) { base.Receive(b, req); var t = new Texture2D(2, 2); if (t.LoadImage(b)) texture = t; else error = "Failed to decode texture"; }
    }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type; readonly string uri;
        public AudioClip audioClip { get; private set; }
        public DownloadHandlerAudioClip(string url, AudioType audioType) { uri = url; type = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri.AbsoluteUri, audioType) { }
        internal override void Receive(byte[] b, UnityWebRequest req)
        {
            base.Receive(b, req);
            string name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(new Uri(uri).AbsolutePath));
            AudioType kind = type == AudioType.UNKNOWN ? (b.Length > 4 && b[0] == 'R' && b[1] == 'I' ? AudioType.WAV : b.Length > 4 && b[0] == 'O' && b[1] == 'g' ? AudioType.OGGVORBIS : AudioType.UNKNOWN) : type;
            audioClip = kind == AudioType.WAV ? AudioDecode.Wav(b, name) : kind == AudioType.OGGVORBIS ? AudioDecode.Ogg(b, name) : null;
            if (audioClip == null) error = "Error: Cannot create FMOD::Sound instance for clip \"" + name + "\"";
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }
    // Reads PCM WAV (8/16/24/32-bit, float) into samples; for Ogg Vorbis reads the stream header and length (samples stay silent).
    internal static class AudioDecode
    {
        public static AudioClip Wav(byte[] b, string name)
        {
            if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int fmt = 0, ch = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4); int len = BitConverter.ToInt32(b, pos + 4); int d = pos + 8;
                if (id == "fmt ") { fmt = BitConverter.ToUInt16(b, d); ch = BitConverter.ToUInt16(b, d + 2); rate = BitConverter.ToInt32(b, d + 4); bits = BitConverter.ToUInt16(b, d + 14); if (fmt == 0xFFFE && len >= 26) fmt = BitConverter.ToUInt16(b, d + 24); }
                else if (id == "data" && ch > 0 && bits > 0)
                {
                    len = Math.Min(len, b.Length - d); int bps = bits / 8, n = len / bps; var s = new float[n - n % ch];
                    for (int i = 0; i < s.Length; i++)
                    {
                        int o = d + i * bps;
                        s[i] = fmt == 3 ? (bits == 64 ? (float)BitConverter.ToDouble(b, o) : BitConverter.ToSingle(b, o))
                            : bits == 8 ? (b[o] - 128) / 128f : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    var clip = AudioClip.Create(name, s.Length / ch, ch, rate, false); clip.SetData(s, 0); return clip;
                }
                pos = d + len + (len & 1);
            }
            return null;
        }
        public static AudioClip Ogg(byte[] b, string name)
        {
            int ch = 0, rate = 0; long granule = 0;
            for (int p = 0; p + 27 <= b.Length;)
            {
                if (b[p] != 'O' || b[p + 1] != 'g' || b[p + 2] != 'g' || b[p + 3] != 'S') return null;
                long g = BitConverter.ToInt64(b, p + 6); int segs = b[p + 26], body = 0;
                for (int i = 0; i < segs; i++) body += b[p + 27 + i];
                int d = p + 27 + segs;
                if (ch == 0 && d + 16 <= b.Length && b[d] == 1 && b[d + 1] == 'v') { ch = b[d + 11]; rate = BitConverter.ToInt32(b, d + 12); }
                if (g > 0) granule = g;
                p = d + body;
            }
            return ch > 0 && rate > 0 ? AudioClip.Create(name, (int)granule, ch, rate, false) : null;
        }
    }
    public class UploadHandler : IDisposable { public byte[] data { get; internal set; } public void Dispose() { } }
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }
        public const string kHttpVerbGET = "GET";
        public string url { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        /// <summary>
        /// The method argument is ignored in this stub, while Unity stores it in the request's
        /// method property.
        /// </summary>
        public UnityWebRequest(string url, string method) { this.url = url; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) { this.url = url; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        /// <summary>
        /// Unlike Unity, which sends asynchronously and supports HTTP, this stub only reads file
        /// URIs and completes synchronously, so the returned operation is already done.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            try
            {
                var u = new Uri(url);
                if (!u.IsFile) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else if (!File.Exists(u.LocalPath)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else
                {
                    byte[] b = File.ReadAllBytes(u.LocalPath);
                    downloadHandler?.Receive(b, this);
                    if (downloadHandler?.error != null) { result = Result.DataProcessingError; error = downloadHandler.error; } else result = Result.Success;
                }
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            isDone = true; op.Finish(); return op;
        }
        public void Abort() { if (!isDone) { result = Result.ConnectionError; error = "Request aborted"; isDone = true; } }
        public void Dispose() { if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose(); if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose(); }
    }
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
