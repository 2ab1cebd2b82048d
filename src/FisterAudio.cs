/*
 * Loads a fixed set of MP3 sound effects from the plugin folder in the background. It plays them
 * through a capped pool of 2D audio sources on one persistent object. Play calls made before
 * loading finishes are queued and replayed once every request completes. Loop drives one dedicated
 * looping source per sound name. A generation counter lets Shutdown cancel a load in progress and
 * tear everything down, after which Initialize can run again.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace BeltaLin
{
    internal static class FisterAudio
    {
        private const float Master = 0.5f;
        private static readonly string[] SoundNames =
        {
            "crack","criticalhit","damage-taken","disintegrated","explode","fail-100-punch",
            "footstep","grab-lunge","groundpoundscream","kill","kill2","lunge",
            "overcharge-dash-loop","overcharge-dash-screech","parry-success","punch",
            "railing-sonic-boom","reload","shieldbreak","successful-100-punch","uppercutcounter"
        };
        /// <summary>
        /// After a load this holds an entry for every attempted name, with null where a sound
        /// failed to load or decode.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private static readonly List<AudioSource> pool = new List<AudioSource>();
        private static readonly Dictionary<string, AudioSource> loops = new Dictionary<string, AudioSource>();
        private static readonly List<PendingSound> pending = new List<PendingSound>();
        private static readonly List<UnityWebRequest> activeRequests = new List<UnityWebRequest>();
        private static GameObject host;
        private static bool loading, loaded;
        /// <summary>
        /// Incremented by each Initialize and by Shutdown. A loading coroutine keeps working only
        /// while its captured generation still matches.
        /// </summary>
        private static int loadGeneration;
        private static int punchCombo;
        private static float lastPunchTime;

        private struct PendingSound { internal string name; internal Vector3 at; internal float volume, pitch; }
        internal static void Initialize(MonoBehaviour coroutineOwner, string pluginDirectory)
        {
            // Only one load runs at a time, and a finished load is not repeated until Shutdown
            // clears loaded.
            if (loading || loaded || coroutineOwner == null) { return; }
            loading = true;
            int generation = ++loadGeneration;
            EnsureHost();
            coroutineOwner.StartCoroutine(LoadSounds(pluginDirectory, generation));
        }

        private static IEnumerator LoadSounds(string pluginDirectory, int generation)
        {
            var requests = new List<UnityWebRequest>(SoundNames.Length);
            try
            {
                string root = Path.Combine(pluginDirectory, "assets", "sounds");
                foreach (string name in SoundNames)
                {
                    // Building an absolute file URI from the full path lets UnityWebRequest read a
                    // local file. All requests are sent before any is awaited, so they load
                    // concurrently.
                    UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                        new System.Uri(Path.GetFullPath(Path.Combine(root, name + ".mp3"))).AbsoluteUri,
                        AudioType.MPEG);
                    requests.Add(request);
                    activeRequests.Add(request);
                    request.SendWebRequest();
                }
                while (true)
                {
                    // Checked every frame, so a Shutdown during the wait ends the coroutine before
                    // it writes any clips or flags.
                    if (generation != loadGeneration) { yield break; }
                    bool done = true;
                    for (int i = 0; i < requests.Count; i++) { done &= requests[i].isDone; }
                    if (done) { break; }
                    yield return null;
                }

                // Requests were added in SoundNames order, so index i pairs each request with its
                // name. Failed or undecodable sounds are stored as null, which PlayLoaded treats
                // as silence.
                for (int i = 0; i < requests.Count; i++)
                {
                    UnityWebRequest request = requests[i];
                    string name = SoundNames[i];
                    AudioClip clip = null;
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        try
                        {
                            clip = DownloadHandlerAudioClip.GetContent(request);
                            if (clip != null)
                            {
                                clip.name = "fister_" + name;
                                UnityEngine.Object.DontDestroyOnLoad(clip);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            FisterPlugin.Log.LogWarning("Could not decode Fister sound " + name + ": " + ex.Message);
                        }
                    }
                    else
                    {
                        FisterPlugin.Log.LogWarning("Could not load Fister sound " + name + ": " + request.error);
                    }
                    clips[name] = clip;
                }
                // Only the load that still owns the current generation marks loading complete and
                // flushes the queued sounds.
                if (generation != loadGeneration) { yield break; }
                loaded = true;
                loading = false;
                for (int i = 0; i < pending.Count; i++) { PlayLoaded(pending[i].name, pending[i].at, pending[i].volume, pending[i].pitch); }
                pending.Clear();
                FisterPlugin.Log.LogInfo("Loaded " + clips.Count + " original Fister sounds.");
            }
            finally
            {
                // Runs both on normal completion and on yield break, so every request is disposed.
                // The loading flag is reset only by the current generation.
                foreach (UnityWebRequest request in requests)
                {
                    activeRequests.Remove(request);
                    request.Dispose();
                }
                if (generation == loadGeneration) { loading = false; }
            }
        }

        internal static void PlayPunch(Vector3 at)
        {
            // Punches more than 0.65 seconds apart restart the combo. The gap is measured in
            // unscaled time, so Time.timeScale does not stretch it. Each punch raises pitch by
            // 0.08 up to the twelfth: three quick punches play at 1.0, 1.08 and 1.16, and from the
            // twelfth on the pitch stays at 1.88.
            if (Time.unscaledTime - lastPunchTime > 0.65f)
            {
                punchCombo = 0;
            }
            punchCombo = Mathf.Min(12, punchCombo + 1);
            lastPunchTime = Time.unscaledTime;
            Play("punch", at, 1f, 1f + (punchCombo - 1) * 0.08f);
        }

        internal static void Play(string name, Vector3 at, float volume = 1f, float pitch = 1f)
        {
            if (!loaded)
            {
                // Up to 32 requests are held while sounds are not yet loaded; any beyond that are
                // dropped.
                if (pending.Count < 32) { pending.Add(new PendingSound { name = name, at = at, volume = volume, pitch = pitch }); }
                return;
            }
            PlayLoaded(name, at, volume, pitch);
        }

        private static void PlayLoaded(string name, Vector3 at, float volume, float pitch)
        {
            if (!clips.TryGetValue(name, out AudioClip clip) || clip == null) { return; }
            EnsureHost();
            AudioSource source = null;
            // An idle source is reused first. A new source is added only while the pool holds
            // fewer than 24; otherwise the sound is skipped.
            foreach (AudioSource candidate in pool)
            {
                if (candidate != null && !candidate.isPlaying) { source = candidate; break; }
            }
            if (source == null)
            {
                if (pool.Count >= 24) { return; }
                source = NewSource();
                pool.Add(source);
            }
            ApplyEffectsMixer(source);
            source.pitch = Mathf.Clamp(pitch, 0.5f, 2.5f);
            // Example: a volume of 1 at 60 units from the camera with scale 2 gives 1 × 0.5 × 0.9
            // = 0.45.
            source.PlayOneShot(clip, Mathf.Clamp01(volume * Master * DistanceFalloff(at)));
        }

        internal static void Loop(string name, float volume, float pitch)
        {
            // A near-zero volume means stop. Unlike Play, Loop calls made before loading finishes
            // are ignored rather than queued.
            if (volume <= 0.001f)
            {
                if (loops.TryGetValue(name, out AudioSource stopping) && stopping != null && stopping.isPlaying) { stopping.Stop(); }
                return;
            }
            if (!loaded || !clips.TryGetValue(name, out AudioClip clip) || clip == null) { return; }
            EnsureHost();
            // Each name gets its own looping source outside the pool. It is created once and then
            // only retuned, so calling Loop every frame adjusts volume and pitch without
            // restarting the clip.
            if (!loops.TryGetValue(name, out AudioSource source) || source == null)
            {
                source = NewSource();
                source.loop = true;
                source.clip = clip;
                loops[name] = source;
            }
            ApplyEffectsMixer(source);
            source.volume = Mathf.Clamp01(volume * Master);
            source.pitch = Mathf.Clamp(pitch, 0.5f, 2.5f);
            if (!source.isPlaying) { source.Play(); }
        }

        internal static void StopLoops()
        {
            foreach (AudioSource source in loops.Values)
            {
                if (source != null) { source.Stop(); }
            }
        }

        internal static void Shutdown()
        {
            // Bumping the generation makes any running LoadSounds exit at its next check.
            // Destroying host also removes every pooled and looping source, so those lists only
            // need clearing.
            loadGeneration++;
            foreach (UnityWebRequest request in activeRequests)
            {
                if (request != null && !request.isDone)
                {
                    request.Abort();
                }
            }
            StopLoops();
            if (host != null) { Object.Destroy(host); host = null; }
            foreach (AudioClip clip in clips.Values)
            {
                if (clip != null) { Object.Destroy(clip); }
            }
            clips.Clear();
            pool.Clear();
            loops.Clear();
            pending.Clear();
            loading = false;
            loaded = false;
            punchCombo = 0;
        }

        private static void EnsureHost()
        {
            if (host == null)
            {
                host = new GameObject("BeltaLinAudio");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
        }
        /// <summary>
        /// EnsureHost must run first because host is used directly. A spatialBlend of 0 makes the
        /// sources 2D, and DistanceFalloff handles distance instead.
        /// </summary>
        private static AudioSource NewSource() { AudioSource s = host.AddComponent<AudioSource>(); s.playOnAwake = false; s.spatialBlend = 0f; ApplyEffectsMixer(s); return s; }

        private static void ApplyEffectsMixer(AudioSource source)
        {
            try
            {
                // Looks up the game's AudioManager through reflection, using its static _instance
                // field and its private _fxGroup mixer group. If any step finds nothing, the
                // source keeps its current output, and exceptions are logged at debug level only.
                System.Type audioManagerType = typeof(BeltaLin.Player).Assembly.GetType("AudioManager");
                FieldInfo instanceField = audioManagerType != null ?
                    audioManagerType.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic) :
                    null;
                object audioManager = instanceField != null ? instanceField.GetValue(null) : null;
                FieldInfo groupField = audioManagerType != null ?
                    audioManagerType.GetField("_fxGroup", BindingFlags.Instance | BindingFlags.NonPublic) :
                    null;
                var effectsGroup = groupField != null ?
                    groupField.GetValue(audioManager) as UnityEngine.Audio.AudioMixerGroup :
                    null;
                if (effectsGroup != null)
                {
                    source.outputAudioMixerGroup = effectsGroup;
                }
            }
            catch (System.Exception ex)
            {
                FisterPlugin.Log.LogDebug("Fister audio is using the default mixer route: " + ex.Message);
            }
        }

        private static float DistanceFalloff(Vector3 at)
        {
            Camera cam = Camera.main;
            if (cam == null) { return 1f; }
            // Distance is divided by the controller's scale, which is at least 0.01 and 1 when
            // there is no controller, so larger scales shrink the effective distance. Volume stays
            // full up to 20 scaled units, then drops by 0.01 per unit to a floor of 0.3: 30 units
            // gives 0.9 and 180 units gives 0.3.
            float scaled = Vector3.Distance(cam.transform.position, at) / Mathf.Max(0.01f, FisterPlugin.Instance != null && FisterPlugin.Instance.Controller != null ? FisterPlugin.Instance.Controller.Scale : 1f);
            return Mathf.Clamp(1f - Mathf.Max(0f, scaled - 20f) / 100f, 0.3f, 1f);
        }
    }
}
