/*
 * Reads a Standard MIDI file, varies the velocity and timing of drum-kit hits and of the other
 * instrument parts, and writes the result to a new file along with a text report. Process parses
 * the chunks into MidiEvent lists, rescales ticks, builds the tempo and meter maps, picks the kit
 * channel, pairs note-ons with their note-offs, and wraps kit hits and melodic notes as DNote
 * records. The passes run in a fixed order (kit velocity, kit timing, chord shaping, melodic
 * velocity, melodic timing), so a given seed reproduces the same output. KitDrift and Tol are
 * static state shared between these passes. Velocity passes write new bytes into each note-on in
 * place, while timing passes only set NewTick values and flag tracks, which BuildTrack then sorts
 * and encodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace YHMidiHumanizer
{
    static class Humanizer
    {
        // Humanization passes. Everything draws from the seeded RNG in a fixed order.

        const int K_ON = 1, K_OFF = 2, K_CH = 3, K_META = 4, K_SYSEX = 5;

        // Shared per-seed drift field so the melodic velocity pass reuses the drum pass's
        // bars exactly (set by VelocityPass before the melodic pass runs).
        static double[] KitDrift;

        static bool Near(long pos, long g)
        {
            // A non-positive grid never matches, which also avoids a modulo by zero.
            if (g <= 0) return false;
            // True when pos lies within Tol ticks of a multiple of g on either side. For example,
            // with g 240 and Tol 10, pos 250 gives r 10 and pos 470 gives g - r 10, so both match.
            long r = pos % g;
            return r <= Tol || (g - r) <= Tol;
        }
        /// <summary>
        /// Counts both the start of the bar and the last Tol ticks before the next bar as a
        /// downbeat, so slightly early hits still read as the bar's first beat.
        /// </summary>
        static bool IsDown(DNote d) { return d.Pos <= Tol || (d.BarLen - d.Pos) <= Tol; }
        static bool OnBeat(DNote d) { return Near(d.Pos, d.Beat); }

        static double Metric(DNote d)
        {
            // Returns a weight by metric strength, strongest first: downbeat 5.5, mid-bar in even
            // simple meters 3.0, other beats 2.0, half-beat -1.5, quarter-beat -4.0, anything else
            // -6.0. The first matching test wins.
            if (IsDown(d)) return 5.5;
            // The mid-bar test applies only to simple meters with an even numerator. For example,
            // with BarLen 1920 and Num 4, Pos 960 returns 3.0.
            if (!d.Compound && (d.Num % 2) == 0 && Math.Abs(d.Pos - d.BarLen / 2) <= Tol) return 3.0;
            if (OnBeat(d)) return 2.0;
            // Compound meters split the beat in three and simple meters in two. For example, a
            // simple Beat of 480 gives half 240, so Pos 240 returns -1.5 and Pos 120 (half / 2)
            // returns -4.0.
            long half = d.Compound ? d.Beat / 3 : d.Beat / 2;
            if (Near(d.Pos, half)) return -1.5;
            if (Near(d.Pos, half / 2)) return -4.0;
            return -6.0;
        }

        static double Phrase(long bar, long nbars)
        {
            // Sums three curves: an 8-bar sine and a 4-bar sine, each at its low point on the
            // first bar of its cycle, plus one arch over the whole piece that peaks halfway. For
            // example, bar 0 gives -3.2 - 1.6 + 0 = -4.8, while bar 4 gives 3.2 - 1.6 plus the
            // arch term.
            return 3.2 * Math.Sin((bar % 8) / 8.0 * 2 * Math.PI - Math.PI / 2)
                 + 1.6 * Math.Sin((bar % 4) / 4.0 * 2 * Math.PI - Math.PI / 2)
                 + 2.4 * Math.Sin(bar / (double)nbars * Math.PI);
        }

        static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Builds a lookup indexed by class id, with true for each listed class. Its length follows
        /// DrumClass.Names, so any class id can be tested.
        /// </summary>
        static bool[] Mask(params int[] cls) { bool[] m = new bool[DrumClass.Names.Length]; foreach (int c in cls) m[c] = true; return m; }

        // Streaks: runs of same-class notes within a time gap.
        static List<List<DNote>> Runs(List<DNote> sorted, bool[] mask, long maxGap)
        {
            // Splits the tick-ordered list into runs of notes whose class is set in mask. A run
            // ends when the gap to the previous masked note exceeds maxGap; unmasked notes in
            // between are ignored. For example, with maxGap 240, masked hits at ticks 0, 200 and
            // 500 form runs [0, 200] and [500].
            List<List<DNote>> runs = new List<List<DNote>>();
            List<DNote> cur = null; long prev = 0;
            foreach (DNote d in sorted)
            {
                if (!mask[d.ClassId]) continue;
                if (cur != null && d.Tick - prev > maxGap) { runs.Add(cur); cur = null; }
                if (cur == null) cur = new List<DNote>();
                cur.Add(d); prev = d.Tick;
            }
            // Flushes the last open run. An input with no masked notes returns an empty list.
            if (cur != null) runs.Add(cur);
            return runs;
        }

        static void VelocityPass(List<DNote> notes, TempoMap tempo, int ppq, long nbars, Options o)
        {
            // All Pink sources come from one seeded generator and are created in a fixed order.
            // Changing how many are made, or the order of any Next call, shifts every later value
            // for the same seed.
            GaussRandom rng = new GaussRandom(o.Seed);
            Pink kickNoise = new Pink(rng, 5), streamNoise = new Pink(rng, 5), snareNoise = new Pink(rng, 5), ghostNoise = new Pink(rng, 5), cymbalNoise = new Pink(rng, 5);
            Pink driftNoise = new Pink(rng, 6);
            double[] drift = new double[nbars + 1];
            // One drift value per bar up to nbars inclusive. It is stored in KitDrift so
            // MelodicVelocity can reuse the same bars.
            for (int b = 0; b <= nbars; b++) drift[b] = driftNoise.Next() * 3.4;
            KitDrift = drift;

            // Rule 1 - kick streaks: alternating accents, fast runs pulled down,
            // downbeats lifted.
            foreach (List<DNote> run in Runs(notes, Mask(DrumClass.Kick), ppq / 2))
            {
                int n = run.Count; int ord = 0;
                // A run counts as a burst when its average spacing, converted to milliseconds at
                // the run's first tick, is 90 ms or less. Single hits are never bursts.
                bool burst = n > 1 && tempo.TicksToMs((double)(run[n - 1].Tick - run[0].Tick) / (n - 1), run[0].Tick) <= 90;
                for (int k = 0; k < n; k++)
                {
                    DNote d = run[k];
                    double dev = 0;
                    if (n > 1)
                    {
                        // Alternates accents starting strong: +5.5 on even positions and -7.5 on
                        // odd ones.
                        dev += ord == 0 ? 5.5 : -7.5; ord ^= 1;
                        if (burst) dev -= 5.0;              // fast runs are pulled down
                        if (k == 0) dev += 5.5;              // streaks open strong
                        if (n >= 6)                          // long runs dip in the middle
                        {
                            int grp = Math.Min(n, 16);
                            // Applies a triangular dip that is zero at both ends of each group of
                            // up to 16 hits and -4.0 in the middle. For example, n 8 and k 3 give
                            // u 3/7, so dev drops by 4.0 * 0.857 = 3.43. Runs longer than 16
                            // repeat the dip every 16 hits.
                            double u = (k % grp) / (double)(grp - 1);
                            dev -= 4.0 * (1.0 - Math.Abs(u - 0.5) * 2);
                        }
                        if (k == n - 1) dev += 2.5;
                    }
                    else dev += Metric(d) * 0.55;
                    // Streak hits get wider noise (3.4) than isolated kicks (2.2).
                    dev += kickNoise.Next() * (n > 1 ? 3.4 : 2.2);
                    // Anchor 0.45 makes bar drift and phrase count at 45% for this hit in the
                    // final velocity step.
                    if (IsDown(d)) { dev += 2.7; d.Anchor = 0.45; } // downbeats ride the phrase less
                    d.Dev = dev;
                }
            }
            // Rule 2 - hat and tom streams: alternating accents with a rising profile;
            // a lone on-beat hat sits up.
            foreach (List<DNote> run in Runs(notes, Mask(DrumClass.Hat, DrumClass.Tom), ppq * 5 / 8))
            {
                int n = run.Count;
                int ord = 0;
                // A run lasting longer than one bar counts as a trill, so it skips the rising ramp
                // and the closing downbeat lift.
                bool trill = n > 1 && run[n - 1].Tick - run[0].Tick > run[0].BarLen;
                for (int k = 0; k < n; k++)
                {
                    DNote d = run[k];
                    // Selects hats on a beat but not on the downbeat. These get an extra lift here
                    // and are set late in TimingPass.
                    bool pick = d.ClassId == DrumClass.Hat && OnBeat(d) && !IsDown(d);
                    if (n == 1)
                    {
                        // For lone hits, picks sit up by 6.0 with little noise and Anchor 0.35,
                        // while other lone hats or toms sit down by 2.5 with wider noise.
                        d.Dev = (pick ? 6.0 : -2.5) + streamNoise.Next() * (pick ? 1.1 : 2.6);
                        if (pick) d.Anchor = 0.35;
                        continue;
                    }
                    // Uses the gap to the previous hit, or for the first hit the gap to the
                    // second, so every hit in a multi-hit run has a spacing.
                    long gap = k > 0 ? d.Tick - run[k - 1].Tick : run[1].Tick - d.Tick;
                    // Spacing of a sixteenth (ppq/4 ticks plus Tol) or faster alternates at full
                    // strength, and slower spacing at half strength. For example, ppq 480 and Tol
                    // 10 give a limit of 130 ticks.
                    double compress = gap <= ppq / 4 + Tol ? 1.0 : 0.5; // fast streams alternate fully, slow ones half
                    double dev = (ord == 0 ? 6.5 : -11.0) * compress; ord ^= 1;
                    // Adds a ramp from -8.5 on the first hit to +8.5 on the last, so non-trill
                    // streams build through the run.
                    if (!trill) dev += -8.5 + 17.0 * k / (n - 1);
                    dev += Metric(d) * 0.4;
                    if (pick) dev += 4.0;
                    // A non-trill run that ends on a downbeat lands with an extra 7.0.
                    if (!trill && k == n - 1 && IsDown(d)) dev += 7.0;
                    dev += streamNoise.Next() * 3.6;
                    d.Dev = dev;
                }
            }
            // Rule 2b - crash and chime
            foreach (List<DNote> run in Runs(notes, Mask(DrumClass.Crash, DrumClass.Chime), ppq / 2))
            {
                int n = run.Count; int ord = 0;
                for (int k = 0; k < n; k++)
                {
                    DNote d = run[k];
                    double dev = Metric(d) * 0.8;
                    // A lone crash or chime gets an infinite gap, so it never takes part in the
                    // alternating accent.
                    long gap = n == 1 ? long.MaxValue : (k > 0 ? d.Tick - run[k - 1].Tick : run[1].Tick - d.Tick);
                    // Only hits a sixteenth or less apart alternate, +3.0 then -4.0. ord keeps its
                    // state across slower hits in the same run.
                    if (gap <= ppq / 4 + Tol) { dev += ord == 0 ? 3.0 : -4.0; ord ^= 1; }
                    if (d.ClassId == DrumClass.Crash) dev += 3.0;
                    dev += cymbalNoise.Next() * 3.0;
                    d.Dev = dev;
                }
            }
            // Rule 3 - tambourine: metric weight plus noise
            foreach (DNote d in notes) if (d.ClassId == DrumClass.Tamb) d.Dev = Metric(d) * 0.3 + cymbalNoise.Next() * 2.0;
            // Rule 4 - snare, ghost and clap
            foreach (List<DNote> run in Runs(notes, Mask(DrumClass.Snare, DrumClass.Clap, DrumClass.Ghost), ppq * 5 / 8))
            {
                int n = run.Count;
                for (int k = 0; k < n; k++)
                {
                    DNote d = run[k];
                    bool down = IsDown(d);
                    double dev;
                    // Snare downbeats are fixed at +5.0 with narrow noise. Other snares follow
                    // metric weight with wider noise.
                    if (d.ClassId == DrumClass.Snare) dev = (down ? 5.0 : Metric(d) * 0.3) + snareNoise.Next() * (down ? 2.2 : 5.0);
                    else if (d.ClassId == DrumClass.Clap) dev = 2.0 + ghostNoise.Next() * 4.5;
                    else dev = (OnBeat(d) ? 4.0 : -6.0) + ghostNoise.Next() * 4.0;
                    // Runs of four or more fade down by up to 2.0 toward their end, except on
                    // downbeats.
                    if (n > 3 && !down) dev -= 2.0 * k / (n - 1);
                    d.Dev = dev;
                }
            }

            // Velocity: shared drift + phrase, centered on the mean deviation of each
            // pitch/tier group and bent into the tier window with tanh.
            Dictionary<int, List<int>> tiers = new Dictionary<int, List<int>>();
            // Builds each pitch's ladder of distinct original velocities, which decides both the
            // grouping key and the Band window. Misc notes are left out.
            foreach (DNote d in notes)
                if (d.ClassId != DrumClass.Misc)
                {
                    List<int> l; if (!tiers.TryGetValue(d.Note, out l)) { l = new List<int>(); tiers[d.Note] = l; }
                    if (!l.Contains(d.Vel)) l.Add(d.Vel);
                }
            foreach (List<int> l in tiers.Values) l.Sort();
            Dictionary<int, double> sumDev = new Dictionary<int, double>();
            Dictionary<int, int> sumCnt = new Dictionary<int, int>();
            foreach (DNote d in notes)
            {
                if (d.ClassId == DrumClass.Misc) continue; // unmapped notes: left alone
                // Adds drift and phrase scaled by Anchor, then scales the whole deviation by the
                // velocity amount o.Vel. This value is centered per group below.
                d.Dev = (d.Dev + (drift[d.Bar] + Phrase(d.Bar, nbars)) * d.Anchor) * o.Vel;
                int key = GroupKey(d, tiers);
                // Keeps a running sum and count per group key, so each group's mean deviation can
                // be removed and its average velocity stays near the band center.
                double s; sumDev.TryGetValue(key, out s); sumDev[key] = s + d.Dev;
                int c; sumCnt.TryGetValue(key, out c); sumCnt[key] = c + 1;
            }
            foreach (DNote d in notes)
            {
                if (d.ClassId == DrumClass.Misc) { d.NewVel = d.Vel; continue; } // doesn't move
                int key = GroupKey(d, tiers);
                // cdev is zero at the group mean; positive values push toward hi and negative
                // values toward lo.
                double cdev = d.Dev - sumDev[key] / sumCnt[key];
                double lo, c, hi;
                Band(tiers[d.Note], d.Vel, out lo, out c, out hi);
                // tanh bends cdev into the window, so the value never passes hi or lo before
                // rounding. The divisor is at least 9, so narrow windows still respond softly. For
                // example, c 100, hi 110 and cdev 9 give 100 + 10 * tanh(0.9) = 107.2, which
                // rounds to 107.
                double tv = cdev >= 0 ? c + (hi - c) * Math.Tanh(cdev / Math.Max(9.0, hi - c))
                                      : c - (c - lo) * Math.Tanh(-cdev / Math.Max(9.0, c - lo));
                int nv = (int)Math.Round(tv);
                // Clamps to 1..127 so a note-on never turns into a velocity-0 note-off.
                if (nv < 1) nv = 1; if (nv > 127) nv = 127;
                d.NewVel = nv;
                // Writes the new velocity into the note-on's own bytes, which BuildTrack emits
                // unchanged.
                d.SourceEvent.Data[2] = (byte)nv;
            }

        }

        static bool Dynamic(List<int> ts)     // dense articulation ladder -> continuous curve
        {
            return ts.Count > 6;             // dense = more than six tiers
        }

        static int GroupKey(DNote d, Dictionary<int, List<int>> tiers)
        {
            // Dense ladders group all hits of a pitch together; sparse ladders keep one group per
            // original velocity. Velocities stay below 1000, so keys of different pitches never
            // collide.
            return Dynamic(tiers[d.Note]) ? d.Note * 1000 : d.Note * 1000 + d.Vel;
        }

        // Tier window lo..hi and center c for velocity v on its ladder: dense ladders get
        // +/-6; otherwise the window runs to the midpoints with the neighbouring tiers
        // (13 past the outermost ones).
        static void Band(List<int> ts, int v, out double lo, out double c, out double hi)
        {
            // For a dense ladder, the window is v-6..v+6 within 1..127, centered on v.
            if (Dynamic(ts)) { lo = Math.Max(1, v - 6); hi = Math.Min(127, v + 6); c = v; return; }
            // v is always on the ladder here, because each ladder is built from the same notes
            // that are looked up.
            int i = ts.IndexOf(v);
            double span = 13.0;
            // For example, with ladder [40, 80, 120]: v 80 gives lo floor(60) + 1 = 61 and hi
            // ceil(100) - 1 = 99. v 120 gives lo 101 and hi min(127, 133) = 127. v 40 gives lo 27
            // and hi 59.
            lo = i > 0 ? Math.Floor((ts[i - 1] + v) / 2.0) + 1 : v - span;
            hi = i < ts.Count - 1 ? Math.Ceiling((v + ts[i + 1]) / 2.0) - 1 : Math.Min(127, v + span);
            if (lo < 1) lo = 1;
            // In windows at least 8 wide, the center is kept 3 in from each edge, and 4 below a
            // top edge at 127. For example, v 127 with lo 101 gives c = min(124, 123) = 123, which
            // leaves room to rise, while v 80 in 61..99 stays at 80.
            if (hi - lo >= 8) { c = Clamp(v, lo + 3, hi - 3); if (hi >= 127) c = Math.Min(c, hi - 4); }
            else c = v;
            // Narrow windows keep c = v, clamped so it lies inside lo..hi.
            c = Clamp(c, lo, hi);
        }

        static void TimingPass(List<DNote> notes, int ppq, Options o)
        {
            // Uses a separate seed offset, so the timing draws do not depend on whether the
            // velocity pass ran or how many values it used.
            GaussRandom rng = new GaussRandom(o.Seed + 12);
            Pink kickNoise = new Pink(rng, 5), streamNoise = new Pink(rng, 5), snareNoise = new Pink(rng, 5), ghostNoise = new Pink(rng, 5), cymbalNoise = new Pink(rng, 5);

            // Rule 1 - kick streaks: every second hit of a streak sits late
            foreach (List<DNote> run in Runs(notes, Mask(DrumClass.Kick), ppq / 2))
            {
                int ord = 0;
                foreach (DNote d in run)
                {
                    // Downbeat kicks stay tight (noise 0.6). In a streak, every second hit sits
                    // about 1.9 ms late, and other kicks get noise 1.0.
                    if (IsDown(d)) d.OffMs = kickNoise.Next() * 0.6;
                    else if (run.Count > 1 && ord == 1) d.OffMs = 1.9 + kickNoise.Next() * 0.7;
                    else d.OffMs = kickNoise.Next() * 1.0;
                    // Alternation advances on every hit of a streak, downbeats included, so the
                    // late slots stay on alternate hits.
                    if (run.Count > 1) ord ^= 1;
                    // Timed marks the note for ApplyTiming and lets MelodicTiming read its offset
                    // for bass locking.
                    d.Timed = true;
                }
            }
            // Rule 2 - hats and toms: on-beat hats sit late, the rest loose
            foreach (List<DNote> run in Runs(notes, Mask(DrumClass.Hat, DrumClass.Tom), ppq * 5 / 8))
            {
                foreach (DNote d in run)
                {
                    bool pick = d.ClassId == DrumClass.Hat && OnBeat(d) && !IsDown(d);
                    // A lone on-beat hat sits latest (about 3.4 ms), an on-beat hat inside a
                    // stream about 1.9 ms, and all other hat and tom hits near 0.5 ms with wider
                    // noise.
                    if (run.Count == 1 && pick) d.OffMs = 3.4 + streamNoise.Next() * 0.6;
                    else if (pick) d.OffMs = 1.9 + streamNoise.Next() * 1.0;
                    else d.OffMs = 0.5 + streamNoise.Next() * 1.4;               // loose streams
                    d.Timed = true;
                }
            }
            // Rule 3 - cymbals, tambourine, snare, ghost and clap
            foreach (DNote d in notes)
            {
                // Kick, hat and tom hits were timed above; this loop covers the remaining listed
                // classes and leaves any other class untimed, so those notes keep their ticks.
                // Snares sit about 1.9 ms early, cymbals slightly early and tambourine slightly
                // late.
                if (d.ClassId == DrumClass.Chime || d.ClassId == DrumClass.Crash) { d.OffMs = -0.5 + cymbalNoise.Next() * 1.2; d.Timed = true; }
                else if (d.ClassId == DrumClass.Tamb) { d.OffMs = 0.5 + cymbalNoise.Next() * 1.0; d.Timed = true; }
                else if (d.ClassId == DrumClass.Snare) { d.OffMs = -1.9 + snareNoise.Next() * 0.6; d.Timed = true; }
                else if (d.ClassId == DrumClass.Ghost || d.ClassId == DrumClass.Clap) { d.OffMs = ghostNoise.Next() * (OnBeat(d) ? 1.0 : 1.6); d.Timed = true; }
            }
        }

        // First index in the sorted list whose value is not below x.
        static int LowerBound(List<long> a, long x)
        {
            int lo = 0, hi = a.Count;
            // Binary search on a sorted list; it returns a.Count when every value is below x. For
            // example, [100, 200, 200, 300] with x 200 returns 1.
            while (lo < hi) { int m = (lo + hi) / 2; if (a[m] < x) lo = m + 1; else hi = m; }
            return lo;
        }

        // Moves kit onsets without passing other channel events on the kit channel;
        // note-offs follow, and notes of the same pitch keep their order and pairing.
        static void ApplyTiming(List<Chunk> tracks, List<DNote> notes, int drumCh, TempoMap tempo, Options o)
        {
            // Works track by track, since NewTick, Off indices and Reorder flags all belong to one
            // track.
            for (int t = 0; t < tracks.Count; t++)
            {
                List<MidiEvent> evs = tracks[t].Events;
                List<long> bt = new List<long>();
                // bt holds the ticks of the kit channel's other channel messages, such as
                // controllers or program changes. A moved onset may not cross one of them.
                foreach (MidiEvent e in evs) if (e.Kind == K_CH && e.Channel == drumCh) bt.Add(e.Tick);
                bt.Sort();
                foreach (DNote d in notes)
                {
                    if (d.Track != t || !d.Timed) continue;
                    // Offsets are capped at -4..5 ms before the timing amount scales them, then
                    // converted to ticks at the note's position.
                    double dms = Clamp(d.OffMs, -4.0, 5.0) * o.Time;
                    long dt = (long)Math.Round(tempo.MsToTicks(dms, d.Tick));
                    // Shifts that round to zero ticks leave the note and its off untouched.
                    if (dt == 0) continue;
                    long oldTick = d.SourceEvent.Tick;
                    long newTick = Math.Max(0, oldTick + dt);
                    // When moving early, the last barrier at or before the old onset is found; if
                    // it lies at or after the target, the onset stops on it (old 1000, target 990,
                    // controller at 995 gives 995). When moving late, the first barrier after the
                    // old onset caps the target one tick before it, but never before the old
                    // onset.
                    if (dt < 0) { int i = LowerBound(bt, oldTick + 1) - 1; if (i >= 0 && bt[i] >= newTick) newTick = bt[i]; }
                    else { int i = LowerBound(bt, oldTick + 1); if (i < bt.Count && bt[i] <= newTick) newTick = Math.Max(oldTick, bt[i] - 1); }
                    if (newTick != oldTick)
                    {
                        d.SourceEvent.NewTick = newTick;
                        // The note-off moves by the same amount so the length is kept, but it
                        // never lands on or before the new onset.
                        if (d.SourceEvent.Off >= 0) { MidiEvent off = evs[d.SourceEvent.Off]; off.NewTick = Math.Max(newTick + 1, off.Tick + (newTick - oldTick)); }
                        // Reorder makes BuildTrack sort the track by NewTick. Tracks without the
                        // flag are written in their original event order.
                        tracks[t].Reorder = true;
                    }
                }

                // Builds per-pitch lanes of kit note-ons, because moved hits can overlap or swap
                // with neighbours of the same pitch and break the on/off pairing on playback.
                Dictionary<int, List<MidiEvent>> lanes = new Dictionary<int, List<MidiEvent>>();
                foreach (MidiEvent e in evs)
                    if (e.Kind == K_ON && e.Channel == drumCh)
                    {
                        List<MidiEvent> lane; if (!lanes.TryGetValue(e.Note, out lane)) { lane = new List<MidiEvent>(); lanes[e.Note] = lane; }
                        lane.Add(e);
                    }
                foreach (List<MidiEvent> lane in lanes.Values)
                {
                    // Sorts by new tick, with ties broken by original index, so equal targets keep
                    // their source order.
                    lane.Sort(delegate(MidiEvent x, MidiEvent y) { int c = x.NewTick.CompareTo(y.NewTick); return c != 0 ? c : x.Index.CompareTo(y.Index); });
                    for (int k = 1; k < lane.Count; k++)
                    {
                        MidiEvent prev = lane[k - 1], cur = lane[k];
                        bool moved = prev.NewTick != prev.Tick || cur.NewTick != cur.Tick;
                        // Pairs where neither onset moved are left exactly as in the source.
                        if (!moved) continue;
                        // Forces strictly increasing onsets, keeps each note's off after its
                        // onset, and cuts the previous note's off at the next onset. For example,
                        // prev with its off at 1100 and cur at 1010 pulls that off to 1010, which
                        // Rank then writes before the onset at the equal tick.
                        if (cur.NewTick <= prev.NewTick) cur.NewTick = prev.NewTick + 1;
                        if (cur.Off >= 0 && evs[cur.Off].NewTick <= cur.NewTick) evs[cur.Off].NewTick = cur.NewTick + 1;
                        if (prev.Off >= 0 && evs[prev.Off].NewTick > cur.NewTick) evs[prev.Off].NewTick = cur.NewTick;
                    }
                }
            }
        }


        // ---------------- MIDI IO ---------------- //

        static string Ascii(byte[] b, int p, int n) { return Encoding.ASCII.GetString(b, p, n); }
        /// <summary>
        /// Big-endian reads for header fields.
        /// </summary>
        static int BE16(byte[] b, int p) { return (b[p] << 8) | b[p + 1]; }
        /// <summary>
        /// Returns a long so 32-bit lengths with the top bit set stay positive.
        /// </summary>
        static long BE32(byte[] b, int p) { return ((long)b[p] << 24) | ((long)b[p + 1] << 16) | ((long)b[p + 2] << 8) | b[p + 3]; }
        /// <summary>
        /// Copies n bytes starting at p; a negative n yields an empty array.
        /// </summary>
        static byte[] Slice(byte[] b, int p, int n) { byte[] r = new byte[Math.Max(0, n)]; Array.Copy(b, p, r, 0, r.Length); return r; }
        static long ReadVlq(byte[] b, ref int p, int end)
        {
            long v = 0;
            // Decodes a variable-length quantity: seven bits per byte, with the high bit set on
            // all but the last. It reads at most four bytes (28 bits) and stops at end.
            for (int i = 0; i < 4 && p < end; i++) { byte x = b[p++]; v = (v << 7) | (x & 0x7F); if ((x & 0x80) == 0) break; }
            return v;
        }
        static void WriteVlq(Stream s, long v)
        {
            // Negative deltas are written as zero.
            if (v < 0) v = 0;
            byte[] tmp = new byte[5];
            int n = 0;
            // Fills seven-bit groups from the least significant upward, setting the continuation
            // bit on all but the first group, then writes them in reverse. For example, 200 gives
            // tmp 0x48, 0x81 and is written as 0x81 0x48.
            tmp[n++] = (byte)(v & 0x7F);
            while ((v >>= 7) > 0) tmp[n++] = (byte)((v & 0x7F) | 0x80);
            for (int i = n - 1; i >= 0; i--) s.WriteByte(tmp[i]);
        }
        static List<MidiEvent> ParseTrack(byte[] b, int start, int len)
        {
            List<MidiEvent> evs = new List<MidiEvent>();
            // status holds the running status, which only channel messages set.
            int p = start, end = start + len, status = 0;
            long tick = 0;
            while (p < end)
            {
                // Every event starts with a delta time, accumulated into an absolute tick.
                tick += ReadVlq(b, ref p, end);
                if (p >= end) break;
                byte s = b[p];
                // Index records the event's position in the track and later breaks ties, so
                // equal-tick events keep their source order.
                MidiEvent e = new MidiEvent(); e.Tick = tick; e.Index = evs.Count;
                if (s == 0xFF)
                {
                    // Data keeps the whole meta event from the 0xFF byte onward, so it is written
                    // back verbatim, while Payload holds only its data bytes.
                    int start0 = p++;
                    if (p >= end) break;
                    int type = b[p++];
                    int dl = (int)ReadVlq(b, ref p, end);
                    // A length running past the chunk end is cut to what remains.
                    if (p + dl > end) dl = end - p;
                    e.Kind = K_META; e.MetaType = type; e.Payload = Slice(b, p, dl);
                    p += dl;
                    e.Data = Slice(b, start0, p - start0);
                }
                else if (s == 0xF0 || s == 0xF7)
                {
                    int start0 = p; p++;
                    int dl = (int)ReadVlq(b, ref p, end);
                    if (p + dl > end) dl = end - p;
                    p += dl;
                    e.Kind = K_SYSEX; e.Data = Slice(b, start0, p - start0);
                }
                else
                {
                    byte st;
                    // A status byte is consumed and, for channel messages, stored as the running
                    // status. A data byte with no earlier channel status cannot be decoded.
                    if ((s & 0x80) != 0) { st = s; p++; if (s < 0xF0) status = s; }
                    else { if (status == 0) throw new Exception("corrupt track data (running status)"); st = (byte)status; }
                    int hi = st & 0xF0;
                    // Data lengths: F2 takes two bytes, F1 and F3 take one, and other system
                    // messages take none. Program change (C0) and channel pressure (D0) take one,
                    // and other channel messages take two.
                    int dataLen; if (st >= 0xF0) dataLen = (st == 0xF2) ? 2 : ((st == 0xF1 || st == 0xF3) ? 1 : 0); else dataLen = (hi == 0xC0 || hi == 0xD0) ? 1 : 2;
                    // An event cut off by the chunk end is dropped, along with the rest of the
                    // track.
                    if (p + dataLen > end) break;
                    // Data is stored with an explicit status byte, so the output does not use
                    // running status.
                    byte[] full = new byte[1 + dataLen];
                    full[0] = st;
                    for (int i = 0; i < dataLen; i++) full[1 + i] = b[p++];
                    e.Data = full;
                    if (st >= 0xF0) { e.Kind = K_CH; e.Channel = -1; }   // system common/realtime: passed through, no channel
                    else
                    {
                        e.Channel = st & 0x0F;
                        // A note-on with velocity 0 counts as a note-off, as the MIDI standard
                        // defines.
                        if (hi == 0x90 && full[2] > 0) { e.Kind = K_ON; e.Note = full[1]; }
                        else if (hi == 0x80 || hi == 0x90) { e.Kind = K_OFF; e.Note = full[1]; }
                        else e.Kind = K_CH;
                    }
                }
                evs.Add(e);
            }
            return evs;
        }
        static int Rank(MidiEvent e, bool[] live)
        {
            // Events with a negative channel, or on any channel not being humanized, rank 0 and so
            // keep their original relative order.
            if (e.Channel < 0 || !live[e.Channel]) return 0;  // meta/sysex first, untouched as ever
            if (e.Kind == K_OFF) return 1;         // off before on at equal ticks: no stuck notes
            return e.Kind == K_ON ? 2 : 0;         // untouched channel voice messages stay put
        }
        static byte[] BuildTrack(Chunk c, bool[] live)
        {
            List<MidiEvent> evs = new List<MidiEvent>(c.Events);
            // Only reordered tracks are sorted. Ties go by rank and then by original index, so
            // events that were not moved keep their source order.
            if (c.Reorder) evs.Sort(delegate(MidiEvent x, MidiEvent y)
            {
                int cmp = x.NewTick.CompareTo(y.NewTick);
                if (cmp != 0) return cmp;
                cmp = Rank(x, live).CompareTo(Rank(y, live));
                if (cmp != 0) return cmp;
                return x.Index.CompareTo(y.Index);
            });
            MemoryStream ms = new MemoryStream();
            long prev = 0, endMax = 0;
            foreach (MidiEvent e in evs)
            {
                // End-of-track events are skipped here, and a single one is written after
                // everything else at the latest tick any of them had.
                if (e.Kind == K_META && e.MetaType == 0x2F) { endMax = Math.Max(endMax, e.NewTick); continue; } // re-emitted last
                // A tick earlier than the last written one is raised to it, so deltas never go
                // negative.
                long t = Math.Max(prev, e.NewTick);
                WriteVlq(ms, t - prev);
                ms.Write(e.Data, 0, e.Data.Length);
                prev = t;
            }
            long endT = Math.Max(prev, endMax);
            WriteVlq(ms, endT - prev);
            ms.WriteByte(0xFF); ms.WriteByte(0x2F); ms.WriteByte(0x00);
            return ms.ToArray();
        }

        // ---------------- Library entry point ---------------- //

        /// <summary>Humanize one MIDI file in memory; writes a copy next to it (or into
        /// OutDir) with the suffix (never overwrites the input). map: note number -> class
        /// index (0 = leave). Channel -1 = auto-detect the kit.</summary>
        public static Result Process(string path, Options o, int[] map)
        {
            byte[] f = File.ReadAllBytes(path);
            // The file must at least hold the 14-byte header chunk with the MThd tag.
            if (f.Length < 14 || Ascii(f, 0, 4) != "MThd") throw new Exception("not a Standard MIDI file");
            // The header length comes from the file itself, and the division is read from bytes
            // 12-13.
            int hdrLen = (int)BE32(f, 4);
            int division = BE16(f, 12);
            // A set top bit means SMPTE frames rather than ticks per quarter note.
            if ((division & 0x8000) != 0) throw new Exception("SMPTE time division is not supported");
            if (division <= 0) throw new Exception("invalid PPQ");
            // The original header bytes are kept and written back with only the division patched.
            byte[] origHeader = Slice(f, 0, 8 + hdrLen);

            List<Chunk> chunks = new List<Chunk>();
            List<Chunk> tracks = new List<Chunk>();
            int pos = 8 + hdrLen;
            // Walks every chunk after the header; a chunk whose length runs past the end of the
            // file is cut to fit.
            while (pos + 8 <= f.Length)
            {
                string id = Ascii(f, pos, 4);
                long len = BE32(f, pos + 4);
                if (pos + 8 + len > f.Length) len = f.Length - pos - 8;
                Chunk c = new Chunk();
                c.Id = id;
                // Only MTrk chunks are parsed. Any other chunk is kept as raw bytes and copied out
                // unchanged.
                if (id == "MTrk") { c.Events = ParseTrack(f, pos + 8, (int)len); tracks.Add(c); }
                else c.Raw = Slice(f, pos, 8 + (int)len);
                chunks.Add(c);
                pos += 8 + (int)len;
            }
            if (tracks.Count == 0) throw new Exception("no tracks");

            // with timing on, low resolutions are rescaled up to at least 480 PPQ first
            int origPpq = division;
            int factor = 1;
            // Computes the integer ceiling of 480 / ppq: ppq 96 gives factor 5 (480 PPQ) and ppq
            // 100 gives 5 (500 PPQ). This is only done when timing is on, so small millisecond
            // shifts get enough ticks.
            if (o.Time > 0 && origPpq < 480) factor = (480 + origPpq - 1) / origPpq;
            // NewTick starts equal to Tick, and the passes only change it for notes they move.
            foreach (Chunk c in tracks) foreach (MidiEvent e in c.Events) { e.Tick *= factor; e.NewTick = e.Tick; }
            division = origPpq * factor;
            // Tol is the shared window used by Near, chord grouping and kick matching; for
            // example, 480 PPQ gives 10 ticks.
            Tol = Math.Max(1, division / 48); // groove window in ticks

            TempoMap tempo = new TempoMap(division);
            List<long[]> sigs = new List<long[]>();
            foreach (Chunk c in tracks) foreach (MidiEvent e in c.Events)
                if (e.Kind == K_META && e.Payload != null)
                {
                    // Set Tempo carries 24-bit microseconds per quarter note.
                    if (e.MetaType == 0x51 && e.Payload.Length >= 3)
                        tempo.Add(e.Tick, (e.Payload[0] << 16) | (e.Payload[1] << 8) | e.Payload[2]);
                    // The time signature holds the numerator and the denominator as a power of
                    // two, accepted up to 2^6.
                    if (e.MetaType == 0x58 && e.Payload.Length >= 2 && e.Payload[1] <= 6)
                        sigs.Add(new long[] { e.Tick, e.Payload[0], 1L << e.Payload[1] });
                }
            // Finish runs once, after all tempo events are added and before any conversion uses
            // the map.
            tempo.Finish();
            Meter meter = new Meter(division, sigs);

            string chNote = "";
            int drumCh = o.Channel;
            // -1 asks for detection, which may itself return -1 when no channel qualifies; any
            // lower value also means no kit.
            if (drumCh == -1) drumCh = DetectKit(tracks, map, out chNote);
            if (drumCh < -1) drumCh = -1;

            // pair each note-on with its note-off per track
            for (int t = 0; t < tracks.Count; t++)
            {
                List<MidiEvent> evs = tracks[t].Events;
                Dictionary<int, Queue<int>> open = new Dictionary<int, Queue<int>>();
                for (int i = 0; i < evs.Count; i++)
                {
                    MidiEvent e = evs[i];
                    if (e.Kind != K_ON && e.Kind != K_OFF) continue;
                    // Pairs are matched first-in first-out per channel and pitch, so overlapping
                    // notes of the same pitch close in the order they opened. Off stores the
                    // note-off's index in the same track.
                    int key = e.Channel * 128 + e.Note;
                    if (e.Kind == K_ON) { Queue<int> q; if (!open.TryGetValue(key, out q)) { q = new Queue<int>(); open[key] = q; } q.Enqueue(i); }
                    else { Queue<int> q; if (open.TryGetValue(key, out q) && q.Count > 0) evs[q.Dequeue()].Off = i; }
                }
            }

            List<DNote> notes = new List<DNote>();   // kit hits on drumCh
            List<DNote> mel = new List<DNote>();     // melodic notes on other channels
            // For the Parts option, 1 means kit only, 2 means everything except the kit, and any
            // other value means both.
            if (drumCh >= 0 && o.Parts != 2)
                for (int t = 0; t < tracks.Count; t++)
                    foreach (MidiEvent e in tracks[t].Events)
                        if (e.Kind == K_ON && e.Channel == drumCh)
                        {
                            DNote d = new DNote();
                            d.SourceEvent = e; d.Track = t; d.Tick = e.Tick; d.Note = e.Note;
                            d.Vel = e.Data[2]; d.NewVel = e.Data[2];
                            // The class id comes from map, indexed by note number.
                            d.ClassId = map[e.Note];
                            meter.Locate(d.Tick, d);
                            notes.Add(d);
                        }
            List<string> partNames = new List<string>();
            List<int> partCh = new List<int>();
            if (o.Parts != 1) CollectParts(tracks, drumCh, division, meter, mel, partNames, partCh);
            if (notes.Count == 0 && mel.Count == 0)
                throw new Exception(o.Parts == 1 ? (drumCh < 0 ? "no kit found - pick its channel under Channel" : "no notes on the kit channel " + (drumCh + 1))
                                 : (o.Parts == 2 ? "no parts other than the kit" : "no notes found"));
            // Defines a total order by tick, then track, then event index. Runs and the noise
            // draws depend on this order, so the output is stable for a seed.
            Comparison<DNote> ord = delegate(DNote x, DNote y)
            {
                int c = x.Tick.CompareTo(y.Tick);
                if (c != 0) return c;
                c = x.Track.CompareTo(y.Track);
                if (c != 0) return c;
                return x.SourceEvent.Index.CompareTo(y.SourceEvent.Index);
            };
            notes.Sort(ord); mel.Sort(ord);
            long nbars = 0;
            foreach (DNote d in notes) if (d.Bar > nbars) nbars = d.Bar;
            foreach (DNote d in mel) if (d.Bar > nbars) nbars = d.Bar;
            // Adds two spare bars so the drift arrays, sized nbars + 1, cover every note's bar.
            nbars += 2;

            // Marks the channels that received changes; BuildTrack uses this to order offs before
            // ons only where notes may have moved.
            bool[] touched = new bool[16];
            if (notes.Count > 0) touched[drumCh] = true;
            foreach (DNote d in mel) touched[d.SourceEvent.Channel] = true;

            // Cleared per file because KitDrift is static and would otherwise carry over to the
            // next call.
            KitDrift = null;
            if (notes.Count > 0)
            {
                if (o.Vel > 0) VelocityPass(notes, tempo, division, nbars, o);
                // Kit timing runs before melodic timing because MelodicTiming reads kick offsets
                // to lock bass notes.
                if (o.Time > 0) { TimingPass(notes, division, o); ApplyTiming(tracks, notes, drumCh, tempo, o); }
            }
            if (mel.Count > 0)
            {
                // Shape sets chord size, index, strum direction and strum order, which both
                // melodic passes read.
                Shape(mel, division);
                if (o.Vel > 0) MelodicVelocity(mel, notes, nbars, o);
                if (o.Time > 0) { MelodicTiming(mel, notes, tempo, o); ApplyMelodicTiming(tracks, mel, tempo, o); }
            }
            string dir = o.OutDir ?? Path.GetDirectoryName(Path.GetFullPath(path));
            string outPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + o.Suffix + Path.GetExtension(path));
            // Full paths are compared ignoring case, so an empty suffix cannot overwrite the
            // input.
            if (string.Equals(Path.GetFullPath(outPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                throw new Exception("output would overwrite the input - use a different --suffix");

            MemoryStream outStream = new MemoryStream();
            byte[] hdr = (byte[])origHeader.Clone();
            // The division may have been scaled, so bytes 12-13 are rewritten.
            hdr[12] = (byte)(division >> 8); hdr[13] = (byte)(division & 0xFF);
            outStream.Write(hdr, 0, hdr.Length);
            // Chunks are written in their original order, and each track chunk gets a big-endian
            // four-byte length ahead of its rebuilt data.
            foreach (Chunk c in chunks)
                if (c.Raw != null) outStream.Write(c.Raw, 0, c.Raw.Length);
                else { byte[] td = BuildTrack(c, touched); outStream.Write(Encoding.ASCII.GetBytes("MTrk"), 0, 4); outStream.WriteByte((byte)(td.Length >> 24)); outStream.WriteByte((byte)(td.Length >> 16)); outStream.WriteByte((byte)(td.Length >> 8)); outStream.WriteByte((byte)td.Length); outStream.Write(td, 0, td.Length); }
            File.WriteAllBytes(outPath, outStream.ToArray());

            return Report(path, outPath, notes, mel, partNames, partCh, tempo, meter, division, factor, drumCh, chNote, o);
        }

        static int DetectKit(List<Chunk> tracks, int[] map, out string note)
        {
            note = "";
            int[] onsAll = new int[16], onsClass = new int[16];
            bool[][] seen = new bool[16][];
            for (int c = 0; c < 16; c++) seen[c] = new bool[DrumClass.Names.Length];
            foreach (Chunk ch in tracks)
                foreach (MidiEvent e in ch.Events)
                    if (e.Kind == K_ON)
                    {
                        // Counts every note-on per channel and, separately, those whose pitch maps
                        // to a class, recording which classes appear.
                        onsAll[e.Channel]++;
                        if (map[e.Note] != 0) { onsClass[e.Channel]++; seen[e.Channel][map[e.Note]] = true; }
                    }
            // Channel index 9 (GM percussion) wins whenever it has notes; another channel counts as a
            // kit only if its notes read as one: mostly mapped onsets, 3+ classes, hat and kick.
            if (onsAll[9] > 0) return 9;
            int cand = -1; double bestRatio = 0;
            for (int c = 0; c < 16; c++)
            {
                // Channels with fewer than eight note-ons are never candidates.
                if (onsAll[c] < 8) continue;
                int classes = 0;
                // Class 0 is skipped, so only mapped classes count toward the three required.
                for (int k = 1; k < DrumClass.Names.Length; k++) if (seen[c][k]) classes++;
                double ratio = (double)onsClass[c] / onsAll[c];
                if (ratio < 0.85 || classes < 3 || !seen[c][DrumClass.Hat] || !seen[c][DrumClass.Kick]) continue;
                // The highest share of mapped onsets wins; ties keep the lower channel because the
                // test is strict.
                if (ratio > bestRatio) { bestRatio = ratio; cand = c; }
            }
            // The suffix appears in the report only for a channel found by this scan.
            if (cand >= 0) note = " (auto)";
            return cand;
        }

        static void CollectParts(List<Chunk> tracks, int drumCh, int ppq, Meter meter,
                                 List<DNote> mel, List<string> names, List<int> chans)
        {
            List<long[]> progs = new List<long[]>();
            string[] tname = new string[tracks.Count];
            for (int t = 0; t < tracks.Count; t++)
                foreach (MidiEvent e in tracks[t].Events)
                {
                    // Program changes from every track are gathered with their tick, channel and
                    // program number. The first track-name or instrument-name meta event names
                    // each track, decoded as ISO-8859-1 (code page 28591).
                    if (e.Kind == K_CH && e.Channel >= 0 && (e.Data[0] & 0xF0) == 0xC0 && e.Data.Length > 1)
                        progs.Add(new long[] { e.Tick, e.Channel, e.Data[1] });
                    else if (e.Kind == K_META && (e.MetaType == 3 || e.MetaType == 4) && e.Payload != null && tname[t] == null)
                        tname[t] = Encoding.GetEncoding(28591).GetString(e.Payload).Trim(); // latin-1: lossless
                }
            // Sorted by tick so the lookup below can stop at the first change after a part's first
            // note.
            progs.Sort(delegate(long[] x, long[] y) { return x[0].CompareTo(y[0]); });
            Dictionary<int, int> keys = new Dictionary<int, int>();
            List<List<DNote>> pn = new List<List<DNote>>();
            List<int> src = new List<int>();
            for (int t = 0; t < tracks.Count; t++)
                foreach (MidiEvent e in tracks[t].Events)
                    if (e.Kind == K_ON && e.Channel != drumCh)
                    {
                        // A part is one channel within one track. Parts are numbered in order of
                        // their first note-on, and chans gets one entry per part.
                        int key = t * 16 + e.Channel, part;
                        if (!keys.TryGetValue(key, out part)) { part = pn.Count; keys[key] = part; pn.Add(new List<DNote>()); src.Add(t); chans.Add(e.Channel); }
                        DNote d = new DNote();
                        d.SourceEvent = e; d.Track = t; d.Tick = e.Tick; d.Note = e.Note;
                        d.Vel = e.Data[2]; d.NewVel = e.Data[2]; d.Part = part;
                        meter.Locate(d.Tick, d);
                        pn[part].Add(d);
                    }
            for (int part = 0; part < pn.Count; part++)
            {
                List<DNote> list = pn[part];
                int ch = chans[part];
                int prog = -1;
                long first = list[0].Tick;
                // Takes the last program change on the part's channel, from any track, at or
                // before its first note; the value is -1 if there is none.
                foreach (long[] p in progs) { if (p[0] > first) break; if (p[1] == ch) prog = (int)p[2]; }
                int role = RoleOf(tname[src[part]], prog, list, ppq);
                foreach (DNote d in list) { d.Role = role; mel.Add(d); }
                names.Add(InstrumentPart.Names[role]);
            }
        }

        static int RoleOf(string name, int prog, List<DNote> pn, int ppq)
        {
            // Track names are checked first, in this order, so a name like "Bass Guitar" becomes
            // Bass.
            string nm = (name ?? "").ToLowerInvariant();
            if (nm.Contains("bass")) return InstrumentPart.Bass;
            if (nm.Contains("guit") || nm.Contains("gtr") || nm.Contains("strum")) return InstrumentPart.Guitar;
            if (nm.Contains("pad") || nm.Contains("string") || nm.Contains("choir") || nm.Contains("ens")) return InstrumentPart.Pad;
            if (nm.Contains("piano") || nm.Contains("keys") || nm.Contains("organ") || nm.Contains("rhodes") || nm.Contains("epiano")) return InstrumentPart.Piano;
            if (nm.Contains("lead") || nm.Contains("vocal") || nm.Contains("melody") || nm.Contains("sax") || nm.Contains("trumpet") || nm.Contains("flute")) return InstrumentPart.Lead;
            if (prog >= 0)
            {
                // These are the General MIDI program ranges: 0-23 pianos, chromatic percussion and
                // organs; 24-31 guitars; 32-39 basses; 40-55 strings and ensembles; 56-87 brass,
                // reeds, pipes and synth leads; 88-103 synth pads and effects; 104-119 ethnic and
                // percussive; the rest sound effects.
                if (prog <= 23) return InstrumentPart.Piano;
                if (prog <= 31) return InstrumentPart.Guitar;
                if (prog <= 39) return InstrumentPart.Bass;
                if (prog <= 55) return InstrumentPart.Pad;
                if (prog <= 87) return InstrumentPart.Lead;
                if (prog <= 103) return InstrumentPart.Pad;
                if (prog <= 119) return InstrumentPart.Lead;
                return InstrumentPart.Pad;
            }
            // With neither a name nor a program, the notes decide. chordy counts notes within Tol
            // of a neighbour.
            List<int> notes = new List<int>();
            int chordy = 0;
            for (int i = 0; i < pn.Count; i++)
            {
                notes.Add(pn[i].Note);
                bool clash = i > 0 && Math.Abs(pn[i].Tick - pn[i - 1].Tick) <= Tol;
                bool partner = i + 1 < pn.Count && Math.Abs(pn[i + 1].Tick - pn[i].Tick) <= Tol;
                if (clash || partner) chordy++;
            }
            notes.Sort();
            int med = notes[notes.Count / 2];
            // A low median pitch (below note 48) with under a quarter of notes chordal reads as
            // bass, more than 40% chordal reads as piano, and anything else as lead. For example,
            // 100 notes with median 40 and chordy 10 give Bass.
            if (med < 48 && chordy < pn.Count / 4) return InstrumentPart.Bass;
            if (chordy > pn.Count * 0.4) return InstrumentPart.Piano;
            return InstrumentPart.Lead;
        }

        static void Shape(List<DNote> mel, int ppq)
        {
            // Works per part. mel is in tick order, so each part's list is too.
            Dictionary<int, List<DNote>> groups = new Dictionary<int, List<DNote>>();
            foreach (DNote d in mel)
            {
                List<DNote> l; if (!groups.TryGetValue(d.Part, out l)) { l = new List<DNote>(); groups[d.Part] = l; }
                l.Add(d);
            }
            foreach (List<DNote> seq in groups.Values)
            {
                List<List<DNote>> chords = new List<List<DNote>>();
                // A note within Tol of a chord's first note joins that chord; otherwise a new
                // chord starts.
                foreach (DNote d in seq)
                    if (chords.Count > 0 && d.Tick - chords[chords.Count - 1][0].Tick <= Tol)
                        chords[chords.Count - 1].Add(d);
                    else chords.Add(new List<DNote>(new DNote[] { d }));
                int vcount = 0, mult = 0;
                foreach (List<DNote> g in chords)
                    if (g.Count >= 2)
                    {
                        mult++;
                        // Counts multi-note chords that start on an odd sixteenth (Beat / 4). For
                        // example, Beat 480 and Pos 360 give ub 120 and ord 3, so that chord
                        // counts.
                        long ub = Math.Max(1, g[0].Beat / 4), ord = (g[0].Pos + ub / 2) / ub;
                        if (Math.Abs(g[0].Pos - ord * ub) <= Tol && ord % 2 == 1) vcount++;
                    }
                // The part is flagged when at least max(2, 15% of its multi-note chords) start off
                // the eighth grid.
                bool vocal = mult > 0 && vcount >= Math.Max(2, mult * 0.15);
                foreach (List<DNote> g in chords)
                {
                    g.Sort(delegate(DNote x, DNote y) { return x.Note.CompareTo(y.Note); });
                    DNote head = g[0];
                    // The strum grid is sixteenths for flagged parts and eighths otherwise, and a
                    // chord on an odd grid slot is an up strum. For example, with eighths and Beat
                    // 480, Pos 240 gives ord 1 (up) and Pos 480 gives ord 2 (down).
                    long ub = Math.Max(1, vocal ? head.Beat / 4 : head.Beat / 2);
                    long ord = (head.Pos + ub / 2) / ub;
                    bool onGrid = Math.Abs(head.Pos - ord * ub) <= Tol;
                    bool up = onGrid && ord % 2 == 1;
                    for (int i = 0; i < g.Count; i++)
                    {
                        g[i].ChordSize = g.Count; g[i].ChordIdx = i; g[i].Up = up;
                        // Chord notes are sorted low to high; down strums run from the lowest note
                        // and up strums from the highest.
                        g[i].StrumIdx = up ? g.Count - 1 - i : i;
                    }
                }
            }
        }

        // Melodic velocity: shared drift + phrase per part; the band is the part's own
        // tier ladder.
        static void MelodicVelocity(List<DNote> mel, List<DNote> kit, long nbars, Options o)
        {
            // Uses a separate seed offset from the kit passes.
            GaussRandom rng = new GaussRandom(o.Seed + 101);
            double[] drift = KitDrift;
            // Reuses the kit's drift so the kit and the other parts share the same bar-to-bar
            // swell. It builds its own only when the kit pass did not set KitDrift or the array is
            // too short.
            if (drift == null || drift.Length < nbars + 1)
            {
                Pink driftNoise = new Pink(rng, 6);
                drift = new double[nbars + 1];
                for (int b = 0; b <= nbars; b++) drift[b] = driftNoise.Next() * 3.4;
            }
            Dictionary<long, bool> ticks = new Dictionary<long, bool>();
            // Builds a set of kick ticks for NearKick.
            foreach (DNote d in kit) if (d.ClassId == DrumClass.Kick) ticks[d.Tick] = true;

            Dictionary<int, List<DNote>> parts = new Dictionary<int, List<DNote>>();
            foreach (DNote d in mel) { List<DNote> l; if (!parts.TryGetValue(d.Part, out l)) { l = new List<DNote>(); parts[d.Part] = l; } l.Add(d); }
            foreach (List<DNote> seq in parts.Values)
            {
                // Creates one Pink source per part, as each part is visited.
                Pink po = new Pink(rng, 5);
                int ord = 0;
                for (int i = 0; i < seq.Count; i++)
                {
                    DNote d = seq[i];
                    double dev = 0;
                    // The first note gets an infinite gap, so it counts as opening a phrase and
                    // never joins an alternation.
                    long gap = i > 0 ? d.Tick - seq[i - 1].Tick : long.MaxValue;
                    double avg = 0; int cnt = 0;
                    // rel compares the pitch with the mean of up to 25 surrounding notes (12 on
                    // either side), so higher notes of a line gain weight.
                    for (int k = Math.Max(0, i - 12); k <= Math.Min(seq.Count - 1, i + 12); k++) { avg += seq[k].Note; cnt++; }
                    double rel = d.Note - avg / cnt;
                    switch (d.Role)
                    {
                        case InstrumentPart.Bass:    // hits near a kick get a lift
                            dev = Metric(d) * 0.45 + po.Next() * 2.4;
                            if (NearKick(ticks, d.Tick)) dev += 2.5;
                            // Fast single bass notes (half a beat apart or less) alternate ±2.2;
                            // any slower note or chord restarts the pattern.
                            if (gap <= d.Beat / 2 + Tol && d.ChordSize == 1) { dev += ord == 0 ? 2.2 : -2.2; ord ^= 1; }
                            else ord = 0;
                            d.Anchor = 0.8;
                            break;
                        case InstrumentPart.Guitar:
                            // Down strums get +2.5 and up strums -3.0, then +1.5 for the first
                            // struck note falling to -1.5 for the last. For example, a 3-note
                            // chord gives +1.5, 0 and -1.5 by StrumIdx.
                            if (d.ChordSize > 1) { dev = (d.Up ? -3.0 : 2.5) + 1.5 - 3.0 * d.StrumIdx / (d.ChordSize - 1); dev += Metric(d) * 0.3; }
                            else
                            {
                                dev = Metric(d) * 0.5 + Clamp(rel * 0.25, -3.0, 3.0);
                                if (gap <= d.Beat / 2 + Tol) { dev += ord == 0 ? 2.0 : -2.0; ord ^= 1; }
                                else ord = 0;
                            }
                            dev += po.Next() * 2.6;
                            d.Anchor = 0.9;
                            break;
                        case InstrumentPart.Piano:
                            dev = Metric(d) * 0.45 + po.Next() * 2.2;
                            // The top note of a chord gets +2.5 plus a pitch term, the bottom note
                            // -0.5, and inner notes -1.5.
                            if (d.ChordSize > 1) dev += d.ChordIdx == d.ChordSize - 1 ? 2.5 + Clamp(rel * 0.2, -2, 2) :
                                                       (d.ChordIdx == 0 ? -0.5 : -1.5);
                            else dev += Clamp(rel * 0.3, -3.0, 3.0);
                            d.Anchor = 1.0;
                            break;
                        case InstrumentPart.Pad:
                            dev = Metric(d) * 0.2 + po.Next() * 1.6;
                            d.Anchor = 1.0;
                            break;
                        default:        // lead
                            dev = Metric(d) * 0.5 + Clamp(rel * 0.35, -4.0, 4.0) + po.Next() * 2.8;
                            if (gap > d.Beat) dev += 1.5; // phrase-opening hits get emphasis
                            d.Anchor = 1.0;
                            break;
                    }
                    d.Dev = dev;
                }
            }
            // dense ladders move +/-6 (continuous), sparse ladders stay within their tier window
            Dictionary<int, List<int>> tiers = new Dictionary<int, List<int>>();
            // Ladders here are built per part, not per pitch.
            foreach (DNote d in mel)
            {
                List<int> l; if (!tiers.TryGetValue(d.Part, out l)) { l = new List<int>(); tiers[d.Part] = l; }
                if (!l.Contains(d.Vel)) l.Add(d.Vel);
            }
            foreach (List<int> l in tiers.Values) l.Sort();
            Dictionary<int, double> sumDev = new Dictionary<int, double>();
            Dictionary<int, int> sumCnt = new Dictionary<int, int>();
            foreach (DNote d in mel)
            {
                // Drift and phrase enter at 80% of the Anchor weight, compared with full weight in
                // the kit pass.
                d.Dev = (d.Dev + (drift[d.Bar] + Phrase(d.Bar, nbars)) * 0.8 * d.Anchor) * o.Vel;
                // Uses the same grouping rule as GroupKey, keyed by part instead of pitch.
                int key = Dynamic(tiers[d.Part]) ? d.Part * 1000 : d.Part * 1000 + d.Vel;
                double s; sumDev.TryGetValue(key, out s); sumDev[key] = s + d.Dev;
                int c; sumCnt.TryGetValue(key, out c); sumCnt[key] = c + 1;
            }
            foreach (DNote d in mel)
            {
                int key = Dynamic(tiers[d.Part]) ? d.Part * 1000 : d.Part * 1000 + d.Vel;
                double cdev = d.Dev - sumDev[key] / sumCnt[key];
                double lo, c, hi;
                Band(tiers[d.Part], d.Vel, out lo, out c, out hi);
                // Maps into the band with the same tanh curve as VelocityPass.
                double tv = cdev >= 0 ? c + (hi - c) * Math.Tanh(cdev / Math.Max(9.0, hi - c))
                                      : c - (c - lo) * Math.Tanh(-cdev / Math.Max(9.0, c - lo));
                int nv = (int)Math.Round(tv);
                if (nv < 1) nv = 1; if (nv > 127) nv = 127;
                d.NewVel = nv;
                d.SourceEvent.Data[2] = (byte)nv;
            }
        }

        static bool NearKick(Dictionary<long, bool> kicks, long tick)
        {
            // Checks each of the 2 * Tol + 1 ticks around tick.
            for (long t = tick - Tol; t <= tick + Tol; t++) if (kicks.ContainsKey(t)) return true;
            return false;
        }

        // Melodic timing: per-role offsets in milliseconds with one pocket noise value per
        // chord; bass locks to nearby kick hits; note lengths vary slightly.
        static void MelodicTiming(List<DNote> mel, List<DNote> kit, TempoMap tempo, Options o)
        {
            // Uses its own seed offset, so melodic timing draws stay apart from the velocity and
            // kit timing streams.
            GaussRandom rng = new GaussRandom(o.Seed + 113);
            Dictionary<long, double> kickMs = new Dictionary<long, double>();
            // Records kick offsets per tick, capped as ApplyTiming caps them and keeping only the
            // first kick per tick; bass notes lock to these.
            foreach (DNote d in kit) if (d.ClassId == DrumClass.Kick && d.Timed && !kickMs.ContainsKey(d.Tick)) kickMs[d.Tick] = Clamp(d.OffMs, -4.0, 5.0);

            Dictionary<int, List<DNote>> parts = new Dictionary<int, List<DNote>>();
            foreach (DNote d in mel) { List<DNote> l; if (!parts.TryGetValue(d.Part, out l)) { l = new List<DNote>(); parts[d.Part] = l; } l.Add(d); }
            foreach (List<DNote> seq in parts.Values)
            {
                // po supplies one pocket value per chord, and li supplies the length variation.
                Pink po = new Pink(rng, 5), li = new Pink(rng, 5);
                double chordOff = 0; long cTick = long.MinValue;
                foreach (DNote d in seq)
                {
                    // Draws a new pocket value when a note starts more than Tol after the current
                    // chord's start, so notes of one chord share it.
                    if (cTick == long.MinValue || d.Tick - cTick > Tol) { chordOff = po.Next(); cTick = d.Tick; }
                    double off;
                    switch (d.Role)
                    {
                        case InstrumentPart.Bass:
                            bool atk = false; double lockms = 0;
                            // Scans ±Tol for a timed kick. A locked bass note takes the kick's
                            // offset plus a small share of the pocket, while an unlocked one sits
                            // about 0.8 ms late.
                            for (long tt = d.Tick - Tol; tt <= d.Tick + Tol && !atk; tt++)
                                if (kickMs.TryGetValue(tt, out lockms)) atk = true;
                            off = atk ? lockms + chordOff * 0.35 : 0.8 + chordOff * 1.3;
                            break;
                        case InstrumentPart.Guitar:
                            if (d.ChordSize > 1)
                            {
                                // strums spread the chord notes in strum order
                                double slot = d.ChordSize <= 3 ? 3.2 : 2.6;
                                // For example, a 4-note chord uses 2.6 ms slots, so its last
                                // struck note sits 7.8 ms after the first before pocket noise.
                                off = chordOff * 1.4 + d.StrumIdx * slot;
                            }
                            else off = 0.4 + chordOff * 1.6;
                            break;
                        case InstrumentPart.Piano:
                            off = chordOff * 1.5;
                            if (d.ChordSize > 1)             // top note of a chord leads
                            {
                                // The top note sits 3 ms early. Other notes get independent
                                // jitter, and a low bottom note (below 55) sits 0.8 ms later.
                                // These Gauss draws share rng with the Pink sources, so their
                                // order matters for the seed.
                                if (d.ChordIdx == d.ChordSize - 1) off -= 3.0;
                                else off += rng.Gauss() * 0.9 + (d.ChordIdx == 0 && d.Note < 55 ? 0.8 : 0);
                            }
                            break;
                        case InstrumentPart.Pad:
                            off = chordOff * 2.6 + (d.ChordSize > 1 ? rng.Gauss() * 1.2 : 0);
                            break;
                        default:
                            off = IsDown(d) ? chordOff * 1.0 : 0.6 + chordOff * 2.0;  // lead
                            break;
                    }
                    d.OffMs = off; d.Timed = true;
                    double lj = d.Role == InstrumentPart.Pad ? 0.0 : d.Role == InstrumentPart.Guitar ? 0.03 : 0.035; // pads keep their length
                    // The length factor is 1 plus at most ±0.08 times min(o.Time, 2), so at most
                    // ±16%. For example, a guitar draw of 1.0 at Time 1 gives 1.03.
                    d.LenVar = 1.0 + Clamp(li.Next() * lj, -0.08, 0.08) * Math.Min(o.Time, 2.0); // scales with the time amount
                }
            }
        }

        static void ApplyMelodicTiming(List<Chunk> tracks, List<DNote> mel, TempoMap tempo, Options o)
        {
            for (int t = 0; t < tracks.Count; t++)
            {
                List<MidiEvent> evs = tracks[t].Events;
                bool touched = false;
                // Tracks with no melodic notes are skipped.
                foreach (DNote d in mel) if (d.Track == t) { touched = true; break; }
                if (!touched) continue;
                List<long>[] byCh = new List<long>[16];
                for (int c = 0; c < 16; c++) byCh[c] = new List<long>();
                // Builds barrier ticks per channel, so a melodic onset never crosses other channel
                // messages of its own channel.
                foreach (MidiEvent e in evs) if (e.Kind == K_CH && e.Channel >= 0) byCh[e.Channel].Add(e.Tick);
                for (int c = 0; c < 16; c++) byCh[c].Sort();
                foreach (DNote d in mel)
                {
                    if (d.Track != t || !d.Timed) continue;
                    List<long> bt = byCh[d.SourceEvent.Channel];
                    // Offsets are capped at -12..30 ms, scaled by the timing amount, then capped
                    // again at -40..60 ms.
                    double dms = Clamp(Clamp(d.OffMs, -12.0, 30.0) * o.Time, -40.0, 60.0);
                    long dt = (long)Math.Round(tempo.MsToTicks(dms, d.Tick));
                    long oldTick = d.SourceEvent.Tick, newTick = Math.Max(0, oldTick + dt);
                    // Applies the same barrier rule as ApplyTiming. When dt is zero the onset
                    // stays put, but the length below can still change.
                    if (dt < 0) { int i = LowerBound(bt, oldTick + 1) - 1; if (i >= 0 && bt[i] >= newTick) newTick = bt[i]; }
                    else if (dt > 0) { int i = LowerBound(bt, oldTick + 1); if (i < bt.Count && bt[i] <= newTick) newTick = Math.Max(oldTick, bt[i] - 1); }
                    bool shifted = newTick != oldTick;
                    d.SourceEvent.NewTick = newTick;   // other channel events on the same channel bound the move
                    if (d.SourceEvent.Off >= 0)
                    {
                        MidiEvent off = evs[d.SourceEvent.Off];
                        // Scales the original length by LenVar, keeping at least one tick. For
                        // example, a 240-tick note with LenVar 1.05 ends 252 ticks after its new
                        // onset.
                        long used = Math.Max(1, off.Tick - oldTick);
                        long newUsed = Math.Max(1, (long)Math.Round(used * d.LenVar));
                        long noff = Math.Max(newTick + 1, newTick + newUsed);
                        // A changed note-off alone is enough to force the track to be re-sorted.
                        if (noff != off.Tick) shifted = true;
                        off.NewTick = noff;
                    }
                    if (shifted) tracks[t].Reorder = true;
                }
                // lane cross-swap fix, melodic pitches
                Dictionary<int, List<MidiEvent>> lanes = new Dictionary<int, List<MidiEvent>>();
                foreach (DNote d in mel) if (d.Track == t)
                    {
                        // Lanes are keyed by channel and pitch, since melodic notes span several
                        // channels.
                        int key = d.SourceEvent.Channel * 128 + d.SourceEvent.Note;
                        List<MidiEvent> lane; if (!lanes.TryGetValue(key, out lane)) { lane = new List<MidiEvent>(); lanes[key] = lane; }
                        lane.Add(d.SourceEvent);
                    }
                foreach (List<MidiEvent> lane in lanes.Values)
                {
                    lane.Sort(delegate(MidiEvent x, MidiEvent y) { int c = x.NewTick.CompareTo(y.NewTick); return c != 0 ? c : x.Index.CompareTo(y.Index); });
                    for (int k = 1; k < lane.Count; k++)
                    {
                        MidiEvent prev = lane[k - 1], cur = lane[k];
                        // Unlike the kit lanes, every adjacent pair is checked whether or not
                        // either note moved, with the same three rules.
                        if (cur.NewTick <= prev.NewTick) cur.NewTick = prev.NewTick + 1;
                        if (cur.Off >= 0 && evs[cur.Off].NewTick <= cur.NewTick) evs[cur.Off].NewTick = cur.NewTick + 1;
                        if (prev.Off >= 0 && evs[prev.Off].NewTick > cur.NewTick) evs[prev.Off].NewTick = cur.NewTick;
                    }
                }
            }
        }

        // ---------------- Report ---------------- //

        static long Tol = 10; // groove window, ticks (set per file: division / 48)

        static Result Report(string path, string outPath, List<DNote> notes, List<DNote> mel,
                             List<string> partNames, List<int> partCh, TempoMap tempo, Meter meter,
                             int ppq, int factor, int drumCh, string chNote, Options o)
        {
            // The invariant culture keeps numbers formatted with a dot decimal separator
            // regardless of system settings.
            CultureInfo ic = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Path.GetFileName(path) + "  ->  " + Path.GetFileName(outPath));
            // The summary line shows PPQ with any rescale factor, the first tempo, the first
            // meter, the kit channel shown 1-based, and the total note count.
            sb.AppendLine(string.Format(ic, "  PPQ {0}{1} | {2:0.##} BPM{3} | {4}{5} | {6} | {7} notes",
                ppq, factor > 1 ? " (rescaled x" + factor + ")" : "",
                tempo.FirstBpm, tempo.Changes > 0 ? " (+" + tempo.Changes + " changes)" : "",
                meter.First, meter.Changes > 0 ? " (+" + meter.Changes + " changes)" : "",
                drumCh >= 0 ? "kit on ch " + (drumCh + 1) + chNote : "no kit", notes.Count + mel.Count));
            int crossings = 0;
            Dictionary<int, int> unmapped = new Dictionary<int, int>();
            // Writes one line per kit class that has notes; class 0 is skipped.
            for (int cls = 1; cls < DrumClass.Names.Length; cls++)
            {
                int n = 0, vmin = 999, vmax = -1, nmin = 999, nmax = -1;
                double tmin = 999, tmax = -999;
                List<int> tiers = new List<int>();
                foreach (DNote d in notes) if (d.ClassId == cls)
                    {
                        n++;
                        vmin = Math.Min(vmin, d.Vel); vmax = Math.Max(vmax, d.Vel);
                        nmin = Math.Min(nmin, d.NewVel); nmax = Math.Max(nmax, d.NewVel);
                        // The timing shown is the actual onset shift in milliseconds after all
                        // clamps and barriers.
                        double ms = tempo.TicksToMs(d.SourceEvent.NewTick - d.SourceEvent.Tick, d.Tick);
                        tmin = Math.Min(tmin, ms); tmax = Math.Max(tmax, ms);
                        if (!tiers.Contains(d.Vel)) tiers.Add(d.Vel);
                    }
                if (n == 0) continue;
                tiers.Sort();
                // Up to six tiers are listed by value, and more are shown as "dynamic", matching
                // the Dynamic rule.
                string ts = tiers.Count <= 6 ? string.Join("/", tiers.ConvertAll<string>(delegate(int x) { return x.ToString(ic); }).ToArray()) : "dynamic";
                sb.AppendLine(string.Format(ic, "  {0,-10}{1,5}  tiers {2,-16} vel {3}-{4} -> {5}-{6}   time {7:+0.0;-0.0;0.0}..{8:+0.0;-0.0;0.0} ms",
                    DrumClass.Names[cls], n, ts, vmin, vmax, nmin, nmax, tmin, tmax));
            }
            // Misc notes are counted per pitch and listed as untouched.
            foreach (DNote d in notes) if (d.ClassId == DrumClass.Misc) { int u; unmapped.TryGetValue(d.Note, out u); unmapped[d.Note] = u + 1; }
            if (unmapped.Count > 0)
            {
                List<string> parts = new List<string>();
                foreach (KeyValuePair<int, int> kv in unmapped) parts.Add("note " + kv.Key + " x" + kv.Value);
                sb.AppendLine("  untouched (not in kit map): " + string.Join(", ", parts.ToArray()));
            }
            for (int part = 0; part < partNames.Count; part++)
            {
                int n = 0, vmin = 999, vmax = -1, nmin = 999, nmax = -1, chords = 0;
                double tmin = 999, tmax = -999;
                List<int> tiers = new List<int>();
                foreach (DNote d in mel) if (d.Part == part)
                    {
                        n++;
                        vmin = Math.Min(vmin, d.Vel); vmax = Math.Max(vmax, d.Vel);
                        nmin = Math.Min(nmin, d.NewVel); nmax = Math.Max(nmax, d.NewVel);
                        double ms = tempo.TicksToMs(d.SourceEvent.NewTick - d.SourceEvent.Tick, d.Tick);
                        tmin = Math.Min(tmin, ms); tmax = Math.Max(tmax, ms);
                        if (!tiers.Contains(d.Vel)) tiers.Add(d.Vel);
                        // Counts each chord once, by its lowest note.
                        if (d.ChordSize > 1 && d.ChordIdx == 0) chords++;
                    }
                if (n == 0) continue;
                tiers.Sort();
                string ts = tiers.Count <= 6 ? string.Join("/", tiers.ConvertAll<string>(delegate(int x) { return x.ToString(ic); }).ToArray()) : "dynamic";
                sb.AppendLine(string.Format(ic, "  {0,-10}{1,5}  tiers {2,-16} vel {3}-{4} -> {5}-{6}   time {7:+0.0;-0.0;0.0}..{8:+0.0;-0.0;0.0} ms{9}",
                    partNames[part] + " ch" + (partCh[part] + 1), n, ts, vmin, vmax, nmin, nmax, tmin, tmax, chords > 0 ? "   " + chords + " chords" : ""));
            }
            Dictionary<int, Dictionary<int, int[]>> details = new Dictionary<int, Dictionary<int, int[]>>();
            foreach (DNote d in notes)
            {
                if (d.ClassId == DrumClass.Misc) continue;
                Dictionary<int, int[]> per;
                if (!details.TryGetValue(d.Note, out per)) { per = new Dictionary<int, int[]>(); details[d.Note] = per; }
                int[] mm;
                if (!per.TryGetValue(d.Vel, out mm)) { mm = new int[] { 999, -1 }; per[d.Vel] = mm; }
                mm[0] = Math.Min(mm[0], d.NewVel); mm[1] = Math.Max(mm[1], d.NewVel);
            }
            foreach (DNote d in mel)
            {
                // Melodic keys start at 100000, so they never collide with kit note numbers 0-127.
                int key = 100000 + d.Part;
                Dictionary<int, int[]> per;
                if (!details.TryGetValue(key, out per)) { per = new Dictionary<int, int[]>(); details[key] = per; }
                int[] mm;
                if (!per.TryGetValue(d.Vel, out mm)) { mm = new int[] { 999, -1 }; per[d.Vel] = mm; }
                mm[0] = Math.Min(mm[0], d.NewVel); mm[1] = Math.Max(mm[1], d.NewVel);
            }
            foreach (Dictionary<int, int[]> per in details.Values)
            {
                if (per.Count > 6) continue; // dense ladders report continuous, not stacked
                List<int> tv = new List<int>(per.Keys);
                tv.Sort();
                // A crossing is an adjacent pair of original tiers whose new ranges touch or
                // overlap. For example, tier 80 ending at 95 and tier 100 starting at 94 count as
                // one crossing.
                for (int i = 1; i < tv.Count; i++) if (per[tv[i - 1]][1] >= per[tv[i]][0]) crossings++;
            }
            sb.AppendLine("  check: velocity tier crossings = " + crossings +
                          (o.Vel > 0 ? "" : " (velocity off)") + (o.Time > 0 ? "" : " | timing off"));
            return new Result { OutPath = outPath, Report = sb.ToString(), Crossings = crossings, Notes = notes.Count + mel.Count };
        }
    }
}
