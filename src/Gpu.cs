// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class Gpu { public string Id, Name, Rig = "", Host = "", Kind = "GPU"; public double TotalGB, FreeGB, BwGBs; public bool Use = true, Remote, SlowLink; public int Sub; public string Buft { get { return Id; } } }
