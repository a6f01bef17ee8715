/*
 * Draws a rounded progress bar with a centred label. Set stores a percentage, the text and an
 * optional colour, and a negative percentage switches to a sliding segment driven by a 40 ms
 * timer. OnPaint fills the track, clips to its rounded shape, and draws either the known share or
 * the moving segment. It then restores the clip and writes the text on top.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.Drawing.Drawing2D;using System.Web.Script.Serialization;using System.Windows.Forms;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using Microsoft.Win32;using System.IO;using System.Linq;using System.ComponentModel;using System.Diagnostics;using System.Threading;using System.Net;using System.Drawing.Text;using System.Text.RegularExpressions;using System.Reflection;

class LoadBar : Control
{
    int phase;
    /// <summary>
    /// Below 0 means the size is unknown; the timer still starts only through Set or when the bar
    /// becomes visible.
    /// </summary>
    double pct = -1;
    string text = string.Empty;
    Color col = Color.Empty;
    readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer { Interval = 40 };

    public LoadBar()
    { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      // phase grows 7 per tick; OnPaint wraps it with a modulo, so it never needs resetting.
      anim.Tick += (s, e) => { phase += 7; Invalidate(); }; }

    public double Pct { get { return pct; } }

    public void Set(double p, string t, Color? c = null)
    {
        pct = p; text = t ?? string.Empty; col = c ?? Color.Empty;
        anim.Enabled = p < 0;          // animate only while the size is unknown
        Invalidate();
    }

    /// <summary>
    /// Stops the timer while hidden, so no repaints are queued for a bar nobody sees.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    { base.OnVisibleChanged(e); anim.Enabled = Visible && pct < 0; }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent != null ? Parent.BackColor : Th.Bg);

        // The bar is at most 22 px tall, 4 px shorter than a small control, and centred
        // vertically.
        float h = Math.Min(Height - 4, 22);
        RectangleF r = new RectangleF(2, (Height - h) / 2f, Width - 5, h);
        using (GraphicsPath tr = Th.Round(r, h / 2f))
            using (SolidBrush tb = new SolidBrush(Th.Track))
                g.FillPath(tb, tr);

        Region clip = g.Clip;
        using (GraphicsPath cr = Th.Round(r, h / 2f)) g.SetClip(cr);

        if (pct >= 0)
        {
            // Values above 100 fill the whole width; for example, width 200 and pct 40 give 80 px.
            float w = (float)(r.Width * Math.Min(100, pct) / 100.0);
            if (w > 1)
            {
                RectangleF fill = new RectangleF(r.X, r.Y, w, r.Height);
                if (col != Color.Empty)
                    using (SolidBrush sb = new SolidBrush(col)) g.FillRectangle(sb, fill);
                else
                    using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(r.X, r.Y, r.Width, r.Height), Th.Brand1, Th.Brand2, 0f))
                        g.FillRectangle(lg, fill);
            }
        }
        else
        {
            float seg = r.Width * 0.28f;
            // x runs from -seg to the full width, so the segment slides fully in and out; with
            // width 100, seg 28 and phase 140, x is 140 % 128 - 28 = -16.
            float x = (phase % (int)(r.Width + seg)) - seg;
            using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(x, r.Y, seg, r.Height), Color.FromArgb(0, Th.Brand1), Th.Brand2, 0f))
                g.FillRectangle(lg, x, r.Y, seg, r.Height);
        }

        // Setting Clip copies the region, so the saved copy is disposed once it is back.
        g.Clip = clip;
        clip.Dispose();
        // Bars shorter than 20 px get the smaller font.
        using (Font f = new Font("Segoe UI Semibold", h >= 20 ? 9f : 8.25f))
        using (SolidBrush sb = new SolidBrush(Th.Text))
        using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            g.DrawString(text, f, sb, r, sf);
    }
}
