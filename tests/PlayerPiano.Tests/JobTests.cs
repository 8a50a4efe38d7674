/*
 * Runs the piano mod end to end inside a simulated game. Each test builds a world with
 * Game.NewWorld, optionally with song files, and advances frames through Game.Run. Game.Run takes
 * either a script of timed keys such as "0.4:Alpha1" or a callback that returns each frame's
 * input, plus an optional stop condition. The tests then check the text in Game.Shown, the mod's
 * static state in PlayerPiano and Placement, and the recorded audio through Game.Loudest. xUnit
 * builds a new instance for each test and disposes it afterwards. PlayChart is the shared helper
 * that plays a chart of presses through to the results screen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using StandIn;
using UnityEngine;
using WoodKit;
using Xunit;

namespace PlayerPianoMod.Tests;

/// <summary>One test for each thing the mod does for a player, through the mod as the game runs it.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// LeavingTheWorld calls Game.Leave itself and this calls it again, so a second call in a row
    /// must be harmless.
    /// </summary>
    public void Dispose() => Game.Leave();

    /// <summary>
    /// Presses each key in the frame the song clock reaches its time, until the results show; gives
    /// the DSP times of the presses.
    /// </summary>
    internal static double[] PlayChart(params (double T, KeyCode Key)[] presses)
    {
        var at = new double[presses.Length];
        int next = 0;
        // 40 s is only a cap. The run stops as soon as "Play again" shows, and the assert below
        // fails the test if the cap was reached instead.
        Game.Run(40, () =>
        {
            // A fresh FrameInput each frame holds the key for that one frame only.
            var input = new FrameInput();
            // Only presses[next] is checked, so presses must be in time order and at most one
            // enters a frame. A press goes into the frame whose step carries the song clock to its
            // time, so one due at 0.5 s goes in once SongTime is within one Frames.Step of 0.5.
            if (next < presses.Length && PlayerPiano.SongTime + Frames.Step >= presses[next].T)
            {
                // The same one-step lead as the clock check; an entry for a press never made stays
                // 0.
                at[next] = AudioSettings.dspTime + Frames.Step;
                input.Held.Add(presses[next++].Key);
            }
            return input;
        }, () => Game.Shown.Contains("Play again"));
        Assert.Contains("Play again", Game.Shown);
        return at;
    }

    /// <summary>
    /// Eight presses 0.5 s apart from 0 s: S, D, F, J and K at 0 to 2 s, then L at 2.5, 3 and 3.5
    /// s. The play test expects all eight to be Perfect, for 8 × 100 = 800.
    /// </summary>
    internal static readonly (double, KeyCode)[] ScaleLanes =
        new[] { KeyCode.S, KeyCode.D, KeyCode.F, KeyCode.J, KeyCode.K, KeyCode.L, KeyCode.L, KeyCode.L }.Select((k, i) => (i * 0.5, k)).ToArray();

    [Fact]
    public void Start_ListsThePianoInBothHardwareShopsAt2500()
    {
        Assert.NotNull(Game.Mod);
        foreach (var name in new[] { "Dan's Hardware", "Handy Hank's Hardware" })
        {
            // The predicate form of Assert.Single demands exactly one piano listing per shop, so a
            // duplicate listing also fails.
            var listing = Assert.Single(ShopInterface.AllShops.Single(s => s.ShopName == name).Listings, l => l.ItemId == PianoCore.PianoId);
            Assert.Equal(("Player Piano", 2500f), (listing.Name, listing.Price));
        }
    }

    [Fact]
    public void PriceMultiplier_FromThePreferencesFile_SetsTheShopPrice()
    {
        string game = Path.Combine(Game.Root, "priced");
        Directory.CreateDirectory(Path.Combine(game, "UserData"));
        // Under the [PlayerPiano] section, the line becomes the key PlayerPiano.PriceMultiplier,
        // the one the category's entry looks up.
        File.WriteAllText(Path.Combine(game, "UserData", "MelonPreferences.cfg"), "[PlayerPiano]\nPriceMultiplier = 0.5\n");
        // A separate process is needed because preferences are read from the file once and then
        // cached for the life of the process, so a file written now would not be seen in-process.
        var runner = Process.Start(new ProcessStartInfo("dotnet", $"Game.dll --game \"{game}\" --seconds 0")
            { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory })!;
        // Reading all output before WaitForExit keeps a full output pipe from stalling the child
        // process.
        string output = runner.StandardOutput.ReadToEnd();
        runner.WaitForExit();
        // 0.5 × 2500 = 1250, printed with a thousands separator.
        Assert.Contains("Dan's Hardware: Player Piano  $1,250", output);
        Assert.Contains("Handy Hank's Hardware: Player Piano  $1,250", output);
    }

    [Fact]
    public void UserMidiSongs_AreOfferedByFileName_AndABrokenFileIsSkipped()
    {
        // notes.txt holds valid MIDI bytes yet is not offered, so files are picked by extension.
        // Titles drop .mid or .midi and come back sorted, a before b.
        Game.NewWorld(("b.mid", Midi.Scale()), ("a.midi", Midi.Scale()), ("broken.mid", new byte[] { 1, 2, 3 }), ("notes.txt", Midi.Scale()));
        string log = Game.Logged(() => Game.Run(0.1, "0:P"));
        Assert.Equal(new[] { "a", "b" }, PlayerPiano.Pieces.Select(p => p.Title));
        Assert.Contains("Piano: couldn't read broken.mid", log);
        Assert.Contains("Piano: 2 of your own song(s) loaded", log);
        Assert.Contains("Piano: stainedglass is missing.", log);
    }

    [Fact]
    public void BundledPieces_ReadAllThreeHtfpVersions()
    {
        static byte[] Htfp(int version, Action<BinaryWriter> notes)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            // The u8 literals write raw bytes with no length prefix, unlike
            // BinaryWriter.Write(string). 3 is the byte length of "Air", and 2 matches the two
            // notes each version carries.
            w.Write("HTFP"u8); w.Write(version); w.Write(2); w.Write((ushort)3); w.Write("Air"u8);
            notes(w);
            return m.ToArray();
        }
        // Starts 0 and 1 s, keys up after 0.25 and 0.5 s, sounds on 0 and 0.25 s past that.
        var v1 = Htfp(1, w => { w.Write(0f); w.Write(0.25f); w.Write(0.25f); w.Write((byte)60); w.Write((byte)255); w.Write(1f); w.Write(1.5f); w.Write(1.75f); w.Write((byte)72); w.Write((byte)0); });
        // Versions 2 and 3 pack the same two notes into fewer bytes and must load to the same
        // arrays.
        var v2 = Htfp(2, w => w.Write(new byte[] { 0, 0xE8, 0x07, 0xFA, 0x01, 0xF4, 0x03, 0, 0xFA, 0x01, 60, 72, 255, 0 }));
        var v3 = Htfp(3, w => { w.Write((ushort)10); w.Write(new byte[] { 0, 100, 25, 50, 0, 25, 60, 72, 255, 0 }); });
        foreach (var bytes in new[] { v1, v2, v3 })
        {
            var p = PianoPiece.Load(new MemoryStream(bytes));
            Assert.Equal("Air", p.Title);
            Assert.Equal(new[] { 0f, 1f }, p.Start);
            Assert.Equal(new[] { 0.25f, 1.5f }, p.KeyEnd);
            Assert.Equal(new[] { 0.25f, 1.75f }, p.SoundEnd);
            Assert.Equal(new byte[] { 60, 72 }, p.Pitch);
            // Velocity bytes map 255 to 1 and 0 to 0.
            Assert.Equal(new[] { 1f, 0f }, p.Vel);
            // Length is the latest sound end, 1.75 s, not the latest key release at 1.5 s.
            Assert.Equal(1.75f, p.Length);
        }
        // Bytes without the HTFP header give null rather than an exception.
        Assert.Null(PianoPiece.Load(new MemoryStream(Midi.Scale())));
    }

    [Fact]
    public void FacingAPiano_ShowsTheHint_AndEOpensTheMenu()
    {
        Game.NewWorld(("scale.mid", Midi.Scale()));
        Game.Run(0.2, "0:P");
        Assert.Equal("[E] Piano: Autoplay or Play it yourself    [Hold Right Click] Pick up", Game.Shown);
        Game.Run(0.2, "0:E");
        Assert.Contains("PLAYER PIANO", Game.Shown);
        // The open menu takes movement and look away from the player; the next test checks that
        // Escape gives movement back.
        Assert.False(PlayerSingleton<PlayerMovement>.Instance.CanMove);
        Assert.False(PlayerSingleton<PlayerCamera>.Instance.CanLook);
    }

    [Fact]
    public void MainMenu_ChangesPieceByKeyAndButton_EscapeCloses_AndThreeStopsThePiano()
    {
        Game.NewWorld(("a.mid", Midi.Scale()), ("b.mid", Midi.Scale()));
        Game.OpenMenu();
        // The newlines on both sides make the match the whole title line, not a longer title that
        // contains it.
        Assert.Contains("\na\n", Game.Shown);
        Game.Run(0.1, "0:RightArrow");
        Assert.Contains("\nb\n", Game.Shown);
        // Screen point 700,478 must land on the menu control that steps back to a, so moving that
        // control breaks this line.
        Game.Run(0.1, "0:Mouse0@700,478");
        Assert.Contains("\na\n", Game.Shown);
        Game.Run(0.5, "0.4:Escape");
        Assert.DoesNotContain("PLAYER PIANO", Game.Shown);
        Assert.True(PlayerSingleton<PlayerMovement>.Instance.CanMove);
        // Back with autoplay going, 3 stops the piano.
        Game.Run(0.8, "0:E 0.4:Alpha1 0.6:E");
        Assert.Contains("Now playing: a", Game.Shown);
        Game.Run(0.5, "0.4:Alpha3");
        Assert.Contains("The piano is quiet", Game.Shown);
        Assert.False(PlayerPiano.Playing);
    }

    [Fact]
    public void Autoplay_SoundsThePiece_PressesItsKeys_ThenPlaysTheNext()
    {
        Game.NewWorld(("a.mid", Midi.Scale()), ("b.mid", Midi.Notes((0, 480, 72, 100))));
        Game.OpenMenu();
        Game.Run(0.5, "0.4:Alpha1");
        Assert.Contains("Now playing: a", Game.Shown);
        Game.Run(30, "", () => PlayerPiano.SongTime > 1.05);
        // dspTime minus SongTime is the DSP time at which the song began, the zero for the
        // loudness windows below.
        double start = AudioSettings.dspTime - PlayerPiano.SongTime;
        Assert.Equal(new[] { 48, 64 }, Game.KeysDown.OrderBy(k => k));
        Assert.True(Game.Loudest(start, start + 1) > 0.05f);
        // Exactly 0 in the second before the start means nothing sounds ahead of the piece.
        Assert.Equal(0f, Game.Loudest(start - 1, start - 0.01));
        // When a ends, the next piece, b, must start without input.
        Game.Run(30, "", () => Game.Shown.Contains("Now playing: b"));
        Assert.Contains("Now playing: b", Game.Shown);
    }

    [Fact]
    public void PlayItYourself_SeatsThePlayer_JudgesTheLanes_AndShowsTheResults()
    {
        Game.NewWorld(("scale.mid", Midi.Scale()));
        Game.OpenMenu();
        Game.Run(0.5, "0.4:Alpha2");
        Assert.Contains("PLAY IT YOURSELF", Game.Shown);
        Game.Run(0.5, "0.4:Space");
        // The seat is a point in the piano's own space, carried into world space by
        // TransformPoint.
        Vector3 bench = Placement.All[0].Go.transform.TransformPoint(new Vector3(0f, 0.05f, -1.65f));
        Assert.True((PlayerSingleton<PlayerMovement>.Instance.transform.position - bench).magnitude < 1e-4f);
        PlayChart(ScaleLanes);
        Assert.Contains("Score 800    Accuracy 100%", Game.Shown);
        Assert.Contains("Perfect 8    Good 0    Miss 0    Best combo 8", Game.Shown);
        Assert.Contains("NEW BEST!", Game.Shown);
    }

    [Fact]
    public void BestScores_ComeBackWithTheirSave_AndNotWithAnother()
    {
        var song = ("one.mid", Midi.Notes((0, 480, 72, 100)));
        string save = Game.NewWorld(song);
        Game.StartRun();
        // One F press at 0 s on the one-note song scores the 100 that the reloaded save must show
        // as best.
        PlayChart((0, KeyCode.F));
        World.Save();
        Game.Load(save);
        Game.OpenMenu();
        Game.Run(0.5, "0.4:Alpha2");
        Assert.Contains("best 100", Game.Shown);
        // A new world with the same song shows no best, so scores belong to a save, not to a song.
        Game.NewWorld(song);
        Game.OpenMenu();
        Game.Run(0.5, "0.4:Alpha2");
        Assert.DoesNotContain("best", Game.Shown);
    }

    [Fact]
    public void PickingUpAPlayingPiano_RemovesIt_AndSilencesIt()
    {
        Game.NewWorld(("scale.mid", Midi.Scale()));
        Game.OpenMenu();
        Game.Run(0.5, "0.4:Alpha1");
        Game.Run(30, "", () => PlayerPiano.SongTime > 0.2);
        var go = Placement.All[0].Go;
        // Holds the right mouse button through the whole window and stops once no piano is placed.
        Game.Run(2, "0-2:Mouse1", () => Placement.All.Count == 0);
        double at = AudioSettings.dspTime;
        // Uses the overloaded ==, which is true only once the object is destroyed, not merely
        // dropped from Placement.All.
        Assert.True(go == null);
        Assert.False(PlayerPiano.Playing);
        Assert.True(Game.Loudest(at - 0.5, at) > 0.05f);
        // Sound up to the pickup and exactly 0 from 1 ms after it: the notes are cut off, not left
        // to ring.
        Assert.Equal(0f, Game.Loudest(at + 0.001, at + 5));
    }

    [Fact]
    public void LeavingTheWorld_StopsAndClosesEverything_AndTheNextWorldStartsClean()
    {
        Game.NewWorld(("scale.mid", Midi.Scale()));
        Game.StartRun();
        Game.Run(30, "", () => PlayerPiano.SongTime > 0.1);
        Game.Leave();
        double at = AudioSettings.dspTime;
        Assert.False(PlayAlong.IsOpen);
        Assert.False(PlayerPiano.Playing);
        Assert.Equal(0f, Game.Loudest(at, at + 5));
        Game.NewWorld(("scale.mid", Midi.Scale()));
        Game.OpenMenu();
        Game.Run(0.5, "0.4:Alpha1");
        // The new world's only piano must be the one playing, so nothing stays bound to the last
        // world's piano.
        Assert.True(PlayerPiano.PlayingOn(Placement.All[0]));
    }

    [Fact]
    public void DevGiveKey_SetsAPianoDownInFrontOfThePlayer_SquaredToRotateStep()
    {
        Game.NewWorld();
        PlayerSingleton<PlayerMovement>.Instance.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        Game.Run(0.1, "0:P");
        var piano = Assert.Single(Placement.All).Go.transform;
        // 2.2 × (sin 30°, 0, cos 30°) = (1.1, 0, 1.905): 2.2 units from the origin along the
        // player's 30° heading.
        Assert.True((piano.position - new Vector3(1.1f, 0f, 1.905f)).magnitude < 0.01f);
        // The piano still faces world forward, so the player's 30° yaw is not kept.
        Assert.True((piano.forward - Vector3.forward).magnitude < 1e-4f);
        // 88 keys, Key_21 through Key_108. They are sorted by the parsed number because string
        // order would put Key_100 before Key_21.
        Assert.Equal(Enumerable.Range(21, 88).Select(m => "Key_" + m),
            piano.gameObject.GetComponentsInChildren<Transform>(true).Select(t => t.name).Where(n => n.StartsWith("Key_")).OrderBy(n => int.Parse(n[4..])));
    }
}
