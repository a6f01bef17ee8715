using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// A card: a rounded surface in its BackColor with a thin border. The corners outside the rounding
/// are cleared to the parent's colour.
/// </summary>
class CardPanel : Panel
{
    public CardPanel()
    { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent != null ? Parent.BackColor : Th.Bg);
        using (GraphicsPath p = Th.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 8))
        {
            using (SolidBrush b = new SolidBrush(BackColor)) g.FillPath(b, p);
            using (Pen pn = new Pen(Th.Border)) g.DrawPath(pn, p);
        }
    }
}
