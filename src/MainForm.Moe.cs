using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>Mixture-of-experts models: the expert shelf, fewer experts per word, expert-part
/// placement, warm-up, and the quality test.</summary>
internal partial class MainForm
{
    private CardPanel MoeCard(Panel p)
    {
        var c = Card(p, "Big MoE models: expert shelf, expert parts and speed vs quality", 14, 14, 1232, 310,
            "For mixture-of-experts models (DeepSeek, Qwen3 MoE, GLM...). The shelf needs a llama.cpp from October 2026 or newer.");
        L(c, "Expert shelf on the GPU", 17, 76, 180);
        cMoeCache = C(c, 200, 74, 230, new[] { "off", "automatic (recommended)", "my size (MiB)" });
        nMoeCache = N(c, 440, 74, 100, 256, 1048576, 8192, 512);
        lShelf = L(c, "", 556, 76, 640, "muted"); lShelf.AutoEllipsis = true;

        L(c, "Experts not on the shelf", 17, 112, 180);
        cCpuShare = C(c, 200, 110, 340, new[] { "copied to the GPU (llama.cpp default)", "the CPU works 25% of them", "the CPU works 50% of them" });
        L(c, "More CPU help suits a fast CPU with slower PCIe.", 556, 112, 640, "muted");

        L(c, "Experts per word", 17, 148, 180);
        cExperts = C(c, 200, 146, 340, new[] { "Full quality (all the model's experts)", "Balanced (a few less)", "Faster (about 2/3)", "Fastest (about 1/2)" });
        lExpertsInfo = L(c, "", 556, 148, 390, "muted");
        bQuality = B(c, "Measure quality", 960, 142, 150);
        bQuality.Click += (s, e) => QualityTest();

        lQuality = L(c, "", 556, 174, 640, "muted"); lQuality.AutoEllipsis = true;

        L(c, "Expert parts", 17, 200, 180);
        cExpSplit = C(c, 200, 198, 340, new[] { "move together (default)", "the down part stays with the core", "the gate + up parts stay with the core" });
        L(c, "When experts leave the core's GPU, the part you keep stays there. Down is about 1/3 of the experts, gate + up about 2/3.", 556, 194, 640, "muted").Height = 36;

        L(c, "On helper rigs", 17, 236, 180);
        cHelperExp = C(c, 200, 234, 340, new[] { "whole layers on a helper GPU (default)", "cores on a helper GPU, experts in its RAM" });
        L(c, "Fits several times more layers on a helper's GPU; its experts are read at that helper's RAM speed. No data crosses for it.", 556, 230, 640, "muted").Height = 36;

        kWarmup = K(c, "Warm up after loading: a short practice answer fills the shelf before your first question", 17, 272, 720, true);
        cExpSplit.SelectedIndexChanged += (s, e) =>
        {
            if (loading) return;
            // Every layer is re-split under the new rig setting before the placement is redone.
            foreach (var r in Plan) ApplySplit(r);
            AutoPlaceKeepUser();
        };
        // This setting only matters on helper rigs, so placement is redone only when a remote GPU
        // is in use.
        cHelperExp.SelectedIndexChanged += (s, e) => { if (!loading && gpus.Any(g => g.Remote)) AutoPlace(); };
        // default the shelf to automatic
        bool wasLoading = loading; loading = true; cMoeCache.SelectedIndex = 1; loading = wasLoading;
        var tip = new ToolTip();
        tip.SetToolTip(cMoeCache, "Keeps the experts used most on the GPU, so most words do not wait for RAM or the drive. Only experts kept in RAM or on the drive need it.");
        tip.SetToolTip(cExperts, "Fewer experts per word = less to read for every word = faster. It costs some quality: press Measure quality to see how much on YOUR model.");
        return c;
    }

    private bool MoeOn { get { return model != null && model.IsMoE && cMoeCache != null && cMoeCache.SelectedIndex > 0; } }

    /// <summary>GB of expert weights in RAM or on the drive: what the expert shelf would cover.</summary>
    private double HostExpertGB()
    {
        const double GiB = 1024.0 * 1024 * 1024;
        // Only layers whose experts sit whole off the GPU count (Kept == 0). Layers that keep a
        // part with their core add nothing to the shelf.
        return Plan.Where(r => r.Experts > 0 && r.ExpAt < 0 && r.Kept == 0).Sum(r => r.Experts) / GiB;
    }

    /// <summary>Which expert part this layer keeps with its core: 0 all together, 1 the down part only,
    /// 2 the gate + up parts only. A layer's own Split wins; below 0 it follows the rig setting.</summary>
    public int EffSplit(LayerPlan r) { return r.ExpDown > 0 && r.ExpDown < r.ExpAll ? (r.Split >= 0 ? r.Split : cExpSplit == null ? 0 : cExpSplit.SelectedIndex) : 0; }

    /// <summary>Refresh a layer's allocation (Core / Experts / Kept) from its ExpAll + ExpDown and its
    /// effective split: the kept part is added to the core. Kept and Experts always sum to ExpAll.</summary>
    public void ApplySplit(LayerPlan r)
    {
        // ExpAll and CoreBase are recorded once, on the first call for a claimed layer. Every
        // later call rebuilds Core from CoreBase, so calling this again never adds the kept part
        // twice.
        if (r.ExpAll == 0 && r.Experts > 0) { r.ExpAll = r.Experts; r.CoreBase = r.Core; }   // claimed, not yet split
        int s = EffSplit(r);
        // For example, with ExpAll 900 MiB and ExpDown 300: split 1 keeps 300 (Core grows by 300,
        // Experts 600), split 2 keeps 600 (Experts 300), and split 0 keeps nothing.
        long kept = s == 1 ? r.ExpDown : s == 2 ? r.ExpAll - r.ExpDown : 0;
        r.Kept = kept; r.Core = r.CoreBase + kept; r.Experts = r.ExpAll - kept;
    }

    /// <summary>The tensor pattern for a split: which expert parts move off the core's GPU.</summary>
    private static string ExpPattern(int split) { return split == 1 ? "ffn_(gate|up|gate_up)_exps\\." : split == 2 ? "ffn_down_exps\\." : "ffn_[a-z_]*_exps\\."; }

    /// <summary>
    /// Both indexes must be in range and both GPUs remote on the same host. A local GPU never
    /// counts as sharing a rig.
    /// </summary>
    public bool SameRig(int a, int b) { var u = Used(); return a >= 0 && b >= 0 && a < u.Count && b < u.Count && u[a].Remote && u[b].Remote && u[a].Host == u[b].Host; }

    private bool HelperSplitOn { get { return cHelperExp != null && cHelperExp.SelectedIndex == 1; } }

    private int MoeCacheMiB()
    {
        if (!MoeOn || Plan.Count == 0) return 0;
        var u = Used();
        var local = Enumerable.Range(0, u.Count).Where(i => !u[i].Remote).ToList();
        if (local.Count == 0) return 0;     // the shelf needs a GPU on this rig
        if (tier >= 1 && rSplitTensor != null && rSplitTensor.Checked) return 0;   // no shelf with split-tensor
        double hostGB = HostExpertGB();
        if (hostGB < 0.5) return 0;         // every layer's experts are whole in GPU memory already: nothing to cache
        if (cMoeCache.SelectedIndex == 2) return (int)nMoeCache.Value;
        // automatic: take what this rig's GPUs can spare (keep 20% free as working space),
        // and no more than 30% of the expert sizes
        var tt = Tiers();
        // Each GPU's free room is clamped at 0, so an overfilled GPU does not reduce what the
        // others can give.
        double spare = local.Sum(i => Math.Max(0, tt[i].CapGB - tt[i].UsedGB)) * 0.8;
        // The GB figure is turned into MiB and rounded down to a multiple of 256. For example, a
        // spare of 2.1 GB against 40 GB of host experts gives min(2.1, 12) = 2150.4 MiB, which
        // becomes 2048.
        int mib = (int)(Math.Min(spare, hostGB * 0.3) * 1024 / 256) * 256;
        // The automatic size never goes below 512 MiB: a smaller shelf is reported as no room.
        return mib >= 512 ? mib : 0;
    }

    /// <summary>Expected share (0..1) of expert reads found on the shelf for <paramref name="ratio"/> =
    /// shelf GB / expert GB on the host, interpolated between fixed points.</summary>
    private static double HitEst(double ratio)
    {
        double[] xs = { 0, 0.05, 0.10, 0.20, 0.30, 0.67, 1.0 };
        double[] ys = { 0, 0.60, 0.74, 0.80, 0.87, 0.945, 1.0 };
        // The ratio is clamped to 0..1 and read off a straight line between neighbouring points.
        // For example, 0.15 lies between 0.10 (74%) and 0.20 (80%), so it gives 77%.
        ratio = Math.Max(0, Math.Min(1, ratio));
        for (int i = 1; i < xs.Length; i++)
            if (ratio <= xs[i]) return ys[i - 1] + (ys[i] - ys[i - 1]) * (ratio - xs[i - 1]) / (xs[i] - xs[i - 1]);
        return 1;
    }

    /// <summary>Fraction of the non-GPU expert reads computed on the CPU inside llama.cpp.</summary>
    private double CpuShare { get { return cCpuShare == null ? 0 : cCpuShare.SelectedIndex == 1 ? 0.25 : cCpuShare.SelectedIndex == 2 ? 0.5 : 0; } }

    /// <summary>Experts the model was trained to use per word.</summary>
    private int ExpertsFull { get { return model == null ? 0 : Math.Max(1, model.ExpertsUsed); } }

    /// <summary>Experts used per word with the chosen setting.</summary>
    private int ExpertsEff
    {
        get
        {
            int full = ExpertsFull;
            // Models using fewer than 2 experts per word cannot be trimmed, so they always keep
            // their full count.
            if (model == null || !model.IsMoE || cExperts == null || model.ExpertsUsed < 2) return full;
            switch (cExperts.SelectedIndex)
            {
                // With 8 experts the settings give 7, 5 (8 × 2/3 = 5.33), and 4. With 2 experts
                // every faster setting gives 1.
                case 1: return Math.Max(1, full - Math.Max(1, full / 8));     // trim a little
                case 2: return Math.Max(1, (int)Math.Round(full * 2.0 / 3));  // a third fewer
                case 3: return Math.Max(1, (full + 1) / 2);                   // half
                default: return full;
            }
        }
    }

    /// <summary>
    /// Results are stored per model file and effective expert count. Changing the setting shows
    /// that count's own result, or none yet.
    /// </summary>
    private string QualityKey() { return (model == null ? "" : model.Path) + "|" + ExpertsEff; }

    private void UpdateMoeInfo()
    {
        if (lShelf == null) return;
        nMoeCache.Enabled = cMoeCache.SelectedIndex == 2;
        if (model == null || !model.IsMoE)
        {
            lShelf.Text = model == null ? "Pick a model on Setup." : "This model has no experts, so there is nothing to put on a shelf.";
            lExpertsInfo.Text = lQuality.Text = "";
            cExperts.Enabled = bQuality.Enabled = false;
            return;
        }
        cExperts.Enabled = model.ExpertsUsed >= 2;
        // The button also stays enabled while a test runs, so that it can stop the test.
        bQuality.Enabled = model.ExpertsUsed >= 2 || qualityProc != null;
        double hostGB = HostExpertGB();
        int cacheMiB = MoeCacheMiB();
        if (cMoeCache.SelectedIndex == 0) lShelf.Text = "Off.";
        else if (hostGB < 0.5)
            lShelf.Text = Plan.Any(r => r.Experts > 0 && r.ExpAt < 0)
                ? "Not used: the shelf only takes layers whose experts sit whole in RAM. Set Expert parts to 'move together' to use it."
                : "Not needed: in your plan no experts sit in RAM or on the drive.";
        else if (cacheMiB == 0)
            lShelf.Text = Used().Any(g => !g.Remote)
                ? "No room left on this rig's GPUs. Drag a lane's experts slider left on Place it to make some."
                : "Needs a GPU on this rig.";
        else lShelf.Text = cacheMiB.ToString("#,0") + " MiB on this rig's GPUs for " + hostGB.ToString("0") + " GB of experts in RAM / on the drive  -  about " + (HitEst(cacheMiB / 1024.0 / hostGB) * 100).ToString("0") + "% found on the shelf (estimate)";
        int full = ExpertsFull, eff = ExpertsEff;
        // For example, 5 of 8 experts gives 38% less expert reading.
        lExpertsInfo.Text = eff + " of " + full + " experts per word" + (eff < full ? "  -  " + ((1 - (double)eff / full) * 100).ToString("0") + "% less expert reading" : "  -  full quality");
        if (qualityProc == null)    // while a test runs, it drives this label's text itself
        {
            string res;
            if (qualityDone.TryGetValue(QualityKey(), out res)) lQuality.Text = res;
            else lQuality.Text = eff < full ? "Quality cost not measured yet: press Measure quality (takes a while on giant models)." : "";
        }
        // The colour comes from the verdict words written by the quality test, so those phrases
        // and these checks must stay in step.
        lQuality.ForeColor = lQuality.Text.Contains("much worse") ? Th.Bad : lQuality.Text.Contains("noticeably") ? Th.Warn
                           : lQuality.Text.Contains("about the same") ? Th.Good : Th.Muted;
    }

    /// <summary>Warm-up only makes sense for an MoE model: a short practice answer fills the expert
    /// shelf (and faults in the whole model) so the first real question is already fast.</summary>
    private bool WarmUp()
    {
        if (kWarmup == null || !kWarmup.Checked || model == null || !model.IsMoE) return false;
        string host = tHost.Text.Trim();
        if (host == "" || host == "0.0.0.0" || tier < 1) host = "127.0.0.1";
        int port = (int)nPort.Value;
        string key = tier >= 1 ? tApiKey.Text : "";
        // This process is captured so the continuation can tell if the model was stopped or
        // replaced while warming up.
        var me = proc;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        runBar.Set(100, "Loaded - warming up (a short practice answer fills the expert shelf). READY in a moment.", Th.Warn);
        // The bar is kept on screen until SetReady runs.
        hideBarAt = DateTime.MaxValue;
        NotReady("Warming up - ready in a moment", Th.Warn);
        Log("[warm-up: a short practice answer fills the expert shelf]");
        Task.Factory.StartNew(() =>
        {
            string body = PoolNet.Json(new Dictionary<string, object>
            { { "prompt", WarmPrompt }, { "n_predict", 48 }, { "cache_prompt", false } });
            var w = (HttpWebRequest)WebRequest.Create("http://" + host + ":" + port + "/completion");
            // The timeouts are 30 minutes, since the first pass over a giant model may read it
            // from the drive.
            w.Method = "POST"; w.ContentType = "application/json"; w.Timeout = 1800000;
            w.ReadWriteTimeout = 1800000;
            if (!string.IsNullOrEmpty(key)) w.Headers["Authorization"] = "Bearer " + key;
            byte[] b = Encoding.UTF8.GetBytes(body); w.ContentLength = b.Length;
            using (var s = w.GetRequestStream()) s.Write(b, 0, b.Length);
            using (var r = w.GetResponse())
                return (new System.IO.StreamReader(r.GetResponseStream(), Encoding.UTF8)).ReadToEnd();
        }).ContinueWith(t => BeginInvoke(new Action(() =>
        {
            if (proc != me || proc == null || proc.HasExited) return;   // model stopped or replaced meanwhile
            // A failed warm-up only skips the warm-up: the model is still marked ready.
            if (t.Exception != null) { Log("[warm-up skipped: " + t.Exception.InnerException.Message + "]"); SetReady(true); }
            else
            {
                Log("[warm-up done in " + Dur(sw.Elapsed.TotalSeconds) + ": the expert shelf is filled]");
                SetReady(true, "(shelf warmed up in " + Dur(sw.Elapsed.TotalSeconds) + ")");
            }
        })));
        // Returning true means the continuation calls SetReady; false means no warm-up started.
        return true;
    }

    /// <summary>Pick up the expert-shelf notes llama.cpp logs while loading (and the cache hit rate),
    /// so the Run tab can show what the shelf did. They scroll past in the details log.</summary>
    private void ReadShelf(string s)
    {
        var m = Regex.Match(s, @"(\S+)\s+MoE cache size\s*=\s*([\d.]+)\s*MiB for ([\d.]+) MiB of host experts");
        // For example, "CUDA0 MoE cache size = 8192.00 MiB for 40960.00 MiB of host experts"
        // becomes "CUDA0 8,192 MiB for 40 GB of experts". Numbers are parsed with the invariant
        // culture, because the log always uses a dot.
        if (m.Success) { shelfSeen = m.Groups[1].Value + " " + double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture).ToString("#,0") + " MiB for " + (double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) / 1024.0).ToString("0") + " GB of experts"; return; }
        else if (s.Contains("no layer has all of its experts in host memory")) shelfSeen = "not used: no layer keeps all of its experts in RAM";
        else if (s.Contains("MoE cache budget is too small")) shelfSeen = "too small for some layers (make it bigger on Tune)";
        var hr = Regex.Match(s, @"llama_moe_cache:\s*(\S+):\s*hits = \d+, misses = \d+.*hit rate = ([\d.]+)%");
        if (hr.Success) PoolLog("Expert shelf on " + hr.Groups[1].Value + ": " + hr.Groups[2].Value + "% of expert reads were found on the shelf.");
    }

    /// <summary>Measure the perplexity cost of using fewer experts per word, by running
    /// llama-perplexity on a short fixed text twice - all experts, then the lab's setting - and comparing
    /// how well the model predicts it.</summary>
    private void QualityTest()
    {
        // A second press while a test runs acts as Stop. The flag is set before the kill, so the
        // loop reports "stopped" instead of a missing score.
        if (qualityProc != null) { qualityStop = true; try { qualityProc.Kill(); } catch { } return; }
        if (model == null || !model.IsMoE) return;
        int full = ExpertsFull, eff = ExpertsEff;
        if (eff >= full) { MessageBox.Show(this, "Pick a faster 'Experts per word' setting first: the test compares it with full quality.", APP); return; }
        string exe = new[] { "llama-perplexity.exe", "perplexity.exe" }.Select(f => Path.Combine(tLlama.Text, f)).FirstOrDefault(File.Exists);
        if (exe == null) { MessageBox.Show(this, "llama-perplexity.exe is not in your llama.cpp folder. It comes in the official llama.cpp release zips.", APP); return; }
        // The test loads its own copy of the model, so a running server is stopped first, with the
        // user's consent.
        if (proc != null && !proc.HasExited)
        {
            if (MessageBox.Show(this, "The test loads the model by itself, so the running model has to stop first.\r\n\r\nStop it and test?", APP, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            StopServer();
        }
        if (MessageBox.Show(this, "Measure quality: the model reads a short text twice, with " + full + " and with " + eff + " experts per word, and llama.cpp scores how well it predicts it.\r\n\r\nOn a giant model this takes a while (each run loads the model). You can stop it any time.", APP, MessageBoxButtons.OKCancel) != DialogResult.OK) return;

        string txt = Path.Combine(CfgDir, "quality_test.txt");
        File.WriteAllText(txt, QualityText);
        var baseArgs = Args(true);              // the settings being tested, minus the lab's own expert override
        string key = QualityKey();
        var rb = RocmBin(); var cwd = tLlama.Text;
        string arch = model.Arch;
        qualityStop = false; bQuality.Text = "Stop test"; lQuality.Text = "Measuring: " + full + " experts first..."; lQuality.ForeColor = Th.Accent;
        Progress("Measuring quality (" + full + " experts)", -1);
        Task.Factory.StartNew(() =>
        {
            var ppl = new double[2];
            var counts = new[] { full, eff };
            for (int c = 0; c < 2; c++)
            {
                if (qualityStop) throw new Exception("stopped");
                // This copies the loop variable: the BeginInvoke call runs later on the UI thread,
                // when c may already have moved on.
                int run = c;
                BeginInvoke(new Action(() => { lQuality.Text = "Measuring: " + counts[run] + " experts per word (" + (run + 1) + " of 2)..."; Progress("Measuring quality (" + counts[run] + " experts)", -1); }));
                var args = new List<string>(baseArgs);
                // Only the trimmed run overrides the expert count; the full run uses the model's
                // own value.
                if (counts[c] < full) { args.Add("--override-kv"); args.Add(arch + ".expert_used_count=int:" + counts[c]); }
                // Both runs use the same text, context and chunk count, so their scores can be
                // compared.
                args.AddRange(new[] { "-f", txt, "-c", "256", "--chunks", "3" });
                var psi = new System.Diagnostics.ProcessStartInfo(exe, string.Join(" ", args.Select(Q).ToArray()))
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = cwd };
                Rocm.Apply(psi, rb);
                var all = new StringBuilder();
                var p = new System.Diagnostics.Process { StartInfo = psi };
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (all) all.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (all) all.AppendLine(e.Data); };
                // qualityProc is set before Start so that the Stop button can kill this run.
                qualityProc = p; p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit();
                // The output handlers may still be appending, so the text is read under the same
                // lock.
                string o; lock (all) o = all.ToString();
                // The run is over, so its process handle is let go here; the Stop button's Kill on
                // it then throws and is caught.
                int code = p.ExitCode; p.Dispose();
                if (qualityStop) throw new Exception("stopped");
                var m = Regex.Match(o, @"Final estimate:\s*PPL\s*=\s*([\d.]+)");
                if (!m.Success)
                {
                    // The last line that looks like an error is shown as the reason; if there is
                    // none, the exit code is shown.
                    string bad = o.Split('\n').Where(l => Regex.IsMatch(l, @"error|failed|invalid|not enough", RegexOptions.IgnoreCase)).Select(l => l.Trim()).LastOrDefault();
                    throw new Exception("llama-perplexity gave no result" + (bad != null ? ": " + bad : " (exit code " + code + ")"));
                }
                ppl[c] = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return ppl;
        }).ContinueWith(t => BeginInvoke(new Action(() =>
        {
            qualityProc = null; bQuality.Text = "Measure quality";
            if (t.Exception != null)
            {
                string err = t.Exception.InnerException.Message;
                lQuality.Text = err == "stopped" ? "Test stopped." : "Test failed: " + err;
                lQuality.ForeColor = Th.Bad;
                ProgressDone(err == "stopped" ? "Quality test stopped" : "Quality test failed", Th.Bad);
                Log("[quality test: " + lQuality.Text + "]");
                return;
            }
            double fullPpl = t.Result[0], effPpl = t.Result[1];
            // The result is the relative perplexity increase. For example, 6.00 at full and 6.30
            // trimmed gives 0.05, which is "slightly worse, +5.0%". A full score of 0 gives 0
            // instead of dividing by zero.
            double worse = fullPpl > 0 ? effPpl / fullPpl - 1 : 0;
            string verdict = worse < 0.02 ? "about the same" : worse < 0.06 ? "slightly worse" : worse < 0.15 ? "noticeably worse" : "much worse";
            string res = "Measured: " + eff + " experts per word = " + verdict + " than " + full + "  (score " + effPpl.ToString("0.00") + " vs " + fullPpl.ToString("0.00") + ", " + (worse >= 0 ? "+" : "") + (worse * 100).ToString("0.0") + "%; lower is better)";
            // The key was taken before the test started, so a setting changed during the test
            // cannot label this result with the wrong count.
            qualityDone[key] = res;
            Log("[quality test: " + res + "]");
            PoolLog("Quality test on " + Path.GetFileName(model.Path) + ": " + res);
            ProgressDone("Quality measured: " + verdict, worse < 0.06 ? Th.Good : worse < 0.15 ? Th.Warn : Th.Bad);
            UpdateMoeInfo();
        })));
    }

    /// <summary>Windows tops up the page file on demand when memory runs short; without it Windows
    /// closes llama.cpp instead of slowing it down. Checked in the background and cached.</summary>
    private void CheckPageFile()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) { pageFileNote = ""; return; }
        Task.Factory.StartNew(() => Hw.Shell("powershell", "-NoProfile -Command \"$c=Get-CimInstance Win32_ComputerSystem; $p=(Get-CimInstance Win32_PageFileUsage | Measure-Object -Property AllocatedBaseSize -Sum).Sum; Write-Output ('auto=' + $c.AutomaticManagedPagefile + ' mb=' + $p)\"", null, 30000))
          .ContinueWith(t => { try
            {
                // Result is read only when the task did not fail, since reading it would rethrow.
                string o = t.Exception == null ? (t.Result ?? "") : "";
                var m = Regex.Match(o, "auto=(\\w+)"); var m2 = Regex.Match(o, "mb=(\\d*)");
                if (!m.Success) { pageFileNote = ""; return; }    // could not read it: say nothing
                bool auto = m.Groups[1].Value.ToLower() == "true";
                // An empty or unreadable size parses as 0 and is reported as the page file being
                // off.
                long mb = 0; long.TryParse(m2.Groups[1].Value, out mb);
                // No note is shown when Windows manages the page file or it holds at least 16,384
                // MB.
                pageFileNote = auto || mb >= 16384 ? "" : "The Windows page file is " + (mb == 0 ? "off" : "small (" + mb.ToString("#,0") + " MB)") + ". If memory runs short, Windows closes llama.cpp instead of slowing it down. Turn it on: Settings > System > About > Advanced system settings > Performance Settings > Advanced > Virtual memory > tick 'Automatically manage'.";
            } catch { pageFileNote = ""; } });
    }

    /// <summary>Config clashes that would make llama.cpp crash at load or that slow every word.</summary>
    private List<string> StabilityIssues()
    {
        var issues = new List<string>();
        if (model == null || Plan.Count == 0) return issues;
        var u = Used(); var tt = Tiers();
        // The drive is read every word if the tier after RAM is used, RAM overflows, or any core
        // or expert block is placed at -2.
        var host = tt[u.Count]; bool readsDrive = tt[u.Count + 1].UsedGB > 0.01 || host.UsedGB > host.CapGB
            || Plan.Any(r => r.CoreAt == -2 || (r.Experts > 0 && r.ExpAt == -2));

        // host RAM: what is free vs what llama.cpp will ask for (context memory + working space)
        double freeGB, totalGB; Hw.Ram(out freeGB, out totalGB);
        // In load mode 3 the weights also count toward the RAM llama.cpp needs; 1.5 GB is left as
        // work space.
        double needGB = host.KvGB + 1.5 + (cLoad.SelectedIndex == 3 ? host.UsedGB : 0);
        if (totalGB > 0 && needGB > totalGB * 0.9)
            issues.Add("RAM: llama.cpp needs about " + needGB.ToString("0") + " GB of its own (context memory and work space), but only " + totalGB.ToString("0") + " GB is free now. Close other programs or pick a smaller context on Place it.");
        if (!string.IsNullOrEmpty(pageFileNote)) issues.Add(pageFileNote);

        // slow disk / network share under the experts that are read from the drive
        if (readsDrive)
        {
            try
            {
                string full = Path.GetFullPath(model.Path);
                string root = Path.GetPathRoot(full);
                // The UNC test runs first, so DriveInfo is never built from a share root.
                bool share = full.StartsWith(@"\\") || new DriveInfo(root).DriveType == DriveType.Network;
                if (share)
                    issues.Add("The model is on a network share (" + root.TrimEnd('\\') + ") and parts of it are read for every word. Copy it to an NVMe in this rig: a share is 10-50x slower and stalls when the network is busy.");
                else if ((double)nDiskBw.Value < 1)
                    issues.Add("The model's drive reads about " + nDiskBw.Value + " GB/s and parts of the model are read for every word. An NVMe (3-7 GB/s) makes a big difference.");
            }
            catch { }
        }
        return issues;
    }

    /// <summary>The speed (tokens per second) this plan works out to.</summary>
    private double SimTps()
    {
        int cpuL; AutoPlaceCore(out cpuL);
        double tps; string why; Color col; List<string> det;
        Estimate(Tiers(), out tps, out why, out col, out det);
        return tps;
    }

    private static string Span(List<int> layers)
    {
        if (layers.Count == 0) return "";
        int a = layers.Min(), b = layers.Max();
        string r = a == b ? a.ToString() : a + "-" + b;
        // For example, [3, 4, 5] gives "3-5" and [3, 5, 9] gives "3-9 (3 of them)". An empty list
        // gives "".
        return layers.Count != b - a + 1 ? r + " (" + layers.Count + " of them)" : r;
    }
}
