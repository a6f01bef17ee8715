// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class Lane : Panel {
    public int Dest; public bool IsRam, IsDrive, Whole, HasExperts, Dense; public Color Col; public string Title, Sub, Info;
    public double Cap, CoreGB, KvGB, ExpGB, OtherGB, TableGB;
    public Slider SCore { get; } = new Slider(); public Slider SExp { get; } = new Slider();
    public Label LCore { get; } = new Label(); public Label LExp { get; } = new Label(); public Label Chip { get; set; }
    public void Layout2() { }
}
