// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

static class Gguf {
    public class Peek { public string Arch; public int SplitNo = -1, SplitCount, SplitTensors; public bool NextnTensors; public long Bytes; }
    public static Peek Look(string path) { return null; }
    public static string FirstPart(string path) { return path; }
    public static List<string> Parts(string path) { return new List<string>(); }
    public static ModelInfo Read(string path) { return new ModelInfo { Path = path }; }
    public static void ReadPart(string path, ModelInfo m, bool meta) { }
}
