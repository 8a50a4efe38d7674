using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static WoodKit.Core;

namespace PlayerPianoMod;

/// <summary>
/// A piece for the decoration's autoplayer: notes by time, with a velocity and a MIDI pitch per
/// note. Each key goes down at <c>Start</c>, comes back up at <c>KeyEnd</c> and its sound is
/// silenced at <c>SoundEnd</c>.
/// </summary>
internal sealed class PianoPiece
{
    public string Title;
    public float[] Start;      // seconds
    public float[] KeyEnd;     // seconds the key goes back up
    public float[] SoundEnd;   // seconds the note's sound ends: never before its key returns, usually later
    public float[] Vel;        // 0..1
    public byte[] Pitch;
    public float Length;

    /// <summary>A copy of this piece with any of the given note indexes left out of it.</summary>
    public PianoPiece Without(HashSet<int> skip)
    {
        // skip must hold only valid note indexes: every entry reduces the result's size.
        int n = Start.Length - skip.Count;
        // Length is copied rather than recomputed, so it can run past the last kept note.
        var r = new PianoPiece { Title = Title, Start = new float[n], KeyEnd = new float[n], SoundEnd = new float[n], Vel = new float[n], Pitch = new byte[n], Length = Length };
        int j = 0;
        for (int i = 0; i < Start.Length; i++)
            if (!skip.Contains(i)) { r.Start[j] = Start[i]; r.KeyEnd[j] = KeyEnd[i]; r.SoundEnd[j] = SoundEnd[i]; r.Vel[j] = Vel[i]; r.Pitch[j] = Pitch[i]; j++; }
        return r;
    }

    /// <summary>A single strike: one key sounded for <paramref name="ring"/> seconds.</summary>
    public static PianoPiece Single(int pitch, float vel, float ring) => new()
    {
        Title = "note", Start = new[] { 0.005f }, KeyEnd = new[] { ring }, SoundEnd = new[] { ring }, Vel = new[] { vel }, Pitch = new[] { (byte)pitch }, Length = ring
    };

    // HTFP: "HTFP" | version (int32) | note count (int32) | name length (u16) | UTF-8 name.
    // From version 2 on, the notes follow column by column: every start as a gap from the previous
    // one, every key-up as a gap from its start, every sound end as a gap from its key-up (all
    // varint ticks), then every pitch byte and every velocity byte (0..255). A tick is 1 ms, or
    // from version 3 on a u16 number of milliseconds written before the notes.
    // v1 files store per note three floats (start, key-up, sound end), a pitch byte and a velocity byte.
    public static PianoPiece Load(Stream s)
    {
        using var r = new BinaryReader(s);
        // A stream without the HTFP tag gives null, which LoadKeys logs as missing.
        if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "HTFP") return null;
        int version = r.ReadInt32(), n = r.ReadInt32(), nameLen = r.ReadUInt16();
        var p = new PianoPiece { Title = Encoding.UTF8.GetString(r.ReadBytes(nameLen)),
            Start = new float[n], KeyEnd = new float[n], SoundEnd = new float[n], Vel = new float[n], Pitch = new byte[n] };
        // Any version below 2 is read as the fixed-size v1 record.
        if (version >= 2)
        {
            // From version 3 the tick size is stored; 10 means 0.01 s per tick. Version 2 always
            // uses 1 ms.
            float tick = version >= 3 ? r.ReadUInt16() / 1000f : 0.001f;
            long t = 0;
            // Starts are gaps from the previous start; gaps 0, 250, 250 at 1 ms give 0, 0.25 and
            // 0.5 s.
            for (int i = 0; i < n; i++) { t += VarInt(r); p.Start[i] = t * tick; }
            for (int i = 0; i < n; i++) p.KeyEnd[i] = p.Start[i] + VarInt(r) * tick;
            // Sound ends are gaps from key-up, so SoundEnd is never before KeyEnd; Length is the
            // latest sound end.
            for (int i = 0; i < n; i++) { p.SoundEnd[i] = p.KeyEnd[i] + VarInt(r) * tick; p.Length = Math.Max(p.Length, p.SoundEnd[i]); }
            for (int i = 0; i < n; i++) p.Pitch[i] = r.ReadByte();
            // 255 gives 1 and 0 gives 0.
            for (int i = 0; i < n; i++) p.Vel[i] = r.ReadByte() / 255f;
            return p;
        }
        for (int i = 0; i < n; i++)
        {                                      // the original fixed-size record
            p.Start[i] = r.ReadSingle(); p.KeyEnd[i] = r.ReadSingle(); p.SoundEnd[i] = r.ReadSingle();
            p.Pitch[i] = r.ReadByte(); p.Vel[i] = r.ReadByte() / 255f;
            p.Length = Math.Max(p.Length, p.SoundEnd[i]);
        }
        return p;
    }

    private static int VarInt(BinaryReader r)
    {
        int v = 0, shift = 0; byte b;
        // The lowest seven bits come first, the reverse of MIDI's variable length. For example, E8
        // 07 gives 104 + 7×128 = 1000.
        do { b = r.ReadByte(); v |= (b & 0x7F) << shift; shift += 7; } while ((b & 0x80) != 0);
        return v;
    }

    /// <summary>All pieces: every song put in UserData/PlayerPiano as a .mid file, then the bundled ones (see <see cref="PianoKeys"/>).</summary>
    public static List<PianoPiece> LoadAll()
    {
        var list = MidiImport.LoadFolder();
        // The player's own songs come first, then the bundled ones.
        list.AddRange(LoadKeys(PianoKeys));
        return list;
    }

    private static List<PianoPiece> LoadKeys(string[] keys)
    {
        var list = new List<PianoPiece>();
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        foreach (var k in keys)
            try
            {
                // A missing resource gives a null stream, which is logged like a file that fails
                // the tag check.
                using var st = asm.GetManifestResourceStream("PlayerPianoMod.music." + k + ".htfp");
                var p = st != null ? Load(st) : null;
                if (p != null) list.Add(p); else Log.Warning("Piano: " + k + " is missing.");
            }
            catch (Exception e) { Log.Warning($"Piano: {k} didn't load ({e.Message})."); }
        return list;
    }

    /// <summary>The bundled songs, by resource name.</summary>
    public static readonly string[] PianoKeys = new[] { "stainedglass", "furelise", "entertainer", "mapleleaf", "allaturca", "bachprelude1", "minutewaltz", "raindrop", "mountainking", "funeralmarch", "fieldnocturne5", "moonlight3", "k545", "ballade1", "consolation3", "schubert4", "momentmusical3", "arabesque2", "clementi36n1", "happyfarmer", "wildrider", "op9n2", "moonlight1", "clairdelune", "gymnopedie1", "traumerei", "bachminuetg", "revolutionary", "fantaisie", "pathetique2", "solace", "elite", "bethena", "pineapple", "strenuous", "peacherine", "easywinners", "sunflower", "originalrags", "searchlight", "eugenia", "sugarcane", "somethingdoing", "breeze", "op9n1", "op9n3", "op27n2", "op72n1", "prelude28n4", "prelude28n7", "prelude28n6", "prelude28n20", "waltz69n2", "blackkey", "aeolianharp", "arabesque1", "gymnopedie2", "gymnopedie3", "gnossienne1", "pathetique3", "pathetique1", "appassionata2", "op49n2", "op79", "beethovenminuet", "k331tema", "mozartfantasia", "haydn27", "haydn27presto", "haydn28presto", "scarlatti11", "handelsonatina", "bachminuetgm", "bachminuetf", "bachminuet116", "bachpolonaise", "bachprelude847", "bachprelude870", "bachfugue1", "invention2", "invention3", "invention4", "invention8", "invention10", "invention13", "invention14", "schubert3", "schubert2", "schubert935", "foreignlands", "brahmswaltz", "brahmswaltz10", "brahmsintermezzo", "january", "february", "august", "oldfrench", "woodensoldiers", "morningprayer", "troldhaugen", "trolls", "burgarabesque", "burghunt", "burgballade", "burgflower", "burgcandor", "burgprogress", "burgstyrienne", "burgconsolation", "burgfarewell", "burgpastorale", "burgrestless", "burgchatter", "burgstream" };

    public static readonly string[] RecordKeys = new string[0];
}
