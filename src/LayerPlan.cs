// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class LayerPlan { public int Layer, CoreAt, ExpAt, Split = -1; public long Core, CoreBase, Experts, ExpAll, ExpDown, Kept, Kv; }
