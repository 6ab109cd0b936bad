// Stand-in for Unity: asset bundles (the bundle file is a text list of asset paths; each loads as a blank asset
// of its kind), Resources, audio clips and sources, animators and clips, playables and web requests on files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Playables;

namespace UnityEngine
{
    /// <summary>
    /// Assets here are blank objects made by extension from a bundle file's path list and cached
    /// per path, so repeated loads return the same objects. Requests, audio and animation only
    /// record state and complete at once.
    /// </summary>
    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, AssetBundle> Loaded = new(StringComparer.OrdinalIgnoreCase);
        private static GameObject _holder;
        private string _file;
        private string[] _paths;
        private readonly Dictionary<string, Object[]> _assets = new();

        // Prefabs sit under one inactive root, so they never wake.
        internal static Transform Holder => (_holder ? _holder : _holder = new GameObject("AssetBundleAssets", typeof(Transform), true)).transform;

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0, 0);
        /// <summary>
        /// The crc and offset are ignored: the whole file is read as a path list and nothing is
        /// checked.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0);
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            string full = Path.GetFullPath(path);
            // Loading a file that is already loaded returns the same bundle, whereas Unity returns
            // null and logs an error for a bundle that is already loaded.
            if (Loaded.TryGetValue(full, out var b) && b) return b;
            if (!File.Exists(full)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            var lines = File.ReadAllLines(full).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            return Loaded[full] = new AssetBundle { _file = full, _paths = lines, name = Path.GetFileName(full) };
        }

        public string[] GetAllAssetNames() => _paths.Select(p => p.ToLowerInvariant()).ToArray();
        // A full path, a file name, or a file name without its extension, in any case.
        private string Resolve(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _paths.FirstOrDefault(p => p.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? _paths.FirstOrDefault(p => Path.GetFileName(p).Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? _paths.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p).Equals(name, StringComparison.OrdinalIgnoreCase));
        }
        public bool Contains(string name) => Resolve(name) != null;

        // The main asset first, then its sub-assets; made once per path.
        private Object[] Load(string path)
        {
            if (path == null) return new Object[0];
            if (_assets.TryGetValue(path, out var a)) return a;
            string n = Path.GetFileNameWithoutExtension(path);
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".prefab": case ".fbx": case ".obj": case ".blend":
                    var root = new GameObject(n);
                    root.transform.SetParent(Holder, false);
                    var body = new GameObject(n + "_mesh");
                    body.transform.SetParent(root.transform, false);
                    var mesh = new Mesh { name = n, bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one) };
                    var smr = body.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = mesh;
                    smr.sharedMaterial = new Material(Shader.Find("Standard")) { name = n };
                    a = new Object[] { root, mesh };
                    break;
                case ".anim": a = new Object[] { new AnimationClip { name = n, length = 1f } }; break;
                case ".png": case ".jpg": case ".jpeg": case ".tga": case ".psd":
                    var tex = new Texture2D(64, 64) { name = n };
                    a = new Object[] { tex, Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
                    break;
                case ".mat": a = new Object[] { new Material(Shader.Find("Standard")) { name = n } }; break;
                case ".ogg": case ".wav": case ".mp3":
                    a = new Object[] { AudioClip.Create(n, 44100, 1, 44100, false) };
                    break;
                default: a = new Object[0]; break;
            }
            return _assets[path] = a;
        }
        public Object LoadAsset(string name) => Load(Resolve(name)).FirstOrDefault();
        public T LoadAsset<T>(string name) where T : Object => Load(Resolve(name)).OfType<T>().FirstOrDefault();
        public Object LoadAsset(string name, Type type) => Load(Resolve(name)).FirstOrDefault(type.IsInstanceOfType);
        public Object[] LoadAssetWithSubAssets(string name) => Load(Resolve(name)).ToArray();
        public T[] LoadAllAssets<T>() where T : Object => _paths.SelectMany(Load).OfType<T>().ToArray();
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Builtin = new();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Scene.Find<T>(true);
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtin.TryGetValue(path, out var o))
                o = Builtin[path] = typeof(T) == typeof(Font) ? new Font(Path.GetFileNameWithoutExtension(path)) : typeof(T) == typeof(Mesh) ? new Mesh { name = path } : null;
            return o as T;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Always done, unlike Unity, where it turns true only when the operation finishes.
        /// </summary>
        public bool isDone => true;
    }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        // The reader fills the samples at once, as for a clip that is not streamed.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
            pcmsetpositioncallback?.Invoke(0);
            pcmreadercallback?.Invoke(c._data);
            return c;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;        public bool isPlaying => _playing && clip;
        /// <summary>
        /// Play only raises a flag, so isPlaying stays true until Stop, while in Unity it turns
        /// false once a clip that does not loop has finished.
        /// </summary>
        public void Play() => _playing = true;
        public void Stop() => _playing = false;
    }

    public class Avatar : Object { }

    public class AnimationEvent
    {
        public string functionName = "", stringParameter = "";
        public float time, floatParameter;
        public int intParameter;
        public Object objectReferenceParameter;
    }

    public class AnimationClip : Object
    {
        private AnimationEvent[] _events = new AnimationEvent[0];
        public float length { get; set; }
        public bool isLooping { get; set; }
        // Like Unity: the events are copies each way.
        public AnimationEvent[] events { get => _events.Select(Copy).ToArray(); set => _events = (value ?? new AnimationEvent[0]).Select(Copy).ToArray(); }
        private static AnimationEvent Copy(AnimationEvent e) => new()
        { functionName = e.functionName, stringParameter = e.stringParameter, time = e.time, floatParameter = e.floatParameter, intParameter = e.intParameter, objectReferenceParameter = e.objectReferenceParameter };
    }

    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] _clips = new AnimationClip[0];
        // Settable here so a stand-in can build a controller with its clips.
        public virtual AnimationClip[] animationClips { get => (AnimationClip[])_clips.Clone(); set => _clips = (AnimationClip[])(value ?? new AnimationClip[0]).Clone(); }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> _over = new();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        private AnimationClip[] Originals => runtimeAnimatorController ? runtimeAnimatorController.animationClips : new AnimationClip[0];
        /// <summary>
        /// Setting animationClips here does nothing, while in Unity the property is read-only.
        /// </summary>
        public override AnimationClip[] animationClips { get => Originals.Select(c => _over.TryGetValue(c, out var o) && o ? o : c).ToArray(); set { } }
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (var c in Originals) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, (_over.TryGetValue(c, out var o) ? o : null)));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides) { foreach (var kv in overrides) if (kv.Key) _over[kv.Key] = kv.Value; }
    }

    public class Animator : Behaviour
    {
        /// <summary>
        /// Any parameter name is accepted and stored, while Unity's Animator warns about parameters
        /// its controller does not define and keeps no value for them.
        /// </summary>
        private readonly Dictionary<int, object> _params = new();
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public static int StringToHash(string name) { unchecked { int h = 23; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        private T Get<T>(int id, T def) => _params.TryGetValue(id, out var v) && v is T t ? t : def;
        public void SetBool(string name, bool value) => _params[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => _params[id] = value;
        public bool GetBool(string name) => Get(StringToHash(name), false);
        public bool GetBool(int id) => Get(id, false);
        public void SetFloat(string name, float value) => _params[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => _params[id] = value;
        public float GetFloat(string name) => Get(StringToHash(name), 0f);
        public float GetFloat(int id) => Get(id, 0f);
    }
}

namespace UnityEngine.Playables
{
    internal sealed class GraphState { public bool Valid = true; public double Speed = 1d; }

    public struct Playable
    {
        internal GraphState _g;
        public bool IsValid() => _g != null && _g.Valid;
        public void SetSpeed(double value) { if (_g != null) _g.Speed = value; }
    }

    public struct PlayableGraph
    {
        internal GraphState _g;
        public static PlayableGraph Create() => new() { _g = new GraphState() };
        public bool IsValid() => _g != null && _g.Valid;
        public void Destroy() { if (_g != null) _g.Valid = false; }
        public Playable GetRootPlayable(int index) => new() { _g = _g };
    }

    public static class AnimationPlayableUtilities
    {
        // The clip "plays" on a graph that only holds its speed.
        public static Playable PlayClip(Animator animator, AnimationClip clip, out PlayableGraph graph)
        {
            graph = PlayableGraph.Create();
            return graph.GetRootPlayable(0);
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] _data;        public void Dispose() { }
    }
    public class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string _uri;
        private AudioClip _clip;
        /// <summary>
        /// The audio type is ignored, and the clip is blank and built on the first read after a
        /// successful send.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) { _uri = url; }
        // A blank clip named after the file.
        public AudioClip audioClip => _data == null ? null : _clip ??= AudioClip.Create(Path.GetFileNameWithoutExtension(new Uri(_uri).LocalPath), 44100, 1, 44100, false);
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    // Only file URLs are served: the request completes as soon as it is sent.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public DownloadHandler downloadHandler { get; set; }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            isDone = true;
            string path = null;
            try { var u = new Uri(url); if (u.IsFile) path = u.LocalPath; } catch (UriFormatException) { path = url; }
            if (path != null && File.Exists(path))
            {
                result = Result.Success;
                if (downloadHandler != null) downloadHandler._data = File.ReadAllBytes(path);
            }
            else { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri.AbsoluteUri, audioType);
    }
}
