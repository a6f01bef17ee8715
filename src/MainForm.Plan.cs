/*
 * Builds and edits the placement plan that says where each model layer's core and experts live: on
 * one of the Used() devices, in this rig's RAM, or on the drive. Two count arrays, cCnt for cores
 * and eCnt for experts, share one index scheme with the lanes: 0..n-1 are devices, n is RAM and
 * n+1 is the drive. Plan rows use device indexes too, but -1 for RAM and -2 for the drive. A
 * slider move edits the counts, and PlanFromCounts turns them back into Plan rows. AutoPlace runs
 * BuildPlanRows, then AutoPlaceCore, CountsFromPlan and sometimes PlanFromCounts, before
 * RefreshAll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

partial class MainForm : Form
{
    // ----- placement plan -----------------------------------------------
    double Cap(Gpu g) { return g.FreeGB - (g.Remote && g.Kind == "CPU" ? 2 : (double)nKeepGpu.Value); }  // helpers keep ~2 GB for their OS

    /// <summary>
    /// Rebuilds the lanes: one per Used() device, then a RAM lane at index n and a drive lane at
    /// n+1. Both count arrays are replaced with zero-filled arrays of the new size, so whatever
    /// fills them must run after this.
    /// </summary>
    void RebuildLanes()
    {
        if (board == null) return;
        board.SuspendLayout();
        // The chip is detached from its lane before the lanes are disposed, because disposing a
        // WinForms control also disposes its child controls.
        if (chip != null && chip.Parent != null)
        {
            Lane lp = chip.Parent as Lane;
            chip.Parent.Controls.Remove(chip);
            if (lp != null) lp.Chip = null;
        }
        foreach (Lane l in lanes) l.Dispose();
        board.Controls.Clear();
        lanes.Clear();

        List<Gpu> gs = Used();
        int n = gs.Count;
        cCnt = new int[n + 2];
        eCnt = new int[n + 2];
        for (int d = 0; d < n + 2; d++)
        {
            Lane ln = new Lane { Dest = d, IsRam = d == n, IsDrive = d == n + 1 };
            // Helper (remote) devices get whole-layer lanes, and a helper with Kind "CPU" is shown
            // as helper RAM with its own colour.
            if (d < n && gs[d].Remote)
            {
                Gpu g = gs[d];
                ln.Whole = true;
                ln.Col = g.Kind == "CPU" ? Th.Mix(Th.RamColor, Th.Brand2, 0.35) : Th.GpuColors[d % Th.GpuColors.Length];
                ln.Title = (g.Kind == "CPU" ? "Helper RAM" : ShortGpu(g.Name)) + "   " + g.TotalGB.ToString("0") + " GB";
                ln.Sub = "on helper " + g.Rig + "  -  " + g.BwGBs.ToString("0") + " GB/s";
            }
            else if (d < n) { ln.Col = Th.GpuColors[d % Th.GpuColors.Length]; ln.Title = Regex.Replace(gs[d].Id, @"\[.*\]", "") + "   " + gs[d].TotalGB.ToString("0") + " GB"; ln.Sub = gs[d].Name + "  -  " + gs[d].BwGBs.ToString("0") + " GB/s"; }
            else if (d == n)   { ln.Col = Th.RamColor; ln.Title = "RAM   " + ramTotal.ToString("0") + " GB"; ln.Sub = "System memory  -  " + nRamBw.Value + " GB/s"; }
            else               { ln.Col = Th.DriveColor; ln.Title = "Drive"; ln.Sub = (lDrive.Text.Replace("Model drive:", "").Trim() == "-" ? "SSD / NVMe" : lDrive.Text.Replace("Model drive:", "").Trim()) + "  -  " + nDiskBw.Value + " GB/s"; }
            ln.SCore.Fill = ln.SExp.Fill = ln.Col;
            // The loading flag keeps slider values set by code from feeding back into OnSlider.
            ln.SCore.ValueChanged += delegate { if (!loading) OnSlider(ln, true); };
            ln.SExp.ValueChanged  += delegate { if (!loading) OnSlider(ln, false); };
            // Only the RAM and drive lanes accept a dragged string, and a drop moves the lookup
            // tables there (tablesAt -1 for RAM, -2 for drive).
            if (ln.IsRam || ln.IsDrive)
            {
                ln.DragEnter += delegate(object s, DragEventArgs e) { e.Effect = e.Data.GetDataPresent(typeof(string)) ? DragDropEffects.Move : DragDropEffects.None; };
                ln.DragDrop  += delegate { tablesAt = ln.IsDrive ? -2 : -1; RefreshAll(); };
            }
            lanes.Add(ln);
            board.Controls.Add(ln);
        }
        board.ResumeLayout();
        // Theme colours are applied after the lanes are added, so the new lanes pick them up.
        ApplyTheme(board);  // give every new lane the theme's colours
        LayoutLanes();
        FillDraftDevs();
    }

    // The drafting-options dropdowns list every device; this fills them with the same entries as the lanes.
    void FillDraftDevs()
    {
        if (cDraftDev == null) return;
        // Setting loading mutes the combo boxes' change handlers while they are refilled. The
        // previous value is restored afterwards, so a caller that had already set loading keeps
        // it.
        bool was = loading; loading = true;
        List<Gpu> gs = Used();
        Action<ComboBox, string[], IEnumerable<Gpu>> refill = delegate(ComboBox c, string[] first, IEnumerable<Gpu> devs)
        {
            // The old selection's text is kept so it can be selected again after the refill; if it
            // is gone, the first fixed entry is used.
            string keep = Convert.ToString(c.SelectedItem);
            c.Items.Clear();
            foreach (string f in first) c.Items.Add(f);
            foreach (Gpu g in devs) c.Items.Add(DevLabel(g));
            int i = c.Items.IndexOf(keep);
            c.SelectedIndex = i >= 0 ? i : 0;
        };
        refill(cDraftDev, new string[] { "automatic" }, gs);
        refill(cMmprojDev, new string[] { "automatic (first GPU)", "this rig's RAM (CPU)" }, gs);
        // The output location offers only this rig's devices, never helpers.
        refill(cOutWhere, new string[] { "automatic (llama.cpp: the last GPU)", "this rig's RAM" }, gs.Where(g => !g.Remote));
        loading = was;
    }

    // -1 = automatic (or not found); anything else is a Used() index.
    int DevPick(ComboBox c, int fixedItems)
    {
        // fixedItems is the number of non-device entries at the top of the list, so any index
        // below it returns -1.
        if (c == null || c.SelectedIndex < fixedItems) return -1;
        // A match is found only if the entry's first space-separated word equals a Used() device
        // Id.
        string id = Convert.ToString(c.SelectedItem).Split(' ')[0];
        List<Gpu> gs = Used();
        for (int i = 0; i < gs.Count; i++) if (gs[i].Id == id) return i;
        return -1;
    }
    int DraftLoc() { return DevPick(cDraftDev, 1); }     // -1 = automatic

    // Where the chosen KV-cache placement wants the context memory:
    bool KvInRam { get { return cKvWhere != null && cKvWhere.SelectedIndex == 1; } }  // in one rig's RAM?

    void LayoutLanes()
    {
        if (board == null) return;
        // Each lane takes its height plus an 8 px gap. If the total is taller than the board, room
        // is kept for the vertical scroll bar.
        int totalH = lanes.Sum(l => l.Height + 8);
        int y = 0;
        int w = board.Width - (totalH > board.Height ? SystemInformation.VerticalScrollBarWidth + 4 : 2);
        foreach (Lane l in lanes)
        {
            // Top is shifted by the current scroll offset so lanes keep their place while
            // scrolled, and lanes are never narrower than 600 px.
            l.Left = 0; l.Top = y - board.VerticalScroll.Value; l.Width = Math.Max(600, w);
            l.LayoutChildren();
            y += l.Height + 8;
        }
    }

    // A slider was moved: core or experts. Dragging DOWN frees memory ("this is too heavy, put
    // it elsewhere"): layers flow to RAM when it has room (fast), otherwise to the drive.
    // Dragging UP pulls layers onto that rig: from the drive first, then RAM, then the fullest other rig.
    void OnSlider(Lane ln, bool core)
    {
        if (model == null || Plan.Count == 0) return;
        List<Gpu> gs = Used();
        int nDev = gs.Count, ram = nDev, drv = nDev + 1;
        int dest = ln.Dest;
        // cnt refers to cCnt or eCnt itself, so the changes below write straight into the shared
        // counts.
        int[] cnt = core ? cCnt : eCnt;
        int val = core ? ln.SCore.Value : ln.SExp.Value;
        int diff = val - cnt[dest];
        if (diff == 0) return;
        if (diff > 0)  // dragged up: pull layers in from other rigs
        {
            // Expert counts are never pulled from helper devices, because helper layers keep their
            // experts with their cores.
            Func<int, bool> takeable = i => i != dest && cnt[i] > 0 && (core || !gs[i].Remote);
            while (diff > 0)
            {
                // Source order is the drive first, then RAM, then the device holding the most.
                // Example: dest 0, drive 3, RAM 5, diff 4 takes three layers from the drive and
                // one from RAM.
                int from = dest != drv && cnt[drv] > 0 ? drv : dest != ram && cnt[ram] > 0 ? ram
                    : Enumerable.Range(0, nDev).Where(takeable).OrderByDescending(i => cnt[i]).DefaultIfEmpty(-1).First();
                // When no source is left, the loop stops early, so the count can end up below the
                // slider value.
                if (from < 0) break;
                cnt[from]--; cnt[dest]++; diff--;
            }
        }
        else          // dragged down: push that many to the best available place
        {
            int give = -diff;
            cnt[dest] -= give;
            double G = 1 << 30;
            var rows = (core ? Plan : Plan.Where(r => r.Experts > 0).ToList());
            // per is the average GB per row: core plus KV for cores, or expert bytes over rows
            // that have experts.
            double per = rows.Count == 0 ? 1 : rows.Average(r => core ? (r.Core + r.Kv) / G : r.Experts / G);
            var tiers = Tiers();
            double ramRoom = tiers[nDev].CapGB - tiers[nDev].UsedGB;
            // As many layers go to RAM as whole layers fit in its free room, and the rest go to
            // the drive. Example: give 5, ramRoom 10 GB, per 3 GB gives floor(3.33) = 3 to RAM and
            // 2 to the drive. Max(0, ...) covers RAM that is already over its cap. If RAM itself
            // was dragged down, all of them go to the drive.
            int toRam = dest == ram ? 0 : Math.Max(0, Math.Min(give, (int)Math.Floor(ramRoom / Math.Max(0.001, per))));
            cnt[ram] += toRam; cnt[drv] += give - toRam;
        }
        // Marks the layout as hand-made, so AutoPlaceKeepUser only refreshes and does not
        // re-place.
        customOrder = true;
        PlanFromCounts();
        RefreshAll();
    }

    /// <summary>
    /// Sorts the numbers and joins consecutive runs. Example: 5,1,2,3,7,8 gives "1-3, 5, 7-8", and
    /// an empty input gives "-".
    /// </summary>
    static string Ranges(IEnumerable<int> xs)
    {
        List<int> c = xs.OrderBy(x => x).ToList();
        if (c.Count == 0) return "-";
        List<string> parts = new List<string>();
        int a = c[0], b = c[0];
        foreach (int x in c.Skip(1))
        {
            if (x == b + 1) b = x;
            else { parts.Add(a == b ? a.ToString() : a + "-" + b); a = b = x; }
        }
        parts.Add(a == b ? a.ToString() : a + "-" + b);
        return string.Join(", ", parts.ToArray());
    }

    /// <summary>
    /// Builds one nine-column row per place, in DevOrder order and then RAM (-1) and the drive
    /// (-2). It also returns the same rows as plain text joined with " | ".
    /// </summary>
    string WhereText(out List<string[]> rows)
    {
        rows = new List<string[]>();
        List<Gpu> gs = Used();
        List<Tier> t = Tiers();
        double G = 1 << 30;
        int ram = gs.Count, drv = ram + 1;
        int outLast = OutputLoc();
        int draftL = DraftLoc();
        List<int> order = DevOrder();
        List<int> keys = new List<int>(order); keys.Add(-1); keys.Add(-2);
        foreach (int dev in keys)
        {
            // Rows keyed -1 and -2 read the RAM and drive tiers at indexes n and n+1.
            Tier tr = dev >= 0 ? t[dev] : dev == -1 ? t[ram] : t[drv];
            string name = dev >= 0 ? (gs[dev].Remote ? "Helper " + gs[dev].Rig + ":  " + (gs[dev].Kind == "CPU" ? "RAM" : gs[dev].Id + "  " + ShortGpu(gs[dev].Name)) : "This rig:  " + gs[dev].Id + "  " + ShortGpu(gs[dev].Name)) : dev == -1 ? "This rig:  RAM" : "This rig:  drive (read as needed)";
            var L = Plan.Where(r => r.CoreAt == dev).Select(r => r.Layer);
            var E = Plan.Where(r => r.Experts > 0 && r.ExpAt == dev).Select(r => r.Layer);
            double core = Plan.Where(r => r.CoreAt == dev).Sum(r => r.Core) / G;
            double exp = Plan.Where(r => r.Experts > 0 && r.ExpAt == dev).Sum(r => r.Experts) / G;
            List<string> also = new List<string>();
            if (dev >= 0 && dev == outLast) also.Add("output layer" + (model != null && model.NextN > 0 ? " + MTP layers" : ""));
            // When OutputLoc is negative, the output layer is listed under RAM.
            if (dev == -1 && outLast < 0) also.Add("output layer");
            if (dev >= 0 && dev == draftL) also.Add("draft / MTP model");
            double v;
            if (kVision != null && kVision.Checked && File.Exists(visionPath))
            {
                int mm = DevPick(cMmprojDev, 2);                                              // -1 auto
                int mmDev = Enumerable.Range(0, ram).Where(i => !gs[i].Remote).DefaultIfEmpty(-1).First();
                // Entry 1 means RAM (-1). Otherwise a picked device is used, or else the first
                // local device, or -1 if there is none.
                int effMm = cMmprojDev.SelectedIndex == 1 ? -1 : mm >= 0 ? mm : mmDev;
                if (effMm == dev) also.Add("vision (mmproj)");
            }
            if (dev == -1 && KvInRam) also.Add("all KV memory");
            if (tr.Parts.TryGetValue(Cat.Embed, out v) && v > 0.01) also.Add("embeddings " + v.ToString("0.0") + " GB");
            if (tr.Parts.TryGetValue(Cat.BigTable, out v) && v > 0.01) also.Add("lookup tables " + v.ToString("0.0") + " GB");
            string capS = dev == -2 ? "-" : tr.CapGB.ToString("0.0");
            // A 0.05 GB tolerance decides full or empty. The drive has no cap, so it only reports
            // "slowest" once it holds anything.
            string status = dev == -2 ? (tr.UsedGB > 0.05 ? "slowest" : "") : tr.UsedGB > tr.CapGB + 0.05 ? "TOO FULL" : tr.UsedGB < 0.05 ? "empty" : "OK";
            double[] act = ActualFor(dev);
            // ActualFor can return null, shown as "-". Otherwise element 0 is the reported size
            // and element 1 the KV part.
            string actS = act == null ? "-" : act[0].ToString("0.0") + (act[1] > 0.01 ? " + KV " + act[1].ToString("0.0") : "");
            rows.Add(new string[] { name, Ranges(L), core.ToString("0.0") + " + " + tr.KvGB.ToString("0.0") + " KV",
                E.Any() ? Ranges(E) + "  (" + exp.ToString("0.0") + " GB)" : "-", also.Count == 0 ? "-" : string.Join(", ", also.ToArray()),
                tr.UsedGB.ToString("0.0"), capS, actS, status });
        }
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("LabHerd 5.9 - where it all goes" + (model != null ? ": " + Path.GetFileName(model.Path) : ""));
        foreach (string[] r in rows) sb.AppendLine(string.Join("  |  ", r));
        return sb.ToString();
    }

    // A table view of tiers[] and plan[]: every place that holds part of the model, in the order
    // llama.cpp walks through it (helpers first, this rig's GPUs last). This is the only view
    // showing everything at once: each rig's slider in the lanes only sees its own tier.
    void ShowWhere()
    {
        // The table is built from Plan, so nothing is shown until a model has been planned.
        if (model == null || Plan.Count == 0) { Status("Pick a model on Setup first.", null); return; }
        List<string[]> rows; string text = WhereText(out rows);
        using (Form f = new Form { Text = "LabHerd - where it all goes", ClientSize = new Size(1180, 520),
               StartPosition = FormStartPosition.CenterParent, BackColor = Th.Bg, ForeColor = Th.Text,
               Font = new Font("Segoe UI", 9.5f), ShowIcon = false })
        {
            Label note = new Label { Dock = DockStyle.Top, Height = 66, Padding = new Padding(12, 10, 12, 0), ForeColor = Th.Muted, UseMnemonic = false,
                Text = "Every place that holds part of the model, in the order llama.cpp walks through it for each word (helpers first, this rig's GPUs last). Layer numbers are the model's blocks. \"Layer cores\" = attention + norms + shared parts, \"KV\" = the context memory of those layers, \"experts\" = the MoE experts. Helper rigs always hold whole layers. \"llama.cpp put\" is what llama.cpp itself reported after the last load." };
            DataGridView tv = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Th.Card, BorderStyle = BorderStyle.None,
                RowHeadersVisible = false, AllowUserToAddRows = false, ReadOnly = true, AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EnableHeadersVisualStyles = false, GridColor = Th.Border,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            tv.DefaultCellStyle.BackColor = Th.Card; tv.DefaultCellStyle.ForeColor = Th.Text;
            tv.DefaultCellStyle.SelectionBackColor = Th.Mix(Th.Card, Th.Accent, 0.35); tv.DefaultCellStyle.SelectionForeColor = Th.Text;
            tv.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            tv.ColumnHeadersDefaultCellStyle.BackColor = Th.Bg; tv.ColumnHeadersDefaultCellStyle.ForeColor = Th.Text;
            tv.ColumnHeadersHeight = 30; tv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            string[] hdr = { "Where", "Layers (cores)", "Cores + KV GB", "Experts of layers", "Also here", "Plan GB", "Room GB", "llama.cpp put (GB)", "" };
            int[] fillw = { 22, 11, 10, 14, 16, 7, 7, 11, 7 };
            for (int i = 0; i < hdr.Length; i++) tv.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = hdr[i], FillWeight = fillw[i] });
            // Column 8 holds the status, and its text colour follows it: red-style for TOO FULL,
            // warning for slowest, good for OK, muted otherwise.
            foreach (string[] r in rows) { int ix = tv.Rows.Add(r); string stt = r[8]; tv.Rows[ix].Cells[8].Style.ForeColor = stt == "TOO FULL" ? Th.Bad : stt == "slowest" ? Th.Warn : stt == "OK" ? Th.Good : Th.Muted; }
            Panel bot = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Th.Bg };
            Button copy = new Button { Text = "Copy as text", Left = 12, Top = 8, Width = 140, Height = 32, FlatStyle = FlatStyle.Flat, ForeColor = Th.Text };
            // Copies the text WhereText built from the same rows, so the clipboard matches the
            // grid.
            copy.Click += (s, e) => { Clipboard.SetText(text); };
            Button close = new Button { Text = "Close", Left = 1028, Top = 8, Width = 140, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Th.Accent, ForeColor = Color.White };
            close.Click += (s, e) => { f.Close(); };
            bot.Controls.Add(copy); bot.Controls.Add(close);
            // The grid is added first so WinForms docks it last; it then fills the space left
            // between the note and the button bar.
            f.Controls.Add(tv); f.Controls.Add(note); f.Controls.Add(bot);
            f.ShowDialog(this);
        }
    }

    /// <summary>
    /// RAM, drive and out-of-range indexes are never helpers.
    /// </summary>
    public bool IsHelperLoc(int i) { List<Gpu> gs = Used(); return i >= 0 && i < gs.Count && gs[i].Remote; }
    void CountsFromPlan()
    {
        int n = Used().Count;
        cCnt = new int[n + 2]; eCnt = new int[n + 2];
        // Maps plan locations to count indexes: devices keep their index, -2 goes to n+1, and -1
        // or any other value goes to n. Example with n 2: 1 to 1, -1 to 2, -2 to 3.
        Func<int, int> tidx = a => a >= 0 && a < n ? a : a == -2 ? n + 1 : n;   // -1 RAM, -2 drive
        foreach (LayerPlan r in Plan) { cCnt[tidx(r.CoreAt)]++; if (r.Experts > 0) eCnt[tidx(r.ExpAt)]++; }
    }
    // Rebuild plan[] from the counts: windows of cores in device order (drive, RAM, then the devices),
    // leftover layers on the last device. Experts go first to the local device that holds their core,
    // up to that device's expert count; the rest fill the other local devices' counts, then RAM,
    // and whatever is left lives on the drive.
    void PlanFromCounts()
    {
        List<Gpu> gs = Used();
        int n = gs.Count, lc = Plan.Count;
        List<int> order = DevOrder();
        // Layers are assigned in ascending order along drive, RAM, then DevOrder. Example: 16
        // layers, drive 2, RAM 3, order [1,0] with counts 4 and 5 gives layers 0-1 drive, 2-4 RAM,
        // 5-8 device 1 and 9-13 device 0, with 14-15 left over.
        List<int> coreOrder = new List<int> { -2, -1 }; coreOrder.AddRange(order);
        int at = 0;
        foreach (int dev in coreOrder)
        {
            int cnt = cCnt[Loc(dev, n)];
            for (int i = 0; i < cnt && at < lc; i++) Plan[at++].CoreAt = dev;
        }
        while (at < lc) Plan[at++].CoreAt = order.Count > 0 ? order.Last() : -1;

        // A helper layer's experts follow its core. With HelperSplitOn, a GPU helper's experts
        // move to a CPU entry on the same Host, if one exists.
        Func<LayerPlan, bool> whole = r => r.CoreAt >= 0 && gs[r.CoreAt].Remote;                 // helper layers hold everything
        foreach (LayerPlan r in Plan.Where(whole)) { r.ExpAt = r.CoreAt;                          // pick up their slice of a helper box's own RAM
            if (HelperSplitOn && r.Experts > 0 && gs[r.CoreAt].Kind != "CPU")
            { int w = Enumerable.Range(0, n).Where(i => gs[i].Remote && gs[i].Kind == "CPU" && gs[i].Host == gs[r.CoreAt].Host).DefaultIfEmpty(-1).First();
              if (w >= 0) r.ExpAt = w; } }
        List<int> local = Enumerable.Range(0, n).Where(i => !gs[i].Remote).ToList();
        List<LayerPlan> rem = Plan.Where(r => r.Experts > 0 && !whole(r)).ToList();
        var taken = new HashSet<LayerPlan>();
        // quota is a copy, so eCnt stays as it was until it is recomputed at the end.
        int[] quota = new int[n + 2]; Array.Copy(eCnt, quota, n + 2);
        // TakeWhile reads quota lazily, so each device takes its highest own-core layers until its
        // quota reaches zero.
        foreach (int d in local) // top layers to each local device that holds their core
            foreach (LayerPlan r in rem.Where(x => x.CoreAt == d).OrderByDescending(x => x.Layer).TakeWhile(_ => quota[d] > 0))
            { r.ExpAt = d; quota[d]--; taken.Add(r); }
        foreach (int d in local) // then top remaining layers until their quota is full
            foreach (LayerPlan r in rem.Where(x => !taken.Contains(x)).OrderByDescending(x => x.Layer).TakeWhile(_ => quota[d] > 0))
            { r.ExpAt = d; quota[d]--; taken.Add(r); }
        // RAM is filled next: layers whose cores are in RAM first, then by highest layer, up to
        // RAM's quota at index n.
        foreach (LayerPlan r in rem.Where(x => !taken.Contains(x)).OrderByDescending(x => x.CoreAt == -1 ? 1 : 0).ThenByDescending(x => x.Layer).TakeWhile(_ => quota[n] > 0))
        { r.ExpAt = -1; quota[n]--; taken.Add(r); }   // then RAM, layers whose cores are in RAM first
        foreach (LayerPlan r in rem.Where(x => !taken.Contains(x))) r.ExpAt = -2;  // the rest live on the drive
        // Layers without experts point ExpAt at their core, so both fields are always set.
        foreach (LayerPlan r in Plan.Where(x => x.Experts == 0)) r.ExpAt = r.CoreAt;
        // eCnt is rebuilt from the result, so it matches where the experts actually landed,
        // including helper layers that ignore quotas.
        eCnt = new int[n + 2];
        foreach (LayerPlan r in Plan) if (r.Experts > 0) eCnt[Loc(r.ExpAt, n)]++;
    }

    // ----- plan building ------------------------------------------------
    double KvPerLayerBytes()
    {
        // The result is KV bytes per layer for the whole context. The head size falls back to
        // Embd/Heads or 128, and per-token bytes fall back to 4096 when KvHeads is unknown.
        if (model == null) return 0;
        int hd = model.Heads > 0 && model.Embd > 0 ? model.Embd / model.Heads : 128;
        int kl = model.KeyLen > 0 ? model.KeyLen : hd;
        int vl = model.ValLen > 0 ? model.ValLen : hd;
        double perTok = model.KvHeads > 0 ? (double)model.KvHeads * (kl + vl) * 2.0 : 4096;
        // KvIndex 0 scales by 0.53, KvIndex 2 by 0.30, and any other value by 1.0. Example:
        // KvHeads 8 and key and value lengths of 128 give 8*256*2 = 4096 bytes per token; a
        // context of 8192 at index 1 gives 33,554,432 bytes.
        double ratio = KvIndex == 0 ? 0.53 : KvIndex == 2 ? 0.30 : 1.0;
        return perTok * ratio * CtxValue;
    }
    void BuildPlanRows()
    {
        Plan.Clear();
        if (model == null) return;
        double kv = KvPerLayerBytes();
        // The block count is the larger of Layers minus NextN and the highest tensor layer plus
        // one.
        int nb = Math.Max(model.Layers - model.NextN, model.Tensors.Count > 0 ? model.Tensors.Max(t => t.Layer) + 1 : 0);
        // Without a usable tensor list, the model's bytes are split evenly over the blocks. A MoE
        // model puts 6% of each share in the core and 94% in the experts.
        if (!model.TensorsOk)
        {
            double per = model.Bytes / Math.Max(1.0, nb);
            for (int i = 0; i < nb; i++)
                Plan.Add(new LayerPlan { Layer = i,
                    Core = (long)(model.IsMoE ? per * 0.06 : per), Experts = (long)(model.IsMoE ? per * 0.94 : 0.0),
                    CoreBase = (long)(model.IsMoE ? per * 0.06 : per), ExpAll = (long)(model.IsMoE ? per * 0.94 : 0.0),
                    Kv = (long)kv });
            return;
        }
        long[] coreA = new long[nb], expA = new long[nb], down = new long[nb];
        foreach (TensorInfo t in model.Tensors)
        {
            // Tensors outside the block range, including ones with a negative layer, are not
            // counted in any row.
            if (t.Layer < 0 || t.Layer >= nb) continue;
            // Expert tensors go to expA, and ffn_down_exps bytes are also tracked in down. All
            // other tensors count as core.
            if (t.Kind == Cat.Experts) { expA[t.Layer] += t.Bytes; if (t.Name.Contains(".ffn_down_exps")) down[t.Layer] += t.Bytes; }
            else coreA[t.Layer] += t.Bytes;
        }
        for (int i = 0; i < nb; i++)
        {
            LayerPlan row = new LayerPlan { Layer = i, Core = coreA[i], Experts = expA[i], CoreBase = coreA[i], ExpAll = expA[i], ExpDown = down[i], Kv = (long)kv };
            ApplySplit(row); Plan.Add(row);
        }
    }


    // RAM usable for anything = installed - the "keep free" reserve (keep 8 GB free: model must use 24 of 32 GB).
    double RamCap() { return Math.Max(0, ramTotal - (double)nKeepRam.Value); }

    // Slider knobs changed: re-place, unless they were moved by hand (then just refresh/repaint).
    void AutoPlaceKeepUser() { if (customOrder) RefreshAll(); else AutoPlace(); }

    /// <summary>
    /// The plan is rebuilt from scratch, and any hand-made order is dropped.
    /// </summary>
    void AutoPlace()
    {
        if (model == null) { RefreshAll(); return; }
        BuildPlanRows();
        int newRam;
        List<int> heavy = AutoPlaceCore(out newRam);
        customOrder = false;
        // Counts are read back from the plan AutoPlaceCore made. When heavy is non-empty,
        // PlanFromCounts then redoes expert placement from those counts.
        CountsFromPlan();
        if (heavy.Count > 0) PlanFromCounts();
        RefreshAll();
        // heavy non-empty with newRam 0 gives the fits-alone note. newRam above 0 counts the
        // helper devices that got cores. Any other case gives the generic note.
        placeNote = heavy.Count > 0 && newRam == 0 ? "It fits on this rig alone, which is faster (no network): helpers left empty. Pick Helper rigs: Spread, or drag a helper's slider."
            : newRam > 0 ? "Placed: " + newRam + " whole layers on " + heavy.Count(i => Plan.Any(r => r.CoreAt == i)) + " helper device(s), the rest on this rig. What each helper adds: Expert > rigs list."
            : "Placed. Drag any slider to change it - the speed updates as you drag.";
        Status(placeNote, Th.Good);
        NetOptimize(); UpdateGains();
        if (gRigs != null) FillRigs();
    }

}
