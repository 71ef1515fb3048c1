using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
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

                f.Queue.Items[1].Selected = true;
                typeof(QueueView).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f.Queue, new object[] { new KeyEventArgs(Keys.Delete) });
                Assert.Equal(new[] { "a.mid", "c.mid" }, f.Queue.Items.Select(i => i.Name));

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
    }
}
