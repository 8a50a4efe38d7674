using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using MelonLoader;

namespace PlayerPianoMod
{
    // A placed piano that plays pieces by itself. Using it opens a menu to autoplay the list
    // or play one piece; the music is rendered in the background bar by bar, scheduled on the
    // audio clock, and the keys dip in time with the notes.
    internal static class PlayerPiano {
        private const double ChunkSeconds = 6;                        // the synth's own bar length
        private const int Sources = 3;

        private static List<PianoPiece> _pieces;
        private static WoodKit.Placement.Placed _piano;
        private static AudioSource[] _src;                            // three sources, one per bar slot
        private static AudioSource _hits;                             // real keyboard noise, played 'manually' at note starts
        private static PianoSynth _synth;
        private static PianoPiece _current;
        private static bool _autoAdvance;
        private static double _leadIn, _dspStart;
        private static int _pieceIndex, _nextChunk, _renderingChunk, _nextRender;
        private static Task<float[]> _rendering;
        private static readonly Dictionary<int, float[]> Ready = new Dictionary<int, float[]>();
        private static readonly AudioClip[] Pool = new AudioClip[Sources];  // three streaming clips, reused forever
        private static readonly Stack<float[]> Spare = new Stack<float[]>();  // finished-bar scratch array,
        private static readonly object SpareLock = new object();              // handed back once copied into a clip
        // Native array the bar is staged in at SetData time.
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> _native;
        private static double _pauseUntil;    // hands-off gap between pieces while autoplaying
        public static bool Playing { get { return _piano != null; } }
        public static List<PianoPiece> Pieces {
            get {
                if (_pieces == null) _pieces = PianoPiece.LoadAll();
                return _pieces;
            }
        }
        public static int PieceIndex { get { return _pieceIndex; } }

        // The tune's own clock. NaN until the first bar has been scheduled.
        public static double SongTime {
            get { return _piano != null && _dspStart > 0 ? AudioSettings.dspTime - _dspStart : double.NaN; }
        }

        public static void Reload() { // called when the installed pieces may have changed
            // Only while idle, so a playing piece's index is never invalidated underneath it.
            if (_piano == null) { _pieces = null; _pieceIndex = 0; }
        }

        // --- use ---------------------------------------------------------------------------
        public static bool TryUse(WoodKit.Placement.Placed p, out string hint) {
            string pickup = "    [Hold Right Click] Pick up";
            bool autoplaying = _piano == p && _autoAdvance;
            // An empty list still counts as handled, with a message instead of a menu.
            if (Pieces.Count == 0) { hint = "The piano's music didn't load." + pickup; return true; }
            string title = Pieces[_pieceIndex].Title;
            hint = autoplaying
                ? $"[{WoodKit.Core.ViewKey}] Piano menu    Now playing: {Short(title)}{pickup}"
                : $"[{WoodKit.Core.ViewKey}] Piano: Autoplay or Play it yourself{pickup}";
            if (WoodKit.InputUtil.Down(WoodKit.Core.ViewKey)) PlayAlong.Open(p, _pieceIndex);
            return true;
        }
        public static void SelectPiece(int index) {
            // The menu wraps: Down past the last piece to the first, Up before it to the end.
            _pieceIndex = (index % Pieces.Count + Pieces.Count) % Pieces.Count;
        }
        public static string Short(string title) {
            return title.Replace("Nocturne in ", "Chopin: Nocturne in ");
        }

        public static void OnPickedUp(WoodKit.Placement.Placed p) {
            if (_piano == p) Stop();                                // it was playing as you went for it
            if (PlayAlong.IsOpen) PlayAlong.Close();                // and no pianist is left to read the sheet
        }

        private static void Setup(WoodKit.Placement.Placed piano) {
            // Setup may be handed an object whose sources the game has destroyed since
            // they were cached -- fresh sources then.
            if (_src == null || _src.Length != Sources || _src[0] == null || _src[0].transform.parent != piano.Go.transform) {
                // The last piano's sources go, so switching pianos doesn't pile them up.
                if (_src != null) foreach (var s in _src) if (s != null) UnityEngine.Object.Destroy(s.gameObject);
                if (_hits != null) UnityEngine.Object.Destroy(_hits.gameObject);
                _src = new AudioSource[Sources];
                for (int i = 0; i < _src.Length; i++)
                    _src[i] = MakeSource(piano, "PP_PianoAudio" + i, 1f);
                // the keyboard mechanism's own noise, played at every note-on on top of the music
                _hits = MakeSource(piano, "PP_PianoHits", 0.6f);
            }
            // Keys are looked up again on every setup, since the piano may not be the one last
            // played.
            FindKeys(piano);
        }
        private static AudioSource MakeSource(WoodKit.Placement.Placed piano, string name, float blend) {
            var go = new GameObject(name);
            go.transform.SetParent(piano.Go.transform, false);
            go.transform.localPosition = new Vector3(0, 1.0f, 0.2f);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // The music sources are fully 3D; the key noise is partly 2D so it stays audible
            // nearby.
            src.spatialBlend = blend;
            src.rolloffMode = AudioRolloffMode.Linear;
            // Linear rolloff fades to silence at 26 units.
            src.minDistance = 2.5f; src.maxDistance = 26f;
            src.volume = 0.4f;
            // Doppler off, so walking past the piano doesn't bend its pitch.
            src.dopplerLevel = 0f;
            return src;
        }

        public static bool PlayingOn(WoodKit.Placement.Placed p) { return _piano == p && _autoAdvance; }
        internal static void Play(WoodKit.Placement.Placed piano, int index) {
            // Stop first, so the previous piece's sources, bars and keys are cleared.
            Stop();
            if (piano?.Go == null || Pieces.Count == 0) return;
            _piano = piano; SelectPiece(index);
            Setup(piano);
            _autoAdvance = true;
            // The first bar starts a quarter second after it is ready, so its scheduled time is
            // never already past.
            StartPiece(Pieces[_pieceIndex], 0.25);
        }
        public static void StartCustom(WoodKit.Placement.Placed piano, PianoPiece piece, double leadIn) {
            Stop();
            if (piano?.Go == null) return;
            _piano = piano; Setup(piano);
            _autoAdvance = false;
            StartPiece(piece, leadIn);
        }

        private static void StartPiece(PianoPiece piece, double leadIn) {
            StopSources();
            _current = piece; _leadIn = leadIn;
            _synth = new PianoSynth(piece);
            // The key cursor restarts so presses follow the new piece from its first note.
            _nextChunk = 0; _dspStart = 0; _cursor = 0;
            Sounding.Clear(); Array.Clear(Down, 0, Down.Length);
            _rendering = null; Ready.Clear(); _pauseUntil = 0;
            Kick(0);   // bars render ahead of the clock, so the first is started on the way
            // Bar 0 was just kicked, so the next render is bar 1.
            _nextRender = 1;
        }
        public static void Stop() {
            StopSources();
            _rendering = null;              // abandoned; its result, if it lands, simply goes
            Ready.Clear(); _pauseUntil = 0; _dspStart = 0;
            RestKeys();
            // With no piano, Update returns at once and Playing reads false.
            _piano = null;
        }
        private static void StopSources() {
            if (_src == null) return;
            foreach (var src in _src)
                if (src != null) { src.Stop(); src.clip = null; }
        }
        public static void Reset() { // world change: the object is about to be destroyed
            // References are dropped without stopping, as the objects are going away; pooled clips
            // survive.
            _piano = null; _src = null; _hits = null; _rendering = null;
            Ready.Clear(); _dspStart = 0; Keys.Clear(); KeyRest.Clear();
        }
        public static void PlayHit(AudioClip clip, int midi, float volume) {
            if (_hits != null && clip != null) _hits.PlayOneShot(clip, volume);
            // The tapped key stays down briefly.
            ManualUntil[midi] = Time.unscaledTime + 0.22f;
            Set(midi, true);
        }

        // Renders one bar on the task pool, reusing a spare buffer when there is one.
        private static void Kick(int chunk) {
            var synth = _synth;                              // captured: _synth moves on with the next piece
            _renderingChunk = chunk;
            double t0 = chunk * ChunkSeconds;
            float[] scratch = null;
            lock (SpareLock) if (Spare.Count > 0) scratch = Spare.Pop();
            // Scratch may be null, in which case the synth supplies its own array.
            _rendering = Task.Run(() => synth.Render(t0, ChunkSeconds, scratch));
        }

        // One clip per slot, created once and recreated only when a bar's length changes.
        private static AudioClip PoolClip(int i, int samples) {
            var c = Pool[i];
            if (c == null || c.samples != samples) {
                c = AudioClip.Create("PP_Piano_" + i, samples, 1, PianoSynth.Rate, false);
                c.hideFlags = HideFlags.DontUnloadUnusedAsset;    // kept through unused-asset unloads
                Pool[i] = c;
            }
            return c;
        }

        // --- autoplay ------------------------------------------------------------------------
        public static void Update() {
            if (_piano == null) return;
            // A Unity-destroyed object compares equal to null here.
            if (_piano.Go == null) { Stop(); return; }
            // Any failure ends playback instead of logging again every frame.
            try { Tick(); }
            catch (Exception ex) { WoodKit.Core.Log.Warning("Player piano: " + ex.Message); Stop(); }
        }

        private static void Tick() {
            double dsp = AudioSettings.dspTime;
            var p = _current;

            if (_pauseUntil > 0) {                                  // between pieces, silence is correct
                // The index wraps, so after the last piece autoplay returns to the first.
                if (dsp >= _pauseUntil) { _pauseUntil = 0; SelectPiece(_pieceIndex + 1); StartPiece(Pieces[_pieceIndex], 0.25); }
                return;
            }

            // Collect a finished bar from the background render.
            if (_rendering != null && _rendering.IsCompleted) {
                // A faulted render rethrows from Result; the bar is logged and left silent.
                try { Ready[_renderingChunk] = _rendering.Result; } catch (Exception e) { WoodKit.Core.Log.Warning("Player piano: a bar didn't render (" + e.Message + ")."); Ready[_renderingChunk] = new float[(int)(ChunkSeconds * PianoSynth.Rate)]; }
                _rendering = null;
            }
            // Start the next bar rendering while fewer than two are waiting.
            if (_rendering == null && Ready.Count < 2 && _nextRender * ChunkSeconds < p.Length + 1) {
                Kick(_nextRender);
                _nextRender++;
            }

            // Schedule the next bar. The first starts after the lead-in; later ones follow on
            // the first bar's DSP start.
            if (Ready.TryGetValue(_nextChunk, out var samples)) {
                int chunk = _nextChunk;
                // Later bars are placed from the first bar's start, so they join back to back
                // wherever Tick happens to run. Bar 2 starts at _dspStart + 12.
                double start = chunk == 0 ? dsp + _leadIn : _dspStart + chunk * ChunkSeconds;
                // Keep one bar per source: a source's clip is only swapped once the bar it
                // was playing has finished.
                if (chunk < Sources || dsp >= _dspStart + (chunk - Sources + 1) * ChunkSeconds + 0.05) {
                    var src = _src[chunk % Sources];
                    if (src.isPlaying) src.Stop();
                    // At 22050 Hz mono a full six-second bar is 132300 samples.
                    var clip = PoolClip(chunk % Sources, samples.Length);
                    if (_native == null || _native.Length != samples.Length)
                        _native = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(samples.Length);
                    // The managed samples are copied into the reused native array before SetData
                    // writes them into the clip.
                    samples.AsSpan().CopyTo(_native.AsSpan());
                    clip.SetData(_native, 0);
                    // This start anchors every later bar and SongTime.
                    if (chunk == 0) _dspStart = start;
                    src.clip = clip;
                    src.PlayScheduled(start);
                    Ready.Remove(chunk);
                    // Once copied, the buffer goes back for reuse, at most four kept.
                    lock (SpareLock) if (Spare.Count < 4) Spare.Push(samples);
                    _nextChunk++;
                }
            }

            // Release keys held by a manual tap once its time is up.
            float unscaled = Time.unscaledTime;
            for (int m = 0; m < 128; m++)
                if (ManualUntil[m] > 0f && unscaled > ManualUntil[m]) {
                    ManualUntil[m] = 0f;
                    // A tapped key is left down while a scheduled note still holds it.
                    if (Down[m] <= 0) Set(m, false);
                }
            // Before the first bar is scheduled, _dspStart is 0 and t would mean nothing.
            if (_nextChunk == 0) return;                            // nothing heard yet
            // t is negative during the lead-in, so no notes press until the bar starts.
            double t = dsp - _dspStart;
            AnimateKeys(p, t);

            // End: nothing scheduled, nothing rendering, past the end. Autoplay moves on
            // after a short hands-off gap; "Play it yourself" hands control back.
            if (_rendering == null && Ready.Count == 0 && t > p.Length + 1) {
                RestKeys();
                // Four silent seconds, then the next piece starts.
                if (_autoAdvance) { _pauseUntil = dsp + 4.0; }
                else _piano = null;
            }
        }

        // --- key animation -------------------------------------------------------------------
        // Finds the key meshes by their "Key_<midi>" names and dips them while the notes
        // sound, read from the song's own clock so presses land where the notes sound.
        private static readonly Dictionary<int, Transform> Keys = new();
        private static readonly Dictionary<int, float> KeyRest = new();
        private static void FindKeys(WoodKit.Placement.Placed piano) {
            Keys.Clear(); KeyRest.Clear();
            foreach (var t in piano.Go.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("Key_") && int.TryParse(t.name.Substring(4), out int midi) && midi >= 0 && midi < 128) {
                    // The rest height is recorded so a dip is always relative to it.
                    Keys[midi] = t; KeyRest[midi] = t.localPosition.y;
                }
        }

        // Note-ons and -offs between the last update and the playhead.
        private static int _cursor;
        private static readonly int[] Down = new int[128];       // notes holding the key
        private static readonly float[] ManualUntil = new float[128];   // unscaled times a manual tap holds its key until
        private static readonly List<int> Sounding = new List<int>();    // indices of notes holding their key now

        private static void AnimateKeys(PianoPiece p, double t) {
            // The cursor only moves forward, so Start must be in ascending order.
            while (_cursor < p.Start.Length && p.Start[_cursor] <= t) {
                // A very short note can arrive already finished.
                if (p.KeyEnd[_cursor] > t) { Sounding.Add(_cursor); Down[p.Pitch[_cursor]]++; Set(p.Pitch[_cursor], true); }
                _cursor++;
            }
            // Walking backwards keeps RemoveAt from skipping the next entry.
            for (int i = Sounding.Count - 1; i >= 0; i--) {
                int note = Sounding[i];
                if (p.KeyEnd[note] <= t) {
                    Sounding.RemoveAt(i);
                    int m = p.Pitch[note];
                    // Down counts overlapping notes on one pitch; the key lifts when the last
                    // ends, unless a tap still holds it.
                    if (--Down[m] <= 0) { Down[m] = 0; if (ManualUntil[m] <= 0f) Set(m, false); }
                }
            }
        }
        private static void Set(int midi, bool down) {
            if (!Keys.TryGetValue(midi, out var t) || t == null) return;
            // A pressed key sits 0.008 units below its rest height.
            var v = t.localPosition; v.y = KeyRest[midi] - (down ? KeyDip : 0f); t.localPosition = v;
        }
        private static void RestKeys() {
            foreach (var kv in Keys)
                if (kv.Value != null) Set(kv.Key, false);
            // Counters are cleared after the keys are lifted, so the next piece starts with every
            // key up.
            Array.Clear(Down, 0, Down.Length);
            Array.Clear(ManualUntil, 0, ManualUntil.Length);
            Sounding.Clear();
        }
        private const float KeyDip = 0.008f;
    }
}
