using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// One place on "Place it" (a GPU, a helper's device, RAM or the drive): a card with the place's
/// colour, its name, a bar of what it holds against its room, and sliders for how many layer cores
/// and experts go there. The drive has no sliders; it shows Info instead. Sizes are in GB.
/// </summary>
class Lane : Panel
{
    public int Dest;
    public bool IsRam, IsDrive, Whole, HasExperts, Dense = true;
    public Color Col = Th.GpuColors[0];
    public string Title = string.Empty, Sub = string.Empty, Info = string.Empty;
    public double Cap, CoreGB, KvGB, ExpGB, OtherGB, TableGB;
    public Slider SCore { get; } = new Slider();
    public Slider SExp { get; } = new Slider();
    public Label LCore { get; } = new Label { AutoSize = false, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9f), UseMnemonic = false };
    public Label LExp { get; } = new Label { AutoSize = false, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9f), UseMnemonic = false };
    /// <summary>
    /// The lookup tables chip when it sits on this lane; MainForm adds and removes it.
    /// </summary>
    public Label Chip { get; set; }

    static readonly Font fTitle = new Font("Segoe UI Semibold", 10.5f), fSub = new Font("Segoe UI", 8.75f), fRow = new Font("Segoe UI", 9f);
    const int Head = 52, Row = 34, SliderX = 120, LabelW = 250;

    public Lane()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AllowDrop = true;
        Height = Head + Row + 10;
        // A drop over a slider or a label lands on the lane, as if dropped on the lane itself.
        foreach (Control c in new Control[] { SCore, SExp, LCore, LExp })
        {
            c.AllowDrop = true;
            c.DragEnter += (s, e) => OnDragEnter(e);
            c.DragDrop += (s, e) => OnDragDrop(e);
            Controls.Add(c);
        }
    }

    bool ExpRow { get { return !IsDrive && HasExperts && !Whole; } }

    /// <summary>
    /// Places the children for the current width and flags, sets Height and repaints.
    /// </summary>
    public void LayoutChildren()
    {
        int y = Head;
        SCore.Visible = LCore.Visible = !IsDrive;
        SExp.Visible = LExp.Visible = ExpRow;
        int sw = Math.Max(80, Width - SliderX - LabelW - 24);
        if (!IsDrive)
        {
            SCore.SetBounds(SliderX, y + 3, sw, 28); LCore.SetBounds(SliderX + sw + 14, y + 6, LabelW, 22); y += Row;
            if (ExpRow) { SExp.SetBounds(SliderX, y + 3, sw, 28); LExp.SetBounds(SliderX + sw + 14, y + 6, LabelW, 22); y += Row; }
        }
        else y += 42;
        if (Chip != null) { Chip.Left = 18; Chip.Top = y + 2; y += Chip.Height + 8; }
        Height = y + 8;
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using (GraphicsPath p = Th.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 8))
        {
            using (SolidBrush b = new SolidBrush(Th.Card)) g.FillPath(b, p);
            Region clip = g.Clip;
            g.SetClip(p, CombineMode.Intersect);
            using (SolidBrush b = new SolidBrush(Col)) g.FillRectangle(b, 0, 0, 6, Height);
            g.Clip = clip;
            using (Pen pn = new Pen(Th.Border)) g.DrawPath(pn, p);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        TextFormatFlags tf = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        int bx = Math.Max(320, Width * 45 / 100), bw = Math.Max(60, Width - bx - 190);
        TextRenderer.DrawText(g, Title, fTitle, new Rectangle(18, 8, bx - 30, 22), Th.Text, tf);
        TextRenderer.DrawText(g, Sub, fSub, new Rectangle(18, 30, bx - 30, 18), Th.Muted, tf);
        if (!IsDrive)
        {
            TextRenderer.DrawText(g, Whole ? "Whole layers" : HasExperts ? "Layer cores" : "Layers", fRow, new Rectangle(18, Head + 9, SliderX - 20, 20), Th.Muted, tf);
            if (ExpRow) TextRenderer.DrawText(g, "Experts", fRow, new Rectangle(18, Head + Row + 9, SliderX - 20, 20), Th.Muted, tf);
        }
        else TextRenderer.DrawText(g, Info, fRow, new Rectangle(18, Head + 2, Width - 36, 40), Th.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

        // The usage bar: core, KV, experts, embeddings/output and lookup tables stacked, scaled to
        // the room (or to the use, when it is larger or there is no room). Past the room the
        // overflow shows red on a device and amber in RAM, whose extra is read from the drive.
        double used = CoreGB + KvGB + ExpGB + OtherGB + TableGB, scale = Math.Max(Cap, used);
        RectangleF r = new RectangleF(bx, 16, bw, 12);
        using (GraphicsPath tp = Th.Round(r, 6))
        {
            using (SolidBrush b = new SolidBrush(Th.Track)) g.FillPath(b, tp);
            Region clip = g.Clip;
            g.SetClip(tp, CombineMode.Intersect);
            float x = r.X;
            double[] parts = { CoreGB, KvGB, ExpGB, OtherGB, TableGB };
            Color[] cols = { Col, Th.Mix(Col, Th.Card, .35), Th.Mix(Col, Th.Text, .3), Th.Mix(Col, Th.Card, .6), Th.TableColor };
            for (int i = 0; i < parts.Length; i++)
            {
                if (scale <= 0 || parts[i] <= 0) continue;
                float pw = (float)(r.Width * parts[i] / scale);
                using (SolidBrush b = new SolidBrush(cols[i])) g.FillRectangle(b, x, r.Y, pw, r.Height);
                x += pw;
            }
            bool over = !IsDrive && used > Cap + 0.05;
            if (over)
                using (SolidBrush b = new SolidBrush(IsRam ? Th.Warn : Th.Bad)) g.FillRectangle(b, r.X + (float)(r.Width * Cap / scale), r.Y, r.Width, r.Height);
            g.Clip = clip;
            string t = IsDrive ? used.ToString("0.0") + " GB read from the drive" : used.ToString("0.0") + " of " + Cap.ToString("0.0") + " GB" + (over && !IsRam ? "  - TOO FULL" : string.Empty);
            TextRenderer.DrawText(g, t, fSub, new Rectangle(bx + bw + 10, 12, Width - bx - bw - 18, 20), over ? (IsRam ? Th.Warn : Th.Bad) : Th.Text, tf);
        }
    }
}
