// The host's frame loop, shared by the runner and the tests: what Unity and MelonLoader do each
// frame (clocks, input, OnUpdate, OnGUI, destruction), pacing against the wall clock, and the key
// script that feeds the input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace StandIn
{
    /// <summary>What the player does in one frame.</summary>
    public sealed class FrameInput
    {
        public HashSet<KeyCode> Held = new();
        public Vector2 Mouse = new(Screen.width / 2f, Screen.height / 2f);
        public float Wheel;
    }

    public static class Frames
    {
        public const double Step = 1.0 / 60;
        private static double _clock;

        /// <summary>
        /// One frame: the clocks move on, the input is applied, every melon's OnUpdate runs, then its
        /// OnGUI once for a click or a wheel turn in this frame and once to repaint.
        /// </summary>
        public static void Next(FrameInput input)
        {
            _clock += Step;
            Time.frameCount++;
            Time.unscaledTime = (float)_clock;
            Time.unscaledDeltaTime = (float)Step;
            AudioSettings.dspTime = _clock;
            (Input.Before, Input.Held) = (Input.Held, new HashSet<KeyCode>(input.Held));
            Labels.Drawn.Clear();
            foreach (var m in MelonBase.RegisteredMelons.ToArray()) Loader.Call(m, m.OnUpdate);
            if (Input.GetKeyDown(KeyCode.Mouse0)) Gui(new Event { type = EventType.MouseDown, mousePosition = input.Mouse });
            if (input.Wheel != 0f) Gui(new Event { type = EventType.ScrollWheel, mousePosition = input.Mouse, delta = new Vector2(0f, input.Wheel) });
            Gui(new Event { type = EventType.Repaint, mousePosition = input.Mouse });
            Event.current = null;
            UnityEngine.Object.DestroyPending();
        }

        private static void Gui(Event e)
        {
            foreach (var m in MelonBase.RegisteredMelons.ToArray())
            {
                Event.current = e;
                Loader.Call(m, m.OnGUI);
            }
        }

        /// <summary>
        /// Frames at 60 a second of game time from 0 to seconds, never faster than the wall clock
        /// times speed, so work the mod does in the background keeps up. Stops early once until is true.
        /// </summary>
        public static void Run(double seconds, double speed, Func<double, FrameInput> input, Action<double> afterFrame = null, Func<bool> until = null)
        {
            var wall = Stopwatch.StartNew();
            for (int i = 0; i * Step <= seconds + 1e-9 && until?.Invoke() != true; i++)
            {
                double t = i * Step, ahead = t / speed - wall.Elapsed.TotalSeconds;
                if (ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
                Next(input(t));
                afterFrame?.Invoke(t);
            }
        }
    }

    /// <summary>
    /// Keys by time, as "1:P 2:E 5-6.5:Mouse1": a press at a time lasts one frame, a hold runs from one
    /// time to the other. A mouse button may carry where it points ("3:Mouse0@960,540"), and
    /// WheelUp / WheelDown turn the wheel a notch.
    /// </summary>
    public sealed class Script
    {
        private readonly List<(double From, double To, string Key, Vector2? At)> _steps = new();

        public Script(string text)
        {
            foreach (var token in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = token.IndexOf(':'), at = token.IndexOf('@');
                if (colon < 0) throw new FormatException($"\"{token}\" has no time: write TIME:KEY or FROM-TO:KEY.");
                string[] when = token[..colon].Split('-');
                string key = at < 0 ? token[(colon + 1)..] : token[(colon + 1)..at];
                if (key is not ("WheelUp" or "WheelDown") && !Enum.TryParse<KeyCode>(key, out _)) throw new FormatException($"\"{key}\" is not a key.");
                double from = Num(when[0]);
                Vector2? point = null;
                if (at >= 0)
                {
                    string[] xy = token[(at + 1)..].Split(',');
                    point = new Vector2((float)Num(xy[0]), (float)Num(xy[1]));
                }
                _steps.Add((from, when.Length > 1 ? Num(when[1]) : from + Frames.Step, key, point));
            }
        }

        private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>What the script holds at game time t.</summary>
        public FrameInput At(double t)
        {
            var input = new FrameInput();
            foreach (var s in _steps.Where(s => s.From <= t + 1e-9))
            {
                if (s.At is Vector2 p) input.Mouse = p;
                if (t + 1e-9 >= s.To) continue;
                if (s.Key == "WheelUp" || s.Key == "WheelDown") input.Wheel += s.Key == "WheelUp" ? -3f : 3f;
                else input.Held.Add(Enum.Parse<KeyCode>(s.Key));
            }
            return input;
        }
    }
}
