// Stand-in for UnityEngine's audio: the DSP clock, clips that keep their samples, and sources that
// put every clip they start into the listener mix (StandIn.Listener) on the DSP timeline.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIn;

namespace UnityEngine
{
    public static class AudioSettings
    {
        public static double dspTime { get; internal set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        internal float[] Data;

        public int samples => Data.Length / channels;
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, Data = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        /// <summary>Copies the samples in, from the given offset on.</summary>
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min((int)data.Length, Data.Length - at);
            data.AsSpan().Slice(0, n).CopyTo(Data.AsSpan(at));
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>True from PlayScheduled until the clip ends or Stop is called.</summary>
        public bool isPlaying => Listener.Playing(this);

        /// <summary>A time already past starts the clip now.</summary>
        public void PlayScheduled(double time)
        {
            if (clip != null) Listener.Start(this, clip, Math.Max(time, AudioSettings.dspTime), volume, false);
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale) =>
            Listener.Start(this, oneShot, AudioSettings.dspTime, volume * volumeScale, true);

        public void Stop() => Listener.Cut(this);

        internal override void DestroyNow()
        {
            base.DestroyNow();
            Listener.Cut(this);
        }
    }
}
