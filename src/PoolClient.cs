// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

static class PoolClient {
    public static List<RigFound> Discover(string key, int ms, IEnumerable<IPAddress> targets, int port) { return new List<RigFound>(); }
    public static string Call(string host, int port, string key, string cmd, object args, int ms) { throw new Exception("No answer"); }
}
