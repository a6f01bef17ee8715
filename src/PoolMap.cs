using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// The map of a plan: a strip with one slot per layer in the colour of where it runs (top: core and
/// KV, bottom: experts), then the stops a word passes, left to right. Hops[i] joins Stops[i] and
/// Stops[i + 1]; a hop over the network is dashed.
/// </summary>
class PoolMap : Control
{
    public List<MapStop> Stops { get; } = new List<MapStop>();
    public List<string> Hops { get; } = new List<string>();
    public Color[] CoreCol = new Color[0], ExpCol = new Color[0];

    static readonly Font fRig = new Font("Segoe UI Semibold", 9.5f), fDev = new Font("Segoe UI Semibold", 8.75f), fSmall = new Font("Segoe UI", 8.25f);
    const int Strip = 30, BoxHead = 42, DevH = 60, HopW = 96;

    public PoolMap()
    { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }

    int BoxH { get { return BoxHead + DevH * Math.Max(1, Stops.Count == 0 ? 0 : Stops.Max(s => s.Devs.Count)) + 6; } }

    /// <summary>
    /// The height the content needs; it does not depend on the width.
    /// </summary>
    public int NeedHeight() { return Stops.Count == 0 ? 40 : Strip + 8 + BoxH + 4; }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent != null ? Parent.BackColor : Th.Bg);
        TextFormatFlags tf = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
        if (CoreCol.Length == 0)
        {
            TextRenderer.DrawText(g, "Pick a model and GPUs: the map shows where each layer runs.", fSmall, new Rectangle(4, 8, Width - 8, 22), Th.Muted, tf);
            return;
        }
        // The layer strip. ExpCol may be longer than CoreCol (it is not cleared with it), so only
        // layers both describe are drawn in the bottom row.
        float lw = (Width - 8f) / CoreCol.Length;
        for (int i = 0; i < CoreCol.Length; i++)
        {
            using (SolidBrush b = new SolidBrush(CoreCol[i])) g.FillRectangle(b, 4 + i * lw, 2, Math.Max(1f, lw - (lw > 4 ? 1 : 0)), 12);
            if (i < ExpCol.Length)
                using (SolidBrush b = new SolidBrush(ExpCol[i])) g.FillRectangle(b, 4 + i * lw, 16, Math.Max(1f, lw - (lw > 4 ? 1 : 0)), 8);
        }
        if (Stops.Count == 0) return;

        int n = Stops.Count, top = Strip + 8, bh = BoxH;
        int bw = Math.Max(120, Math.Min(340, (Width - 8 - (n - 1) * HopW) / n));
        Color box = Th.Mix(Parent != null ? Parent.BackColor : Th.Bg, Th.Text, .05);
        for (int i = 0; i < n; i++)
        {
            MapStop s = Stops[i];
            int x = 4 + i * (bw + HopW);
            Color edge = s.Offline ? Th.Bad : s.Helper ? Th.Brand2 : Th.Border;
            using (GraphicsPath p = Th.Round(new RectangleF(x + .5f, top + .5f, bw - 1, bh - 1), 8))
            {
                using (SolidBrush b = new SolidBrush(box)) g.FillPath(b, p);
                using (Pen pn = new Pen(edge, s.Helper || s.Offline ? 1.5f : 1f)) g.DrawPath(pn, p);
            }
            TextRenderer.DrawText(g, s.Rig, fRig, new Rectangle(x + 10, top + 6, bw - 20, 18), s.Offline ? Th.Bad : Th.Text, tf);
            TextRenderer.DrawText(g, s.Sub, fSmall, new Rectangle(x + 10, top + 24, bw - 20, 16), s.Offline ? Th.Bad : Th.Muted, tf);
            for (int k = 0; k < s.Devs.Count; k++) DrawDev(g, s.Devs[k], x + 10, top + BoxHead + k * DevH, bw - 20, tf);
            if (i + 1 < n)
            {
                string h = i < Hops.Count ? Hops[i] ?? string.Empty : string.Empty;
                float y = top + bh / 2f, x1 = x + bw + 6, x2 = x + bw + HopW - 8;
                using (Pen pn = new Pen(h.StartsWith("network") ? Th.Brand2 : Th.Muted, 2f))
                {
                    if (h.StartsWith("network")) pn.DashStyle = DashStyle.Dash;
                    g.DrawLine(pn, x1, y, x2 - 6, y);
                }
                using (SolidBrush b = new SolidBrush(h.StartsWith("network") ? Th.Brand2 : Th.Muted))
                    g.FillPolygon(b, new PointF[] { new PointF(x2, y), new PointF(x2 - 8, y - 5), new PointF(x2 - 8, y + 5) });
                TextRenderer.DrawText(g, h, fSmall, new Rectangle(x + bw, (int)y - 36, HopW, 32), Th.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom);
            }
        }
    }

    // One device row: a colour mark and its name, the layers it holds, the detail line and a bar
    // (receive progress while a helper loads, otherwise how full it is).
    void DrawDev(Graphics g, MapDev d, int x, int y, int w, TextFormatFlags tf)
    {
        using (SolidBrush b = new SolidBrush(d.Col)) g.FillRectangle(b, x, y + 4, 10, 10);
        TextRenderer.DrawText(g, d.Name, fDev, new Rectangle(x + 16, y, w - 16, 18), d.Bad ? Th.Bad : Th.Text, tf);
        TextRenderer.DrawText(g, d.Layers, fSmall, new Rectangle(x + 16, y + 17, w - 16, 16), Th.Muted, tf);
        TextRenderer.DrawText(g, d.Detail, fSmall, new Rectangle(x + 16, y + 32, w - 16, 16), d.Bad ? Th.Bad : Th.Muted, tf);
        double f = d.Progress >= 0 ? d.Progress : d.Cap > 0 ? d.Used / d.Cap : -1;
        if (f < 0) return;
        RectangleF r = new RectangleF(x + 16, y + 50, w - 16, 5);
        using (GraphicsPath p = Th.Round(r, 2.5f)) using (SolidBrush b = new SolidBrush(Th.Track)) g.FillPath(b, p);
        if (f > 0)
            using (GraphicsPath p = Th.Round(new RectangleF(r.X, r.Y, r.Width * (float)Math.Min(1, f), r.Height), 2.5f))
            using (SolidBrush b = new SolidBrush(d.Bad ? Th.Bad : d.Progress >= 0 ? Th.Brand2 : d.Col)) g.FillPath(b, p);
    }
}
