/*
 * Builds the main window's controls and runs a few routines that keep pool rigs and settings in
 * step with them. RestoreRigs rebuilds the rig list from a saved string and StopHelpersNow sends a
 * stop call to every helper rig. CfgDir finds the settings folder and copies older settings into
 * it once. The build methods create the header and tab strip, and ShowPage and SizePages switch
 * and size the pages. The small factories (L, N, C, K, T, B, Chip, Grid) make styled controls, add
 * them to a parent, and connect change events to RefreshAll, UpdateCommand or AutoPlace, but only
 * while the shared `loading` flag is false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    /// <summary>
    /// Reads records split by ';' with comma fields endpoint, role, GPU flag, RAM flag and an
    /// optional name. For example, "box:8080,1,1,0,Den" finds or creates the rig box:8080 and sets
    /// role 1, LendGpu true, LendRam false and name "Den".
    /// </summary>
    private void RestoreRigs(string v)
    {
        foreach (var part in v.Split(';'))
        {
            var f = part.Split(',');
            // Records with fewer than four fields are skipped, and so is the empty piece left by a
            // trailing ';'.
            if (f.Length < 4) continue;
            // The greedy (.+) takes everything up to the last colon, so "a:b:9" gives host "a:b"
            // and port 9. Text that does not end in ":digits" is skipped.
            var ep = Regex.Match(f[0], @"^(.+):(\d+)$");
            if (!ep.Success) continue;
            // A rig that is already listed with the same host and port is updated in place, so a
            // restore never adds a duplicate. A new rig is named after its host unless field five
            // gives a name.
            var r = rigs.FirstOrDefault(x => x.Ip == ep.Groups[1].Value && x.Port == int.Parse(ep.Groups[2].Value));
            if (r == null)
            {
                r = new PoolRig { Ip = ep.Groups[1].Value, Port = int.Parse(ep.Groups[2].Value), Name = ep.Groups[1].Value };
                rigs.Add(r);
            }
            // Text that does not parse leaves role at 0. The clamp then keeps it in 0..2, so "7"
            // becomes 2 and "-1" becomes 0.
            int role; int.TryParse(f[1], out role);
            r.Role = Math.Max(0, Math.Min(2, role));
            // Only the exact text "1" turns a flag on; any other text turns it off.
            r.LendGpu = f[2] == "1"; r.LendRam = f[3] == "1";
            // A blank or all-space name keeps the current name.
            if (f.Length > 4 && f[4].Trim() != "") r.Name = f[4].Trim();
        }
        // The list is refreshed once after all records, and then each rig is refreshed on its own.
        FillRigs();
        foreach (var r in rigs) RefreshRig(r);
        // The reminder appears only when at least one restored rig has role 1.
        if (rigs.Any(x => x.Role == 1)) Status("Your pool rigs are back. Press Connect / apply on Expert to use the helpers again.");
    }

    private void StopHelpersNow()
    {
        // Returns early until the key box exists. The key is read here, on the UI thread, because
        // the parallel workers below must not touch the control.
        if (tPoolKey == null) return;
        string key = tPoolKey.Text;
        var helpers = rigs.Where(x => x.Rpc != "").ToList();
        if (helpers.Count == 0) return;
        // Parallel.ForEach blocks until every stop call has returned or thrown. Errors are
        // swallowed, so one rig that cannot be reached does not stop the calls to the others.
        System.Threading.Tasks.Parallel.ForEach(helpers, h =>
        {
            try { CallRig(h, key, "rpc_stop", Who(), 3000); } catch { }
        });
    }

    // what has this work PC actually lent the herd, for this row's endpoint + index
    private LentDev LentFor(string endpoint, int index, out PoolRig rig)
    {
        // Takes the first rig whose Rpc equals the endpoint. It returns null when there is no such
        // rig or when the index is outside that rig's Lent list.
        rig = rigs.FirstOrDefault(x => x.Rpc == endpoint);
        return rig != null && index >= 0 && index < rig.Lent.Count ? rig.Lent[index] : null;
    }

    /// <summary>
    /// Needs tier 2 or higher, while ApplyTierLocks unlocks its controls from tier 1.
    /// </summary>
    private bool isPro { get { return tier >= 2; } }

    /// <summary>
    /// Each read makes sure the folder exists and tries the one-time copy. It returns the folder,
    /// not the settings file.
    /// </summary>
    static string CfgDir
    {
        get
        {
            var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string d = Path.Combine(appdata, APP);
            Directory.CreateDirectory(d);
            string cfg = Path.Combine(d, "settings.ini");
            // one time carry-over from the earlier brand names (Shrinkray, then
            // HoneyIShrunkTheLLMs), so a prior setup and its activity log are not left behind
            foreach (string old in new[] { "Shrinkray", "HoneyIShrunkTheLLMs", "MAMMOTH" })
            {
                string o = Path.Combine(appdata, old);
                try
                {
                    // Copies only while the new settings.ini is missing, so once one old folder
                    // has been copied the rest are passed over. The activity log comes along only
                    // with the settings and never overwrites a log that already exists.
                    if (!File.Exists(cfg) && File.Exists(Path.Combine(o, "settings.ini")))
                    {
                        File.Copy(Path.Combine(o, "settings.ini"), cfg);
                        if (File.Exists(Path.Combine(o, "activity.log")) && !File.Exists(Path.Combine(d, "activity.log")))
                            File.Copy(Path.Combine(o, "activity.log"), Path.Combine(d, "activity.log"));
                    }
                }
                catch { }
            }
            return d;
        }
    }

    // ---------- building ----------
    private void BuildHeader()
    {
        header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Th.Head };
        header.Paint += (s, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (var fT = new Font("Segoe UI Black", 21f, FontStyle.Bold))
            {
                string labT = "Lab", herdT = "Herd";
                var sf = StringFormat.GenericTypographic;
                // Generic typographic format measures without padding, so the second word can sit
                // right after the first. The 1000 is only a layout width.
                SizeF sLab = g.MeasureString(labT, fT, 1000, sf), sHerd = g.MeasureString(herdT, fT, 1000, sf);
                using (var wb = new SolidBrush(Color.White)) g.DrawString(labT, fT, wb, 20f, 13f, sf);
                float herdX = 20f + sLab.Width + 1f;
                // The gradient rectangle covers just the second word, so Brand1 to Brand2 runs
                // across that word alone.
                using (var gb = new LinearGradientBrush(new RectangleF(herdX, 13f, sHerd.Width + 1f, sHerd.Height + 1f),
                    Th.Brand1, Th.Brand2, LinearGradientMode.Horizontal))
                    g.DrawString(herdT, fT, gb, herdX, 13f, sf);
                // The extra 6 plus the 10 below keep the tagline 16 pixels clear of the gradient
                // word.
                sHerd = new SizeF(sHerd.Width + 6f, sHerd.Height);
                using (var fT2 = new Font("Segoe UI", 9.5f))
                using (var tb = new SolidBrush(Color.FromArgb(160, 170, 190)))
                    g.DrawString("Built for local home labs.   Every GPU, RAM and SSD in your lab, herded into one model.",
                        fT2, tb, herdX + sHerd.Width + 10f, 26f);
            }
        };
        bTheme = new Button
        {
            Width = 130,
            Height = 32,
            Top = 20,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(30, 36, 50),
            Font = new Font("Segoe UI Semibold", 9f),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        bTheme.FlatAppearance.BorderColor = Color.FromArgb(60, 68, 86);
        // Placed 18 pixels from the right edge at build time, and the right anchor keeps it there
        // when the window resizes.
        bTheme.Left = ClientSize.Width - bTheme.Width - 18;
        bTheme.Click += (s, e) => { Th.Set(!Th.Dark); ApplyTheme(); };
        header.Controls.Add(bTheme);

        bGoPro = new Button
        {
            Width = 190,
            Height = 32,
            Top = 20,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Th.Brand2,
            Font = new Font("Segoe UI Semibold", 9.5f),
            Cursor = Cursors.Hand,
            Text = "License",
        };
        bGoPro.FlatAppearance.BorderSize = 0;
        // The custom paint draws over the whole button, so the "License" text is replaced by what
        // PaintProButton writes.
        bGoPro.Paint += (s, e) => { PaintProButton(e.Graphics); };
        bGoPro.Click += (s, e) => { ShowLicense(); };
        header.Controls.Add(bGoPro);

        BuildViewButton();
    }

    private void BuildNav()
    {
        nav = new Panel { Dock = DockStyle.Top, Height = 48 };
        // The order matches the page array in ShowPage, so button index equals page index. Help is
        // the narrower 90-pixel button.
        string[] names = { "1   Setup", "2   Place it", "3   Tune", "4   Run", "5   Expert", "Help" };
        int x = 14;
        for (int i = 0; i < names.Length; i++)
        {
            // Copies i so that each click handler keeps its own index. A lambda that captured i
            // would read its final value, 6.
            int idx = i;
            var b = new Button
            {
                Text = names[i],
                Left = x,
                Top = 6,
                Width = i == 5 ? 90 : 140,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10.5f),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (s, e) => ShowPage(idx);
            nav.Controls.Add(b);
            navButtons.Add(b);
            // Five 140-pixel buttons with a 6-pixel gap start at x = 14, 160, 306, 452 and 598,
            // and Help starts at 744.
            x += b.Width + 6;
        }
        nav.Paint += (s, e) =>
        {
            // Draws a 4-pixel gradient bar under the current page's button, set in 10 pixels from
            // each side.
            if (page < navButtons.Count)
            {
                var b = navButtons[page];
                using (var br = new LinearGradientBrush(new Rectangle(b.Left, 0, b.Width, 4), Th.Brand1, Th.Brand2, LinearGradientMode.Horizontal))
                    e.Graphics.FillRectangle(br, b.Left + 10, nav.Height - 4, b.Width - 20, 4);
            }

            using (var p = new Pen(Th.Border))
                e.Graphics.DrawLine(p, 0, nav.Height - 1, nav.Width, nav.Height - 1);
        };
    }

    private void SizePages()
    {
        // Does nothing until the pages are built.
        if (pgPlace == null) return;
        // Width is at least 600. The bottom is what is left after the header, tab strip, banner
        // and a 30-pixel margin.
        int W = Math.Max(600, ClientSize.Width - 28);
        int bottom = ClientSize.Height - header.Height - nav.Height - BannerH - 30;
        // The board and the log (below) never go shorter than 150 pixels, even in a small window.
        board.Width = W; board.Height = Math.Max(150, bottom - board.Top - 10);

        LayoutPlaceMap();
        LayoutRun();
        tLog.Width = W; tLog.Height = Math.Max(150, bottom - tLog.Top - 12);
        tCmd.Parent.Width = W; tCmd.Width = W - 34;
        PlaceHeaderButtons();
        LayoutLanes();
    }

    private void ShowPage(int i)
    {
        page = i;
        Panel[] ps = { pgSetup, pgPlace, pgTune, pgRun, pgExpert, pgHelp };
        // Only the chosen page stays visible. The tab colours are then set and the underline is
        // redrawn.
        for (int k = 0; k < ps.Length; k++) ps[k].Visible = k == i;
        ps[i].BringToFront();
        for (int k2 = 0; k2 < navButtons.Count; k2++)
        {
            navButtons[k2].ForeColor = k2 == i ? Th.Text : Th.Muted;
            navButtons[k2].BackColor = Th.Bg;
        }

        nav.Invalidate();
        // Opening page 1 places layers automatically only when a model is loaded and nothing is
        // placed yet. Page 3 rebuilds the command, and page 4 reloads network cards and the
        // snapshot.
        if (i == 1 && model != null && Plan.Count == 0) AutoPlace();
        if (i == 3) UpdateCommand();
        if (i == 4) { LoadNics(); UpdateSnap(); }
        SizePages();
    }

    private void UpdatePro()
    {
        bGoPro.Cursor = Cursors.Hand; bGoPro.Invalidate(); lFootPro.Visible = false;
        Text = APP + (tier >= 2 ? " (licensed)" : "") + "  5.9  -  Built for local home labs.";
        ApplyTierLocks();
    }

    private void PaintProButton(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        var r = new Rectangle(0, 0, bGoPro.Width, bGoPro.Height);
        using (var br = new LinearGradientBrush(r, Th.Brand1, Th.Brand2, LinearGradientMode.Horizontal))
            g.FillRectangle(br, r);
        // Tier 2 or higher shows an owner or pooling label. Below that, a stored key shows
        // "paused" and no key shows the offer.
        string txt = tier >= 2 ? (licOwner ? "Licensed  (owner)" : "Licensed  -  pooling on")
                               : licKey != "" ? "License paused  -  fix it" : "Get a license  (pooling)";
        using (var f = new Font("Segoe UI Semibold", 9.5f))
        {
            SizeF s = g.MeasureString(txt, f);
            // Centres the text on the button by halving the spare width and height.
            g.DrawString(txt, f, Brushes.White, (r.Width - s.Width) / 2f, (r.Height - s.Height) / 2f);
        }
    }

    // ---------- tier locks ----------
    private void ApplyTierLocks()
    {
        if (nTemp == null) return;
        // Tier 1 or higher unlocks these controls.
        bool pro = tier >= 1;
        foreach (Control c in new Control[] { kSampling, nTemp, nTopP, nTopK, nMinP, nRepeat, nPresence, nMaxTok, nSeed, tHost, tApiKey, tAlias })
            c.Enabled = pro;
        respLock.Visible = !pro;
        // Without a licence the host is forced to local-only and the split to layer. The `loading`
        // flag stops TextChanged from calling UpdateCommand halfway through, and it is called once
        // at the end instead.
        if (!pro) { loading = true; tHost.Text = "127.0.0.1"; rSplitLayer.Checked = true; loading = false; }
        lServerLock.Text = "127.0.0.1 = this PC only. 0.0.0.0 = your network (set an API key).";
        lServerLock.ForeColor = pro ? Th.Muted : Th.Warn;
        // Tags the label "fixed", the same tag Status gives a label that has an explicit colour.
        lServerLock.Tag = "fixed";

        // The asterisk marks split modes that are locked below tier 1.
        rSplitRow.Text = pro ? "Row" : "Row *";
        rSplitTensor.Text = pro ? "Tensor" : "Tensor *";
        if (pgExpert != null) LayoutExpert();
        UpdateCommand();
    }

    private Panel Page() { return new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false, Tag = "page" }; }

    private CardPanel Card(Control parent, string title, int x, int y, int w, int h, string sub = null)
    {
        var c = new CardPanel { Left = x, Top = y, Width = w, Height = h };
        // Each card gets a 12pt title label at the top left. If sub is given, a small two-line
        // subtitle labelled "muted" goes under it.
        c.Controls.Add(new Label
        {
            Text = title,
            Left = 16,
            Top = 12,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 12f),
            UseMnemonic = false
        });
        if (sub != null)
            c.Controls.Add(new Label
            {
                Text = sub,
                Left = 17,
                Top = 37,
                Width = w - 34,
                Height = 34,
                Tag = "muted",
                Font = new Font("Segoe UI", 8.75f),
                UseMnemonic = false
            });
        parent.Controls.Add(c);
        return c;
    }

    private Label L(Control p, string t, int x, int y, int w = 170, string tag = null)
    {
        // The 4-pixel offset lines the label's text up with an input placed at the same y.
        var l = new Label { Text = t, Left = x, Top = y + 4, Width = w, Height = 20, Tag = tag, UseMnemonic = false, Font = new Font("Segoe UI", 9f) };
        p.Controls.Add(l);
        return l;
    }

    private NumericUpDown N(Control p, int x, int y, int w, decimal min, decimal max, decimal v, decimal step = 1, int dec = 0)
    {
        // In the initializer, Minimum and Maximum are set before Value. A Value outside min..max
        // makes NumericUpDown throw.
        var n = new NumericUpDown
        {
            Left = x,
            Top = y,
            Width = w,
            Minimum = min,
            Maximum = max,
            Value = v,
            Increment = step,
            DecimalPlaces = dec,
            ThousandsSeparator = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9.5f)
        };

        n.ValueChanged += (s, e) =>
        {
            // The keep-GPU and keep-RAM boxes re-run AutoPlace; every other box only refreshes.
            // Both are skipped while `loading` is set.
            if (!loading) { if (n == nKeepGpu || n == nKeepRam) AutoPlace(); else RefreshAll(); }
        };
        p.Controls.Add(n);
        return n;
    }

    private ComboBox C(Control p, int x, int y, int w, params string[] items)
    {
        var c = new ComboBox
        {
            Left = x,
            Top = y,
            Width = w,
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9.5f)
        };

        c.Items.AddRange(items);
        // The first item is chosen before the handler is attached, so building the box does not
        // call RefreshAll.
        if (items.Length > 0) c.SelectedIndex = 0;
        c.SelectedIndexChanged += (s, e) => { if (!loading) RefreshAll(); };
        p.Controls.Add(c);
        return c;
    }

    private CheckBox K(Control p, string t, int x, int y, int w, bool v = false)
    {
        var c = new CheckBox { Text = t, Left = x, Top = y, Width = w, Height = 24, Checked = v, UseMnemonic = false, Font = new Font("Segoe UI", 9.5f) };
        // Check boxes and text boxes only rebuild the command, which is less work than RefreshAll.
        c.CheckedChanged += (s, e) => { if (!loading) UpdateCommand(); };
        p.Controls.Add(c);
        return c;
    }

    private TextBox T(Control p, int x, int y, int w, string v = "")
    {
        var t = new TextBox { Left = x, Top = y, Width = w, Text = v, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
        t.TextChanged += (s, e) => { if (!loading) UpdateCommand(); };
        p.Controls.Add(t);
        return t;
    }

    private Button B(Control p, string t, int x, int y, int w, bool primary = false, int h = 32)
    {
        var b = new Button
        {
            Text = t,
            Left = x,
            Top = y,
            Width = w,
            Height = h,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 9.5f),
            Cursor = Cursors.Hand,
            Tag = primary ? "primary" : "button",
            UseMnemonic = false
        };

        // Re-styles on each enable change. A "primary" tag marks the accent button.
        b.EnabledChanged += (s, e) => StyleButton(b);
        p.Controls.Add(b);
        return b;
    }

    private void StyleButton(Button b)
    {
        // A primary button uses the accent colour only while it is enabled. When disabled it looks
        // like any other disabled button.
        bool on = Convert.ToString(b.Tag) == "primary" && b.Enabled;
        b.BackColor = on ? Th.Accent : Th.Input;
        b.ForeColor = on ? Color.White : b.Enabled ? Th.Text : Th.Muted;
        b.FlatAppearance.BorderColor = on ? Th.Accent : Th.Border;
        b.Cursor = b.Enabled ? Cursors.Hand : Cursors.Default;
    }

    private RadioButton Chip(Control p, string t, int x, int w, bool on)
    {
        var r = new ChipRadio
        {
            Text = t,
            Left = x,
            Top = 0,
            Width = w,
            Height = 30,
            Appearance = Appearance.Button,
            FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleCenter,
            Checked = on,
            Tag = "chip",
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 9f),
            UseMnemonic = false
        };

        // Radio buttons in one parent exclude each other, so the chip being turned off also fires
        // and loses its accent.
        r.CheckedChanged += (s, e) => StyleChip(r);
        p.Controls.Add(r);
        return r;
    }

    private void StyleChip(RadioButton r)
    {
        r.BackColor = r.Checked ? Th.Accent : Th.Input;
        r.ForeColor = r.Checked ? Color.White : Th.Text;
        r.FlatAppearance.BorderColor = r.Checked ? Th.Accent : Th.Border;
        r.FlatAppearance.CheckedBackColor = Th.Accent;
    }

    private DataGridView Grid(Control p, int x, int y, int w, int h)
    {
        var g = new DataGridView
        {
            Left = x,
            Top = y,
            Width = w,
            Height = h,
            BorderStyle = BorderStyle.None,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EnableHeadersVisualStyles = false,
            Font = new Font("Segoe UI", 9f),
            ColumnHeadersHeight = 28
        };

        // Rows are fixed at 26 pixels with only horizontal lines, and users cannot add, delete or
        // resize rows.
        g.RowTemplate.Height = 26;
        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        p.Controls.Add(g);
        return g;
    }

    private void Status(string s, Color? c = null)
    {
        lStatus.Text = s;
        // With no colour given, the message uses the accent colour and is tagged "accent". With a
        // colour, it is tagged "fixed".
        lStatus.ForeColor = c.HasValue ? c.Value : Th.Accent;
        lStatus.Tag = c.HasValue ? "fixed" : "accent";
    }
}
