// Stand-in for the Unity engine: audio clips and sources, and loading a clip from a file.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType
    {
        WAV,
        OGGVORBIS
    }

    public enum AudioRolloffMode
    {
        Linear
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        float startedAt;
        bool playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>
        /// Nothing reads playOnAwake here, so a source plays only after Play, unlike Unity, which
        /// starts it when it is enabled.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassListenerEffects { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Plays for the clip's length in real time.
        public bool isPlaying => playing && clip != null && isActiveAndEnabled
            && Time.realtimeSinceStartup < startedAt + clip.length;

        public void Play()
        {
            playing = true;
            startedAt = Time.realtimeSinceStartup;
        }

        public void Stop()
        {
            playing = false;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            Success,
            ConnectionError,
            DataProcessingError
        }

        readonly string uri;
        internal AudioClip clip;

        internal UnityWebRequest(string uri)
        {
            this.uri = uri;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        public AsyncOperation SendWebRequest()
        {
            // Only a local file path is read, synchronously, unlike Unity, which also fetches over
            // HTTP.
            string path = new Uri(uri).LocalPath;
            if (!File.Exists(path))
                Fail(Result.ConnectionError, "Cannot connect to destination host");
            else
            {
                float length = WavLength(File.ReadAllBytes(path));
                if (length < 0f)
                    Fail(Result.DataProcessingError, "Failed to decode audio: not a WAV file");
                else
                {
                    clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path), length = length };
                    result = Result.Success;
                }
            }
            return new AsyncOperation { doneFrame = Time.frameCount + 1 };
        }

        void Fail(Result why, string text)
        {
            result = why;
            error = text;
        }

        // The data chunk's size over the format's bytes per second; -1 when it is not a WAV.
        static float WavLength(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                return -1f;
            int byteRate = 0;
            for (int at = 12; at + 8 <= data.Length; )
            {
                string chunk = Encoding.ASCII.GetString(data, at, 4);
                int size = BitConverter.ToInt32(data, at + 4);
                if (chunk == "fmt " && size >= 12)
                    byteRate = BitConverter.ToInt32(data, at + 16);
                else if (chunk == "data" && byteRate > 0)
                    return (float)size / byteRate;
                at += 8 + size + (size & 1);
            }
            return -1f;
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored and only WAV decodes here, so an Ogg Vorbis file fails with
        /// DataProcessingError, unlike Unity.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return www.clip;
        }
    }
}
