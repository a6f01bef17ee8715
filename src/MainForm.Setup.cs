/*
 * Builds the first setup page, where the user picks the llama.cpp and ROCm folders, the model file
 * and a few host limits, and it probes the rig's devices. FindGpus runs llama-server with
 * --list-devices and --version, parses the output into the shared gpus list and mirrors it into
 * gGpu row by row. MapRemote then ties any helper (RPC) devices to the rigs that lend them. The
 * shared loading flag is set around every fill that the code itself makes, so the change handlers
 * do not write those values back or start a re-plan. After each probe the code calls MarkLinks,
 * RebuildLanes, AutoPlace (only when asked and a model is open) and UpdateSnap, in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal partial class MainForm : Form {

    // --- page 0: setup ---
    private Panel PageSetup() {
        // Every card and control on this page is placed at fixed pixel positions within its
        // parent.
        var p = Page();

        var box1 = Card(p, "Your llama.cpp and GPUs", 14, 14, 612, 330,
            "Your llama.cpp folder; for AMD cards also your ROCm (TheRock) folder.");
        tLlama = T(box1, 17, 78, 330, "");
        // A newly picked folder is probed at once with replan true, so an open model is placed
        // again on the new device list.
        B(box1, "Browse", 354, 76, 110, false, 32).Click += (s, e) => {
            using (var f = new FolderBrowserDialog { Description = "The llama.cpp folder (with llama-server.exe)" })
                if (f.ShowDialog(this) == DialogResult.OK) { tLlama.Text = f.SelectedPath; FindGpus(true); }
        };
        B(box1, "Find GPUs", 472, 76, 122, true, 32).Click += (s, e) => FindGpus(true);

        L(box1, "ROCm (AMD)", 17, 114, 82);
        tRocm = T(box1, 100, 114, 247, "");
        tip.SetToolTip(tRocm, "Your ROCm folder, e.g. TheRock for gfx103X (Radeon Pro V620 / W6800). llama.cpp's AMD part loads hipBLAS and rocBLAS from it. Leave empty for NVIDIA.");
        B(box1, "Browse", 354, 112, 110, false, 32).Click += (s, e) => {
            using (var f = new FolderBrowserDialog { Description = "Your ROCm folder (TheRock) - the one with bin\\hipblas.dll" })
                if (f.ShowDialog(this) == DialogResult.OK) { tRocm.Text = f.SelectedPath; RocmCheck(true); FindGpus(true); }
        };
        B(box1, "Find ROCm", 472, 112, 122, false, 32).Click += (s, e) => {
            // Rocm.Find may return the bin folder itself; in that case its parent is stored
            // instead, e.g. found "X\TheRock\bin" gives "X\TheRock", because RocmBin accepts
            // either form.
            var found = Rocm.Find(tLlama.Text);
            if (found == null) { Status("No ROCm folder found. Download TheRock for your cards (gfx103X for V620 / W6800), unzip it, then press Browse.", Th.Warn); return; }
            tRocm.Text = Path.GetFileName(found).Equals("bin", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(found) : found;
            RocmCheck(true); FindGpus(true);
        };

        // The column order is fixed as 0 Use, 1 Device, 2 Card, 3 GB, 4 Free, 5 GB/s, and
        // CellValueChanged reads cells 0 and 5 by those positions.
        gGpu = Grid(box1, 17, 152, 578, 164);
        gGpu.ScrollBars = ScrollBars.Vertical;
        gGpu.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Use", FillWeight = 9 });
        foreach (var h in new[] { "Device", "Card", "GB", "Free" })
            gGpu.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, ReadOnly = true, FillWeight = h == "Card" ? 40 : 12 });
        gGpu.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "GB/s", FillWeight = 12, ToolTipText = "Memory speed of the card (you can edit it)" });
        // A DataGridView checkbox edit stays pending until the cell is left; committing it here
        // makes CellValueChanged fire on the click itself.
        gGpu.CurrentCellDirtyStateChanged += (s, e) => { if (gGpu.IsCurrentCellDirty) gGpu.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        gGpu.CellValueChanged += (s, e) => {
            // Grid rows match gpus by index. The loading guard skips the rows that FindGpus adds
            // itself.
            if (loading || e.RowIndex < 0 || e.RowIndex >= gpus.Count) return;
            var row = gGpu.Rows[e.RowIndex];
            gpus[e.RowIndex].Use = (bool)(row.Cells[0].Value ?? false);
            // Text that does not parse, or a value of zero or less, keeps the card's previous
            // bandwidth.
            double bw; if (double.TryParse(Convert.ToString(row.Cells[5].Value), out bw) && bw > 0) gpus[e.RowIndex].BwGBs = bw;
            // Turning a card on or off changes the lanes, so they are rebuilt and the model is
            // placed again; a bandwidth edit only refreshes the figures.
            if (e.ColumnIndex == 0) { RebuildLanes(); AutoPlace(); } else RefreshAll();
        };

        var box2 = Card(p, "Your model", 634, 14, 612, 330,
            "Pick the .gguf file. For a model split in parts pick any part: the rest are found for you.");
        tModel = T(box2, 17, 78, 455, "");
        B(box2, "Browse", 480, 76, 114, true, 32).Click += (s, e) => {
            using (var f = new OpenFileDialog { Filter = "GGUF model|*.gguf|All files|*.*" })
                if (f.ShowDialog(this) == DialogResult.OK) OpenModel(f.FileName, true);
        };
        // UseMnemonic is false so that an "&" in a model name is shown as written.
        lModelHead = new Label { Left = 17, Top = 116, Width = 578, Height = 24, Font = new Font("Segoe UI Semibold", 11f), UseMnemonic = false, AutoEllipsis = true };
        box2.Controls.Add(lModelHead);
        lModelBody = new Label { Left = 17, Top = 140, Width = 578, Height = 36, Tag = "muted", UseMnemonic = false, Font = new Font("Segoe UI", 8.75f) };
        box2.Controls.Add(lModelBody);
        gParts = Grid(box2, 17, 180, 578, 136);
        foreach (var h in new[] { "Part", "GB", "Read per token" })
            gParts.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, ReadOnly = true, FillWeight = h == "GB" ? 12 : 44 });

        var box3 = Card(p, "Model files, speed-ups and fixes", 14, 354, 1232, 214,
            "Checks every part of the model, finds MTP and vision files next to it, and fixes split models that will not load (e.g. Strata / GSQ-RCO sets with a shared Engram file).");
        gFiles = Grid(box3, 17, 74, 820, 126);
        foreach (var h in new[] { "What", "File", "GB", "Status" })
            gFiles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, ReadOnly = true, FillWeight = h == "File" ? 46 : (h == "GB" ? 8 : (h == "What" ? 22 : 24)) });
        bFix = B(box3, "Fix part names", 852, 72, 170, true, 32); bFix.Enabled = false;
        bFix.Click += (s, e) => FixParts();
        // Nothing happens when no model is open; otherwise the current path is opened again.
        B(box3, "Check again", 1030, 72, 186, false, 32).Click += (s, e) => { if (model != null) OpenModel(model.Path, false); };
        kMtp = K(box3, "Use MTP speed-up (draft-mtp)", 852, 110, 360, false); kMtp.Enabled = false;
        // These handlers are skipped while loading is set, so restoring saved settings does not
        // count as a user choice.
        kMtp.CheckedChanged += (s, e) => { if (!loading) UseMtp(kMtp.Checked); };
        kVision = K(box3, "Use vision (picture input, mmproj)", 852, 136, 360, false); kVision.Enabled = false;
        kVision.CheckedChanged += (s, e) => { if (!loading) RefreshAll(); };
        lFileNote = new Label { Left = 852, Top = 160, Width = 366, Height = 50, Tag = "muted", UseMnemonic = false, Font = new Font("Segoe UI", 8.5f) };
        box3.Controls.Add(lFileNote);

        var box4 = Card(p, "This PC", 14, 580, 1232, 160);
        lHwRam = L(box4, "RAM: -", 17, 44, 380); lHwCpu = L(box4, "Processor: -", 17, 68, 380); lDrive = L(box4, "Model drive: -", 17, 92, 380);
        L(box4, "Keep free on each GPU (GB)", 420, 44, 200);
        nKeepGpu = N(box4, 625, 42, 70, 0, 16, 1.0m, 0.25m, 2);
        L(box4, "Keep free RAM for Windows (GB)", 420, 76, 200);
        nKeepRam = N(box4, 625, 74, 70, 0, 512, 8, 1, 0);
        L(box4, "RAM speed (GB/s)", 420, 108, 200);
        nRamBw = N(box4, 625, 106, 70, 1, 1000, 40, 5, 0);
        L(box4, "Drive read speed (GB/s)", 730, 44, 170);
        nDiskBw = N(box4, 905, 42, 70, 0.05m, 20, 3.0m, 0.25m, 2);
        B(box4, "Measure", 985, 40, 100, false, 32).Click += (s, e) => MeasureDisk();
        L(box4, "RAM: dual DDR4 25-35, quad DDR4 40-60, DDR5 60-90 GB/s.  Drives: NVMe Gen4 5-7, Gen3 2.5-3.5, SATA SSD 0.5, HDD 0.15.", 730, 76, 270, "muted").Height = 54;
        B(box4, "Next:  place the model   >", 1010, 106, 206, true, 38).Click += (s, e) => ShowPage(1);
        Adv(box4);

        // This second Next button sits outside the card and is added to simpleOnly, separate from
        // the one inside box4.
        var next = B(p, "Next:  place the model   >", 1010, 752, 216, true, 40);
        next.Click += (s, e) => ShowPage(1);
        simpleOnly.Add(next);
        return p;
    }

    private void ScanHost() {
        // Fills the shared RAM and core figures that the labels below show. The page-file check
        // runs only while pageFileNote is still null.
        Hw.Ram(out ramTotal, out ramFree);
        cores = Hw.PhysicalCores();
        if (pageFileNote == null) CheckPageFile();
        lHwRam.Text = "RAM:  " + ramTotal.ToString("0") + " GB  (" + ramFree.ToString("0") + " GB free now)";
        lHwCpu.Text = "Processor:  " + cores + " cores / " + Environment.ProcessorCount + " threads";
        // The thread count is filled with the physical core count only while it is still 0.
        if (nThreads.Value == 0) { loading = true; nThreads.Value = cores; loading = false; }
        // The RAM reserve is adjusted only while it still holds 8: it becomes 8% of total RAM,
        // limited to 6..16 and rounded. For example 64 GB gives 5.12, which becomes 6; 128 GB
        // gives 10; 256 GB gives 20.48, which becomes 16.
        if (nKeepRam.Value == 8 && ramTotal > 0) { loading = true; nKeepRam.Value = (decimal)Math.Round(Math.Max(6, Math.Min(16, ramTotal * 0.08))); loading = false; }
    }

    private void FindGpus(bool replan) {
        var exe = Path.Combine(tLlama.Text, "llama-server.exe");
        // Returns before anything is changed, so the grid and gpus keep their old contents.
        if (!File.Exists(exe)) { Status("llama-server.exe is not in that folder.", Th.Bad); return; }
        // an AMD build without a ROCm folder is the most common reason llama.cpp
        // sees no GPU: find one next to llama.cpp (or in a normal TheRock folder)
        if (Rocm.Needed(tLlama.Text) && RocmBin() == null) {
            var found = Rocm.Find(tLlama.Text);
            // The previous loading value is put back rather than cleared, so a call made while
            // settings are loading stays guarded.
            if (found != null) { var wasLoading = loading; loading = true; tRocm.Text = Path.GetFileName(found).Equals("bin", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(found) : found; loading = wasLoading; }
        }
        Cursor = Cursors.WaitCursor;
        Status("Asking llama.cpp for its GPUs...");
        // With endpoints A and B the arguments are "--rpc A,B --list-devices", so llama.cpp also
        // lists the helpers' devices.
        var probeArgs = (rpcEndpoints.Count > 0 ? "--rpc " + string.Join(",", rpcEndpoints.ToArray()) + " " : "")
            + "--list-devices";
        var listOut = Hw.Shell(exe, probeArgs, tLlama.Text, 90000, RocmBin());
        // the build of THIS rig's llama.cpp, so the helpers can be checked
        // against it (llama-server accepts --version)
        var verOut = Hw.Shell(exe, "--version", tLlama.Text, 30000, RocmBin());
        // which extras this rig's llama-server supports
        ReadLlamaFlags();
        // When no build number is found in the --version output, the first "b" followed by 4 to 6
        // digits in the folder path is used, e.g. "llama-b5123" gives 5123. Otherwise the build
        // stays 0, meaning unknown.
        var mVer = Regex.Match(verOut, @"version:\s*(\d+)");
        llamaBuild = mVer.Success ? int.Parse(mVer.Groups[1].Value) : 0;
        if (llamaBuild == 0) { var mDir = Regex.Match(tLlama.Text, @"b(\d{4,6})"); if (mDir.Success) llamaBuild = int.Parse(mDir.Groups[1].Value); }
        // savedDevs is cleared once it has been read, so later probes keep the user's current
        // ticks instead.
        var saved = !string.IsNullOrEmpty(savedDevs) ? savedDevs.Split(',').ToList() : null;
        savedDevs = null;                       // restore only once (after loading)
        // Holds the previous Use flag for each ID; GroupBy keeps the first entry when an ID
        // appears twice.
        var before = gpus.GroupBy(g => g.Id).ToDictionary(x => x.Key, x => x.First().Use);
        gpus.Clear();
        // Parses lines such as "CUDA0: Name (24576 MiB, 23000 MiB free)", giving 24 GB total and
        // about 22.46 GB free. With a saved list a device is used if it is in that list or is an
        // RPC device; otherwise it keeps its earlier tick, and a new device starts ticked.
        foreach (Match m in Regex.Matches(listOut, @"^\s*(\S+):\s*(.+?)\s*\((\d+) MiB,\s*(\d+) MiB free\)", RegexOptions.Multiline)) {
            gpus.Add(new Gpu {
                Id = m.Groups[1].Value,
                Name = m.Groups[2].Value,
                TotalGB = double.Parse(m.Groups[3].Value) / 1024,
                FreeGB = double.Parse(m.Groups[4].Value) / 1024,
                BwGBs = Hw.GpuBandwidth(m.Groups[2].Value),
                Use = saved != null ? (saved.Contains(m.Groups[1].Value) || m.Groups[1].Value.StartsWith("RPC")) : (!before.ContainsKey(m.Groups[1].Value) || before[m.Groups[1].Value]),
            });
        }
        // helper devices (RPC0..RPCn) come with one or more lines of their own
        foreach (Match m in Regex.Matches(listOut, @"^\s*(RPC\S*?)\s*:\s*(.*)$", RegexOptions.Multiline)) {
            var id = m.Groups[1].Value;
            // Devices already taken by the first pattern are skipped. For the rest the memory
            // figures are optional: free falls back to total, and total falls back to 0.
            if (gpus.Any(g => g.Id == id)) continue;
            var mr = Regex.Match(m.Groups[2].Value, @"\((\d+) MiB(?:,\s*(\d+) MiB free)?\)");
            var tot = mr.Success ? double.Parse(mr.Groups[1].Value) / 1024 : 0;
            var fr = mr.Success && mr.Groups[2].Success ? double.Parse(mr.Groups[2].Value) / 1024 : tot;
            gpus.Add(new Gpu { Id = id, Name = Regex.Replace(m.Groups[2].Value, @"\s*\(.*$", ""), TotalGB = tot, FreeGB = fr, BwGBs = 40, Use = !before.ContainsKey(id) || before[id] });
        }
        // MapRemote must run before the check below, because it is what sets Remote on the RPC
        // devices.
        MapRemote();
        rpcProblem = ""; if (rpcEndpoints.Count > 0 && !gpus.Any(g => g.Remote)) {
            // Keeps up to 4 output lines that look like errors; when there are none, it keeps the
            // first 200 characters of the output with its whitespace collapsed.
            var lines = listOut.Split('\n').Select(x => x.Trim()).Where(x => Regex.IsMatch(x, @"rpc|RPC|handshake|mismatch|fail|error|refused|timed out", RegexOptions.IgnoreCase)).Take(4).ToArray();
            rpcProblem = lines.Length > 0 ? string.Join(" | ", lines) : Regex.Replace(listOut.Trim(), @"\s+", " ").Substring(0, Math.Min(200, Regex.Replace(listOut.Trim(), @"\s+", " ").Length));
            PoolLog("llama.cpp on this rig could not use the helpers (" + string.Join(", ", rpcEndpoints.ToArray()) + "). It said: " + rpcProblem);
            PoolLog(RpcAdvice());
            rpcUnreachable = true;
        } else rpcUnreachable = false;

        // The rows are filled under loading, so CellValueChanged does not copy the grid's rounded
        // text back into gpus.
        loading = true;
        gGpu.Rows.Clear();
        foreach (var g in gpus) gGpu.Rows.Add(g.Use, g.Id, g.Remote ? g.Name + "  (helper " + g.Rig + ")" : g.Name, g.TotalGB.ToString("0"), g.FreeGB.ToString("0.0"), g.BwGBs.ToString("0"));
        loading = false;
        Cursor = Cursors.Default;

        // The AMD-build message takes precedence over the general no-GPU message when no ROCm
        // folder is set.
        if (gpus.Count == 0 && Rocm.Needed(tLlama.Text) && RocmBin() == null)
            Status("This is llama.cpp's AMD (ROCm) build: it needs your ROCm folder. Download TheRock for your cards (gfx103X for V620 / W6800), then set ROCm (AMD) above.", Th.Bad);
        else if (gpus.Count == 0)
            Status("llama.cpp found no GPU (CPU + RAM only). " + Regex.Replace(listOut.Trim(), @"\s+", " ").Substring(0, Math.Min(140, Regex.Replace(listOut.Trim(), @"\s+", " ").Length)), Th.Warn);
        else
            Status("Found " + gpus.Count(g => !g.Remote) + " GPU(s) with " + gpus.Where(g => !g.Remote).Sum(g => g.TotalGB).ToString("0") + " GB"
                + (gpus.Any(g => g.Remote) ? " + " + gpus.Count(g => g.Remote) + " helper device(s) with " + gpus.Where(g => g.Remote).Sum(g => g.TotalGB).ToString("0") + " GB" : "")
                + ". " + (model == null ? "Now pick your model." : "Ready: go to Place it."), Th.Good);

        MarkLinks();
        RebuildLanes();
        if (replan && model != null) AutoPlace();
        UpdateSnap();
        // Called with false, so it only reports a problem and never the "OK" line.
        if (gpus.Count > 0) RocmCheck(false);
    }

    // why the helpers did not show, and what to do about it
    private string RpcAdvice() {
        var p = rpcProblem;
        var mine = llamaBuild > 0 ? "b" + llamaBuild : "unknown";
        // Lists helper rigs (role 1, with an RPC endpoint) whose build differs from this one;
        // nothing is listed when either build is unknown.
        var others = rigs.Where(x => x.Role == 1 && x.Rpc != "" && x.Llama > 0 && llamaBuild > 0 && x.Llama != llamaBuild)
            .Select(x => x.Name + " has b" + x.Llama).ToArray();
        var diff = others.Length > 0 ? " llama.cpp builds differ: this rig has " + mine + ", " + string.Join(", ", others) + ". Use the same build on every rig." : "";
        // The tests run in order and the first match wins, so a missing-RPC build is reported
        // ahead of a version mismatch or a connection error.
        if (Regex.IsMatch(p, @"not supported in this build|failed to find RPC", RegexOptions.IgnoreCase))
            return "This rig's llama.cpp (" + mine + ") was built without helper (RPC) support. Use a llama.cpp release that has ggml-rpc.dll and rpc-server.exe in its folder - the same build on every rig.";
        if (Regex.IsMatch(p, @"version mismatch", RegexOptions.IgnoreCase))
            return "The helper's llama.cpp speaks a different RPC version than this rig's." + (diff != "" ? diff : " Use the same llama.cpp build (same folder / same zip) on every rig.");
        if (Regex.IsMatch(p, @"connect|refused|timed out|hello", RegexOptions.IgnoreCase))
            return "llama.cpp here could not open the helper's server." + diff + " Check that nothing else uses the helper (one master at a time) and press Connect / apply again.";
        return "llama.cpp here listed only this rig's own GPUs, not the helper's." + (diff != "" ? diff : " Use the same llama.cpp build on every rig, then press Connect / apply again.");
    }

    // the ROCm folder to load: accepts the folder with the DLLs or its bin folder
    private string RocmBin() { return tRocm == null ? null : Rocm.Bin(tRocm.Text); }

    // warns when the picked ROCm folder cannot serve the card in this form
    private void RocmCheck(bool always) {
        // tRocm is null until this page has been built.
        if (tRocm == null) return;
        var bin = RocmBin();
        // A folder was typed but neither it nor its bin holds hipblas.dll; an empty box just
        // returns quietly below.
        if (tRocm.Text.Trim() != "" && bin == null) { Status("That ROCm folder has no hipblas.dll (in it or in its bin folder). Pick the TheRock folder you unzipped.", Th.Bad); return; }
        if (bin == null) return;
        var targets = Rocm.Targets(bin);
        // Only local cards whose names match this list count, and the warning appears only when
        // the folder does list targets and gfx1030 is not among them.
        var hasAmd = gpus.Any(g => !g.Remote && Regex.IsMatch(g.Name, @"V620|V520|W6800|W6900|6800|6900|6950", RegexOptions.IgnoreCase));
        if (hasAmd && targets.Count > 0 && !targets.Contains("gfx1030"))
            Status("Your ROCm folder has no rocBLAS kernels for gfx1030 (V620 / W6800). Get TheRock for gfx103X.", Th.Bad);
        else if (always) Status("ROCm folder OK: hipBLAS + rocBLAS" + (targets.Count > 0 ? " for " + string.Join(", ", targets.Take(8).ToArray()) + (targets.Count > 8 ? "..." : "") : "") + ". llama.cpp uses it for AMD cards.", Th.Good);
    }

    // pairs the remote (RPC) devices with the helpers that serve them: by the
    // endpoint in the ID, or else in the order of the helpers
    private void MapRemote() {
        // The queue holds every device each endpoint lends, as (rig, device, endpoint), taken in
        // endpoint order with k counting up until LentFor returns null.
        var rpc = gpus.Where(g => g.Id.StartsWith("RPC")).ToList();
        var queue = new List<Tuple<PoolRig, LentDev, string>>();
        foreach (var ep in rpcEndpoints) {
            int k = 0; PoolRig r; LentDev dv;
            while ((dv = LentFor(ep, k, out r)) != null) { queue.Add(Tuple.Create(r, dv, ep)); k++; }
        }
        var byHost = new Dictionary<string, int>();
        for (int i = 0; i < rpc.Count; i++) {
            var g = rpc[i]; g.Remote = true;
            Tuple<PoolRig, LentDev, string> map = null;
            // When the ID or name contains an ip:port, the k-th device lent by that endpoint is
            // used, with byHost counting per endpoint; two devices on the same endpoint get k = 0
            // and then k = 1.
            var km = Regex.Match(g.Id + " " + g.Name, @"(\d+\.\d+\.\d+\.\d+:\d+)");
            if (km.Success) {
                var ep = km.Groups[1].Value; int k2; byHost.TryGetValue(ep, out k2);
                byHost[ep] = k2 + 1;
                PoolRig r; var dv = LentFor(ep, k2, out r);
                if (dv != null) map = Tuple.Create(r, dv, ep);
            }
            // Otherwise the i-th RPC device falls back to the i-th queue entry.
            if (map == null && i < queue.Count) map = queue[i];
            if (map != null) {
                g.Rig = map.Item1.Name; g.Host = map.Item3; g.Kind = map.Item2.Kind == "CPU" ? "CPU" : "GPU";
                g.Name = g.Kind == "CPU" ? "RAM + CPU" : map.Item2.Name;
                if (map.Item2.BwGBs > 0) g.BwGBs = map.Item2.BwGBs;
                // A device that reported no memory takes the lent size, with 97% of it counted as
                // free.
                if (g.TotalGB <= 0) { g.TotalGB = map.Item2.GB; g.FreeGB = map.Item2.GB * 0.97; }
            } else {
                g.Host = km.Success ? km.Groups[1].Value : "network";
                g.Rig = g.Host; g.Kind = Regex.IsMatch(g.Name, @"\bCPU\b", RegexOptions.IgnoreCase) ? "CPU" : "GPU";
                if (g.Kind == "CPU") g.BwGBs = 40;
            }
            // Sub is the number of earlier RPC devices on the same host; for example, the third
            // device on a host gets 2.
            g.Sub = rpc.Take(i).Count(x => x.Host == g.Host);
        }
    }

    private void MeasureDisk() {
        if (model == null) { Status("Pick a model first: the test reads 1 GB from it.", Th.Warn); return; }
        Cursor = Cursors.WaitCursor;
        Status("Reading 1 GB from the model file...");
        try {
            // Uses the largest part of the model. Any failure, including a model with no parts,
            // ends up in the catch below.
            var biggest = Gguf.Parts(model.Path).OrderByDescending(f => new FileInfo(f).Length).First();
            double v = Hw.ReadSpeed(biggest);
            // The result is limited to 0.05..20, the range of nDiskBw, and rounded to 2 places;
            // the status line shows the unlimited figure.
            nDiskBw.Value = (decimal)Math.Round(Math.Max(0.05, Math.Min(20, v)), 2);
            Status("Your drive reads " + v.ToString("0.00") + " GB/s.", Th.Good);
        } catch (Exception x) { Status("Could not measure: " + x.Message, Th.Bad); }
        // The cursor is reset on both the success and the failure path.
        Cursor = Cursors.Default;
    }
}
