/*
 * Tests that drive the main window through jobs that run netsh, cmd.exe and powershell, with
 * Kit.WinToolsDir put first on PATH so those names resolve there. WithTools points NETSH_STORE and
 * QOS_STORE at fresh files in a temp folder, and each test checks what the tools wrote by reading
 * those plain text files. Helper opens the window in HELPER mode on page 4 with a pool key, and
 * CloseHelper goes back to Not in a pool before closing. Results arrive on the window's own
 * schedule, so most checks poll with Kit.Until. PATH and the store variables are process-wide,
 * which the assembly's disabled test parallelization keeps from clashing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The jobs that call Windows' own programs (firewall, console window, speed limit), run with the
/// cmd.exe, netsh and powershell stand-ins of stubs/windows on PATH, each test with its own stores.
/// </summary>
public class WindowsToolTests
{
    /// <summary>
    /// Given to Kit.Start as the whole settings.ini text, so the window starts with this pool key.
    /// </summary>
    const string PoolKey = "poolkey=plain:abcdefghijklmnopqrstuvwx\r\n";

    /// <summary>Puts the stand-ins first on PATH and gives netsh and powershell fresh store files.</summary>
    static void WithTools(Action<string, string> body)
    {
        string path = Environment.GetEnvironmentVariable("PATH"), dir = Kit.TempDir("wintools");
        string fw = Path.Combine(dir, "netsh-rules"), qos = Path.Combine(dir, "qos-policies");
        // The ':' separator and the prepend mean these tools are found before any others of the
        // same name.
        Environment.SetEnvironmentVariable("PATH", Kit.WinToolsDir + ":" + path);
        Environment.SetEnvironmentVariable("NETSH_STORE", fw);
        Environment.SetEnvironmentVariable("QOS_STORE", qos);
        // The finally restores PATH and clears both stores even when an assertion fails, so later
        // tests do not inherit them.
        try { body(fw, qos); }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("NETSH_STORE", null);
            Environment.SetEnvironmentVariable("QOS_STORE", null);
        }
    }

    /// <summary>
    /// Runs netsh through PATH, so inside WithTools the rule lands in NETSH_STORE; the test fails
    /// if it has not exited with code 0 within 10 s.
    /// </summary>
    static void Netsh(string args)
    {
        using (var p = Process.Start(new ProcessStartInfo("netsh", args) { UseShellExecute = false }))
            Assert.True(p.WaitForExit(10000) && p.ExitCode == 0);
    }

    /// <summary>
    /// An inbound TCP block rule for the running executable, the same program path the window's own
    /// rules name.
    /// </summary>
    static string Block { get { return "advfirewall firewall add rule name=LabHerd.exe dir=in action=block protocol=TCP program=\"" + Application.ExecutablePath + "\""; } }

    /// <summary>
    /// The llama folder is set before HELPER is picked; the click pumps only 50 ms, so callers wait
    /// with Until for the outcome.
    /// </summary>
    static MainForm Helper(string ini)
    {
        MainForm f = Kit.Start(ini);
        Kit.Get<TextBox>(f, "tLlama").Text = Kit.LlamaDir;
        Kit.Call(f, "ShowPage", 4);
        Kit.Click(Kit.Get<RadioButton>(f, "rHelper"));
        return f;
    }

    // Back to Not in a pool first: the window's 2 s timer outlives a closed window, and in HELPER mode it
    // redraws the (then disposed) helper banner.
    static void CloseHelper(MainForm f) { Kit.Click(Kit.Get<RadioButton>(f, "rOff")); Kit.Close(f); }

    /// <summary>
    /// Joined with newlines so Contains can match the text of a single step.
    /// </summary>
    static string Steps(MainForm f) { return string.Join("\n", Kit.Get<System.Collections.Generic.List<Label>>(f, "lSteps").Select(l => l.Text)); }

    // job 1: Allow in firewall (the HELPER's pool step) writes the rules, drops the block rule, and the step is done
    [Fact]
    public void AllowInFirewallAddsTheRules()
    {
        WithTools((fw, qos) =>
        {
            Netsh(Block);
            MainForm f = Helper(PoolKey);
            try
            {
                Button step = Kit.Get<Button>(f, "bStep");
                Assert.True(Kit.Until(() => step.Text == "Allow in firewall"), step.Text);
                // netsh refusing, as it does without elevation: the status says nothing was added.
                string refuses = Kit.TempDir("netsh-refuses"), path = Environment.GetEnvironmentVariable("PATH");
                // A netsh that prints the elevation message and exits with 1, put first on PATH
                // for one click only.
                File.WriteAllText(Path.Combine(refuses, "netsh"), "#!/bin/sh\necho 'The requested operation requires elevation.'\nexit 1\n");
                // The script must be executable to be found and run through PATH.
                using (var chmod = Process.Start("chmod", "+x " + Path.Combine(refuses, "netsh"))) chmod.WaitForExit();
                Environment.SetEnvironmentVariable("PATH", refuses + ":" + path);
                Kit.Click(step);
                // The status is checked right after the click, so the refused run has ended within
                // the click's pump; PATH goes back before the retry.
                Environment.SetEnvironmentVariable("PATH", path);
                Assert.Equal("Firewall rules not added: the script ended with code 1.", Kit.Status(f));
                Assert.False(Kit.Get<bool>(f, "fwDone"));
                // This time WithTools' netsh answers, so the rules are written.
                Kit.Click(step);
                Assert.True(Kit.Until(() => Kit.Status(f).StartsWith("Firewall rules added")), Kit.Status(f));
                Assert.Contains(Kit.Dialogs, d => d.Contains("reach this rig's pool ports"));
                string[] rules = File.ReadAllLines(fw);
                // The store holds one tab-separated line per rule; five allow rules share this
                // name.
                Assert.Equal(5, rules.Count(r => r.Contains("name=LabHerd pool\tdir=in\taction=allow")));
                Assert.Contains(rules, r => r.Contains("localport=47900,8090") && r.EndsWith("program=" + Application.ExecutablePath));
                Assert.Contains(rules, r => r.Contains("localport=50052") && r.EndsWith("program=" + Path.Combine(Kit.LlamaDir, "rpc-server.exe")));
                Assert.DoesNotContain(rules, r => r.Contains("action=block"));
                Assert.True(Kit.Until(() => Steps(f).Contains("✓   4.  Pool allowed through Windows Firewall")), Steps(f));
            }
            finally { CloseHelper(f); }
        });
    }

    // job 2: joining the pool reads the firewall rules: none, no warning; a block rule for this program, the red BLOCKING
    [Fact]
    public void BlockRuleGivesTheRedWarning()
    {
        WithTools((fw, qos) =>
        {
            MainForm f = Helper(PoolKey);
            try
            {
                // Joining the pool asks netsh, which creates the store file; the second of pumping
                // lets the window finish reading the empty rules before asserting no warning.
                Assert.True(Kit.Until(() => File.Exists(fw)), "netsh was not asked");
                Kit.Pump(1000);
                Assert.DoesNotContain("BLOCKING", Kit.Status(f));
                Netsh(Block);
                // Leaving and rejoining makes the window read the rules again, now with the block
                // rule present.
                Kit.Click(Kit.Get<RadioButton>(f, "rOff"));
                Kit.Click(Kit.Get<RadioButton>(f, "rHelper"));
                Assert.True(Kit.Until(() => Kit.Status(f).Contains("Windows Firewall is BLOCKING this app")), Kit.Status(f));
                // Compared by ToArgb because Color equality also compares names, not just the
                // colour values.
                Assert.Equal(Th.Bad.ToArgb(), Kit.Get<Label>(f, "lStatus").ForeColor.ToArgb());
                Assert.Contains("BLOCKING this app: press Allow in firewall", Steps(f));
            }
            finally { CloseHelper(f); }
        });
    }

    /// <summary>
    /// Kills every process whose /proc command line contains any mark, skipping this one; processes
    /// that vanish or cannot be read are passed over.
    /// </summary>
    static void KillMarked(params string[] marks)
    {
        foreach (string d in Directory.GetDirectories("/proc"))
        {
            int pid; string cl;
            if (!int.TryParse(Path.GetFileName(d), out pid) || pid == Process.GetCurrentProcess().Id) continue;
            try { cl = File.ReadAllText(Path.Combine(d, "cmdline")); } catch { continue; }
            if (marks.Any(m => cl.Contains(m))) try { using (var p = Process.GetProcessById(pid)) p.Kill(); } catch { }
        }
    }

    // job 3: Start in its own console window runs run_last.bat through cmd.exe, and the server answers on its port
    [Fact]
    public void ConsoleWindowStartsTheServer()
    {
        WithTools((fw, qos) =>
        {
            string dir = Kit.TempDir("console"), model = Path.Combine(dir, "tiny.gguf");
            GgufFile.Model(model);
            // Binding to port 0 and stopping yields a port that was free a moment ago.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            MainForm f = Kit.Start();
            try
            {
                Kit.Get<TextBox>(f, "tLlama").Text = Kit.LlamaDir;
                Kit.Call(f, "OpenModel", model, false);
                Kit.Get<NumericUpDown>(f, "nPort").Value = port;
                Kit.Get<CheckBox>(f, "kConsole").Checked = true;
                Kit.Call(f, "ShowPage", 3);
                Kit.Click(Kit.Get<Button>(f, "bStart"));
                Assert.Equal("Started in its own window.", Kit.Status(f));
                // The batch file is written to the settings folder before being run.
                Assert.StartsWith("@echo off", File.ReadAllText(Path.Combine(Kit.CfgDir, "run_last.bat")));
                string health = null;
                // WebClient throws until the server listens, so this polls for up to 25 s; the
                // finally then kills the processes whose command lines name the settings or model
                // folder.
                Assert.True(Kit.Until(() => { try { using (var w = new WebClient()) health = w.DownloadString("http://127.0.0.1:" + port + "/health"); return true; } catch { return false; } }, 25000), "no answer on port " + port);
                Assert.Contains("ok", health);
            }
            finally { KillMarked(Kit.ConfigHome, dir); Kit.Close(f); }
        });
    }

    // job 4: Apply limit puts the QoS policy in place; "no limit" removes it
    [Fact]
    public void ApplyLimitSetsAndRemovesThePolicy()
    {
        WithTools((fw, qos) =>
        {
            MainForm f = Kit.Start("view=all\r\n");
            try
            {
                Kit.Call(f, "ShowPage", 4);
                Kit.Get<Slider>(f, "sBw").Value = 2;
                Kit.Click(Kit.Get<Button>(f, "bBw"));
                Assert.True(Kit.Until(() => Kit.Status(f) == "Helpers now get at most 250 Mb/s from this rig."), Kit.Status(f));
                // The policy is one tab-separated line: store, policy name, port, rate; position 2
                // gives 250 Mb/s, stored as 250000000.
                Assert.Equal(new[] { "ActiveStore\tLabHerd helpers\t50052\t250000000" }, File.ReadAllLines(qos));
                Kit.Get<Slider>(f, "sBw").Value = 0;
                // Position 0 means no limit; the window asks first, and Kit's default Answer of OK
                // accepts.
                Kit.Click(Kit.Get<Button>(f, "bBw"));
                Assert.True(Kit.Until(() => Kit.Status(f) == "No speed limit to helpers."), Kit.Status(f));
                Assert.Empty(File.ReadAllLines(qos));
                Assert.Contains(Kit.Dialogs, d => d.StartsWith("Remove the speed limit to helpers?"));
            }
            finally { Kit.Close(f); }
        });
    }
}
