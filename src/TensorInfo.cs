// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class TensorInfo { public string Name, File; public int Layer, Type; public Cat Kind; public long Bytes, NBytes, Offset; public long[] Ne = new long[0]; }
