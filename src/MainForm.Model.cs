/*
 * Reads a GGUF model's table of contents into the form and fills the summary labels and the parts
 * grid. It then checks the model's folder for the split parts, a vision projector, an MTP head and
 * other models. OpenModel calls ScanFiles, sets up the context slider, rebuilds the lanes, clears
 * Plan and may call AutoPlace. ScanFiles fills linkFixes, mtpPath and visionPath, which FixParts
 * and UseMtp read later; FixParts reopens the model so the scan runs again. The loading flag is
 * raised around programmatic control changes so handlers that check it skip RefreshAll and
 * AutoPlace. PagePlace builds the placement page, and the Loc helpers map places to indices: 0 or
 * more is a used device, -1 is RAM and -2 is the drive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

partial class MainForm : Form
{
    void OpenModel(string path, bool goPlace)
    {
        // The path passes through Gguf.FirstPart before anything else, so tModel and model.Path
        // hold that result rather than the file the caller passed.
        path = Gguf.FirstPart(path);
        // loading is raised only while tModel.Text is set, so handlers that check it ignore this
        // programmatic edit.
        loading = true;
        tModel.Text = path;
        loading = false;
        Cursor = Cursors.WaitCursor;
        Status("Reading the model's table of contents...");
        model = Gguf.Read(path);
        Cursor = Cursors.Default;
        // One GiB is 2^30 bytes, so 16106127360 bytes divided by GiB prints as "15.0".
        double GiB = 1024.0 * 1024 * 1024;
        lModelHead.Text = (model.Name != string.Empty ? model.Name : Path.GetFileName(path))
            + "  -  " + model.GiB.ToString("0.0") + " GB";
        // The trained context uses integer division by 1024, so 131072 shows as "128K"; a value of
        // 0 or less shows "?".
        lModelBody.Text = model.Layers + " layers  -  "
            + (model.IsMoE ? "mixture of experts (" + model.ExpertsUsed + " of " + model.Experts + " experts used per token)" : "dense model")
            + "  -  " + model.Parts + " file(s)  -  context up to "
            + (model.CtxTrain > 0 ? model.CtxTrain / 1024 + "K" : "?");
        gParts.Rows.Clear();
        // The size breakdown is added only when the tensor table was read successfully, so the
        // grid stays empty otherwise.
        if (model.TensorsOk)
        {
            gParts.Rows.Add("Layer cores (attention, norms" + (model.IsMoE ? ", shared expert" : ", FFN") + ")",
                            ((model.Sum(Cat.Core) + model.Sum(Cat.Shared)) / GiB).ToString("0.0"), "all of it");
            // With 8 of 256 experts used, 100*8/256 = 3.125 prints as "3.1% of them"; Math.Max
            // keeps a zero expert count from dividing by zero.
            if (model.IsMoE)
                gParts.Rows.Add("Experts", (model.Sum(Cat.Experts) / GiB).ToString("0.0"),
                                (100.0 * model.ExpertsUsed / Math.Max(1, model.Experts)).ToString("0.#") + "% of them");
            gParts.Rows.Add("Embeddings + output", ((model.Sum(Cat.Embed) + model.Sum(Cat.Output) + model.Sum(Cat.Other)) / GiB).ToString("0.0"), "one row + output");
            // This row appears only when the model has tensors in the BigTable category.
            if (model.Sum(Cat.BigTable) > 0) gParts.Rows.Add("Big lookup tables (Engram ...)", (model.Sum(Cat.BigTable) / GiB).ToString("0.0"), "a few rows");
        }
        ScanFiles();
        // DriveKind returns "kind|detail"; the detail is shown in parentheses only when it is
        // present and not blank.
        string[] dk = Hw.DriveKind(path).Split('|');
        lDrive.Text = "Model drive:  " + dk[0] + ((dk.Length > 1 && dk[1].Trim() != string.Empty) ? "  (" + dk[1].Trim() + ")" : string.Empty);
        // The bandwidth is guessed from the drive kind only while nDiskBw is exactly 3.0, so any
        // other value already there is kept. SATA gives 0.5, a kind starting with "Hard" gives
        // 0.15, and anything else gives 3.0.
        if (nDiskBw.Value == 3.0M)
        {
            loading = true;
            nDiskBw.Value = dk[0].StartsWith("SATA") ? 0.5M : dk[0].StartsWith("Hard") ? 0.15M : 3.0M;
            loading = false;
        }
        // context slider: can be stretched past the trained window
        sCtx.Limit = CtxSteps.Length - 1;
        // Soft is the index of the largest step not above CtxTrain. FindLastIndex gives -1 when
        // every step is larger, so the result is clamped to 0. An unknown window makes the whole
        // range soft, and Limit still allows dragging past Soft.
        sCtx.Soft = model.CtxTrain > 0 ? Math.Max(0, Array.FindLastIndex(CtxSteps, c => c <= model.CtxTrain)) : CtxSteps.Length - 1;
        // The context resets to its default on an explicit open or when no context was saved.
        // prevLoading is restored instead of false so a caller's own loading state survives.
        if (goPlace || !ctxSaved)
        {
            bool prevLoading = loading;
            loading = true;
            sCtx.Value = DefaultCtxIndex();
            loading = prevLoading;
        }
        sCtx.Invalidate();
        // CtxText also recolours lCtx and sets its tooltip, so it must run after the slider value
        // is final.
        lCtx.Text = CtxText();
        RebuildLanes();
        Plan.Clear();
        // Plan is always cleared, but it is rebuilt here only on an explicit open or when there is
        // no saved plan.
        if (goPlace || savedPlan == null) AutoPlace();
        Status("Model read. " + (goPlace ? "Drag the sliders to place it." : string.Empty), Th.Good);
        if (goPlace) ShowPage(1);
    }

    void ScanFiles()
    {
        // All results of a previous scan are reset before the null check, so with no model the
        // grid, paths and fixes end up empty.
        gFiles.Rows.Clear();
        linkFixes.Clear();
        mtpPath = string.Empty;
        visionPath = string.Empty;
        List<string> notes = new List<string>();
        if (model == null) return;
        string folder = Path.GetDirectoryName(model.Path);
        List<string> all = new List<string>();
        // Listing errors are swallowed. The search covers the model's folder and one level of
        // subfolders.
        try
        {
            all.AddRange(Directory.GetFiles(folder, "*.gguf"));
            foreach (string d in Directory.GetDirectories(folder)) all.AddRange(Directory.GetFiles(d, "*.gguf"));
        }
        catch { }
        Dictionary<string, Gguf.Peek> looks = new Dictionary<string, Gguf.Peek>(StringComparer.OrdinalIgnoreCase);
        // look caches Gguf.Look per path, ignoring case, because the part search below calls it up
        // to four times per candidate. A null peek means the file could not be read.
        Func<string, Gguf.Peek> look = delegate(string f) { Gguf.Peek p; if (!looks.TryGetValue(f, out p)) { p = Gguf.Look(f); looks[f] = p; } return p; };
        Gguf.Peek main = look(model.Path);
        // used collects every file already given a role, so the leftover loop further down lists
        // only the others.
        HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        used.Add(model.Path);
        Match m = SplitName.Match(model.Path);
        // The part count comes from the main header's SplitCount, then from group 3 of the
        // SplitName match, and otherwise defaults to 1.
        int count = main != null && main.SplitCount > 0 ? main.SplitCount : (m.Success ? int.Parse(m.Groups[3].Value) : 1);
        double GiB = 1024.0 * 1024 * 1024;
        if (count > 1)
        {
            string stem = m.Success ? m.Groups[1].Value : Path.Combine(folder, Path.GetFileNameWithoutExtension(model.Path));
            int missing = 0;
            for (int n = 1; n <= count; n++)
            {
                // For stem "Model", n=2 and count=3, the expected name is
                // "Model-00002-of-00003.gguf".
                string want = stem + "-" + n.ToString("00000") + "-of-" + count.ToString("00000") + ".gguf";
                if (File.Exists(want))
                {
                    Gguf.Peek p = look(want);
                    used.Add(want);
                    // SplitNo is zero-based. A part passes when its header can't be read, carries
                    // no split number, or says n-1.
                    bool ok = p == null || p.SplitNo < 0 || p.SplitNo == n - 1;
                    gFiles.Rows.Add("Part " + n + " of " + count, Path.GetFileName(want), (new FileInfo(want).Length / GiB).ToString("0.0"), ok ? "OK" : "WRONG PART (inside it says part " + (p.SplitNo + 1) + ")");
                    continue;
                }
                // When the expected name is absent, the search looks for an unused file with the
                // same SplitCount and SplitNo n-1. It also needs the same SplitTensors when the
                // main header reports a positive value.
                string found = all.FirstOrDefault(f => !used.Contains(f) && (look(f) != null)
                    && look(f).SplitCount == count && look(f).SplitNo == n - 1
                    && (main == null || main.SplitTensors <= 0 || look(f).SplitTensors == main.SplitTensors));
                bool engram = false;
                // Only for the last part, a file matched by "engram" in its name is accepted as a
                // fallback, and it is flagged as found by name.
                if (found == null && n == count)
                {
                    found = all.FirstOrDefault(f => !used.Contains(f) && Path.GetFileName(f).IndexOf("engram", StringComparison.OrdinalIgnoreCase) >= 0);
                    engram = found != null;
                }
                if (found != null)
                {
                    used.Add(found);
                    // Each pair is (existing file, name llama.cpp expects), and FixParts consumes
                    // the list in this order.
                    linkFixes.Add(Tuple.Create(found, want));
                    gFiles.Rows.Add("Part " + n + " of " + count + (Path.GetFileName(found).IndexOf("engram", StringComparison.OrdinalIgnoreCase) >= 0 ? " (shared Engram)" : string.Empty), Path.GetFileName(found), (new FileInfo(found).Length / GiB).ToString("0.0"), "NEEDS NAME FIX" + (engram ? " (found by name)" : string.Empty));
                }
                else
                {
                    missing++;
                    gFiles.Rows.Add("Part " + n + " of " + count, Path.GetFileName(want), "-", "MISSING");
                }
            }
            if (linkFixes.Count > 0)
                notes.Add(linkFixes.Count + " part(s) need a name fix: press Fix part names.");
            if (missing > 0)
                notes.Add(missing + " part(s) missing: download them again.");
        }
        else
        {
            gFiles.Rows.Add("Model", Path.GetFileName(model.Path), (new FileInfo(model.Path).Length / GiB).ToString("0.0"), "OK (one file)");
        }
        // Leftover files are classified one by one; files whose header can't be read are skipped.
        foreach (string f in all.Where(x => !used.Contains(x)))
        {
            Gguf.Peek p = look(f);
            if (p == null) continue;
            string fn = Path.GetFileName(f).ToLowerInvariant();
            string role; string use = string.Empty;
            if (fn.Contains("mmproj") || p.Arch == "clip")
            {
                role = "Vision (mmproj)";
                // Only the first vision file found becomes visionPath; later ones are listed
                // without "can be used".
                if (visionPath == string.Empty) { visionPath = f; use = "can be used"; }
            }
            else if (p.NextnTensors || fn.Contains("mtp"))
            {
                role = "MTP head";
                // An MTP file is taken only if it is smaller than a quarter of the model and none
                // was taken yet. For a 40 GB model it must be under 10 GB.
                if (mtpPath == string.Empty && p.Bytes < model.Bytes / 4) { mtpPath = f; use = "can be used"; }
            }
            else if (p.SplitCount > 1)
            {
                role = "Part of another set"; use = "not used";
            }
            else
            {
                role = "Other model";
                // A single-file model under an eighth of the main model's size is suggested as a
                // draft model.
                use = p.Bytes < model.Bytes / 8 ? "could be a draft model (Tune)" : "not used";
            }
            gFiles.Rows.Add(role, Path.GetFileName(f), (p.Bytes / GiB).ToString("0.0"), use);
        }
        try
        {
            string[] packs = Directory.GetFiles(folder, "*.pack");
            if (packs.Length > 0) notes.Add("Strata .pack files here run only in Strata, not llama.cpp.");
        }
        catch { }
        if (model.NextN > 0)
            gFiles.Rows.Add("MTP layers", "built into the model (" + model.NextN + ")", "-", "can be used");
        // The build check runs only when llamaBuild is positive, so an unknown build adds no note.
        if (model.Arch.IndexOf("deepseek", StringComparison.OrdinalIgnoreCase) >= 0 && llamaBuild > 0 && llamaBuild < 11870)
            notes.Add("DeepSeek V4.1 needs llama.cpp b11870 or newer. Yours: b" + llamaBuild + ".");
        // colour the last column
        foreach (DataGridViewRow r in gFiles.Rows)
        {
            string v = Convert.ToString(r.Cells[3].Value);
            // The colour is picked from the status text's prefix, so the status strings above must
            // keep their "OK", "MISSING", "WRONG" and "NEEDS" openings.
            r.Cells[3].Style.ForeColor = v.StartsWith("OK") || v == "can be used" ? Th.Good : v.StartsWith("MISSING") || v.StartsWith("WRONG") ? Th.Bad : v.StartsWith("NEEDS") ? Th.Warn : Th.Muted;
        }
        bFix.Enabled = linkFixes.Count > 0;
        // loading covers the checkbox changes below so their handlers don't fire UseMtp or
        // RefreshAll during a scan.
        loading = true;
        // MTP stays available without a file when the model reports built-in NextN layers.
        kMtp.Enabled = mtpPath != string.Empty || model.NextN > 0;
        if (!kMtp.Enabled) kMtp.Checked = false;
        kMtp.Text = mtpPath != string.Empty ? "Use MTP speed-up  (MTP file found)"
                   : model.NextN > 0 ? "Use MTP speed-up  (built into the model)"
                   : "Use MTP speed-up  (no MTP file here)";
        kVision.Text = visionPath != string.Empty ? "Use vision / pictures  (mmproj found)" : "Use vision / pictures  (no mmproj here)";
        kVision.Enabled = visionPath != string.Empty;
        if (!kVision.Enabled) kVision.Checked = false;
        loading = false;
        // The speed tip is shown only when there is no other note to show.
        if (kMtp.Enabled && notes.Count == 0) notes.Add("Tip: MTP writes 1.3-2x faster, same answers.");
        lFileNote.Text = string.Join("\r\n", notes.ToArray());
        // The note colour is chosen from words inside the note texts, so those notes must keep the
        // words "missing", "needs llama", "name fix" and ".pack".
        lFileNote.ForeColor = notes.Any(x => x.Contains("missing") || x.Contains("needs llama")) ? Th.Bad
                            : notes.Any(x => x.Contains("name fix") || x.Contains(".pack")) ? Th.Warn : Th.Muted;
        lFileNote.Tag = "fixed";
    }

    // true when neither path holds a character that would break the quoted shell arguments
    static bool Quotable(string a, string b, params char[] bad)
    {
        // A null path counts as an empty string and so always passes.
        return (a ?? string.Empty).IndexOfAny(bad) < 0 && (b ?? string.Empty).IndexOfAny(bad) < 0;
    }

    void FixParts()
    {
        // Without pending fixes there is nothing to confirm or link.
        if (linkFixes.Count == 0) return;
        string text = "These files will get the names llama.cpp needs (a hard link: a second name for the same file, no extra space, the original stays):\r\n\r\n"
            + string.Join("\r\n", linkFixes.Select(x => Path.GetFileName(x.Item1) + "  ->  " + Path.GetFileName(x.Item2)).ToArray());
        if (MessageBox.Show(this, text, APP, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        List<string> errors = new List<string>();
        foreach (var fx in linkFixes)
        {
            bool done = false;
            // Win32 CreateHardLink takes the new name first and the existing file second. Any
            // exception, such as the entry point being unavailable, is caught so the shell
            // fallbacks can run.
            try { done = CreateHardLink(fx.Item2, fx.Item1, IntPtr.Zero); }
            catch { }
            // The cmd fallback puts paths in double quotes, so paths holding '"' or '%' are
            // refused. Success is judged only by whether the new name exists afterwards.
            if (!done && Environment.OSVersion.Platform == PlatformID.Win32NT && Quotable(fx.Item1, fx.Item2, '"', '%'))
            {
                Hw.Shell("cmd.exe", "/c mklink /H \"" + fx.Item2 + "\" \"" + fx.Item1 + "\"", null, 30000, null);
                done = File.Exists(fx.Item2);
            }
            // The ln fallback takes the existing file first and the new name second; paths with
            // '"' or '\' are refused.
            if (!done && Environment.OSVersion.Platform == PlatformID.Unix && Quotable(fx.Item1, fx.Item2, '"', '\\'))
            {
                Hw.Shell("ln", "\"" + fx.Item1 + "\" \"" + fx.Item2 + "\"", null, 30000, null);
                done = File.Exists(fx.Item2);
            }
            // A hard link can't span volumes, so differing path roots get a move hint instead of
            // the generic message.
            if (!done && Path.GetPathRoot(fx.Item1) != Path.GetPathRoot(fx.Item2))
                errors.Add(Path.GetFileName(fx.Item1) + ": it is on another drive. Move it next to part 1, then press Fix again.");
            else if (!done)
                errors.Add(Path.GetFileName(fx.Item1) + ": could not link (the drive must be NTFS). In a terminal: mklink /H \"" + fx.Item2 + "\" \"" + fx.Item1 + "\"");
        }
        if (errors.Count > 0)
            MessageBox.Show(this, string.Join("\r\n\r\n", errors.ToArray()), APP);
        else
            Status("Fixed. The model's parts now have the names llama.cpp needs.", Th.Good);
        // Reopening without goPlace rescans the folder and rebuilds linkFixes, keeping a saved
        // context and plan.
        OpenModel(model.Path, false);
    }

    void UseMtp(bool on)
    {
        loading = true;
        if (on)
        {
            // Index 1 of cSpec is paired with tDraft holding mtpPath. That path is empty when MTP
            // is built into the model.
            cSpec.SelectedIndex = 1;
            tDraft.Text = mtpPath;
        }
        else if (cSpec.SelectedIndex == 1)
        {
            // Turning MTP off resets only if index 1 is still selected, so another mode the user
            // chose is left alone.
            cSpec.SelectedIndex = 0;
            tDraft.Text = string.Empty;
        }
        loading = false;
        RefreshAll();
    }

    Panel PagePlace()
    {
        Panel p = Page();
        // --- left card: what to expect ---
        CardPanel speed = Card(p, "What to expect", 14, 14, 430, 168, null);
        lSpeedBig = new Label { Left = 14, Top = 36, Width = 260, Height = 52, Font = new Font("Segoe UI Semibold", 28f), UseMnemonic = false, Tag = "fixed", Text = "-" };
        speed.Controls.Add(lSpeedBig);
        speed.Controls.Add(new Label { Left = 280, Top = 50, Width = 140, Height = 34, Text = "tokens per second\r\n(estimate)", Tag = "muted", Font = new Font("Segoe UI", 8.5f) });
        lSpeedVerdict = new Label { Left = 17, Top = 90, Width = 400, Height = 22, Font = new Font("Segoe UI Semibold", 10.5f), UseMnemonic = false, Tag = "fixed" };
        speed.Controls.Add(lSpeedVerdict);
        lSpeedText = new Label { Left = 17, Top = 114, Width = 405, Height = 50, Tag = "muted", UseMnemonic = false, Font = new Font("Segoe UI", 8.5f) };
        speed.Controls.Add(lSpeedText);

        // --- right card: the plan ---
        CardPanel plan = Card(p, "Plan", 452, 14, 794, 168, null);
        // Auto place drops a custom order before placing.
        B(plan, "Auto place", 17, 44, 150, true, 58).Click += delegate { customOrder = false; AutoPlace(); };
        plan.Controls.Add(new Label { Left = 186, Top = 46, Width = 60, Text = "Goal", Font = new Font("Segoe UI", 9f) });
        goalBox = new Panel { Left = 246, Top = 42, Width = 330, Height = 30 };
        plan.Controls.Add(goalBox);
        rFast = Chip(goalBox, "Fastest", 0, 160, true);
        rSave = Chip(goalBox, "Save GPU memory", 166, 160, false);
        // Switching radios fires CheckedChanged on both; only the newly checked one runs
        // AutoPlace, so each switch places once.
        rSave.CheckedChanged += delegate { if (!loading && rSave.Checked) AutoPlace(); };
        rFast.CheckedChanged += delegate { if (!loading && rFast.Checked) AutoPlace(); };
        plan.Controls.Add(new Label { Left = 186, Top = 84, Width = 60, Text = "Context", Font = new Font("Segoe UI", 9f) });
        sCtx = new Slider { Left = 240, Top = 80, Width = 226, Max = CtxSteps.Length - 1, Limit = CtxSteps.Length - 1, Value = Array.IndexOf(CtxSteps, 524288), Fill = Th.Brand2 };
        plan.Controls.Add(sCtx);
        lCtx = new Label { Left = 470, Top = 84, Width = 124, Font = new Font("Segoe UI Semibold", 9.5f) };
        plan.Controls.Add(lCtx);
        // ValueChanged refreshes while the slider moves, and DragDone re-places only once the drag
        // ends, keeping the user's choices.
        sCtx.ValueChanged += delegate { lCtx.Text = CtxText(); if (!loading) RefreshAll(); };
        sCtx.DragDone += delegate { if (!loading) AutoPlaceKeepUser(); };

        plan.Controls.Add(new Label { Left = 186, Top = 122, Width = 60, Text = "Memory", Font = new Font("Segoe UI", 9f) });
        kvBox = new Panel { Left = 246, Top = 118, Width = 340, Height = 30 };
        plan.Controls.Add(kvBox);
        rKvHalf = Chip(kvBox, "Half (q8_0)", 0, 108, true);
        rKvFull = Chip(kvBox, "Full", 114, 90, false);
        rKvQuarter = Chip(kvBox, "Quarter (q4_0)", 210, 118, false);
        foreach (RadioButton r in new RadioButton[] { rKvHalf, rKvFull, rKvQuarter })
            r.CheckedChanged += delegate(object s, EventArgs e) { if (!loading && ((RadioButton)s).Checked) AutoPlaceKeepUser(); };

        lSplit = new Label { Left = 600, Top = 46, Width = 180, Text = "Split over GPUs", Font = new Font("Segoe UI", 9f) };
        plan.Controls.Add(lSplit);
        splitBox = new Panel { Left = 600, Top = 72, Width = 182, Height = 30 };
        plan.Controls.Add(splitBox);
        rSplitLayer = Chip(splitBox, "Layer", 0, 58, true);
        rSplitRow = Chip(splitBox, "Row", 62, 56, false);
        rSplitTensor = Chip(splitBox, "Tensor", 122, 60, false);
        // Row and Tensor snap back to Layer on click while tier is below 1.
        foreach (RadioButton r in new RadioButton[] { rSplitRow, rSplitTensor })
            r.Click += delegate { if (tier < 1) rSplitLayer.Checked = true; };
        foreach (RadioButton r in new RadioButton[] { rSplitLayer, rSplitRow, rSplitTensor })
            r.CheckedChanged += delegate(object s, EventArgs e) { if (!loading && ((RadioButton)s).Checked) RefreshAll(); };

        Button tune = B(plan, "Fine-tune each layer...", 600, 118, 178, false, 32);
        AdvIn(tune);
        tune.Click += delegate { if (model == null) return; using (LayerWindow w = new LayerWindow(this)) w.ShowDialog(this); };

        B(plan, "Where it all goes", 17, 112, 150, false, 32).Click += delegate { ShowWhere(); };

        // helper rigs
        lPool = new Label { Left = 600, Top = 46, Width = 180, Text = "Helper rigs", Font = new Font("Segoe UI", 9f), Visible = false };
        plan.Controls.Add(lPool);
        poolBox = new Panel { Left = 600, Top = 72, Width = 186, Height = 30, Visible = false };
        plan.Controls.Add(poolBox);
        rPoolNeed = Chip(poolBox, "Fastest", 0, 66, true);
        rPoolSpread = Chip(poolBox, "Spread", 70, 56, false);
        rPoolFill = Chip(poolBox, "Fill", 130, 52, false);
        tip.SetToolTip(rPoolNeed, "Every layer goes to the fastest place in the pool: GPUs first, then the fastest RAM (this rig's or a helper's), the drive last. Every rig added or upgraded makes it faster until the whole model fits in GPUs and RAM.");
        tip.SetToolTip(rPoolSpread, "Spread whole layers over every GPU in the pool, by how much room each has.");
        tip.SetToolTip(rPoolFill, "Fill the helpers' GPUs first and keep this rig's GPUs as free as possible.");
        foreach (RadioButton r in new RadioButton[] { rPoolNeed, rPoolSpread, rPoolFill })
            r.CheckedChanged += delegate(object s, EventArgs e) { if (!loading && ((RadioButton)s).Checked) AutoPlace(); };

        // --- wide card: the path every word takes ---
        mapCard = Card(p, "How the model is spread  -  the path every word takes", 14, 190, 1232, 240, "Colours match the lanes below. Dashed arrows cross the network.");
        placeMap = new PoolMap { Left = 12, Top = 60, Width = 1206, Height = 180 };
        mapCard.Controls.Add(placeMap);
        bMapHide = B(mapCard, "Hide map", 1078, 10, 120, false, 32);
        bMapHide.Click += delegate { mapHidden = !mapHidden; LayoutPlaceMap(); };

        // --- boards: one lane per place (a place = this rig, or one helper) ---
        lBoardNote = new Label { Left = 16, Top = 192, Width = 1220, Height = 22, Font = new Font("Segoe UI", 9.5f), UseMnemonic = false,
            Text = "Drag the sliders: how many layers each place holds. The drive takes whatever is left." };
        p.Controls.Add(lBoardNote);
        board = new Panel { Left = 14, Top = 218, Width = 1232, Height = 520, AutoScroll = true, Tag = "page" };
        board.Resize += delegate { LayoutLanes(); };
        p.Controls.Add(board);

        // the tables chip: drag it to a lane, or click it to switch between RAM and the drive
        chip = new Label { AutoSize = true, Padding = new Padding(10, 4, 10, 4), Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = Color.White, BackColor = Th.TableColor, Cursor = Cursors.SizeAll, Tag = "fixed", UseMnemonic = false };
        // down and dragging are shared by the three chip handlers below.
        Point down = Point.Empty; bool dragging = false;
        chip.MouseDown += delegate(object s, MouseEventArgs e) { down = e.Location; dragging = false; };
        chip.MouseMove += delegate(object s, MouseEventArgs e)
        {
            // A move of more than 4 pixels on either axis with the left button starts a drag
            // carrying "tables".
            if (e.Button == MouseButtons.Left && !dragging && (Math.Abs(e.X - down.X) > 4 || Math.Abs(e.Y - down.Y) > 4))
            {
                dragging = true; chip.DoDragDrop("tables", DragDropEffects.Move);
            }
        };
        // A click without a drag sets tablesAt to -2 (Drive) when it was -1 (RAM), and otherwise
        // to -1. A device index therefore goes to RAM.
        chip.MouseUp += delegate { if (!dragging) { tablesAt = tablesAt == -1 ? -2 : -1; RefreshAll(); } dragging = false; };
        return p;
    }

    string CtxText()
    {
        // The index is clamped so a slider value past the table still reads the last step.
        int tok = CtxSteps[Math.Min(sCtx.Value, CtxSteps.Length - 1)];
        // Integer division gives 1048576 -> "1M" and 524288 -> "512K"; 1572864 also shows "1M".
        string s = (tok >= 1048576 ? tok / 1048576 + "M" : tok / 1024 + "K");
        bool stretch = CtxStretched;
        lCtx.ForeColor = stretch ? Th.Warn : Th.Text;
        tip.SetToolTip(lCtx, stretch ? "Past the " + (model.CtxTrain / 1024) + "K this model was trained for: LabHerd adds YaRN rope scaling. Answers far into a long chat may be weaker." : "How much text the model remembers (prompt + answer).");
        return stretch ? s + "  (stretched)" : s;
    }

    // starting context: 512K or the trained window, whichever is smaller
    int DefaultCtxIndex()
    {
        int want = 524288;
        if (model != null && model.CtxTrain > 0) want = Math.Min(want, model.CtxTrain);
        // With CtxTrain 200000, want becomes 200000 and the index of the largest step not above it
        // is returned, clamped to 0.
        return Math.Max(0, Array.FindLastIndex(CtxSteps, c => c <= want));
    }

    /// <summary>
    /// With no model or an unknown trained window the context never counts as stretched.
    /// </summary>
    bool CtxStretched { get { return model != null && model.CtxTrain > 0 && CtxValue > model.CtxTrain; } }
    int CtxValue { get { return CtxSteps[Math.Min(sCtx.Value, CtxSteps.Length - 1)]; } }
    /// <summary>
    /// Half is 0, Full is 1 and Quarter is 2; Half also covers no chip being checked.
    /// </summary>
    int KvIndex { get { return rKvFull.Checked ? 1 : rKvQuarter.Checked ? 2 : 0; } }

    List<Gpu> Used()
    {
        return gpus.Where(g => g.Use).ToList();
    }

    string DevLabel(Gpu g)
    {
        // Both label forms start with the Id followed by two spaces, which LocIndex relies on when
        // matching "Id ".
        return g.Id + (g.Remote ? "  (helper " + g.Rig + (g.Kind == "CPU" ? " RAM)" : " GPU)") : "  (GPU)");
    }

    public List<string> LocNames()
    {
        List<string> names = Used().Select(g => DevLabel(g)).ToList();
        names.Add("RAM");
        names.Add("Drive");
        return names;
    }

    public string LocName(int i)
    {
        List<Gpu> u = Used();
        // Any negative other than -2, and any index past the used devices, is reported as RAM.
        return i >= 0 && i < u.Count ? DevLabel(u[i]) : i == -2 ? "Drive" : "RAM";
    }

    public int LocIndex(string v)
    {
        // Null, a "RAM" label and any label matching no used device all map to -1.
        if (v == null || v.StartsWith("RAM")) return -1;
        if (v.StartsWith("Drive")) return -2;
        List<Gpu> u = Used();
        for (int i = 0; i < u.Count; i++)
            if (v.StartsWith(u[i].Id + " ")) return i;
        return -1;
    }

    public void PlanEdited()
    {
        // The edited plan is marked custom and the per-place counts are read back from it.
        customOrder = true;
        CountsFromPlan();
        if (AnyRemote)
        {
            // With any helper rig in use, the plan is rebuilt from those counts and the custom
            // order dropped, because helpers take whole blocks.
            PlanFromCounts();          // keeps the counts, puts them in whole blocks
            customOrder = false;
            Status("With helper rigs, layers stay in blocks: llama.cpp sends one block of whole layers to each helper.", Th.Warn);
        }
        RefreshAll();
    }
    static string ShortGpu(string n)
    {
        // A leading vendor word and then a following series word are removed before trimming.
        return Regex.Replace(Regex.Replace(n ?? string.Empty, @"^(NVIDIA|AMD|Intel\(R\)|Intel)\s+", string.Empty), @"\b(GeForce|Radeon)\s+", string.Empty).Trim();
    }
    bool AnyRemote { get { return gpus.Any(g => g.Use && g.Remote); } }

    // helper devices first, then this rig's
    List<int> DevOrder()
    {
        List<Gpu> u = Used();
        // The indices point into Used(); remote devices come first, each group in its original
        // order.
        List<int> o = Enumerable.Range(0, u.Count).Where(i => u[i].Remote).ToList();
        o.AddRange(Enumerable.Range(0, u.Count).Where(i => !u[i].Remote));
        return o;
    }

    // where the output table goes: a picked device, RAM, or the last device
    int OutputLoc()
    {
        // Choice 1 in cOutWhere means RAM; a device index of 0 or more from DevPick is used as is.
        if (cOutWhere != null && cOutWhere.SelectedIndex == 1) return -1;
        int dev = DevPick(cOutWhere, 2);
        if (dev >= 0) return dev;
        List<int> order = DevOrder();
        if (order.Count == 0) return -1;
        // with every layer core on a device, the output table goes with the last device
        bool perGpu = Plan.Count == 0 || Plan.All(r => r.CoreAt >= 0);
        return perGpu ? order.Last() : -1;
    }
}
