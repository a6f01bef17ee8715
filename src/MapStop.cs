// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class MapStop { public string Rig, Sub; public bool Helper, Offline; public List<MapDev> Devs { get; } = new List<MapDev>(); }
