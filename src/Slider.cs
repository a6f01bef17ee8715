using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// A horizontal slider over 0..Max. The user can drag only up to Limit; the part of the track past
/// it is dimmed. Past Soft the fill turns amber ("stretched"), and a small mark shows where Soft is.
/// Value set from code raises ValueChanged too; DragDone fires once when a drag that changed the
/// value is released.
/// </summary>
class Slider : Control
{
    int val, max = 1, limit = int.MaxValue, soft = int.MaxValue, downVal;
    bool dragging;
    Color fill = Th.Brand2;

    public event EventHandler ValueChanged;
    public event EventHandler DragDone;

    public Slider()
    { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Cursor = Cursors.Hand; }

    protected override Size DefaultSize { get { return new Size(200, 28); } }

    /// <summary>
    /// Clamped to 0..Max only, never to Limit: callers set Max, Value and Limit in that order.
    /// </summary>
    public int Value
    {
        get { return val; }
        set { int v = Math.Max(0, Math.Min(max, value)); if (v == val) return; val = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
    }
    public int Max { get { return max; } set { max = Math.Max(1, value); if (val > max) Value = max; Invalidate(); } }
    public int Limit { get { return limit; } set { limit = value; Invalidate(); } }
    public int Soft { get { return soft; } set { soft = value; Invalidate(); } }
    public Color Fill { get { return fill; } set { fill = value; Invalidate(); } }

    // The highest value a drag may reach.
    int Reach { get { return Math.Max(0, Math.Min(limit, max)); } }
    bool Stretched { get { return val > soft; } }

    // The knob's centre runs from X0 to X0 + Span.
    float X0 { get { return 9f; } }
    float Span { get { return Math.Max(1f, Width - 18f); } }
    float X(int v) { return X0 + Span * v / max; }

    void FromX(int x)
    { Value = Math.Max(0, Math.Min(Reach, (int)Math.Round((x - X0) / Span * max))); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled) return;
        dragging = true; downVal = val; Capture = true;
        FromX(e.X);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    { base.OnMouseMove(e); if (dragging) FromX(e.X); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!dragging) return;
        dragging = false; Capture = false;
        if (val != downVal && DragDone != null) DragDone(this, EventArgs.Empty);
    }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        float cy = Height / 2f, h = 6f;
        RectangleF tr = new RectangleF(X0 - 3, cy - h / 2, Span + 6, h);
        using (GraphicsPath p = Th.Round(tr, h / 2f))
        using (SolidBrush b = new SolidBrush(Th.Track)) g.FillPath(b, p);
        // The stretch past Limit is out of reach, so it is drawn fainter than the track.
        if (Reach < max)
            using (GraphicsPath p = Th.Round(new RectangleF(X(Reach), cy - h / 2, tr.Right - X(Reach), h), h / 2f))
            using (SolidBrush b = new SolidBrush(Th.Mix(Th.Track, BackColor, .6))) g.FillPath(b, p);
        Color c = !Enabled ? Th.Muted : Stretched ? Th.Warn : fill;
        using (GraphicsPath p = Th.Round(new RectangleF(tr.X, tr.Y, X(val) - tr.X, h), h / 2f))
        using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, p);
        if (soft < max)
            using (Pen pn = new Pen(Th.Muted, 2f)) g.DrawLine(pn, X(soft), cy - 9, X(soft), cy - 5);
        using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, X(val) - 7, cy - 7, 14, 14);
        using (Pen pn = new Pen(BackColor, 2f)) g.DrawEllipse(pn, X(val) - 7, cy - 7, 14, 14);
    }
}
