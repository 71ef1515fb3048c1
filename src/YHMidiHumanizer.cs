/*
 * Holds the data model for a MIDI humanizer and the tools to place notes in musical time. Events
 * grouped into chunks, per-note records, options, and drum and instrument labels sit beside seeded
 * Gaussian and pink noise sources. TempoMap must be filled through Add and then Finish, before
 * lookups or tick and millisecond conversions are used. Meter is built in one step from a list of
 * signatures, and its Locate writes bar, position-in-bar, bar length, beat length and meter fields
 * into a DNote.
 */
using System;
using System.Collections.Generic;

namespace YHMidiHumanizer
{
    // =================================================================================
    // Core model
    // =================================================================================

    class MidiEvent
    {
        public long Tick, NewTick;
        public int Channel = -1;
        public byte[] Data;
        public int Note = -1;
        public int MetaType = -1;
        public byte[] Payload;
        public int Kind;
        public int Off = -1;
        public int Index;
    }

    class Chunk
    {
        public string Id;
        public byte[] Raw;
        public List<MidiEvent> Events;
        public bool Reorder;
    }

    class DNote
    {
        public MidiEvent SourceEvent;
        public int Track, Note, Vel;
        public long Tick;
        public long Pos, Bar, BarLen, Beat;        // Pos = tick inside the bar
        public int Num;                            // beats per bar
        public bool Compound;
        public int ClassId, ChordSize = 1;
        public bool Timed;
        public int Role, StrumIdx = 0, ChordIdx = 0;
        public double Dev;
        public bool Up;
        public double Anchor = 1, LenVar = 1;
        public int Part = -1;
        public int NewVel;
        public double OffMs;
    }

    static class InstrumentPart
    {
        public const int Lead = 0, Bass = 1, Guitar = 2, Piano = 3, Pad = 4;
        public static readonly string[] Names = { "lead", "bass", "guitar", "keys", "pad" };
    }

    class Options
    {
        public List<string> Inputs = new List<string>();
        public int Parts;
        public string OutDir;
        public double Vel = 1.0, Time = 1.0;
        public int Seed = 11;
        public int Channel = -1;
        public string Suffix = "_humanized";
    }

    static class DrumClass
    {
        public const int Misc = 0, Kick = 1, Snare = 2, Tom = 3, Hat = 4, Chime = 5,
            Tamb = 6, Crash = 7, Clap = 8, Ghost = 9;
        public static readonly string[] Names = { "other", "kick", "snare", "tom", "hat", "chime",
            "tamb", "crash", "clap", "ghost" };
    }

    // Small deterministic generator.
    class GaussRandom
    {
        private Random r;
        private bool has;
        private double spare;
        public GaussRandom(int seed) { r = new Random(seed); }
        // Gaussian via Box-Muller. Two values per pair, the second is kept for the next call.
        public double Gauss()
        {
            // Returns the second value of the previous Box-Muller pair, so each pair of uniform
            // draws serves two calls.
            if (has) { has = false; return spare; }
            // NextDouble lies in [0,1), so u1 lies in (0,1] and the logarithm never sees zero.
            double u1 = 1.0 - r.NextDouble(), u2 = r.NextDouble();
            double s = Math.Sqrt(-2.0 * Math.Log(u1));
            spare = s * Math.Sin(2 * Math.PI * u2);
            has = true;
            return s * Math.Cos(2 * Math.PI * u2);
        }
    }

    // Pink noise: a sum of octave-spaced random generators.
    class Pink
    {
        private GaussRandom r;
        private int oct;
        /// <summary>
        /// Counts calls to Next and decides which rows are refreshed.
        /// </summary>
        private long n;
        private double[] rows;
        private double norm;
        public Pink(GaussRandom rng, int octaves)
        {
            r = rng; oct = octaves;
            rows = new double[octaves];
            for (int i = 0; i < oct; i++) rows[i] = r.Gauss();
            // Dividing the sum of oct unit-variance rows by sqrt(oct) keeps the output variance
            // near one.
            norm = Math.Sqrt(oct);
        }
        public double Next()
        {
            n++;
            double s = 0;
            for (int i = 0; i < oct; i++)
            {
                // Row i is redrawn every 2^i calls: row 0 on each call, row 1 on every second
                // call, row 2 on every fourth. With three octaves, call 4 redraws all rows. Slowly
                // changing rows add the low-frequency drift.
                if (n % (1L << i) == 0) rows[i] = r.Gauss();
                s += rows[i];
            }
            return s / norm;
        }
    }

    // =================================================================================
    // Tempo and meter
    // =================================================================================

    class TempoMap
    {
        /// <summary>
        /// Parallel lists: the tick of each tempo change and its microseconds per quarter note.
        /// </summary>
        private List<long> t = new List<long>();
        private List<double> us = new List<double>();
        private int ppq;
        public TempoMap(int ppq) { this.ppq = ppq; }

        /// <summary>
        /// Non-positive tempos are dropped.
        /// </summary>
        public void Add(long tick, int u) { if (u > 0) { t.Add(tick); us.Add(u); } }

        // Sort by tick. If two events share a tick, the last one in the file wins.
        // A tempo at tick 0 is guaranteed.
        public void Finish()
        {
            int n = t.Count;
            long[] tt = t.ToArray(); double[] uu = us.ToArray();
            int[] ix = new int[n];
            for (int i = 0; i < n; i++) ix[i] = i;
            // The index tie-break keeps same-tick entries in file order, so the merge loop below
            // overwrites with the later one.
            Array.Sort(ix, (x, y) => { int c = tt[x].CompareTo(tt[y]); return c != 0 ? c : x.CompareTo(y); });
            t.Clear(); us.Clear();
            foreach (int k in ix)
                if (t.Count > 0 && t[t.Count - 1] == tt[k]) us[us.Count - 1] = uu[k];
                else { t.Add(tt[k]); us.Add(uu[k]); }
            // us[0] is read before the insert, so a missing tick-0 tempo copies the earliest
            // tempo. With no tempos at all it uses 500000 µs, which is 120 BPM.
            if (t.Count == 0 || t[0] > 0) { t.Insert(0, 0); us.Insert(0, n > 0 ? us[0] : 500000); }
        }

        public double UsAt(long tick)
        {
            // Linear scan from the end finds the tempo in effect at the tick. A tick before every
            // entry falls back to the first tempo.
            for (int i = t.Count - 1; i >= 0; i--) if (t[i] <= tick) return us[i];
            return us[0];
        }

        /// <summary>
        /// Only the tempo at the given tick is used, with no integration across changes. At ppq 480
        /// and 500000 µs, 10 ms gives 10*480*1000/500000 = 9.6 ticks.
        /// </summary>
        public double MsToTicks(double ms, long tick) { return ms * ppq * 1000.0 / UsAt(tick); }
        public double TicksToMs(double ticks, long tick) { return ticks * UsAt(tick) / (ppq * 1000.0); }

        public double FirstBpm { get { return 60000000.0 / us[0]; } }
        public int Changes { get { return t.Count - 1; } }
    }

    class Meter
    {
        private List<long> st = new List<long>();       // tick where this signature starts
        private List<int> nu = new List<int>(), de = new List<int>();
        private List<long> before = new List<long>();   // bars before this signature starts
        private int ppq;
        public string First;
        public int Changes;

        public Meter(int ppq, List<long[]> sigs)
        {
            this.ppq = ppq;
            // Each array is read as tick, numerator, denominator.
            sigs.Sort((x, y) => x[0].CompareTo(y[0]));
            foreach (long[] s in sigs)
            {
                if (s[1] <= 0 || s[2] <= 0) continue;
                // A later signature at the same tick replaces the earlier one.
                if (st.Count > 0 && st[st.Count - 1] == s[0]) { nu[nu.Count - 1] = (int)s[1]; de[de.Count - 1] = (int)s[2]; }
                else { st.Add(s[0]); nu.Add((int)s[1]); de.Add((int)s[2]); }
            }
            // Without a signature at tick 0, 4/4 is assumed from the start.
            if (st.Count == 0 || st[0] > 0) { st.Insert(0, 0); nu.Insert(0, 4); de.Insert(0, 4); }
            long b = 0;
            for (int i = 0; i < st.Count; i++)
            {
                before.Add(b);
                // Ceiling division counts a partial bar before a change as a full bar. In 4/4 at
                // ppq 480 (bar 1920), a change at tick 2000 gives (2000+1919)/1920 = 2 bars.
                if (i + 1 < st.Count) { long bl = BarLen(i); b += (st[i + 1] - st[i] + bl - 1) / bl; }
            }
            First = nu[0] + "/" + de[0];
            Changes = st.Count - 1;
        }

        /// <summary>
        /// At ppq 480, 6/8 gives 480*4*6/8 = 1440 ticks. A non-positive result falls back to four
        /// quarters.
        /// </summary>
        private long BarLen(int i) { long l = ppq * 4L * nu[i] / de[i]; return l > 0 ? l : 4L * ppq; }

        public void Locate(long tick, DNote d)
        {
            int i = 0;
            // Picks the last signature starting at or before the tick, or the first one if none
            // does.
            for (int k = st.Count - 1; k >= 0; k--) if (st[k] <= tick) { i = k; break; }
            long bl = BarLen(i);
            long off = tick - st[i];
            d.BarLen = bl;
            d.Bar = before[i] + off / bl;
            d.Pos = off % bl;
            d.Num = nu[i];
            // Covers 6/8, 9/8 and 12/8, but not 3/8.
            d.Compound = de[i] >= 8 && nu[i] > 3 && nu[i] % 3 == 0;
            long ticksPerQ = ppq * 4L / de[i]; if (ticksPerQ <= 0) ticksPerQ = 1;
            // A compound beat spans three denominator units. For 6/8 at ppq 480 that is 240*3 =
            // 720 ticks.
            d.Beat = d.Compound ? ticksPerQ * 3 : ticksPerQ;
        }
    }

    class Result
    {
        public string OutPath, Report;
        public int Crossings, Notes;
    }
}
