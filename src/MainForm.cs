using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace YHMidiHumanizer
{
    // One row of the queue.
    internal class FileItem
    {
        public string Path, Name, OutPath, Detail;
        public int State;            // QueueView.Working, Done or Failed; anything else is Queued
        public bool Selected;

        public FileItem(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            Name = System.IO.Path.GetFileName(path);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────────────────────
    //  MainForm — the queue on top, the knobs and choices in the middle, the report below.
    // ─────────────────────────────────────────────────────────────────────────────────────────────
    internal class MainForm : Form
    {
        internal readonly QueueView Queue = new QueueView();
        internal readonly Knob Velocity = new Knob("VELOCITY"), Timing = new Knob("TIMING");
        internal readonly ComboBox Channel = new ComboBox(), Parts = new ComboBox();
        internal readonly Button Humanize = new Button();
        internal readonly LedProgress Leds = new LedProgress();
        internal readonly ReportView Report = new ReportView();
        bool running;

        public MainForm(string[] args)
        {
            Text = "Midi Humanizer";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(16, 16, 19);
            ForeColor = Theme.Text;
            Font = Theme.Ui;
            ClientSize = new Size((int)(720 * Theme.Scale), (int)(640 * Theme.Scale));
            MinimumSize = new Size((int)(560 * Theme.Scale), (int)(520 * Theme.Scale));
            DoubleBuffered = true;

            Channel.Items.Add("Auto");
            Channel.Items.Add("None");
            for (int c = 1; c <= 16; c++) Channel.Items.Add(c.ToString());
            Parts.Items.AddRange(new object[] { "Kit and parts", "Kit only", "Parts only" });
            foreach (ComboBox cb in new[] { Channel, Parts })
            {
                cb.DropDownStyle = ComboBoxStyle.DropDownList;
                cb.FlatStyle = FlatStyle.Flat;
                cb.BackColor = Theme.Panel2;
                cb.ForeColor = Theme.Text;
                cb.SelectedIndex = 0;
            }
            Humanize.Text = "HUMANIZE";
            Humanize.FlatStyle = FlatStyle.Flat;
            Humanize.FlatAppearance.BorderColor = Theme.Accent;
            Humanize.BackColor = Theme.Accent;
            Humanize.ForeColor = Color.FromArgb(24, 18, 8);
            Humanize.Font = Theme.UiBold;
            Humanize.Cursor = Cursors.Hand;

            Controls.AddRange(new Control[] { Queue, Velocity, Timing, Channel, Parts, Humanize, Leds, Report });

            Queue.AddRequested += delegate { Browse(); };
            Queue.RemoveRequested += delegate { Queue.Items.RemoveAll(it => it.Selected); Queue.Changed(); };
            Queue.ClearRequested += delegate { Queue.Items.Clear(); Queue.Changed(); };
            foreach (Control c in new Control[] { this, Queue })
            {
                c.AllowDrop = true;
                c.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                c.DragDrop += (s, e) => AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));
            }
            Humanize.Click += delegate { Run(); };
            AddFiles(args);
        }

        // Runs every queued file through the engine with the window's settings, one after another
        // off the UI thread; each outcome is shown on the UI thread as it comes.
        void Run()
        {
            if (running) return;
            running = true;
            Options o = new Options();
            o.Vel = Velocity.Value / 100.0;
            o.Time = Timing.Value / 100.0;
            o.Channel = Channel.SelectedIndex == 0 ? -1 : Channel.SelectedIndex == 1 ? -2 : Channel.SelectedIndex - 2;
            o.Parts = Parts.SelectedIndex;
            int[] map = KitMap();
            FileItem[] items = Queue.Items.ToArray();
            Leds.Value = 0;
            ThreadPool.QueueUserWorkItem(delegate
            {
                for (int i = 0; i < items.Length; i++)
                {
                    FileItem it = items[i];
                    BeginInvoke((MethodInvoker)delegate { it.State = QueueView.Working; it.Detail = null; Queue.Changed(); });
                    Result r = null;
                    string err = null;
                    try { r = Humanizer.Process(it.Path, o, map); }
                    catch (Exception ex) { err = ex.Message; }
                    float done = (i + 1f) / items.Length;
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (err == null)
                        {
                            it.State = QueueView.Done; it.OutPath = r.OutPath; it.Detail = "→ " + Path.GetFileName(r.OutPath);
                            Report.AddReport(r.Report);
                        }
                        else
                        {
                            it.State = QueueView.Failed; it.OutPath = null; it.Detail = err;
                            Report.AddFailure(it.Name, err);
                        }
                        Leds.Value = done;
                        Queue.Changed();
                    });
                }
                BeginInvoke((MethodInvoker)delegate { running = false; });
            });
        }

        void AddFiles(string[] paths)
        {
            foreach (string p in paths) Queue.Items.Add(new FileItem(p));
            Queue.Changed();
        }

        void Browse()
        {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "MIDI files (*.mid;*.midi)|*.mid;*.midi", Multiselect = true })
                if (d.ShowDialog(this) == DialogResult.OK) AddFiles(d.FileNames);
        }

        // The General MIDI drum notes by class; every other note is 0, left alone.
        internal static int[] KitMap()
        {
            int[] map = new int[128];
            foreach (int n in new[] { 35, 36 }) map[n] = DrumClass.Kick;
            map[37] = DrumClass.Ghost;               // side stick
            foreach (int n in new[] { 38, 40 }) map[n] = DrumClass.Snare;
            map[39] = DrumClass.Clap;
            foreach (int n in new[] { 41, 43, 45, 47, 48, 50 }) map[n] = DrumClass.Tom;
            foreach (int n in new[] { 42, 44, 46 }) map[n] = DrumClass.Hat;
            foreach (int n in new[] { 49, 52, 55, 57 }) map[n] = DrumClass.Crash;
            foreach (int n in new[] { 51, 53, 59 }) map[n] = DrumClass.Chime;
            map[54] = DrumClass.Tamb;
            return map;
        }

        // Fixed heights for the knobs, the LEDs and the gaps; the queue and the report share the rest.
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            float s = Theme.Scale;
            int pad = (int)(16 * s), gap = (int)(12 * s), knobW = (int)(150 * s), knobH = (int)(190 * s), ledH = (int)(8 * s);
            int w = ClientSize.Width - 2 * pad;
            int rest = Math.Max(0, ClientSize.Height - 2 * pad - knobH - ledH - 3 * gap);
            int queueH = rest * 9 / 20;
            Queue.SetBounds(pad, pad, w, queueH);
            int y = Queue.Bottom + gap;
            Velocity.SetBounds(pad, y, knobW, knobH);
            Timing.SetBounds(pad + knobW + gap, y, knobW, knobH);
            int x = Timing.Right + 2 * gap, cw = ClientSize.Width - pad - x;
            Channel.SetBounds(x, y + (int)(26 * s), cw, 0);
            Parts.SetBounds(x, y + (int)(82 * s), cw, 0);
            Humanize.SetBounds(x, y + knobH - (int)(46 * s), cw, (int)(44 * s));
            Leds.SetBounds(pad, y + knobH + gap, w, ledH);
            Report.SetBounds(pad, Leds.Bottom + gap, w, ClientSize.Height - pad - Leds.Bottom - gap);
            Invalidate();
        }

        // The panels behind the queue and the report, and the captions over the two choices.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Prep(g);
            float s = Theme.Scale;
            foreach (Control c in new Control[] { Queue, Report })
            {
                using (GraphicsPath p = Theme.Round(RectangleF.Inflate(c.Bounds, 1, 1), 8 * s))
                using (SolidBrush b = new SolidBrush(Theme.Panel2))
                using (Pen pen = new Pen(Theme.Border))
                {
                    g.FillPath(b, p);
                    g.DrawPath(pen, p);
                }
            }
            Theme.DrawSpaced(g, "CHANNEL", Theme.Section, Theme.Label, Channel.Left, Channel.Top - 16 * s, 2.4f * s);
            Theme.DrawSpaced(g, "PARTS", Theme.Section, Theme.Label, Parts.Left, Parts.Top - 16 * s, 2.4f * s);
        }
    }
}
