using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YHMidiHumanizer.Tests
{
    public class HumanizerTests : IDisposable
    {
        readonly string dir = Track.TempDir();

        public void Dispose() { Directory.Delete(dir, true); }

        // Pairs each note-on of one file with the same channel and pitch's note-on of the other, in order.
        static List<Tuple<int[], int[]>> Pair(List<int[]> a, List<int[]> b)
        {
            Assert.Equal(a.Count, b.Count);
            var pairs = new List<Tuple<int[], int[]>>();
            foreach (var g in a.GroupBy(o => o[1] * 128 + o[2]))
            {
                var other = b.Where(o => o[1] * 128 + o[2] == g.Key).ToList();
                Assert.Equal(g.Count(), other.Count);
                pairs.AddRange(g.Zip(other, Tuple.Create));
            }
            return pairs;
        }

        [Fact]
        public void ProcessWritesAHumanizedCopyThatKeepsTheNotesAndTheirTiers()
        {
            string input = Track.Write(dir, "song.mid", Track.File(480, Track.Kit(9, 480), Track.Line(1, 480, 40).Name("Bass")));

            Result r = Humanizer.Process(input, new Options(), MainForm.KitMap());

            string output = Path.Combine(dir, "song_humanized.mid");
            Assert.Equal(output, r.OutPath);
            var pairs = Pair(Track.NoteOns(input), Track.NoteOns(output));
            Assert.Contains(pairs, p => p.Item1[3] != p.Item2[3]);
            // Kit onsets move at most 5 ms: 4.8 ticks at 120 BPM and 480 PPQ.
            Assert.All(pairs.Where(p => p.Item1[1] == 9), p => Assert.InRange(p.Item2[0] - p.Item1[0], -5, 5));
            Assert.Equal(0, r.Crossings);
            Assert.Contains("crossings = 0", r.Report);
            Assert.Contains("kit on ch 10", r.Report);
            Assert.Contains("bass ch2", r.Report);

            byte[] first = File.ReadAllBytes(output);
            Humanizer.Process(input, new Options(), MainForm.KitMap());
            Assert.Equal(first, File.ReadAllBytes(output));
        }

        [Fact]
        public void EveryKitClassOfTheMapIsTreatedAndNamedInTheReport()
        {
            // note -> report name; each class gets its own velocity, so its line names its tier.
            var classes = new[] { Tuple.Create(37, "ghost"), Tuple.Create(39, "clap"), Tuple.Create(45, "tom"), Tuple.Create(49, "crash"),
                Tuple.Create(51, "chime"), Tuple.Create(54, "tamb"), Tuple.Create(36, "kick"), Tuple.Create(42, "hat") };
            Track kit = new Track();
            for (int i = 0; i < classes.Length; i++)
                for (int k = 0; k < 8; k++) kit.Note(k * 960 + i * 60, 9, classes[i].Item1, 40 + i * 10);
            string input = Track.Write(dir, "kit.mid", Track.File(480, kit.Note(0, 9, 80, 64)));

            Result r = Humanizer.Process(input, new Options(), MainForm.KitMap());

            for (int i = 0; i < classes.Length; i++)
                Assert.Matches("(?m)^  " + classes[i].Item2 + " +8  tiers " + (40 + i * 10) + " ", r.Report);
            var pairs = Pair(Track.NoteOns(input), Track.NoteOns(r.OutPath));
            Assert.All(classes, c => Assert.Contains(pairs, p => p.Item1[2] == c.Item1 && p.Item1[3] != p.Item2[3]));
            Assert.Contains("untouched (not in kit map): note 80 x1", r.Report);
            Assert.Contains(pairs, p => p.Item1[2] == 80 && p.Item1[3] == p.Item2[3]);
        }

        [Fact]
        public void AmountsAtZeroLeaveEveryNoteWhereItWas()
        {
            string input = Track.Write(dir, "still.mid", Track.File(480, Track.Kit(9, 480), Track.Line(1, 480, 60)));

            Result r = Humanizer.Process(input, new Options { Vel = 0, Time = 0 }, MainForm.KitMap());

            Assert.All(Pair(Track.NoteOns(input), Track.NoteOns(r.OutPath)), p => Assert.Equal(p.Item1, p.Item2));
            Assert.Contains("(velocity off) | timing off", r.Report);
        }

        [Fact]
        public void BadInputsAndSettingsFailWithTheirReason()
        {
            string text = Track.Write(dir, "notes.txt", new byte[64]);
            byte[] smpte = Track.File(480, Track.Kit(9, 480));
            smpte[12] = 0xE7; smpte[13] = 0x28;
            string melodic = Track.Write(dir, "melodic.mid", Track.File(480, Track.Line(0, 480, 60)));
            string song = Track.Write(dir, "kit.mid", Track.File(480, Track.Kit(9, 480)));

            Assert.Equal("not a Standard MIDI file", Assert.Throws<Exception>(() => Humanizer.Process(text, new Options(), MainForm.KitMap())).Message);
            Assert.Contains("SMPTE", Assert.Throws<Exception>(() => Humanizer.Process(Track.Write(dir, "smpte.mid", smpte), new Options(), MainForm.KitMap())).Message);
            Assert.Equal("no kit found - pick its channel under Channel",
                Assert.Throws<Exception>(() => Humanizer.Process(melodic, new Options { Parts = 1 }, MainForm.KitMap())).Message);
            Assert.Contains("overwrite the input", Assert.Throws<Exception>(() => Humanizer.Process(song, new Options { Suffix = "" }, MainForm.KitMap())).Message);
        }

        [Fact]
        public void ALowResolutionIsRescaledToAtLeast480()
        {
            string input = Track.Write(dir, "coarse.mid", Track.File(96, Track.Kit(9, 96)));

            Result r = Humanizer.Process(input, new Options(), MainForm.KitMap());

            Assert.Contains("PPQ 480 (rescaled x5)", r.Report);
            byte[] f = File.ReadAllBytes(r.OutPath);
            Assert.Equal(480, (f[12] << 8) | f[13]);
            Assert.All(Pair(Track.NoteOns(input), Track.NoteOns(r.OutPath)), p => Assert.InRange(p.Item2[0] - p.Item1[0] * 5, -5, 5));
        }

        [Fact]
        public void AKitOffChannel10IsFoundByItsNotes()
        {
            string input = Track.Write(dir, "ch3.mid", Track.File(480, Track.Kit(2, 480), Track.Line(0, 480, 60)));

            Result r = Humanizer.Process(input, new Options(), MainForm.KitMap());

            Assert.Contains("kit on ch 3 (auto)", r.Report);
            Assert.Contains("hat", r.Report);
        }

        [Fact]
        public void APartsRoleComesFromItsTrackNameElseItsProgram()
        {
            Track piano = Track.Line(2, 480, 60).Add(0, 0xC2, 0);
            string input = Track.Write(dir, "parts.mid", Track.File(480, Track.Line(1, 480, 60).Name("Rhythm Gtr"), piano));

            Result r = Humanizer.Process(input, new Options(), MainForm.KitMap());

            Assert.Contains("guitar ch2", r.Report);
            Assert.Contains("keys ch3", r.Report);
            Assert.Contains("no kit", r.Report);
        }
    }
}
