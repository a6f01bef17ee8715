/*
 * Builds the pool setup checklist and carries out the actions it points to: LAN-only firewall
 * rules through an elevated script, a QoS send limit to helpers, removing rigs, claiming free
 * helpers, and calling or testing a rig. PoolSteps builds an ordered list of PStep items from
 * current form state (role, key, firewall flags, rigs, gpus, Plan, proc). UpdatePoolSteps draws
 * that list into the step labels and ties the single action button to the first unfinished step.
 * Slow work runs in Task.Factory tasks and comes back to the UI thread through BeginInvoke before
 * it touches controls. The fwDone, fwBlocked and fwFor fields written by FirewallRules feed the
 * firewall step in PoolSteps.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.Cryptography;

internal partial class MainForm
{
    // LAN-only inbound rules for the pool ports; also clears old rule names and any
    // block rule Windows made when its firewall pop-up was closed
    private void FirewallRules()
    {
        // Takes the first of the two rpc server file names that exists in the tLlama folder; null
        // when neither exists, and then the program-specific delete and allow rule for it are
        // skipped.
        string rpcBin = new[] { "ggml-rpc-server.exe", "rpc-server.exe" }
            .Select(f => Path.Combine(tLlama.Text, f)).FirstOrDefault(File.Exists);
        // Suffix for every add rule: remote addresses are limited to Lan and the rule applies on
        // all profiles. Lan must be a compile-time constant for this const to build.
        const string lan = " remoteip=" + Lan + " profile=any";
        // The deletes come first so rules under the older names are cleared; ">nul 2>&1" hides the
        // error netsh prints when no such rule exists.
        List<string> lines = new List<string>
        {
            "netsh advfirewall firewall delete rule name=\"HoneyShrunk pool\" >nul 2>&1",
            "netsh advfirewall firewall delete rule name=\"Shrinkray pool\" >nul 2>&1",
            "netsh advfirewall firewall delete rule name=\"LabHerd pool\" >nul 2>&1"
        };
        // Deletes every inbound rule tied to the rpc binary or this exe, including a block rule
        // Windows may have added. These deletes must run before the adds below, or the
        // program-scoped allow rules would be removed again.
        foreach (string p in new[] { rpcBin, Application.ExecutablePath }.Where(x => x != null))
            lines.Add("netsh advfirewall firewall delete rule name=all dir=in program=\"" + p + "\" >nul 2>&1");
        // Port-only rules without program= apply to any process on those ports; the program-scoped
        // copies below cover the exe and the rpc binary themselves.
        lines.Add("netsh advfirewall firewall add rule name=\"LabHerd pool\" dir=in action=allow protocol=TCP localport=" + 47900 + "," + 8090 + lan);
        lines.Add("netsh advfirewall firewall add rule name=\"LabHerd pool\" dir=in action=allow protocol=UDP localport=" + 47901 + lan);
        lines.Add("netsh advfirewall firewall add rule name=\"LabHerd pool\" dir=in action=allow protocol=TCP localport=" + 50052 + lan);
        lines.Add("netsh advfirewall firewall add rule name=\"LabHerd pool\" dir=in action=allow protocol=TCP localport=" + 47900 + "," + 8090 + lan + " program=\"" + Application.ExecutablePath + "\"");
        if (rpcBin != null)
            lines.Add("netsh advfirewall firewall add rule name=\"LabHerd pool\" dir=in action=allow protocol=TCP localport=" + 50052 + lan + " program=\"" + rpcBin + "\"");
        // Nothing is written or run unless the user confirms with OK.
        if (MessageBox.Show(this,
                "This lets rigs on YOUR home / office network (private addresses 10.x, 172.16-31.x, 192.168.x - the internet cannot) reach this rig's pool ports " + 47900 + ", " + 47901 + ", " + 50052 + " and " + 8090 + ".\r\n\r\n" +
                "It works whether Windows calls your network Private or Public, and it removes any BLOCK rule Windows made for ggml-rpc-server.exe or this app when a firewall pop-up was closed.\r\n\r\n" +
                "Windows will ask for administrator permission.",
                APP, MessageBoxButtons.OKCancel) != DialogResult.OK)
            return;
        try
        {
            // The script has a fixed name in the temp folder and is overwritten on each run.
            string script = Path.Combine(Path.GetTempPath(), "labherd_firewall.cmd");
            File.WriteAllText(script, "@echo off\r\n" + string.Join("\r\n", lines.ToArray()) + "\r\n");
            // UseShellExecute with Verb "runas" brings up the elevation prompt; if the user
            // declines, Process.Start throws and the catch below reports it.
            Process p = Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Waits at most 30 s; if the script is still running, reading ExitCode throws and the
            // catch below reports it.
            p.WaitForExit(30000);
            if (p.ExitCode == 0)
            {
                // Firewall state is recorded, and the rules reported added, only when the elevated
                // script exits with 0. fwFor keeps the exe path, so a copy run from another path is
                // asked again (see the fwOk test in PoolSteps).
                fwDone = true;
                fwBlocked = false;
                fwFor = Application.ExecutablePath;
                SaveCfg(Path.Combine(CfgDir, "settings.ini"));
                PoolLog("Firewall rules added (LAN only).");
                Status("Firewall rules added: pool ports open to your local network only.", Th.Good);
            }
            else Status("Firewall rules not added: the script ended with code " + p.ExitCode + ".", Th.Warn);
        }
        catch (Exception ex)
        {
            // Reached on a declined elevation prompt, a failed script write, or a script that
            // outlives the wait.
            Status("Firewall rules not added: " + ex.Message, Th.Warn);
        }
    }

    /// <summary>
    /// Hashes the running exe with PoolNet.FileSha256 off the UI thread, then on the UI thread
    /// stores it in appSha, shows it in lAppSha when that label exists, calls UpdateSnap and passes
    /// it to agent. A hash failure gives an empty string, not an exception.
    /// </summary>
    private void ComputeAppSha()
    {
        Task.Factory.StartNew(() =>
        {
            try { return PoolNet.FileSha256(Application.ExecutablePath, null); }
            catch { return ""; }
        }).ContinueWith(t => BeginInvoke(new Action(() =>
        {
            // Reading t.Result cannot throw here because the task body catches every exception.
            appSha = t.Result;
            if (lAppSha != null) lAppSha.Text = "This app's SHA-256:\r\n" + appSha;
            UpdateSnap();
            if (agent != null) agent.AppSha = appSha;
        })));
    }

    // short fingerprint of the pool key, so rigs can compare keys without showing them
    private string KeyId()
    {
        // The key is normalised first; a missing tPoolKey counts as an empty key.
        string key = PoolNet.Normal(tPoolKey == null ? "" : tPoolKey.Text);
        // A normalised key under 20 characters counts as unset: the empty ID leaves the key step
        // in PoolSteps undone.
        if (key.Length < 20) return "";
        // SHA-256 over a fixed prefix plus the key, keeping the first 3 bytes as 6 uppercase hex
        // digits: bytes 1A 2B 3C give "1A2B3C". Equal normalised keys give equal IDs on every rig.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("HoneyPoolKeyId|" + key)), 0, 3).Replace("-", "");
    }

    /// <summary>
    /// The order of the Add calls is the display order, and UpdatePoolSteps treats the first step
    /// with Done false as current. Three early returns cut the list short: an unlicensed rig that
    /// is not a helper and has a role, no role chosen, and helper mode.
    /// </summary>
    private List<PStep> PoolSteps()
    {
        List<PStep> steps = new List<PStep>();
        // Only the license step is returned; its Done stays false, so it is the current step.
        if (tier < 2 && !IsHelper && !rOff.Checked)
        {
            steps.Add(new PStep
            {
                Text = "Get a LabHerd license to run the MASTER (HELPER mode is free)",
                Button = "Get a license",
                Do = ShowLicense,
                Hint = "The MASTER runs the model; it needs a license. Every other rig can be a HELPER for free."
            });
            return steps;
        }
        string keyId = KeyId();
        // The New key action overwrites tPoolKey and ticks kShowKey so the new key is visible for
        // copying.
        steps.Add(new PStep
        {
            Done = keyId != "",
            Text = keyId != "" ? "Pool key set.  Key ID " + keyId + "  - it must show the same ID on every rig" : "Make a pool key, then put the SAME key on every rig",
            Button = "New key",
            Do = () => { tPoolKey.Text = PoolNet.NewKey(); kShowKey.Checked = true; },
            Hint = "On the first rig press New key and Copy. Paste it on every other rig. If the Key IDs match, the keys match."
        });
        // With no role picked, the list ends at the key step and a role step whose action only
        // selects master.
        if (rOff.Checked)
        {
            steps.Add(new PStep
            {
                Text = "Choose this rig's job: MASTER runs the model, HELPER lends its GPUs / RAM",
                Button = "Make this the MASTER",
                Do = () => { rMaster.Checked = true; },
                Hint = "Make the rig with the most GPU memory the MASTER. On every other rig choose HELPER (slave)."
            });
            return steps;
        }
        if (IsHelper)
        {
            // Same two-name lookup as in FirewallRules.
            string rpcBin = new[] { "ggml-rpc-server.exe", "rpc-server.exe" }
                .Select(f => Path.Combine(tLlama.Text, f)).FirstOrDefault(File.Exists);
            bool rocm = Rocm.Needed(tLlama.Text);
            // Ready needs Server and an rpc binary in the folder, plus a RocmBin result when
            // Rocm.Needed says so.
            bool ready = File.Exists(Server) && rpcBin != null && (!rocm || RocmBin() != null);
            bool lending;
            // rpcProc and its HasExited are read together under lock(this).
            lock (this) lending = rpcProc != null && !rpcProc.HasExited;
            // Done is true and there is no Do, so this step is never current.
            steps.Add(new PStep
            {
                Done = true,
                Text = "This rig is a HELPER (slave): the master decides what it holds"
            });
            steps.Add(new PStep
            {
                Done = ready,
                Text = ready ? "llama.cpp" + (rocm ? " + ROCm" : "") + " ready to lend this rig's GPUs" : "Set the llama.cpp folder (with ggml-rpc-server.exe)" + (rocm ? " and the ROCm folder" : "") + " on Setup",
                Button = "Open Setup",
                Do = () => ShowPage(0),
                Hint = "Helpers run llama.cpp's own rpc server on their GPUs. AMD cards need the ROCm (TheRock) folder."
            });
            // && binds tighter than ||: fwOk holds when not blocked and either the rules were
            // added for this exact exe path (case-insensitive) or a master has claimed this rig.
            // Rules added for C:\a\app.exe while running C:\b\app.exe, with no claim, give false.
            bool fwOk = !fwBlocked && (fwDone && string.Equals(fwFor, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) || claimIp != "");
            steps.Add(new PStep
            {
                Done = fwOk,
                Text = fwBlocked ? "Windows Firewall is BLOCKING this app: press Allow in firewall" : fwOk ? "Pool allowed through Windows Firewall" : "Allow the pool through Windows Firewall - needed once for every new copy / version of the app",
                Button = "Allow in firewall",
                Do = FirewallRules,
                Hint = "Opens ports " + 47900 + ", " + 47901 + " and " + 50052 + " to private (home / office) networks only, and removes the block rule Windows makes when its pop-up is closed."
            });
            // These last two helper steps have no Do, so when either is current UpdatePoolSteps
            // disables the button.
            steps.Add(new PStep
            {
                Done = claimIp != "",
                Text = claimIp != "" ? "Claimed by MASTER " + claimName + " (" + claimIp + ")" : "Wait: on the MASTER press Find rigs and set this rig's Role to Helper",
                Button = "Waiting for the master",
                Hint = "Nothing more to do here. Everything else is controlled from the MASTER."
            });
            // rpcDevices is shown with "CPU" replaced by "RAM".
            steps.Add(new PStep
            {
                Done = lending,
                Text = lending ? "Lending " + rpcDevices.Replace("CPU", "RAM") + " to the master" : "Wait: the MASTER ticks what this rig lends and presses Connect / apply",
                Button = "Waiting for the master",
                Hint = "Release from master (left) frees this rig any time."
            });
            return steps;
        }
        steps.Add(new PStep
        {
            Done = true,
            Text = "This rig is the MASTER: it runs the model and controls the helpers"
        });
        // Only Trusted rigs count. mine counts Role 1; free counts helper-mode rigs with Role 0
        // whose Master is empty or already this rig's name, the same filter TakeFreeHelpers uses.
        int listed = rigs.Count(x => x.Trusted);
        int mine = rigs.Count(x => x.Trusted && x.Role == 1);
        int free = rigs.Count(x => x.Trusted && x.Role == 0 && x.Mode == "helper" && (x.Master == "" || x.Master == rigNameCache));
        steps.Add(new PStep
        {
            Done = listed > 0,
            Text = listed > 0 ? listed + " rig(s) in your pool list below" : "Find your helper rigs (or type an IP and press Add by IP)",
            Button = "Find rigs",
            Do = FindRigs,
            Hint = "A helper shows up when it has the same pool key, is set to HELPER and is allowed in its firewall."
        });
        // With free at 0, Do is null and the button is disabled; new Action gives both branches of
        // the conditional a delegate type, which a bare method group would not.
        steps.Add(new PStep
        {
            Done = mine > 0,
            Text = mine > 0 ? mine + " helper(s) belong to this master" : "Set the Role of each rig that should help to \"Helper\" (list below)",
            Button = free > 0 ? "Make " + free + " rig(s) my helpers" : "Set Role in the list",
            Do = free > 0 ? new Action(TakeFreeHelpers) : null,
            Hint = free > 0 ? free + " rig(s) are waiting as free helpers." : "No free HELPER rig yet. On each helper choose This rig is: HELPER, then press Refresh here."
        });
        // Remote devices with Use set; the text sums their TotalGB rounded to whole GB, so 11.6
        // and 7.8 give "19".
        int remote = gpus.Count(g => g.Use && g.Remote);
        // The text is chosen in order: devices connected, rpcUnreachable, a Role 1 rig with empty
        // Rpc whose Status starts with "this rig cannot", then the default instruction.
        steps.Add(new PStep
        {
            Done = remote > 0,
            Text = remote > 0 ? remote + " helper device(s) connected: " + gpus.Where(g => g.Use && g.Remote).Sum(g => g.TotalGB).ToString("0") + " GB more for the model"
                : rpcUnreachable ? "The helper port is open, but llama.cpp here could not use the helpers (see Activity)"
                : rigs.Any(x => x.Role == 1 && x.Rpc == "" && x.Status.StartsWith("this rig cannot")) ? "A helper's port " + 50052 + " is blocked: press Allow in firewall on that helper"
                : "Tick Lend GPUs / Lend RAM for each helper, then Connect / apply",
            Button = "Connect / apply",
            Do = ConnectHelpers,
            Hint = rpcUnreachable ? RpcAdvice() : "Each lent GPU and each helper's RAM becomes its own lane on Place it. Problems are explained in the rig's Status column and in Activity."
        });
        // A layer counts as on a helper when IsHelperLoc holds for its CoreAt.
        int onHelpers = Plan.Count(x => IsHelperLoc(x.CoreAt));
        steps.Add(new PStep
        {
            Done = onHelpers > 0,
            Text = model == null ? "Pick your model on Setup" : onHelpers > 0 ? onHelpers + " of " + Plan.Count + " layers are on helper rigs" : "Put part of the model on the helpers (it fits here, so Auto place left them empty)",
            Button = model == null ? "Open Setup" : onHelpers > 0 ? "Where it all goes" : "Spread over the pool",
            Do = () =>
            {
                // No model opens page 0; layers already on helpers opens ShowWhere; otherwise
                // rPoolSpread is checked before AutoPlace so the placement spreads over the pool,
                // then page 1 opens.
                if (model == null) ShowPage(0);
                else if (Plan.Any(x => IsHelperLoc(x.CoreAt))) ShowWhere();
                else
                {
                    rPoolSpread.Checked = true;
                    AutoPlace();
                    ShowPage(1);
                }
            },
            Hint = "Spread puts whole layers on every GPU in the pool. Or drag a helper's slider on Place it. 'Where it all goes' lists every part."
        });
        // Done needs a live proc and modelLoading false, so the step stays current while the model
        // loads.
        bool running = proc != null && !proc.HasExited;
        steps.Add(new PStep
        {
            Done = running && !modelLoading,
            Text = running ? (modelLoading ? "Loading the model over the pool (see the load bar)" : "The model is running across the pool") : "Start the model",
            Button = "Start the model",
            Do = () => { ShowPage(3); StartServer(); },
            Hint = "The load bar shows the percent and the time left. Helpers get their layers over the network the first time."
        });
        return steps;
    }

    /// <summary>
    /// Returns at once while bStep is null. Labels past the step count are blanked; steps past
    /// lSteps.Count are not shown.
    /// </summary>
    private void UpdatePoolSteps()
    {
        if (bStep == null) return;
        List<PStep> steps = PoolSteps();
        // next is null when every step is Done.
        PStep next = steps.FirstOrDefault(x => !x.Done);
        for (int i = 0; i < lSteps.Count; i++)
        {
            Label l = lSteps[i];
            if (i >= steps.Count)
            {
                l.Text = "";
            }
            else
            {
                PStep s = steps[i];
                // Reference comparison marks the exact current step object, even if another step
                // has the same text.
                bool cur = ReferenceEquals(s, next);
                // Numbering starts at 1: a current third step reads "→   3.  " and then its text.
                l.Text = (s.Done ? "✓   " : cur ? "→   " : "•   ") + (i + 1) + ".  " + s.Text;
                l.ForeColor = s.Done ? Th.Good : cur ? Th.Accent : Th.Muted;
                // Each label owns its font, so the one it replaces is disposed.
                Font was = l.Font;
                l.Font = new Font("Segoe UI", 9.75f, cur ? FontStyle.Bold : FontStyle.Regular);
                was.Dispose();
            }
        }
        if (next == null)
        {
            bStep.Text = "All set";
            bStep.Enabled = false;
            lStepHint.Text = "Everything is running. Change roles, lending or the layout any time.";
        }
        else
        {
            bStep.Text = next.Button;
            // A step without Do still shows its Button text, with the button disabled.
            bStep.Enabled = next.Do != null;
            lStepHint.Text = next.Hint;
        }
    }

    /// <summary>
    /// Gives Role 1 to every free helper and calls RoleChanged with the previous role 0. ToList
    /// collects the matches before the loop changes any Role.
    /// </summary>
    private void TakeFreeHelpers()
    {
        foreach (PoolRig r in rigs.Where(x => x.Trusted && x.Role == 0 && x.Mode == "helper" && (x.Master == "" || x.Master == rigNameCache)).ToList())
        {
            r.Role = 1;
            RoleChanged(r, 0);
        }
    }

    private void RemoveRigs()
    {
        // Selected grid rows are mapped to rigs by row index; indexes outside rigs are dropped.
        List<PoolRig> sel = gRigs.SelectedRows.Cast<DataGridViewRow>()
            .Select(x => x.Index).Where(i => i >= 0 && i < rigs.Count).Select(i => rigs[i]).ToList();
        // With no whole row selected, the current cell's row is used.
        if (sel.Count == 0 && gRigs.CurrentCell != null && gRigs.CurrentCell.RowIndex < rigs.Count)
            sel.Add(rigs[gRigs.CurrentCell.RowIndex]);
        if (sel.Count == 0)
        {
            Status("Click a rig in the list first, then Remove selected.", null);
            return;
        }
        // The key is read on the UI thread before the background release tasks use it.
        string key = tPoolKey.Text;
        bool hadRpc = sel.Any(x => x.Rpc != "");
        foreach (PoolRig r in sel)
        {
            rigs.Remove(r);
            // Role 1 rigs get a "release" call in the background with an 8 s timeout; any
            // exception from it is swallowed, and the rig is already off the list.
            if (r.Role == 1)
            {
                Task.Factory.StartNew(() =>
                {
                    try { CallRig(r, key, "release", Who(), 8000); } catch { }
                });
            }
        }
        // rpcEndpoints is rebuilt from the remaining Role 1 rigs that have an Rpc address.
        rpcEndpoints = rigs.Where(x => x.Rpc != "" && x.Role == 1).Select(x => x.Rpc).ToList();
        FillRigs();
        // Devices are rescanned only when a removed rig had an Rpc address.
        if (hadRpc) FindGpus(true);
        Status("Removed " + string.Join(", ", sel.Select(x => x.Name).ToArray()) + " from the list" + (sel.Any(x => x.Role == 1) ? " (released as helper)." : "."), Th.Good);
        PoolLog("Removed from the list: " + string.Join(", ", sel.Select(x => x.Name + " " + x.Ip).ToArray()));
    }

    // Windows QoS throttle on traffic to the helpers' rpc port (lasts until restart)
    private void ApplyBandwidth()
    {
        // v indexes BwBits and BwNames; 0 means no limit, so only the removals run.
        int v = sBw.Value;
        // The three removals run first so at most one policy remains; SilentlyContinue keeps a
        // missing policy from failing the command.
        string cmd = "Remove-NetQosPolicy -Name 'HoneyShrunk helpers' -PolicyStore ActiveStore -Confirm:$false -ErrorAction SilentlyContinue; " +
                     "Remove-NetQosPolicy -Name 'Shrinkray helpers' -PolicyStore ActiveStore -Confirm:$false -ErrorAction SilentlyContinue; " +
                     "Remove-NetQosPolicy -Name 'LabHerd helpers' -PolicyStore ActiveStore -Confirm:$false -ErrorAction SilentlyContinue; " +
                     (v > 0 ? "New-NetQosPolicy -Name 'LabHerd helpers' -IPDstPortMatchCondition " + 50052 + " -ThrottleRateActionBitsPerSecond " + BwBits[v] + " -PolicyStore ActiveStore | Out-Null" : "");
        if (MessageBox.Show(this,
                v > 0 ? "Limit what this rig sends to helpers (port " + 50052 + ") to " + BwNames[v] + "?\r\n\r\nWindows will ask for administrator permission. The limit lasts until Windows restarts."
                      : "Remove the speed limit to helpers?\r\n\r\nWindows will ask for administrator permission.",
                APP, MessageBoxButtons.OKCancel) != DialogResult.OK)
            return;
        // The button stays disabled until the continuation enables it again, which blocks a second
        // run meanwhile.
        bBw.Enabled = false;
        bBw.Text = "Applying...";
        Task.Factory.StartNew(() =>
        {
            // cmd is wrapped in double quotes, so it uses only single quotes inside.
            Process p = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + cmd + "\"")
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            p.WaitForExit(60000);
            // -1 means PowerShell was still running after 60 s and counts as a failure below.
            return p.HasExited ? p.ExitCode : -1;
        }).ContinueWith(t => BeginInvoke(new Action(() =>
        {
            bBw.Enabled = true;
            // t.Exception is set when Process.Start threw, for example on a declined prompt;
            // t.Result is read only when it is null.
            bool ok = t.Exception == null && t.Result == 0;
            if (ok)
            {
                // bwActive records the level only after a successful run.
                bwActive = v;
                bwPending = false;
                bBw.Text = "Applied";
                PoolLog(v > 0 ? "Speed limit to helpers: " + BwNames[v] + " (until Windows restarts)." : "Speed limit to helpers removed.");
                Status(v > 0 ? "Helpers now get at most " + BwNames[v] + " from this rig." : "No speed limit to helpers.", Th.Good);
            }
            else
            {
                bBw.Text = "Apply limit";
                Status("The speed limit was not set" + (t.Exception != null ? ": " + t.Exception.InnerException.Message : " (Windows said no, or QoS is not available on this PC)."), Th.Warn);
            }
        })));
    }

    // a rig that stopped answering may have a new address: look it up by name and retry once
    private string CallRig(PoolRig r, string key, string cmd, object args, int ms)
    {
        // Only errors whose message starts with "No answer" lead to a search by name; any other
        // error propagates unchanged.
        try
        {
            return PoolClient.Call(r.Ip, r.Port, key, cmd, args, ms);
        }
        catch (Exception ex)
        {
            if (!ex.Message.StartsWith("No answer")) throw;
            try
            {
                // A 1.5 s broadcast search on port 47901 for a Trusted rig with the same Name at a
                // different Ip or Port.
                RigFound moved = PoolClient.Discover(key, 1500, PoolNet.Broadcasts(), 47901)
                    .FirstOrDefault(x => x.Trusted && x.Name == r.Name && (x.Ip != r.Ip || x.Port != r.Port));
                if (moved != null)
                {
                    PoolLog(r.Name + " has a new address: " + r.Ip + " -> " + moved.Ip + ". Using the new one.");
                    // The PoolRig object is updated in place, so every holder of r sees the new
                    // address.
                    r.Ip = moved.Ip;
                    r.Port = moved.Port;
                    try
                    {
                        // FillRigs and SaveCfg run on the UI thread; an exception from BeginInvoke
                        // itself is ignored.
                        BeginInvoke(new Action(() =>
                        {
                            FillRigs();
                            SaveCfg(Path.Combine(CfgDir, "settings.ini"));
                        }));
                    }
                    catch { }
                    // One retry at the new address; another "No answer" falls into the catch below
                    // and ends in the message.
                    return PoolClient.Call(r.Ip, r.Port, key, cmd, args, ms);
                }
            }
            catch (Exception ex2)
            {
                if (!ex2.Message.StartsWith("No answer")) throw;
            }
            string msg = "No answer from " + r.Name + " (" + r.Ip + ":" + r.Port + "). On " + r.Name +
                         ": the app is open and set to HELPER, the pool key is the same, and press 'Allow in firewall' there - again after every update, because Windows treats each new copy of the app as a new program. Both rigs need version 5.9 or newer.";
            // noAnswerAt serves as the lock and as a per-name time map: the message is logged and
            // kept in lastNoAnswer at most once per 60 s per rig, but thrown every time. Failures
            // 30 s apart log once; one 65 s after the logged one logs again.
            lock (noAnswerAt)
            {
                DateTime last;
                if (!noAnswerAt.TryGetValue(r.Name, out last) || (DateTime.Now - last).TotalSeconds > 60)
                {
                    noAnswerAt[r.Name] = DateTime.Now;
                    lastNoAnswer = msg;
                    PoolLog(msg);
                }
            }
            throw new Exception(msg);
        }
    }

    /// <summary>
    /// Runs in the background a TCP connect to the pool port, a search on 47901 aimed only at the
    /// rig's IP, a status call when the port is open, and a build comparison, then adds a verdict
    /// and shows it all on the UI thread.
    /// </summary>
    private void TestRig(PoolRig r)
    {
        string key = tPoolKey.Text;
        Progress("Testing " + r.Name, -1);
        Task.Factory.StartNew(() =>
        {
            List<string> lines = new List<string>();
            bool open = PoolNet.CanConnect(r.Ip, r.Port, 3000);
            lines.Add((open ? "OK   " : "FAIL ") + "pool port " + r.Port + " on " + r.Ip + (open ? " is open" : " does not answer"));
            RigFound found = PoolClient.Discover(key, 1500, new[] { IPAddress.Parse(r.Ip) }, 47901).FirstOrDefault();
            lines.Add((found != null ? "OK   " : "FAIL ") + "finding it (port " + 47901 + ")" +
                      (found != null ? ": it answers as " + found.Name + (found.Trusted ? ", same pool key" : ", but with a DIFFERENT pool key") : ": no reply"));
            if (open)
            {
                try
                {
                    Dictionary<string, object> st = PoolNet.Parse(PoolClient.Call(r.Ip, r.Port, key, "status", null, 8000));
                    // r.Llama takes the build from the status reply when positive, so the
                    // comparison below uses the fresh value.
                    if (PoolNet.L(st, "llama") > 0) r.Llama = (int)PoolNet.L(st, "llama");
                    lines.Add("OK   the app answers: " + PoolNet.S(st, "name") + ", mode " + PoolNet.S(st, "mode") + ", version " + PoolNet.S(st, "version"));
                }
                catch (Exception ex)
                {
                    lines.Add("FAIL the app did not answer properly: " + ex.Message);
                }
            }
            if (r.Llama > 0 && llamaBuild > 0)
                lines.Add((r.Llama == llamaBuild ? "OK   " : "WARN ") + "llama.cpp build: b" + r.Llama + " there, b" + llamaBuild + " here" +
                          (r.Llama == llamaBuild ? "" : " - use the same build on every rig"));
            // The first matching case wins: port closed but the search answered gives the blocked
            // or old-version verdict; port open, search answered with another key gives the key
            // verdict.
            string verdict = open && found != null && found.Trusted ? "Everything answers."
                : !open && found != null ? "The app runs there (it answered the search), but its pool port is blocked or it is an old version: on " + r.Name + " update to 5.9 and press 'Allow in firewall'."
                : !open ? "Nothing answers. On " + r.Name + ": is the app open and set to HELPER? Press 'Allow in firewall' there. Is " + r.Ip + " still its address (try Find rigs)?"
                : found != null && !found.Trusted ? "Different pool key: copy the same key to " + r.Name + " (compare the Key ID on both)."
                : "The pool port is open; searching does not reach it (fine when you add it by IP).";
            return string.Join("\r\n", lines.ToArray()) + "\r\n\r\n" + verdict;
        }).ContinueWith(t => BeginInvoke(new Action(() =>
        {
            // An exception in the task body shows its inner message in place of the report.
            string text = t.Exception != null ? t.Exception.InnerException.Message : t.Result;
            // Good only when the text starts with "OK" and has no "FAIL"; a WARN line alone still
            // counts as good.
            ProgressDone("Test done: " + r.Name, text.StartsWith("OK") && !text.Contains("FAIL") ? Th.Good : Th.Warn, false);
            PoolLog("Test " + r.Name + ":\r\n" + text);
            MessageBox.Show(this, text, APP + " - test " + r.Name);
        })));
    }
}
