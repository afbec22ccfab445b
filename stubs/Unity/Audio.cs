// Stand-in for Unity's audio (AudioClip, AudioSource, mixer groups) and for UnityWebRequest's
// audio download, which reads Ogg Vorbis files with NVorbis. Nothing is heard: AudioSource.Play()
// prints what plays.
using System;
using NVorbis;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }
    public enum AudioRolloffMode { Logarithmic }

    public class AudioClip : Object
    {
        public float length;
        public int frequency, channels;
        public bool LoadAudioData() => true;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, reverbZoneMix = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        /// <summary>
        /// Stays true after Play until Stop is called in this stub, whereas Unity sets it back to
        /// false by itself once the clip has finished.
        /// </summary>
        public bool isPlaying;

        public void Play()
        {
            isPlaying = true;
            Debug.Log(FormattableString.Invariant(
                $"[Audio] {clip?.name} plays at {transform.position}, volume {volume:0.00}, pitch {pitch:0.00}, range {maxDistance:0.0} m ({name})"));
        }

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url;
        public Result result { get; private set; }
        public string error { get; private set; }
        internal AudioClip clip;

        /// <summary>Reads the Ogg Vorbis file named by the file URI.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // The whole file is read before this returns, and the operation comes back already
            // done, whereas Unity's request runs in the background and finishes on a later frame.
            string path = new Uri(url).LocalPath;
            try
            {
                using (VorbisReader reader = new VorbisReader(path))
                    clip = new AudioClip
                    {
                        name = System.IO.Path.GetFileNameWithoutExtension(path),
                        length = (float)reader.TotalTime.TotalSeconds,
                        frequency = reader.SampleRate,
                        channels = reader.Channels
                    };
                result = Result.Success;
            }
            catch (System.IO.IOException e) { (result, error) = (Result.ConnectionError, e.Message); }
            catch (Exception e) { (result, error) = (Result.DataProcessingError, e.Message); }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
