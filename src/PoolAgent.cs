using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// The pool agent every rig in MASTER or HELPER mode runs: answers the pool search on UDP 47901
/// and the commands of rigs with the same pool key on TCP 47900, one connection per command.
///
/// TCP: the agent sends "LabHerd 1 &lt;nonce&gt;"; the caller sends "&lt;its nonce&gt; &lt;mac&gt; {cmd,args}";
/// the agent answers "&lt;mac&gt; {ok,data|error}". Both macs are HMAC-SHA256 under a secret made from
/// the pool key, over both nonces and the text, so each side proves the key to the other.
/// </summary>
class PoolAgent
{
    const int FindPort = 47901;
    public string BindIp = "0.0.0.0", Version = string.Empty;
    public volatile string AppSha = string.Empty;
    public int Port = 47900;
    public Func<string> Key, Name;
    public Action<string> Log = s => { };
    public Func<Dictionary<string, object>> Status;
    public Func<string, string, Dictionary<string, object>, Dictionary<string, object>> Control;
    public Func<string, string> Chat, Hash;

    TcpListener tcp;
    UdpClient udp, bcast;
    volatile bool run;
    Thread accept, find, findAll;
    readonly Dictionary<string, DateTime> badKeyAt = new Dictionary<string, DateTime>();

    /// <summary>Binds both ports or throws (and then holds neither).</summary>
    public void Start()
    {
        IPAddress ip = IPAddress.Parse(string.IsNullOrEmpty(BindIp) ? "0.0.0.0" : BindIp);
        try
        {
            tcp = new TcpListener(ip, Port);
            // Lets a new agent take the port while old connections linger in TIME_WAIT (Linux);
            // it never lets two agents listen on one port there.
            if (Environment.OSVersion.Platform == PlatformID.Unix) tcp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            tcp.Start();
            // On the chosen card too: Windows hands such a socket that card's broadcasts, and two
            // rigs on one PC (two addresses) can both answer.
            udp = new UdpClient(new IPEndPoint(ip, FindPort));
            // Linux hands a socket bound to one address none of the broadcasts: there the card's
            // broadcast address gets a socket of its own (shared by the rigs on that subnet).
            PoolNet.Nic nic = Environment.OSVersion.Platform != PlatformID.Unix ? null : PoolNet.Nics().Find(n => n.Ip == BindIp);
            IPAddress b = nic == null ? null : PoolNet.Broadcast(nic);
            if (b != null)
            {
                bcast = new UdpClient();
                bcast.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                bcast.Client.Bind(new IPEndPoint(b, FindPort));
            }
        }
        catch { Stop(); throw; }
        run = true;
        (accept = new Thread(Accept) { IsBackground = true, Name = "pool-agent" }).Start();
        (find = new Thread(() => Answer(udp)) { IsBackground = true, Name = "pool-find" }).Start();
        if (bcast != null) (findAll = new Thread(() => Answer(bcast)) { IsBackground = true, Name = "pool-find" }).Start();
    }

    /// <summary>Frees both ports before it returns, so a new agent can bind them at once.</summary>
    public void Stop()
    {
        run = false;
        // The loops wait in short polls, never in a blocking call a close might not end.
        foreach (Thread t in new[] { accept, find, findAll }) if (t != null && t != Thread.CurrentThread) t.Join(2000);
        try { if (tcp != null) tcp.Stop(); } catch { }
        try { if (udp != null) udp.Close(); } catch { }
        try { if (bcast != null) bcast.Close(); } catch { }
    }

    // ---------- discovery ----------

    /// <summary>Answers the probes that reach u, always from the agent's own address.</summary>
    void Answer(UdpClient u)
    {
        byte[] b = new byte[2049];
        while (run)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { if (!u.Client.Poll(200000, SelectMode.SelectRead)) continue; n = u.Client.ReceiveFrom(b, ref from); }
            catch { if (!run) break; Thread.Sleep(10); continue; }
            if (n > 2048) continue;
            try
            {
                Dictionary<string, object> d = PoolNet.Parse(Encoding.UTF8.GetString(b, 0, n));
                string nonce = PoolNet.S(d, "n");
                if (PoolNet.S(d, "app") != "LabHerd" || PoolNet.S(d, "op") != "find" || nonce.Length > 64) continue;
                // Every rig answers, whatever key it holds; only the mac tells the asker it is in its pool.
                string name = Name(), ip = BindIp == "0.0.0.0" ? string.Empty : BindIp, ver = Version ?? string.Empty, sha = AppSha ?? string.Empty;
                byte[] o = Encoding.UTF8.GetBytes(PoolNet.Json(new Dictionary<string, object>
                {
                    { "op", "here" }, { "n", nonce }, { "name", name }, { "port", Port }, { "ip", ip }, { "ver", ver }, { "sha", sha },
                    { "mac", PoolNet.Mac(PoolNet.Secret(Key()), "here|" + nonce + "|" + name + "|" + Port + "|" + ip + "|" + ver + "|" + sha) }
                }));
                udp.Client.SendTo(o, from);
            }
            catch { }
        }
    }

    // ---------- commands ----------

    void Accept()
    {
        while (run)
        {
            TcpClient c;
            try { if (!tcp.Server.Poll(200000, SelectMode.SelectRead)) continue; c = tcp.AcceptTcpClient(); }
            catch { if (!run) break; Thread.Sleep(10); continue; }
            if (!run) { c.Close(); break; }
            new Thread(() => Serve(c)) { IsBackground = true, Name = "pool-call" }.Start();
        }
    }

    void Serve(TcpClient c)
    {
        using (c)
        {
            try
            {
                NetworkStream ns = c.GetStream();
                Stream rd = new BufferedStream(ns);
                string sn = PoolNet.Nonce();
                PoolNet.WriteLine(ns, "LabHerd 1 " + sn);
                ns.ReadTimeout = 30000;
                string line = PoolNet.ReadLine(rd, 64 << 20);
                if (line == null) return;
                IPAddress fa = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
                string from = (fa.IsIPv4MappedToIPv6 ? fa.MapToIPv4() : fa).ToString();
                string[] p = line.Split(new[] { ' ' }, 3);
                string name = Name();
                byte[] secret = PoolNet.Secret(Key());
                string err = secret == null ? name + " has no pool key set."
                    : p.Length < 3 || !PoolNet.Same(p[1], PoolNet.Mac(secret, "req|" + sn + "|" + p[0] + "|" + p[2])) ? "Wrong pool key: " + name + " uses a different pool key (compare the Key ID on both rigs)."
                    : null;
                string rep;
                if (err != null)
                {
                    if (secret != null) BadKey(from);
                    rep = "- " + PoolNet.Json(new Dictionary<string, object> { { "ok", false }, { "error", err } });
                }
                else
                {
                    // No time limit once the request is in: prime, hash and chat may take hours.
                    ns.ReadTimeout = Timeout.Infinite;
                    string body;
                    try
                    {
                        Dictionary<string, object> q = PoolNet.Parse(p[2]);
                        object a; q.TryGetValue("args", out a);
                        body = PoolNet.Json(new Dictionary<string, object> { { "ok", true }, { "data", Do(PoolNet.S(q, "cmd"), from, a as Dictionary<string, object> ?? new Dictionary<string, object>()) } });
                    }
                    catch (Exception ex) { body = PoolNet.Json(new Dictionary<string, object> { { "ok", false }, { "error", ex.Message } }); }
                    rep = PoolNet.Mac(secret, "rep|" + sn + "|" + p[0] + "|" + body) + " " + body;
                }
                PoolNet.WriteLine(ns, rep);
                // The caller closes first, so the agent's port is not left in TIME_WAIT.
                ns.ReadTimeout = 5000;
                try { while (rd.ReadByte() >= 0) { } } catch { }
            }
            // A port check (connect, then close) or a caller gone midway: nothing to tell.
            catch { }
        }
    }

    /// <summary>status, hash and chat are the agent's own; everything else is the rig's (Control).</summary>
    string Do(string cmd, string from, Dictionary<string, object> a)
    {
        if (cmd == "status" && Status != null) return PoolNet.Json(Status());
        if (cmd == "hash" && Hash != null) return PoolNet.Json(new Dictionary<string, object> { { "file", PoolNet.S(a, "file") }, { "sha256", Hash(PoolNet.S(a, "file")) } });
        if (cmd == "chat" && Chat != null) return Chat(PoolNet.S(a, "body"));
        if (Control == null || cmd == "status" || cmd == "hash" || cmd == "chat") throw new Exception("Unknown command '" + cmd + "'");
        return PoolNet.Json(Control(cmd, from, a) ?? new Dictionary<string, object>());
    }

    void BadKey(string ip)
    {
        lock (badKeyAt)
        {
            DateTime last;
            if (badKeyAt.TryGetValue(ip, out last) && (DateTime.Now - last).TotalSeconds < 60) return;
            badKeyAt[ip] = DateTime.Now;
        }
        Log("Refused a request from " + ip + ": it uses a different pool key.");
    }
}
