/*
 * Builds small format-1 Standard MIDI files in memory and parses their note-ons back out. A Track
 * collects events as absolute ticks with raw bytes. Bytes turns them into one MTrk chunk, and File
 * puts an MThd header in front of the chunks. Kit and Line build fixed test patterns, and Write
 * and TempDir put the files in a fresh temporary folder. NoteOns reads a file back by walking each
 * chunk's delta times and status bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace YHMidiHumanizer.Tests
{
    // Writes the small Standard MIDI files the tests feed the engine, and reads back the note-ons.
    internal class Track
    {
        readonly List<Tuple<long, byte[]>> events = new List<Tuple<long, byte[]>>();

        public Track Add(long tick, params byte[] data) { events.Add(Tuple.Create(tick, data)); return this; }

        public Track Name(string name)
        {
            byte[] b = Encoding.ASCII.GetBytes(name);
            return Add(0, new byte[] { 0xFF, 0x03, (byte)b.Length }.Concat(b).ToArray());
        }

        public Track Note(long tick, int ch, int note, int vel, int len = 120)
        {
            Add(tick, (byte)(0x90 | ch), (byte)note, (byte)vel);
            return Add(tick + len, (byte)(0x80 | ch), (byte)note, 0);
        }

        public byte[] Bytes()
        {
            MemoryStream ms = new MemoryStream();
            long prev = 0;
            // LINQ's OrderBy is stable, so events on the same tick keep the order in which they
            // were added.
            foreach (Tuple<long, byte[]> e in events.OrderBy(e => e.Item1))
            {
                long d = e.Item1 - prev;
                prev = e.Item1;
                // Builds the variable-length delta from the low 7 bits upward, with a continuation
                // bit on every earlier byte. For example, 200 gives 0x81 0x48, which is 1*128 +
                // 72.
                List<byte> vlq = new List<byte> { (byte)(d & 0x7F) };
                while ((d >>= 7) > 0) vlq.Insert(0, (byte)(0x80 | (d & 0x7F)));
                ms.Write(vlq.ToArray(), 0, vlq.Count);
                ms.Write(e.Item2, 0, e.Item2.Length);
            }
            // The end-of-track meta event, placed at delta 0 after the last event.
            ms.Write(new byte[] { 0, 0xFF, 0x2F, 0 }, 0, 4);
            byte[] body = ms.ToArray();
            return Encoding.ASCII.GetBytes("MTrk").Concat(BE(body.Length, 4)).Concat(body).ToArray();
        }

        static byte[] BE(long v, int n)
        {
            byte[] b = new byte[n];
            for (int i = 0; i < n; i++) b[i] = (byte)(v >> (8 * (n - 1 - i)));
            return b;
        }

        public static byte[] File(int division, params Track[] tracks)
        {
            // The header length is 6, the format is 1, then come the track count and the ticks per
            // quarter note.
            byte[] hdr = Encoding.ASCII.GetBytes("MThd").Concat(BE(6, 4)).Concat(BE(1, 2)).Concat(BE(tracks.Length, 2)).Concat(BE(division, 2)).ToArray();
            return tracks.Aggregate(hdr, (a, t) => a.Concat(t.Bytes()).ToArray());
        }

        // Four bars of 4/4 at the given division: kick on 1 and 3, snare on 2 and 4, eighth hats in
        // two tiers, all on channel ch.
        public static Track Kit(int ch, int division)
        {
            Track t = new Track();
            for (int bar = 0; bar < 4; bar++)
                for (int k = 0; k < 8; k++)
                {
                    // Eighth-note grid. At division 480, bar 1 and k = 3 gives 1920 + 720 = 2640.
                    long tick = bar * 4L * division + k * division / 2;
                    t.Note(tick, ch, 42, k % 2 == 0 ? 90 : 60, division / 4);
                    if (k == 0 || k == 4) t.Note(tick, ch, 36, 110, division / 4);
                    if (k == 2 || k == 6) t.Note(tick, ch, 38, 100, division / 4);
                }
            return t;
        }

        // Quarter notes on channel ch, alternating two velocities.
        public static Track Line(int ch, int division, int note)
        {
            Track t = new Track();
            // The pitch cycles through note, note+2 and note+4, and velocity alternates between 96
            // and 72 by parity. Each note lasts half a beat.
            for (int i = 0; i < 16; i++) t.Note(i * (long)division, ch, note + (i % 3) * 2, i % 2 == 0 ? 96 : 72, division / 2);
            return t;
        }

        // The note-ons of a file: {tick, channel, note, velocity}, tracks merged, in tick order.
        public static List<int[]> NoteOns(string path)
        {
            byte[] f = System.IO.File.ReadAllBytes(path);
            List<int[]> ons = new List<int[]>();
            // Skips the header chunk, which is 8 bytes of tag and length plus the length value in
            // f[7].
            int p = 8 + f[7];
            while (p + 8 <= f.Length)
            {
                int len = (f[p + 4] << 24) | (f[p + 5] << 16) | (f[p + 6] << 8) | f[p + 7], end = p + 8 + len;
                long tick = 0;
                for (int q = p + 8; q < end;)
                {
                    long d = 0; byte x;
                    // Decodes the variable-length delta, reading 7 bits per byte while the top bit
                    // is set.
                    do { x = f[q++]; d = (d << 7) | (x & 0x7F); } while ((x & 0x80) != 0);
                    tick += d;
                    byte s = f[q];
                    // A meta event is skipped whole, reading its length as the single byte after
                    // the type.
                    if (s == 0xFF) { int l = f[q + 2]; q += 3 + l; continue; }
                    // Program change and channel pressure carry one data byte, and the other
                    // channel messages carry two.
                    int n = (s & 0xF0) == 0xC0 || (s & 0xF0) == 0xD0 ? 2 : 3;
                    // A note-on with velocity 0 acts as a note-off, so it is left out.
                    if ((s & 0xF0) == 0x90 && f[q + 2] > 0) ons.Add(new[] { (int)tick, s & 0x0F, f[q + 1], f[q + 2] });
                    q += n;
                }
                p = end;
            }
            // Sorted by tick, then channel, then note, so that results from different tracks
            // compare deterministically.
            return ons.OrderBy(o => o[0]).ThenBy(o => o[1]).ThenBy(o => o[2]).ToList();
        }

        public static string Write(string dir, string name, byte[] data)
        {
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllBytes(path, data);
            return path;
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets its own new
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "yhmh-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
