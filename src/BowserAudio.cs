/*
 * Loads every .ogg in one folder into a clip table keyed by name, in the background. It plays
 * clips through three 2D AudioSources parented to a runner behaviour: one for overlapping
 * one-shots, one for a single action sound that can be restarted or faded, and one for a loop.
 * Initialize must run first: it creates the sources and starts loading, and play calls for clips
 * not yet loaded do nothing. Each source is routed to the game's sound mixer group the first time
 * it plays and the group exists. Music sources supplied by callers are routed to the music group.
 * Volumes come from the plugin settings when they exist.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace Alranix.REPO.Bowser
{
    /// <summary>
    /// Loads the boss's OGG sounds from a folder and plays them.
    /// </summary>
    internal static class BowserAudio
    {
        /// <summary>
        /// Keys are lower-case file names with no extension and trailing dots trimmed; a later file
        /// with the same key replaces the earlier clip.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static AudioSource _sfx;   // one-shots
        private static AudioSource _action;
        private static AudioSource _loop;  // looping sounds
        private static MonoBehaviour _runner;
        private static Coroutine _fade;
        /// <summary>
        /// Set only after the argument checks pass, so a rejected call can be retried, but loading
        /// starts at most once.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// Each flag marks a source already given a mixer group; it stays false until
        /// AudioManager.instance and its group exist.
        /// </summary>
        private static bool _sfxRouted;
        private static bool _actionRouted;
        private static bool _loopRouted;
        /// <summary>
        /// Lets repeat calls with the same source skip rerouting while still updating its volume.
        /// </summary>
        private static AudioSource _routedMusicSource;

        /// <summary>
        /// Null until a file named bowser_music.ogg, in any letter case, has loaded.
        /// </summary>
        public static AudioClip MusicClip =>
            Clips.TryGetValue("bowser_music", out var clip) ? clip : null;

        public static void Initialize(string directory, MonoBehaviour runner, ManualLogSource log)
        {
            if (_started || runner == null || string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return;

            _started = true;
            _runner = runner;

            // Each source is made only when missing. spatialBlend 0 makes it 2D, so listener
            // position does not affect volume, and priority 0 is the highest.
            if (_sfx == null)
            {
                var go = new GameObject("PrivaLor SFX");
                go.transform.SetParent(runner.transform, false);
                _sfx = go.AddComponent<AudioSource>();
                _sfx.playOnAwake = false;
                _sfx.spatialBlend = 0f;
                _sfx.volume = 1f;
                _sfx.priority = 0;
            }

            if (_action == null)
            {
                var actionGo = new GameObject("PrivaLor Action SFX");
                actionGo.transform.SetParent(runner.transform, false);
                _action = actionGo.AddComponent<AudioSource>();
                _action.playOnAwake = false;
                _action.spatialBlend = 0f;
                _action.loop = false;
                _action.priority = 0;
            }

            if (_loop == null)
            {
                var loopGo = new GameObject("PrivaLor Loop SFX");
                loopGo.transform.SetParent(runner.transform, false);
                _loop = loopGo.AddComponent<AudioSource>();
                _loop.playOnAwake = false;
                _loop.spatialBlend = 0f;
                _loop.loop = true;
                _loop.priority = 0;
            }

            // Loading is asynchronous; Initialize returns before any clip exists.
            runner.StartCoroutine(LoadAll(directory, log));
        }

        private static IEnumerator LoadAll(string directory, ManualLogSource log)
        {
            // Top folder only; subfolders are not searched.
            var files = Directory.GetFiles(directory, "*.ogg", SearchOption.TopDirectoryOnly);
            for (var i = 0; i < files.Length; i++)
                yield return LoadOne(files[i], log);

            log?.LogInfo("PrivaLor loaded " + Clips.Count + " sound(s). Music: " + (MusicClip != null));
        }

        private static IEnumerator LoadOne(string path, ManualLogSource log)
        {
            var uri = "file:///" + path.Replace("\\", "/");
            using (var request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
            {
                yield return request.SendWebRequest();

                // A failed file is logged and skipped; the rest still load.
                if (!string.IsNullOrEmpty(request.error))
                {
                    log?.LogWarning("PrivaLor could not load " + Path.GetFileName(path) + ": " + request.error);
                    yield break;
                }

                var clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                    yield break;

                clip.name = Path.GetFileNameWithoutExtension(path);
                // The clip keeps its original-case name, but the key is lower-cased; lookups are
                // case sensitive, so callers must pass lower-case keys.
                Clips[clip.name.ToLowerInvariant().TrimEnd('.')] = clip;
            }
        }

        public static void Play(string key, float volumeScale = 1f)
        {
            // Unknown keys and clips still loading are ignored silently.
            if (!Clips.TryGetValue(key, out var clip) || clip == null)
                return;

            if (_sfx == null)
                return;

            // Retried on every call until the mixer group is available.
            RouteSfx();

            var settingsVol = 1f;
            // Full volume without settings; SfxVolume 0.8 with volumeScale 1.5 gives 1.2, clamped
            // to 1.
            if (AlranixBowserPlugin.Settings != null)
                settingsVol = AlranixBowserPlugin.Settings.SfxVolume.Value;

            // PlayOneShot lets several clips overlap on this one source.
            _sfx.PlayOneShot(clip, Mathf.Clamp01(settingsVol * volumeScale));
        }

        public static void PlayFirst(float volumeScale, params string[] keys)
        {
            // Plays only the first key found; later keys are not tried, and if none are loaded
            // nothing plays.
            for (var i = 0; i < keys.Length; i++)
            {
                if (!Clips.ContainsKey(keys[i]))
                    continue;

                Play(keys[i], volumeScale);
                return;
            }
        }

        public static void PlayAction(string key, float volumeScale = 1f)
        {
            if (_action == null || !Clips.TryGetValue(key, out var clip) || clip == null)
                return;

            // Cancelled first, otherwise a running fade would keep lowering the new clip's volume
            // and then stop it.
            StopFade();
            RouteAction();

            // Without settings this falls back to 0.85, not the 1 that Play uses.
            var settingsVol = AlranixBowserPlugin.Settings != null ? AlranixBowserPlugin.Settings.SfxVolume.Value : 0.85f;
            // Stop then Play restarts from the start and cuts off any previous action sound.
            _action.Stop();
            _action.clip = clip;
            _action.volume = Mathf.Clamp01(settingsVol * volumeScale);
            _action.Play();
        }

        public static void PlayActionFirst(float volumeScale, params string[] keys)
        {
            for (var i = 0; i < keys.Length; i++)
            {
                if (!Clips.ContainsKey(keys[i]))
                    continue;

                PlayAction(keys[i], volumeScale);
                return;
            }
        }

        public static void PlayLoop(string key, float pitch, float volumeScale = 1f)
        {
            if (_loop == null || !Clips.TryGetValue(key, out var clip) || clip == null)
                return;

            RouteLoop();

            var settingsVol = AlranixBowserPlugin.Settings != null ? AlranixBowserPlugin.Settings.SfxVolume.Value : 0.85f;
            // Pitch and volume are set on every call, even while the clip plays, so repeated calls
            // can adjust them live.
            _loop.pitch = pitch;
            _loop.volume = Mathf.Clamp01(settingsVol * volumeScale);
            if (_loop.clip != clip)
                _loop.clip = clip;
            // When the same clip is already playing, neither the clip nor playback is touched, so
            // it carries on without restarting.
            if (!_loop.isPlaying)
                _loop.Play();
        }

        public static void StopLoop()
        {
            if (_loop != null && _loop.isPlaying)
                _loop.Stop();
        }

        private static void RouteLoop()
        {
            if (_loopRouted || _loop == null || AudioManager.instance == null || AudioManager.instance.SoundMasterGroup == null)
                return;

            _loop.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            _loopRouted = true;
        }

        public static void FadeAction(float seconds)
        {
            if (_action == null || !_action.isPlaying)
                return;

            StopFade();
            // Without a runner there is no coroutine host, so the sound stops at once.
            if (_runner != null)
                _fade = _runner.StartCoroutine(FadeRoutine(seconds));
            else
                _action.Stop();
        }

        private static IEnumerator FadeRoutine(float seconds)
        {
            var start = _action.volume;
            var elapsed = 0f;

            // Also ends if the clip finishes on its own; with seconds of zero or less the loop is
            // skipped. Starting at 0.8 over 2 seconds gives 0.4 after 1 second.
            while (elapsed < seconds && _action.isPlaying)
            {
                elapsed += Time.deltaTime;
                _action.volume = Mathf.Lerp(start, 0f, elapsed / seconds);
                yield return null;
            }

            // Stops even if volume has not reached zero; the lowered volume remains until the next
            // PlayAction sets it.
            _action.Stop();
            _fade = null;
        }

        private static void StopFade()
        {
            if (_fade != null && _runner != null)
                _runner.StopCoroutine(_fade);

            // The handle is cleared even when there is no runner to stop it on.
            _fade = null;
        }

        private static void RouteSfx()
        {
            if (_sfxRouted || _sfx == null || AudioManager.instance == null || AudioManager.instance.SoundMasterGroup == null)
                return;

            _sfx.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            _sfxRouted = true;
        }

        private static void RouteAction()
        {
            if (_actionRouted || _action == null || AudioManager.instance == null || AudioManager.instance.SoundMasterGroup == null)
                return;

            _action.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            _actionRouted = true;
        }

        public static void ConfigureMusicSource(AudioSource source)
        {
            if (source == null)
                return;

            // Volume is applied on every call, 0.25 without settings, before the routing check can
            // return.
            source.volume = AlranixBowserPlugin.Settings != null ? AlranixBowserPlugin.Settings.MusicVolume.Value : 0.25f;

            if (_routedMusicSource == source || AudioManager.instance == null || AudioManager.instance.MusicMasterGroup == null)
                return;

            source.outputAudioMixerGroup = AudioManager.instance.MusicMasterGroup;
            _routedMusicSource = source;
        }
    }
}
