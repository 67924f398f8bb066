// Stand-in for the Unity engine's audio and web requests: AudioSource plays, loops and stops, and
// records its one-shots (OneShots: clip and volume); AudioClip; the mixer groups; sound files load
// through UnityWebRequestMultimedia.GetAudioClip from a file: address, with an error for a missing
// file or one that is not Ogg Vorbis.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType
    {
        OGGVORBIS
    }

    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        [NonCopied] private bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Every one-shot played, with its volume, in order.</summary>
        public List<(AudioClip Clip, float Volume)> OneShots { get; } = new List<(AudioClip, float)>();

        public bool isPlaying => _playing && clip != null && isActiveAndEnabled;

        public void Play() => _playing = true;
        public void Stop() => _playing = false;
        public void PlayOneShot(AudioClip oneShot, float volumeScale) => OneShots.Add((oneShot, volumeScale));
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public sealed class UnityWebRequest : IDisposable
    {
        internal string Url;
        internal AudioClip Clip;

        public string error { get; private set; }

        /// <summary>Reads the file at once; the operation is done when it returns.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = Url.StartsWith("file:") ? Url.Substring(5).TrimStart('/') : Url;
            if (Path.DirectorySeparatorChar == '/')
            {
                path = "/" + path;
            }

            if (!File.Exists(path))
            {
                error = "no such file: " + path;
            }
            else if (!IsOggVorbis(File.ReadAllBytes(path)))
            {
                error = "not an Ogg Vorbis file: " + path;
            }
            else
            {
                Clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
            }

            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        private static bool IsOggVorbis(byte[] data)
        {
            return data.Length > 35 && Encoding.ASCII.GetString(data, 0, 4) == "OggS" && data[28] == 1 && Encoding.ASCII.GetString(data, 29, 6) == "vorbis";
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { Url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.Clip;
    }
}
