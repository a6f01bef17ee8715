/*
 * Runs the local model server as a child process and turns its output into log lines, load
 * progress, speed readings and status messages. It also restarts the server after unexpected
 * exits, applies the colour theme to the whole control tree, and saves and loads settings as
 * key=value lines. StartServer sets up the process, and its Exited handler decides whether to
 * restart. StopServer and RestartModel set the userStopped and restarting flags before killing the
 * process, so that the handler knows the exit was intended. SaveCfg and LoadCfg both find the
 * controls to store through Named(), so the field names serve as the file's keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class MainForm : Form {
    /// <summary>
    /// Stderr is read one character at a time because load progress arrives as dots with no
    /// newline. A line made only of dots is logged as a percentage capped at 100, so 37 dots become
    /// "[model loaded 37%]". Empty lines are dropped.
    /// </summary>
    private void ReadErr(Process me) {
        Thread rd = new Thread(delegate() {
            StringBuilder line = new StringBuilder();
            // Stays true only while the current line holds nothing but '.' and '\r'. Any other
            // character makes the line ordinary text.
            bool marks = true;
            try {
                int c;
                StreamReader r = me.StandardError;
                while ((c = r.Read()) >= 0) {
                    char ch = (char)c;
                    if (ch == '\n') {
                        string s = line.ToString().TrimEnd('\r');
                        if (s.Length > 0 && marks) {
                            Log("[model loaded " + Math.Min(100, s.Length) + "%]");
                        } else if (s.Length > 0 || !marks) {
                            Log(s);
                        }
                        line.Length = 0;
                        marks = true;
                    } else {
                        line.Append(ch);
                        // Each progress dot is passed to the UI thread as it arrives. The check on
                        // IsHandleCreated avoids a BeginInvoke before the form has a window.
                        if (ch == '.' && marks) { if (IsHandleCreated) BeginInvoke((Action)LoadDot); }
                        else if (ch != '\r') marks = false;
                    }
                }
                // Flushes any last partial line left in the buffer when the stream ends.
                if (line.Length > 0) Log(line.ToString());
            } catch { }
        });
        rd.IsBackground = true; rd.Start();
    }
    private void Log(string s) {
        // Called from the stdout event and from the stderr thread, so it always moves itself onto
        // the UI thread first.
        if (InvokeRequired) { BeginInvoke((Action<string>)Log, s); return; }
        // Keeps the log bounded by dropping the oldest half. A log of 500,001 characters keeps its
        // last 250,001.
        if (tLog.TextLength > 500000) tLog.Text = tLog.Text.Substring(250000);
        tLog.AppendText(s + "\r\n");
        lastNews = DateTime.Now;
        ReadPlacement(s);
        ReadShelf(s);
        if (Regex.IsMatch(s, "error: invalid argument|error while handling argument|unknown argument", RegexOptions.IgnoreCase))
            argError = s.Trim();
        Match mt = Regex.Match(s, @"([\d.]+) tokens per second");
        // Only the generation "eval time" line counts as real speed. The "prompt eval time" line
        // also contains "eval time" and is excluded.
        if (mt.Success && s.Contains("eval time") && !s.Contains("prompt")) { lastRealTps = mt.Groups[1].Value; MarkSync(); }
        if (mt.Success && s.Contains("eval time") && !s.Contains("prompt"))
            Status("Real speed: " + mt.Groups[1].Value + " tokens/s   (estimate was " + lSpeedBig.Text + ")", Th.Good);
        if (s.Contains("server is listening") || s.Contains("HTTP server listening")) {
            // A successful listen resets the crash counter, so the three-restart limit counts only
            // crashes in a row.
            autoRestarts = 0;
            ModelReady();
        } else LoadPhase(s);
        if (s.Contains("server is listening") || s.Contains("HTTP server listening"))
            Status("Ready - press Open chat.   http://" + tHost.Text + ":" + nPort.Value, Th.Good);
        if (s.Contains("out of memory") || s.Contains("failed to allocate"))
            Status("Out of memory: on Place it, drag the sliders of the GPU named in the log to the left.", Th.Bad);
    }


    private void StartServer() { StartServer(false); }

    private void StartServer(bool auto) {
        // When auto is true (restarts), each failed check returns silently instead of showing a
        // dialog.
        if (!File.Exists(Server)) { if (!auto) { MessageBox.Show(this, "Setup: pick the llama.cpp folder (with llama-server.exe)."); ShowPage(0); } return; }
        if (!File.Exists(tModel.Text)) { if (!auto) { MessageBox.Show(this, "Setup: pick a model."); ShowPage(0); } return; }
        if (proc != null && !proc.HasExited) { if (!auto) MessageBox.Show(this, "It is already running."); return; }
        if (!auto && lastVerdict.StartsWith("Will not") &&
            MessageBox.Show(this, "A GPU is too full in your plan, so it will probably not load. Start anyway?",
            APP, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        // Starting waits for the helpers to be prepared first. The callback re-enters with the
        // same auto flag, so every check runs again.
        if (NeedPrime()) { PrimeHelpers(delegate { StartServer(auto); }); return; }
        if (!auto) NetOptimize();
        List<string> issues = auto ? new List<string>() : StabilityIssues();
        if (issues.Count > 0 && MessageBox.Show(this, "Before it starts - things that can make it crash or crawl:\r\n\r\n- " + string.Join("\r\n\r\n- ", issues.ToArray()) + "\r\n\r\nStart anyway?", APP, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        userStopped = false; if (!auto) autoRestarts = 0;
        shelfSeen = string.Empty; argError = null;
        NotReady("Starting - not ready yet", Th.Accent);
        if (droppedFlags.Count > 0) PoolLog("Left out of the command (this llama.cpp" + (llamaBuild > 0 ? " b" + llamaBuild : "") + " does not know them): " + string.Join(", ", droppedFlags.ToArray()) + ". A newer llama.cpp has them.");
        SaveCfg(Path.Combine(CfgDir, "settings.ini"));
        // Console mode runs a batch file in a separate cmd window. That process is not kept in
        // proc, so Stop and automatic restart do not reach it.
        if (kConsole.Checked) {
            string bat = Path.Combine(CfgDir, "run_last.bat");
            WriteBat(bat);
            Process.Start(new ProcessStartInfo("cmd.exe", "/k \"" + bat + "\"") { UseShellExecute = true, WorkingDirectory = tLlama.Text });
            Status("Started in its own window.");
            return;
        }
        // The log is kept across automatic restarts so that the crash output stays visible. Only a
        // manual start clears it.
        if (!auto) tLog.Clear(); foreach (string w in issues) Log("[check: " + w + "]");
        // The command is logged with CommandLine(true), but the process receives
        // CommandLine(false).
        Log("> llama-server" + CommandLine(true)); Log("");
        ProcessStartInfo psi = new ProcessStartInfo(Server, CommandLine(false).Trim());
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        psi.WorkingDirectory = tLlama.Text; psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8;
        string rb = RocmBin();
        Rocm.Apply(psi, rb);
        if (rb != null) Log("> ROCm from " + rb); else if (Rocm.Needed(tLlama.Text)) Log("> No ROCm folder set: AMD cards will not load (Setup > ROCm (AMD)).");
        Process me = new Process { StartInfo = psi, EnableRaisingEvents = true };
        proc = me;
        // Stdout is read line by line through events, while stderr goes to ReadErr below.
        me.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) Log(e.Data); };
        me.ErrorDataReceived += delegate { };
        me.Exited += delegate {
            // Exited fires on a worker thread, so all of its handling is marshalled to the UI
            // thread.
            BeginInvoke((Action)delegate {
                string code = "?";
                try { code = me.ExitCode.ToString(); } catch { }
                Log("[stopped, exit code " + code + "]");
                NotReady(userStopped ? "Stopped" : "Stopped - not answering", userStopped ? Th.Muted : Th.Bad);
                // If proc already points at a newer process, this exit belongs to an old one and
                // must not reset the buttons or start another restart.
                if (proc != me) return;
                bStart.Enabled = true; bStop.Enabled = false; UpdateSnap();
                if (modelLoading) { modelLoading = false; ProgressDone("Stopped while loading (exit code " + code + ") - see the log", Th.Bad, true); }
                else runBar.Set(0, "Stopped");
                // An option the server rejected would fail again on every restart, so this case
                // never restarts.
                if (argError != null && !userStopped) {
                    Status("llama.cpp refused an option and stopped: " + argError + "  - not restarting. Check Tune > Extra options, or update llama.cpp.", Th.Bad);
                    PoolLog("llama.cpp refused an option: " + argError + " - not restarting it.");
                } else if (!userStopped && !restarting && tier >= 1 && kAutoRestart != null && kAutoRestart.Checked
                	&& rpcEndpoints.Count > 0 && IsMaster && kWatch != null && kWatch.Checked && !watchBusy) {
                    Status("The model stopped (exit code " + code + "). Checking the helpers, then restarting on the rigs that answer...", Th.Warn);
                    healPending = true; Watchdog();
                } else if (!userStopped && !restarting && tier >= 1 && kAutoRestart != null && kAutoRestart.Checked) {
                    // Local restarts are limited to three in a row. The counter is cleared by a
                    // successful listen or by a manual start.
                    if (autoRestarts < 3) {
                        autoRestarts++; Status("The model stopped (exit code " + code + "). Restarting in 5 s (" + autoRestarts + " of 3)...", Th.Warn);
                        RestartModel("it stopped (exit code " + code + ")", 5000);
                    } else Status("The model stopped 3 times in a row - not restarting again. Check the log above.", Th.Bad);
                }
            });
        };
        try {
            proc.Start();
            proc.BeginOutputReadLine();
            ReadErr(me);
            bStart.Enabled = false; bStop.Enabled = true;
            Status("Loading the model... giant models take a few minutes.");
            UpdateSnap();
            ModelLoadStart();
        } catch (Exception ex) { Log("Could not start: " + ex.Message); proc = null; }
    }

    private void StopServer() {
        // The flag is set before the kill so that the Exited handler shows "Stopped" and skips
        // every restart branch.
        userStopped = true;
        if (modelLoading) { modelLoading = false; ProgressDone("Stopped", Th.Muted, true); }
        // Waits up to 5 s for the exit. Errors from an already-dead process are ignored.
        try { if (proc != null && !proc.HasExited) { proc.Kill(); proc.WaitForExit(5000); } } catch { }
        bStart.Enabled = true; bStop.Enabled = false;
        Status("Stopped.");
    }

    private void RestartModel(string why, int delayMs = 3000) {
        if (kConsole.Checked) { Status("Restart it yourself: it runs in its own console window.", Th.Warn); return; }
        Log("[restart: " + why + "]"); PoolLog("Model restart: " + why);
        // The flag stops the Exited handler from the kill below from starting a second restart of
        // its own.
        restarting = true;
        try { if (proc != null && !proc.HasExited) { proc.Kill(); proc.WaitForExit(5000); } } catch { }
        System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
        // The delay is at least 500 ms, so a delay of 100 becomes 500 and 5000 stays 5 s. A Forms
        // timer ticks on the UI thread.
        tm.Interval = Math.Max(500, delayMs);
        tm.Tick += delegate {
            tm.Stop(); tm.Dispose();
            restarting = false;
            // A Stop pressed during the wait cancels the restart. The restart then starts with
            // auto=true, which skips the dialogs and keeps the log.
            if (!userStopped) StartServer(true);
        };
        tm.Start();
    }


    private void ApplyTheme() {
        BackColor = Th.Bg;
        nav.BackColor = Th.Bg;
        bTheme.Text = Th.Dark ? "Light mode" : "Dark mode";
        ApplyTheme(this);
        for (int i = 0; i < navButtons.Count; i++) {
            navButtons[i].BackColor = Th.Bg;
            // The button for the current page is drawn in full text colour and the others muted.
            navButtons[i].ForeColor = i == page ? Th.Text : Th.Muted;
            navButtons[i].FlatAppearance.MouseOverBackColor = Th.Hover;
        }
        if (lStatus.Tag is string && (string)lStatus.Tag == "accent") lStatus.ForeColor = Th.Accent;
        lFootPro.LinkColor = Th.Brand2; lFootPro.ActiveLinkColor = Th.Brand1; lFootPro.BackColor = Th.Card;
        if (sCtx != null) sCtx.Fill = Th.Brand2;
        nav.Invalidate(); Invalidate(true);
    }

    /// <summary>
    /// Recolours every child by its type and its string Tag ("card", "muted", "accent", "fixed",
    /// "log", "chip", "primary", "ready"). It recurses into child controls, so nested panels are
    /// covered.
    /// </summary>
    private void ApplyTheme(Control root) {
        foreach (Control c in root.Controls) {
            string tag = c.Tag as string;
            // The header, the theme button, the chip, the upgrade controls and anything tagged
            // "ready" keep the colours they already have.
            if (c == header || c == bTheme || c == chip || c == bGoPro || c == lFootPro || (tag == "ready")) continue;
            if (c is CardPanel) c.BackColor = Th.Card;
            else if (c is Lane) c.BackColor = Th.Bg;
            else if (c is Panel) c.BackColor = (tag == "card") ? Th.Card : (root is CardPanel ? Th.Card : Th.Bg);
            else if (c is Label) {
                // A label takes the card colour when its parent is a card, a lane or a panel
                // tagged "card". Otherwise it takes the page background.
                c.BackColor = (root is CardPanel || root is Lane || (root.Tag as string) == "card") ? Th.Card : Th.Bg;
                if (tag != "fixed") c.ForeColor = tag == "muted" ? Th.Muted : (tag == "accent" ? Th.Accent : Th.Text);
            } else if (c is TextBox) {
                if (tag == "log") continue;
                c.BackColor = ((TextBox)c).ReadOnly ? (root is CardPanel ? Th.Card : Th.Bg) : Th.Input;
                c.ForeColor = Th.Text;
                if (c == tCmd) c.BackColor = Th.Input;
            } else if (c is NumericUpDown || c is ComboBox) { c.BackColor = Th.Input; c.ForeColor = Th.Text; }
            else if (c is RadioButton && tag == "chip") StyleChip((RadioButton)c);
            else if (c is CheckBox || c is RadioButton) { c.ForeColor = Th.Text; c.BackColor = root is CardPanel ? Th.Card : Th.Bg; }
            else if (c is Button) {
                // A button gets the accent style only if it is tagged "primary" and enabled. A
                // disabled primary button looks like a normal one.
                Button b = (Button)c; bool primary = tag == "primary" && b.Enabled;
                b.BackColor = primary ? Th.Accent : Th.Input;
                b.ForeColor = primary ? Color.White : (b.Enabled ? Th.Text : Th.Muted);
                b.FlatAppearance.BorderColor = primary ? Th.Accent : Th.Border;
                b.FlatAppearance.MouseOverBackColor = primary ? Th.Mix(Th.Accent, Color.White, 0.15) : Th.Hover;
            } else if (c is DataGridView) {
                DataGridView g = (DataGridView)c;
                g.BackgroundColor = Th.Card; g.GridColor = Th.Border;
                g.DefaultCellStyle.BackColor = Th.Card; g.DefaultCellStyle.ForeColor = Th.Text;
                g.DefaultCellStyle.SelectionBackColor = Th.Mix(Th.Card, Th.Accent, 0.3); g.DefaultCellStyle.SelectionForeColor = Th.Text;
                g.ColumnHeadersDefaultCellStyle.BackColor = Th.Bg; g.ColumnHeadersDefaultCellStyle.ForeColor = Th.Muted;
                g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Th.Bg;
            }
            // This runs after the type chain above, so for a Slider this background is the last
            // one set.
            if (c is Slider) c.BackColor = root is CardPanel || root is Lane ? Th.Card : Th.Bg;
            // The inner parts of NumericUpDown and DataGridView are skipped because those controls
            // were already styled as a whole.
            if (c.HasChildren && !(c is NumericUpDown) && !(c is DataGridView)) ApplyTheme(c);
            c.Invalidate();
        }
        if (root is Panel && (root.Tag as string) == "page") root.BackColor = Th.Bg;
    }


    /// <summary>
    /// Collects the persistent controls by reflection over private instance fields. The field name
    /// becomes the ini key, so renaming a field loses its saved value.
    /// </summary>
    private Dictionary<string, Control> Named() {
        Dictionary<string, Control> m = new Dictionary<string, Control>();
        foreach (System.Reflection.FieldInfo f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)) {
            // The match is on the exact declared type, so a field declared as a subclass of these
            // types is not included.
            if (!(f.FieldType == typeof(TextBox) || f.FieldType == typeof(NumericUpDown) || f.FieldType == typeof(ComboBox) || f.FieldType == typeof(CheckBox) || f.FieldType == typeof(RadioButton))) continue;
            // These controls are left out of the generic save. The pool key is stored separately
            // in protected form below.
            if (new string[] { "tCmd", "tLog", "tApiKey", "tHelp", "tPoolKey", "tAnswer", "tPoolLog", "tPrompt", "tAddIp", "cNicReq", "cNicXfer", "cSendRig", "kShowKey", "cDraftDev", "cOutWhere", "cMmprojDev" }.Contains(f.Name)) continue;
            Control c = f.GetValue(this) as Control;
            if (c != null) m[f.Name] = c;
        }   
        return m;
    }


    private void SaveCfg(string path) {
        try {
            StringBuilder sb = new StringBuilder();
            // A line starting with ';' is skipped by LoadCfg, so this header is never read back.
            sb.Append("; LabHerd 5.9\r\n");
            foreach (KeyValuePair<string, Control> kv in Named()) {
                Control c = kv.Value;
                // Newlines are stored as a literal \n so each value stays on one line. LoadCfg
                // turns them back in multi-line boxes only, so a path's "\new" stays as it is.
                // ComboBoxes are stored by index, and numbers in invariant culture.
                string v = c is TextBox ? ((TextBox)c).Text.Replace("\r\n", "\\n")
                         : c is ComboBox ? ((ComboBox)c).SelectedIndex.ToString()
                         : c is NumericUpDown ? ((NumericUpDown)c).Value.ToString(CultureInfo.InvariantCulture)
                         : c is RadioButton ? (((RadioButton)c).Checked ? "1" : "0")
                         : (((CheckBox)c).Checked ? "1" : "0");
                sb.Append(kv.Key).Append('=').Append(v).Append("\r\n");
            }
            sb.Append("theme=").Append(Th.Dark ? "dark" : "light").Append("\r\n");
            sb.Append("view=").Append(simpleView ? "simple" : "all").Append("\r\n");
            // Unlock and license data go only into the main settings.ini, never into settings
            // saved to other paths.
            if (IsMainCfg(path)) {
                if (licOwner) { string pt = ProtectUnlock(2, "owner"); if (pt != null) sb.Append("unlock=").Append(pt).Append("\r\n"); }
                if (licKey != string.Empty) {
                    string lic_val = Protect("LHL|" + licKey + "|" + licToken);
                    sb.Append("license=").Append(lic_val).Append("\r\n");
                }
                if (Lic.Server != "https://licensing.example/license/")
                    sb.Append("license_server=").Append(Lic.Server).Append("\r\n");
            }
            if (tPoolKey.Text != string.Empty)
                sb.Append("poolkey=").Append(Protect(tPoolKey.Text)).Append("\r\n");
            if (Nic(cNicReq) != null) sb.Append("nic_req=").Append(Nic(cNicReq).Ip).Append("\r\n");
            if (Nic(cNicXfer) != null) sb.Append("nic_xfer=").Append(Nic(cNicXfer).Ip).Append("\r\n");
            if (fwDone) sb.Append("fw_done=").Append(fwFor).Append("\r\n");
            if (mapHidden) sb.Append("map_hidden=1\r\n");
            if (sBw != null && sBw.Value > 0) sb.Append("bw_limit=").Append(sBw.Value).Append("\r\n");
            if (claimIp != string.Empty) sb.Append("claim=").Append(claimIp).Append('|').Append(claimName).Append("\r\n");
            // The rig fields are ip:port, role, lend-GPU, lend-RAM and name. Commas and semicolons
            // in the name become spaces because they are the separators.
            if (rigs.Count > 0)
                sb.Append("rigs=").Append(string.Join(";", rigs.Select(x => x.Ip + ":" + x.Port + "," + x.Role + "," + (x.LendGpu ? 1 : 0) + "," + (x.LendRam ? 1 : 0) + "," + x.Name.Replace(",", " ").Replace(";", " ")).ToArray())).Append("\r\n");
            sb.Append("ctx_tokens=").Append(CtxValue).Append("\r\n");
            sb.Append("devices=").Append(string.Join(",", Used().Select(g => g.Id).ToArray())).Append("\r\n");
            // The format is tablesAt; then 'c' (custom order) or 'a'; then one "core,exp" device
            // pair per plan row. ApplySavedPlan reads this back.
            if (Plan.Count > 0)
                sb.Append("plan=").Append(tablesAt).Append(customOrder ? ";c" : ";a").Append(';')
                  .Append(string.Join(";", Plan.Select(r => r.CoreAt + "," + r.ExpAt).ToArray())).Append("\r\n");
            // Written as UTF-8 without a BOM. Any exception skips the write and leaves the old
            // file in place.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        } catch { }
    }

    private void LoadCfg(string path) {
        if (!File.Exists(path)) return;
        // The flag is raised for the duration of the load and cleared at the end.
        loading = true;
        Dictionary<string, Control> map = Named();
        savedPlan = null;
        foreach (string line in File.ReadAllLines(path)) {
            // The line is split at the first '=' only, so values may contain '='.
            int i = line.IndexOf('=');
            if (i <= 0 || line.StartsWith(";")) continue;
            string k = line.Substring(0, i), val = line.Substring(i + 1);
            // Devices, plan, rigs and network-card values are only stored here as raw strings, to
            // be applied later.
            if (k == "devices") { savedDevs = val; continue; }
            if (k == "plan") { savedPlan = val; continue; }
            if (k == "theme") { Th.Set(val != "light"); continue; }
            if (k == "view") { simpleView = val != "all"; continue; }
            // These keys are ignored, so a hand-edited file cannot set them.
            if (k == "pro" || k == "tier" || k == "pro_tx") continue;
            if (k == "unlock") {
                if (IsMainCfg(path)) {
                    Tuple<int, string> ut = UnprotectUnlock(val);
                    if (ut != null && ut.Item2 == "owner") licOwner = true;
                }
                continue;
            }
            if (k == "license") {
                if (IsMainCfg(path)) {
                    string[] pt = Unprotect(val).Split('|');
                    if (pt.Length == 3 && pt[0] == "LHL") { licKey = pt[1]; licToken = pt[2]; }
                }
                continue;
            }
            if (k == "license_server") {
                if (Regex.IsMatch(val.Trim(), "^https?://")) Lic.Server = val.Trim();
                continue;
            }
            if (k == "poolkey") { tPoolKey.Text = Unprotect(val); continue; }
            if (k == "rigs") { savedRigs = val; continue; }
            // The firewall step counts as done only for the executable path it was recorded for,
            // compared case-insensitively.
            if (k == "fw_done") { fwFor = val; fwDone = string.Equals(val, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase); continue; }
            if (k == "map_hidden") { mapHidden = val == "1"; continue; }
            // The saved bandwidth step is clamped to the range of BwNames before it indexes the
            // table.
            if (k == "bw_limit") { int bi; if (int.TryParse(val, out bi) && sBw != null) { sBw.Value = Math.Max(0, Math.Min(BwNames.Length - 1, bi)); lBw.Text = BwNames[sBw.Value]; bwPending = true; } continue; }
            // A claim without '|' uses the IP as its name.
            if (k == "claim") { string[] p = val.Split('|'); claimIp = p[0]; claimName = p.Length > 1 ? p[1] : p[0]; continue; }
            if (k == "nic_req") { savedNicReq = val; continue; }
            if (k == "nic_xfer") { savedNicXfer = val; continue; }
            if (k == "ctx") continue;
            if (k == "ctx_tokens") {
                int ct;
                if (int.TryParse(val, out ct)) {
                    // Maps the saved token count to the last CtxSteps entry that is not larger. A
                    // value below every step gives -1, which is clamped to 0.
                    int at = Array.FindLastIndex(CtxSteps, cs => cs <= ct);
                    sCtx.Value = Math.Max(0, at);
                    ctxSaved = true;
                }
                continue;
            }
            Control c;
            if (!map.TryGetValue(k, out c)) continue;
            try {
                // "\n" is turned back into newlines only in multi-line boxes, which is the rule
                // described in SaveCfg's comment.
                if (c is TextBox) ((TextBox)c).Text = ((TextBox)c).Multiline ? val.Replace("\\n", "\r\n") : val;
                else if (c is ComboBox) { int sel = int.Parse(val); if (sel >= 0 && sel < ((ComboBox)c).Items.Count) ((ComboBox)c).SelectedIndex = sel; }
                else if (c is NumericUpDown) { NumericUpDown u = (NumericUpDown)c; u.Value = Math.Max(u.Minimum, Math.Min(u.Maximum, decimal.Parse(val, CultureInfo.InvariantCulture))); }
                else if (c is RadioButton) { if (val == "1") ((RadioButton)c).Checked = true; }
                else ((CheckBox)c).Checked = val == "1";
            } catch { }
        }
        lCtx.Text = CtxText();
        if (IsMainCfg(path)) LicEvaluate(true); loading = false;
    }

    private bool IsMainCfg(string path) {
        // Compares full paths case-insensitively. A malformed path counts as not the main file.
        try { return string.Equals(Path.GetFullPath(path), Path.GetFullPath(Path.Combine(CfgDir, "settings.ini")), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Wraps "HSL|t|tx" with Windows DPAPI for the current user, using UnlockSalt as entropy. It
    /// returns null on failure, and then SaveCfg writes no unlock line.
    /// </summary>
    private static string ProtectUnlock(int t, string tx) {
        try {
            return "dpapi:" + Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes("HSL|" + t + "|" + tx), UnlockSalt,
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
        } catch { return null; }
    }

    private static Tuple<int, string> UnprotectUnlock(string v) {
        try {
            if (!v.StartsWith("dpapi:")) return null;
            string raw = Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(v.Substring(6)), UnlockSalt,
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
            string[] f = raw.Split('|');
            // The unwrapped text is accepted only with exactly three fields, the "HSL" tag and a
            // level of 1 or 2. Anything else gives null.
            int tt; if (f.Length == 3 && f[0] == "HSL" && int.TryParse(f[1], out tt) && tt >= 1 && tt <= 2) return Tuple.Create(tt, f[2]);
        } catch { }
        return null;
    }

    // the pool key is a password: at rest it is wrapped to this Windows account
    private static string Protect(string s) {
        try {
            // DPAPI with CurrentUser scope can be unwrapped only by the same Windows account. If
            // the protect call fails, the value is stored with the "plain:" prefix instead.
            return "dpapi:" + Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(s), Encoding.UTF8.GetBytes("TelnoTecPool"),
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
        } catch { return "plain:" + s; }
    }
    /// <summary>
    /// Returns an empty string for an unknown prefix or when unwrapping fails, for example when the
    /// file is read under another Windows account.
    /// </summary>
    private static string Unprotect(string s) {
        try {
            if (s.StartsWith("dpapi:"))
                return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(s.Substring(6)), Encoding.UTF8.GetBytes("TelnoTecPool"),
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
            if (s.StartsWith("plain:")) return s.Substring(6);
        } catch { }
        return "";
    }

    /// <summary>
    /// Re-applies a plan saved by SaveCfg. It needs a loaded model and at least the two header
    /// fields plus one row.
    /// </summary>
    private void ApplySavedPlan(string p) {
        string[] parts = p.Split(';');
        if (model == null || parts.Length < 3) return;
        BuildPlanRows();
        // A row count that differs means the saved plan is for another layout, so it is dropped
        // and placement is recomputed.
        if (parts.Length - 2 != Plan.Count) { savedPlan = null; AutoPlace(); return; }
        int t;
        if (int.TryParse(parts[0], out t)) tablesAt = t;
        customOrder = parts[1] == "c";
        int maxDev = Used().Count - 1;
        for (int i = 0; i < Plan.Count; i++) {
            string[] x = parts[i + 2].Split(',');
            int c, f;
            if (x.Length == 2 && int.TryParse(x[0], out c) && int.TryParse(x[1], out f)) {
                // A device index beyond the devices now in use becomes -1. With two devices,
                // maxDev is 1, so "0,2" gives CoreAt 0 and ExpAt -1.
                Plan[i].CoreAt = c > maxDev ? -1 : c;
                Plan[i].ExpAt = f > maxDev ? -1 : f;
            }
        }
        // The plan is cleared once applied so that later rebuilds do not apply it again.
        savedPlan = null;
    }



    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main() {
        // Visual styles must be enabled before any control is created, so this call comes before
        // the form is constructed.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
