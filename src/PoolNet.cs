// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

static class PoolNet {
    public class Nic { public string Ip, Name, Speed; public long Bps; public override string ToString() { return Ip + " " + Name; } }
    public static Dictionary<string, object> Parse(string json) { return null; }
    public static string Json(object o) { return "{}"; }
    public static string S(Dictionary<string, object> d, string k) { return string.Empty; }
    public static long L(Dictionary<string, object> d, string k) { return 0; }
    public static bool Same(string a, string b) { return a == b; }
    public static List<Nic> Nics() { return new List<Nic>(); }
    public static bool NicBytes(string ip, out long sent, out long received) { sent = 0; received = 0; return false; }
    public static List<IPAddress> Broadcasts() { return new List<IPAddress>(); }
    public static bool CanConnect(string host, int port, int ms) { return false; }
    public static string FileSha256(string path, Action<double> progress) { return string.Empty; }
    public static string Normal(string key) { return key ?? string.Empty; }
    public static string NewKey() { return string.Empty; }
}
