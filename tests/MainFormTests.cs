using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace YHMidiHumanizer.Tests
{
    public class MainFormTests
    {
        public MainFormTests()
        {
            Theme.Init();
            Assets.Load();
        }

        [Fact]
        public void TheWindowOpensWithItsViews()
        {
            using (MainForm f = new MainForm(new string[0]))
            {
                f.Show();
                Application.DoEvents();

                Assert.Equal("Midi Humanizer", f.Text);
                Assert.Equal(new[] { "VELOCITY", "TIMING" }, f.Controls.OfType<Knob>().Select(k => k.Caption));
                Assert.All(f.Controls.OfType<Knob>(), k => Assert.Equal(100, k.Value));
                Assert.Single(f.Controls.OfType<QueueView>());
                Assert.Single(f.Controls.OfType<ReportView>());
                Assert.Single(f.Controls.OfType<LedProgress>());
                Assert.Equal("HUMANIZE", f.Humanize.Text);
                Assert.Equal(18, f.Channel.Items.Count);
                Assert.Equal(3, f.Parts.Items.Count);
                Assert.All(f.Controls.Cast<Control>(), c => Assert.True(c.Width > 0 && c.Height > 0));
            }
        }

        [Fact]
        public void FilesFromTheCommandLineAreQueuedThenRemovedOrCleared()
        {
            using (MainForm f = new MainForm(new[] { "a.mid", "b.mid", "c.mid" }))
            {
                Assert.Equal(new[] { "a.mid", "b.mid", "c.mid" }, f.Queue.Items.Select(i => i.Name));
                Assert.Equal(Path.GetFullPath("a.mid"), f.Queue.Items[0].Path);

                MethodInfo keyDown = typeof(QueueView).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
                f.Queue.Items[1].Selected = true;
                keyDown.Invoke(f.Queue, new object[] { new KeyEventArgs(Keys.Delete) });
                Assert.Equal(new[] { "a.mid", "c.mid" }, f.Queue.Items.Select(i => i.Name));

                // The last row, once removed, leaves the shift anchor past the end: a shift-click
                // on the first row then selects that row alone. Mono keeps the keys held in its
                // X11 driver, so Shift is held there.
                keyDown.Invoke(f.Queue, new object[] { new KeyEventArgs(Keys.Down) });
                keyDown.Invoke(f.Queue, new object[] { new KeyEventArgs(Keys.Down) });
                keyDown.Invoke(f.Queue, new object[] { new KeyEventArgs(Keys.Delete) });
                object keyboard = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                byte[] held = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(keyboard);
                held[(int)Keys.ShiftKey] = 0x80;
                try
                {
                    typeof(QueueView).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(f.Queue, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 1, 0) });
                }
                finally { held[(int)Keys.ShiftKey] = 0; }
                Assert.True(f.Queue.Items.Single(i => i.Name == "a.mid").Selected);

                ((EventHandler)typeof(QueueView).GetField("ClearRequested", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f.Queue))(f.Queue, EventArgs.Empty);
                Assert.Empty(f.Queue.Items);
            }
        }

        [Fact]
        public void RevealHandsTheFilesFolderToTheDesktopOpener()
        {
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            string folder = Path.GetFullPath(Path.GetTempPath()).TrimEnd('/');

            using (Process p = Theme.Reveal(Path.Combine(folder, "song.mid")))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                Assert.Equal("\"" + folder + "\"", p.StartInfo.Arguments);
            }
        }

        // Presses HUMANIZE (twice: the second press falls while the run goes) and pumps the window's
        // messages until the LEDs show every file done.
        static void Humanize(MainForm f)
        {
            f.Humanize.PerformClick();
            f.Humanize.PerformClick();
            for (int t = 0; t < 1000 && f.Leds.Value < 1; t++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents();
        }

        [Fact]
        public void HumanizeRunsEachQueuedFileAndReportsIt()
        {
            string dir = Track.TempDir();
            string song = Track.Write(dir, "song.mid", Track.File(480, Track.Kit(9, 480), Track.Line(1, 480, 40)));
            string junk = Track.Write(dir, "junk.mid", new byte[40]);
            using (MainForm f = new MainForm(new[] { song, junk }))
            {
                f.Show();
                Humanize(f);

                FileItem done = f.Queue.Items[0], failed = f.Queue.Items[1];
                Assert.Equal(QueueView.Done, done.State);
                Assert.Equal(Path.Combine(dir, "song_humanized.mid"), done.OutPath);
                Assert.True(File.Exists(done.OutPath));
                Assert.Contains("song_humanized.mid", done.Detail);
                Assert.Equal(QueueView.Failed, failed.State);
                Assert.Equal("not a Standard MIDI file", failed.Detail);
                string report = f.Report.AllText();
                Assert.Single(report.Split('\n'), l => l.StartsWith("song.mid  ->  song_humanized.mid"));
                Assert.Contains("kit on ch 10", report);
                Assert.Contains("junk.mid" + Environment.NewLine + "  FAILED: not a Standard MIDI file", report);
                Assert.Equal(1f, f.Leds.Value);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TheWindowsSettingsReachTheEngine()
        {
            string dir = Track.TempDir();
            string song = Track.Write(dir, "song.mid", Track.File(480, Track.Kit(9, 480), Track.Line(1, 480, 40)));
            string melodic = Track.Write(dir, "melodic.mid", Track.File(480, Track.Line(1, 480, 60)));
            using (MainForm f = new MainForm(new[] { song, melodic }))
            {
                f.Show();
                f.Velocity.Value = 0;
                f.Parts.SelectedIndex = 1;             // Kit only
                Humanize(f);

                Assert.Contains("(velocity off)", f.Report.AllText());
                Assert.DoesNotContain("bass ch2", f.Report.AllText());
                Assert.Equal(QueueView.Failed, f.Queue.Items[1].State);
                Assert.Equal("no kit found - pick its channel under Channel", f.Queue.Items[1].Detail);

                f.Report.Clear();
                f.Queue.Items.RemoveAt(1);
                f.Channel.SelectedIndex = 1;           // None
                f.Parts.SelectedIndex = 0;
                f.Timing.Value = 0;
                Humanize(f);

                Assert.Contains("no kit", f.Report.AllText());
                Assert.Contains("bass ch2", f.Report.AllText());
                Assert.Contains("timing off", f.Report.AllText());
            }
            Directory.Delete(dir, true);
        }
    }
}
