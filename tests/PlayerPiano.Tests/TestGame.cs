using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using PlayerPianoMod;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
// This assembly can stand in for the sibling mod when the loader is pointed at it.
[assembly: MelonInfo(typeof(PlayerPianoMod.Tests.Sibling), "Fortify Your Base", "1.0.0", "tests")]

namespace PlayerPianoMod.Tests;

public sealed class Sibling : MelonMod { }

/// <summary>
/// The game the tests play: the mod is loaded once, as the game loads it once, into a game folder of
/// its own; each test loads a fresh save and leaves it when done.
/// </summary>
internal static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "player-piano-tests-" + Environment.ProcessId);
    public static readonly MelonMod Mod;
    private static int _saves;

    static Game()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Mod = Loader.LoadMod(typeof(PianoCore).Assembly.Location, Root);
    }

    public static string Songs => MidiImport.Folder;

    /// <summary>Leaves any world, puts these songs in the songs folder and loads a new save.</summary>
    public static string NewWorld(params (string File, byte[] Bytes)[] songs)
    {
        if (Directory.Exists(Songs)) Directory.Delete(Songs, true);
        Directory.CreateDirectory(Songs);
        foreach (var s in songs) File.WriteAllBytes(Path.Combine(Songs, s.File), s.Bytes);
        string save = Path.Combine(Root, "Saves", "Save" + ++_saves);
        Load(save);
        return save;
    }

    public static void Load(string save)
    {
        Leave();
        World.Load(save);
        Frames.Next(new FrameInput());
    }

    /// <summary>Quits to the menu; the next frame finds the world gone.</summary>
    public static void Leave()
    {
        World.Quit();
        Frames.Next(new FrameInput());
    }

    /// <summary>Frames for up to seconds of game time, with a key script timed from now.</summary>
    public static void Run(double seconds, string keys = "", Func<bool> until = null) =>
        Frames.Run(seconds, 8, new Script(keys).At, null, until);

    /// <summary>Frames with whatever input says for each one.</summary>
    public static void Run(double seconds, Func<FrameInput> input, Func<bool> until = null) =>
        Frames.Run(seconds, 8, _ => input(), null, until);

    /// <summary>A piano set down in front of the player, with its menu open.</summary>
    public static void OpenMenu()
    {
        Run(0.5, "0:P 0.2:E");
        Assert.Contains("PLAYER PIANO", Shown);
    }

    /// <summary>"Play it yourself" started on the first piece from the menu of a new piano.</summary>
    public static void StartRun()
    {
        OpenMenu();
        Run(1, "0.4:Alpha2 0.8:Space");
    }

    public static string Shown => string.Join("\n", Labels.Texts());

    public static IEnumerable<int> KeysDown => UnityEngine.Object.FindObjectsOfType<Transform>()
        .Where(t => t.name.StartsWith("Key_") && t.localPosition.y < 0f).Select(t => int.Parse(t.name[4..]));

    /// <summary>The loudest sample heard between two DSP times.</summary>
    public static float Loudest(double from, double to) => Listener.Mix(from, to).Select(Math.Abs).DefaultIfEmpty().Max();

    /// <summary>What the mod logs while the action runs.</summary>
    public static string Logged(Action action)
    {
        var before = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(before); }
        return log.ToString();
    }
}

/// <summary>Standard MIDI Files for the tests.</summary>
internal static class Midi
{
    /// <summary>A file of one or more tracks; each track is raw delta-time and event bytes.</summary>
    public static byte[] File(int division, params byte[][] tracks)
    {
        var d = new List<byte>();
        d.AddRange("MThd"u8.ToArray());
        d.AddRange(new byte[] { 0, 0, 0, 6, 0, 1, 0, (byte)tracks.Length, (byte)(division >> 8), (byte)division });
        foreach (var t in tracks)
        {
            var body = t.Concat(new byte[] { 0, 0xFF, 0x2F, 0 }).ToArray();
            d.AddRange("MTrk"u8.ToArray());
            d.AddRange(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length });
            d.AddRange(body);
        }
        return d.ToArray();
    }

    /// <summary>
    /// One track on channel 0 at 480 ticks a beat and 120 beats a minute, so 960 ticks is a second:
    /// each note as (start tick, length in ticks, pitch, velocity).
    /// </summary>
    public static byte[] Notes(params (int At, int Length, int Pitch, int Vel)[] notes)
    {
        var events = notes.SelectMany(n => new[] { (Tick: n.At, On: true, n.Pitch, n.Vel), (Tick: n.At + n.Length, On: false, n.Pitch, n.Vel) })
            .OrderBy(e => e.Tick).ThenBy(e => e.On).ToList();
        var track = new List<byte>();
        int last = 0;
        foreach (var e in events)
        {
            track.AddRange(Delta(e.Tick - last));
            track.AddRange(new[] { (byte)(e.On ? 0x90 : 0x80), (byte)e.Pitch, (byte)(e.On ? e.Vel : 0) });
            last = e.Tick;
        }
        return File(480, track.ToArray());
    }

    public static byte[] Delta(int ticks)
    {
        var b = new List<byte> { (byte)(ticks & 0x7F) };
        for (ticks >>= 7; ticks > 0; ticks >>= 7) b.Insert(0, (byte)(ticks & 0x7F | 0x80));
        return b.ToArray();
    }

    /// <summary>C4 D4 E4 F4 G4 A4 B4 C5 a half second apart, over a C3 held for the first two seconds.</summary>
    public static byte[] Scale() =>
        Notes(new[] { 60, 62, 64, 65, 67, 69, 71, 72 }.Select((p, i) => (i * 480, 400, p, 100)).Append((0, 1800, 48, 80)).ToArray());
}
