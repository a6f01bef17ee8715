// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

static class Hw {
    public static string Shell(string exe, string args, string workDir, int timeoutMs, string rocmBin = null) { return string.Empty; }
    public static void Ram(out double totalGB, out double freeGB) { totalGB = 0; freeGB = 0; }
    public static int PhysicalCores() { return 1; }
    public static double GpuBandwidth(string d) { return 300; }
    public static double ReadSpeed(string f) { return 1; }
    public static string DriveKind(string p) { return "Unknown|"; }
}
