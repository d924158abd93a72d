// Stand-in for Unity's audio: clips keep their samples, sources store their settings and record what
// they play (AudioSource.Played), so a host can see it; nothing is heard.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    /// <summary>
    /// isPlaying stays true past a non-looping clip's end until Stop, playOnAwake starts nothing
    /// and volume goes unclamped; Unity ends playback with the clip, plays on awake and clamps
    /// volume to 0–1.
    /// </summary>
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            System.Array.Copy(values, 0, data, offsetSamples * channels, System.Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            System.Array.Copy(data, offsetSamples * channels, values, 0, System.Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public struct PlayRecord { public string clip; public float pitch, volume; public Vector3 position; public float time; }
        /// <summary>Everything any source started playing, in order.</summary>
        public static readonly List<PlayRecord> Played = new List<PlayRecord>();

        public AudioClip clip;
        public bool playOnAwake = true, loop;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip;
            if (isPlaying)
                Played.Add(new PlayRecord { clip = clip.name, pitch = pitch, volume = volume, position = transform.position, time = Time.time });
        }
        public void Stop() => isPlaying = false;
    }
}
