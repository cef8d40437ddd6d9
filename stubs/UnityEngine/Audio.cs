// Stand-in for the Unity engine: audio clips and sources, with no sound output (no Unity code).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Play only records the start time and no sound is produced, unlike Unity. isPlaying then
    /// stays true while the clock, scaled by the absolute pitch, has not passed the clip length, or
    /// for good when loop is set.
    /// </summary>
    public class AudioClip : Object
    {
        float[] data;
        int samples;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: invalid length, channels or frequency");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            int start = offsetSamples * channels;
            Array.Copy(values, 0, data, start, Math.Min(values.Length, data.Length - start));
            return true;
        }

        // Header information only; the samples of a file are not decoded.
        internal static AudioClip FromOgg(string path)
        {
            using var reader = new NVorbis.VorbisReader(path);
            return new AudioClip
            {
                name = System.IO.Path.GetFileNameWithoutExtension(path),
                channels = reader.Channels, frequency = reader.SampleRate, samples = (int)reader.TotalSamples,
            };
        }
    }

    public class AudioSource : Behaviour
    {
        float startedAt = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        float Elapsed => startedAt < 0 ? 0f : (Time.unscaledTime - startedAt) * Math.Abs(pitch);

        public bool isPlaying => startedAt >= 0 && clip != null && (loop || Elapsed < clip.length);
        public void Play() { startedAt = Time.unscaledTime; }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
