// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class Slider : Control {
    public int Value { get; set; } public int Max { get; set; } public int Limit { get; set; } public int Soft { get; set; } public Color Fill { get; set; }
    public event EventHandler ValueChanged; public event EventHandler DragDone;
    void Nop() { ValueChanged?.Invoke(this, EventArgs.Empty); DragDone?.Invoke(this, EventArgs.Empty); }
}
