/*
 * A rotary knob control that holds an integer value clamped to Minimum..Maximum. The value changes
 * through vertical mouse drag, the wheel, arrow, Home and End keys, or a double-click, and
 * ValueChanged is raised on every real change. What is drawn follows a separate float that a 15 ms
 * timer eases toward the committed value, except while dragging or before the handle exists, when
 * it jumps straight there. OnPaint stacks a caption band, a 270-degree ring with ticks, spectrum
 * fill, default marker and cap, and a value plate at the bottom. The scaled cap image is cached
 * per pixel size and released in Dispose.
 */
namespace YHMidiHumanizer;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Rotary encoder. Drag up/down to change, shift for fine, wheel/arrow keys step, double-click restores the default, Home/End jump to the ends.</summary>
internal class Knob : Painted {
    public event EventHandler ValueChanged;
    public string Caption;
    public int Minimum, Maximum = 300, Default = 100, Step = 5;
    /// <summary>
    /// shown is the eased display value and val the committed one; both start at 100, matching
    /// Default, so the first paint has nothing to animate.
    /// </summary>
    private float shown = 100;
    private int val = 100;
    private bool drag, hover;
    /// <summary>
    /// The pointer row and value at mouse-down; each move is measured from these rather than from
    /// the previous move, so rounding never accumulates over a drag.
    /// </summary>
    private int dragY, dragVal;
    private readonly Timer anim;
    /// <summary>
    /// cap is the knob image scaled for the current cap diameter, and capSize is the pixel size it
    /// was built at.
    /// </summary>
    private Bitmap cap; private int capSize;

    public Knob(string caption) {
        Caption = caption; TabStop = true; Cursor = Cursors.SizeNS;
        Font = Theme.Ui;
        anim = new Timer { Interval = 15 };
        // Each tick closes a quarter of the remaining gap, e.g. from 100 toward 200 it shows 125,
        // then 143.75, and so on, then snaps exactly once within 0.8 and stops the timer.
        anim.Tick += (s, e) => { float d = val - shown; if (Math.Abs(d) < 0.8f) { shown = val; anim.Stop(); } else shown += d * 0.25f; Invalidate(); };
    }
    public int Value {
        get => val;
        set {
            // Clamping happens before the equality check, so setting an out-of-range value that
            // clamps to the current one raises no event.
            int v = Math.Max(Minimum, Math.Min(Maximum, value)); if (v == val) return;
            val = v;
            // While dragging, the display follows directly so the pointer tracks the mouse without
            // lag; with no handle, the timer cannot usefully run, so the value is just adopted.
            if (drag || !IsHandleCreated) { shown = v; Invalidate(); } else anim.Start();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && Enabled) { Focus(); drag = true; Capture = true; dragY = e.Y; dragVal = val; Invalidate(); }
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (!drag) return;
        // Shift is a real brake: 4× less movement per pixel (220px of travel normally for the full range)
        float fine = (ModifierKeys & Keys.Shift) != 0 ? 4f : 1f;
        float travel = 220f * Theme.Scale * fine;
        // Example with range 0..300, scale 1 and no Shift: travel is 220, so moving up 22 px adds
        // 22*300/220 = 30; with Shift, travel is 880 and the same 30 takes 88 px.
        int raw = dragVal + (int)Math.Round((dragY - e.Y) * (Maximum - Minimum) / travel);
        // The grid is multiples of Step counted from zero, e.g. raw 103 gives 20.6, rounded to 21,
        // giving 105; the Value setter then clamps.
        Value = (int)Math.Round((float)raw / Step) * Step;          // snap to the step grid
    }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); drag = false; Capture = false; Invalidate(); }
    protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); if (Enabled) Value = Default; }
    /// <summary>
    /// One Step per wheel event, whatever the size of the delta.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); if (Enabled) Value = val + Math.Sign(e.Delta) * Step; }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void Dispose(bool disposing) { if (disposing) { anim.Dispose(); cap?.Dispose(); } base.Dispose(disposing); }
    protected override bool IsInputKey(Keys k) {
        // Claiming these keys makes them reach OnKeyDown instead of being used for focus
        // navigation.
        switch (k) { case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End: return true; }
        return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) Value = val - Step;
        else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) Value = val + Step;
        else if (e.KeyCode == Keys.Home) Value = Minimum;
        else if (e.KeyCode == Keys.End) Value = Maximum;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        PaintParent(g);
        // Below 40x60 pixels only the parent background is drawn.
        if (Width < 40 || Height < 60) return;
        Theme.Prep(g);
        float s = Sc(g);
        float capH = 20f * s;
        float numH = 28f * s;      // value band height (DPI-scaled)
        float pad = 8f * s;

        // caption: letter-spaced, centred in its band
        float capAsc = Theme.CapHeight(g, Theme.Section);
        float tr = 2.4f * s;
        float capw = Theme.SpacedWidth(g, Caption, Theme.Section, tr);
        Theme.DrawSpaced(g, Caption, Theme.Section, Enabled ? Theme.Text : Theme.Muted, (Width - capw) / 2f, capH / 2f - capAsc / 2f, tr);

        // ring block fills between caption band and value band
        float ringH = Math.Min(Width, Height - capH - numH - 2f * pad);
        float R = ringH / 2f - 12f * s;       // ring radius
        float cx = Width / 2f;
        float cy = capH + pad + ringH / 2f;
        // Derived from shown, not val, so the fill and pointer animate.
        float t = (shown - Minimum) / (Maximum - Minimum);

        float thick = 4.4f * s;   // ring stroke
        // GDI+ measures angles clockwise from three o'clock, so the arc starts lower-left, ends
        // lower-right, and leaves a 90-degree gap at the bottom.
        const float start = 135f, sweep = 270f;
        // Inset by half the stroke so the ring's outer edge lies at radius R.
        RectangleF rect = new RectangleF(cx - (R - thick / 2f), cy - (R - thick / 2f), (R - thick / 2f) * 2, (R - thick / 2f) * 2);

        // tick arc just outside the ring
        using (Pen tkp = new Pen(Color.FromArgb(120, 214, 209, 200), 1.1f * s)) {
            // 25 ticks 11.25 degrees apart; indices 0, 6, 12, 18 and 24 are longer, marking the
            // ends and quarter points.
            for (int i = 0; i <= 24; i++) {
                double ta = (start + sweep * i / 24.0) * Math.PI / 180;
                float r0 = (R + 3f * s), r1 = (R + (i % 6 == 0 ? 8f : 5.5f) * s);
                g.DrawLine(tkp, cx + (float)(Math.Cos(ta) * r0), cy + (float)(Math.Sin(ta) * r0),
                    cx + (float)(Math.Cos(ta) * r1), cy + (float)(Math.Sin(ta) * r1));
            }
        }

        // groove (empty ring): dark track
        using (Pen gp = new Pen(Color.FromArgb(235, 6, 6, 8), thick + 2f * s))
            g.DrawArc(gp, rect, start, sweep);
        // fill — drawn in short segments along the spectrum, each with a soft glow
        if (t > 0.002f) {
            // The segment count scales with the fill, e.g. t = 0.5 gives 45, with a minimum of 2.
            // Each segment samples Spectrum at its midpoint within the whole range, so a colour
            // stays tied to its position. The extra 0.6 degrees overlaps neighbours to hide seams.
            int segs = Math.Max(2, (int)(90 * t));
            float segSweep = sweep * t / segs;
            for (int i = 0; i < segs; i++) {
                float f = (i + 0.5f) / segs * t;
                Color sc = Enabled ? Theme.Spectrum(f) : Theme.Dim;
                using (Pen glow = new Pen(Color.FromArgb(Enabled ? 40 : 0, sc), thick + 6f * s))
                    g.DrawArc(glow, rect, start + i * segSweep, segSweep + 0.6f);
                using (Pen pn = new Pen(sc, thick))
                    g.DrawArc(pn, rect, start + i * segSweep, segSweep + 0.6f);
            }
        }

        // default-position marker outside the track
        {
            // The marker angle comes from Default, not shown, so it stays fixed while the value
            // moves.
            double dA = (start + sweep * (Default - Minimum) / (Maximum - Minimum)) * Math.PI / 180;
            using (SolidBrush db = new SolidBrush(Theme.Text))
                g.FillEllipse(db, cx + (float)(Math.Cos(dA) * (R + 11f * s)) - 1.6f * s,
                    cy + (float)(Math.Sin(dA) * (R + 11f * s)) - 1.6f * s, 3.2f * s, 3.2f * s);
        }

        // pot cap
        float capR = R - thick - 6f * s;
        // pedestal shadow under the cap so it seats in the deck instead of floating
        using (GraphicsPath p = new GraphicsPath()) {
            // The shadow ellipse is 10% wider than the cap, and its centre sits about 0.08 cap
            // radius plus 6 scaled pixels below the cap centre.
            p.AddEllipse(cx - capR * 1.10f, cy - capR * 1.02f + 6f * s, capR * 2.2f, capR * 2.2f);
            using (PathGradientBrush pg = new PathGradientBrush(p) { CenterColor = Color.FromArgb(210, 0, 0, 0), SurroundColors = new Color[] { Color.FromArgb(0, 0, 0, 0) } })
                g.FillPath(pg, p);
        }
        if (Assets.Knob != null) {
            int px = (int)Math.Ceiling(capR * 2);
            // The image is rebuilt only when the pixel size changes, and the old one is disposed
            // first.
            if (cap == null || capSize != px) { cap?.Dispose(); cap = Skin.Variant(Assets.Knob, px, px, 1f, 1f); capSize = px; }
            g.DrawImage(cap, cx - capR, cy - capR, capR * 2, capR * 2);
        } else {
            using (SolidBrush b0 = new SolidBrush(Theme.Panel2)) g.FillEllipse(b0, cx - capR, cy - capR, capR * 2, capR * 2);
        }
        if (hover || drag)
            using (SolidBrush hb = new SolidBrush(Color.FromArgb(16, 255, 255, 255)))
                g.FillEllipse(hb, cx - capR, cy - capR, capR * 2, capR * 2);

        // pointer
        double a = (start + sweep * t) * Math.PI / 180;
        // The pointer runs from 12% to 78% of the cap radius; its shadow copy is offset right and
        // down by a scaled 0.8 and 1.2.
        float r0i = capR * 0.12f, r1i = capR * 0.78f;
        float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
        using (Pen shad = new Pen(Color.FromArgb(150, 0, 0, 0), 3.4f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(shad, cx + cos * r0i + 0.8f * s, cy + sin * r0i + 1.2f * s, cx + cos * r1i + 0.8f * s, cy + sin * r1i + 1.2f * s);
        using (Pen pp = new Pen(Enabled ? Theme.Text : Theme.Muted, 2.4f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(pp, cx + cos * r0i, cy + sin * r0i, cx + cos * r1i, cy + sin * r1i);
        if (!Enabled)
            using (SolidBrush ob = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                g.FillEllipse(ob, cx - capR, cy - capR, capR * 2, capR * 2);
        if (Focused)
            using (Pen fp = new Pen(Color.FromArgb(130, Theme.Accent), 1.2f * s))
                g.DrawEllipse(fp, cx - (R + 13f * s), cy - (R + 13f * s), (R + 13f * s) * 2, (R + 13f * s) * 2);

        // inset value plate in its own band below the ring
        string txt = val == 0 ? "OFF" : val + "%";
        float plw = Math.Min(Width - 4f * s, 82f * s);
        // The plate sits flush with the bottom and is at most 82 scaled pixels wide. Its text uses
        // val, so it updates at once (showing OFF for zero) while the ring still eases.
        RectangleF plate = new RectangleF(cx - plw / 2f, Height - numH - 1f, plw, numH);
        Skin.Recess(g, plate, s, false, false);
        TextRenderer.DrawText(g, txt, Theme.Num, Rectangle.Round(plate),
            !Enabled ? Theme.Muted : (val == 0 ? Theme.Dim : Theme.Text),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}
