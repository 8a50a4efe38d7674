/*
 * Renders a piano piece offline into mono float samples at 22050 Hz. Render binary-searches the
 * piece's start times for notes that can sound in the requested window. AddNote sums each note's
 * partials and strike noise into a double buffer. Each sample is then scaled, passed through the
 * reverb and soft-clipped with tanh. The reverb delay lines and their positions persist between
 * Render calls, so back-to-back windows continue the same reverb tail.
 */
using System;

namespace PlayerPianoMod;

// Offline, deterministic render of a piece into mono samples.
internal sealed class PianoSynth
{
        public const int Rate = 22050;

        /// <summary>
        /// Release time constant in seconds, applied after the note end as a per-sample factor of
        /// exp(-1 / (0.09 * 22050)).
        /// </summary>
        private const double Release = 0.09;

        /// <summary>
        /// Delay lengths in samples; the constructor sizes one buffer per entry.
        /// </summary>
        private static readonly int[] CombLen = { 558, 594, 639, 678 };
        private static readonly int[] ApLen = { 113, 278 };

        /// <summary>
        /// Amplitude weights indexed by partial number minus one, with eight entries to cover the
        /// largest partial count. Dark puts more weight on the second partial than on the
        /// fundamental.
        /// </summary>
        private static readonly double[] Bright = { 1.0, 0.55, 0.34, 0.22, 0.14, 0.09, 0.06, 0.04 };
        private static readonly double[] Dark = { 0.55, 0.85, 0.55, 0.38, 0.25, 0.16, 0.1, 0.06 };

        private readonly PianoPiece _piece;
        private readonly float[][] _comb;
        private readonly int[] _combPos;
        private readonly float[] _combLp;
        private readonly float[][] _ap;
        private readonly int[] _apPos;
        /// <summary>
        /// Kept between calls and reallocated only when the sample count changes.
        /// </summary>
        private double[] _mix;

        public PianoSynth(PianoPiece piece)
        {
            _piece = piece;
            _comb = new float[CombLen.Length][];
            for (int i = 0; i < CombLen.Length; i++) _comb[i] = new float[CombLen[i]];
            _combPos = new int[CombLen.Length];
            _combLp = new float[CombLen.Length];
            _ap = new float[ApLen.Length][];
            for (int i = 0; i < ApLen.Length; i++) _ap[i] = new float[ApLen[i]];
            _apPos = new int[ApLen.Length];
        }

        // Renders [t0, t0 + seconds). `into` is reused when it has exactly that many samples.
        public float[] Render(double t0, double seconds, float[] into = null)
        {
            // Truncates the sample count, so 0.5 s gives 11025 samples.
            int n = (int)(seconds * Rate);
            if (_mix == null || _mix.Length != n) _mix = new double[n];
            else Array.Clear(_mix, 0, n);
            double[] mix = _mix;
            double t1 = t0 + seconds;

            PianoPiece p = _piece;
            // LowerBound needs Start sorted ascending. Searching from 8.6 s before t0 also picks
            // up notes that started earlier but may still ring. The loop stops at the first note
            // starting at or after t1.
            for (int i = LowerBound(p.Start, (float)(t0 - 8.6)); i < p.Start.Length && p.Start[i] < t1; i++)
            {
                // 0.54 s equals the 11907-sample release tail (11907 / 22050), so these notes are
                // silent by t0.
                if (p.SoundEnd[i] + 0.54 < t0) continue;
                AddNote(mix, t0, n, p.Start[i], p.SoundEnd[i], p.Pitch[i], p.Vel[i]);
            }

            float[] w = into != null && into.Length == n ? into : new float[n];
            for (int k = 0; k < n; k++)
            {
                // The 0.11 gain leaves headroom before the mix. The final tanh(1.1y) * 0.9 keeps
                // every output sample within ±0.9.
                float x = (float)(mix[k] * 0.11);
                float rev = Reverb(x);
                float y = x + rev * 0.22f;
                w[k] = (float)Math.Tanh(y * 1.1) * 0.9f;
            }
            return w;
        }

        private static void AddNote(double[] mix, double t0, int n, double start, double end, int pitch, double vel)
        {
            // Equal temperament with pitch 69 at 440 Hz; pitch 60 gives about 261.63 Hz.
            double f0 = 440.0 * Math.Pow(2.0, (pitch - 69) / 12.0);
            // Decay time halves every 14 semitones above pitch 33. Pitch 33 gives 7 s and pitch 61
            // gives 1.75 s, clamped to [0.35, 7].
            double baseTau = Math.Clamp(7.0 * Math.Pow(2.0, -(pitch - 33) / 14.0), 0.35, 7.0);
            // Stretches partial s by sqrt(1 + z * s²), and z grows with pitch.
            double z = 0.00012 * Math.Pow(2.0, (pitch - 60) / 20.0);
            int partials = pitch < 50 ? 8 : pitch < 72 ? 6 : pitch < 84 ? 4 : 3;
            double[] prof = pitch < 45 ? Dark : Bright;
            double amp = Math.Pow(vel, 1.5) * (pitch < 40 ? 0.8 : 1.0);

            // These indices are relative to the window start. They are negative when the note
            // began before t0.
            long k0 = (long)Math.Round((start - t0) * Rate);
            long kOff = (long)Math.Round((end - t0) * Rate);
            long kEnd = kOff + 11907;

            int lo = (int)Math.Max(0L, k0);
            int hi = (int)Math.Min(n, kEnd);
            if (hi <= lo) return;
            double releaseStep = Math.Exp(-1.0 / (Release * Rate));

            for (int s = 1; s <= partials; s++)
            {
                double f = s * f0 * Math.Sqrt(1.0 + z * s * s);
                // Frequency rises with s, so once one partial passes 9922.5 Hz, all higher ones
                // would as well.
                if (f > Rate * 0.45) break;
                // The extra vel^(0.3(s-1)) factor weakens upper partials more on soft notes.
                double partAmp = prof[s - 1] * amp * Math.Pow(vel, 0.3 * (s - 1));
                double tau = baseTau / (1.0 + 0.35 * (s - 1));

                // the two lowest partials get a twin running 0.052% sharp,
                // at half amplitude and with a longer decay.
                for (int o = 0; o < (s <= 2 ? 2 : 1); o++)
                {
                    double freq = o == 0 ? f : f * 1.00052;
                    double ampO = o == 0 ? partAmp : partAmp * 0.5;
                    double tauO = o == 0 ? tau : tau * 1.6;
                    double wr = 2 * Math.PI * freq / Rate;
                    double decayStep = Math.Exp(-1.0 / (tauO * Rate));
                    double phi = (pitch * 0.37 + s * 1.3 + o * 2.1) % (2 * Math.PI); // deterministic "random" phase
                    // When the window opens after the note start, this jumps the phasor ahead by
                    // fromK0 samples in closed form instead of stepping through them.
                    long fromK0 = lo - k0;
                    double decay = ampO * Math.Pow(decayStep, fromK0);
                    double ph = wr * fromK0 + phi;
                    double x = decay * Math.Cos(ph);
                    double y = decay * Math.Sin(ph);
                    // Each sample rotates the (x, y) phasor by wr and scales it by decayStep, so y
                    // traces a decaying sine without a per-sample Sin call.
                    double rotCos = decayStep * Math.Cos(wr), rotSin = decayStep * Math.Sin(wr);
                    // After kOff, each step applies both the partial's own decay and the release
                    // factor.
                    double relCos = rotCos * releaseStep;
                    double relSin = rotSin * releaseStep;

                    // When the window opens after the note end, the release for the samples since
                    // kOff is applied as well.
                    if (lo > kOff)
                    {
                        double rel = Math.Pow(releaseStep, lo - kOff);
                        x *= rel;
                        y *= rel;
                    }

                    for (int k = lo; k < hi; k++)
                    {
                        long i = k - k0;
                        double val = y;
                        // i is counted from the note start, so the ramp only affects samples
                        // within 90 of k0.
                        if (i < 90) val *= i / 90.0; // linear attack over 90 samples
                        mix[k] += val;
                        // The sample is written before the phasor advances, so sample k uses the
                        // state reached after k - k0 steps.
                        if (k >= kOff)
                        {
                            double xOld = x;
                            x = xOld * relCos - y * relSin;
                            y = xOld * relSin + y * relCos;
                        }
                        else
                        {
                            double xOld = x;
                            x = xOld * rotCos - y * rotSin;
                            y = xOld * rotSin + y * rotCos;
                        }
                    }
                }
            }

            int strikeHi = (int)Math.Min(n, k0 + 180); // strike noise, 180 samples
            // The seed depends only on pitch and the start time in milliseconds, so a note's noise
            // is the same on every render.
            uint r = (uint)(pitch * 2654435761L) ^ (uint)(start * 1000);
            for (int k = lo; k < strikeHi; k++)
            {
                long i = k - k0;
                r = r * 1664525 + 1013904223;
                // r >> 9 leaves 23 bits; dividing by 2^22 gives [0, 2), and subtracting 1 gives
                // [-1, 1).
                double noise = ((r >> 9) / (double)(1 << 22)) - 1.0;
                // The noise fades linearly to zero over 180 samples.
                mix[k] += noise * amp * 0.05 * (1.0 - i / 180.0);
            }
        }

        // Four damped combs in parallel followed by two allpasses, on the mono feed.
        private float Reverb(float x)
        {
            // Advances every delay line by one sample per call, so it must be called once per
            // output sample in order.
            float sum = 0f;
            for (int i = 0; i < _comb.Length; i++)
            {
                float[] b = _comb[i];
                int p = _combPos[i];
                float o = b[p];
                // This one-pole lowpass in the feedback path dulls high frequencies on each pass,
                // with 0.8 feedback gain.
                _combLp[i] = o * 0.7f + _combLp[i] * 0.3f;
                b[p] = x + _combLp[i] * 0.8f;
                _combPos[i] = (p + 1) % b.Length;
                sum += o;
            }
            sum *= 0.25f;
            for (int i = 0; i < _ap.Length; i++)
            {
                float[] b = _ap[i];
                int p = _apPos[i];
                float o = b[p];
                // Allpass stage with gain 0.5, which spreads echoes without changing the overall
                // spectrum.
                float y = -sum + o;
                b[p] = sum + o * 0.5f;
                _apPos[i] = (p + 1) % b.Length;
                sum = y;
            }
            return sum;
        }

        /// <summary>
        /// Returns the first index whose value is at least v, or a.Length if there is none.
        /// </summary>
        private static int LowerBound(float[] a, float v)
        {
            int lo = 0, hi = a.Length;
            while (lo < hi)
            {
                int m = (lo + hi) >> 1;
                if (a[m] < v) lo = m + 1;
                else hi = m;
            }
            return lo;
        }
}
