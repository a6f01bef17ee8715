using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Pool plumbing shared by the agent, the client and the router: JSON, network cards, hashes and
/// the pool key.
/// </summary>
static class PoolNet
{
    /// <summary>One IPv4 address of a network card that is up.</summary>
    public class Nic
    {
        public string Ip = string.Empty, Name = string.Empty, Speed = "unknown speed";
        public long Bps;
        internal IPAddress Mask;
        public override string ToString() { return Ip + "  " + Name + "  " + Speed; }
    }

    static JavaScriptSerializer Js() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

    /// <summary>Objects come back as Dictionary&lt;string,object&gt; and arrays as object[]; null for empty text or a non-object.</summary>
    public static Dictionary<string, object> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        return Js().DeserializeObject(json) as Dictionary<string, object>;
    }

    /// <summary>One line of JSON: line breaks inside strings are escaped.</summary>
    public static string Json(object o) { return Js().Serialize(o); }

    public static string S(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || k == null || !d.TryGetValue(k, out v) || v == null) return string.Empty;
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public static long L(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || k == null || !d.TryGetValue(k, out v) || v == null) return 0;
        try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    /// <summary>String equality in constant time; null counts as "".</summary>
    public static bool Same(string a, string b)
    {
        a = a ?? string.Empty; b = b ?? string.Empty;
        int diff = a.Length ^ b.Length;
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            diff |= (i < a.Length ? a[i] : 0) ^ (i < b.Length ? b[i] : 0);
        return diff == 0;
    }

    static IEnumerable<NetworkInterface> UpCards()
    {
        return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
    }

    /// <summary>Every IPv4 address of every card that is up (no loopback, no tunnels), in the system's order.</summary>
    public static List<Nic> Nics()
    {
        var list = new List<Nic>();
        foreach (NetworkInterface n in UpCards())
        {
            long bps = 0;
            try { bps = n.Speed; } catch { }
            // Linux tells the real link speed (Mb/s, -1 when unknown) in /sys.
            string sys = "/sys/class/net/" + n.Name + "/speed";
            if (File.Exists(sys)) { long mb; try { bps = long.TryParse(File.ReadAllText(sys).Trim(), out mb) ? mb * 1000000L : 0; } catch { bps = 0; } }
            if (bps <= 0 || bps > 4000000000000L) bps = 0;
            string name = n.Name + (n.Description != n.Name ? " (" + n.Description + ")" : string.Empty)
                        + (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && !Regex.IsMatch(n.Name + n.Description, "Wi-?Fi", RegexOptions.IgnoreCase) ? " Wi-Fi" : string.Empty);
            string speed = bps == 0 ? "unknown speed" : bps >= 1000000000L ? (bps / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + " Gb/s" : (bps / 1e6).ToString("0", CultureInfo.InvariantCulture) + " Mb/s";
            foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                IPAddress mask = null;
                try { mask = a.IPv4Mask; } catch { }
                list.Add(new Nic { Ip = a.Address.ToString(), Name = name, Bps = bps, Speed = speed, Mask = mask });
            }
        }
        return list;
    }

    /// <summary>Bytes sent and received so far on the card with this IP; "" or 0.0.0.0 adds up every card.</summary>
    public static bool NicBytes(string ip, out long sent, out long received)
    {
        sent = 0; received = 0;
        bool all = string.IsNullOrEmpty(ip) || ip == "0.0.0.0", found = false;
        try
        {
            foreach (NetworkInterface n in UpCards())
            {
                if (!all && !n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == ip)) continue;
                IPv4InterfaceStatistics st = n.GetIPv4Statistics();
                sent += st.BytesSent; received += st.BytesReceived; found = true;
            }
        }
        catch { sent = 0; received = 0; return false; }
        return found;
    }

    /// <summary>The broadcast address of every card's subnet, and 255.255.255.255.</summary>
    public static List<IPAddress> Broadcasts()
    {
        var list = new List<IPAddress>();
        foreach (Nic n in Nics())
        {
            IPAddress b = Broadcast(n);
            if (b != null && !list.Contains(b)) list.Add(b);
        }
        list.Add(IPAddress.Broadcast);
        return list;
    }

    /// <summary>The broadcast address of the card's subnet, or null when its mask is unknown.</summary>
    internal static IPAddress Broadcast(Nic n)
    {
        if (n.Mask == null) return null;
        byte[] ip = IPAddress.Parse(n.Ip).GetAddressBytes(), m = n.Mask.GetAddressBytes();
        if (m.Length != 4 || m.All(x => x == 0)) return null;
        for (int i = 0; i < 4; i++) ip[i] = (byte)(ip[i] | ~m[i]);
        return new IPAddress(ip);
    }

    /// <summary>True when a TCP connection opens within ms. Never throws.</summary>
    public static bool CanConnect(string host, int port, int ms)
    {
        try
        {
            using (var c = new TcpClient())
            {
                IAsyncResult ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ms)) return false;
                c.EndConnect(ar);
                return c.Connected;
            }
        }
        catch { return false; }
    }

    /// <summary>SHA-256 of a file as 64 lowercase hex; progress gets the fraction done (at most 4 calls a second).</summary>
    public static string FileSha256(string path, Action<double> progress)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] buf = new byte[2 << 20];
            long done = 0, len = Math.Max(1, fs.Length);
            DateTime shown = DateTime.MinValue;
            for (int n; (n = fs.Read(buf, 0, buf.Length)) > 0;)
            {
                sha.TransformBlock(buf, 0, n, null, 0);
                done += n;
                if (progress != null && (DateTime.Now - shown).TotalMilliseconds >= 250) { shown = DateTime.Now; progress(Math.Min(1, done / (double)len)); }
            }
            sha.TransformFinalBlock(buf, 0, 0);
            if (progress != null) progress(1);
            return Hex(sha.Hash);
        }
    }

    /// <summary>The pool key as compared: no blanks or dashes, upper case.</summary>
    public static string Normal(string key)
    {
        return Regex.Replace(key ?? string.Empty, @"[\s\-]", string.Empty).ToUpperInvariant();
    }

    /// <summary>A new random pool key: 30 base32 characters (150 bits) in groups of five.</summary>
    public static string NewKey()
    {
        const string abc = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        byte[] r = new byte[30];
        using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(r);
        var s = new StringBuilder();
        for (int i = 0; i < 30; i++) { if (i > 0 && i % 5 == 0) s.Append('-'); s.Append(abc[r[i] & 31]); }
        return s.ToString();
    }

    // ---------- pool key proofs (used by PoolAgent and PoolClient) ----------

    internal static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", string.Empty).ToLowerInvariant(); }

    internal static string Nonce()
    {
        byte[] b = new byte[16];
        using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
        return Hex(b);
    }

    /// <summary>The secret both ends derive from the pool key; null when the key is too short to count.</summary>
    internal static byte[] Secret(string key)
    {
        string k = Normal(key);
        if (k.Length < 20) return null;
        using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes("LabHerd pool v1|" + k));
    }

    /// <summary>HMAC-SHA256 of text under the secret, as hex; "" without a secret.</summary>
    internal static string Mac(byte[] secret, string text)
    {
        if (secret == null) return string.Empty;
        using (var h = new HMACSHA256(secret)) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>One LF-ended UTF-8 line (CR dropped); null at the end of the stream.</summary>
    internal static string ReadLine(Stream s, int max)
    {
        var b = new MemoryStream();
        for (int c; ;)
        {
            c = s.ReadByte();
            if (c < 0) { if (b.Length == 0) return null; break; }
            if (c == 10) break;
            if (c != 13) b.WriteByte((byte)c);
            if (b.Length > max) throw new IOException("line too long");
        }
        return Encoding.UTF8.GetString(b.GetBuffer(), 0, (int)b.Length);
    }

    internal static void WriteLine(Stream s, string line)
    {
        byte[] b = Encoding.UTF8.GetBytes(line + "\n");
        s.Write(b, 0, b.Length); s.Flush();
    }
}
