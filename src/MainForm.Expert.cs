/*
 * Builds the pool page of the main form and keeps it in step with the rig's role. PageExpert
 * creates every card, control and handler once, stores seven cards in expCards in a fixed order,
 * and starts a 2-second step-refresh timer and a 10-second watchdog timer. LayoutExpert then
 * places those cards by index and enables, disables or hides controls from tier, simpleView and
 * the current role. SetMode is the path through which a role change takes effect, and PoolLog and
 * the network-card helpers feed shared state. The loading flag keeps handlers from reacting while
 * code itself sets controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

partial class MainForm
{
    // =====================================================================
    // Expert panel: the LabHerd pool (MASTER / HELPER, helper-rig discovery,
    // bandwidth limit and one API for all sub-agent rigs)
    // =====================================================================

    private Panel PageExpert()
    {
        Panel pg = Page();

        // The license card has a fixed Top of 14. The other cards start at Top 0 and are placed by
        // LayoutExpert, which shows this card only below tier 2.
        expLock = Card(pg, "Pooling: HELPER is free  -  the MASTER needs a LabHerd license",
            14, 14, 1212, 112,
            "Make one rig the MASTER and the others HELPERS: their GPUs and RAM join the master's, so one huge model is split over all of them. "
            + "Any PC can be a HELPER for free. The MASTER (the rig that runs the model) needs a monthly license.");
        B(expLock, "Get a license", 990, 70, 206, true, 32).Click += (s, e) => ShowLicense();

        // Pool steps: a checklist with one button that does the next step.
        // Built here so its button task is ready when PageExpert returns.
        CardPanel ps = Card(pg, "Pool steps  -  what to do next", 14, 0, 1212, 226,
            "Follow the steps in order. A tick means done; the arrow is your next step, and the button on the right does it for you.");
        // The checklist has exactly seven lines, spaced 22 pixels apart. They go into lSteps top
        // to bottom, so the list order is the screen order.
        for (int i = 0; i < 7; i++)
        {
            Label line = new Label { Left = 20, Top = 70 + i * 22, Width = 920, Height = 22,
                UseMnemonic = false, Tag = "fixed", Font = new Font("Segoe UI", 9.75f), AutoEllipsis = true };
            ps.Controls.Add(line);
            lSteps.Add(line);
        }
        bStep = B(ps, "Next step", 960, 72, 232, true, 50);
        // Runs the action of the first step that is not yet done, then redraws the list. If every
        // step is done, or that step has no action, the click only redraws.
        bStep.Click += delegate
        {
            PStep doIt = PoolSteps().FirstOrDefault(x => !x.Done);
            if (doIt != null && doIt.Do != null) { doIt.Do(); }
            UpdatePoolSteps();
        };
        lStepHint = new Label { Left = 960, Top = 128, Width = 236, Height = 92,
            Tag = "muted", UseMnemonic = false, Font = new Font("Segoe UI", 8.5f) };
        ps.Controls.Add(lStepHint);
        stepTimer = new Timer { Interval = 2000 };
        // The timer ticks every 2 seconds, but it redraws only while the page exists and is shown.
        // The null check covers ticks that arrive before pgExpert has been set.
        stepTimer.Tick += delegate { if (pgExpert != null && pgExpert.Visible) { UpdatePoolSteps(); } };
        stepTimer.Start();

        // ---- this rig ----
        CardPanel box = Card(pg, "This rig in the pool", 14, 0, 600, 330,
            "Every rig uses the same pool key. Rigs without it cannot see your requests or control anything.");
        L(box, "Pool key", 17, 76, 110, null);
        tPoolKey = T(box, 130, 74, 290, string.Empty);
        tPoolKey.UseSystemPasswordChar = true;
        tPoolKey.Font = new Font("Consolas", 9.5f);
        B(box, "New key", 428, 72, 76, false, 32).Click += delegate
        {
            // An empty key is filled without asking. Replacing an existing key needs confirmation,
            // because rigs still holding the old key are cut off from the pool.
            if (tPoolKey.Text == string.Empty ||
                MessageBox.Show(this, "Make a new pool key? Every rig must then get the new key.",
                    APP, MessageBoxButtons.OKCancel) == DialogResult.OK)
            { tPoolKey.Text = PoolNet.NewKey(); }
        };
        B(box, "Copy", 510, 72, 74, false, 32).Click += delegate
        { if (tPoolKey.Text != string.Empty) { Clipboard.SetText(tPoolKey.Text); } };
        kShowKey = K(box, "Show", 130, 100, 80, false);
        kShowKey.CheckedChanged += delegate { tPoolKey.UseSystemPasswordChar = !kShowKey.Checked; };
        L(box, "This rig's name", 17, 130, 110, null);
        tRigName = T(box, 130, 128, 290, Environment.MachineName);
        L(box, "This rig is", 17, 164, 110, null);
        // A real panel, not a flow layout: the radio chips must not be able to
        // wrap to a second line when the window is a little narrower.
        modeBox = new Panel { Left = 130, Top = 160, Width = 454, Height = 30 };
        box.Controls.Add(modeBox);
        rMaster = Chip(modeBox, "MASTER", 0, 140, false);
        rHelper = Chip(modeBox, "HELPER (slave)", 146, 160, false);
        rOff = Chip(modeBox, "Not in a pool", 312, 140, true);
        foreach (RadioButton rb in new RadioButton[] { rMaster, rHelper, rOff })
        {
            // CheckedChanged fires on the radio being cleared as well as on the one being set.
            // Acting only on the checked one makes a single click run SetMode once, and loading
            // stops it when SetMode itself moves the radios.
            rb.CheckedChanged += delegate(object s, EventArgs e) { if (!loading && ((RadioButton)s).Checked) { SetMode(false); } };
        }
        L(box, "Requests use", 17, 202, 110, null);
        cNicReq = C(box, 130, 200, 454, new string[0]);
        L(box, "Models + helpers", 17, 236, 110, null);
        cNicXfer = C(box, 130, 234, 454, new string[0]);
        cNicReq.SelectedIndexChanged += delegate { NetCheck(); };
        // Changing the transfer card also refreshes the snapshot, because NetCheck stores that
        // card's address in snapXferIp.
        cNicXfer.SelectedIndexChanged += delegate { NetCheck(); UpdateSnap(); };
        B(box, "Allow in firewall (LAN only)", 17, 270, 220, false, 32).Click += delegate { FirewallRules(); };
        // Only a helper that has been claimed can be released, so hide it
        // otherwise.
        bRelease = B(box, "Release from master", 244, 270, 170, false, 32);
        bRelease.Click += delegate { ReleaseLocal("released on this rig"); };
        bRelease.Visible = false;
        // This default text matches what SetMode writes for "Not in a pool", so the label reads
        // the same before and after the first mode change.
        lShare = new Label { Left = 17, Top = 304, Width = 570, Height = 22, Tag = "muted",
            Font = new Font("Segoe UI", 8.75f), UseMnemonic = false, Text = "Not in a pool." };
        box.Controls.Add(lShare);

        // ---- network tips ----
        CardPanel netc = Card(pg, "Network tips for pooling", 626, 0, 600, 330, null);
        netc.Controls.Add(new Label { Left = 17, Top = 40, Width = 570, Height = 172, UseMnemonic = false,
            Font = new Font("Segoe UI", 8.9f),
            Text = "- Use 10 GbE network cards or faster. Helpers pass data between rigs for every word the model writes, so the network sets the pace. 1 GbE is fine for sub-agents (only text travels).\r\n"
                + "- Best: two network cards per rig. One for requests and answers, one for model files and helper (tensor) traffic. Choose them on the left.\r\n"
                + "- Even better for models: keep them on a NAS or Samba share (\\\\server\\models) that every rig reads from over a fast link.\r\n"
                + "- Fewer, bigger hops are faster: give each helper one solid block of layers rather than a few here and there.\r\n"
                + "- Keep pooling on your own network. Helper traffic uses llama.cpp RPC, which is not encrypted: never open these ports to the internet." });
        L(netc, "Model library (NAS / share)", 17, 222, 180, null);
        tLibrary = T(netc, 200, 220, 262, string.Empty);
        // Each edit to the library path refreshes the snapshot, so the shared copy follows the
        // text box as it is typed.
        tLibrary.TextChanged += delegate { UpdateSnap(); };
        B(netc, "Browse", 470, 218, 114, false, 32).Click += delegate
        {
            using (FolderBrowserDialog f = new FolderBrowserDialog
                { Description = "Folder with your models (local, NAS or \\\\server\\share)" })
            { if (f.ShowDialog(this) == DialogResult.OK) { tLibrary.Text = f.SelectedPath; } }
        };
        lNetWarn = new Label { Left = 17, Top = 254, Width = 570, Height = 70, UseMnemonic = false,
            Font = new Font("Segoe UI", 8.75f), Tag = "fixed" };
        netc.Controls.Add(lNetWarn);

        // ---- the pool ----
        CardPanel rigp = Card(pg, "Rigs in your pool  (control them from the MASTER)", 14, 0, 1212, 330,
            "Find your rigs, pick a role, tick what each helper lends, then press Connect / apply. Change it any time and press Connect / apply again.");

        B(rigp, "Find rigs", 17, 76, 110, true, 32).Click += delegate { FindRigs(); };
        tAddIp = T(rigp, 136, 78, 150, string.Empty);
        B(rigp, "Add by IP", 292, 76, 96, false, 32).Click += delegate { AddRig(tAddIp.Text.Trim()); };
        B(rigp, "Remove selected", 396, 76, 140, false, 32).Click += delegate { RemoveRigs(); };
        B(rigp, "Refresh", 544, 76, 100, false, 32).Click += delegate
        { foreach (PoolRig r in rigs.ToList()) { RefreshRig(r); } };
        B(rigp, "Connect / apply", 700, 76, 150, true, 32).Click += delegate { ConnectHelpers(); };
        B(rigp, "Disconnect", 858, 76, 110, false, 32).Click += delegate { DisconnectHelpers(); };
        B(rigp, "Verify models (SHA-256)", 976, 76, 220, false, 32).Click += delegate { VerifyModels(); };

        gRigs = Grid(rigp, 17, 116, 1178, 200);
        // Columns 0 to 4 are read-only text. The fill weights are 32 for Has, 13 for Rig and
        // Address, and 7 for App and Key.
        foreach (string h in new string[] { "Rig", "Address", "App", "Key", "Has" })
        {
            gRigs.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, ReadOnly = true,
                FillWeight = h == "Has" ? 32 : (h == "Rig" || h == "Address" ? 13 : 7) });
        }
        // Lend GPUs ends up as column 5, Lend RAM as 6 and Role as 7. The CellValueChanged handler
        // reads the cells by these numbers, so adding or reordering columns breaks it.
        gRigs.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Lend GPUs", FillWeight = 9 });
        gRigs.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Lend RAM", FillWeight = 9 });
        DataGridViewComboBoxColumn roleCol = new DataGridViewComboBoxColumn { HeaderText = "Role", FillWeight = 24,
            FlatStyle = FlatStyle.Flat };
        foreach (string r in Roles) { roleCol.Items.Add(r); }
        gRigs.Columns.Add(roleCol);
        gRigs.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", ReadOnly = true, FillWeight = 24 });
        gRigs.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Adds to speed / its job", ReadOnly = true, FillWeight = 30 });
        gRigs.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Model copy", ReadOnly = true, FillWeight = 22 });
        // Committing as soon as a cell is dirty makes checkbox and combo changes raise
        // CellValueChanged at once, rather than only when the cell loses focus.
        gRigs.CurrentCellDirtyStateChanged += delegate
        { if (gRigs.IsCurrentCellDirty) { gRigs.CommitEdit(DataGridViewDataErrorContexts.Commit); } };
        gRigs.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
        {
            // Grid rows map one to one onto the rigs list by index. Rows beyond the list, and
            // changes made while loading, are ignored.
            if (loading || e.RowIndex < 0 || e.RowIndex >= rigs.Count) { return; }
            PoolRig rig = rigs[e.RowIndex];
            DataGridViewRow row = gRigs.Rows[e.RowIndex];
            if (e.ColumnIndex == 5) { rig.LendGpu = Convert.ToBoolean(row.Cells[5].Value ?? false); }
            if (e.ColumnIndex == 6) { rig.LendRam = Convert.ToBoolean(row.Cells[6].Value ?? false); }
            if (e.ColumnIndex == 7)
            {
                int was = rig.Role;
                // A value that is not in Roles gives IndexOf -1, which Math.Max turns into role 0.
                // For example, empty combo text sets Role to 0.
                rig.Role = Math.Max(0, Array.IndexOf(Roles, Convert.ToString(row.Cells[7].Value)));
                // RoleChanged gets the old role and is queued with BeginInvoke, so it runs after
                // this grid event has returned rather than changing the grid from inside its own
                // event.
                if (rig.Role != was) { BeginInvoke(new Action(delegate { RoleChanged(rig, was); })); }
            }
            if (e.ColumnIndex == 5 || e.ColumnIndex == 6)
            {
                // Only a rig that already has an Rpc value is marked as needing Connect / apply.
                // FillRigs is queued for the same reason as RoleChanged above.
                if (rig.Rpc != string.Empty) { rig.Status = "changed - press Connect / apply"; BeginInvoke(new Action(FillRigs)); }
            }
        };
        // Grid data errors, such as a Role value that is not among the combo's items, are
        // swallowed instead of raising a dialog or an exception.
        gRigs.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
        gRigs.KeyDown += delegate(object s, KeyEventArgs e)
        { if (e.KeyCode == Keys.Delete && !gRigs.IsCurrentCellInEditMode) { RemoveRigs(); } };
        ContextMenuStrip rigMenu = new ContextMenuStrip();
        rigMenu.Items.Add("Test connection", null, delegate
        {
            // The current cell's row is used first, then the first selected row. Both are
            // bounds-checked against rigs before indexing.
            if (gRigs.CurrentCell != null && gRigs.CurrentCell.RowIndex < rigs.Count) { TestRig(rigs[gRigs.CurrentCell.RowIndex]); }
            else if (gRigs.SelectedRows.Count > 0) { TestRig(rigs[gRigs.SelectedRows[0].Index]); }
        });
        rigMenu.Items.Add("Remove from the list", null, delegate { RemoveRigs(); });
        rigMenu.Items.Add("Refresh", null, delegate
        { foreach (PoolRig r in rigs.ToList()) { RefreshRig(r); } });
        gRigs.ContextMenuStrip = rigMenu;
        // A right-click selects the clicked row and makes it current, so the context menu acts on
        // that row. Setting CurrentCell can throw, and a failure there is ignored.
        gRigs.CellMouseDown += delegate(object s, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                gRigs.ClearSelection();
                gRigs.Rows[e.RowIndex].Selected = true;
                try { gRigs.CurrentCell = gRigs.Rows[e.RowIndex].Cells[0]; } catch { }
            }
        };
        B(rigp, "Test", 652, 76, 42, false, 32).Click += delegate
        {
            int row = gRigs.CurrentCell != null ? gRigs.CurrentCell.RowIndex : -1;
            if (row >= 0 && row < rigs.Count) { TestRig(rigs[row]); } else { Status("Click a rig in the list first, then Test."); }
        };
        // The note starts hidden. LayoutExpert shows it for rigs that may not control the pool.
        lRigsNote = new Label { Left = 17, Top = 120, Width = 1170, Height = 60, UseMnemonic = false,
            Font = new Font("Segoe UI", 10f), Tag = "muted", Visible = false,
            Text = "Only the MASTER rig controls the pool. Make this rig the MASTER to find rigs and lend their GPUs and RAM to it, "
                + "or make it a HELPER so a master can use its GPUs and RAM." };
        rigp.Controls.Add(lRigsNote);

        // ---- speed & stability ----
        CardPanel perfc = Card(pg, "Speed and stability", 14, 0, 1212, 240,
            "Turn these on or off at any time. Caching uses some disk and RAM, and makes loading and follow-up answers faster and steadier.");
        kRpcCache = K(perfc, "Helpers keep a copy of their part on their own drive (much faster next load)", 17, 74, 580, true);
        kWatch = K(perfc, "Watch helpers every 10 seconds and reconnect any that drop", 17, 100, 580, true);
        kAutoRestart = K(perfc, "Keep the pool running (self-healing)", 17, 126, 580, true);
        kNetOpt = K(perfc, "Network optimizer: keep everything off the network that does not need to cross it", 17, 149, 590, true);
        kNetOpt.Height = 22;
        kPromptCache = K(perfc, "Prompt cache in RAM (MiB)", 620, 74, 220, true);
        nPromptCache = N(perfc, 845, 72, 90, 256, 1048576, 8192, 1024, 0);
        kCacheReuse = K(perfc, "Reuse the matching start of a chat (faster follow-ups)", 620, 100, 570, true);
        perfc.Controls.Add(new Label { Left = 620, Top = 128, Width = 570, Height = 36, Tag = "muted",
            Font = new Font("Segoe UI", 8.5f), UseMnemonic = false,
            Text = "Self-healing: a helper that drops out is taken out of the plan and the model restarts on the rigs that are left; "
                 + "when it is back it rejoins and the plan grows again." });

        L(perfc, "Speed limit to helpers", 17, 174, 150, null);
        // The slider runs from 0 to BwNames.Length - 1, so each position indexes one entry of
        // BwNames.
        sBw = new Slider { Left = 170, Top = 168, Width = 330, Height = 28,
            Max = BwNames.Length - 1, Limit = BwNames.Length - 1, Fill = Th.Brand2 };
        perfc.Controls.Add(sBw);
        lBw = new Label { Left = 506, Top = 174, Width = 90, Height = 20,
            Font = new Font("Segoe UI Semibold", 9.5f), Tag = "fixed", ForeColor = Th.Brand2,
            Text = BwNames[0] };
        perfc.Controls.Add(lBw);
        // Moving the slider only relabels and marks a change as pending. Nothing is applied until
        // the Apply limit button is pressed.
        sBw.ValueChanged += delegate { lBw.Text = BwNames[sBw.Value]; bwPending = true; bBw.Text = "Apply limit"; };
        bBw = B(perfc, "Apply limit", 600, 166, 130, true, 32);
        bBw.Click += delegate { ApplyBandwidth(); };
        lBwNow = new Label { Left = 744, Top = 174, Width = 450, Height = 20,
            Tag = "muted", UseMnemonic = false, Text = "Now: -" };
        perfc.Controls.Add(lBwNow);
        perfc.Controls.Add(new Label { Left = 17, Top = 202, Width = 1176, Height = 34, Tag = "muted",
            Font = new Font("Segoe UI", 8.5f), UseMnemonic = false,
            Text = "Lower it if your network (or a weak switch) chokes while a model loads, or other things on the network need room. "
                 + "Only layers sent to helpers are slowed - answers are not. Loading takes longer. "
                 + "Needs administrator permission once; it lasts until Windows restarts. 'no limit' removes it." });

        // ---- ask a rig ----
        CardPanel sendc = Card(pg, "Ask a rig", 14, 0, 600, 330,
            "Send a request to this rig or a sub-agent rig and see its answer.");
        L(sendc, "Rig", 17, 76, 60, null);
        cSendRig = C(sendc, 80, 74, 300, new string[0]);
        L(sendc, "Temperature", 392, 76, 90, null);
        nSendTemp = N(sendc, 484, 74, 70, 0, 2, 0.7m, 0.05m, 2);
        tPrompt = new TextBox { Left = 17, Top = 108, Width = 566, Height = 60, Multiline = true,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f),
            Text = "Say hello and tell me which rig you are running on." };
        sendc.Controls.Add(tPrompt);
        bSend = B(sendc, "Send", 463, 174, 120, true, 32);
        bSend.Click += delegate { SendAsk(); };
        tAnswer = new TextBox { Left = 17, Top = 210, Width = 566, Height = 108, Multiline = true,
            ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9.5f) };
        sendc.Controls.Add(tAnswer);

        // ---- extras ----
        CardPanel more = Card(pg, "One API for all rigs, and security", 626, 0, 600, 330, null);
        // The port number in the label text is 8090.
        kRouter = K(more, "Serve one API for my sub-agent rigs (port " + 8090 + ")", 17, 44, 510, false);
        // The loading check stops the router from being started or stopped when settings are
        // loaded into the checkbox.
        kRouter.CheckedChanged += delegate { if (!loading) { RouterOn(kRouter.Checked); } };
        lRouter = new Label { Left = 17, Top = 70, Width = 570, Height = 50, Tag = "muted",
            Font = new Font("Segoe UI", 8.5f), UseMnemonic = false,
            Text = "OpenAI-style: POST /v1/chat/completions. Pick a rig with \"model\": \"rig:<name>\", or leave it out and requests take turns. Uses your API key from Tune. Answers come back whole (no streaming)." };
        more.Controls.Add(lRouter);
        lAppSha = new Label { Left = 17, Top = 124, Width = 570, Height = 40, UseMnemonic = false,
            Font = new Font("Consolas", 8.25f), Text = "This app's SHA-256: (working...)" };
        more.Controls.Add(lAppSha);
        B(more, "Copy SHA-256", 464, 160, 120, false, 32).Click += delegate
        { if (appSha != string.Empty) { Clipboard.SetText(appSha); } };
        L(more, "Activity", 17, 164, 100, null);
        tPoolLog = new TextBox { Left = 17, Top = 196, Width = 566, Height = 122, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 8.25f), BackColor = Color.FromArgb(10, 12, 18), ForeColor = Color.FromArgb(190, 200, 215),
            Tag = "log" };
        more.Controls.Add(tPoolLog);

        // This order is the index contract that LayoutExpert uses: 0 this rig, 1 network tips, 2
        // rigs list, 3 speed, 4 ask, 5 extras, 6 pool steps.
        expCards.AddRange(new Control[] { box, netc, rigp, perfc, sendc, more, ps });

        // The watchdog ticks every 10 seconds whatever page is shown, unlike the step timer.
        watch = new Timer { Interval = 10000 };
        watch.Tick += delegate { Watchdog(); };
        watch.Start();
        return pg;
    }

    /// <summary>
    /// Being MASTER needs both the radio and tier 2 or more. The null check covers calls made
    /// before the page is built.
    /// </summary>
    private bool IsMaster { get { return rMaster != null && rMaster.Checked && tier >= 2; } }

    /// <summary>
    /// Being HELPER needs only tier 1, so a helper is allowed below the master's tier.
    /// </summary>
    private bool IsHelper { get { return rHelper != null && rHelper.Checked && tier >= 1; } }

    private void LayoutExpert()
    {
        // Scrolling is reset first, as in Reflow, so the Top values set here are unscrolled; the
        // user's place is put back at the end (read negative, set positive).
        Point keep = pgExpert.AutoScrollPosition;
        pgExpert.AutoScrollPosition = Point.Empty;
        // Below tier 2 the cards start lower, to make room for the license card: 14 top + 112
        // height + 12 gap = 138.
        int y = tier < 2 ? 138 : 14;
        List<Control> cs = expCards;
        expLock.Visible = tier < 2;
        // Cards are spaced by their height plus a 12-pixel gap. The rigs list is at +342 (330 +
        // 12), speed at +684, and ask and extras at +936 (684 + 240 + 12).
        cs[6].Top = y; y += cs[6].Height + 12; // Pool steps, above everything
        cs[0].Top = y; cs[1].Top = y; cs[2].Top = y + 342; cs[3].Top = y + 684; cs[4].Top = y + 936; cs[5].Top = y + 936;
        // Simple view hides network tips, speed, ask and extras, but it does not move the cards
        // that stay visible.
        foreach (int i in new int[] { 1, 3, 4, 5 }) { cs[i].Visible = !simpleView; }

        foreach (Control pgc in cs)
        {
            if (pgc == cs[6]) { continue; } // Pool steps works at every tier
            // Only the direct children of each card are changed. Labels stay enabled so their text
            // stays readable at tier 0.
            foreach (Control c in pgc.Controls) { if (!(c is Label)) { c.Enabled = tier >= 1; } }
        }
        UpdatePoolSteps();
        foreach (Control c in cs[2].Controls)
        {
            if (c is Label) { continue; }
            // The rigs list controls show for a master, and for an unlicensed rig that is not a
            // helper. At tier 1 they stay enabled, which lets the unlicensed user see the list.
            c.Visible = IsMaster || (tier < 2 && !IsHelper);
        }
        // The note replaces the hidden controls for a licensed non-master and for a helper.
        lRigsNote.Visible = (tier >= 2 || IsHelper) && !IsMaster;
        // Release is offered only to a helper that has a claim recorded in claimIp.
        if (bRelease != null) { bRelease.Visible = IsHelper && claimIp != string.Empty; bRelease.Enabled = true; }
        // AutoScrollPosition reads back negative and is set with positive values, so the saved
        // point is negated.
        pgExpert.AutoScrollPosition = new Point(-keep.X, -keep.Y);
    }

    // ---- shared helpers --------------------------------------------------

    private void PoolLog(string s)
    {
        // A repeat of the last no-answer message: never show it
        string ghost = lastNoAnswer;
        // A message that differs from lastNoAnswer but ends with it is dropped once, and the
        // stored text is cleared. For example, "rig A: no answer" after "no answer" is skipped,
        // while a second identical "no answer" is still logged.
        if (ghost != null && s != ghost && s.EndsWith(ghost)) { lastNoAnswer = null; return; }
        try
        {
            // The lock stops threads from writing the log file at the same time. PoolLogScreen
            // shows that PoolLog can be called off the UI thread.
            lock (logFileLock)
            {
                string f = Path.Combine(CfgDir, "activity.log");
                FileInfo logFile = new FileInfo(f);
                // Once the file passes 2,000,000 bytes it is deleted and started again. Any file
                // error is swallowed, so logging never throws.
                if (logFile.Exists && logFile.Length > 2000000) { File.Delete(f); }
                File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n");
            }
        }
        catch { }
        PoolLogScreen(s);
    }

    private void PoolLogScreen(string s)
    {
        if (tPoolLog == null) { return; }
        // Calls from other threads are sent to the UI thread. If the form has no handle yet, the
        // line only reaches the file.
        if (InvokeRequired) { if (IsHandleCreated) { BeginInvoke(new Action<string>(PoolLogScreen), new object[] { s }); } return; }
        // Past 200,000 characters the box keeps the text from character 100,000 onward, dropping
        // about the oldest half.
        if (tPoolLog.TextLength > 200000) { tPoolLog.Text = tPoolLog.Text.Substring(100000); }
        tPoolLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n");
    }

    private void LoadNics()
    {
        List<PoolNet.Nic> found = PoolNet.Nics();
        // The current selections are kept as text before the lists are cleared. The saved choices
        // from settings take priority over them.
        string keepReq = Convert.ToString(cNicReq.SelectedItem);
        string keepXfer = Convert.ToString(cNicXfer.SelectedItem);
        // The earlier value of loading is restored rather than set to false, so a caller that is
        // already loading keeps its flag.
        bool wasLoading = loading;
        loading = true;
        cNicReq.Items.Clear();
        cNicXfer.Items.Clear();
        foreach (PoolNet.Nic n in found) { cNicReq.Items.Add(n); cNicXfer.Items.Add(n); }
        // The placeholder is a string, not a Nic, so Nic() returns null for it and NetCheck
        // reports that no card was found.
        if (found.Count == 0) { cNicReq.Items.Add("(no network found)"); cNicXfer.Items.Add("(no network found)"); }
        cNicReq.SelectedIndex = Math.Max(0, IndexOfNic(cNicReq, savedNicReq ?? keepReq));
        cNicXfer.SelectedIndex = Math.Max(0, IndexOfNic(cNicXfer, savedNicXfer ?? keepXfer));
        // The fastest card becomes the default only when there is no saved or earlier choice and
        // more than one card. Its index in found equals its combo index, because both lists were
        // filled in the same order.
        if (savedNicXfer == null && string.IsNullOrEmpty(keepXfer) && found.Count > 1)
        {
            // pick the fastest card for the models by default
            PoolNet.Nic fast = found.OrderByDescending(delegate(PoolNet.Nic x) { return x.Bps; }).First();
            cNicXfer.SelectedIndex = found.IndexOf(fast);
        }
        loading = wasLoading;
        NetCheck();
    }

    private int IndexOfNic(ComboBox c, string saved)
    {
        if (string.IsNullOrEmpty(saved)) { return 0; }
        // Matching uses the text before the first space of the saved entry. Adding the space to
        // the match stops one address matching a longer one that starts with the same characters.
        string ip = saved.Split(' ')[0];
        for (int i = 0; i < c.Items.Count; i++) { if (c.Items[i].ToString().StartsWith(ip + " ")) { return i; } }
        return 0;
    }

    private PoolNet.Nic Nic(ComboBox c) { return c == null ? null : c.SelectedItem as PoolNet.Nic; }

    private void NetCheck()
    {
        if (lNetWarn == null) { return; }
        PoolNet.Nic req = Nic(cNicReq);
        PoolNet.Nic xfer = Nic(cNicXfer);
        List<string> notes = new List<string>();
        Color col = Th.Good;
        if (req == null || xfer == null) { lNetWarn.Text = "No network card found."; lNetWarn.ForeColor = Th.Bad; return; }
        // A Bps of 0 means the speed is unknown and gives no warning. Any known speed below
        // 10,000,000,000 bit/s, which is 10 Gb/s, warns.
        if (xfer.Bps > 0 && xfer.Bps < 10000000000L)
        {
            notes.Add("Your models / helper card runs at " + xfer.Speed + ". 10 Gb/s or more is recommended for splitting a model over rigs.");
            col = Th.Warn;
        }
        // The same IP on both pickers means one card carries both kinds of traffic. That only adds
        // a note and does not change the colour.
        if (req.Ip == xfer.Ip) { notes.Add("Requests and helper traffic share one card. A second card for models and helpers keeps answers quick while models load."); }
        if (notes.Count == 0) { notes.Add("Requests: " + req.Speed + ", models + helpers: " + xfer.Speed + " on a separate card. Good setup."); }
        lNetWarn.Text = string.Join("\r\n", notes.ToArray());
        lNetWarn.ForeColor = col;
        // The transfer address is published under snapLock for other threads. The early return
        // above leaves the previous value in place.
        lock (snapLock) { snapXferIp = xfer.Ip; }
    }

    private void SetMode(bool startup = false)
    {
        // Without tier 2, MASTER falls back to Not in a pool, and the rest of this method then
        // stops the old role as for Not in a pool. Setting loading stops that change from calling
        // SetMode again through CheckedChanged.
        if (tier < 2 && rMaster.Checked)
        {
            loading = true; rOff.Checked = true; loading = false;
            if (!startup) { ShowLicense(); }
        }
        // The key is checked after PoolNet.Normal, and fewer than 20 characters counts as no key.
        // The fallback to Not in a pool goes on in the same way.
        if (!rOff.Checked && PoolNet.Normal(tPoolKey.Text).Length < 20)
        {
            MessageBox.Show(this, "Set a pool key first (press New key on the first rig, then copy it to the others).");
            loading = true; rOff.Checked = true; loading = false;
        }
        // The order is: stop the agent, release any claim, disconnect helpers when not master,
        // then start the agent for MASTER or HELPER. The old role is always torn down before the
        // new one starts.
        StopAgent();
        // At startup a rig that is a HELPER keeps its claim. Every other case drops it, including
        // any change made by the user.
        if (!startup || !rHelper.Checked) { ReleaseLocal(null); }
        if (!IsMaster) { DisconnectHelpers(); }
        if (rOff.Checked)
        {
            lShare.Text = "Not in a pool."; lShare.ForeColor = Th.Muted;
        }
        else
        {
            StartAgent();
        }
        // The helper flag is published under snapLock after the fallbacks above, so other threads
        // see the role that actually took effect.
        lock (snapLock) { snapHelperMode = IsHelper; }
        LayoutExpert();
        UpdateSnap();
        UpdateHelperBanner();
    }
}
