using System;using System.Drawing;using System.Windows.Forms;using System.Diagnostics;using System.Threading.Tasks;

/// <summary>
/// The licence window: the state, a key box, Register this PC, Check now, Remove license from this
/// PC and the buy link. Lic.Call blocks, so it runs on a task; the answer is applied on the UI
/// thread through the main window, which outlives this one.
/// </summary>
class LicenseForm : Form
{
    readonly MainForm m;
    readonly Label state, msg;
    readonly TextBox key;
    readonly Button reg, check, remove;
    bool busy;

    public LicenseForm(MainForm owner)
    {
        m = owner;
        Text = "LabHerd - license";
        ClientSize = new Size(600, 396);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        BackColor = Th.Bg;
        ForeColor = Th.Text;
        Font = new Font("Segoe UI", 9.5f);

        state = new Label { Left = 16, Top = 14, Width = 568, Height = 60, UseMnemonic = false, ForeColor = Th.Text, Font = new Font("Segoe UI Semibold", 9.5f) };
        Label kl = new Label { Left = 16, Top = 84, Width = 568, Height = 20, ForeColor = Th.Muted, Text = "License key  (LH-XXXXX-XXXXX-XXXXX-XXXXX):", UseMnemonic = false };
        key = new TextBox { Left = 16, Top = 106, Width = 568, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle, Text = m.LicKeyShown(), Font = new Font("Consolas", 10.5f) };
        reg = Btn("Register this PC", 16, 146, 176, true);
        check = Btn("Check now", 202, 146, 140, false);
        remove = Btn("Remove license from this PC", 352, 146, 232, false);
        msg = new Label { Left = 16, Top = 192, Width = 568, Height = 80, UseMnemonic = false, ForeColor = Th.Muted };
        Label grace = new Label { Left = 16, Top = 276, Width = 568, Height = 56, ForeColor = Th.Muted, UseMnemonic = false,
            Text = "LabHerd checks the license at start and every few hours. It must reach the license server at least every " + m.LicDaysText() + ", or pooling as MASTER pauses; everything else keeps working." };
        LinkLabel buy = new LinkLabel { Left = 16, Top = 352, Width = 300, Height = 24, Text = "Buy or renew a license", LinkColor = Th.Accent, ActiveLinkColor = Th.Accent, VisitedLinkColor = Th.Accent, LinkBehavior = LinkBehavior.HoverUnderline };
        Button close = Btn("Close", 464, 346, 120, false);

        reg.Click += (s, e) => Register();
        check.Click += (s, e) => Run("check", m.LicKey);
        remove.Click += (s, e) => Remove();
        buy.LinkClicked += (s, e) => { string u = m.LicBuyUrl(); try { Process.Start(u); } catch (Exception ex) { Say("Could not open " + u + " (" + ex.Message + ").", Th.Warn); } };
        close.Click += (s, e) => Close();
        AcceptButton = reg; CancelButton = close;
        Controls.AddRange(new Control[] { state, kl, key, reg, check, remove, msg, grace, buy, close });
        Reload();
    }

    Button Btn(string text, int x, int y, int w, bool main)
    {
        Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 34, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = main ? Th.Accent : Th.Card, ForeColor = main ? Color.White : Th.Text, Font = new Font("Segoe UI Semibold", 9.5f) };
        b.FlatAppearance.BorderColor = main ? Th.Accent : Th.Border;
        return b;
    }

    void Say(string text, Color c) { msg.Text = text; msg.ForeColor = c; }

    /// <summary>
    /// Re-reads the state text and the buttons after every action. Check now needs a registered key;
    /// Remove needs a key or the owner key.
    /// </summary>
    void Reload()
    {
        state.Text = m.LicStateText();
        reg.Enabled = !busy;
        check.Enabled = !busy && m.LicHasKey;
        remove.Enabled = !busy && (m.LicHasKey || m.LicActive);
    }

    void Register()
    {
        string k = key.Text.Trim();
        // The owner key is checked offline; it never goes to the server.
        if (Lic.IsOwnerKey(k)) { m.LicOwner(); key.Text = string.Empty; Say("Owner key accepted on this PC. Pooling as MASTER is on.", Th.Good); Reload(); return; }
        if (!Lic.LooksLikeKey(k)) { Say("That is not a license key. A key looks like LH-XXXXX-XXXXX-XXXXX-XXXXX (letters and digits; dashes and spaces do not matter).", Th.Warn); return; }
        key.Text = Lic.PrettyKey(k);
        Run("register", k);
    }

    void Remove()
    {
        // The owner key is not registered with the server, so it is dropped here alone.
        if (!m.LicHasKey) { m.LicClear(); Say("The owner key is removed from this PC.", Th.Good); Reload(); return; }
        if (MessageBox.Show(this, "Remove license " + m.LicKey + " from this PC?\r\n\r\nPooling as MASTER stops here, and the key can then be registered on another PC.", "LabHerd", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        Run("release", m.LicKey);
    }

    void Run(string action, string k)
    {
        if (busy || k == string.Empty) return;
        busy = true; Reload();
        Say(action == "check" ? "Checking with the license server..." : action == "release" ? "Removing the license from this PC..." : "Registering this PC...", Th.Muted);
        string pc = Environment.MachineName;
        Task.Factory.StartNew(() => Lic.Call(action, k, pc))
            .ContinueWith(t => { try { m.BeginInvoke((Action)(() => Done(action, k, t.Result))); } catch { } });
    }

    void Done(string action, string k, Lic.Answer a)
    {
        busy = false;
        string text; Color col;
        if (action == "release")
        {
            // A refusal of a release means the server holds nothing for this PC, so it is cleared
            // here as well; an unreachable server keeps the licence.
            if (a.Ok || a.Definite) { m.LicClear(); text = "The license is removed from this PC. It can be registered on another PC now." + (a.Ok || a.Message == string.Empty ? string.Empty : "\r\nThe license server said: " + a.Message); col = Th.Good; }
            else { text = a.Message; col = Th.Warn; }
        }
        else
        {
            // LicApply turns an answer whose token is not genuine into a failure, so a.Ok is read
            // after it.
            m.LicApply(action, k, a);
            if (a.Ok) { text = action == "check" ? "Checked: the license is valid on this PC." : "This PC is registered. Pooling as MASTER is on."; col = Th.Good; }
            else { text = a.Message != string.Empty ? a.Message : "The license server did not accept the key."; col = a.Reached ? Th.Bad : Th.Warn; }
        }
        if (a.Update != string.Empty) text += "\r\n" + a.Update;
        if (IsDisposed) return;
        if (action == "release" && !m.LicHasKey) key.Text = string.Empty;
        Say(text, col);
        Reload();
    }
}
