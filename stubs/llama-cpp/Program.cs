// Stand-in for llama.cpp's programs: llama-server (--list-devices, --version, --help, serving a model),
// rpc-server (lends this PC's devices to a llama-server on another rig) and llama-perplexity.
// llama.cpp is a whole inference engine and can't be had here, so this one small program does what
// LabHerd's callers need of them, written from those callers: it acts by the name it was started under
// (the build copies llama-server.exe to rpc-server.exe and llama-perplexity.exe).
// The GPUs are made up: they come from devices.txt beside the exe (or the file named by
// LLAMA_STANDIN_DEVICES), one "ID | description | MiB | MiB free" per line, and an optional "build N".
// llama-server asks an rpc-server stand-in for its devices over TCP with its own text protocol
// (see Rpc.cs). It reads the GGUF header of the model, places its tensors by the flags it got, reads
// the data, logs what llama.cpp logs, and answers HTTP with text made from the prompt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

class Dev { public string Id, Desc, Ep; public long MiB, Free; public int Sub; public string Buft { get { return Ep == null ? Id : "RPC" + Sub + "[" + Ep + "]"; } } }

class ArgError : Exception { public ArgError(string m) : base(m) { } }

static class Program {
    public static int Build = 6500;
    public const string Commit = "5ta1d1n";
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static string Dir { get { return Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location)); } }

    // every flag this stand-in knows: "aliases [VALUE]|help text"
    static readonly string[] Spec = {
        "-h,--help|this usage", "--version|version and build", "--list-devices|list the devices and exit", "-m,--model FNAME|model (first part of a split one)",
        "--rpc SERVERS|RPC servers, host:port,...", "-dev,--device LIST|devices to use (none = CPU only)", "-sm,--split-mode MODE|none, layer, row, tensor",
        "-ngl,--gpu-layers,--n-gpu-layers N|layers in VRAM", "-ts,--tensor-split SPLIT|share per device, e.g. 3,1", "-mg,--main-gpu INDEX|device for split mode none",
        "--fit MODE|fit to device memory: on, off", "-ot,--override-tensor PATTERN=BUFT,...|buffer type for tensors whose name matches",
        "--moe-cache-mib N|expert shelf in VRAM, MiB", "--moe-cache-cpu-share F|CPU share of shelf work, 0..1", "--override-kv KEY=TYPE:VALUE|override model metadata",
        "--load-mode MODE|mmap, mmap+mlock, none", "--lazy-mode MODE|read big tables lazily: on, off", "--mlock|keep the model in RAM", "--no-mmap|do not map the model",
        "--numa TYPE|distribute, isolate, numactl", "-c,--ctx-size N|context size (0 = the model's)", "--rope-scaling METHOD|none, linear, yarn", "--rope-scale N|RoPE scale",
        "--yarn-orig-ctx N|YaRN original context", "-ctk,--cache-type-k TYPE|K cache type: f32, f16, bf16, q8_0, q4_0, q4_1, iq4_nl, q5_0, q5_1",
        "-ctv,--cache-type-v TYPE|V cache type", "-fa,--flash-attn MODE|on, off, auto", "-b,--batch-size N|logical batch (2048)", "-ub,--ubatch-size N|physical batch (512)",
        "-np,--parallel N|server slots", "-t,--threads N|threads", "-tb,--threads-batch N|threads for prompts", "--prio N|priority 0..3", "-md,--model-draft FNAME|draft model",
        "--spec-type TYPE|speculative decoding type", "-devd,--device-draft LIST|devices for the draft", "-ngld,--gpu-layers-draft N|draft layers in VRAM",
        "--spec-draft-n-max N|most tokens to draft", "--mmproj FILE|multimodal projector", "--no-mmproj-offload|projector on the CPU", "--mmproj-device DEV|projector device",
        "-nkvo,--no-kv-offload|KV cache in RAM", "-cram,--cache-ram N|prompt cache, MiB", "--cache-reuse N|least chunk to reuse", "--temp N|temperature", "--top-p N|top-p",
        "--top-k N|top-k", "--min-p N|min-p", "--repeat-penalty N|repeat penalty", "--presence-penalty N|presence penalty", "-n,--n-predict N|tokens to predict (-1 = no limit)",
        "-s,--seed SEED|RNG seed", "--host HOST|address to listen on (127.0.0.1)", "--port PORT|port to listen on (8080)", "--api-key KEY|API key", "-a,--alias NAME|model name in the API",
        "--jinja|use the chat template", "--metrics|metrics endpoint", "--no-webui|no web page", "-f,--file FNAME|text to score (perplexity)", "--chunks N|most chunks (perplexity)",
        "-v,--verbose|log everything", "--log-disable|log nothing",
    };

    /// Parses argv by Spec into canonical flag (its last alias) -> values.
    public static Dictionary<string, List<string>> Parse(string[] argv) {
        var map = new Dictionary<string, string[]>();
        foreach (var s in Spec) { var head = s.Split('|')[0].Split(' '); var names = head[0].Split(','); foreach (var n in names) map[n] = new[] { names.Last(), head.Length > 1 ? head[1] : null }; }
        var r = new Dictionary<string, List<string>>();
        for (int i = 0; i < argv.Length; i++) {
            string[] f;
            if (!map.TryGetValue(argv[i], out f)) throw new ArgError("error: invalid argument: " + argv[i]);
            string v = null;
            if (f[1] != null) { if (++i >= argv.Length) throw new ArgError("error: expected value for argument: " + argv[i - 1]); v = argv[i]; }
            if (!r.ContainsKey(f[0])) r[f[0]] = new List<string>();
            r[f[0]].Add(v);
        }
        return r;
    }

    static void Help(string me) {
        Console.WriteLine("usage: " + me + " [options]\n\n----- common params -----\n");
        foreach (var s in Spec) { var p = s.Split('|'); Console.WriteLine(string.Format("{0,-44} {1}", p[0].Replace(",", ", "), p[1])); }
    }

    /// The made-up local GPUs (devices.txt); "build N" sets the build number.
    public static List<Dev> Local() {
        var list = new List<Dev>();
        string f = Environment.GetEnvironmentVariable("LLAMA_STANDIN_DEVICES");
        if (string.IsNullOrEmpty(f)) f = Path.Combine(Dir, "devices.txt");
        if (!File.Exists(f)) return list;
        foreach (var raw in File.ReadAllLines(f)) {
            var line = raw.Trim(); if (line == string.Empty || line.StartsWith("#")) continue;
            var b = Regex.Match(line, @"^build\s+(\d+)$"); if (b.Success) { Build = int.Parse(b.Groups[1].Value); continue; }
            var p = line.Split('|').Select(x => x.Trim()).ToArray();
            long mib, free;
            if (p.Length >= 3 && long.TryParse(p[2], out mib)) list.Add(new Dev { Id = p[0], Desc = p[1], MiB = mib, Free = p.Length > 3 && long.TryParse(p[3], out free) ? free : mib });
        }
        return list;
    }

    /// This machine's RAM, for the CPU device an rpc-server lends.
    public static Dev Cpu() {
        long tot = 16384, free = 12288;
        try {
            var mi = File.ReadAllText("/proc/meminfo");
            tot = long.Parse(Regex.Match(mi, @"MemTotal:\s*(\d+)").Groups[1].Value) / 1024;
            free = long.Parse(Regex.Match(mi, @"MemAvailable:\s*(\d+)").Groups[1].Value) / 1024;
        } catch { }
        return new Dev { Id = "CPU", Desc = "CPU", MiB = tot, Free = free };
    }

    static int Main(string[] argv) {
        string me = Path.GetFileNameWithoutExtension(typeof(Program).Assembly.Location).ToLowerInvariant();
        Local();
        try {
            if (me.Contains("rpc-server")) return Rpc.Serve(argv);
            var a = Parse(argv);
            if (a.ContainsKey("--version")) { Console.Error.WriteLine("version: " + Build + " (" + Commit + ")\nbuilt with the LabHerd stand-in (mono/.NET) for " + Environment.OSVersion.Platform); return 0; }
            if (a.ContainsKey("--help")) { Help(me); return 0; }
            if (a.ContainsKey("--list-devices")) return ListDevices(a);
            if (me.Contains("perplexity")) return Perplexity(a);
            return new Server(a).Run();
        } catch (ArgError e) {
            Console.Error.WriteLine(e.Message); return 1;
        }
    }

    public static string Get(Dictionary<string, List<string>> a, string k, string dflt = null) { List<string> v; return a.TryGetValue(k, out v) ? v.Last() : dflt; }

    public static double Num(Dictionary<string, List<string>> a, string k, double dflt) {
        string s = Get(a, k); if (s == null) return dflt;
        double d; if (!double.TryParse(s, NumberStyles.Float, Inv, out d)) throw new ArgError("error while handling argument \"" + k + "\": invalid number: " + s);
        return d;
    }

    /// Local devices plus the ones each rpc-server lends; failures go to stderr.
    public static List<Dev> AllDevices(Dictionary<string, List<string>> a, List<string> problems) {
        var list = Local();
        string rpc = Get(a, "--rpc");
        if (rpc != null) {
            int n = 0;
            foreach (var ep in rpc.Split(',').Select(x => x.Trim()).Where(x => x != string.Empty)) {
                try { foreach (var d in Rpc.Ask(ep)) { d.Id = "RPC" + n++; list.Add(d); } }
                catch (Exception e) { problems.Add("Failed to connect to RPC server at " + ep + ": " + e.Message); }
            }
        }
        return list;
    }

    static int ListDevices(Dictionary<string, List<string>> a) {
        var problems = new List<string>();
        var devs = AllDevices(a, problems);
        foreach (var p in problems) Console.Error.WriteLine(p);
        Console.WriteLine("Available devices:");
        foreach (var d in devs) Console.WriteLine("  " + d.Id + ": " + (d.Ep != null ? d.Ep + " " + d.Desc : d.Desc) + " (" + d.MiB + " MiB, " + d.Free + " MiB free)");
        return 0;
    }

    // ---------- llama-perplexity ----------
    static int Perplexity(Dictionary<string, List<string>> a) {
        string mf = Get(a, "--model"), tf = Get(a, "--file");
        if (mf == null) throw new ArgError("error: no model given (-m)");
        if (tf == null || !File.Exists(tf)) { Console.Error.WriteLine("error: failed to open text file '" + tf + "'"); return 1; }
        Model m;
        try { m = Model.Open(mf); } catch (Exception e) { Console.Error.WriteLine("llama_model_load: error loading model: " + e.Message); return 1; }
        long full = m.Int("{arch}.expert_used_count", 0);
        Server.Overrides(a, m);
        long used = m.Int("{arch}.expert_used_count", full);
        Console.Error.WriteLine("llama_model_loader: loaded meta data with " + m.Meta.Count + " key-value pairs and " + m.Tensors.Count + " tensors from " + mf);
        int ctx = (int)Num(a, "--ctx-size", 512), chunksMax = (int)Num(a, "--chunks", -1);
        var words = Regex.Matches(File.ReadAllText(tf).ToLowerInvariant(), @"\w+|[^\s\w]").Cast<Match>().Select(x => x.Value).ToList();
        Console.Error.WriteLine("perplexity: tokenizing the input .. tokenization took 1.0 ms, " + words.Count + " tokens");
        if (words.Count < 8) { Console.Error.WriteLine("perplexity: error: not enough tokens (" + words.Count + ") to evaluate perplexity"); return 1; }
        // fewer experts than the model was trained with raise the figure; a dense model stays put
        double cut = full > 0 ? Math.Max(0, 1 - (double)used / full) : 0;
        double expf = 1 + 0.6 * cut * cut;
        int chunks = Math.Max(1, Math.Min(chunksMax > 0 ? chunksMax : int.MaxValue, Math.Max(1, words.Count / Math.Max(16, ctx / 4))));
        int per = Math.Max(2, words.Count / chunks);
        Console.Error.WriteLine("perplexity: calculating perplexity over " + chunks + " chunks, n_ctx=" + ctx + ", experts used " + used + (full > 0 ? " of " + full : string.Empty));
        var seen = new Dictionary<string, int>(); double nll = 0, nll2 = 0; int count = 0; var sb = new StringBuilder();
        for (int c = 0; c < chunks; c++) {
            // unigram surprise of each word given the words before it, with add-one smoothing
            for (int i = c * per; i < Math.Min(words.Count, (c + 1) * per); i++) {
                int k; seen.TryGetValue(words[i], out k);
                double p = (k + 1.0) / (count + seen.Count + 50.0), s = -Math.Log(p) * 0.55 + Math.Log(expf);
                nll += s; nll2 += s * s; count++; seen[words[i]] = k + 1;
            }
            sb.Append("[" + (c + 1) + "]" + Math.Exp(nll / count).ToString("0.0000", Inv) + ",");
        }
        Console.WriteLine(sb.ToString().TrimEnd(','));
        double mean = nll / count, ppl = Math.Exp(mean), sd = Math.Sqrt(Math.Max(0, nll2 / count - mean * mean) / Math.Max(1, count - 1));
        Console.WriteLine("Final estimate: PPL = " + ppl.ToString("0.0000", Inv) + " +/- " + (ppl * sd).ToString("0.00000", Inv));
        return 0;
    }
}
