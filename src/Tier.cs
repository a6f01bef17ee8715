// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class Tier { public string Label; public double CapGB, UsedGB, KvGB; public bool Disk; public Dictionary<Cat, double> Parts = new Dictionary<Cat, double>(); }
