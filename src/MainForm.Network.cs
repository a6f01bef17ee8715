/*
 * Estimates and arranges how a model's layers are spread across remote helper rigs reached over
 * the network. UpdateGains and MarkLinks give the per-rig gain text and the slow-link flags.
 * LinkMBs and NetKBPerWord turn link speed and model size into transfer costs. NetOptimize uses
 * those costs to move settings away from choices that send a lot of data per word. PrimeHelpers
 * asks each helper to run PrimeLocal, which copies its own layers' tensors into a hash-named cache
 * through HashCopy, and records PrimeKey in primedKey so NeedPrime skips priming until the layout
 * changes. UpdateGains temporarily changes the shared GPU Use flags, the Plan assignments and
 * tablesAt, then puts them back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    /// <summary>
    /// Sets each helper rig's Gain text to how many words/s the simulation loses when that rig's
    /// GPUs are turned off. The finally block restores Use, CoreAt/ExpAt and tablesAt to their
    /// values on entry, so the simulations leave no trace even if one throws.
    /// </summary>
    private void UpdateGains()
    {
        // Cleared first so that after the early return no rig shows a stale gain; rigs without an
        // Rpc address stay empty.
        foreach (var r in rigs) r.Gain = string.Empty;
        var remotes = rigs.Where(r => r.Rpc != string.Empty).ToList();
        if (model == null || Plan.Count == 0 || remotes.Count == 0 || !gpus.Any(g => g.Remote)) return;
        var savedUse = gpus.Select(g => g.Use).ToArray();
        var savedAt = Plan.Select(r => new int[] { r.CoreAt, r.ExpAt }).ToArray();
        int savedTablesAt = tablesAt;
        try
        {
            double now = SimTps();
            var used = Used();
            // Only a layer's core device decides whether it counts for a rig here; expert
            // placement is not looked at.
            var coreFor = Plan.Select(r => r.CoreAt).ToArray();
            foreach (var rig in remotes)
            {
                var onRig = Enumerable.Range(0, used.Count).Where(i => used[i].Remote && used[i].Host == rig.Rpc).ToList();
                var gpuLayers = new List<int>();
                var ramLayers = new List<int>();
                for (int li = 0; li < Plan.Count; li++)
                    if (onRig.Contains(coreFor[li])) (used[coreFor[li]].Kind == "CPU" ? ramLayers : gpuLayers).Add(Plan[li].Layer);
                if (gpuLayers.Count + ramLayers.Count == 0) { rig.Gain = "+0 now: not needed, the rest is faster"; continue; }
                // Switches off only this rig's remote GPUs and keeps every other GPU as it was
                // saved, so each rig is measured against the same baseline.
                for (int i = 0; i < gpus.Count; i++) gpus[i].Use = savedUse[i] && !(gpus[i].Remote && gpus[i].Host == rig.Rpc);
                double without = SimTps();
                for (int i = 0; i < gpus.Count; i++) gpus[i].Use = savedUse[i];
                // Clamped at zero: with now 12.5 and without 13.0, the gain shows as +0.00 rather
                // than a negative number.
                double gain = Math.Max(0, now - without);
                // Below 1 the gain gets two decimals, otherwise one. For example, 0.456 shows as
                // +0.46 and 3.14 as +3.1.
                rig.Gain = "+" + gain.ToString(gain < 1 ? "0.00" : "0.0") + " words/s: layers " + (gpuLayers.Count > 0 ? Span(gpuLayers) + " on its GPUs" : string.Empty) + (ramLayers.Count > 0 ? (gpuLayers.Count > 0 ? ", " : string.Empty) + Span(ramLayers) + " in its RAM" : string.Empty);
            }
        }
        catch { }
        finally
        {
            for (int i = 0; i < gpus.Count; i++) gpus[i].Use = savedUse[i];
            for (int i = 0; i < Plan.Count && i < savedAt.Length; i++) { Plan[i].CoreAt = savedAt[i][0]; Plan[i].ExpAt = savedAt[i][1]; }
            tablesAt = savedTablesAt;
        }
    }
    /// <summary>
    /// A remote GPU is marked slow when its rig, matched by Rpc host, is on Wi-Fi or reports a
    /// known link speed under 1 Gbit/s. A LinkBps of 0 means unknown and does not mark it slow.
    /// </summary>
    private void MarkLinks()
    {
        foreach (var g in gpus.Where(x => x.Remote))
        {
            var rig = rigs.FirstOrDefault(x => x.Rpc != string.Empty && x.Rpc == g.Host);
            g.SlowLink = rig != null && (rig.Wifi || (rig.LinkBps > 0 && rig.LinkBps < 1000000000L));
        }
    }
    /// <summary>
    /// Matches names such as Wi-Fi, WiFi, Wireless, WLAN or 802.11 in any case; a null adapter or
    /// name gives false.
    /// </summary>
    private static bool IsWifi(PoolNet.Nic n) { return n != null && System.Text.RegularExpressions.Regex.IsMatch(n.Name ?? string.Empty, @"Wi-?Fi|Wireless|WLAN|802\.11", System.Text.RegularExpressions.RegexOptions.IgnoreCase); }
    /// <summary>
    /// Vocabulary size is read as the second dimension of the output weight, or of the token
    /// embedding when there is no output weight. Returns 0 when there is no model or neither tensor
    /// is found.
    /// </summary>
    private long Vocab()
    {
        if (model == null) return 0;
        var t = model.Tensors.FirstOrDefault(x => x.Name == "output.weight") ?? model.Tensors.FirstOrDefault(x => x.Name == "token_embd.weight");
        return t != null && t.Ne.Length >= 2 ? t.Ne[1] : 0;
    }
    /// <summary>
    /// Converts the transfer adapter's bits/s to MB/s at 85% efficiency, so 1 Gbit/s becomes 106.25
    /// MB/s. An unknown speed counts as 110. Wi-Fi or a slow link is capped at 60, and the result
    /// never drops below 5.
    /// </summary>
    private double LinkMBs(Gpu g)
    {
        var n = Nic(cNicXfer);
        double mbs = n != null && n.Bps > 0 ? n.Bps / 8.0 / 1e6 * 0.85 : 110;
        if (IsWifi(n)) mbs = Math.Min(mbs, 60);
        return Math.Max(5, g != null && g.SlowLink ? Math.Min(mbs, 60) : mbs);
    }
    /// <summary>
    /// True when any layer's core sits on a remote device, or when a layer with experts has its
    /// experts there; indices outside the device list are ignored.
    /// </summary>
    private bool HelpersInPlan()
    {
        if (model == null) return false;
        var used = Used();
        return Plan.Any(r => (r.CoreAt >= 0 && r.CoreAt < used.Count && used[r.CoreAt].Remote) || (r.Experts > 0 && r.ExpAt >= 0 && r.ExpAt < used.Count && used[r.ExpAt].Remote));
    }
    /// <summary>
    /// Each hop sends one float32 embedding vector per word. A remote output layer also returns a
    /// float32 score per vocabulary entry, minus the vector it replaces. For example, Embd 4096
    /// gives 16 KB per hop; with vocab 32000 and 2 hops that is 32 + (125 − 16) = 141 KB.
    /// </summary>
    private double NetKBPerWord(int hops)
    {
        if (model == null) return 0;
        double embKB = Math.Max(1, model.Embd) * 4.0 / 1024;
        var used = Used(); int outAt = OutputLoc();
        double outExtra = outAt >= 0 && used[outAt].Remote ? Vocab() * 4.0 / 1024 - embKB : 0;
        return hops * embKB + Math.Max(0, outExtra);
    }
    /// <summary>
    /// When the optimizer box is ticked and helpers hold layers, it resets settings that would send
    /// data over the network every word and collects a note for each change or warning. loading is
    /// raised while the controls change and restored afterwards; RefreshAll runs once at the end,
    /// and only if a setting moved.
    /// </summary>
    private void NetOptimize()
    {
        // Cleared on every call, so notes from an earlier layout do not survive an early return.
        netNotes.Clear();
        if (kNetOpt == null || !kNetOpt.Checked || model == null || Plan.Count == 0 || !HelpersInPlan()) return;
        bool saved = loading; bool moved = false;
        loading = true;
        try
        {
            if (KvInRam) { cKvWhere.SelectedIndex = 0; moved = true; netNotes.Add("KV memory went back to each layer: in this rig's RAM, the helpers' layers would pull their context memory over the network for every word."); }
            if (cLoad.SelectedIndex == 3) { cLoad.SelectedIndex = 0; moved = true; netNotes.Add("Load mode went back to automatic: 'read all into RAM' sends the helpers' parts in small pieces, so their own copy and their cache cannot be used."); }
            var used = Used();
            int outAt = OutputLoc();
            // Only considered when the output choice is at index 0 and the device the output
            // resolves to is remote.
            if (cOutWhere.SelectedIndex == 0 && outAt >= 0 && used[outAt].Remote)
            {
                long voc = Vocab(); double outGB = model.Sum(Cat.Output) / 1073741824.0;
                // Seconds to send one word's scores (vocab floats minus one embedding, in MB) over
                // the link, compared with reading the whole output tensor at 60% of nRamBw. For
                // example, vocab 150000 is about 0.56 MB, or 5.3 ms at 106 MB/s. A 1 GB output at
                // nRamBw 50 takes 1/30, about 33 ms, so the output stays.
                double sendSec = (voc * 4.0 - Math.Max(1, model.Embd) * 4.0) / 1048576.0 / LinkMBs(used[outAt]);
                double localSec = outGB / ((double)nRamBw.Value * 0.6);
                // Requires a known vocabulary; with voc 0 the output is never moved.
                if (voc > 0 && localSec < sendSec) { cOutWhere.SelectedIndex = 1; moved = true; netNotes.Add("Output layer moved to this rig: on a helper it sends " + (voc * 4 / 1024).ToString("#,0") + " KB of word scores back for every word, which is slower than reading it here."); }
            }
            // The draft and vision placements are only reported, never changed here.
            int d = DraftLoc();
            if (d >= 0 && used[d].Remote) netNotes.Add("The MTP head / draft model is on a helper: every guess crosses the network twice. 'automatic' keeps it on this rig.");
            if (kVision.Checked) { int m = DevPick(cMmprojDev, 2); if (m >= 0 && used[m].Remote) netNotes.Add("Vision is on a helper: every picture crosses the network. 'automatic' keeps it on this rig."); }
        }
        finally { loading = saved; }
        foreach (var n in netNotes) PoolLog("Network optimizer: " + n);
        if (moved) RefreshAll();
    }
    /// <summary>
    /// LLAMA_CACHE wins. Otherwise the base is LOCALAPPDATA\llama.cpp on Windows, and
    /// XDG_CACHE_HOME/llama.cpp or HOME/.cache/llama.cpp elsewhere. An unset variable becomes an
    /// empty string, which leaves a relative path. An rpc folder is always appended.
    /// </summary>
    private static string RpcCacheDir()
    {
        string env = Environment.GetEnvironmentVariable("LLAMA_CACHE");
        string baseDir = !string.IsNullOrEmpty(env) ? env
            : Environment.OSVersion.Platform == PlatformID.Win32NT
                ? Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? string.Empty, "llama.cpp")
                : Path.Combine(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CACHE_HOME")) ? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? string.Empty, ".cache") : Environment.GetEnvironmentVariable("XDG_CACHE_HOME"), "llama.cpp");
        return Path.Combine(baseDir, "rpc");
    }
    /// <summary>
    /// Accepts only a bare file name, with no separator, colon or "..". It looks directly in the
    /// library and model folders first, then searches the library's subfolders. A failed search
    /// yields null.
    /// </summary>
    private string FindLibFile(string name)
    {
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.Contains("..")) return null;
        string lib, modelDir;
        // The library and model folders are read together under snapLock, so both come from the
        // same snapshot.
        lock (snapLock) { lib = snapLibrary; modelDir = snapModelDir; }
        string found = new[] { lib, modelDir }.Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
        if (found == null && !string.IsNullOrEmpty(lib) && Directory.Exists(lib))
        {
            try { found = Directory.GetFiles(lib, name, SearchOption.AllDirectories).FirstOrDefault(); }
            catch { }
        }
        return found;
    }
    /// <summary>
    /// One FNV-1a step per byte (xor, then multiply by the 64-bit FNV prime). Passing the running
    /// hash back in lets the chunks of one tensor chain into a single hash.
    /// </summary>
    private static ulong Fnv(byte[] b, int n, ulong h)
    {
        for (int i = 0; i < n; i++) { h ^= b[i]; h *= 1099511628211UL; }
        return h;
    }
    /// <summary>
    /// Copies a tensor's byte range to a temporary file while hashing it, then names the file by
    /// the 16-hex-digit hash and returns that name. On any failure the temporary file is removed
    /// and the exception is rethrown.
    /// </summary>
    public static string HashCopy(TensorInfo t, string dir)
    {
        string tmp = Path.Combine(dir, "labherd_" + Guid.NewGuid().ToString("N") + ".tmp");
        ulong h = 14695981039346656037UL;
        var buf = new byte[4 * 1024 * 1024];
        try
        {
            using (var src = new FileStream(t.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
            using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                src.Seek(t.Offset, SeekOrigin.Begin);
                long left = t.NBytes;
                while (left > 0)
                {
                    // Reads at most 4 MiB or the bytes still left, whichever is smaller; a read of
                    // 0 before the range is done means the file is shorter than the tensor claims.
                    int n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                    if (n <= 0) throw new IOException("the file ends early");
                    h = Fnv(buf, n, h);
                    dst.Write(buf, 0, n);
                    left -= n;
                }
            }
            string key = h.ToString("x16");
            string path = Path.Combine(dir, key);
            // When a file with that hash already exists, the existing one is kept and the new copy
            // is dropped.
            if (File.Exists(path)) File.Delete(tmp); else File.Move(tmp, path);
            return key;
        }
        catch { try { File.Delete(tmp); } catch { } throw; }
    }
    /// <summary>
    /// The helper-side handler. It expects pipe-separated file names, comma-separated layer numbers
    /// and an output flag of "true". It fills the cache only with tensors of those layers, plus the
    /// output.* tensors when asked, that are larger than HashThreshold. It replies with counts,
    /// size in GB and the file names it could not find.
    /// </summary>
    private Dictionary<string, object> PrimeLocal(Dictionary<string, object> p)
    {
        var files = PoolNet.S(p, "files").Split('|').Where(x => x != string.Empty).ToList();
        // A layer entry that is not an integer makes int.Parse throw, which ends the call.
        var layers = new HashSet<int>(PoolNet.S(p, "layers").Split(',').Where(x => x != string.Empty).Select(int.Parse));
        bool doOut = PoolNet.S(p, "output").ToLower() == "true";
        string dir = RpcCacheDir(); Directory.CreateDirectory(dir);
        var missing = new List<string>();
        var work = new List<TensorInfo>();
        Regex blk = new Regex(@"^blk\.(\d+)\.");
        foreach (var f in files)
        {
            string path = FindLibFile(f);
            // A file not found in the library is reported back rather than failing the whole call.
            if (path == null) { missing.Add(f); continue; }
            var m = new ModelInfo { Path = path };
            Gguf.ReadPart(path, m, false);
            foreach (var t in m.Tensors)
            {
                var bm = blk.Match(t.Name);
                // Tensors named blk.N. belong here when N is listed; other tensors count only if
                // they start with output. and output was asked for.
                bool mine = bm.Success ? layers.Contains(int.Parse(bm.Groups[1].Value)) : (doOut && t.Name.StartsWith("output."));
                if (mine && t.NBytes > HashThreshold) work.Add(t);
            }
        }
        long total = work.Sum(t => t.NBytes);
        long done = 0; int made = 0, had = 0;
        const double GB = 1073741824.0;
        if (work.Count > 0)
        {
            try
            {
                // Needs the tensors' total size plus 2 GiB free. Only the exception built here,
                // whose message starts with rigNameCache, escapes; any other failure of the check
                // is ignored and the copy goes ahead.
                long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace;
                if (free < total + (long)2 * 1024 * 1024 * 1024) throw new Exception(rigNameCache + " has " + (free / GB).ToString("0") + " GB free for its helper cache, " + (total / GB).ToString("0") + " GB needed");
            }
            catch (Exception fe) { if (fe.Message.StartsWith(rigNameCache)) throw; }
            string idxPath = Path.Combine(dir, "labherd_index.txt");
            // Renames shrinkray_index.txt to labherd_index.txt when only the former exists.
            try { string old = Path.Combine(dir, "shrinkray_index.txt"); if (!File.Exists(idxPath) && File.Exists(old)) File.Move(old, idxPath); } catch { }
            var idx = new Dictionary<string, string>();
            // Each line is key=value split at the last '=', so keys may contain '='. A missing or
            // unreadable index just starts empty.
            try { foreach (var line in File.ReadAllLines(idxPath)) { int cut = line.LastIndexOf('='); if (cut > 0) idx[line.Substring(0, cut)] = line.Substring(cut + 1); } } catch { }
            PoolLog("Reading " + (total / GB).ToString("0.0") + " GB of my part (" + work.Count + " tensors) from my own copy into the helper cache...");
            // Uses half the processors, kept between 1 and 4: 8 cores give 4 workers, 2 cores give
            // 1.
            Parallel.ForEach(work, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2)) }, t =>
            {
                var fi = new FileInfo(t.File);
                // The index key combines file name, length, write time and tensor name, so a
                // changed model file misses the index and is hashed again.
                string ik = fi.Name + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + t.Name;
                string key; lock (idx) idx.TryGetValue(ik, out key);
                // A cache hit needs the indexed file to exist with exactly the tensor's length;
                // anything else is copied and hashed anew.
                bool have = key != null && File.Exists(Path.Combine(dir, key)) && new FileInfo(Path.Combine(dir, key)).Length == t.NBytes;
                if (!have) { key = HashCopy(t, dir); lock (idx) idx[ik] = key; Interlocked.Increment(ref made); }
                else Interlocked.Increment(ref had);
                long d = Interlocked.Add(ref done, t.NBytes);
                primeProgress = (d / GB).ToString("0.0") + " of " + (total / GB).ToString("0.0") + " GB";
            });
            // The index is written once, after every worker has finished; a write failure is
            // ignored.
            try { lock (idx) File.WriteAllLines(idxPath, idx.Select(kv => kv.Key + "=" + kv.Value).ToArray()); } catch { }
            primeProgress = "";
            PoolLog("Helper cache ready: " + (total / GB).ToString("0.0") + " GB of my part (" + made + " tensors read now, " + had + " were there already). The master sends only hashes for these.");
        }
        return new Dictionary<string, object>
        {
            { "tensors", work.Count }, { "made", made }, { "had", had }, { "gb", Math.Round(total / GB, 2) },
            { "missing", string.Join("|", missing.ToArray()) }
        };
    }
    /// <summary>
    /// For example, a rig named A holding layers 3 and 4 plus the output, and a rig B with nothing,
    /// give "path#A:3,4,out;B:".
    /// </summary>
    private string PrimeKey()
    {
        var used = Used(); int outAt = OutputLoc();
        // Model path plus each helper's layers (core or experts there, as PrimeHelpers picks them)
        // and output flag. NeedPrime primes again only when this differs from the last primed key.
        return model.Path + "#" + string.Join(";", rigs.Where(r => r.Rpc != string.Empty).Select(r => r.Name + ":" + string.Join(",", Plan.Where(x => new[] { x.CoreAt, x.Experts > 0 ? x.ExpAt : -1 }.Any(i => i >= 0 && used[i].Remote && used[i].Host == r.Rpc)).Select(x => x.Layer.ToString()).ToArray()) + (outAt >= 0 && used[outAt].Remote && used[outAt].Host == r.Rpc ? ",out" : string.Empty)).ToArray());
    }
    /// <summary>
    /// Priming is needed only on the master, with both the optimizer and the cache options ticked,
    /// helpers in the plan, and a layout different from the last primed one.
    /// </summary>
    private bool NeedPrime() { return kNetOpt != null && kNetOpt.Checked && kRpcCache != null && kRpcCache.Checked && IsMaster && HelpersInPlan() && primedKey != PrimeKey(); }
    /// <summary>
    /// Sends one prime request per helper that holds layers or the output. If there are none, it
    /// marks the layout primed and calls then at once. Otherwise a 3-second UI timer polls each
    /// helper's status for progress while the requests run in parallel with a 4-hour timeout. When
    /// all of them end, primedKey is set, even if some failed, the results are logged and then is
    /// called on the UI thread.
    /// </summary>
    private void PrimeHelpers(Action then)
    {
        var used = Used(); int outAt = OutputLoc(); string key = tPoolKey.Text; string pk = PrimeKey();
        // Only file names are sent; each helper finds them in its own library through FindLibFile.
        string files = string.Join("|", Gguf.Parts(model.Path).Select(Path.GetFileName).ToArray());
        var jobs = new List<Tuple<PoolRig, Dictionary<string, object>>>();
        foreach (var rig in rigs.Where(x => x.Rpc != string.Empty))
        {
            var mine = Enumerable.Range(0, used.Count).Where(i => used[i].Remote && used[i].Host == rig.Rpc).ToList();
            var layers = Plan.Where(x => mine.Contains(x.CoreAt) || (x.Experts > 0 && mine.Contains(x.ExpAt))).Select(x => x.Layer).Distinct().ToList();
            bool doOut = mine.Contains(outAt);
            if (layers.Count == 0 && !doOut) continue;
            var p = Who(); p["files"] = files; p["layers"] = string.Join(",", layers.Select(x => x.ToString()).ToArray()); p["output"] = doOut;
            jobs.Add(Tuple.Create(rig, p));
        }
        if (jobs.Count == 0) { primedKey = pk; then(); return; }
        var tiers = Tiers();
        var partGB = new Dictionary<PoolRig, double>();
        var minutes = new Dictionary<PoolRig, double>();
        foreach (var j in jobs)
        {
            // The part size is the sum of UsedGB over this rig's devices. Minutes assume that size
            // goes over the link: 20 GB at 106.25 MB/s is 20480 / 106.25 / 60, about 3.2 minutes.
            double gb = Enumerable.Range(0, used.Count).Where(i => used[i].Remote && used[i].Host == j.Item1.Rpc).Sum(i => tiers[i].UsedGB);
            partGB[j.Item1] = gb;
            var rg = used.FirstOrDefault(x => x.Remote && x.Host == j.Item1.Rpc);
            minutes[j.Item1] = (gb * 1024.0) / LinkMBs(rg) / 60.0;
        }
        bool anyMissing = false;
        Progress("Helpers read their part from their own copy (nothing crosses the network for it)", -1);
        PoolLog("Network optimizer: asking " + jobs.Count + " helper(s) to read their part from their own copy of the model, so this load sends only hashes for it.");
        var poll = new System.Windows.Forms.Timer { Interval = 3000 };
        bool busy = false;
        poll.Tick += (s, e) =>
        {
            // busy stops a new poll from starting while the previous status round is still waiting
            // on slow helpers.
            if (busy) return;
            busy = true;
            Task.Factory.StartNew(() => jobs.Select(j =>
            {
                try { var st = PoolNet.Parse(CallRig(j.Item1, key, "status", null, 5000)); string pr = PoolNet.S(st, "prime"); return pr == string.Empty ? string.Empty : j.Item1.Name + " " + pr; }
                catch { return string.Empty; }
            }).Where(x => x != string.Empty).ToArray()).ContinueWith(t => BeginInvoke(new Action(() => { busy = false; if (t.Exception == null && t.Result.Length > 0) Progress("Helpers read their part from their own copy: " + string.Join(", ", t.Result), -1); })));
        };
        poll.Start();
        Task.Factory.StartNew(() =>
        {
            var tasks = jobs.Select(j => Task.Factory.StartNew<string>(() =>
            {
                try
                {
                    var r = PoolNet.Parse(CallRig(j.Item1, key, "prime", j.Item2, 14400000));
                    string miss = PoolNet.S(r, "missing");
                    // anyMissing is written from several tasks, but only ever set to true.
                    if (miss != string.Empty) { anyMissing = true; return j.Item1.Name + " has no copy of " + miss.Split('|')[0] + (miss.Contains("|") ? " (and more)" : "") + " in its Model library: its " + partGB[j.Item1].ToString("0.0") + " GB part goes over the network - about " + Math.Max(1, minutes[j.Item1]).ToString("0") + " min this time (then it keeps it). Put the model in its Model library for much faster loads."; }
                    return j.Item1.Name + ": its part (" + PoolNet.S(r, "gb") + " GB) comes from its own copy - only hashes cross the network.";
                }
                catch (Exception pe) { if (pe.Message.Contains("Unknown command") || pe.Message.Contains("does not know the command")) return j.Item1.Name + " runs an older LabHerd (or Shrinkray): update it to 5.9 so it reads its part from its own copy. This time it gets its part over the network."; return j.Item1.Name + ": could not read its own copy (" + pe.Message + ") - it gets its part over the network."; }
            }, TaskCreationOptions.LongRunning)).ToArray();
            // Each task catches its own exceptions and returns a message, so every Result below is
            // a string.
            Task.WaitAll(tasks);
            return tasks.Select(x => x.Result).ToArray();
        }).ContinueWith(t => BeginInvoke(new Action(() => { poll.Stop(); poll.Dispose(); if (t.Exception == null) foreach (string line in t.Result) PoolLog("Network optimizer: " + line); primedKey = pk; ProgressDone(anyMissing ? "A helper has no copy: slower load" : "Helpers ready", anyMissing ? Th.Warn : Th.Good, false); then(); if (anyMissing) Status("Slower load: a helper has no copy of this model, so its part goes over the network (see Activity on Expert). Put the model in that helper's Model library.", Th.Warn); })));
    }
    private void MarkSync() { syncDirty = true; }
    /// <summary>
    /// Reports stopped when there is no process or it has exited, the load percentage while
    /// loading, and otherwise running with the last measured speed when there is one.
    /// </summary>
    private string MasterStateText()
    {
        if (proc == null || proc.HasExited) return "stopped";
        if (modelLoading) return "loading the model " + lastLoadPct.ToString("0") + "%";
        return "running" + (lastRealTps != string.Empty ? ", " + lastRealTps + " tokens/s" : string.Empty);
    }
    /// <summary>
    /// Returns an empty string for no layers, so Span is only given a non-empty list.
    /// </summary>
    private static string Spans(IEnumerable<int> layers)
    {
        var l = layers.ToList();
        return l.Count == 0 ? string.Empty : Span(l);
    }
}
