/*
 * Parses minimal HTTP/1.1 requests by hand from raw TCP connections. It either lists the pool's
 * targets as models or forwards a completion request body to one target function and returns that
 * function's string as the response. Start opens the listener and a background accept thread, and
 * each accepted connection is handled on its own thread. ApiKey and Targets are called again on
 * every request, so the key and the pool can change while the listener runs. All handler threads
 * share one counter for round-robin selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// A minimal OpenAI-compatible front door for a heterogeneous pool.
///
/// External frontends can point OPENAI_API_BASE at http://host:port/v1
/// without knowing there are several differently-sized models behind it.
///
/// Routing: "rig:name" picks that sub-agent explicitly; otherwise requests are
/// spread round-robin across the connected rigs.
///
/// POST /v1/chat/completions  POST /v1/completions  GET /v1/models
/// </summary>
internal class PoolRouter
{
    /// <summary>
    /// Log defaults to a no-op. ApiKey and Targets are invoked on every request, so they must be
    /// assigned before the first connection arrives.
    /// </summary>
    public Action<string> Log = s => { };
    public Func<string>                                       ApiKey;
    /// <summary>
    /// Each pair holds a rig name, advertised as "rig:" plus the name, and a function that takes
    /// request JSON and returns response JSON.
    /// </summary>
    public Func<List<KeyValuePair<string, Func<string, string>>>> Targets;

    System.Net.Sockets.TcpListener tcp;
    /// <summary>
    /// The flag is volatile so the accept thread sees the write made by Stop.
    /// </summary>
    volatile bool run;
    /// <summary>
    /// Round-robin counter shared by all handler threads; it is only advanced through
    /// Interlocked.Increment.
    /// </summary>
    int next;

    public bool Running { get { return run; } }

    public void Start(string ip, int port)
    {
        tcp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(ip), port);
        tcp.Start();
        run = true;
        new System.Threading.Thread(Loop) { IsBackground = true, Name = "pool-router" }.Start();
    }

    public void Stop()
    {
        run = false;
        // Stopping the listener makes the blocked AcceptTcpClient throw, and Loop then exits
        // because run is already false.
        try { tcp.Stop(); } catch { }
    }

    void Loop()
    {
        while (run)
        {
            System.Net.Sockets.TcpClient c;
            // While the listener is running, a failed accept is skipped and the loop waits for the
            // next client.
            try { c = tcp.AcceptTcpClient(); }
            catch { if (!run) break; continue; }
            new System.Threading.Thread(() => Handle(c)) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Reads one byte at a time so bytes after the headers stay in the stream for the body read. LF
    /// ends the line and CR is dropped. The line is cut off after 65536 characters. At end of
    /// stream it returns whatever was read, possibly empty.
    /// </summary>
    static string ReadLineBytes(Stream s)
    {
        var b = new StringBuilder();
        int c;
        while ((c = s.ReadByte()) >= 0)
        {
            if (c == 10) break;
            if (c != 13) b.Append((char)c);
            if (b.Length > 65536) break;
        }
        return b.ToString();
    }

    // ---------- response helpers ----------

    void Send(Stream s, int code, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        // The status text is "OK" only for 200. Content-Length counts UTF-8 bytes, not characters.
        byte[] head = Encoding.ASCII.GetBytes(
            "HTTP/1.1 " + code + (code == 200 ? " OK" : " Error") + "\r\n" +
            "Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
        s.Write(head, 0, head.Length); s.Write(body, 0, body.Length); s.Flush();
    }

    static string Err(string m)
    {
        return PoolNet.Json(new Dictionary<string, object> {
            { "error", new Dictionary<string, object> { { "message", m }, { "type", "pool_router" } } } });
    }

    // ---------- request handling ----------

    void Handle(System.Net.Sockets.TcpClient c)
    {
        using (c)
        {
            try
            {
                // A stalled read throws after 30 seconds; the outer catch logs the error and the
                // connection is closed.
                c.ReceiveTimeout = 30000;
                System.Net.Sockets.NetworkStream stream = c.GetStream();

                // A line like "POST /v1/completions HTTP/1.1" splits into method, path and
                // version. A request line with fewer than two parts is dropped without a reply.
                string[] first = ReadLineBytes(stream).Split(new char[] { ' ' });
                if (first.Length < 2) return;

                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // An empty line or end of stream ends the headers. A repeated header overwrites
                // the earlier value.
                for (string line; (line = ReadLineBytes(stream)) != string.Empty;)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }

                // Authentication. Open when no key is set.
                string key = ApiKey();
                if (!string.IsNullOrEmpty(key))
                {
                    string auth;
                    headers.TryGetValue("Authorization", out auth);
                    // A missing Authorization header is compared as an empty string, so it fails
                    // whenever a key is set.
                    if (!PoolNet.Same(auth ?? string.Empty, "Bearer " + key))
                    { Send(stream, 401, Err("Missing or wrong API key.")); return; }
                }

                int length = 0;
                string cl;
                if (headers.TryGetValue("Content-Length", out cl)) int.TryParse(cl, out length);
                // A missing or unparsable length reads no body. Otherwise the length is clamped to
                // 0..32 MiB, so -5 becomes 0.
                byte[] rawBody = new byte[Math.Max(0, Math.Min(length, 32 * 1024 * 1024))];
                int got = 0;
                // Read can return fewer bytes than asked for, so the loop repeats. It stops early
                // at end of stream, and got records how many bytes arrived.
                for (; got < rawBody.Length;)
                {
                    int n = stream.Read(rawBody, got, rawBody.Length - got);
                    if (n <= 0) break;
                    got += n;
                }

                List<KeyValuePair<string, Func<string, string>>> targets = Targets();
                // The query string is stripped, so "/v1/models?x=1" matches "/v1/models".
                string method = first[0], path = first[1].Split(new char[] { '?' })[0];

                // GET /v1/models -- advertise the sub-agents as individually addressable.
                if (method == "GET" && (path == "/v1/models"))
                {
                    var data = new List<Dictionary<string, object>>();
                    foreach (var t in targets)
                        data.Add(new Dictionary<string, object> {
                            { "id", "rig:" + t.Key }, { "object", "model" }, { "owned_by", "pool" } });
                    Send(stream, 200, PoolNet.Json(new Dictionary<string, object> {
                        { "object", "list" }, { "data", data.ToArray() } }));
                    return;
                }

                if (method != "POST" || (path != "/v1/chat/completions" && path != "/v1/completions"))
                { Send(stream, 404, Err("Use POST /v1/chat/completions or GET /v1/models.")); return; }

                // Answering 503 on an empty pool also keeps the modulo below from dividing by
                // zero.
                if (targets.Count == 0) { Send(stream, 503, Err("No sub-agent rigs are connected.")); return; }

                var body = PoolNet.Parse(Encoding.UTF8.GetString(rawBody, 0, got))
                           ?? new Dictionary<string, object>();
                string model = PoolNet.S(body, "model");
                // Streaming is forced off because the reply goes out as one body with a fixed
                // Content-Length.
                body["stream"] = false;

                // "rig:name" is matched case-insensitively. A model without the prefix, or with an
                // unknown name, falls back to round-robin.
                KeyValuePair<string, Func<string, string>> target =
                    model.StartsWith("rig:")
                        ? targets.FirstOrDefault(t => ("rig:" + t.Key).Equals(model, StringComparison.OrdinalIgnoreCase))
                        : default(KeyValuePair<string, Func<string, string>>);
                if (target.Value == null)
                    target = targets[Math.Abs(System.Threading.Interlocked.Increment(ref next)) % targets.Count];

                Log("API request -> " + target.Key);
                // The target's string is sent verbatim as 200. If the target throws, the reply is
                // a 502 naming the rig.
                try { Send(stream, 200, target.Value(PoolNet.Json(body))); }
                catch (Exception ex) { Send(stream, 502, Err(target.Key + ": " + ex.Message)); }
            }
            catch (Exception ex) { Log("Router error: " + ex.Message); }
        }
    }
}
