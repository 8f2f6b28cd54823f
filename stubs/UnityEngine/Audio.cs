// Stand-in for the Unity engine's audio types and UnityWebRequest's audio download. Not Unity: the
// sources and filters hold their values and nothing is heard; an OGG Vorbis file is decoded for real
// with NVorbis. See README.md.
using System;
using System.IO;
using NVorbis;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioReverbPreset { Off = 0, Hallway = 13, User = 27 }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
        public int channels { get; internal set; }
        public int frequency { get; internal set; }
        public int samples { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, reverbZoneMix = 1f;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f, maxDistance = 500f;
        public AudioMixerGroup outputAudioMixerGroup;

        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only sets isPlaying, which never turns false again here; Unity's source plays the clip
        /// and isPlaying goes false when it ends.
        /// </summary>
        public void Play() { isPlaying = true; }
    }

    public class AudioEchoFilter : Behaviour
    {
        public float delay = 500f, decayRatio = 0.5f, dryMix = 1f, wetMix = 1f;
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset = AudioReverbPreset.User;
        public float decayTime = 1f, reverbLevel, dryLevel;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string url;
        internal AudioClip clip;

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>Reads the file:// URI and decodes it; done by the next frame.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Reading and decoding happen inside this call here, so the operation is already done
            // on return; in Unity the request runs asynchronously and result stays InProgress
            // until it completes.
            string path = new Uri(url).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                try
                {
                    using (var reader = new VorbisReader(path))
                    {
                        var buffer = new float[4096];
                        long read = 0;
                        for (int n; (n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0;) read += n;
                        int samples = (int)(read / reader.Channels);
                        clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path), channels = reader.Channels, frequency = reader.SampleRate, samples = samples, length = samples / (float)reader.SampleRate };
                    }
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    result = Result.DataProcessingError;
                    error = "Error decoding audio: " + e.Message;
                }
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored in this stub and every file is decoded as Vorbis; Unity uses
        /// it to pick the decoder.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
