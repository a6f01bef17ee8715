/*
 * Builds the Tune and Run pages of the main window and keeps their read-outs in step with the
 * current layer plan. RefreshAll is the hub: it pushes the plan's KV size and per-tier memory
 * totals into each lane, sets the slider ranges and labels from the per-slot layer counts, moves
 * the lookup-tables chip, and updates the speed estimate, the maps, the placement summary and the
 * command. While it writes to controls it raises the shared loading flag, so change handlers that
 * call back into it do nothing. PageTune and PageRun each build their page once, placing cards by
 * fixed coordinates and then shifting and resizing them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

internal partial class MainForm : Form {

    void RefreshAll() {
        // With no lanes or no context slider there is nothing to lay out, so only the command text
        // is rebuilt.
        if (lanes.Count == 0 || sCtx == null) { UpdateCommand(); return; }
        lCtx.Text = CtxText();
        // the KV memory tracks the context slider; core memory stays untouched
        if (model != null && Plan.Count > 0) {
            // Every layer gets the same KV size, so moving the context slider rescales all layers
            // at once without a new placement.
            double kvPer = KvPerLayerBytes();
            foreach (LayerPlan r in Plan) r.Kv = (long)kvPer;
        }
        List<Tier> tiers = Tiers();
        List<Gpu> used = Used();
        int nG = used.Count;
        double GB = 1024.0 * 1024 * 1024;
        int L = Plan.Count;
        // Counts only layers that carry experts; this is the range of the expert sliders.
        int el = Plan.Count(r => r.Experts > 0);
        bool moe = model != null && model.IsMoE && el > 0;
        // Raised so handlers fired by the slider and label writes below, such as the placement
        // combos' RefreshAll call, do not re-enter this method.
        loading = true;
        for (int t = 0; t < lanes.Count && t < tiers.Count; t++) {
            Lane lane = lanes[t];
            Tier tier = tiers[t];
            lane.Cap = tier.CapGB;
            double v;
            lane.CoreGB = tier.Parts.TryGetValue(Cat.Core, out v) ? v : 0;
            lane.KvGB = tier.KvGB;
            lane.ExpGB = tier.Parts.TryGetValue(Cat.Experts, out v) ? v : 0;
            lane.OtherGB = (tier.Parts.TryGetValue(Cat.Embed, out v) ? v : 0) + (tier.Parts.TryGetValue(Cat.Output, out v) ? v : 0);
            lane.TableGB = tier.Parts.TryGetValue(Cat.BigTable, out v) ? v : 0;
            lane.HasExperts = moe;
            lane.Dense = !moe;
            // The count arrays hold one slot per used GPU, then RAM at index nG, then the drive at
            // nG + 1; Loc maps plan positions to these slots.
            int dIdx = lane.Dest, driveSlot = nG + 1;
            // The sliders are only set when the counts match the current GPU count, so stale
            // arrays from a different GPU set are never indexed.
            if (!lane.IsDrive && cCnt.Length == nG + 2) {
                lane.SCore.Max = Math.Max(1, L); lane.SCore.Value = cCnt[dIdx]; lane.SCore.Limit = L;
                lane.SCore.Enabled = model != null;
                lane.SExp.Max = Math.Max(1, el); lane.SExp.Value = eCnt[dIdx];
                // The expert limit is the expert layers left after those held on remote GPUs, but
                // never below this lane's own count: with 40 expert layers, 10 on helpers and 5
                // here, the limit is 30.
                lane.SExp.Limit = Math.Max(eCnt[dIdx], el - Enumerable.Range(0, nG).Where(r => Used()[r].Remote).Sum(r => eCnt[r]));
                lane.SExp.Enabled = model != null;
                // Memory is summed from the plan itself rather than from the counts: cores plus KV
                // of layers whose core maps to this slot, in GiB.
                double cg = Plan.Where(r => Loc(r.CoreAt, nG) == dIdx).Sum(r => (double)(r.Core + r.Kv)) / GB;
                double eg = Plan.Where(r => r.Experts > 0 && Loc(r.ExpAt, nG) == dIdx).Sum(r => (double)r.Experts) / GB;
                // A lane that holds whole layers shows core and experts as one total; other lanes
                // show core memory only, and in a MoE model they leave out the "of L".
                lane.LCore.Text = lane.Whole
                    ? cCnt[dIdx] + " of " + L + " layers  -  " + (cg + eg).ToString("0.0") + " GB"
                    : cCnt[dIdx] + (moe ? " layers" : " of " + L + " layers") + "  -  " + cg.ToString("0.0") + " GB";
                lane.LExp.Text = eCnt[dIdx] + " layers  -  " + eg.ToString("0.0") + " GB";
                lane.SCore.Invalidate(); lane.SExp.Invalidate();
            }
            if (lane.IsDrive)
                lane.Info = model == null ? "Pick a model first." :
                    "Takes whatever is left:  " + (cCnt.Length == nG + 2 ? cCnt[driveSlot] : 0) + " layer cores" + (moe ? ", experts of " + (eCnt.Length == nG + 2 ? eCnt[driveSlot] : 0) + " layers" : "") + (lane.TableGB > 0 ? ", lookup tables" : "") + ".\r\nRead from the drive while it answers: keep it small for speed.";
            lane.LayoutChildren();
        }
        loading = false;
        // the lookup tables chip is where the user put it
        if (model != null && model.Sum(Cat.BigTable) > 0) {
            chip.Text = "Lookup tables  " + (model.Sum(Cat.BigTable) / GB).ToString("0.0") + " GB   (drag or click)";
            // tablesAt of -2 puts the chip on the last lane; any other value puts it on the one
            // before it.
            Lane want = lanes[(tablesAt == -2 ? lanes.Count - 1 : lanes.Count - 2)];
            if (chip.Parent != want) {
                Lane barHost = chip.Parent as Lane;
                // The old host lane loses its Chip reference and repaints so it no longer draws
                // around the chip.
                if (barHost != null) { barHost.Controls.Remove(chip); barHost.Chip = null; barHost.Invalidate(); }
                want.Controls.Add(chip);
            }
            // LayoutChildren runs again after Chip is set so the lane places the chip, and BringToFront
            // keeps it above the lane's other controls.
            want.Chip = chip; chip.Visible = true; want.LayoutChildren(); chip.BringToFront();
        } else chip.Visible = false;

        if (model == null || Plan.Count == 0) {
            lSpeedBig.Text = "-"; lSpeedBig.ForeColor = Th.Muted;
            lSpeedVerdict.Text = ""; lSpeedText.Text = "Pick a model on the Setup page.";
        } else {
            double tps; string verdict; Color col; List<string> lines;
            Estimate(tiers, out tps, out verdict, out col, out lines);
            lastTps = tps; lastVerdict = verdict;
            // At 10 tok/s or more the speed shows no decimals, so 12.3 shows as 12 and 7.25 as
            // 7.3; a verdict starting with "Will not" replaces the number.
            lSpeedBig.Text = verdict.StartsWith("Will not") ? "won't load" : (tps >= 10 ? tps.ToString("0") : tps.ToString("0.0")) + " tok/s";
            lSpeedBig.ForeColor = col; lSpeedVerdict.ForeColor = col;
            lSpeedVerdict.Text = verdict; lSpeedText.Text = string.Join("\r\n", lines.ToArray());
            // With any remote helper the pool controls show instead of the split controls, which
            // also stay hidden in the simple view.
            bool remote = AnyRemote;
            lPool.Visible = remote;
            poolBox.Visible = remote;
            lSplit.Visible = !remote && !simpleView;
            splitBox.Visible = !remote && !simpleView;
            BuildMap(placeMap, false); LayoutPlaceMap();
            // The run map is left alone while a model is loading.
            if (!modelLoading) { BuildMap(runMap, false); LayoutRun(); }
            // the Tune page says where each part goes now
            if (lPartLayers != null) {
                List<Gpu> uu = Used();
                // CoreAt is an index into the used GPUs when 0 or more, -1 for RAM and -2 for the
                // drive; the remote flag splits the GPU indexes between this rig and helpers.
                int onPc = Plan.Count(r => r.CoreAt >= 0 && !uu[r.CoreAt].Remote);
                int onRigs = Plan.Count(r => r.CoreAt >= 0 && uu[r.CoreAt].Remote);
                int ram = Plan.Count(r => r.CoreAt == -1), drive = Plan.Count(r => r.CoreAt == -2),
                    expOnDrive = Plan.Count(r => r.CoreAt != -2 && r.Experts > 0 && r.ExpAt == -2);
                lPartLayers.Text = model == null ? "pick a model on Setup" :
                    onPc + " on this rig's GPUs" + (onRigs > 0 ? ", " + onRigs + " on helpers" : "") +
                    (ram > 0 ? ", " + ram + " in RAM" : "") + (drive > 0 ? ", " + drive + " on the drive" : "") +
                    (expOnDrive > 0 ? "; experts of " + expOnDrive + " on the drive" : "");
            }
            lBoardNote.Text = (AnyRemote
                ? "Drag any slider: a lane takes layers from the drive, then RAM, then the fullest other lane. Helper lanes hold whole layers (core + KV memory + experts; with Tune > On helper rigs the experts go to that helper's RAM)."
                : "Drag the sliders: a lane takes layers from the drive, then RAM, then the fullest other lane. What is left over is read from the drive.") +
                (customOrder ? "   (Custom per-layer order active.)" : "");
        }
        // These run after the lanes and labels above are set, on every path past the early return.
        UpdateCommand();
        UpdateSnap();
        UpdateMoeInfo();
        MarkSync();
    }

    // ===================================================================== TUNE

    static int Loc(int at, int n) { return at >= 0 && at < n ? at : (at == -2 ? n + 1 : n); }

    Panel PageTune() {
        Panel p = Page();
        var c1 = Card(p, "Speed and memory", 14, 14, 610, 300, null);
        // Each row pairs a label with a control at the same top; the control is kept in a field
        // that the command builder and reset read.
        L(c1, "Flash attention", 17, 54, 180); cFa = C(c1, 200, 52, 150, "on", "auto", "off");
        L(c1, "Batch", 17, 88, 180); nBatch = N(c1, 200, 86, 100, 64, 65536, 2048, 256);
        L(c1, "Micro-batch", 17, 122, 180); nUbatch = N(c1, 200, 120, 100, 64, 65536, 512, 128);
        L(c1, "Parallel chats", 17, 156, 180); nPar = N(c1, 200, 154, 70, 1, 64, 1, 1);
        L(c1, "Load mode", 17, 190, 180); cLoad = C(c1, 200, 188, 390, "automatic (from the plan)", "mmap", "mmap + mlock (keep in RAM)", "none (read all into RAM)");
        L(c1, "NUMA", 17, 224, 180); cNuma = C(c1, 200, 222, 390, "automatic", "off", "distribute (Threadripper / 2 CPUs)", "isolate");
        L(c1, "Bigger micro-batch (1024-2048) reads prompts faster but uses more VRAM.", 17, 258, 580, "muted");
        var c1b = Card(p, "Processor", 636, 14, 610, 140, null);
        L(c1b, "Threads", 17, 54, 180); nThreads = N(c1b, 200, 52, 70, 0, 512, 0, 1);
        L(c1b, "Prompt threads", 17, 88, 180); nThreadsB = N(c1b, 200, 86, 70, 0, 512, 0, 1);
        L(c1b, "Priority", 330, 54, 80); cPrio = C(c1b, 410, 52, 180, "normal", "medium", "high");
        L(c1b, "Threads = physical cores (filled in for you).", 330, 88, 270, "muted");
        var c2 = Card(p, "Speed-up: MTP head or draft model (optional)", 636, 164, 610, 150, null);
        L(c2, "Type", 17, 54, 120); cSpec = C(c2, 140, 52, 450, "off", "draft-mtp  (the model's MTP head file)", "draft-simple  (a small draft model)", "draft-eagle3", "ngram-simple  (no extra file)", "ngram-mod");
        L(c2, "File", 17, 88, 120); tDraft = T(c2, 140, 86, 350, ""); var dBrowse = B(c2, "Browse", 498, 84, 92, false, 32);
        // The dialog is disposed in finally even when showing it throws.
        dBrowse.Click += (s, e) => { var d = new OpenFileDialog { Filter = "GGUF|*.gguf" }; try { if (d.ShowDialog(this) == DialogResult.OK) tDraft.Text = d.FileName; } finally { if (d != null) d.Dispose(); } };
        L(c2, "Draft GPU layers", 17, 120, 120); nDraftNgl = N(c2, 140, 118, 70, -1, 999, -1, 1);
        L(c2, "Guess at most", 230, 120, 100); nDraftMax = N(c2, 330, 118, 70, 0, 64, 0, 1);
        L(c2, "Where it runs: top of this page.", 412, 120, 190, "muted");
        var c3 = Card(p, "Server and API", 14, 326, 610, 250, null);
        L(c3, "Address", 17, 54, 180); tHost = T(c3, 200, 52, 90, "127.0.0.1");
        L(c3, "Port", 17, 88, 180); nPort = N(c3, 200, 86, 90, 1, 65535, 8080, 1);
        // The key box masks its text.
        L(c3, "API key", 17, 122, 180); tApiKey = T(c3, 200, 120, 200, ""); tApiKey.UseSystemPasswordChar = true;
        L(c3, "Model name", 17, 156, 180); tAlias = T(c3, 200, 154, 200, "");
        kJinja = K(c3, "Use the model's chat template", 17, 190, 260, true);
        kMetrics = K(c3, "Metrics", 290, 190, 100); kNoWebui = K(c3, "No web chat", 400, 190, 150);
        lServerLock = L(c3, "127.0.0.1 = this PC only. 0.0.0.0 = your network (set an API key).", 17, 216, 580, "muted");
        lApiInfo = new Label { Left = 300, Top = 54, Width = 300, Height = 120, Tag = "muted", UseMnemonic = false, Font = new Font("Segoe UI", 8.5f) };
        c3.Controls.Add(lApiInfo);
        // The three boxes are narrowed to 90 so they end before lApiInfo, which starts at left 300
        // in the same card.
        tHost.Width = 90; tApiKey.Width = 90; tAlias.Width = 90;
        var c4 = Card(p, "Extra llama-server options", 636, 326, 610, 250, "Added at the end of the command, as typed.");
        tExtra = new TextBox { Left = 17, Top = 74, Width = 576, Height = 110, Multiline = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9.5f) };
        // Extra options rebuild the command on every keystroke.
        tExtra.TextChanged += (s, e) => UpdateCommand(); c4.Controls.Add(tExtra);
        kConsole = K(c4, "Start in its own console window", 17, 196, 400);

        // ---- response controls (server side defaults; clients can still override per request) ----
        var cr = Card(p, "Response settings", 14, 588, 1232, 150, "How the model writes its answers. Apps that send their own settings in a request still win.");
        kSampling = K(cr, "Use these settings", 17, 70, 170);
        L(cr, "Temperature", 200, 72, 90);    nTemp = N(cr, 292, 70, 70, 0m, 2m, 0.7m, 0.05m, 2);
        L(cr, "Top-p", 380, 72, 50);          nTopP = N(cr, 432, 70, 70, 0m, 1m, 0.95m, 0.01m, 2);
        L(cr, "Top-k", 520, 72, 50);          nTopK = N(cr, 572, 70, 70, 0, 500, 40, 1);
        L(cr, "Min-p", 660, 72, 50);          nMinP = N(cr, 712, 70, 70, 0m, 1m, 0.05m, 0.01m, 2);
        L(cr, "Repeat penalty", 800, 72, 100); nRepeat = N(cr, 902, 70, 70, 0.5m, 2m, 1.0m, 0.01m, 2);
        L(cr, "Presence", 990, 72, 70);       nPresence = N(cr, 1062, 70, 70, -2m, 2m, 0m, 0.1m, 1);
        L(cr, "Max answer length", 200, 106, 120); nMaxTok = N(cr, 322, 104, 90, -1, 1048576, -1, 256);
        L(cr, "(-1 = no limit)", 418, 106, 100, "muted");
        L(cr, "Seed", 520, 106, 50);          nSeed = N(cr, 572, 104, 110, -1, int.MaxValue, -1, 1);
        L(cr, "(-1 = random)", 690, 106, 100, "muted");
        L(cr, "Lower temperature = steadier, more exact answers (coding: 0.2-0.6). Higher = more creative.", 800, 106, 420, "muted").Height = 36;
        respLock = new Panel { Left = 1010, Top = 10, Width = 210, Height = 40 };
        cr.Controls.Add(respLock);
        var bLic = B(respLock, "License", 0, 0, 206, true, 32);
        bLic.Click += (s, e) => ShowLicense();
        // Moves every card built so far down by 262, leaving room at the top for the placement
        // card added next.
        foreach (Control c in p.Controls) c.Top += 262;
        // ---- where each part of the model runs: this rig or a helper rig ----
        var ck = Card(p, "Where each part of the model runs   -   this rig or a helper rig", 14, 14, 1232, 250, "Pick a place for each part. Helpers connected on Expert show up in every list.");
        L(ck, "Model layers", 17, 76, 170); lPartLayers = L(ck, "", 190, 76, 280); lPartLayers.AutoEllipsis = true;
        B(ck, "Choose on Place it", 470, 70, 140, false, 32).Click += (s, e) => ShowPage(1);
        L(ck, "KV memory (context)", 17, 112, 170); cKvWhere = C(ck, 190, 110, 420, "with each layer (default, fastest)", "this rig's RAM (saves GPU memory, slower)");
        L(ck, "Output layer", 17, 148, 170); cOutWhere = C(ck, 190, 146, 420, "automatic (llama.cpp: the last GPU)");
        L(ck, "MTP head / draft model", 636, 76, 170);   cDraftDev = C(ck, 810, 74, 400, "automatic");
        L(ck, "Vision (mmproj)", 636, 112, 170);         cMmprojDev = C(ck, 810, 110, 400, "automatic (first GPU)");
        BuildDriveKeep(ck);
        // Guarded by loading so the SelectedIndexChanged events raised while RefreshAll itself
        // updates controls do not start another refresh.
        foreach (var cb in new[] { cKvWhere, cOutWhere, cDraftDev, cMmprojDev }) { cb.SelectedIndexChanged += (s, e) => { if (!loading) RefreshAll(); }; }
        L(ck, "Helpers do NOT need the model file: when the model loads, this rig sends each helper its part over the network (with 'Helpers keep a copy' on Expert they keep it for next time). Only sub-agent rigs need their own copy of a model - keep your models on a NAS / Samba share they all read.", 17, 186, 1176, "muted").Height = 48;
        cDraftDev.Width = cMmprojDev.Width = 380;
        // A second shift moves all cards, the placement card included, down by 322 to leave room
        // for what is added next.
        foreach (Control c in p.Controls) c.Top += 322;   // after the placement card
        var cm = MoeCard(p);
        var bReset = B(cm, "Reset Tune to defaults", 980, 12, 196, false, 32);
        bReset.Click += (s, e) => ResetTune();
        // the page is wide now; the cards sit two across, and the wide ones reach across both
        foreach (Control c in p.Controls) {
            // Resizes by the coordinates used above: right-column cards at 636 move to 626 and
            // narrow to 600, left cards narrow from 610 to 600, and full-width cards from 1232 to
            // 1212.
            if (c.Left == 636) { c.Left = 626; c.Width = 600; }
            else if (c.Width == 610) c.Width = 600;
            else if (c.Width == 1232) c.Width = 1212;
        }
        respLock.Left = 990;
        // Response controls that now reach past 1200 are cut to end at 1196, at least 60 wide; the
        // hint label at 800 with width 420 becomes 396 wide. respLock is moved separately.
        foreach (Control c in cr.Controls) if (c.Right > 1200 && c != respLock) c.Width = Math.Max(60, 1196 - c.Left);
        // the rarely-used cards only show in the full view
        Adv(cm, ck, c1, c1b, c2, c4);
        SimpleHint(p, "Simple view shows the server, API key and answer settings.  Click here, or press All settings at the top right, for every option.");
        // Runs last, after every control is built and placed.
        CaptureTuneDefaults(p);
        return p;
    }

    // ===================================================================== RUN

    Panel PageRun() {
        Panel p = Page();
        var c = Card(p, "Command", 14, 14, 1232, 160, "Built from your plan and settings.");
        tCmd = new TextBox { Left = 17, Top = 66, Width = 1196, Height = 80, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9f) };
        c.Controls.Add(tCmd);
        // bottom buttons: one row - the basic ones first, then Copy command and Save as .bat, which stay advanced
        int bx = 14, by = 186;
        // Buttons sit in one row; bx moves right by each button's width plus a gap of 10.
        bStart = B(p, "Start", bx, by, 150, true, 40); bStart.Click += (s, e) => StartServer(); bx += 160;
        bStop = B(p, "Stop", bx, by, 110, false, 40); bStop.Enabled = false; bStop.Click += (s, e) => StopServer(); bx += 120;
        var bChat = B(p, "Open chat", bx, by, 120, false, 40); bx += 130;
        // Any failure to open the chat URL is ignored.
        bChat.Click += (s, e) => { try { Process.Start(ChatUrl()); } catch { } };
        var bSave = B(p, "Save setup", bx, by, 120, false, 40); bx += 130;
        bSave.Click += (s, e) => {
            // The file name defaults to the model file's name with the .shrunk extension.
            var d = new SaveFileDialog { Filter = "Shrunk setup|*.shrunk", FileName = Path.GetFileNameWithoutExtension(tModel.Text) + ".shrunk" };
            try { if (d.ShowDialog(this) == DialogResult.OK) { SaveCfg(d.FileName); Status("Setup saved.", null); } } finally { if (d != null) d.Dispose(); }
        };
        var bLoad = B(p, "Load setup", bx, by, 120, false, 40); bx += 130;
        bLoad.Click += (s, e) => {
            var d = new OpenFileDialog { Filter = "Shrunk setup|*.shrunk;*.mammoth;*.ini" };
            // The order matters: settings load first, GPUs are found only if llama-server.exe is
            // in the chosen folder, then the model opens, the saved plan is applied, counts are
            // taken from that plan, and RefreshAll runs last so the lanes read those counts.
            try { if (d.ShowDialog(this) == DialogResult.OK) { LoadCfg(d.FileName); ApplyTheme(); if (File.Exists(tLlama.Text + "\\llama-server.exe") || File.Exists(Path.Combine(tLlama.Text, "llama-server.exe"))) FindGpus(false); if (File.Exists(tModel.Text)) { OpenModel(tModel.Text, false); if (savedPlan != null) ApplySavedPlan(savedPlan); CountsFromPlan(); RefreshAll(); } Status("Setup loaded.", null); } } finally { if (d != null) d.Dispose(); }
        };
        var bCopy = B(p, "Copy command", bx, by, 140, false, 40); AdvIn(bCopy);
        // The command is rebuilt before copying so the clipboard gets the current settings.
        bCopy.Click += (s, e) => { UpdateCommand(); Clipboard.SetText(tCmd.Text); Status("Command copied.", null); }; bx += 150;
        var bBat = B(p, "Save as .bat", bx, by, 130, false, 40); AdvIn(bBat);
        bBat.Click += (s, e) => {
            var d = new SaveFileDialog { Filter = "Batch file|*.bat", FileName = "Run_" + Path.GetFileNameWithoutExtension(tModel.Text) + ".bat" };
            try { if (d.ShowDialog(this) == DialogResult.OK) { WriteBat(d.FileName); Status("Saved " + d.FileName, null); } } finally { if (d != null) d.Dispose(); }
        }; bx += 140;
        Adv(c);
        // the live block: a load bar up top, then what is actually moving
        runBar = new LoadBar { Left = 14, Top = 236, Width = 1232, Height = 30 };
        p.Controls.Add(runBar);
        // The bar starts empty with the not-running text until a server starts.
        runBar.Set(0, "Not running", null);
        lLive = new Label { Left = 16, Top = 270, Width = 1228, Height = 20, UseMnemonic = false, Font = new Font("Segoe UI", 9f), Tag = "muted", AutoEllipsis = true, Text = "When the model loads you see here what is moving: the disk, the network to each helper, and llama.cpp's own news." };
        p.Controls.Add(lLive);
        // the map of where the layers sit, rebuilt by RefreshAll
        runMap = new PoolMap { Left = 14, Top = 294, Width = 1232, Height = 160 };
        p.Controls.Add(runMap);
        // The log box shares the area below the load bar with the live label and the run map.
        tLog = new TextBox { Left = 14, Top = 272, Width = 1232, Height = 416, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9f), BackColor = Color.FromArgb(10, 12, 18), ForeColor = Color.FromArgb(190, 200, 215), Tag = "log" };
        p.Controls.Add(tLog);
        BuildReadyUi(p);
        return p;
    }

}
