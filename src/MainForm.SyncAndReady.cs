/*
 * Coordinates a rig pool from both ends and drives the Run page's ready state. On the master,
 * SyncTick runs the network work on a background task: for each trusted, online helper it sends a
 * SyncPayload summary of that rig's share of the plan, then records the helper's answer about its
 * model copy in PoolRig.ModelCopy. On a helper, PlanFromMaster stores that summary in masterView
 * under masterViewLock, checks the listed files against the local model library and replies, and
 * UpdateHelperBanner redraws the banner and page overlays from that stored view. The file also
 * builds the green READY bar with chat and API addresses, restores Tune to captured defaults with
 * the shared loading flag raised, and moves plan parts to the drive for the "Leave on the drive"
 * setting.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Media;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

internal partial class MainForm : Form
{
    /// <summary>Master: what the helpers need to know, and only that.</summary>
    Dictionary<string, object> SyncPayload(PoolRig r)
    {
        // Indexes into this list are the same device indexes that LayerPlan.CoreAt and ExpAt hold,
        // which is what lets the loop below match plan entries to the helper's devices.
        List<Gpu> used = Used();
        var d = Who();
        d["model"] = model == null ? string.Empty : Path.GetFileName(model.Path);
        d["model_gb"] = model == null ? 0.0 : Math.Round(model.GiB, 1);
        // Each entry is "file name:byte length" and entries are joined by '|'; PlanFromMaster on
        // the helper splits this exact format to check its own copy.
        d["files"] = model == null ? string.Empty : string.Join("|", Gguf.Parts(model.Path).Select(f => Path.GetFileName(f) + ":" + new FileInfo(f).Length).ToArray());
        var sub = new List<string>();
        for (int i = 0; i < used.Count; i++)
        {
            // Only devices served from this helper's RPC address count; local GPUs and other
            // helpers' devices are skipped.
            if (!used[i].Remote || used[i].Host != r.Rpc) continue;
            // Sub picks the lent device on the helper; when it is out of range the name falls back
            // to the Gpu Id.
            LentDev l = used[i].Sub < r.Lent.Count ? r.Lent[used[i].Sub] : null;
            string dn = l == null ? used[i].Id : (l.Kind == "CPU" ? "RAM" : (l.Id + " " + l.Name));
            var lay = Plan.Where(x => x.CoreAt == i).Select(x => x.Layer);
            // Experts are listed apart only when they sit on this device while the layer's core is
            // elsewhere, so a layer held whole here is not named twice.
            var moe = Plan.Where(x => x.Experts > 0 && x.ExpAt == i && x.CoreAt != i).Select(x => x.Layer);
            // For example, cores on layers 0 to 2 and experts of layer 5 give "layers " +
            // Spans(0,1,2) + " + experts of layers " + Spans(5); the " + " joiner appears only
            // when both parts exist.
            string seg = (lay.Any() ? ("layers " + Spans(lay)) : string.Empty) + (moe.Any() ? ((lay.Any() ? " + " : string.Empty) + "experts of layers " + Spans(moe)) : string.Empty);
            if (seg != string.Empty) sub.Add(dn + ": " + seg);
        }
        // The three spaces around '|' are the separator OverlayText splits on, so the two must
        // stay identical.
        d["part"] = sub.Count == 0 ? "nothing in the current plan" : string.Join("   |   ", sub.ToArray());
        d["state"] = MasterStateText();
        d["settings"] = "context " + CtxText() + ", " + (model != null && model.IsMoE ? ExpertsEff + " of " + ExpertsFull + " experts per word, " : string.Empty)
            + "placement " + (rPoolSpread.Checked ? "Spread" : (rPoolFill.Checked ? "Fill" : "Fastest"))
            + (HelperSplitOn ? ", helper experts in RAM" : string.Empty) + (kNetOpt != null && kNetOpt.Checked ? ", network optimizer on" : string.Empty);
        return d;
    }
    void SyncTick()
    {
        // syncBusy keeps a second round from starting while a background round is still running.
        if (!IsMaster || syncBusy || agent == null) return;
        var helpers = rigs.Where(r => r.Trusted && r.Role == 1 && r.Online).ToList();
        if (helpers.Count == 0) return;
        string state = MasterStateText();
        // A round runs when something marked the sync dirty, the master's state text changed, or
        // 30 seconds have passed since the last round.
        if (!syncDirty && state == lastSyncState && (DateTime.Now - lastSyncAt).TotalSeconds < 30) return;
        syncDirty = false;
        lastSyncState = state;
        lastSyncAt = DateTime.Now;
        syncBusy = true;
        string key = tPoolKey.Text;
        // The payloads and the pool key are captured here on the UI thread, so the background task
        // below reads no controls.
        var jobs = helpers.Select(h => Tuple.Create(h, SyncPayload(h))).ToList();
        System.Threading.Tasks.Task.Factory.StartNew(() =>
        {
            bool changed = false;
            foreach (var j in jobs)
            {
                try
                {
                    var back = PoolNet.Parse(CallRig(j.Item1, key, "plan", j.Item2, 8000));
                    string cp = PoolNet.S(back, "copy");
                    // Any "copy" answer other than yes, partial or no leaves the text empty.
                    string copy = cp == "yes" ? "has it - loads its part itself" : cp == "partial" ? ("only some parts: " + PoolNet.S(back, "missing")) : cp == "no" ? "no copy - its part goes over the network" : string.Empty;
                    if (copy != j.Item1.ModelCopy) { j.Item1.ModelCopy = copy; changed = true; }
                }
                catch (Exception ex)
                {
                    // An error naming an unknown command means the helper does not answer "plan",
                    // so it gets the update hint; any other error leaves ModelCopy as it was and
                    // the loop moves on.
                    if (ex.Message.Contains("Unknown command") || ex.Message.Contains("does not know")) { if (j.Item1.ModelCopy != "? (update it to 5.9)") { j.Item1.ModelCopy = "? (update it to 5.9)"; changed = true; } }
                }
            }
            // The result only says whether some ModelCopy text changed, so the continuation
            // refills the rig grid only then; syncBusy is cleared on the UI thread whether or not
            // the task faulted.
            return changed;
        }).ContinueWith(t => BeginInvoke(new Action(() => { syncBusy = false; if (!t.IsFaulted && t.Result && gRigs != null) FillRigs(); })));
    }
    /// <summary>Helper: keep the master's plan for the screen and tell it whether this rig has its own copy of the model.</summary>
    Dictionary<string, object> PlanFromMaster(Dictionary<string, object> a)
    {
        // The received dictionary itself becomes masterView, and the "_copy" key is added to it
        // later under the same lock.
        lock (masterViewLock) { masterView = a; masterViewAt = DateTime.Now; }
        var files = PoolNet.S(a, "files").Split('|').Where(x => x.Contains(":")).ToList();
        var missing = new List<string>();
        int have = 0;
        foreach (string item in files)
        {
            // LastIndexOf splits on the final ':', so only the size is cut off even if a name
            // contains a colon.
            int at = item.LastIndexOf(':');
            string name = item.Substring(0, at);
            // A size that fails to parse stays 0, and a size of 0 or less accepts a found file of
            // any length.
            long size; long.TryParse(item.Substring(at + 1), out size);
            string f = FindLibFile(name);
            if (f != null && (size <= 0 || new FileInfo(f).Length == size)) { have++; continue; }
            missing.Add(name);
        }
        // For example, with three parts and two found with matching lengths the answer is
        // "partial"; an empty file list (no model on the master) gives an empty answer.
        string copy = files.Count == 0 ? string.Empty : (have == files.Count ? "yes" : (have == 0 ? "no" : "partial"));
        lock (masterViewLock)
        {
            // The "NO" wording is what UpdateHelperBanner tests with StartsWith to colour the line
            // as a warning.
            masterView["_copy"] = copy == "yes" ? "yes, in my Model library - I load my part from it"
                : copy == "no" ? "NO - my part comes over the network (slower load). Put the model in my Model library to fix that."
                : copy == "partial" ? ("only some files (" + missing.Count + " missing)") : string.Empty;
        }
        // BeginInvoke needs a window handle, so before the form exists the banner is not refreshed
        // here.
        if (IsHandleCreated) BeginInvoke(new Action(UpdateHelperBanner));
        // Only the first three missing names are sent back, which keeps the master's "only some
        // parts" text short.
        return new Dictionary<string, object> { { "copy", copy }, { "missing", string.Join(", ", missing.Take(3).ToArray()) } };
    }
    void BuildHelperBanner()
    {
        helperBanner = new Panel { Dock = DockStyle.Top, Height = 74, Visible = false, Tag = "card", Padding = new Padding(16, 6, 16, 6) };
        lBanner1 = new Label { Dock = DockStyle.Top, Height = 22, Font = new Font("Segoe UI Semibold", 10.5f), UseMnemonic = false, AutoEllipsis = true, Tag = "fixed" };
        lBanner2 = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font("Segoe UI", 9.5f), UseMnemonic = false, AutoEllipsis = true };
        lBanner3 = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font("Segoe UI", 9f), UseMnemonic = false, AutoEllipsis = true, Tag = "muted" };
        // With Dock Top, the control added last is docked first, so adding in reverse order stacks
        // the labels 1, 2, 3 from top to bottom.
        helperBanner.Controls.Add(lBanner3); helperBanner.Controls.Add(lBanner2); helperBanner.Controls.Add(lBanner1);
        foreach (Panel pg in new[] { pgPlace, pgTune, pgRun })
        {
            var ov = new Panel { Dock = DockStyle.Fill, Visible = false, Tag = "bg" };
            // This label is the overlay's first child, and UpdateHelperBanner reaches it as
            // Controls[0].
            var lb = new Label { Dock = DockStyle.Fill, Padding = new Padding(40, 28, 40, 20), Font = new Font("Segoe UI", 11f), UseMnemonic = false, Name = "ov" };
            ov.Controls.Add(lb); pg.Controls.Add(ov); overlays.Add(ov);
        }
    }
    string OverlayText(string boss, Dictionary<string, object> v, DateTime at)
    {
        var s = new StringBuilder();
        s.AppendLine("This rig is a HELPER" + (boss != string.Empty ? " of MASTER " + boss : string.Empty) + ". The master sets everything on this page - you do not need to change anything here.");
        s.AppendLine();
        // With no claiming master and with no plan yet, the text stops early, so the plan fields
        // below are read only when a plan exists.
        if (boss == string.Empty) { s.AppendLine("No master has claimed this rig yet. When one does, this page shows exactly what the master gives it."); return s.ToString(); }
        if (v == null) { s.AppendLine("Waiting for the master's plan (it is sent whenever the master changes something)."); return s.ToString(); }
        s.AppendLine("Model:   " + PoolNet.S(v, "model") + "  (" + PoolNet.S(v, "model_gb") + " GB)");
        s.AppendLine("My copy:   " + PoolNet.S(v, "_copy"));
        s.AppendLine();
        s.AppendLine("My part of the model:");
        foreach (string seg in PoolNet.S(v, "part").Split(new[] { "   |   " }, StringSplitOptions.RemoveEmptyEntries)) s.AppendLine("     -  " + seg);
        s.AppendLine();
        s.AppendLine("What the master is doing:   " + PoolNet.S(v, "state"));
        s.AppendLine("The master's settings:   " + PoolNet.S(v, "settings"));
        s.AppendLine("Lending now:   " + (rpcDevices == string.Empty ? "nothing yet" : rpcDevices.Replace(",", " + ").Replace("CPU", "RAM")));
        double ago = (DateTime.Now - at).TotalSeconds;
        // Under 5 seconds reads "just now"; past 90 seconds a hint about a silent master is added.
        s.AppendLine("Updated:   " + (ago < 5 ? "just now" : Dur(ago) + " ago") + (ago > 90 ? "  (no news from the master - is it still running?)" : string.Empty));
        s.AppendLine();
        s.AppendLine("To change anything, change it on the master: this screen follows it within a few seconds. To leave, press Release on Expert.");
        return s.ToString();
    }
    void UpdateHelperBanner()
    {
        if (helperBanner == null) return;
        bool h = IsHelper;
        // The page sizes are recomputed only when the banner's visibility actually flips, because
        // its height changes the room left for the pages.
        bool layout = helperBanner.Visible != h;
        helperBanner.Visible = h;
        foreach (Panel ov in overlays)
        {
            ov.Visible = h;
            // Overlays are brought to the front and recoloured from the current theme each time,
            // so they cover the page controls and follow theme changes.
            if (h) { ov.BringToFront(); ov.BackColor = Th.Bg; ((Label)ov.Controls[0]).ForeColor = Th.Text; }
        }
        if (!h) { if (layout) SizePages(); return; }
        // The master name and the stored plan are copied out under their locks, and the rest of
        // the method works only on those copies.
        string boss; lock (snapLock) { boss = claimName; }
        Dictionary<string, object> v; DateTime at;
        lock (masterViewLock) { v = masterView; at = masterViewAt; }
        lBanner1.ForeColor = Th.Accent;
        if (boss == string.Empty)
        {
            lBanner1.Text = "HELPER - waiting for a master to claim this rig";
            lBanner2.Text = "Once a master claims it, the master sets everything here: what this rig lends, which layers it holds and how. Place it, Tune and Run are locked.";
            lBanner3.Text = "Set this rig's llama.cpp folder (and ROCm for AMD) on Setup, and its Model library on Expert, so it can load its part from its own copy.";
        }
        else
        {
            lBanner1.Text = "HELPER of MASTER " + boss + "  -  everything on this rig is set by the master (Place it, Tune and Run show the master's plan)";
            if (v == null) { lBanner2.Text = "Waiting for the master's plan... (it is sent whenever the master changes something)"; lBanner3.Text = "Lending: " + (rpcDevices == string.Empty ? "nothing yet" : rpcDevices.Replace("CPU", "RAM")); }
            else
            {
                lBanner2.Text = "Model: " + PoolNet.S(v, "model") + " (" + PoolNet.S(v, "model_gb") + " GB)   -   my copy: " + PoolNet.S(v, "_copy") + "   -   my part: " + PoolNet.S(v, "part");
                double ago = (DateTime.Now - at).TotalSeconds;
                lBanner3.Text = "Master: " + PoolNet.S(v, "state") + "   -   " + PoolNet.S(v, "settings") + "   -   updated " + (ago < 5 ? "just now" : Dur(ago) + " ago") + (ago > 90 ? "  (no news from the master: is it still running?)" : string.Empty);
                // The warning colour tracks the "NO" answer written by PlanFromMaster.
                lBanner2.ForeColor = PoolNet.S(v, "_copy").StartsWith("NO") ? Th.Warn : Th.Text;
            }
        }
        string txt = OverlayText(boss, v, at);
        // A label's text is assigned only when it differs, so a repeated update with the same text
        // leaves the labels untouched.
        foreach (Panel ov in overlays) if (((Label)ov.Controls[0]).Text != txt) ((Label)ov.Controls[0]).Text = txt;
        if (layout) SizePages();
    }
    /// <summary>
    /// Gives 0 while the banner is hidden, so layout code can always subtract it.
    /// </summary>
    int BannerH { get { return helperBanner != null && helperBanner.Visible ? helperBanner.Height : 0; } }
    /// <summary>Remember the default of every knob on Tune (so it can be put back to it).</summary>
    void CaptureTuneDefaults(Control root)
    {
        // Controls are keys, so each control holds exactly one default, the value it has when this
        // runs.
        tuneDefaults = new Dictionary<Control, object>();
        Action<Control> walk = null;
        walk = c =>
        {
            foreach (Control k in c.Controls)
            {
                // The else-if chain records only combo boxes, number boxes, check boxes and text
                // boxes, and the walk then descends into every child, so knobs nested in panels or
                // cards are captured too.
                if (k is ComboBox) tuneDefaults[k] = ((ComboBox)k).SelectedIndex;
                else if (k is NumericUpDown) tuneDefaults[k] = ((NumericUpDown)k).Value;
                else if (k is CheckBox) tuneDefaults[k] = ((CheckBox)k).Checked;
                else if (k is TextBox && k != tApiKey) tuneDefaults[k] = ((TextBox)k).Text; // the key is yours
                walk(k);
            }
        };
        walk(root);
    }
    void ResetTune()
    {
        if (tuneDefaults == null) return;
        if (MessageBox.Show(this, "Put every setting on Tune back to its default?\r\n\r\n(Your API key is kept. Place it is not changed.)",
            APP, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        // The loading flag is raised while values are written back, then restored to its earlier
        // value in finally, so a nested call does not clear a flag its caller had set.
        bool l = loading; loading = true;
        try
        {
            foreach (var kv in tuneDefaults)
            {
                Control k = kv.Key;
                // An index saved when the list was longer is skipped if the combo box now has
                // fewer items.
                if (k is ComboBox) { var cb = (ComboBox)k; int i = (int)kv.Value; if (i < cb.Items.Count) cb.SelectedIndex = i; }
                else if (k is NumericUpDown) ((NumericUpDown)k).Value = (decimal)kv.Value;
                else if (k is CheckBox) ((CheckBox)k).Checked = (bool)kv.Value;
                else if (k is TextBox) ((TextBox)k).Text = (string)kv.Value;
            }
        }
        finally { loading = l; }
        bool l2 = loading; loading = true;
        // The thread count is set after the defaults, so it ends at the core count capped by the
        // control's maximum; for example, 16 cores with a maximum of 12 gives 12.
        try { nThreads.Value = Math.Min(nThreads.Maximum, cores); }
        finally { loading = l2; }
        // Split -1 is written to every layer and applied before re-placing, so no per-layer split
        // from before the reset is kept.
        foreach (LayerPlan x in Plan) { x.Split = -1; ApplySplit(x); }
        AutoPlaceKeepUser();
        Status("Tune is back to its defaults.", Th.Good);
        SaveCfg(Path.Combine(CfgDir, "settings.ini"));
    }
    /// <summary>The green "READY" bar on Run: chat and API in one place, with copy buttons.</summary>
    void BuildReadyUi(Panel runPage)
    {
        // The bar and its buttons use fixed pixel positions; the label takes the left part and the
        // three buttons sit to its right.
        readyPanel = new Panel { Left = 14, Top = 236, Width = 1232, Height = 30, Visible = false, BackColor = Color.FromArgb(22, 101, 52), Tag = "ready" };
        lReadyText = new Label { Left = 12, Top = 0, Width = 820, Height = 30, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10f), UseMnemonic = false, AutoEllipsis = true, Tag = "fixed", BackColor = Color.Transparent };
        Button bChat = new Button { Text = "Open chat", Left = 840, Top = 2, Width = 110, Height = 26, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(21, 128, 61), Tag = "fixed", Cursor = Cursors.Hand };
        Button bUrl = new Button { Text = "Copy API address", Left = 956, Top = 2, Width = 140, Height = 26, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(21, 128, 61), Tag = "fixed", Cursor = Cursors.Hand };
        Button bKey = new Button { Text = "Copy API key", Left = 1102, Top = 2, Width = 118, Height = 26, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(21, 128, 61), Tag = "fixed", Cursor = Cursors.Hand };
        foreach (Button b in new[] { bChat, bUrl, bKey }) b.FlatAppearance.BorderColor = Color.FromArgb(74, 222, 128);
        // Failures to open the browser or reach the clipboard are swallowed, so a click never
        // raises an error.
        bChat.Click += delegate { try { Process.Start(ChatUrl()); } catch { } };
        bUrl.Click += delegate { try { Clipboard.SetText(ApiUrl()); Status("API address copied: " + ApiUrl() + "  (OpenAI-compatible: use it as the base URL)", Th.Good); } catch { } };
        // The key is copied only when the server tier allows a key and one is typed; otherwise the
        // status line warns that the API is open.
        bKey.Click += delegate { try { if (tier >= 1 && tApiKey.Text != string.Empty) { Clipboard.SetText(tApiKey.Text); Status("API key copied.", Th.Good); } else Status("No API key is set (Tune > Server): any program on the allowed network can use the API.", Th.Warn); } catch { } };
        readyPanel.Controls.Add(lReadyText); readyPanel.Controls.Add(bChat); readyPanel.Controls.Add(bUrl); readyPanel.Controls.Add(bKey);
        runPage.Controls.Add(readyPanel); readyPanel.BringToFront();
        lNavState = new Label { Width = 300, Height = 30, Top = 10, TextAlign = ContentAlignment.MiddleRight, Font = new Font("Segoe UI Semibold", 9.5f), UseMnemonic = false, Tag = "fixed", Anchor = AnchorStyles.Top | AnchorStyles.Right, Cursor = Cursors.Hand };
        lNavState.Left = nav.Width - 316;
        // Clicking the state text in the navigation bar opens page 3.
        lNavState.Click += delegate { ShowPage(3); };
        nav.Controls.Add(lNavState);
        NavState(string.Empty, Th.Muted);
    }
    /// <summary>The address a browser can use: 127.0.0.1 when the server is only on this rig.</summary>
    string HostForUrl()
    {
        string h = tHost.Text.Trim();
        return tier < 1 || h == string.Empty || h == "0.0.0.0" ? "127.0.0.1" : h;
    }
    string ChatUrl() { return "http://" + HostForUrl() + ":" + nPort.Value; }   // llama-server's own web page
    string ApiUrl()
    {
        string h = tHost.Text.Trim();
        // When the server listens on all interfaces, the API address uses the IP of the network
        // card picked in cNicReq, or loopback when none is found.
        if (tier >= 1 && h == "0.0.0.0")
        {
            PoolNet.Nic n = Nic(cNicReq);
            h = n != null && n.Ip != string.Empty ? n.Ip : "127.0.0.1";
        }
        else h = HostForUrl();
        // The "/v1" suffix is the base path that OpenAI-compatible clients expect.
        return "http://" + h + ":" + nPort.Value + "/v1";
    }
    void NavState(string text, Color c)
    {
        if (lNavState == null) return;
        // The dot is added only to non-empty text, so an empty call clears the label fully.
        lNavState.Text = text == string.Empty ? string.Empty : "●  " + text;
        lNavState.ForeColor = c;
    }
    void SetReady(bool on, string extra = "")
    {
        // readyNow is set before the null check, so the ready state is kept even before the READY
        // bar has been built.
        readyNow = on;
        if (readyPanel == null) return;
        readyPanel.Visible = on;
        if (on) readyPanel.BringToFront();
        if (on)
        {
            bool key = tier >= 1 && tApiKey.Text != string.Empty;
            lReadyText.Text = "✔  READY - chat: " + ChatUrl() + "     API (OpenAI-compatible): " + ApiUrl() + (key ? "  (with your API key)" : string.Empty) + (extra != string.Empty ? "     " + extra : string.Empty);
            runBar.Visible = false;
            footBar.Set(100, "READY - chat and API are live", Th.Good);
            NavState("READY - chat and API live", Th.Good);
            Status("READY: open the chat, or point your app at " + ApiUrl() + (key ? " with your API key." : "."), Th.Good);
            UpdatePro();
            this.Text = "● READY - " + this.Text;
            // The taskbar flash is asked for only on Windows NT and only when the window does not
            // have focus; a failure is ignored.
            try { if (Environment.OSVersion.Platform == PlatformID.Win32NT && !this.ContainsFocus) FlashWindow(this.Handle, true); } catch { }
            MarkSync();
        }
        else
        {
            runBar.Visible = true;
            footBar.Visible = false;
            UpdatePro();
        }
    }
    void NotReady(string what, Color c)   // server gone, or a pool change: the API is not served right now
    {
        // SetReady(false) runs only on a real change from ready, while the navigation text is
        // updated on every call.
        if (readyNow) SetReady(false, string.Empty);
        NavState(what, c);
    }
    void BuildDriveKeep(Control card)
    {
        L(card, "Leave on the drive", 636, 148, 170, null);
        nDriveKeep = N(card, 810, 146, 90, 0, 100000, 0, 5, 0);
        L(card, "GB at least  (0 = only what does not fit)", 908, 150, 300, "muted");
        new ToolTip().SetToolTip(nDriveKeep, "Keep at least this much of the model on the drive, read only when needed. "
            + "It frees RAM for other programs, but every word may wait for the drive. Experts in RAM go there first (only a few are read per word), then whole layers from RAM, then experts from this rig's GPUs. Helpers' parts are never moved.");
        decimal last = 0;
        nDriveKeep.ValueChanged += delegate
        {
            // While settings load or with no model, only the previous value is tracked, so the
            // next change is compared with the right starting point.
            if (loading || model == null) { last = nDriveKeep.Value; return; }
            // Raising the value with no remote devices in use moves parts to the drive in place;
            // lowering it, or any change while remote devices are used, re-places the plan
            // instead.
            if (nDriveKeep.Value > last && !AnyRemote) { KeepOnDrive(); CountsFromPlan(); RefreshAll(); Status("Leave on the drive: " + nDriveKeep.Value + " GB - parts moved from RAM to the drive. They are read when needed (slower, frees RAM).", Th.Good); }
            else AutoPlaceKeepUser();
            last = nDriveKeep.Value;
        };
    }
    /// <summary>Move parts from RAM to the drive until at least 'Leave on the drive' GB are there (in place on the plan)</summary>
    void KeepOnDrive()
    {
        if (nDriveKeep == null || nDriveKeep.Value <= 0 || model == null || Plan.Count == 0) return;
        // Part sizes are in bytes and are divided by 2^30 to compare with the target in GB.
        double gb = 1073741824.0, want = (double)nDriveKeep.Value;
        List<Gpu> used = Used(); List<Tier> t = Tiers();
        // The tier after the GPU tiers and the next one gives the GB already counted on the drive,
        // and that is the starting total.
        double have = t[used.Count + 1].UsedGB;
        // Each pass walks the plan from the last layer back, and the target is checked before
        // every move, so the total can pass it by at most one part.
        foreach (LayerPlan x in Plan.AsEnumerable().Reverse())
        {   // experts in RAM first: only a few of them are read per word
            if (have >= want) break;
            // For example, with a target of 10, 2 already on the drive and 3 GB of experts per
            // layer, the last three layers' RAM experts move: 2, 5, 8, 11.
            if (x.Experts > 0 && x.ExpAt == -1) { x.ExpAt = -2; have += x.Experts / gb; }
        }
        foreach (LayerPlan x in Plan.AsEnumerable().Reverse())
        {
            if (have >= want) break;
            // A whole RAM layer goes next, together with its experts when they too were in RAM.
            if (x.CoreAt == -1) { x.CoreAt = -2; have += x.Core / gb; if (x.ExpAt == -1) { x.ExpAt = -2; have += x.Experts / gb; } }
        }
        foreach (LayerPlan x in Plan.AsEnumerable().Reverse())
        {
            if (have >= want) break;
            // Last, experts on this rig's own GPUs move; devices served from helpers are never
            // touched.
            if (x.Experts > 0 && x.ExpAt >= 0 && x.ExpAt < used.Count && !used[x.ExpAt].Remote) { x.ExpAt = -2; have += x.Experts / gb; }
        }
    }
    /// <summary>
    /// The index is PoolRig.Role; SyncTick sends plans only to rigs with Role 1, the helper entry.
    /// </summary>
    static readonly string[] Roles = {
        "Not used",
        "Helper (slave): lends GPUs / RAM",
        "Sub-agent: answers with its own model"
    };
    // the link choices a helper (or its place in a chain) can advertise, 0 = no limit
    static readonly string[] BwNames = { "no limit", "100 Mb/s", "250 Mb/s", "500 Mb/s", "1 Gb/s", "2.5 Gb/s", "5 Gb/s", "10 Gb/s", "25 Gb/s" };
    /// <summary>
    /// Bits per second, one per entry in BwNames at the same index, so both arrays must keep the
    /// same length and order.
    /// </summary>
    static readonly long[] BwBits = { 0, 100000000L, 250000000L, 500000000L, 1000000000L, 2500000000L, 5000000000L, 10000000000L, 25000000000L };
    /// <summary>
    /// Context sizes in ascending order, from 2048 up to 1048576 tokens.
    /// </summary>
    static readonly int[] CtxSteps = { 2048, 4096, 8192, 16384, 32768, 49152, 65536, 98304, 131072, 196608, 262144, 524288, 1048576 };
    /// <summary>
    /// Matches split model files such as "name-00001-of-00003.gguf", with groups for the base name,
    /// the part number and the total count, ignoring case.
    /// </summary>
    static readonly Regex SplitName = new Regex(@"^(.*)-(\d{5})-of-(\d{5})\.gguf$", RegexOptions.IgnoreCase);
    static readonly byte[] UnlockSalt = Encoding.UTF8.GetBytes("UNLOCK_SALT_PLACEHOLDER");

    class LentDev
    {
        /// <summary>
        /// A Kind of "CPU" is shown as RAM in the helper summaries.
        /// </summary>
        public string Id = string.Empty, Name = string.Empty, Kind = "GPU";
        public double GB, BwGBs;
    }

    class PoolRig
    {
        public string Name = string.Empty, Ip = string.Empty, Rpc = string.Empty, AppSha = string.Empty, Ver = string.Empty,
            Model = string.Empty, Status = string.Empty, Mode = string.Empty, Master = string.Empty, Gain = string.Empty, DroppedRpc = string.Empty,
            ModelCopy = string.Empty;
        /// <summary>
        /// Port starts at 47900 and Online starts true, so a newly made rig counts as reachable
        /// until marked otherwise.
        /// </summary>
        public int Port = 47900, Role, Llama, Fails;
        public bool Trusted, Online = true, LendGpu = true, LendRam, BindAny, Wifi;
        public double RamGB, RamBw = 40;
        public long LinkBps;
        /// <summary>
        /// Gpu.Sub indexes into Lent when SyncPayload names a helper's device.
        /// </summary>
        public List<LentDev> Devices = new List<LentDev>(), Lent = new List<LentDev>();
    }

    class PStep { public bool Done; public string Text = string.Empty, Button = string.Empty, Hint = string.Empty; public Action Do; }
}
