/*
 * Owner-drawn WinForms controls: a shared scrolling base, a file queue list, a report log and an
 * LED progress row. ScrollView keeps one pixel offset within 0..MaxScroll and derives a thumb
 * rectangle from it. QueueView and ReportView call ThumbDown and ThumbMove first in their mouse
 * handlers and DrawThumb last in OnPaint. Each OnPaint refreshes scaleFactor from Sc(g), and later
 * mouse handling sizes rows and the thumb strip with that last painted scale. QueueView only
 * changes Selected flags and raises events for add, remove and clear, leaving edits of Items to
 * whoever handles them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using F = System.Windows.Forms.TextFormatFlags;

namespace YHMidiHumanizer {

  // The shared bit: one scroll offset, a thumb, and a drag on that thumb. Queue and
  // Report scroll in their own pixel grid, but the thumb and its maths are identical,
  // so it lives here once.
  internal abstract class ScrollView : Painted {
    /// <summary>
    /// Pixel distance the content is scrolled up past the control's top edge; every change is
    /// followed by ClampScroll.
    /// </summary>
    protected int scroll;
    /// <summary>
    /// Set from ThumbDown until mouse up; while set, ThumbMove reports the move as handled so the
    /// subclass skips its own hover logic.
    /// </summary>
    bool dragThumb;
    /// <summary>
    /// Distance from the thumb's top to the grab point, so the thumb does not jump under the cursor
    /// when a drag starts.
    /// </summary>
    int dragOff;

    protected abstract int ContentH { get; }
    /// <summary>
    /// Stays 1 until the first paint, then holds whatever Sc(g) returned last.
    /// </summary>
    protected float scaleFactor = 1;

    /// <summary>
    /// Example: ContentH 800 and Height 200 give 600; content no taller than the control gives 0.
    /// </summary>
    protected int MaxScroll { get { return Math.Max(0, ContentH - Height); } }

    /// <summary>
    /// The upper bound is applied before the lower one, so when MaxScroll is 0 the result is 0.
    /// </summary>
    protected void ClampScroll() {
      if (scroll > MaxScroll) scroll = MaxScroll;
      if (scroll < 0) scroll = 0;
    }

    /// <summary>
    /// Empty when all content fits or the control is under 20 px tall. Example: Height 200,
    /// ContentH 800 gives th = 200*200/800 = 50 (at least 28 scaled); with MaxScroll 600 and scroll
    /// 300, ty = 300*150/600 = 75. The long casts keep the products from overflowing int.
    /// </summary>
    protected Rectangle Thumb() {
      if (ContentH <= Height || Height < 20) return Rectangle.Empty;
      int th = Math.Max((int)(28 * scaleFactor), (int)((long)Height * Height / ContentH));
      int ty = MaxScroll == 0 ? 0 : (int)((long)scroll * (Height - th) / MaxScroll);
      return new Rectangle(Width - (int)(7 * scaleFactor), ty, (int)(4 * scaleFactor), th);
    }

    protected bool ThumbDown(MouseEventArgs e) {
      Rectangle t = Thumb();
      // Any press in the right 12 scaled pixels counts, not only on the thumb; a press on the
      // track centres the thumb on the cursor by using half its height as the offset.
      if (t.IsEmpty || e.X < Width - (int)(12 * scaleFactor)) return false;
      dragThumb = true;
      dragOff = t.Contains(e.Location) ? e.Y - t.Y : t.Height / 2;
      // Scrolls at once, so a track click jumps without waiting for a move.
      DragTo(e.Y);
      return true;
    }

    protected bool ThumbMove(MouseEventArgs e) {
      if (!dragThumb) return false;
      DragTo(e.Y);
      return true;
    }

    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      // Repaints so the thumb drops back from the accent colour to the muted one.
      if (dragThumb) { dragThumb = false; Invalidate(); }
    }

    /// <summary>
    /// Inverse of the ty formula in Thumb: the thumb top (y - dragOff) maps from 0..travel onto
    /// 0..MaxScroll. Example: travel 150, MaxScroll 600, thumb top 75 gives scroll 300; a top
    /// outside the track is clamped.
    /// </summary>
    void DragTo(int y) {
      Rectangle t = Thumb();
      int travel = Height - t.Height;
      if (t.IsEmpty || travel <= 0) return;
      scroll = (int)((long)(y - dragOff) * MaxScroll / travel);
      ClampScroll();
      Invalidate();
    }

    protected void DrawThumb(Graphics g) {
      Rectangle t = Thumb();
      if (t.IsEmpty) return;
      using (GraphicsPath p = Theme.Round(t, t.Width / 2f))
      using (SolidBrush b = new SolidBrush(dragThumb ? Theme.Accent : Color.FromArgb(120, Theme.Muted))) g.FillPath(b, p);
    }

    /// <summary>
    /// A resize changes MaxScroll, so the offset is re-clamped, e.g. when the control grows taller
    /// than the content.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); ClampScroll(); }
  }

  // -------------------------------------------------------------------------
  // QueueView - the file list. Pixel scroll with our own thumb.
  // Owner draws every row so the list reads like the rest of the window.
  // -------------------------------------------------------------------------
  internal class QueueView : ScrollView {
    /// <summary>
    /// The view only raises these; the handlers decide what Delete, the menu entries and a click on
    /// the empty list do.
    /// </summary>
    public event EventHandler RemoveRequested;
    public event EventHandler AddRequested;
    public event EventHandler ClearRequested;

    /// <summary>
    /// Compared with FileItem.State; any other value is drawn as queued.
    /// </summary>
    public const int Working = 1, Done = 2, Failed = 3;

    public List<FileItem> Items = new List<FileItem>();

    int RowH { get { return (int)(44 * scaleFactor); } }
    protected override int ContentH { get { return Items.Count * RowH; } }

    /// <summary>
    /// hover is the row under the mouse or -1; anchor is the row shift-click ranges from; spin
    /// counts timer ticks.
    /// </summary>
    int hover = -1, anchor = -1, spin = 0;
    System.Windows.Forms.Timer timer;

    public QueueView() {
      TabStop = true;
      timer = new System.Windows.Forms.Timer();
      timer.Interval = 70;
      // DrawRow starts the arc at spin * 30 degrees, so the spinner turns 30 degrees every 70 ms.
      timer.Tick += delegate { spin = (spin + 1) % 360; Invalidate(); };
    }

    /// <summary>
    /// Runs the timer only while at least one item is Working, then re-clamps scroll for a possibly
    /// shorter list and repaints.
    /// </summary>
    public void Changed() {
      ClampScroll();
      bool working = false;
      foreach (FileItem it in Items) if (it.State == Working) working = true;
      if (working && !timer.Enabled) timer.Start();
      else if (!working && timer.Enabled) timer.Stop();
      Invalidate();
    }

    /// <summary>
    /// Scrolls as little as possible. Example: RowH 44, Height 200, scroll 0, i = 5 gives y = 220,
    /// and 264 &gt; 200, so scroll becomes 64.
    /// </summary>
    public void EnsureVisible(int i) {
      int y = i * RowH;
      if (y < scroll) scroll = y;
      else if (y + RowH > scroll + Height) scroll = y + RowH - Height;
      Changed();
    }

    int IndexAt(int y) {
      if (Items.Count == 0) return -1;
      // y is in control coordinates, so the scroll offset is added before dividing; a point below
      // the last row yields -1.
      int i = (y + scroll) / RowH;
      if (i < 0 || i >= Items.Count) return -1;
      return i;
    }

    /// <summary>
    /// Passing -1 clears every selection.
    /// </summary>
    void SelectOnly(int i) {
      for (int k = 0; k < Items.Count; k++) Items[k].Selected = (k == i);
    }

    protected override void OnMouseWheel(MouseEventArgs e) {
      base.OnMouseWheel(e);
      // One row per wheel event, whatever the size of Delta.
      scroll -= Math.Sign(e.Delta) * RowH;
      ClampScroll();
      Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      // Takes focus so arrow keys, Delete and Ctrl+A reach OnKeyDown after a click.
      Focus();
      if (ThumbDown(e)) return;

      // With an empty list the whole area acts as a button: a left click raises AddRequested and
      // nothing is selected.
      if (Items.Count == 0) {
        if (e.Button == MouseButtons.Left && AddRequested != null) AddRequested(this, EventArgs.Empty);
        return;
      }
      int i = IndexAt(e.Y);
      bool ctrl = (ModifierKeys & Keys.Control) != 0;
      bool shift = (ModifierKeys & Keys.Shift) != 0;

      // A click below the last row clears the selection unless Ctrl is held.
      if (i < 0) { if (!ctrl) SelectOnly(-1); }
      else if (e.Button == MouseButtons.Right) {
        // Right-clicking an already selected row keeps a multi-selection, so the menu acts on all
        // of it.
        if (!Items[i].Selected) { SelectOnly(i); anchor = i; }
      }
      else if (ctrl) { Items[i].Selected = !Items[i].Selected; anchor = i; }
      else if (shift && anchor >= 0 && anchor < Items.Count) {
        // The anchor is range-checked because Items may have shrunk since it was set; the
        // inclusive range replaces the selection and the anchor stays put, so repeated
        // shift-clicks pivot on the same row.
        SelectOnly(-1);
        for (int k = Math.Min(anchor, i); k <= Math.Max(anchor, i); k++) Items[k].Selected = true;
      }
      else { SelectOnly(i); anchor = i; }

      Invalidate();
      // The menu is built after the selection update, so its entries reflect the clicked row.
      if (e.Button == MouseButtons.Right) ShowMenu(e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      if (ThumbMove(e)) return;
      int i = IndexAt(e.Y);
      if (i != hover) { hover = i; Invalidate(); }
      // When empty, the whole empty area is one big button, so the cursor says so.
      Cursor = Items.Count == 0 ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = -1; Invalidate(); }

    /// <summary>
    /// Marks Up and Down as input keys so they reach OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys k) {
      switch (k & Keys.KeyCode) {
        case Keys.Up: case Keys.Down: return true;
      }
      return base.IsInputKey(k);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      if (e.KeyCode == Keys.Delete) { if (RemoveRequested != null) RemoveRequested(this, EventArgs.Empty); }
      else if (e.KeyCode == Keys.A && e.Control) { foreach (FileItem it in Items) it.Selected = true; Invalidate(); }
      else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) {
        if (Items.Count > 0) {
          int cur = -1;
          // Down steps from the last selected row, Up from the first. Example: rows 2 and 4
          // selected, Down selects 5 and Up selects 1; with none selected, both select row 0.
          for (int k = 0; k < Items.Count; k++) if (Items[k].Selected) { cur = k; if (e.KeyCode == Keys.Up) break; }
          int next = e.KeyCode == Keys.Down ? Math.Min(Items.Count - 1, cur + 1) : Math.Max(0, cur < 0 ? 0 : cur - 1);
          SelectOnly(next); anchor = next; EnsureVisible(next);
        }
      }
    }

    /// <summary>
    /// A new menu is built on each open; the first selected item decides the Show entry's label and
    /// target.
    /// </summary>
    void ShowMenu(Point p) {
      ContextMenuStrip m = Theme.Menu(this);
      FileItem first = null;
      foreach (FileItem it in Items) if (it.Selected) { first = it; break; }

      ToolStripItem remove = m.Items.Add("Remove selected");
      remove.Enabled = first != null;
      remove.Click += delegate { if (RemoveRequested != null) RemoveRequested(this, EventArgs.Empty); };

      ToolStripItem show = m.Items.Add(first != null && first.OutPath != null ? "Show humanized file" : "Show in folder");
      show.Enabled = first != null;
      // Reveals the humanized output when OutPath is set, else the source file.
      show.Click += delegate { Theme.Reveal(first.OutPath ?? first.Path); };

      m.Items.Add(new ToolStripSeparator());
      ToolStripItem clear = m.Items.Add("Clear list");
      clear.Enabled = Items.Count > 0;
      clear.Click += delegate { if (ClearRequested != null) ClearRequested(this, EventArgs.Empty); };

      m.Show(this, p);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      // Draws the parent's background first so the rows are painted over it.
      PaintParent(g);
      Theme.Prep(g);
      scaleFactor = Sc(g);

      if (Items.Count == 0) { DrawEmpty(g); return; }

      int rh = RowH;
      // Starts at the first row partly in view and stops once a row begins below the bottom edge.
      for (int i = scroll / rh; i < Items.Count; i++) {
        int y = i * rh - scroll;
        if (y > Height) break;
        // Rows stop 12 scaled pixels short of the right edge, leaving the strip the thumb and
        // ThumbDown use.
        DrawRow(g, Items[i], new Rectangle(0, y, Width - (int)(12 * scaleFactor), rh), i == hover);
      }
      DrawThumb(g);
    }

    void DrawRow(Graphics g, FileItem it, Rectangle r, bool hot) {
      float s = scaleFactor;
      // Selected rows get a tint plus an accent bar on the left; the hover tint applies only to
      // unselected rows.
      if (it.Selected) {
        using (SolidBrush sb = new SolidBrush(Color.FromArgb(36, Theme.Accent))) g.FillRectangle(sb, r);
        using (SolidBrush sb = new SolidBrush(Theme.Accent)) g.FillRectangle(sb, r.Left, r.Top + 6 * s, 3 * s, r.Height - 12 * s);
      }
      else if (hot) { using (SolidBrush sb = new SolidBrush(Color.FromArgb(12, 255, 255, 255))) g.FillRectangle(sb, r); }
      using (Pen p = new Pen(Color.FromArgb(110, Theme.Border))) g.DrawLine(p, r.Left + 14 * s, r.Bottom - 1, r.Right - 6 * s, r.Bottom - 1);

      // The status icon is centred 22 scaled pixels in from the left, radius 8.
      float cx = r.Left + 22 * s, cy = r.Top + r.Height / 2f;
      float rad = 8 * s;
      if (it.State == Done) {
        using (SolidBrush b = new SolidBrush(Theme.Ok)) g.FillEllipse(b, cx - rad, cy - rad, rad * 2, rad * 2);
        using (Pen p = new Pen(Color.FromArgb(10, 40, 22), 1.9f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
          g.DrawLines(p, new[] { new PointF(cx - 3.6f * s, cy + 0.2f * s), new PointF(cx - 1f * s, cy + 2.8f * s), new PointF(cx + 3.8f * s, cy - 2.6f * s) });
      }
      else if (it.State == Failed) {
        using (SolidBrush b = new SolidBrush(Theme.Err)) g.FillEllipse(b, cx - rad, cy - rad, rad * 2, rad * 2);
        using (Pen p = new Pen(Color.FromArgb(50, 8, 8), 1.9f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
          g.DrawLine(p, cx - 3 * s, cy - 3 * s, cx + 3 * s, cy + 3 * s);
          g.DrawLine(p, cx - 3 * s, cy + 3 * s, cx + 3 * s, cy - 3 * s);
        }
      }
      else if (it.State == Working) {
        using (Pen p = new Pen(Theme.Unlit, 2.2f * s)) g.DrawEllipse(p, cx - rad + 1 * s, cy - rad + 1 * s, rad * 2 - 2 * s, rad * 2 - 2 * s);
        using (Pen p = new Pen(Theme.Gold, 2.2f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
          g.DrawArc(p, cx - rad + 1 * s, cy - rad + 1 * s, rad * 2 - 2 * s, rad * 2 - 2 * s, spin * 30, 110);
      }
      else Theme.Bars(g, cx - 6 * s, cy + 6 * s, 0.85f * s, Theme.Dim, Theme.Muted);

      string state = it.State == Done ? "Done" : it.State == Failed ? "Failed" : it.State == Working ? "Working…" : "Queued";
      Color stateColor = it.State == Done ? Theme.Ok : it.State == Failed ? Theme.Err : it.State == Working ? Theme.Gold : Theme.Muted;
      // The state label is measured and right-aligned first; the name and second line get the
      // width tw that is left.
      Size stSize = TextRenderer.MeasureText(state, Theme.UiBold);
      int textR = r.Right - (int)(10 * s);
      TextRenderer.DrawText(g, state, Theme.UiBold, new Rectangle(textR - stSize.Width, r.Top, stSize.Width, r.Height), stateColor, F.NoPrefix | F.SingleLine | F.VerticalCenter);

      int tx = r.Left + (int)(42 * s), tw = textR - stSize.Width - (int)(14 * s) - tx;
      TextRenderer.DrawText(g, it.Name, Theme.UiBold, new Rectangle(tx, r.Top + (int)(4 * s), tw, (int)(20 * s)), Theme.Text, F.EndEllipsis | F.NoPrefix | F.SingleLine);
      // Detail, when set, replaces the folder line; the folder is trimmed in the middle (path
      // ellipsis), detail text at its end, and either shows in red for failed items.
      string sub = it.Detail ?? Path.GetDirectoryName(it.Path);
      TextRenderer.DrawText(g, sub, Theme.UiSmall, new Rectangle(tx, r.Top + (int)(23 * s), tw, (int)(17 * s)), it.State == Failed ? Theme.Err : Theme.Muted, (it.Detail == null ? F.PathEllipsis : F.EndEllipsis) | F.NoPrefix | F.SingleLine);
    }

    void DrawEmpty(Graphics g) {
      float s = scaleFactor;
      float cx = Width / 2f;
      // Only taller than 120 scaled pixels does the bar graphic fit, with the text pushed below
      // centre to make room.
      bool wide = Height > 120 * s;
      float top = wide ? Height / 2f + 6 * s : Height / 2f - 18 * s;

      if (wide) {
        int n = 11; float w = 4 * s, gp = 5 * s, total = n * w + (n - 1) * gp;
        float x = cx - total / 2, baseY = top - 10 * s;
        for (int i = 0; i < n; i++) {
          // Example: i = 5 gives t = 0.5 and a bar 6 + 15 = 21 scaled pixels high; heights rise
          // from 6 to 36 and colours run along the spectrum.
          float t = i / (float)(n - 1), h = (6 + 30 * t) * s;
          using (SolidBrush b = new SolidBrush(Theme.Spectrum(t, 215))) g.FillRectangle(b, x + i * (w + gp), baseY - h, w, h);
        }
      }
      TextRenderer.DrawText(g, "Your queue is empty", Theme.UiBold, new Rectangle(0, (int)top, Width, (int)(20 * s)), Theme.Label, F.HorizontalCenter | F.NoPrefix | F.SingleLine);
      TextRenderer.DrawText(g, "Drop MIDI above, or click here to browse", Theme.UiSmall, new Rectangle(0, (int)(top + 20 * s), Width, (int)(18 * s)), Theme.Muted, F.HorizontalCenter | F.NoPrefix | F.EndEllipsis | F.SingleLine);
    }
  }

  // -------------------------------------------------------------------------
  // ReportView - the titled log. Same own scroll + thumb as the queue,
  // so the window is fully black with no white native scrollbar anywhere.
  // The font steps down until the longest line fits - so the
  // window can be made as small as you like.
  // -------------------------------------------------------------------------
  internal class ReportView : ScrollView {
    List<Line> lines = new List<Line>();
    /// <summary>
    /// longest is the longest line by character count; fitW is the width Fit last ran for, and -1
    /// forces a new fit.
    /// </summary>
    string longest = "";
    int fitW = -1;
    /// <summary>
    /// Static, so every ReportView shares one set of fonts, created on the first Fit.
    /// </summary>
    static Font[] fr, fb;
    Font cur, curB;

    /// <summary>
    /// Falls back to Theme.Mono before the first fit has chosen a font.
    /// </summary>
    int LineH { get { return (cur ?? Theme.Mono).Height + (int)(3 * scaleFactor); } }

    // Walk down the ladder until the longest line fits; the smallest step is the
    // fallback when nothing fits.
    void Fit(int w) {
      // Skips the search when the width is unchanged and a font is already chosen.
      if (w == fitW && cur != null) return;
      fitW = w;
      if (fr == null) {
        string fam = Theme.Mono.FontFamily.Name;
        float[] sizes = new float[] { 8.25f, 7.75f, 7.25f, 6.75f };
        fr = new Font[sizes.Length]; fb = new Font[sizes.Length];
        for (int i = 0; i < sizes.Length; i++) {
          fr[i] = new Font(fam, sizes[i]);
          fb[i] = new Font(fam, sizes[i], FontStyle.Bold);
        }
      }
      // Starts from the smallest size, replaced by the first size from largest (8.25) down whose
      // measured width fits.
      cur = fr[fr.Length - 1]; curB = fb[fb.Length - 1];
      for (int i = 0; i < fr.Length; i++) {
        if (TextRenderer.MeasureText(longest, fr[i], new Size(int.MaxValue, int.MaxValue), F.NoPrefix | F.NoPadding).Width <= w) {
          cur = fr[i]; curB = fb[i]; return;
        }
      }
    }

    int PadY { get { return (int)(10 * scaleFactor); } }
    /// <summary>
    /// Padding at top and bottom counts only when there are lines.
    /// </summary>
    protected override int ContentH { get { return lines.Count == 0 ? 0 : lines.Count * LineH + PadY * 2; } }

    public ReportView() { TabStop = true; }

    /// <summary>
    /// Resets fitW so the next paint chooses a font again.
    /// </summary>
    public void Clear() { lines.Clear(); scroll = 0; longest = ""; fitW = -1; Invalidate(); }
    public bool HasLines { get { return lines.Count > 0; } }

    void Add(string t, Color c, bool b) {
      Line l = new Line(); l.Text = t; l.Color = c; l.Bold = b;
      lines.Add(l);
      // A longer line can need a smaller font, so the fit is invalidated.
      if (t.Length > longest.Length) { longest = t; fitW = -1; }
    }

    /// <summary>
    /// CRLF is normalised and blank lines dropped. The first line becomes a bold title; later lines
    /// are coloured by content: PPQ lines muted, check: lines green with "= 0" and red otherwise,
    /// untouched lines gold, the rest in the label colour. A blank spacer follows and the view
    /// jumps to the bottom.
    /// </summary>
    public void AddReport(string report) {
      string[] src = report.Replace("\r\n", "\n").Split(new[] { '\n' });
      bool first = true;
      foreach (string line in src) {
        if (line.Trim().Length == 0) continue;
        if (first) { Add(line, Theme.Text, true); first = false; continue; }
        if (line.TrimStart().StartsWith("PPQ"))
          Add(line, Theme.Muted, false);
        else if (line.Contains("check:"))
          Add(line, line.Contains("= 0") ? Theme.Ok : Theme.Err, false);
        else if (line.Contains("untouched"))
          Add(line, Theme.Gold, false);
        else
          Add(line, Theme.Label, false);
      }
      Add("", Theme.Text, false);
      scroll = MaxScroll;
      Invalidate();
    }

    /// <summary>
    /// A failure entry is a bold name, a red message line and a blank spacer, then the view jumps
    /// to the bottom.
    /// </summary>
    public void AddFailure(string name, string msg) {
      Add(name, Theme.Text, true);
      Add("  FAILED: " + msg, Theme.Err, false);
      Add("", Theme.Text, false);
      scroll = MaxScroll;
      Invalidate();
    }

    public string AllText() {
      StringBuilder sb = new StringBuilder();
      // Includes the blank spacer lines, one text line per entry.
      foreach (Line l in lines) sb.AppendLine(l.Text);
      return sb.ToString();
    }

    protected override void OnMouseWheel(MouseEventArgs e) {
      base.OnMouseWheel(e);
      // Three lines per wheel event.
      scroll -= Math.Sign(e.Delta) * 3 * LineH;
      ClampScroll();
      Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      Focus();
      if (ThumbDown(e)) return;
      // Only the right button opens the copy and clear menu.
      if (e.Button != MouseButtons.Right) return;
      ContextMenuStrip m = Theme.Menu(this);
      ToolStripItem copy = m.Items.Add("Copy report"); copy.Enabled = lines.Count > 0;
      copy.Click += delegate { try { Clipboard.SetText(AllText()); } catch (Exception) { } };
      ToolStripItem clear = m.Items.Add("Clear report"); clear.Enabled = lines.Count > 0;
      clear.Click += delegate { Clear(); };
      m.Show(this, e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); ThumbMove(e); }

    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      if (e.Control && e.KeyCode == Keys.C && lines.Count > 0) { try { Clipboard.SetText(AllText()); } catch (Exception) { } }
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      PaintParent(g);
      scaleFactor = Sc(g);

      if (lines.Count == 0) {
        TextRenderer.DrawText(g, "Each file's report appears here after you press HUMANIZE.",
          Theme.UiSmall, ClientRectangle, Theme.Dim, F.HorizontalCenter | F.NoPrefix | F.SingleLine | F.VerticalCenter | F.EndEllipsis);
        return;
      }

      // Left padding is 12 scaled pixels; another 14 on the right is left clear for the thumb.
      int ph = (int)(12 * scaleFactor);
      int w = Width - ph - (int)(14 * scaleFactor);
      Fit(w);
      int lh = LineH;
      for (int i = 0; i < lines.Count; i++) {
        int y = PadY + i * lh - scroll;
        // Lines fully above the view are skipped; the loop ends at the first line below it.
        if (y + lh < 0) continue;
        if (y > Height) break;
        Line l = lines[i];
        TextRenderer.DrawText(g, l.Text, l.Bold ? curB : cur,
          new Rectangle(ph, y, w, lh), l.Color, F.NoPrefix | F.EndEllipsis | F.SingleLine | F.VerticalCenter);
      }
      DrawThumb(g);
    }

    /// <summary>
    /// One log line with its colour and weight.
    /// </summary>
    class Line { public string Text; public Color Color; public bool Bold; }
  }

  // -------------------------------------------------------------------------
  // LedProgress - a row of little lights, as many as fit the width,
  // lit from the left in spectrum colours.
  // -------------------------------------------------------------------------
  internal class LedProgress : Painted {
    float v;
    /// <summary>
    /// Clamped to 0..1; setting it repaints.
    /// </summary>
    public float Value { get { return v; } set { v = Math.Max(0, Math.Min(1, value)); Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      PaintParent(g);
      // Too small to draw cells, so only the parent background shows.
      if (Width < 10 || Height < 2) return;

      float s = Sc(g);
      float d = 6 * s, gp = 2.4f * s;
      // As many 6-pixel cells with 2.4-pixel gaps as fit, never fewer than 4. Example at scale 1,
      // Width 200: 202.4 / 8.4 gives 24 cells, and step = 194 / 23 ≈ 8.43 spreads them across the
      // full width.
      int n = Math.Max(4, (int)((Width + gp) / (d + gp)));
      float step = (Width - d) / (n - 1);
      // Cell i is lit by fill - i, clamped to 0..1. Example with 24 cells: Value 0.5 gives fill
      // 12, cells 0 to 11 fully lit; 0.52 gives 12.48, so cell 12 is about half lit.
      float fill = v * n;
      for (int i = 0; i < n; i++) {
        float t = i / (float)(n - 1);
        float lit = Math.Max(0, Math.Min(1, fill - i));
        // Each cell's colour comes from its position along the spectrum, blended from the unlit
        // colour by how lit it is.
        Color c = lit <= 0 ? Theme.Unlit : Theme.Blend(Theme.Unlit, Theme.Spectrum(t), lit);
        using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, i * step, 0, d, Height);
      }
    }
  }
}
