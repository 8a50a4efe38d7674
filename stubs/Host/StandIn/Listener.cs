// What the player hears: every clip an AudioSource starts is copied into the mix at its place on the
// DSP timeline, scaled by the source's volume and cut where the source is stopped or destroyed.
// Distance from the player is not modelled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static class Listener
    {
        public const int Rate = 22050;

        private sealed class Voice
        {
            public AudioSource Source;
            public float[] Samples;
            public int Frequency;
            public double Start, End;
            public float Volume;
            public bool OneShot;
        }

        private static readonly List<Voice> Voices = new();

        internal static void Start(AudioSource source, AudioClip clip, double at, float volume, bool oneShot) =>
            Voices.Add(new Voice
            {
                Source = source, Samples = (float[])clip.Data.Clone(), Frequency = clip.frequency, Start = at,
                End = at + clip.samples / (double)clip.frequency, Volume = volume, OneShot = oneShot,
            });

        internal static bool Playing(AudioSource source) =>
            Voices.Exists(v => ReferenceEquals(v.Source, source) && !v.OneShot && v.End > AudioSettings.dspTime);

        internal static void Cut(AudioSource source)
        {
            foreach (var v in Voices)
                if (ReferenceEquals(v.Source, source)) v.End = Math.Min(v.End, Math.Max(v.Start, AudioSettings.dspTime));
        }

        /// <summary>When the last sound ends.</summary>
        public static double End => Voices.Count == 0 ? 0 : Voices.Max(v => v.End);

        /// <summary>The mix from one DSP time to another, at Rate samples a second.</summary>
        public static float[] Mix(double from, double to)
        {
            var mix = new float[Math.Max(0, (int)Math.Round((to - from) * Rate))];
            foreach (var v in Voices)
            {
                long first = (long)Math.Round((Math.Max(v.Start, from) - from) * Rate), last = (long)Math.Round((Math.Min(v.End, to) - from) * Rate);
                for (long k = Math.Max(0, first); k < Math.Min(last, mix.Length); k++)
                {
                    long i = (long)((from + k / (double)Rate - v.Start) * v.Frequency);
                    if (i >= 0 && i < v.Samples.Length) mix[k] += v.Samples[i] * v.Volume;
                }
            }
            return mix;
        }

        /// <summary>The whole mix so far as a 16-bit mono WAV file.</summary>
        public static void WriteWav(string path)
        {
            float[] mix = Mix(0, End);
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8); w.Write(36 + mix.Length * 2); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(mix.Length * 2);
            foreach (float s in mix) w.Write((short)(Math.Clamp(s, -1f, 1f) * short.MaxValue));
        }
    }
}
