// Part of the llama.cpp stand-in (see Program.cs): llama-server serving a model. It places the tensors by
// the flags it got (-ngl, -ts, -sm, --device, -ot, --no-kv-offload, -c/-ctk/-ctv), reads them, logs the
// buffer sizes as llama.cpp does, and answers HTTP with text made from the prompt, its speed from where
// the weights sit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

class Server {
    readonly Dictionary<string, List<string>> a;
    string key, alias; int nPredict, task; volatile bool ready; double secPerToken;
    readonly JavaScriptSerializer js = new JavaScriptSerializer();

    public Server(Dictionary<string, List<string>> args) { a = args; }
    string Get(string k, string d = null) { return Program.Get(a, k, d); }
    double Num(string k, double d) { return Program.Num(a, k, d); }
    static void Log(string s) { Console.Error.WriteLine(s); }
    static string Mib(long b) { return (b / 1048576.0).ToString("0.00", Program.Inv); }
    static string Buf(string dev, string kind, long b) { return dev.PadLeft(12) + " " + kind + " buffer size = " + Mib(b).PadLeft(10) + " MiB"; }

    /// --override-kv ARCH.expert_used_count=int:N, the override LabHerd passes; others are logged only.
    public static void Overrides(Dictionary<string, List<string>> a, ModelInfo m) {
        List<string> ov; if (!a.TryGetValue("--override-kv", out ov)) return;
        foreach (var o in ov) {
            if (o.StartsWith(m.Arch + ".expert_used_count=")) m.ExpertsUsed = int.Parse(o.Substring(o.IndexOf(':') + 1));
            Log("validate_override: Using metadata override " + o);
        }
    }

    public int Run() {
        string mf = Get("-m"), host = Get("--host", "127.0.0.1");
        int port = (int)Num("--port", 8080); key = Get("--api-key"); nPredict = (int)Num("-n", -1); alias = Get("--alias", Path.GetFileName(mf));
        Log("build: " + Program.Build + " (" + Program.Commit + ") with the LabHerd stand-in for " + Environment.OSVersion.Platform);
        // listen first: /health says 503 while the model loads
        try {
            IPAddress ip; if (!IPAddress.TryParse(host, out ip)) ip = Dns.GetHostAddresses(host).First(x => x.AddressFamily == AddressFamily.InterNetwork);
            var tl = new TcpListener(ip, port); tl.Start();
            new Thread(() => { while (true) { var c = tl.AcceptTcpClient(); new Thread(() => Handle(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        } catch { Log("main: couldn't bind HTTP server socket, hostname: " + host + ", port: " + port); return 1; }

        Log("main: loading model");
        var m = Program.Open(a);
        if (m == null) return 1;
        Overrides(a, m);
        int nl = m.Layers, nExp = m.Experts, nUsed = m.ExpertsUsed;
        long embd = m.Embd, heads = Math.Max(1, m.Heads), kvDim = m.KvHeads * (m.KeyLen > 0 ? m.KeyLen : embd / heads);
        long vocab = m.Tensors.Where(t => t.Name == "token_embd.weight" && t.Ne.Length > 1).Select(t => t.Ne[1]).FirstOrDefault();
        Log("print_info: arch = " + m.Arch + ", n_layer = " + nl + ", n_embd = " + embd + ", n_expert = " + nExp + ", n_expert_used = " + nUsed);

        // ---- devices: --device picks from the local and RPC ones; -sm none keeps only the first one ----
        var problems = new List<string>();
        var all = Program.AllDevices(a, problems);
        if (problems.Count > 0) { foreach (var p in problems) Log(p); Log("main: failed to load the model"); return 1; }
        var devs = all; string dl = Get("--device");
        if (dl != null) devs = dl == "none" ? new List<Dev>() : dl.Split(',').Select(id => all.FirstOrDefault(x => x.Id == id.Trim()) ?? Bad<Dev>("--device", "invalid device: " + id)).ToList();
        foreach (var d in devs) Log("llama_model_load_from_file_impl: using device " + d.Id + " (" + (d.Ep != null ? d.Ep + " " : string.Empty) + d.Desc + ") - " + d.Free + " MiB free");
        var gpu = Get("-sm") == "none" ? devs.Take(1).ToList() : devs;
        int ngl = (int)Num("-ngl", -1); if (ngl < 0 || ngl > nl + 1) ngl = nl + 1; if (gpu.Count == 0) ngl = 0;
        int start = nl - Math.Min(ngl, nl);
        var split = gpu.Select(d => (double)d.Free).ToArray(); string ts = Get("-ts");
        if (ts != null && gpu.Count > 1) { var t = ts.Split(',', '/').Select(x => double.Parse(x, Program.Inv)).ToArray(); split = gpu.Select((d, i) => i < t.Length ? t[i] : 0).ToArray(); }
        double sum = split.Sum(); if (sum <= 0) { split = gpu.Select(d => 1.0).ToArray(); sum = gpu.Count; }
        // layer il (il == nl: the output layer) -> its device: the offloaded layers cut by the split's fractions
        Func<int, Dev> at = il => {
            if (gpu.Count == 0 || il < start || (il == nl && ngl <= nl)) return null;
            double f = (il - start) / (double)ngl, cum = 0;
            for (int i = 0; i < gpu.Count; i++) { cum += split[i] / sum; if (f < cum - 1e-9) return gpu[i]; }
            return gpu[gpu.Count - 1];
        };
        // -ot PATTERN=BUFT,... : the first pattern that matches a tensor's name decides
        var rules = new List<Tuple<Regex, Dev>>(); List<string> ots;
        if (a.TryGetValue("-ot", out ots)) foreach (var r in ots.SelectMany(x => x.Split(',')).Where(x => x != string.Empty)) {
            int eq = r.LastIndexOf('='); string bt = eq > 0 ? r.Substring(eq + 1) : "?";
            var d = bt == "CPU" ? null : all.FirstOrDefault(x => x.Buft == bt) ?? Bad<Dev>("-ot", "unknown buffer type: " + bt + " (known: CPU, " + string.Join(", ", all.Select(x => x.Buft).ToArray()) + ")");
            rules.Add(Tuple.Create(new Regex(r.Substring(0, eq)), d));
        }
        var place = m.Tensors.ToDictionary(t => t, t => {
            var rule = rules.FirstOrDefault(x => x.Item1.IsMatch(t.Name));
            return rule != null ? rule.Item2 : t.Layer >= 0 ? at(t.Layer) : t.Name.StartsWith("output") ? at(nl) : null;
        });
        bool mmap = Get("--load-mode") != "none";
        Log("load_tensors: loading model tensors, this can take a while... (mmap = " + mmap.ToString().ToLower() + ")");
        Log("load_tensors: offloaded " + Enumerable.Range(0, nl + 1).Count(il => at(il) != null) + "/" + (nl + 1) + " layers to GPU");
        var bytes = devs.Union(place.Values.Where(d => d != null)).ToDictionary(d => d, d => m.Tensors.Where(t => place[t] == d).Sum(t => t.NBytes));
        // Only the device's reported free MiB is compared with the summed tensor bytes and nothing
        // is allocated, whereas llama.cpp reports out of memory when the backend allocation itself
        // fails.
        foreach (var b in bytes.Where(x => x.Value > 0)) { Log("load_tensors: " + Buf(b.Key.Buft, "model", b.Value)); if (b.Value / 1048576 > b.Key.Free) return Oom(b.Key, b.Value); }
        Log("load_tensors: " + Buf(mmap ? "CPU_Mapped" : "CPU", "model", m.Tensors.Where(t => place[t] == null).Sum(t => t.NBytes)));

        // ---- read the data (a row of progress dots, one per 1%); the RPC devices' tensors go to their rpc-server ----
        long total = Math.Max(1, m.Tensors.Sum(t => t.NBytes)), done = 0; int dots = 0; var buf = new byte[1 << 20];
        Action dot = () => { for (; dots < done * 100 / total; dots++) { Console.Error.Write('.'); Thread.Sleep(4); } };
        foreach (var t in m.Tensors.Where(x => place[x] == null || place[x].Ep == null))
            using (var f = new FileStream(t.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                f.Seek(t.Offset, SeekOrigin.Begin);
                // The tensor bytes are read only to advance the progress dots and are then
                // dropped, whereas llama.cpp keeps them in its CPU or device buffers.
                for (long left = t.NBytes, n; left > 0 && (n = f.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0; left -= n) { done += n; dot(); }
            }
        foreach (var ep in bytes.Keys.Where(d => d.Ep != null && bytes[d] > 0).Select(d => d.Ep).Distinct().ToList()) {
            string err; var mine = m.Tensors.Where(t => place[t] != null && place[t].Ep == ep).ToList();
            try { err = Rpc.Store(ep, mine.Select(t => Tuple.Create(place[t].Sub, t))); } catch (Exception e) { err = e.Message; }
            if (err != null) { Log("\nllama_model_load: error loading model: RPC server " + ep + ": " + err + "\nmain: exiting due to model loading error"); return 1; }
            done += mine.Sum(t => t.NBytes); dot();
        }
        done = total; dot(); Console.Error.WriteLine();

        // ---- context: KV cache (per layer, on its layer's device unless --no-kv-offload) and compute buffers ----
        long ctx = (long)Num("-c", 0), ub = (long)Num("-ub", 512); if (ctx <= 0) ctx = m.CtxTrain;
        // Any cache type name not listed here is sized at 18/32 bytes per element instead of being
        // refused, whereas llama.cpp rejects a -ctk or -ctv type it does not know.
        Func<string, double> per = ty => ty == "f32" ? 4 : ty == "f16" || ty == "bf16" ? 2 : ty == "q8_0" ? 34 / 32.0 : ty == "q5_1" ? 24 / 32.0 : ty == "q5_0" ? 22 / 32.0 : ty == "q4_1" ? 20 / 32.0 : 18 / 32.0;
        long kvLayer = (long)(ctx * kvDim * (per(Get("-ctk", "f16")) + per(Get("-ctv", "f16"))));
        Log("llama_context: n_ctx = " + ctx + ", n_batch = " + Num("-b", 2048) + ", n_ubatch = " + ub + ", flash_attn = " + Get("-fa", "auto"));
        var kvOn = Enumerable.Range(0, nl).GroupBy(il => a.ContainsKey("--no-kv-offload") ? null : at(il)).ToDictionary(g => g.Key ?? new Dev { Id = "CPU" }, g => g.Count() * kvLayer);
        foreach (var k in kvOn) { Log("llama_kv_cache: " + Buf(k.Key.Buft, "KV", k.Value)); if (k.Key.Id != "CPU" && (bytes[k.Key] += k.Value) / 1048576 > k.Key.Free) return Oom(k.Key, k.Value); }
        bool fa = Get("-fa") != "off";
        foreach (var d in bytes.Keys.Where(x => bytes[x] > 0).ToList()) {
            // Compute buffer sizes come from this fixed formula in ubatch, embedding size,
            // context, heads and vocabulary, whereas llama.cpp sizes them by reserving its
            // worst-case compute graph.
            long cb = ub * embd * 24 + (fa ? 0 : ub * Math.Min(ctx, 8192) * heads * 4) + (at(nl) == d ? ub * vocab * 4 : 0);
            Log("llama_context: " + Buf(d.Buft, "compute", cb)); if ((bytes[d] + cb) / 1048576 > d.Free) return Oom(d, cb);
        }
        Log("llama_context: " + Buf(devs.Count > 0 && devs[0].Ep == null ? Regex.Replace(devs[0].Id, @"\d+$", string.Empty) + "_Host" : "CPU", "compute", ub * embd * 8 + (at(nl) == null ? ub * vocab * 4 : 0)));

        // ---- the expert shelf (--moe-cache-mib): a cache on the first GPU for the experts left in RAM ----
        double shelf = Num("--moe-cache-mib", 0);
        var hostExp = m.Tensors.Where(t => t.Name.Contains("_exps") && place[t] == null).ToList();
        long most = hostExp.GroupBy(t => t.Layer).Select(g => g.Sum(t => t.NBytes)).DefaultIfEmpty(0).Max();
        if (shelf > 0 && (hostExp.Count == 0 || gpu.Count == 0)) Log("llama_moe_cache: no layer has all of its experts in host memory, the cache is not used");
        else if (shelf > 0 && shelf * 1048576 < most) Log("llama_moe_cache: MoE cache budget is too small for some layers (" + shelf + " MiB < " + Mib(most) + " MiB)");
        else if (shelf > 0) Log("llama_moe_cache: " + gpu[0].Buft + " MoE cache size = " + shelf.ToString("0.00", Program.Inv) + " MiB for " + Mib(hostExp.Sum(t => t.NBytes)) + " MiB of host experts");

        // speed: each token reads every weight once (of the experts only the used share), at its place's bandwidth
        secPerToken = 0.0015 + bytes.Keys.Where(d => d.Ep != null && bytes[d] > 0).Select(d => d.Ep).Distinct().Count() * 0.0008 + m.Tensors.Where(t => t.Name != "token_embd.weight")
            .Sum(t => t.NBytes * (t.Name.Contains("_exps") && nExp > 0 ? Math.Min(1, (double)nUsed / nExp) : 1) / (place[t] == null ? 40e9 : place[t].Ep == null ? 500e9 : 300e9));
        Log("main: model loaded\nmain: server is listening on http://" + host + ":" + port + " - starting the main loop\nsrv  update_slots: all slots are idle");
        ready = true;
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static T Bad<T>(string flag, string msg) { throw new ArgError("error while handling argument \"" + flag + "\": " + msg); }

    static int Oom(Dev d, long b) {
        Log("ggml_backend_buffer_type_alloc_buffer: allocating " + Mib(b) + " MiB on device " + d.Buft + ": out of memory (" + d.Free + " MiB free)");
        Log("llama_model_load: error loading model: unable to allocate " + d.Buft + " buffer\nmain: exiting due to model loading error");
        return 1;
    }

    // ---------- HTTP ----------
    void Handle(TcpClient c) {
        try {
            using (c) {
                var s = c.GetStream(); c.ReceiveTimeout = 30000;
                var p = Rpc.Line(s).Split(' '); string path = p.Length > 1 ? p[1].Split('?')[0] : "/";
                var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string l; !string.IsNullOrEmpty(l = Rpc.Line(s));) { int i = l.IndexOf(':'); if (i > 0) h[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim(); }
                if (h.ContainsKey("Expect")) { var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"); s.Write(go, 0, go.Length); }
                // The body is read only by Content-Length, and each reply closes the connection,
                // so chunked request bodies and keep-alive, which llama-server's HTTP library
                // handles, are not supported here.
                var body = new byte[h.ContainsKey("Content-Length") ? int.Parse(h["Content-Length"]) : 0];
                for (int got = 0, n; got < body.Length && (n = s.Read(body, got, body.Length - got)) > 0;) got += n;
                string auth; h.TryGetValue("Authorization", out auth);
                if (path == "/health") { if (ready) Json(s, 200, new Dictionary<string, object> { { "status", "ok" } }); else Err(s, 503, "Loading model"); }
                else if (p[0] == "GET" && path == "/") Reply(s, 200, "text/html; charset=utf-8", "<html><body>llama.cpp stand-in serving " + alias + "</body></html>");
                else if (key != null && auth != "Bearer " + key) Err(s, 401, "Invalid API Key");
                else if (!ready) Err(s, 503, "Loading model");
                else if (p[0] == "POST" && (path == "/completion" || path == "/v1/chat/completions")) Complete(s, path != "/completion", Encoding.UTF8.GetString(body));
                else Err(s, 404, "File Not Found");
            }
        } catch (Exception) { }
    }

    void Complete(Stream s, bool chat, string text) {
        Dictionary<string, object> q; try { q = js.Deserialize<Dictionary<string, object>>(text); } catch { q = null; }
        string prompt = string.Empty, last = string.Empty; object o;
        if (q != null && chat && q.TryGetValue("messages", out o) && o is System.Collections.ArrayList)
            foreach (var mm in ((System.Collections.ArrayList)o).OfType<Dictionary<string, object>>()) {
                object c; string t = mm.TryGetValue("content", out c) ? Text(c) : string.Empty;
                prompt += t + "\n"; if (mm.TryGetValue("role", out c) && "user".Equals(c)) last = t;
            }
        else if (q != null && !chat && q.TryGetValue("prompt", out o)) prompt = last = Text(o);
        if (prompt == string.Empty) { Err(s, 400, chat ? "'messages' is required" : "'prompt' is required"); return; }
        int limit = q.TryGetValue("n_predict", out o) || q.TryGetValue("max_tokens", out o) ? Convert.ToInt32(o) : nPredict;
        if (limit < 0) limit = 256;
        // the answer: the last user message's words backwards, one token each
        var words = Regex.Matches(last, @"[\w'-]+").Cast<Match>().Select(x => x.Value).Reverse().Take(limit).ToList();
        string ans = string.Join(" ", words.ToArray()); if (ans != string.Empty) ans = char.ToUpperInvariant(ans[0]) + ans.Substring(1) + ".";
        int pn = Math.Max(1, Regex.Matches(prompt, @"\w+|[^\s\w]").Count), gn = words.Count;
        // Timings are made up from secPerToken and the sleep below is capped at 1000 ms, whereas
        // llama-server reports times it measured. Prompt tokens are priced at an eighth of a
        // generated token: with secPerToken 0.01, 40 prompt tokens give 50 ms.
        double pms = pn * secPerToken * 125, gms = gn * secPerToken * 1000, tps = 1 / secPerToken;
        Thread.Sleep((int)Math.Min(1000, pms + gms));
        Func<double, string> F = x => x.ToString("0.00", Program.Inv);
        Log("slot launch_slot_: id  0 | task " + Interlocked.Increment(ref task) + " | processing task");
        Log("prompt eval time = " + F(pms).PadLeft(10) + " ms / " + pn.ToString().PadLeft(5) + " tokens (" + F(pms / pn).PadLeft(8) + " ms per token, " + F(pn * 1000 / pms).PadLeft(8) + " tokens per second)");
        Log("       eval time = " + F(gms).PadLeft(10) + " ms / " + gn.ToString().PadLeft(5) + " tokens (" + F(1000 / tps).PadLeft(8) + " ms per token, " + F(tps).PadLeft(8) + " tokens per second)");
        Log("      total time = " + F(pms + gms).PadLeft(10) + " ms / " + (pn + gn).ToString().PadLeft(5) + " tokens");
        var timings = new Dictionary<string, object> { { "prompt_n", pn }, { "prompt_ms", pms }, { "prompt_per_token_ms", pms / pn }, { "prompt_per_second", pn * 1000 / pms },
            { "predicted_n", gn }, { "predicted_ms", gms }, { "predicted_per_token_ms", 1000 / tps }, { "predicted_per_second", tps } };
        string fin = gn >= limit ? "length" : "stop";
        if (!chat) { Json(s, 200, new Dictionary<string, object> { { "content", ans }, { "model", alias }, { "tokens_predicted", gn }, { "tokens_evaluated", pn }, { "stop", true }, { "timings", timings } }); return; }
        Json(s, 200, new Dictionary<string, object> { { "id", "chatcmpl-" + Guid.NewGuid().ToString("N") }, { "object", "chat.completion" }, { "created", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds },
            { "model", alias }, { "choices", new[] { new Dictionary<string, object> { { "index", 0 }, { "finish_reason", fin }, { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", ans } } } } } },
            { "usage", new Dictionary<string, object> { { "prompt_tokens", pn }, { "completion_tokens", gn }, { "total_tokens", pn + gn } } }, { "timings", timings } });
    }

    static string Text(object c) {
        var list = c as System.Collections.ArrayList;   // OpenAI content parts: [{"type":"text","text":...}]
        return list == null ? Convert.ToString(c) : string.Join("\n", list.OfType<Dictionary<string, object>>().Where(d => d.ContainsKey("text")).Select(d => Convert.ToString(d["text"])).ToArray());
    }

    void Json(Stream s, int code, object o) { Reply(s, code, "application/json; charset=utf-8", js.Serialize(o)); }
    void Err(Stream s, int code, string msg) { Json(s, code, new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", code }, { "message", msg } } } }); }
    static void Reply(Stream s, int code, string type, string body) {
        var b = Encoding.UTF8.GetBytes(body);
        var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + (code == 200 ? "OK" : code == 401 ? "Unauthorized" : code == 404 ? "Not Found" : code == 503 ? "Service Unavailable" : "Bad Request")
            + "\r\nContent-Type: " + type + "\r\nContent-Length: " + b.Length + "\r\nServer: llama.cpp\r\nConnection: close\r\n\r\n");
        s.Write(head, 0, head.Length); s.Write(b, 0, b.Length); s.Flush();
    }
}
