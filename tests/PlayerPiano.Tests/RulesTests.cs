/*
 * Tests the piano mod's rules end to end. The MIDI cases build raw track bytes with Track, wrap
 * them with Midi.File or Midi.Notes and check the PianoPiece arrays that MidiImport.Load returns.
 * The synth case measures a rendered buffer directly. The play-along, facing and catalog cases
 * drive a simulated world through Game and read what it shows or logs.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using WoodKit;
using Xunit;

namespace PlayerPianoMod.Tests;

/// <summary>The rules the jobs rest on: reading MIDI, the synth, judging a run, facing and listing items.</summary>
public sealed class RulesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a fresh instance for each test and disposes it afterwards, so every test leaves
    /// the world it built.
    /// </summary>
    public void Dispose() => Game.Leave();

    /// <summary>
    /// Lets raw MIDI bytes be written as int literals; the cast keeps only the low byte.
    /// </summary>
    private static byte[] Track(params int[] bytes) => bytes.Select(b => (byte)b).ToArray();

    [Fact]
    public void Midi_FollowsTempoChangesAndRunningStatus_AndDropsDrumsAndKeysOffThePiano()
    {
        // At 480 ticks a beat, note 60 lasts 480 ticks at 0.5 s a beat and ends at 0.5 s; note 62
        // lasts 480 ticks at 0.25 s a beat and ends at 0.75 s. The drum and low notes add nothing
        // to the arrays.
        var p = MidiImport.Load(Midi.File(480, Track(
            0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20,        // 500000 us a beat
            0, 0x90, 60, 100,
            0x83, 0x60, 60, 0,                          // 480 ticks on, running status, velocity 0: off
            0, 0xFF, 0x51, 3, 0x03, 0xD0, 0x90,         // 250000 us a beat from here
            0, 0x90, 62, 100,
            0x83, 0x60, 62, 0,
            0, 0x99, 36, 100, 0, 0x89, 36, 0,           // drums
            0, 0x90, 16, 100, 10, 0x80, 16, 0)), "t");  // below A0
        Assert.Equal(new[] { 0f, 0.5f }, p.Start);
        Assert.Equal(new[] { 0.5f, 0.75f }, p.KeyEnd);
        Assert.Equal(new byte[] { 60, 62 }, p.Pitch);

        // A file whose only notes are drums yields null instead of an empty piece.
        Assert.Null(MidiImport.Load(Midi.File(480, Track(0, 0x99, 36, 100, 10, 0x89, 36, 0)), "drums"));
        // A division word with its top bit set means SMPTE timing under the MIDI standard, and
        // Load rejects it.
        Assert.Throws<InvalidDataException>(() => MidiImport.Load(Midi.File(0xE728, Track(0, 0x90, 60, 100)), "smpte"));
        // Sixteen zero bytes carry no MIDI header.
        Assert.Throws<InvalidDataException>(() => MidiImport.Load(new byte[16], "junk"));
    }

    [Fact]
    public void Midi_SustainPedal_HoldsItsChannelsNotesUntilItLifts()
    {
        // The pedal is on channel 0 only, so note 60 rings until the pedal lifts at 2 s, while
        // channel 1's note 67 stops with its key at 0.5 s. Note 64 comes after the lift and ends
        // with its key at 3 s.
        var p = MidiImport.Load(Midi.File(480, Track(
            0, 0x90, 60, 100, 0, 0x91, 67, 100,
            0x81, 0x70, 0xB0, 64, 127,                  // pedal down at 0.25 s on channel 0
            0x81, 0x70, 0x80, 60, 0, 0, 0x81, 67, 0,    // both keys up at 0.5 s
            0x8B, 0x20, 0xB0, 64, 0,                    // pedal up at 2 s
            0x83, 0x60, 0x90, 64, 100, 0x83, 0x60, 0x80, 64, 0)), "pedal");
        Assert.Equal(new byte[] { 60, 67, 64 }, p.Pitch);
        Assert.Equal(new[] { 2f, 0.5f, 3f }, p.SoundEnd);
    }

    [Fact]
    public void Midi_WithoutPedal_SparseNotesRingToTheNextBassNote_AndDenseOnesBriefly()
    {
        // Note 72 rings to the bass note at 1 s; the later notes' expected ends sit 3 s after
        // their starts.
        var sparse = MidiImport.Load(Midi.Notes((0, 240, 72, 100), (960, 240, 40, 100), (1440, 240, 76, 100)), "sparse");
        Assert.Equal(new[] { 1f, 4f, 4.5f }, sparse.SoundEnd);
        // Notes 60 ticks apart are dense, so each one sounds 0.12 s past its key release.
        var dense = MidiImport.Load(Midi.Notes(Enumerable.Range(0, 16).Select(i => (i * 60, 48, 60 + i % 2 * 4, 100)).ToArray()), "dense");
        Assert.All(Enumerable.Range(0, 16), i => Assert.Equal(dense.KeyEnd[i] + 0.12f, dense.SoundEnd[i], 4));
    }

    [Fact]
    public void Midi_MergesDoubledNotes_AndScalesVelocityToTheLoudest()
    {
        // Note 60 is struck on two channels; the merged note keeps the later release, at 0.75 s.
        var p = MidiImport.Load(Midi.File(480, Track(
            0, 0x90, 60, 80, 0, 0x91, 60, 100, 0, 0x90, 64, 50, 0, 0x90, 67, 5,
            0x83, 0x60, 0x80, 60, 0, 0, 0x80, 64, 0, 0, 0x80, 67, 0, 0x81, 0x70, 0x81, 60, 0)), "chord");
        Assert.Equal(new byte[] { 60, 64, 67 }, p.Pitch);
        Assert.Equal(0.75f, p.KeyEnd[0]);
        // Velocity 100 is the loudest and maps to 0.9, so 50 maps to 0.45; 5 would give 0.045 but
        // comes out at 0.12.
        Assert.Equal(new[] { 0.9f, 0.45f, 0.12f }, p.Vel);
    }

    [Fact]
    public void Midi_RecordedPerformance_IsTidiedOfStrayNotes()
    {
        // Off every grid line, no pedal: a recording. One note is far quieter than the rest.
        var notes = Enumerable.Range(0, 24).Select(i => (i * 500 + 23, 400, 60 + i % 5 * 2, i == 7 ? 5 : 100)).ToArray();
        PianoPiece p = null;
        string log = Game.Logged(() => p = MidiImport.Load(Midi.Notes(notes), "take"));
        Assert.Equal(23, p.Start.Length);
        Assert.Contains("Piano: tidied \"take\" (1 stray notes removed, 23 kept).", log);
    }

    [Fact]
    public void Synth_SoundsTheNotesPitch_FromItsStart_WithinTheClip()
    {
        float[] w = new PianoSynth(PianoPiece.Single(69, 0.85f, 2.2f)).Render(0.0, 0.5);
        // Half a second in 11025 samples implies 22050 samples a second.
        Assert.Equal(11025, w.Length);
        Assert.All(w.Take(100), s => Assert.Equal(0f, s));
        Assert.All(w, s => Assert.InRange(s, -0.9f, 0.9f));
        // The strongest repeat of the wave between 40 and 60 samples is A4's period, 22050 / 440.
        int period = Enumerable.Range(40, 21).OrderByDescending(lag => Enumerable.Range(2205, 6615).Sum(k => (double)w[k] * w[k + lag])).First();
        Assert.Equal(50, period);
    }

    [Fact]
    public void PlayAlong_JudgesByTiming_AndAPressIntoNothingBreaksTheCombo()
    {
        Game.NewWorld(("scale.mid", Midi.Scale()));
        Game.StartRun();
        // Five presses give four judged hits. The press at 2.0 s meets no note, so the best combo
        // stays at 2.
        JobTests.PlayChart((0.1, KeyCode.S), (0.5, KeyCode.D), (1.5, KeyCode.J), (1.75, KeyCode.K), (2.0, KeyCode.K));
        Assert.Contains("Score 360    Accuracy 45%", Game.Shown);
        Assert.Contains("Perfect 3    Good 1    Miss 4    Best combo 2", Game.Shown);
        Assert.Contains("D", Game.Shown.Split('\n'));
    }

    [Fact]
    public void PlayAlong_EscapeDuringARun_StopsThePiano_AndGoesBackToSetup()
    {
        Game.NewWorld(("scale.mid", Midi.Scale()));
        Game.StartRun();
        // Runs until the song has passed 0.1 s, giving up after 30 s.
        Game.Run(30, "", () => PlayerPiano.SongTime > 0.1);
        Game.Run(0.1, "0:Escape");
        Assert.Contains("PLAY IT YOURSELF", Game.Shown);
        Assert.False(PlayerPiano.Playing);
    }

    [Fact]
    public void PlayAlong_ChordBar_IsHitWithSpace_AndSoundsOnlyWhenHit()
    {
        Game.NewWorld(("chord.mid", Midi.Notes((0, 480, 48, 100), (0, 480, 52, 100), (0, 480, 55, 100))));
        Game.StartRun();
        // PlayChart returns the press times. The silence before the press shows that the chord bar
        // makes no sound on its own.
        double hit = JobTests.PlayChart((0, KeyCode.Space))[0];
        Assert.Contains("Perfect 1    Good 0    Miss 0    Best combo 1", Game.Shown);
        Assert.Equal(0f, Game.Loudest(hit - 3, hit - 0.01));
        Assert.True(Game.Loudest(hit, hit + 0.5) > 0.05f);
    }

    [Fact]
    public void PlayAlong_ARepeatedNoteHoldsItsLane_AndTheTenthHitInARowScoresDouble()
    {
        // Eleven notes of pitch 72, 0.5 s apart, all land in F's lane.
        Game.NewWorld(("repeat.mid", Midi.Notes(Enumerable.Range(0, 11).Select(i => (i * 480, 400, 72, 100)).ToArray())));
        Game.StartRun();
        JobTests.PlayChart(Enumerable.Range(0, 11).Select(i => (i * 0.5, KeyCode.F)).ToArray());
        Assert.Contains("Score 1,300    Accuracy 100%", Game.Shown);
    }

    [Fact]
    public void Facing_NeedsThePianoAheadAndWithinReach()
    {
        Game.NewWorld(("scale.mid", Midi.Scale()));
        Game.Run(0.1, "0:P");
        Assert.StartsWith("[E] Piano", Game.Shown);
        var player = PlayerSingleton<PlayerMovement>.Instance.transform;
        // Turning the player to face away clears the prompt.
        player.rotation = Quaternion.Euler(0f, 180f, 0f);
        Game.Run(0.05);
        Assert.Equal("", Game.Shown);
        player.rotation = Quaternion.identity;
        // Standing back along z with the original facing clears it too, because the piano is out
        // of reach.
        player.position = new Vector3(0f, 0f, -2f);
        Game.Run(0.05);
        Assert.Equal("", Game.Shown);
    }

    [Fact]
    public void Catalog_WithTheSiblingModInstalled_ListsNothingAndSaysWhy()
    {
        Assert.NotNull(Game.Mod);
        // The sibling mod is removed again in finally, so later tests don't find it registered.
        var sibling = Loader.LoadMod(typeof(Sibling).Assembly.Location, Game.Root);
        try
        {
            string log = Game.Logged(() => Catalog.Add(new ItemSpec { Id = "test_stool", Name = "Stool", Price = 10f }));
            Assert.Contains("[Player Piano] Fortify Your Base is installed and sells its own player piano", log);
            Assert.DoesNotContain(ShopInterface.AllShops.SelectMany(s => s.Listings), l => l.ItemId == "test_stool");
        }
        finally { MelonBase.RegisteredMelons.Remove(sibling); }
    }
}
