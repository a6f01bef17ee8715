/*
 * Draws a radio button as a rounded pill. A checked one fills with the accent colour and white
 * text, and an unchecked one under the mouse gets an accent tint. Mouse enter, mouse leave and
 * check changes repaint it, because the hover state is worked out only while painting.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.Drawing.Drawing2D;using System.Web.Script.Serialization;using System.Windows.Forms;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using Microsoft.Win32;using System.IO;using System.Linq;using System.ComponentModel;using System.Diagnostics;using System.Threading;using System.Net;using System.Drawing.Text;using System.Text.RegularExpressions;using System.Reflection;

// A round radio button drawn as a pill: the checked one is filled and white, so it reads as ON at a glance.
class ChipRadio : RadioButton
{
    public ChipRadio() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clears the whole client area to the parent's colour, so the corners outside the rounding
        // match what surrounds the control.
        using (SolidBrush bg = new SolidBrush(Parent != null ? Parent.BackColor : BackColor)) g.FillRectangle(bg, ClientRectangle);
        // The half-pixel inset keeps the one-pixel border inside the control's bounds.
        RectangleF r = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        Color fill = Checked ? Th.Accent : BackColor;
        Color border = Checked ? Th.Accent : FlatAppearance.BorderColor;
        Color fg = !Enabled ? Th.Muted : (Checked ? Color.White : ForeColor);
        // Hover is read from the cursor position at paint time, not from a stored flag.
        if (!Checked && ClientRectangle.Contains(PointToClient(Cursor.Position)) && Enabled) fill = Th.Mix(BackColor, Th.Accent, .15);
        using (GraphicsPath path = Th.Round(r, 5))
        { using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
          using (Pen p = new Pen(border)) g.DrawPath(p, path); }
        // NoPrefix draws an ampersand literally instead of as a mnemonic underline.
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
    protected override void OnMouseEnter(EventArgs e) { Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { Invalidate(); base.OnMouseLeave(e); }
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }
}
