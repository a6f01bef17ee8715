using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// The asking side of the pool: finds rigs (UDP 47901) and sends one command to a rig's agent
/// (TCP 47900). Both sides prove the pool key with an HMAC over fresh nonces; the key itself never
/// crosses the network.
/// </summary>
static class PoolClient
{
    const int MaxLine = 64 << 20;

    /// <summary>
    /// Asks every target and collects the answers for ms. Rigs with another key are listed too,
    /// as not trusted. Throws only when no UDP socket can be opened.
    /// </summary>
    public static List<RigFound> Discover(string key, int ms, IEnumerable<IPAddress> targets, int port)
    {
        byte[] secret = PoolNet.Secret(key);
        string n = PoolNet.Nonce();
        byte[] probe = Encoding.UTF8.GetBytes(PoolNet.Json(new Dictionary<string, object> { { "app", "LabHerd" }, { "op", "find" }, { "n", n } }));
        var found = new List<RigFound>();
        using (var u = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
        {
            u.EnableBroadcast = true;
            // An unreachable subnet only loses that target.
            foreach (IPAddress t in targets) { try { u.Send(probe, probe.Length, new IPEndPoint(t, port)); } catch { } }
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            for (int left; (left = (int)(end - DateTime.UtcNow).TotalMilliseconds) > 0;)
            {
                if (!u.Client.Poll(left * 1000, SelectMode.SelectRead)) break;
                IPEndPoint from = null;
                Dictionary<string, object> d;
                // Junk, and the port-unreachable errors Windows reports on a UDP socket, are skipped.
                try { d = PoolNet.Parse(Encoding.UTF8.GetString(u.Receive(ref from))); } catch { continue; }
                if (PoolNet.S(d, "op") != "here" || PoolNet.S(d, "n") != n) continue;
                string name = PoolNet.S(d, "name"), ip = PoolNet.S(d, "ip"), ver = PoolNet.S(d, "ver"), sha = PoolNet.S(d, "sha");
                int p = (int)PoolNet.L(d, "port");
                var f = new RigFound
                {
                    // A rig bound to one card is called on that card.
                    Ip = ip != string.Empty && ip != "0.0.0.0" ? ip : (from.Address.IsIPv4MappedToIPv6 ? from.Address.MapToIPv4() : from.Address).ToString(),
                    Port = p, Name = name, Ver = ver, AppSha = sha,
                    Trusted = secret != null && PoolNet.Same(PoolNet.S(d, "mac"), PoolNet.Mac(secret, "here|" + n + "|" + name + "|" + p + "|" + ip + "|" + ver + "|" + sha))
                };
                if (!found.Any(x => x.Ip == f.Ip && x.Port == f.Port)) found.Add(f);
            }
        }
        return found;
    }

    /// <summary>
    /// Sends one command and returns the rig's answer: the raw llama-server body for "chat", the
    /// JSON of the reply for the others. A rig that cannot be reached gives "No answer from ...";
    /// every other failure is the rig's own text.
    /// </summary>
    public static string Call(string host, int port, string key, string cmd, object args, int ms)
    {
        string where = host + ":" + port;
        byte[] secret = PoolNet.Secret(key);
        if (secret == null) throw new Exception("Set a pool key first: this rig has no pool key.");
        using (var c = new TcpClient())
        {
            string sn;
            NetworkStream ns;
            Stream rd;
            try
            {
                IAsyncResult ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(Math.Min(ms, 5000))) throw new TimeoutException("timed out");
                c.EndConnect(ar);
                ns = c.GetStream();
                rd = new BufferedStream(ns);
                ns.ReadTimeout = Math.Min(ms, 10000);
                string hello = PoolNet.ReadLine(rd, 4096);
                if (hello == null) throw new IOException("closed at once");
                string[] h = hello.Split(' ');
                if (h.Length < 3 || h[0] != "LabHerd") throw new IOException("not a LabHerd pool agent");
                sn = h[2];
            }
            catch (Exception ex) { throw new Exception("No answer from " + where + " (" + ex.Message + ")"); }
            string cn = PoolNet.Nonce();
            string req = PoolNet.Json(new Dictionary<string, object> { { "cmd", cmd }, { "args", args } });
            string line;
            try
            {
                PoolNet.WriteLine(ns, cn + " " + PoolNet.Mac(secret, "req|" + sn + "|" + cn + "|" + req) + " " + req);
                ns.ReadTimeout = ms;
                line = PoolNet.ReadLine(rd, MaxLine);
            }
            catch (IOException ex)
            {
                var se = ex.InnerException as SocketException;
                // Linux reports the receive timeout as WouldBlock.
                if (se != null && (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock)) throw new Exception(cmd + " on " + where + ": no reply within " + (ms / 1000) + " s.");
                throw new Exception(cmd + " on " + where + ": " + ex.Message);
            }
            if (line == null) throw new Exception(cmd + " on " + where + ": the connection closed without a reply.");
            int cut = line.IndexOf(' ');
            string mac = cut < 0 ? string.Empty : line.Substring(0, cut), rep = cut < 0 ? line : line.Substring(cut + 1);
            // A refusal before the key was proven carries no proof ("-"); anything else must prove the key.
            if (mac == "-") { string e = string.Empty; try { e = PoolNet.S(PoolNet.Parse(rep), "error"); } catch { } throw new Exception(e != string.Empty ? e : where + " refused the request."); }
            if (!PoolNet.Same(mac, PoolNet.Mac(secret, "rep|" + sn + "|" + cn + "|" + rep)))
                throw new Exception(where + " answered with a different pool key.");
            Dictionary<string, object> d = PoolNet.Parse(rep);
            if (PoolNet.S(d, "ok") != "True") throw new Exception(PoolNet.S(d, "error"));
            return PoolNet.S(d, "data");
        }
    }
}
