// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

static class Rocm {
    public static string Bin(string f) { return null; } public static bool Needed(string d) { return false; } public static string Find(string d) { return null; }
    public static List<string> Targets(string b) { return new List<string>(); } public static void Apply(ProcessStartInfo psi, string bin) { }
    public static IEnumerable<KeyValuePair<string, string>> Vars(string bin) { return new Dictionary<string, string>(); }
}
