// Stand-in for llama.cpp's programs: llama-server (--list-devices, --version, --help, serving a model),
// rpc-server (lends this PC's devices to a llama-server on another rig) and llama-perplexity.
// llama.cpp is a whole inference engine and can't be had here, so this one small program does what
// LabHerd's callers need of them, written from those callers: it acts by the name it was started under
// (the build copies llama-server.exe to rpc-server.exe and llama-perplexity.exe).
// The GPUs are made up: they come from devices.txt beside the exe (or the file named by
// LLAMA_STANDIN_DEVICES), one "ID | description | MiB | MiB free" per line, and an optional "build N".
// llama-server asks an rpc-server stand-in for its devices over TCP with its own text protocol
// (see Rpc.cs). It reads the model with LabHerd's own GGUF reader (src/Gguf.cs, linked in), places its
// tensors by the flags it got, reads the data, logs what llama.cpp logs, and answers HTTP with text made
// from the prompt.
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

    // the flags LabHerd passes (it reads them from --help and leaves out any not listed) and the ones it runs
    // the stand-in with; the switches take no value
    static readonly string[] Flags = ("-m --rpc --device -sm -ngl -ts --fit -ot --moe-cache-mib --moe-cache-cpu-share --override-kv --load-mode --lazy-mode --numa"
        + " -c --rope-scaling --rope-scale --yarn-orig-ctx -ctk -ctv -fa -b -ub -np -t -tb --prio -md --spec-type --device-draft -ngld --spec-draft-n-max"
        + " --mmproj --mmproj-device --cache-ram --cache-reuse --temp --top-p --top-k --min-p --repeat-penalty --presence-penalty -n --seed --host --port"
        + " --api-key --alias -f --chunks").Split(' ');
    static readonly string[] Switches = { "--help", "--version", "--list-devices", "--no-mmproj-offload", "--no-kv-offload", "--jinja", "--metrics", "--no-webui" };

    /// Parses argv into flag -> values; an unknown flag is refused as llama.cpp does.
    public static Dictionary<string, List<string>> Parse(string[] argv) {
        var r = new Dictionary<string, List<string>>();
        for (int i = 0; i < argv.Length; i++) {
            string f = argv[i], v = null;
            if (!Flags.Contains(f) && !Switches.Contains(f)) throw new ArgError("error: invalid argument: " + f);
            if (Flags.Contains(f) && ++i < argv.Length) v = argv[i];
            if (!r.ContainsKey(f)) r[f] = new List<string>();
            r[f].Add(v);
        }
        return r;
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
            if (a.ContainsKey("--help")) { Console.WriteLine("usage: " + me + " [options]\n" + string.Join("\n", Flags.Concat(Switches).ToArray())); return 0; }
            if (a.ContainsKey("--list-devices")) return ListDevices(a);
            if (me.Contains("perplexity")) return Perplexity(a);
            return new Server(a).Run();
        } catch (ArgError e) {
            Console.Error.WriteLine(e.Message); return 1;
        }
    }

    public static string Get(Dictionary<string, List<string>> a, string k, string dflt = null) { List<string> v; return a.TryGetValue(k, out v) ? v.Last() : dflt; }

    public static double Num(Dictionary<string, List<string>> a, string k, double dflt) { string s = Get(a, k); return s == null ? dflt : double.Parse(s, Inv); }

    /// The model given by -m, read with LabHerd's own GGUF reader (src/Gguf.cs); null when it can't be read.
    public static ModelInfo Open(Dictionary<string, List<string>> a) {
        string mf = Get(a, "-m");
        var m = Gguf.Read(mf);
        if (!m.TensorsOk) { Console.Error.WriteLine("llama_model_load: error loading model: failed to read " + mf + "\nmain: exiting due to model loading error"); return null; }
        Console.Error.WriteLine("llama_model_loader: loaded " + m.Tensors.Count + " tensors from " + mf);
        // llama.cpp places every blk.N tensor by its block number, the NextN blocks' too
        foreach (var t in m.Tensors) { var b = Regex.Match(t.Name, @"^blk\.(\d+)\."); t.Layer = b.Success ? int.Parse(b.Groups[1].Value) : -1; }
        return m;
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
        var m = Open(a);
        if (m == null) return 1;
        int full = m.ExpertsUsed;
        Server.Overrides(a, m);
        int used = m.ExpertsUsed;
        int ctx = (int)Num(a, "-c", 512), chunksMax = (int)Num(a, "--chunks", -1);
        var words = Regex.Matches(File.ReadAllText(Get(a, "-f")).ToLowerInvariant(), @"\w+|[^\s\w]").Cast<Match>().Select(x => x.Value).ToList();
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
