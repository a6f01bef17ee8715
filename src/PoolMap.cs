// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class PoolMap : Control { public List<MapStop> Stops { get; } = new List<MapStop>(); public List<string> Hops { get; } = new List<string>(); public Color[] CoreCol = new Color[0], ExpCol = new Color[0]; public int NeedHeight() { return 40; } }
