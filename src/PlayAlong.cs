using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using WoodKit;
using static WoodKit.Core;
using static WoodKit.Placement;

namespace PlayerPianoMod
{
    /// <summary>
    /// Play the piece yourself. The song clock is the piano's own playback time,
    /// so an attack that is due is already being played; there is no separate
    /// little game-clock to drift.
    /// </summary>
    internal static class PlayAlong
    {
        const string UiName = "HoldTheFort_PlayAlong";
        const float Perfect = 0.07f;
        const float Good = 0.14f;
        const double LeadIn = 3.0;
        /// <summary>
        /// Index 6, Space, is the chord lane. The first six line up with LaneLabels and LaneColors,
        /// which stop at six.
        /// </summary>
        static readonly KeyCode[] LaneKeys =
        {
            KeyCode.S, KeyCode.D, KeyCode.F, KeyCode.J, KeyCode.K, KeyCode.L, KeyCode.Space,
        };
        static readonly string[] LaneLabels = { "S", "D", "F", "J", "K", "L" };
        static readonly string[] DiffNames = { "Easy", "Normal", "Hard" };
        static int _diff = 1;

        static readonly Color[] LaneColors =
        {
            new Color(1.00f, 0.45f, 0.40f),
            new Color(1.00f, 0.72f, 0.30f),
            new Color(0.65f, 0.90f, 0.35f),
            new Color(0.30f, 0.85f, 0.80f),
            new Color(0.40f, 0.65f, 1.00f),
            new Color(0.75f, 0.50f, 1.00f),
        };

        // The way game UIs read: the track you are watching falls AWAY from you,
        // hyperbolically. A flat trapezoid compresses everything near the line into
        // a sliver and looks like a cheap keyboard; this is what makes it read as
        // shrinking depth, and it is why everything vertical uses S() below.
        const float K = 2.3f;

        enum Mode { Main, Setup, Loading, Play, Results }
        static Mode _mode;
        static Placed _piano;
        static int _piece;
        /// <summary>
        /// T is in song seconds. Lane stays -1 until the lane pass sets it to 0..5, and 6 is the
        /// Space chord bar, whose Pitches holds the whole chord. Done means judged; Hit means that
        /// judgement was a hit, not a miss.
        /// </summary>
        sealed class Note { public float T; public int Lane; public int[] Pitches; public float Vel; public bool Done; public bool Hit; }
        static List<Note> _chart = new List<Note>();
        /// <summary>
        /// Keyed by pitch and kept across runs, so a later run renders only pitches not seen
        /// before.
        /// </summary>
        static readonly Dictionary<int, AudioClip> Clips = new Dictionary<int, AudioClip>();
        static System.Threading.Tasks.Task<Dictionary<int, float[]>> _clipJob;
        static int _score, _combo, _bestCombo, _perfects, _goods, _misses;
        static string _tipLine;
        static int _listTop;          // the piece browser scrolls — there are a lot of them
        static int _listPiece = -1;
        /// <summary>
        /// Slots 0..5 are the lanes and 6 is the chord bar. A time of 0 means nothing has been
        /// judged there yet, which is why StartSong clears them.
        /// </summary>
        static readonly float[] JudgeAt = new float[7];
        static readonly string[] JudgeText = new string[7];
        /// <summary>
        /// Keyed by piece title and difficulty index, as "Title|1", so two pieces sharing a title
        /// share a record.
        /// </summary>
        static readonly Dictionary<string, int> Best = new Dictionary<string, int>();
        // So the highway does not reallocate styles every frame.
        static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
        static bool _newBest;
        static float _openedAt;
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// True whenever the screen is shut or only showing menus or results; only a loading or
        /// running chart counts as the player playing.
        /// </summary>
        public static bool Autoplaying => !IsOpen || (_mode != Mode.Play && _mode != Mode.Loading);

        // Geometry, for the highway. Everything is in one picture: the app is a
        // perspective view of a lane that recedes to a vanishing point upstage.
        static float Speed => _diff == 0 ? 260f : _diff == 1 ? 340f : 430f;
        /// <summary>
        /// Combo 0–9 gives x1, 10–19 x2, 20–29 x3, and 30 or more caps at x4. Both the score and
        /// the combo meter read this.
        /// </summary>
        static int Multiplier => 1 + Mathf.Min(3, _combo / 10);
        static float Accuracy
        {
            get
            {
                // A perfect counts whole, a good 0.6 and a miss nothing; with nothing judged yet,
                // accuracy is 0. Example: 8 perfect, 5 good and 2 miss give (8 + 3) / 15 ≈ 0.73, a
                // B.
                int n = _perfects + _goods + _misses;
                return n > 0 ? (_perfects + _goods * 0.6f) / n : 0f;
            }
        }

        public static void Open(Placed piano, int piece)
        {
            // Opening twice would add the UI element again and drop the first piano. A piano with
            // no GameObject has nowhere to sit.
            if (IsOpen || piano?.Go == null) return;
            IsOpen = true;
            _piano = piano;
            _piece = piece;
            _mode = Mode.Main;
            _openedAt = Time.unscaledTime;
            try
            {
                // Locks walking and looking while the screen is up, and Close undoes both.
                // Failures are swallowed so the screen still opens.
                var mv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                if (mv != null) mv.CanMove = false;
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (cam != null) { cam.AddActiveUIElement(UiName); cam.SetCanLook(false); }
            }
            catch { }
        }

        static void MoveToBench()
        {
            try
            {
                var mv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                if (mv == null || _piano?.Go == null) return;
                Transform t = _piano.Go.transform;
                // In front of the keyboard, at the same height, looking along the keys.
                mv.Teleport(t.TransformPoint(new Vector3(0f, 0.05f, -1.65f)),
                            Quaternion.LookRotation(t.forward, Vector3.up), true);
                // Movement stays locked after the teleport, since the run is played from the
                // bench.
                mv.CanMove = false;
            }
            catch { }
        }

        static void ShowCursor(bool show)
        {
            try { Cursor.lockState = show ? CursorLockMode.None : CursorLockMode.Locked; Cursor.visible = show; } catch { }
        }

        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            // Only a run in progress or loading is stopped. Autoplay started from the main menu
            // keeps playing after Close, which is what lets LetItPlay close the menu straight
            // after starting it.
            if (_mode == Mode.Play || _mode == Mode.Loading) PlayerPiano.Stop();
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (cam != null) { cam.RemoveActiveUIElement(UiName); cam.SetCanLook(true); }
                var mv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
                if (mv != null) mv.CanMove = true;
            }
            catch { }
            ShowCursor(false);
        }

        /// <summary>
        /// Forget all the state that is tied to a world, run when you load a save.
        /// Without this Close() does nothing (IsOpen was already false) and the
        /// clips from the last save are still there for the next.
        /// </summary>
        public static void Reset()
        {
            if (IsOpen) Close();
            IsOpen = false;
            // The cached clips are kept through unloads, so they are destroyed here.
            foreach (var c in Clips.Values) if (c != null) UnityEngine.Object.Destroy(c);
            Clips.Clear();
        }

        // ---- building a chart from a piece -------------------------------

        static List<Note> BuildChart(PianoPiece p, int diff, HashSet<int> owned)
        {
            // Easy keeps only the notes that carry the tune: a gap this long or better.
            float min = diff == 0 ? 0.50f : diff == 1 ? 0.28f : 0.16f;
            // A run of these in the bass is an arpeggiated figure, and the highway
            // needs them one note at a time.
            float span = diff == 0 ? 4.0f : diff == 1 ? 2.5f : 1.6f;
            // Anything in the bass is almost always the left hand — left out of the
            // chart below the G under middle C. Not a wall: see the chord note below.
            const int RhStart = 55;
            // This expects p.Start in ascending order. Grouping and the per-frame search in
            // PlayTick both rely on the chart coming out sorted by time.
            List<Note> notes = new List<Note>();
            int total = p.Start.Length;
            float lastT = -9f, lastChord = -9f;
            for (int i = 0; i < total; )
            {
                // Every note starting within 0.03 s of the group's first note counts as struck
                // together. i then jumps to j, so each note belongs to exactly one group.
                int j = i + 1;
                while (j < total && p.Start[j] - p.Start[i] < 0.03f) j++;
                float at = p.Start[i];
                int top = i;
                bool hasLow = false;
                for (int k = i; k < j; k++) { if (p.Pitch[k] > p.Pitch[top]) top = k; if (p.Pitch[k] < RhStart) hasLow = true; }
                // A chord bar needs three or more notes, one of them below RhStart. It also needs
                // at least span seconds since the last bar and 0.8 × min since the last charted
                // note. On Normal that is 2.5 s and 0.224 s.
                int n = j - i;

                // A chord being struck TOGETHER only. A short run up the left
                // hand's own keys arrives as several notes a few frames apart --
                // grouping those merged "G low + 2 above it" into a fake
                // three-note chord for the right hand. A run is a run for BOTH
                // hands, and for the eye.
                if (n >= 3 && hasLow && at - lastChord >= span && at - lastT >= min * 0.8f)
                {
                    int[] ps = new int[n];
                    float v = 0;
                    // Every note of the chord goes into owned, so the accompaniment does not also
                    // sound it. The bar takes the loudest velocity of the group.
                    for (int k = i; k < j; k++) { ps[k - i] = p.Pitch[k]; owned.Add(k); v = Mathf.Max(v, p.Vel[k]); }
                    notes.Add(new Note { T = at, Lane = 6, Pitches = ps, Vel = v });
                    // lastT moves for both kinds of note but lastChord only for bars, so melody
                    // notes never push the next bar back.
                    lastChord = at; lastT = at;
                }
                else if (p.Pitch[top] >= RhStart && at - lastT >= min)
                {
                    // Only the top note is owned; the rest of the group stays in the
                    // accompaniment.
                    owned.Add(top);
                    notes.Add(new Note { T = at, Lane = -1, Pitches = new int[] { p.Pitch[top] }, Vel = p.Vel[top] });
                    lastT = at;
                }
                // the left hand's own keys are deliberately left for PlayerPiano —
                // what it plays with its notes is a fine piano, not a fine bassline.
                i = j;
            }

            // Now lanes, from which way the line moves between one played note and
            // the next. A step up goes up the piano. A run of equal notes HOLDS ITS
            // LANE, so a repeated figure is one lane looking like what it is rather
            // than six pretending to be a melody.
            int lane = 2;
            // prev is the last melody pitch placed. Chord bars are skipped and leave it untouched.
            int prev = -1;
            for (int i = 0; i < notes.Count; i++)
            {
                Note n = notes[i];
                if (n.Lane == 6) continue;
                // How wide the right hand is *around here* — judged over the
                // notes nearby, because an absolute span all the way down and
                // up the piano sends every roll of an arpeggio to a different
                // lane and lets a run fall apart, and a run is one lane.
                int lo = 127, hi = 0;
                // This scans the whole chart for each note. The window includes n itself, so lo ≤
                // pitch ≤ hi.
                foreach (var m in notes)
                    if (m.Lane != 6 && Mathf.Abs(m.T - n.T) <= 3f) { lo = Mathf.Min(lo, m.Pitches[0]); hi = Mathf.Max(hi, m.Pitches[0]); }
                int pitch = n.Pitches[0];
                // Spreads the local range over lanes 0..5. Example: lo 60, hi 72, pitch 67 gives
                // round(35 / 12) = round(2.92) = 3. With only one pitch in the window, the lane
                // carries over, starting from 2.
                int ln = hi > lo ? Mathf.RoundToInt((pitch - lo) * 5f / (hi - lo)) : lane;
                // A changed pitch that would land in the same lane is nudged one lane in the
                // direction it moved, so a step always reads as a step.
                if (prev >= 0 && pitch != prev && ln == lane)
                    ln = Mathf.Clamp(ln + (pitch > prev ? 1 : -1), 0, 5);
                // a run HOLDS its lane — an arpeggio is one lane looking like
                // what it is, not a melody pretending to be one
                if (prev >= 0 && pitch == prev) ln = lane;
                n.Lane = Mathf.Clamp(ln, 0, 5);
                lane = n.Lane; prev = pitch;
            }
            return notes;
        }

        static void StartSong()
        {
            var pieces = PlayerPiano.Pieces;
            // With no pieces there is nothing to chart, and Tick closes the screen in that case.
            if (pieces.Count == 0) return;
            PianoPiece p = pieces[_piece];

            HashSet<int> owned = new HashSet<int>();
            _chart = BuildChart(p, _diff, owned);
            // The accompaniment is the piece minus every note the chart owns, so a charted note
            // sounds only when it is hit.
            PianoPiece rest = p.Without(owned);

            // The player's own notes are rendered on a background thread, so the
            // first hit does not hang.
            var need = new HashSet<int>();
            // Only pitches missing from the cache are rendered.
            foreach (var n in _chart) foreach (int q in n.Pitches) if (!Clips.ContainsKey(q)) need.Add(q);
            // The task only fills float arrays. The AudioClips themselves are made in Tick's
            // Loading branch on the main thread, where Unity objects have to be created.
            _clipJob = System.Threading.Tasks.Task.Run(() =>
            {
                var made = new Dictionary<int, float[]>();
                foreach (int q in need)
                    made[q] = new PianoSynth(PianoPiece.Single(q, 0.85f, 2.2f)).Render(0.0, 2.6);
                return made;
            });

            MoveToBench();
            // Totals are zeroed before the song starts, so the Loading screen never shows the last
            // run's numbers.
            _score = _combo = _bestCombo = _perfects = _goods = _misses = 0;
            _tipLine = null;
            if (Recital.Enabled) Recital.Begin(_piano);
            _newBest = false;
            // Clearing JudgeAt hides judgement flashes and texts left over from the previous run.
            System.Array.Clear(JudgeAt, 0, JudgeAt.Length);
            PlayerPiano.StartCustom(_piano, rest, LeadIn);
            // The run waits in Loading until the clips are made and the piano reports a song time.
            _mode = Mode.Loading;
        }

        // ---- per frame --------------------------------------------------

        public static void Update()
        {
            if (!IsOpen) return;
            try { Tick(); }
            catch (System.Exception ex) { Log.Warning("Play along: " + ex.Message); Close(); }
        }

        static void Tick()
        {
            if (_piano?.Go == null) { Close(); return; }
            // A press still held when the menu opens — the one that clicked its
            // button from the world, above all — must not count as a choice.
            // Wait a moment before listening for one.
            bool armed = Time.unscaledTime - _openedAt > 0.3f;
            // Escape and Backspace both count. Loading, Play and Results act on them without
            // waiting for the arming delay.
            bool esc = InputUtil.Down(KeyCode.Escape) || InputUtil.Down(KeyCode.Backspace);
            var pieces = PlayerPiano.Pieces; if (pieces.Count == 0) { Close(); return; }
            _piece = Mathf.Clamp(_piece, 0, pieces.Count - 1);   // the pieces can change underneath us
            switch (_mode)
            {
                case Mode.Main:
                    ShowCursor(true);
                    if (esc && armed) { Close(); return; }
                    if (InputUtil.Down(KeyCode.LeftArrow) || InputUtil.Down(KeyCode.A)) _piece = (_piece + pieces.Count - 1) % pieces.Count;
                    if (InputUtil.Down(KeyCode.RightArrow) || InputUtil.Down(KeyCode.D)) _piece = (_piece + 1) % pieces.Count;
                    if (armed)
                    {
                        if (InputUtil.Down(KeyCode.Alpha1) || InputUtil.Down(KeyCode.Keypad1)) { LetItPlay(); return; }
                        if (InputUtil.Down(KeyCode.Alpha2) || InputUtil.Down(KeyCode.Keypad2)) { GoSetup(); return; }
                        if (InputUtil.Down(KeyCode.Alpha3) || InputUtil.Down(KeyCode.Keypad3)) PlayerPiano.Stop();
                    }
                    break;

                case Mode.Setup:
                    ShowCursor(true);
                    // Resetting _openedAt re-arms the delay, so the press that went back cannot
                    // also act in the main menu.
                    if (esc && armed) { _mode = Mode.Main; _openedAt = Time.unscaledTime; return; }   // back, not away
                    if (InputUtil.Down(KeyCode.UpArrow) || InputUtil.Down(KeyCode.W)) _piece = (_piece + pieces.Count - 1) % pieces.Count;
                    if (InputUtil.Down(KeyCode.DownArrow) || InputUtil.Down(KeyCode.S)) _piece = (_piece + 1) % pieces.Count;
                    if (InputUtil.Down(KeyCode.LeftArrow) || InputUtil.Down(KeyCode.A)) _diff = (_diff + 2) % 3;
                    if (InputUtil.Down(KeyCode.RightArrow) || InputUtil.Down(KeyCode.D)) _diff = (_diff + 1) % 3;
                    // Gated by armed, so a Space still held from the results screen does not start
                    // the next run.
                    if (armed && (InputUtil.Down(KeyCode.Space) || InputUtil.Down(KeyCode.Return) || InputUtil.Down(KeyCode.KeypadEnter)))
                    { Begin(); return; }
                    break;

                case Mode.Loading:
                    // Leaving a run stops the song and goes back to setup, not to the world.
                    if (esc) { PlayerPiano.Stop(); GoSetup(); return; }
                    if (_clipJob != null && _clipJob.IsCompleted)
                    {
                        foreach (var kv in _clipJob.Result)
                        {
                            // Mono at 22050 samples per second, so the rendered buffers are read
                            // at that rate. DontUnloadUnusedAsset keeps the cached clips alive
                            // through unused-asset unloads.
                            var clip = AudioClip.Create("HTF_PianoNote_" + kv.Key, kv.Value.Length, 1, PianoSynth.Rate, false);
                            clip.SetData(new Il2CppStructArray<float>(kv.Value), 0);
                            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                            Clips[kv.Key] = clip;
                        }
                        _clipJob = null;
                    }
                    // A NaN song time means the piano is not yet playing. Play starts only once
                    // both the clips and the clock are ready.
                    if (_clipJob == null && !double.IsNaN(PlayerPiano.SongTime))
                    {
                        _mode = Mode.Play;
                        _clock = (float)PlayerPiano.SongTime;
                    }
                    break;

                case Mode.Play:
                {
                    if (esc) { PlayerPiano.Stop(); GoSetup(); return; }
                    double st = PlayerPiano.SongTime;
                    // If the piano stops reporting a time mid-run, the clock carries on in
                    // unscaled time, so the run still reaches its end and is scored.
                    _clock = double.IsNaN(st) ? _clock + Time.unscaledDeltaTime : (float)st;
                    PlayTick(_clock);
                    break;
                }

                case Mode.Results:
                    ShowCursor(true);
                    if (esc) { Close(); return; }
                    if (armed && InputUtil.Down(KeyCode.Space)) { GoSetup(); }
                    break;
            }
        }

        static void PlayTick(float t)
        {
            // Hits.
            for (int lane = 0; lane < LaneKeys.Length; lane++)
            {
                if (!InputUtil.Down(LaneKeys[lane])) continue;
                Note best = null;
                float bestErr = float.MaxValue;
                // Candidates are the unjudged notes of this lane within Good (0.14 s) either side
                // of t, and the nearest one wins.
                foreach (var n in _chart)
                {
                    if (n.Done || n.Lane != lane) continue;
                    float err = Mathf.Abs(n.T - t);
                    // The chart is sorted by time, so the first note in this lane more than Good
                    // ahead ends the search.
                    if (n.T - t > Good) break;
                    if (err <= Good && err < bestErr) { best = n; bestErr = err; }
                }
                if (best == null) { _combo = 0; continue; }   // a press into nothing breaks the streak

                best.Done = true; best.Hit = true;
                bool perfect = bestErr <= Perfect;
                if (perfect) _perfects++; else _goods++;
                _combo++;
                _bestCombo = Mathf.Max(_bestCombo, _combo);
                // Example: a perfect at combo 25 is worth 100 × 3 = 300. The combo counts this hit
                // before the multiplier is read, so the 10th hit in a row already scores x2.
                _score += (perfect ? 100 : 60) * Multiplier;
                Judge(lane, perfect ? "PERFECT" : "GOOD");

                // Hit the highway, and play the same note into the room.
                float v = Mathf.Clamp(0.35f + best.Vel * 0.75f, 0.3f, 1f) * (best.Lane == 6 ? 0.7f : 1f);
                // Example: a hit at velocity 0.5 plays at 0.35 + 0.375 = 0.725, or about 0.51 on a
                // chord bar. A pitch with no clip is skipped.
                foreach (int pitch in best.Pitches)
                    if (Clips.TryGetValue(pitch, out var clip)) PlayerPiano.PlayHit(clip, pitch, v);
            }

            // Anything that has gone past is a miss.
            foreach (var n in _chart)
            {
                if (n.Done) continue;
                // A note becomes a miss once t passes T + Good. Because the chart is sorted, the
                // first unjudged note still inside the window stops the scan.
                if (n.T > t - Good) break;
                // Only unjudged notes get here, so a note already hit is never also missed.
                n.Done = true; _misses++; _combo = 0;
                Judge(n.Lane, "MISS");
            }

            // The last note is the end of the song: once it is a little way past
            // the line, the run is over.
            float songEnd = _chart.Count > 0 ? _chart[_chart.Count - 1].T : 0f;
            // An empty chart has songEnd 0, so the run ends 2.5 s after the clock passes zero.
            if (t > songEnd + 2.5f)
            {
                string key = PlayerPiano.Pieces[_piece].Title + "|" + _diff;
                // A piece with no record reads 0, so a run scoring 0 is never a new best.
                Best.TryGetValue(key, out int prev);
                _newBest = _score > prev;
                if (_newBest) Best[key] = _score;
                // The song is stopped before Recital.Finish reads the run. Resetting _openedAt
                // re-arms the delay, so a held Space does not skip the results.
                PlayerPiano.Stop();
                // The after-show, as someone who was in your room that night.
                _tipLine = Recital.Finish(Accuracy, _diff);
                _mode = Mode.Results; _openedAt = Time.unscaledTime;
            }
        }

        static void GoSetup()
        {
            _mode = Mode.Setup; _openedAt = Time.unscaledTime;
        }

        static void Begin()
        {
            ShowCursor(false);
            StartSong();
        }

        static void LetItPlay()
        {
            // Close runs in Main mode here, so it leaves the song just started playing.
            PlayerPiano.SelectPiece(_piece);
            PlayerPiano.Play(_piano, _piece);
            // The show recital, too — 'autoplay' has to be a viable performance style,
            // and you cannot rate what you were never in the room for.
            if (Recital.Enabled) Recital.Begin(_piano);
            Close();
        }

        static float _clock;

        // ---- the highway ------------------------------------------------
        //
        // One perspective picture: the lane recedes off the top of the screen,
        // narrow at the vanishing point, and the notes fall down it toward the
        // receptor row. A note's height, width and slice of screen all shrink
        // the same way with distance.

        static float _hx, _hitY, _topY, _hw, _ahead;

        // Scale at depth u: 1 at the hit line, shrinking hyperbolically toward the top.
        static float S(float u) { return 1f / (1f + Mathf.Max(-0.2f, u) * K); }

        // The fall is hyperbolic in u — see S().
        static float Yof(float u)      // u is how far a note is from the hit line, 0..1
        { float z1 = S(1f); return _topY + (_hitY - _topY) * (S(u) - z1) / (1f - z1); }

        // An edge of the 0..6 lane axis at that distance: the centre is fixed, the
        // width shrinks with the depth, so a note still fits between its lines.
        static float Xof(float edge, float u) { return _hx + (edge / 6f * 2f - 1f) * _hw * S(u); }

        static GUIStyle _white;
        static GUIStyle WhiteStyle()
        {
            // This is rebuilt on first use and whenever the texture has been destroyed, which
            // Unity reports as null.
            if (_white == null || _white.normal.background == null)
            {
                var tx = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                var px = new Il2CppStructArray<Color32>(4);
                for (int k = 0; k < 4; k++) px[k] = new Color32(255, 255, 255, 255);
                tx.SetPixels32(px); tx.Apply(); tx.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _white = new GUIStyle();
                _white.normal.background = tx;
                _white.border = new RectOffset(0, 0, 0, 0);
                _white.padding = new RectOffset(0, 0, 0, 0);
                _white.margin = new RectOffset(0, 0, 0, 0);
            }
            return _white;
        }

        /// <summary>Flat quad from (x0,y0) to (x1,y1) down to (x2,y2) and (x3,y3), drawn as horizontal slices.</summary>
        static void Q(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3, Color top, Color bottom)
        {
            // Vertices run top-left, top-right, bottom-right, bottom-left.
            float h = y3 - y0;
            // A quad given upside down is redrawn with corners and colours swapped, so slicing
            // always runs from the top.
            if (h < 0f) { Q(x3, y3, x2, y2, x1, y1, x0, y0, bottom, top); return; }
            // Fine slices only where the strip actually slants; a straight-sided
            // one needs a single slice, or a few for its gradient.
            bool slanted = Mathf.Abs(x3 - x0) > 1.5f || Mathf.Abs(x2 - x1) > 1.5f;
            float narrowest = Mathf.Min(x1 - x0, x2 - x3);
            // Example: a slanted strip 300 px tall whose narrower end is 100 px wide gets ceil(300
            // / 14) = 22 slices. One narrower than 24 px is cut every 6 px instead, up to 140
            // slices. A straight single-colour strip is one slice.
            int steps = slanted ? Mathf.Clamp(Mathf.CeilToInt(h / (narrowest < 24 ? 6f : 14f)), 1, 140) : (top == bottom ? 1 : Mathf.Clamp(Mathf.CeilToInt(h / 6f), 1, 24));
            Color save = GUI.color;
            var fill = WhiteStyle();
            for (int k = 0; k < steps; k++)
            {
                float a = k / (float)steps, b = (k + 1) / (float)steps, m = (a + b) * 0.5f;
                // Adjacent slices share their midline, which is rounded ONCE:
                // rounding each side on its own left pixel-sized gaps -- unfilled
                // bands down the white edge of the highway.
                float ya = Mathf.Round(y0 + h * a), yb = Mathf.Round(y0 + h * b);
                // A slice under a pixel is dropped when others cover its height. A lone slice is
                // widened to 1 px so a thin line still shows.
                if (yb - ya < 1f) { if (steps > 1) continue; yb = ya + 1f; }
                float xa = Mathf.Lerp(x0, x3, m), xc = Mathf.Lerp(x1, x2, m);
                // Where the side edges cross there is nothing to fill in that slice.
                if (xc - xa <= 0f) continue;
                GUI.color = Color.Lerp(top, bottom, m);
                GUI.Label(new Rect(xa, ya, xc - xa, yb - ya), "", fill);
            }
            GUI.color = save;
        }
        static void R(float x, float y, float w, float h, Color top, Color bottom) { Q(x, y, x + w, y, x + w, y + h, x, y + h, top, bottom); }
        /// <summary>
        /// u0 is the far depth and u1 the near one; e0 and e1 are lane-axis edges.
        /// </summary>
        static void Strip(float e0, float e1, float u0, float u1, Color far, Color near) { float yf = Yof(u0), yn = Yof(u1); Q(Xof(e0, u0), yf, Xof(e1, u0), yf, Xof(e1, u1), yn, Xof(e0, u1), yn, far, near); }
        static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * a); }

        static void DrawHighway(string title)
        {
            float screenW = Screen.width, screenH = Screen.height;
            // The hit line sits 250 px above the screen bottom to leave room for the keys and
            // labels under it. The far end never goes above 70 px.
            _hitY = screenH - 250f; _topY = Mathf.Max(70f, screenH * 0.10f);
            _hw = Mathf.Min(400f, screenW * 0.27f);
            _hx = screenW * 0.5f;
            // _ahead is how many seconds of song the lane shows, never under 1.2. Example: a 1080
            // px screen on Normal gives (830 − 60) / 340 ≈ 2.26 s.
            _ahead = Mathf.Max(1.2f, (_hitY - 60f) / Speed);
            float now = _mode == Mode.Play ? _clock : -(float)LeadIn;    // before play starts the highway sits at the lead-in
            // One lane's width at the hit line, since the 0..6 axis spans 2 × _hw.
            float laneW = _hw * 2f / 6f;        // a full lane, at the line

            // The picture is drawn on repaint only; the labels follow on every event.
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                // The lane itself: a dark floor fading toward the far end, with
                // gold edges, so the depth is a picture and not something you
                // infer from the notes.
                Strip(-0.08f, 6.08f, 1f, 0f, new Color(0.020f, 0.020f, 0.035f, 0.55f), new Color(0.07f, 0.055f, 0.06f, 0.96f));
                Strip(-0.12f, -0.02f, 1f, 0f, new Color(0.6f, 0.45f, 0.15f, 0.25f), new Color(1f, 0.8f, 0.35f, 0.95f));
                Strip(6.02f, 6.12f, 1f, 0f, new Color(0.6f, 0.45f, 0.15f, 0.25f), new Color(1f, 0.8f, 0.35f, 0.95f));

                // Lane dividers (centre one a touch brighter).
                for (int i = 1; i < 6; i++)
                {
                    float w = i == 3 ? 0.020f : 0.012f;
                    Strip(i - w, i + w, 1f, 0f, new Color(1f, 1f, 1f, 0.06f), new Color(1f, 1f, 1f, i == 3 ? 0.34f : 0.22f));
                }

                // Beat lines: every beat faint, every bar brighter.
                float beatS = 0.5f;
                for (float b = Mathf.Ceil(now / beatS) * beatS; b < now + _ahead; b += beatS)
                {
                    float u = (b - now) / _ahead;
                    // Beats are a fixed 0.5 s apart, and every fourth one (each 2 s) is drawn as a
                    // bar. The 0.01 tolerance absorbs float drift from repeatedly adding beatS.
                    bool bar = Mathf.Abs(b / (beatS * 4f) - Mathf.Round(b / (beatS * 4f))) < 0.01f;
                    float hh = bar ? 0.012f : 0.005f;
                    Strip(0f, 6f, u + hh, u - hh, new Color(1f, 0.9f, 0.7f, (bar ? 0.30f : 0.12f) * (1f - u)), new Color(1f, 0.9f, 0.7f, (bar ? 0.30f : 0.12f) * (1f - u)));
                }

                // The receptor glow under each lane while you are holding it.
                for (int i = 0; i < 6; i++)
                {
                    if (!InputUtil.Held(LaneKeys[i])) continue;
                    Color c = LaneColors[i];
                    Strip(i + 0.05f, i + 0.95f, 0.55f, 0f, A(c, 0f), A(c, 0.28f));
                }
                if (InputUtil.Held(KeyCode.Space))
                    Strip(0f, 6f, 0.30f, 0f, new Color(1f, 0.8f, 0.3f, 0f), new Color(1f, 0.8f, 0.3f, 0.22f));

                // Notes. Far ones first, so the near ones land on top where it matters.
                for (int i = _chart.Count - 1; i >= 0; i--)
                {
                    Note n = _chart[i];
                    float u = (n.T - now) / _ahead;
                    // The small margins let a note fade in just beyond the top and stay on the
                    // line for a moment after its time.
                    if (u > 1.02f || u < -0.01f) continue;
                    if (n.Done && n.Hit) continue;                 // hit: off the highway, on the stage
                    // Missed notes stay at 0.3 alpha. Others fade in over the far end, from 0 at u
                    // 1.02 to full by about u 0.85.
                    float seen = n.Done ? 0.3f : Mathf.Clamp01((1.02f - u) * 6f);
                    // S(0) is 1 and S(1) = 1 / 3.3 ≈ 0.30. S clamps u at -0.2, so a note just past
                    // the line keeps a positive scale.
                    float sz = S(u);
                    float noteH = 26f * sz;                        // note height, in depth
                    // Yof maps S linearly, so u 0 lands on _hitY and u 1 on _topY. Example:
                    // halfway in time, u 0.5 gives S ≈ 0.465. That is only (0.465 − 0.303) / 0.697
                    // ≈ 23% of the way down, so notes speed up as they near the line.
                    float cy = Yof(u);

                    // Every note is a slab lying ON its lane; the chord bar spans
                    // the whole floor.
                    if (n.Lane == 6)
                    {
                        float ax = Xof(0.04f, u), bx = Xof(5.96f, u);
                        Q(ax, cy - noteH * 0.5f + 3f * sz, bx, cy - noteH * 0.5f + 3f * sz, bx, cy + noteH * 0.5f + 3f * sz, ax, cy + noteH * 0.5f + 3f * sz, new Color(0, 0, 0, 0.40f * seen), new Color(0, 0, 0, 0.40f * seen));
                        Q(ax, cy - noteH * 0.5f, bx, cy - noteH * 0.5f, bx, cy + noteH * 0.5f, ax, cy + noteH * 0.5f, new Color(1f, 0.9f, 0.55f, seen), new Color(0.85f, 0.55f, 0.12f, seen));
                        // lane rails
                        for (int l = 1; l < 6; l++) R(Xof(l, u) - 1f, cy - noteH * 0.5f, 2f, noteH, new Color(0.45f, 0.28f, 0.05f, 0.6f * seen), new Color(0.45f, 0.28f, 0.05f, 0.6f * seen));
                        // the leading edge
                        R(ax, cy - noteH * 0.5f, bx - ax, Mathf.Max(1f, noteH * 0.18f), new Color(1, 1, 0.9f, 0.9f * seen), new Color(1, 1, 0.9f, 0.3f * seen));
                        continue;
                    }
                    Color col = LaneColors[n.Lane];
                    // The note covers the middle 80% of its lane, leaving a tenth of a lane clear
                    // on each side.
                    float cx = Xof(n.Lane + 0.10f, u), nw = Xof(n.Lane + 0.90f, u) - cx;

                    // shadow
                    R(cx + 2f * sz, cy - noteH * 0.5f + 4f * sz, nw, noteH, new Color(0, 0, 0, 0.45f * seen), new Color(0, 0, 0, 0.45f * seen));
                    // the coloured track it runs along — what a note falls on is what
                    // tells you which lane it is in
                    R(cx - 2f * sz, cy - noteH * 0.5f - 2f * sz, nw + 4f * sz, noteH + 4f * sz, A(col, 0.9f * seen), A(col, 0.9f * seen));
                    // the block itself: a slab, the way its lane colour reads
                    R(cx, cy - noteH * 0.5f, nw, noteH, new Color(1f, 0.99f, 0.95f, seen), new Color(0.86f, 0.84f, 0.78f, seen));
                    // lane-coloured edge along the bottom — which lane it is, at a glance
                    R(cx, cy + noteH * 0.5f - Mathf.Max(2f, noteH * 0.22f), nw, Mathf.Max(2f, noteH * 0.22f), A(col, 0.85f * seen), A(col * 0.7f, seen));
                    // a light edge across the front, there so you see it coming
                    R(cx + nw * 0.08f, cy - noteH * 0.5f + 1f, nw * 0.84f, Mathf.Max(1f, noteH * 0.16f), new Color(1, 1, 1, 0.8f * seen), new Color(1, 1, 1, 0f));
                }

                // ---- hit line ------------------------------------------------

                float lineY = _hitY - 6f;
                // The receptor keys: a raised slab per lane that goes down while held.
                float padY = 92f;
                for (int i = 0; i < 6; i++)
                {
                    bool held = InputUtil.Held(LaneKeys[i]);
                    // Keys are drawn at the hit line's scale, 3 px in from each lane edge.
                    float cx = Xof(i, 0f) + 3f, targetW = laneW * S(0f) - 6f;
                    float rise = held ? 5f : 0f;                  // a key going down under you
                    Color c = LaneColors[i];
                    R(cx + 3f, lineY + 6f, targetW, padY, new Color(0, 0, 0, .50f), new Color(0, 0, 0, .20f));
                    R(cx, lineY + rise, targetW, padY - rise, held ? Color.Lerp(new Color(1f, .98f, .92f), c, .45f) : new Color(1f, .99f, .95f), held ? Color.Lerp(new Color(.85f, .82f, .74f), c, .55f) : new Color(.84f, .82f, .76f));
                    R(cx, lineY + padY - 10f, targetW, 10f, new Color(.70f, .68f, .62f), new Color(.55f, .53f, .48f));
                    R(cx, lineY + rise, targetW, 5f, A(c, held ? 1f : .75f), A(c, held ? 1f : .75f));
                    // A flash above a key that just hit.
                    float age = Time.unscaledTime - JudgeAt[i];
                    // A miss shows its text but gets no flash.
                    if (JudgeAt[i] > 0f && age < .25f && JudgeText[i] != "MISS")
                    {
                        float a = 1f - age / .25f;
                        R(cx - 6f, lineY - 40f * a, targetW + 12f, 40f * a + 10f, A(c, 0), A(c, .6f * a));
                    }
                }

                // Black keys between the lanes, where a piano's would sit.
                foreach (float wall in new[] { 1f, 2f, 4f, 5f })
                {
                    float cx = Xof(wall, 0f), keyW = laneW * .46f;
                    R(cx - keyW * .5f + 2f, lineY + 4f, keyW, padY * .55f, new Color(0, 0, 0, .50f), new Color(0, 0, 0, .20f));
                    R(cx - keyW * .5f, lineY, keyW, padY * .55f, new Color(.16f, .15f, .17f), new Color(.04f, .04f, .05f));
                    R(cx - keyW * .5f + 3f, lineY + 2f, keyW - 6f, 6f, new Color(.45f, .44f, .48f, .9f), new Color(.20f, .20f, .22f, .4f));
                }
                bool spaceHeld = InputUtil.Held(KeyCode.Space);
                float bx0 = Xof(0f, 0f), bx1 = Xof(6f, 0f);
                R(bx0, lineY + padY + 10f, bx1 - bx0, 30f, spaceHeld ? new Color(1f, .9f, .5f) : new Color(.55f, .42f, .15f, .95f), spaceHeld ? new Color(.95f, .65f, .15f) : new Color(.30f, .22f, .07f, .95f));
                {
                    float age = Time.unscaledTime - JudgeAt[6];
                    if (JudgeAt[6] > 0f && age < .30f && JudgeText[6] != "MISS")
                    {
                        float a = 1f - age / .30f;
                        Strip(0f, 6f, 0.25f * (1f - a) + 0.05f, 0f, new Color(1, .85f, .4f, 0f), new Color(1, .85f, .4f, .55f * a));
                    }
                }

                // The strip across the top of the highway: how far through the
                // piece you are, and nothing more.
                {
                    // songEnd is at least 1 here and a negative clock clamps to 0, so the progress
                    // bar never divides by zero or runs backwards.
                    float songEnd = _chart.Count > 0 ? _chart[_chart.Count - 1].T : 1f;
                    float x0 = Xof(0f, 1f), x1 = Xof(6f, 1f);
                    R(x0, _topY - 14f, x1 - x0, 4f, new Color(1, 1, 1, .12f), new Color(1, 1, 1, .12f));
                    R(x0, _topY - 14f, (x1 - x0) * Mathf.Clamp01(now / Mathf.Max(1f, songEnd)), 4f, new Color(1f, .85f, .4f), new Color(1f, .85f, .4f));
                }

                // A combo meter beside the lane: it fills toward the next multiplier.
                float mx = Xof(0f, 0f) - 44f;
                float my = _hitY - 260f;
                R(mx, my, 16f, 250f, new Color(0, 0, 0, .55f), new Color(0, 0, 0, .55f));
                // The meter fills a tenth per hit toward the next multiplier and stays full at x4.
                float fill = Multiplier >= 4 ? 1f : (_combo % 10) / 10f;
                Color mc = Multiplier >= 4 ? new Color(1f, .80f, .3f) : Multiplier == 3 ? new Color(.75f, .5f, 1f) : Multiplier == 2 ? new Color(.4f, .75f, 1f) : new Color(.6f, .95f, .5f);
                R(mx + 2f, my + 248f - 246f * fill, 12f, 246f * fill, mc, A(mc, .6f));

                // Score / multiplier / accuracy panel.
                float pnlX = Xof(6f, 0f) + 30f, pnlY = _hitY - 270f;
                R(pnlX, pnlY, 230f, 190f, new Color(.06f, .05f, .09f, .88f), new Color(.03f, .03f, .05f, .88f));
                R(pnlX, pnlY, 230f, 3f, new Color(1f, .85f, .45f, .8f), new Color(1f, .85f, .45f, .8f));

            }
            if (_mode == Mode.Loading) GUI.Label(new Rect(_hx - 200, _topY + 40f, 400f, 40f), "Get ready...",
                 Style(28, Color.white));

            GUI.Label(new Rect(_hx - 300, _topY - 50f, 600f, 30f), title + "  (" + DiffNames[_diff] + ")",
                      Style(18, Color.white));
            float bottomY = _hitY - 6f;
            for (int i = 0; i < 6; i++)
            {
                float cx = Xof(i, 0f), targetW = laneW * S(0f);
                GUI.Label(new Rect(cx, bottomY + 52f, targetW, 32f), LaneLabels[i],
                          Style(22, new Color(.15f, .13f, .12f)));
                float age = Time.unscaledTime - JudgeAt[i];
                if (JudgeAt[i] > 0 && age < .6f)
                {
                    Color jc = JudgeText[i] == "MISS" ? new Color(1, .4f, .4f, 1 - age / .6f) : JudgeText[i] == "PERFECT" ? new Color(.5f, 1, .6f, 1 - age / .6f) : new Color(.7f, .85f, 1, 1 - age / .6f);
                    GUI.Label(new Rect(cx - 20, bottomY - 60f - age * 50f, targetW + 40, 30), JudgeText[i],
                              Style(17, jc));
                }
            }
            GUI.Label(new Rect(Xof(0f, 0f), bottomY + 92f + 10, Xof(6f, 0f) - Xof(0f, 0f), 30), "SPACE",
                      Style(17, new Color(.15f, .10f, .03f)));
            {
                float age = Time.unscaledTime - JudgeAt[6];
                if (JudgeAt[6] > 0 && age < .6f)
                {
                    Color jc = JudgeText[6] == "MISS" ? new Color(1, .4f, .4f, 1 - age / .6f) : new Color(1, .85f, .4f, 1 - age / .6f);
                    GUI.Label(new Rect(_hx - 200, bottomY - 100f - age * 50f, 400f, 34f), JudgeText[6],
                              Style(24, jc));
                }
            }
            float px = Xof(6f, 0f) + 30f, py = _hitY - 270f;
            GUI.Label(new Rect(px + 14, py + 12, 210, 40), _score.ToString("N0"), Style(32, Color.white, TextAnchor.MiddleLeft, true));
            GUI.Label(new Rect(px + 14, py + 56, 120, 50), $"x{Multiplier}", Style(34, Multiplier >= 4 ? new Color(1f, .82f, .3f) : new Color(.75f, .85f, 1f), TextAnchor.MiddleLeft, true));
            GUI.Label(new Rect(px + 110, py + 60, 110, 44), _combo + " combo", Style(17, new Color(.8f, .9f, 1f), TextAnchor.MiddleLeft, false));
            GUI.Label(new Rect(px + 14, py + 108, 210, 28), "Accuracy " + (Accuracy * 100f).ToString("0") + "%", Style(16, new Color(.7f, .75f, .8f), TextAnchor.MiddleLeft, false));
            GUI.Label(new Rect(px + 14, py + 140, 210, 28), "Esc: stop", Style(14, new Color(.6f, .6f, .7f), TextAnchor.MiddleLeft, false));
        }

        static void Judge(int lane, string text)
        {
            JudgeAt[lane] = Time.unscaledTime;
            JudgeText[lane] = text;
        }

        static string Grade(float acc)
        {
            return acc >= 0.95f ? "S" : acc >= 0.85f ? "A" : acc >= 0.7f ? "B" : acc >= 0.55f ? "C" : "D";
        }

        /// <summary>
        /// Fills a rectangle with a flat colour.
        /// </summary>
        static void Fill(Rect r, Color c) { WoodKit.Ui.Fill(r, c); }

        // Labels draw every frame, and GUIStyle is a handle to a native object,
        // so the styles are cached by size, anchor and weight instead of being
        // made anew for every call.
        static GUIStyle Style(int size, Color c,
            TextAnchor a = TextAnchor.MiddleCenter, bool bold = true)
        {
            // TextAnchor values run 0..8, so anchor × 2 + bold stays below 64 and different sizes
            // never share an id. The colour is not in the key. It is written on every call, so a
            // returned style holds the caller's colour only until the next call.
            int id = size * 64 + (int)a * 2 + (bold ? 1 : 0);
            if (!Styles.TryGetValue(id, out var st) || st == null)
                Styles[id] = st = new GUIStyle(GUI.skin.label)
                    { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal };
            st.normal.textColor = c;
            return st;
        }

        // ---- the menus --------------------------------------------------

        public static void DrawGui()
        {
            if (!IsOpen) return;
            float W = Screen.width, H = Screen.height;
            Fill(new Rect(0, 0, W, H), new Color(0, 0, 0, .55f));
            var pieces = PlayerPiano.Pieces;
            string song = pieces.Count > 0 ? PlayerPiano.Short(pieces[_piece].Title) : "";
            Color gold = new Color(1f, .85f, .45f), mute = new Color(.75f, .80f, .90f);

            if (_mode == Mode.Main)
            {
                ShowCursor(true);
                bool play = PlayerPiano.PlayingOn(_piano);
                float bw = Mathf.Min(620f, W - 40f), bh = 400f;
                float bx = (W - bw) * .5f, by = (H - bh) * .5f;
                WoodKit.Ui.Fill(new Rect(bx, by, bw, bh), new Color(.06f, .05f, .08f, .97f));
                WoodKit.Ui.Frame(new Rect(bx, by, bw, bh), new Color(1f, .85f, .45f, .5f), 2f);
                WoodKit.Ui.Text(new Rect(bx, by + 14f, bw, 40f), "PLAYER PIANO", 30, gold, TextAnchor.MiddleCenter, true, true);
                WoodKit.Ui.Text(new Rect(bx, by + 56f, bw, 24f), play ? "Now playing: " + PlayerPiano.Short(pieces[PlayerPiano.PieceIndex].Title) : "The piano is quiet", 15, mute, TextAnchor.MiddleCenter, false, true);

                WoodKit.Ui.Text(new Rect(bx, by + 92f, bw, 22f), "Piece", 14, new Color(.6f, .6f, .7f), TextAnchor.MiddleCenter, false, true);
                if (WoodKit.Ui.Button(new Rect(bx + 30, by + 116f, 50f, 44f), "<", fontSize: 22)) _piece = (_piece + pieces.Count - 1) % pieces.Count;
                WoodKit.Ui.Fill(new Rect(bx + 90f, by + 116f, bw - 180f, 44f), new Color(1, 1, 1, .06f));
                WoodKit.Ui.Text(new Rect(bx + 90f, by + 116f, bw - 180f, 44f), song, 17, Color.white, TextAnchor.MiddleCenter, true, true);
                if (WoodKit.Ui.Button(new Rect(bx + bw - 80f, by + 116f, 50f, 44f), ">", fontSize: 22)) _piece = (_piece + 1) % pieces.Count;

                float half = (bw - 80f) / 2f;
                if (WoodKit.Ui.Button(new Rect(bx + 30, by + 184f, half, 70f), "AUTOPLAY\n[1]", fontSize: 20)) { LetItPlay(); return; }
                if (WoodKit.Ui.Button(new Rect(bx + 20f + 30f + half, by + 184f, half, 70f), "PLAY IT YOURSELF\n[2]", fontSize: 20)) { GoSetup(); return; }

                if (WoodKit.Ui.Button(new Rect(bx + 30, by + 270f, half, 46f), "Stop the piano  [3]", play, fontSize: 17))
                    PlayerPiano.Stop();
                if (WoodKit.Ui.Button(new Rect(bx + 20f + 30f + half, by + 270f, half, 46f), "Close  [Esc]", fontSize: 17)) { Close(); return; }

                WoodKit.Ui.Text(new Rect(bx + 20, by + 330f, bw - 40f, 56f), "Autoplay plays the piece and carries on through the rest. Play it yourself picks a difficulty and drops the notes down six lanes. Your own MIDI songs go in UserData/PlayerPiano.", 13, new Color(.65f, .65f, .72f), TextAnchor.MiddleCenter, false, true);
                return;
            }

            if (_mode == Mode.Setup)
            {
                ShowCursor(true);
                float bw = Mathf.Min(720f, W - 40f), bh = Mathf.Min(H - 40f, 640f);
                float bx = (W - bw) * .5f, by = (H - bh) * .5f;
                WoodKit.Ui.Fill(new Rect(bx, by, bw, bh), new Color(.06f, .05f, .08f, .97f));
                WoodKit.Ui.Frame(new Rect(bx, by, bw, bh), new Color(1f, .85f, .45f, .5f), 2f);
                WoodKit.Ui.Text(new Rect(bx, by + 10, bw, 36f), "PLAY IT YOURSELF", 26, gold, TextAnchor.MiddleCenter, true, true);
                WoodKit.Ui.Text(new Rect(bx, by + 44, bw, 22f), "Pick a piece (W/S) and a difficulty (A/D)", 14, mute, TextAnchor.MiddleCenter, false, true);

                // The browser fits however many pieces you bring it, and its scroll
                // rolls the window rather than stretching the menu.
                int fit = Mathf.Max(3, Mathf.FloorToInt((bh - 250f) / 28f));
                // Each wheel notch scrolls three rows.
                if (Event.current != null && Event.current.type == EventType.ScrollWheel)
                    { _listTop += Event.current.delta.y > 0 ? 3 : -3; Event.current.Use(); }
                // The window follows the selection only when it changes, so a wheel scroll is not
                // undone on the next frame.
                if (_piece != _listPiece)
                {
                    _listPiece = _piece;
                    if (_piece < _listTop) _listTop = _piece;
                    else if (_piece >= _listTop + fit) _listTop = _piece - fit + 1;
                }
                // Clamped after both moves, so the list never scrolls past its last full page.
                // Example: 20 pieces with 13 rows fitting keeps _listTop within 0..7.
                _listTop = Mathf.Clamp(_listTop, 0, Mathf.Max(0, pieces.Count - fit));
                int shown = Mathf.Min(fit, pieces.Count);
                WoodKit.Ui.Text(new Rect(bx + 30, by + 44, bw - 60, 22f),
                                $"{_piece + 1} of {pieces.Count}", 13, mute, TextAnchor.MiddleRight, false, false);
                for (int k = 0; k < shown; k++)
                {
                    int idx = _listTop + k;
                    Rect r = new Rect(bx + 30, by + 74f + k * 28f, bw - 60, 25f);
                    bool sel = idx == _piece;
                    WoodKit.Ui.Fill(r, sel ? new Color(.32f, .22f, .50f, .95f) : WoodKit.Ui.Hover(r) ? new Color(1, 1, 1, .10f) : new Color(1, 1, 1, .04f));
                    Best.TryGetValue(pieces[idx].Title + "|" + _diff, out int bestScore);
                    WoodKit.Ui.Text(new Rect(r.x + 10, r.y, r.width - 140, r.height), PlayerPiano.Short(pieces[idx].Title), 15, sel ? Color.white : new Color(.8f, .8f, .85f), TextAnchor.MiddleLeft, sel, false);
                    if (bestScore > 0) WoodKit.Ui.Text(new Rect(r.xMax - 140f, r.y, 130f, r.height), $"best {bestScore:N0}", 13, new Color(.6f, .9f, .6f), TextAnchor.MiddleRight, false, false);
                    if (WoodKit.Ui.Click(r)) _piece = idx;
                }

                // The difficulty row follows the rows actually shown, so a short list pulls the
                // buttons up.
                float diffY = by + 84f + shown * 28f;
                WoodKit.Ui.Text(new Rect(bx + 30, diffY, 120f, 40f), "Difficulty", 16, Color.white, TextAnchor.MiddleLeft, true, true);
                for (int k = 0; k < 3; k++)
                    if (WoodKit.Ui.Button(new Rect(bx + 150 + k * 140, diffY, 130f, 40f), DiffNames[k], fontSize: 17, on: k == _diff)) _diff = k;

                float actY = diffY + 56f;
                float half = (bw - 80f) / 2f;
                if (WoodKit.Ui.Button(new Rect(bx + 30, actY, half, 56f), "START  [Space]", fontSize: 20)) { Begin(); return; }
                if (WoodKit.Ui.Button(new Rect(bx + 50 + half, actY, half, 56f), "Back  [Esc]", fontSize: 17)) { _mode = Mode.Main; _openedAt = Time.unscaledTime; return; }

                WoodKit.Ui.Text(new Rect(bx + 20, actY + 64f, bw - 40f, 40f), "Notes fall down six lanes. Hit S D F J K L as each one reaches the line, and Space for the gold chord bars.", 13, new Color(.65f, .65f, .72f), TextAnchor.MiddleCenter, false, true);
                return;
            }

            if (_mode == Mode.Results)
            {
                ShowCursor(true);
                float bw = Mathf.Min(640f, W - 40f), bx = (W - bw) * .5f;
                float by = H * .20f;
                Fill(new Rect(bx, by, bw, 400f), new Color(.06f, .05f, .08f, .96f));
                WoodKit.Ui.Text(new Rect(bx, by + 14f, bw, 30f), song + "  (" + DiffNames[_diff] + ")", 20, Color.white, TextAnchor.MiddleCenter, true, true);
                WoodKit.Ui.Text(new Rect(bx, by + 50f, bw, 90f), Grade(Accuracy), 80, gold, TextAnchor.MiddleCenter, true, true);
                WoodKit.Ui.Text(new Rect(bx, by + 150f, bw, 30f), "Score " + _score.ToString("N0") + "    Accuracy " + (Accuracy * 100f).ToString("0") + "%", 22, Color.white, TextAnchor.MiddleCenter, true, true);
                WoodKit.Ui.Text(new Rect(bx, by + 186f, bw, 28f), "Perfect " + _perfects + "    Good " + _goods + "    Miss " + _misses + "    Best combo " + _bestCombo, 18, mute, TextAnchor.MiddleCenter, false, true);
                if (_newBest) WoodKit.Ui.Text(new Rect(bx, by + 226f, bw, 30f), "NEW BEST!", 24, new Color(.5f, 1f, .6f), TextAnchor.MiddleCenter, true, true);
                // Whether anyone heard it.
                if (_tipLine != null) WoodKit.Ui.Text(new Rect(bx, by + 258f, bw, 30f), _tipLine, 17, gold, TextAnchor.MiddleCenter, false, true);
                float half = (bw - 80f) / 2f;
                if (WoodKit.Ui.Button(new Rect(bx + 30, by + 300f, half, 50f), "Play again  [Space]", fontSize: 17)) { GoSetup(); return; }
                if (WoodKit.Ui.Button(new Rect(bx + 50 + half, by + 300f, half, 50f), "Leave  [Esc]", fontSize: 17)) Close();
                return;
            }

            DrawHighway(song);
        }

        public static void Save()
        {
            // A copy of Best is serialized; any failure is swallowed.
            try { FybCommon.FortifyApi.SetData("PlayAlongBest", System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, int>(Best))); }
            catch { }
        }

        public static void Restore()
        {
            // Cleared first, so bests from one save never carry into another. A missing, empty or
            // unreadable record leaves the table empty.
            Best.Clear();
            try
            {
                var raw = FybCommon.FortifyApi.GetData("PlayAlongBest");
                var d = string.IsNullOrEmpty(raw) ? null : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(raw);
                if (d != null) foreach (var kv in d) Best[kv.Key] = kv.Value;
            }
            catch { }
        }
    }
}
