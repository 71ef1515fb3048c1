using System.Linq;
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
    }
}
