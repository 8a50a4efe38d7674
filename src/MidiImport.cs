using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace PlayerPianoMod;

/// <summary>
/// Reads ordinary Standard MIDI Files (.mid) from UserData/PlayerPiano and turns them into pianos
/// the player can play to, exactly like the built-in songs. Files timed in ticks per quarter note
/// are read; SMPTE-timed files are rejected.
///
/// A Standard MIDI File is a "MThd" chunk (format, track count, division), then "MTrk" chunks that
/// are lists of variable-length delta-times followed by MIDI events. We walk every track, build an
/// ordered event list (also honouring tempo metas so "ticks" become seconds), and finally produce a
/// <see cref="PianoPiece"/>: every NoteOn paired with its matching NoteOff on its own channel and pitch,
/// limited to the 88-key range and given a duration. The drum channel is skipped.
///
/// The sustain pedal (CC64) is tracked per channel, and notes whose channel has the pedal down
/// when their key is released are held until the pedal comes up instead of stopping at the key
/// release.
/// </summary>
internal static class MidiImport
{
    /// <summary>The folder we read imports from, inside the MelonLoader UserData directory.</summary>
    public static string Folder => Path.Combine(MelonEnvironment.UserDataDirectory, "PlayerPiano");

    /// <summary>
    /// One event from any track, kept in a single list so all tracks can be merged and sorted by
    /// tick.
    /// </summary>
    private struct Ev
    {
        public long Tick;
        public int Order;            // original order of events on the same tick
        public byte Kind;            // 0 = note off, 1 = note on, 2 = sustain pedal, 3 = tempo
        public byte Ch, Pitch, Value;
        public int Tempo;            // microseconds per quarter note (for tempo events)
    }

    /// <summary>
    /// Every .mid/.midi in our UserData/PlayerPiano folder and in Fortify Your Base's piano folder
    /// that reads as a playable song, sorted by name; a file name found in both folders is read once.
    /// </summary>
    public static List<PianoPiece> LoadFolder()
    {
        var list = new List<PianoPiece>();
        try
        {
            Directory.CreateDirectory(Folder);
            var files = new List<string>();
            // Case-insensitive names, and Folder is scanned first, so a file name present in both
            // folders is read from UserData/PlayerPiano and the Fortify Your Base copy is skipped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in new[] { Folder, FybFolder })
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir))
                {
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    if ((ext == ".mid" || ext == ".midi") && seen.Add(Path.GetFileName(f))) files.Add(f);
                }
            }
            // This compares whole paths, so each folder's files stay grouped together, each group
            // in name order.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                // Each file has its own try, so one unreadable file only logs a warning and the
                // rest still load.
                try
                {
                    var p = Load(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file));
                    if (p != null) list.Add(p);
                    else WoodKit.Core.Log.Warning($"Piano: {Path.GetFileName(file)} has no notes to play.");
                }
                catch (Exception ex) { WoodKit.Core.Log.Warning($"Piano: couldn't read {Path.GetFileName(file)} ({ex.Message})."); }
            }
            if (list.Count > 0)
                WoodKit.Core.Log.Msg($"Piano: {list.Count} of your own song(s) loaded from {Folder}"
                    + (Directory.Exists(FybFolder) ? " and Fortify Your Base's piano folder." : "."));
        }
        catch (Exception ex) { WoodKit.Core.Log.Warning($"Piano: your songs folder ({ex.Message})."); }
        return list;
    }

    /// <summary>The same folder Fortify Your Base uses for its own pianos (a sibling mod).</summary>
    public static string FybFolder => Path.Combine(MelonEnvironment.UserDataDirectory, "HoldTheFort", "Piano");

    /// <summary>Parse a .mid byte array into a playable piece, or null if it can't be played.</summary>
    public static PianoPiece Load(byte[] d, string title)
    {
        if (Str(d, 0) != "MThd") throw new InvalidDataException("not a MIDI file");
        // The header length is read rather than assumed, so the first track starts after whatever
        // header size the file declares.
        int hlen = BE32(d, 4);
        int ntrk = BE16(d, 10);
        int div = BE16(d, 12);
        // With the top bit clear, div is ticks per quarter note; every tick-to-second conversion
        // below divides by it.
        if ((div & 0x8000) != 0) throw new InvalidDataException("SMPTE timing isn't supported");
        int pos = 8 + hlen;

        var evs = new List<Ev>();
        int order = 0;
        for (int t = 0; t < ntrk; t++)
        {
            if (pos + 8 > d.Length) break;
            // A chunk that isn't MTrk is skipped by its declared length; t-- keeps it from
            // counting toward the track count.
            if (Str(d, pos) != "MTrk") { pos += 8 + BE32(d, pos + 4); t--; if (pos < d.Length) continue; break; }
            int len = BE32(d, pos + 4);
            // The end is clamped to the data, so a truncated track stops where the file does.
            int p = pos + 8, end = Math.Min(d.Length, p + len);
            long tick = 0;
            // Running status is kept per track: data bytes with no status byte before them reuse
            // the last status.
            byte status = 0;
            while (p < end)
            {
                tick += VarLen(d, ref p);
                if (p >= end) break;
                byte b = d[p];
                if (b == 0xFF)
                {
                    byte type = d[p + 1]; p += 2;
                    int n = (int)VarLen(d, ref p);
                    // The tempo is three big-endian bytes giving microseconds per quarter note.
                    if (type == 0x51 && n >= 3) evs.Add(new Ev { Tick = tick, Order = order++, Kind = 3, Tempo = (d[p] << 16) | (d[p + 1] << 8) | d[p + 2] });
                    // End-of-track stops this track even if the chunk length claims more bytes.
                    if (type == 0x2F) { p = end; break; }   // end of track
                    p += n;
                    continue;
                }
                // SysEx events are skipped by their variable-length size.
                if (b == 0xF0 || b == 0xF7) { p++; int l = (int)VarLen(d, ref p); p += l; continue; }
                // Without a new status byte, p stays on the first data byte and the previous
                // status applies.
                if ((b & 0x80) != 0) { status = b; p++; }
                else if (status == 0) { p++; continue; }     // stray data byte
                int command = status & 0xF0, ch = status & 0x0F;
                // Program change and channel pressure carry one data byte; the other channel
                // messages carry two.
                byte k = d[p], v = (byte)((command is 0xC0 or 0xD0) ? 0 : d[p + 1]);
                p += (command is 0xC0 or 0xD0) ? 1 : 2;
                if (ch == 9) continue;                        // drum channel
                // A NoteOn with velocity 0 counts as a NoteOff, as the MIDI standard allows.
                if (command == 0x90 && v > 0) evs.Add(new Ev { Tick = tick, Order = order++, Kind = 1, Ch = (byte)ch, Pitch = k, Value = v });
                else if (command == 0x80 || (command == 0x90 && v == 0)) evs.Add(new Ev { Tick = tick, Order = order++, Kind = 0, Ch = (byte)ch, Pitch = k });
                else if (command == 0xB0 && k == 64) evs.Add(new Ev { Tick = tick, Order = order++, Kind = 2, Ch = (byte)ch, Value = v });
            }
            pos = end;
        }

        // Order events by tick; at the same tick apply releases and pedal before the new notes.
        evs.Sort((x, y) =>
        {
            if (x.Tick != y.Tick) return x.Tick.CompareTo(y.Tick);
            int r = Rank(x).CompareTo(Rank(y));
            // List.Sort is not stable, so Order keeps file order among events of equal tick and
            // rank.
            return r != 0 ? r : x.Order.CompareTo(y.Order);
        });

        // Walk once, converting ticks to seconds and pairing NoteOn/NoteOff per (channel,pitch).
        double us = 500000.0, lastTick = 0, now = 0;
        var open = new Dictionary<int, List<(double Start, int Vel)>>();
        var done = new List<(double Start, double End, int Pitch, int Vel, int Ch)>();
        int onGridStarts = 0, noteOns = 0;
        // Count the notes that start on a 32nd-note grid (or a 32nd-triplet grid); a file with most
        // notes off both grids is a recorded performance rather than a written score.
        int grid = Math.Max(1, div / 8);
        // With div 480, the grid is 60 ticks (a 32nd) and beat is 40 ticks (a 32nd triplet); beat
        // is 0, and unused, when div isn't a multiple of 12.
        int beat = div % 12 == 0 ? div / 12 : 0;
        // Pedal up/down per channel, paired with the running clock so a release can be checked against it.
        var pedal = new List<(double At, bool Down, int Ch)>();
        var pedalDown = new bool[16];
        foreach (var e in evs)
        {
            // The gap uses the tempo in force before this event, so a tempo change affects only
            // later ticks. For example, 240 ticks at div 480 and 500000 µs gives 0.25 s.
            now += (e.Tick - lastTick) * us / 1_000_000.0 / div;
            lastTick = e.Tick;
            // The floor of 1 keeps a zero tempo from freezing the clock.
            if (e.Kind == 3) { us = Math.Max(1, e.Tempo); continue; }
            if (e.Kind == 1)
            {
                noteOns++;
                var atTick = e.Tick % grid;
                // A start within one tick of a grid line counts as on it.
                bool onGrid = atTick <= 1 || atTick >= grid - 1;
                if (!onGrid && beat > 0) { var atBeat = e.Tick % beat; onGrid = atBeat <= 1 || atBeat >= beat - 1; }
                if (onGrid) onGridStarts++;
                // A unique key per channel and pitch; it is split back with %128 and /128 below.
                int key = e.Ch * 128 + e.Pitch;
                // Overlapping strikes of one key queue up; each NoteOff closes the earliest
                // still-open one.
                if (!open.TryGetValue(key, out var l)) open[key] = l = new List<(double, int)>();
                l.Add((now, e.Value));
            }
            else if (e.Kind == 0)
            {
                int key = e.Ch * 128 + e.Pitch;
                if (open.TryGetValue(key, out var l) && l.Count > 0)
                {
                    var n = l[0]; l.RemoveAt(0);
                    done.Add((n.Start, now, e.Pitch, n.Vel, e.Ch));
                }
            }
            else if (e.Kind == 2)
            {
                bool down = e.Value >= 64;
                // Values of 64 and up mean down; only changes of state are recorded, so repeated
                // values add nothing.
                if (down != pedalDown[e.Ch]) { pedalDown[e.Ch] = down; pedal.Add((now, down, e.Ch)); }
            }
        }
        // A note never released ends at the last event, but lasts at least 0.5 s.
        foreach (var kv in open)
            foreach (var n in kv.Value)
                done.Add((n.Start, Math.Max(n.Start + 0.5, now), kv.Key % 128, n.Vel, kv.Key / 128));

        // Keep only notes we can show; the game's keyboard has 88 keys: A0..C8. Anything outside is
        // dropped.
        done.RemoveAll(n => n.Pitch < 21 || n.Pitch > 108);
        if (done.Count == 0) return null;
        done.Sort((x, y) => x.Start == y.Start ? x.Pitch.CompareTo(y.Pitch) : x.Start.CompareTo(y.Start));
        // A doubled note (same pitch on top of itself) is merged into one note rather than playing twice.
        for (int i = done.Count - 1; i > 0; i--)
        {
            var cur = done[i]; var prev = done[i - 1];
            // Only neighbouring entries in start-then-pitch order are compared; starts under 5 ms
            // apart count as one strike.
            if (cur.Pitch == prev.Pitch && cur.Start - prev.Start < 0.005)
            {
                if (cur.End > prev.End) done[i - 1] = (prev.Start, cur.End, prev.Pitch, Math.Max(cur.Vel, prev.Vel), prev.Ch);
                done.RemoveAt(i);
            }
        }

        // A recorded performance (no pedal, more than twenty notes, most of them off the grid)
        // carries noise that reads as wrong notes rather than as music: very short or very quiet
        // notes, quieter restrikes of a held key, quieter octave doubles and crowded chords.
        // Those are tidied away before the score is shaped.
        bool offGrid = pedal.Count == 0 && noteOns > 20 && onGridStarts < noteOns * 0.5;
        int before = done.Count;
        if (offGrid) Clean(done);
        if (done.Count == 0) return null;
        if (done.Count < before)
            WoodKit.Core.Log.Msg($"Piano: tidied \"{title}\" ({before - done.Count} stray notes removed, "
                + $"{done.Count} kept).");

        // The floor of 1 s keeps a very short piece from reading as dense. For example, 30 notes
        // over 3 s is 10 a second, which is dense.
        double seconds = Math.Max(1, done[done.Count - 1].Start - done[0].Start);
        // A recorded performance or a dense piece (more than seven notes a second) lets each note
        // ring only briefly after its key comes up.
        bool rhythm = offGrid || done.Count / seconds > 7;

        // Without a pedal, a sparse piece lets each note ring on until the next bass note (below G3)
        // is struck, at most three seconds from its start. These are the start times of those bass
        // notes, sorted, to look up the next one to come.
        var bassCuts = new List<double>();
        if (pedal.Count == 0 && !rhythm)
            foreach (var n in done)
                if (n.Pitch < 55 && (bassCuts.Count == 0 || n.Start - bassCuts[^1] > 0.001))
                    bassCuts.Add(n.Start);

        double t0 = done[0].Start;
        int count = done.Count;
        var pc = new PianoPiece
        {
            Title = title,
            Start = new float[count], KeyEnd = new float[count], SoundEnd = new float[count], Vel = new float[count],
            Pitch = new byte[count]
        };
        // A hand's playing volume scales with its notes, so use the loudest note we'll show rather
        // than the file's absolute velocity range; that way the quietest hand still sounds natural
        // instead of disappearing.
        int loud = 1;
        foreach (var n in done) loud = Math.Max(loud, n.Vel);
        for (int i = 0; i < count; i++)
        {
            var n = done[i];
            double sRaw = n.Start - t0;
            // A key stays down at least 30 ms.
            double kRaw = Math.Max(sRaw + 0.03, n.End - t0);
            double r = kRaw;
            bool sustained = false;
            double pedalUp = -1;
            // pedal is in time order. sustained ends as the pedal state on this note's channel at
            // its key release; if the pedal is down, the sound lasts to the next pedal-up, or 3 s
            // past release if it never lifts.
            foreach (var p in pedal)
            {
                if (p.Ch != n.Ch) continue;
                double at = p.At - t0;
                if (at <= kRaw) sustained = p.Down;
                else if (sustained && !p.Down) { pedalUp = at; break; }
            }
            if (sustained) r = pedalUp > 0 ? pedalUp : kRaw + 3.0;
            // Without pedal data, a dense or recorded piece rings 120 ms past the key release.
            if (pedal.Count == 0 && rhythm) r = kRaw + 0.12;
            else if (pedal.Count == 0)
            {
                // Searching just past this note's start finds the next bass note strictly after
                // it, so a bass note never cuts itself; a negative result's complement is the
                // insertion index.
                int next = bassCuts.BinarySearch(n.Start + 0.001);
                if (next < 0) next = ~next;
                double cut = next < bassCuts.Count ? bassCuts[next] - t0 : sRaw + 3.0;
                // The note rings until the next bass strike, at most 3 s after its start, but
                // never ends before its key-up.
                r = Math.Max(kRaw, Math.Min(cut, sRaw + 3.0));
            }
            pc.Start[i] = (float)sRaw;
            pc.KeyEnd[i] = (float)kRaw;
            // A hard cap so a wrong pedal or a dense chord block can never pin a hammer down and
            // make the game ring forever. 8 s is longer than any legato hold in these scores.
            pc.SoundEnd[i] = (float)Math.Min(Math.Max(r, kRaw), sRaw + 8.0);
            pc.Pitch[i] = (byte)n.Pitch;
            // Velocities are scaled to the loudest note and floored at 0.12. For example, with
            // loud 100, a velocity of 50 gives 0.45.
            pc.Vel[i] = Math.Max(0.12f, Math.Min(1f, 0.9f * n.Vel / loud));
            pc.Length = Math.Max(pc.Length, pc.SoundEnd[i]);
        }
        return pc;
    }

    /// <summary>
    /// Removes a recorded performance's noise: notes that are very short, very quiet next to the
    /// loud end of the file's velocities, or both fairly quiet and short; quieter restrikes of a key
    /// that is still sounding (they lengthen that note instead); quieter octave-like doubles and
    /// much quieter semitone or tone neighbours struck together; and, where more than eight notes
    /// are struck at once, all but the lowest and the seven loudest.
    /// </summary>
    private static void Clean(List<(double Start, double End, int Pitch, int Vel, int Ch)> notes)
    {
        // With fewer than eight notes nothing is removed.
        if (notes.Count < 8) return;
        var vel = new List<int>();
        foreach (var n in notes) vel.Add(n.Vel);
        vel.Sort();
        // The 95th-percentile velocity serves as the loud end, so a few outliers don't set it; the
        // index is always below Count. With 100 notes it is vel[95].
        int loud = Math.Max(1, vel[(int)(vel.Count * 0.95)]);
        // With loud 100, this drops notes shorter than 60 ms, notes under velocity 18, and notes
        // under 30 that last less than 0.3 s.
        notes.RemoveAll(x => x.End - x.Start < 0.06 || x.Vel < loud * 0.18 || (x.Vel < loud * 0.3 && x.End - x.Start < 0.3));
        // A quieter restrike of the same key during or just after the last one only lengthens it.
        var top = new Dictionary<int, int>();
        var keep = new bool[notes.Count];
        for (int i = 0; i < notes.Count; i++)
        {
            keep[i] = true;
            var n = notes[i];
            // top maps each pitch to its latest kept note. RemoveAll kept start order, so that
            // note started earlier.
            if (top.TryGetValue(n.Pitch, out var j))
            {
                var m = notes[j];
                // The restrike must begin less than 80 ms after that note ends and be no louder
                // than 95% of it.
                if (n.Start - m.End < 0.08 && n.Vel <= m.Vel * 0.95)
                {
                    notes[j] = (m.Start, Math.Max(m.End, n.End), m.Pitch, m.Vel, m.Ch);
                    keep[i] = false;
                    continue;
                }
            }
            top[n.Pitch] = i;
        }
        // Removal waits until after the loop, so the indexes stored in top stay valid throughout.
        var kept = new List<(double, double, int, int, int)>(notes.Count);
        for (int i = 0; i < notes.Count; i++) if (keep[i]) kept.Add(notes[i]);
        notes.Clear(); notes.AddRange(kept);
        // Notes struck within 50 ms of each other: the upper of an octave, twelfth, two octaves or
        // two octaves and a third is dropped when it is much quieter than the lower one, and of two
        // notes a semitone or a tone apart the one at less than half the other's velocity goes.
        var drop = new bool[notes.Count];
        for (int i = 0; i < notes.Count; i++)
            for (int j = i - 1; j >= 0 && notes[i].Start - notes[j].Start < 0.05; j--)
            {
                int gap = notes[i].Pitch - notes[j].Pitch;
                // w is the higher note and l the lower one.
                int w = gap > 0 ? i : j, l = gap > 0 ? j : i;
                gap = Math.Abs(gap);
                if ((gap == 12 || gap == 19 || gap == 24 || gap == 28) && notes[w].Vel < notes[l].Vel * 0.6) { drop[w] = true; continue; }
                if (gap == 1 || gap == 2)                       // a cluster, not a line
                    if (Math.Min(notes[i].Vel, notes[j].Vel) < Math.Max(notes[i].Vel, notes[j].Vel) * 0.5)
                        drop[notes[i].Vel < notes[j].Vel ? i : j] = true;
            }
        // More than eight notes struck within 40 ms: keep the lowest and the seven loudest.
        for (int i = 0; i < notes.Count;)
        {
            int e = i;
            while (e < notes.Count && notes[e].Start - notes[i].Start < 0.04) e++;
            var live = new List<int>();
            for (int k = i; k < e; k++) if (!drop[k]) live.Add(k);
            if (live.Count > 8)
            {
                int bass = live[0];
                foreach (int k in live) if (notes[k].Pitch < notes[bass].Pitch) bass = k;
                // The lowest note is taken out before sorting, so it is always kept alongside the
                // first seven by velocity.
                live.Remove(bass);
                live.Sort((a, b) => notes[b].Vel.CompareTo(notes[a].Vel));
                for (int k = 7; k < live.Count; k++) drop[live[k]] = true;
            }
            i = e;
        }
        var rest = new List<(double, double, int, int, int)>(notes.Count);
        for (int i = 0; i < notes.Count; i++) if (!drop[i]) rest.Add(notes[i]);
        notes.Clear(); notes.AddRange(rest);
    }

    /// <summary>
    /// Tempo, then note off, then pedal, then note on. A tempo change applies before anything on
    /// its tick, and a key released and restruck on one tick closes the old note before opening the
    /// new one.
    /// </summary>
    private static int Rank(Ev e) => e.Kind == 3 ? 0 : (e.Kind == 0 ? 1 : (e.Kind == 2 ? 2 : 3));

    private static string Str(byte[] d, int p) => (p + 4 > d.Length) ? "" : Encoding.ASCII.GetString(d, p, 4);
    /// <summary>
    /// Standard MIDI File fields are big-endian.
    /// </summary>
    private static int BE32(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];
    private static int BE16(byte[] d, int p) => (d[p] << 8) | d[p + 1];
    /// <summary>
    /// Seven bits per byte, most significant group first, top bit meaning more follows; at most
    /// four bytes, and reading stops at the end of the data.
    /// </summary>
    private static long VarLen(byte[] d, ref int p)
    {
        long v = 0;
        for (int i = 0; i < 4; i++)
        {
            if (p >= d.Length) break;
            byte b = d[p++];
            v = (v << 7) | (b & 0x7F);
            if ((b & 0x80) == 0) break;
        }
        return v;
    }
}
