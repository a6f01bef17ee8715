// Part of the llama.cpp stand-in (see Program.cs): rpc-server, and llama-server's side of talking to it,
// in the stand-ins' own line protocol over TCP (not ggml-rpc's):
//   client "HELLO 1"              server "HELLO 1", or "ERROR version mismatch: ..." and closes
//   client "DEVICES"              server "DEV sub|description|MiB|MiB free" per lent device, then "END"
//   client "STORE sub bytes"+data server "OK", or "ERROR out of memory ..." when that device is full
// What a client stored stays taken until it disconnects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Rpc {
    const int Proto = 1;
    static List<Dev> lent;
    static long[] used;

    public static string Line(Stream s) {
        var b = new List<byte>(); int c;
        while ((c = s.ReadByte()) >= 0 && c != '\n') b.Add((byte)c);
        return c < 0 && b.Count == 0 ? null : Encoding.UTF8.GetString(b.ToArray()).TrimEnd('\r');
    }
    static void Send(Stream s, string line) { var b = Encoding.UTF8.GetBytes(line + "\n"); s.Write(b, 0, b.Length); s.Flush(); }
    static int Fail(string s) { Console.Error.WriteLine(s); return 1; }

    // ---------- rpc-server -H host -p port -d devices [-c] (the cache; nothing here) ----------
    public static int Serve(string[] argv) {
        string host = "127.0.0.1", devs = null; int port = 50052;
        for (int i = 0; i < argv.Length; i++) {
            string f = argv[i], v = i + 1 < argv.Length ? argv[i + 1] : null;
            if (f == "-c") continue;
            if (v == null || !new[] { "-H", "-p", "-d" }.Contains(f)) return Fail("error: unknown argument: " + f);
            i++;
            if (f == "-H") host = v; else if (f == "-d") devs = v; else port = int.Parse(v);
        }
        var all = Program.Local(); all.Add(Program.Cpu());
        lent = new List<Dev>();
        foreach (var id in (devs ?? string.Join(",", all.Select(d => d.Id).ToArray())).Split(',').Select(x => x.Trim()).Where(x => x != string.Empty)) {
            var d = all.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (d == null) return Fail("error: unknown device: " + id + " (available: " + string.Join(", ", all.Select(x => x.Id).ToArray()) + ")");
            lent.Add(new Dev { Id = d.Id, Desc = d.Desc, MiB = d.MiB, Free = d.Free, Sub = lent.Count });
        }
        used = new long[lent.Count];
        TcpListener tl;
        try { IPAddress ip; tl = new TcpListener(IPAddress.TryParse(host, out ip) ? ip : Dns.GetHostAddresses(host)[0], port); tl.Start(); }
        catch (Exception e) { return Fail("error: failed to bind " + host + ":" + port + ": " + e.Message); }
        if (host != "127.0.0.1") Console.Error.WriteLine("WARNING: Host ('" + host + "') is != '127.0.0.1'\n         Never expose the RPC server to an open network!");
        Console.WriteLine("Starting RPC server v3.0." + Proto + " (stand-in, build " + Program.Build + ")\n  endpoint       : " + host + ":" + port);
        foreach (var d in lent) Console.WriteLine("  device " + d.Sub + "       : " + d.Id + " " + d.Desc + " (" + d.MiB + " MiB, " + d.Free + " MiB free)");
        Console.WriteLine("listening on " + host + ":" + port);
        while (true) { var c = tl.AcceptTcpClient(); new Thread(() => Client(c)) { IsBackground = true }.Start(); }
    }

    static void Client(TcpClient c) {
        var mine = new long[lent.Count]; string who = c.Client.RemoteEndPoint.ToString();
        try {
            using (c) {
                var s = c.GetStream(); string l = Line(s);
                if (l != "HELLO " + Proto) { Send(s, "ERROR version mismatch: server speaks " + Proto + ", client sent '" + l + "'"); return; }
                Send(s, "HELLO " + Proto);
                Console.WriteLine("accepted client connection from " + who);
                while ((l = Line(s)) != null && l != "BYE") {
                    var p = l.Split(' ');
                    if (l == "DEVICES") { lock (used) foreach (var d in lent) Send(s, "DEV " + d.Sub + "|" + d.Desc + "|" + d.MiB + "|" + Math.Max(0, d.Free - used[d.Sub] / 1048576)); Send(s, "END"); }
                    else if (p[0] == "STORE" && p.Length == 3) {
                        int sub = int.Parse(p[1]); long n = long.Parse(p[2]); var buf = new byte[1 << 16];
                        // The stored bytes are read off the stream and thrown away, and only their
                        // count is kept in used, whereas a real rpc-server keeps tensor data in
                        // buffers on its devices.
                        for (long left = n, k; left > 0; left -= k) if ((k = s.Read(buf, 0, (int)Math.Min(buf.Length, left))) <= 0) return;
                        bool ok; lock (used) if (ok = sub >= 0 && sub < lent.Count && (used[sub] + n) / 1048576 <= lent[sub].Free) { used[sub] += n; mine[sub] += n; }
                        Send(s, ok ? "OK" : "ERROR out of memory: " + lent[sub].Id + " has " + lent[sub].Free + " MiB free");
                    } else Send(s, "ERROR unknown command");
                }
            }
        } catch (Exception) {
        } finally {
            lock (used) for (int i = 0; i < mine.Length; i++) used[i] -= mine[i];
            if (mine.Sum() > 0) Console.WriteLine("client " + who + " disconnected, freed " + (mine.Sum() / 1048576.0).ToString("0.00", Program.Inv) + " MiB");
        }
    }

    // ---------- llama-server's side ----------
    static TcpClient Open(string ep, out Stream s) {
        int colon = ep.LastIndexOf(':'), port;
        if (colon <= 0 || !int.TryParse(ep.Substring(colon + 1), out port)) throw new Exception("invalid endpoint");
        var c = new TcpClient(); var ar = c.BeginConnect(ep.Substring(0, colon), port, null, null);
        if (!ar.AsyncWaitHandle.WaitOne(5000)) { c.Close(); throw new Exception("connection timed out"); }
        try { c.EndConnect(ar); } catch (SocketException e) { c.Close(); throw new Exception(e.SocketErrorCode == SocketError.ConnectionRefused ? "connection refused" : e.Message); }
        s = c.GetStream(); c.ReceiveTimeout = 60000;
        Send(s, "HELLO " + Proto); string l = Line(s);
        if (l != "HELLO " + Proto) { c.Close(); throw new Exception(l != null && l.StartsWith("ERROR ") ? "RPC server " + l.Substring(6) : "no hello from the RPC server"); }
        return c;
    }

    /// The devices an rpc-server lends (for --list-devices and serving).
    public static List<Dev> Ask(string ep) {
        Stream s; var r = new List<Dev>();
        using (Open(ep, out s)) {
            Send(s, "DEVICES");
            for (string l; (l = Line(s)) != null && l != "END";) { var p = l.Substring(4).Split('|'); r.Add(new Dev { Ep = ep, Sub = int.Parse(p[0]), Desc = p[1], MiB = long.Parse(p[2]), Free = long.Parse(p[3]) }); }
            Send(s, "BYE");
        }
        return r;
    }

    static readonly List<TcpClient> links = new List<TcpClient>();

    /// Sends the tensors placed on one rpc-server's devices (device sub index, tensor). The connection
    /// stays open while this llama-server lives, so the helper's memory stays taken. Returns an error or null.
    public static string Store(string ep, IEnumerable<Tuple<int, TensorInfo>> tensors) {
        Stream s; links.Add(Open(ep, out s)); var buf = new byte[1 << 20];
        foreach (var x in tensors) {
            Send(s, "STORE " + x.Item1 + " " + x.Item2.NBytes);
            using (var f = new FileStream(x.Item2.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                f.Seek(x.Item2.Offset, SeekOrigin.Begin);
                for (long left = x.Item2.NBytes, n; left > 0; left -= n) { n = f.Read(buf, 0, (int)Math.Min(buf.Length, left)); if (n <= 0) { n = Math.Min(buf.Length, left); Array.Clear(buf, 0, (int)n); } s.Write(buf, 0, (int)n); }
            }
            string l = Line(s); if (l != "OK") return l ?? "the RPC server closed the connection";
        }
        return null;
    }
}
