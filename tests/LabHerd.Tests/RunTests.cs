/*
 * Drives the Run page and the jobs next to it through the real window, against the llama-server
 * found in Kit.LlamaDir, and checks what the user would see: status texts, dialogs, the log, the
 * ready bar and the clipboard. Open writes a fresh model and a device list, then starts the window
 * with settings naming both and a free port. Done always runs in finally and kills every process
 * the test could have left behind. Seen, Ctl, Log, Ready, Server and Cmd read private state by
 * field name, and Http talks to the started server directly so its answers can be compared with
 * what the window shows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Page 4 "Run" (issue 6): the model started, watched, stopped and restarted through the llama.cpp
/// stand-ins in build/llama-cpp, and the jobs beside it (chat and API addresses, setups, command,
/// Measure quality, Ask a rig).
/// </summary>
public class RunTests
{
    // ---------- a window with the stand-in folder and a small model ----------

    static int FreePort()
    {
        // Port 0 lets the system choose an unused loopback port; the listener is stopped at once
        // so the started server can bind that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return p;
    }

    /// <summary>Opens the window on a new model; the stand-in's GPUs come from gpus (null: none), its port is free.</summary>
    static MainForm Open(out int port, bool moe = false, string gpus = null, string more = "")
    {
        // Every call gets its own temporary folder, so the model and device list of one test never
        // mix with another's.
        string dir = Kit.TempDir("run");
        string model = Path.Combine(dir, "test-model.gguf");
        // With moe the architecture is qwen3moe, and that name reappears later in the
        // --override-kv key the command line builds for the experts setting.
        GgufFile.Model(model, arch: moe ? "qwen3moe" : "llama", moe: moe);
        string dev = Path.Combine(dir, "devices.txt");
        if (gpus != null) File.WriteAllText(dev, gpus);
        // The variable is set even when no file is written, so the server never reads a device
        // list left from an earlier test.
        Environment.SetEnvironmentVariable("LLAMA_STANDIN_DEVICES", dev);
        port = FreePort();
        // The settings text is one key=value per CRLF line, for example
        // "tLlama=<dir>\r\ntModel=<dir>\test-model.gguf\r\nnPort=51234\r\n", and any extra lines
        // in more, such as "view=all\r\n", follow those.
        return Kit.Start("tLlama=" + Kit.LlamaDir + "\r\ntModel=" + model + "\r\nnPort=" + port + "\r\n" + more);
    }

    /// <summary>Stops whatever the test started (server, quality test) and closes the window.</summary>
    static void Done(MainForm f)
    {
        // Both processes are read before StopServer runs, and proc is read again after it, so the
        // process present before the stop and any one present after it are both killed.
        Process p = Kit.Get<Process>(f, "proc"), q = Kit.Get<Process>(f, "qualityProc");
        // The quality flag is raised before anything else, so a running measurement is told to end
        // before the server goes.
        Kit.Set(f, "qualityStop", true);
        // Errors are swallowed here and in the kill loop, so the window is still closed and the
        // variable still cleared when a test left things half done.
        try { if (!f.IsDisposed) Kit.Call(f, "StopServer"); } catch { }
        foreach (Process x in new[] { p, q, Kit.Get<Process>(f, "proc") })
            try { if (x != null && !x.HasExited) { x.Kill(); x.WaitForExit(5000); } } catch { }
        // Close asks "The model is still running. Stop it and exit?" while a server lives;
        // answering OK lets the close go through.
        Kit.Answer = s => DialogResult.OK;
        Kit.Close(f);
        // Cleared last so the next test starts without this device list.
        Environment.SetEnvironmentVariable("LLAMA_STANDIN_DEVICES", null);
    }

    /// <summary>Every text the label shows from now on.</summary>
    static List<string> Seen(Label l)
    {
        var seen = new List<string>();
        // The handler stays attached for the label's lifetime, so passing texts such as "Loading
        // 40% - not ready yet" are kept even when a later poll would see only READY.
        l.TextChanged += (s, e) => seen.Add(l.Text);
        return seen;
    }

    static T Ctl<T>(MainForm f, string name) { return Kit.Get<T>(f, name); }
    static string Log(MainForm f) { return Ctl<TextBox>(f, "tLog").Text; }
    static bool Ready(MainForm f) { return Ctl<bool>(f, "readyNow"); }
    static Process Server(MainForm f) { return Ctl<Process>(f, "proc"); }
    /// <summary>
    /// UpdateCommand is called first so tCmd reflects settings changed just before, without waiting
    /// for the window's own refresh.
    /// </summary>
    static string Cmd(MainForm f) { Kit.Call(f, "UpdateCommand"); return Ctl<TextBox>(f, "tCmd").Text; }

    static void StartAndWait(MainForm f)
    {
        Kit.Click(f, "4 Run");
        Kit.Click(f, "Start");
        // The log goes into the failure message, so a server that never reports READY shows why.
        Assert.True(Kit.Until(() => Ready(f), 20000), "not READY; log:\r\n" + Log(f));
    }

    /// <summary>Answers the next file dialog (Mono's own) with path, through its name box and its Open/Save button.</summary>
    static void FileAnswer(string path)
    {
        bool done = false;
        // Returning true claims the dialog only when it is a FileDialog; the done flag makes the
        // path typed and the button pressed once, even if the handler sees the same dialog again.
        Kit.OnDialog = d =>
        {
            var fd = Kit.Get<CommonDialog>(d, "owner") as FileDialog;
            if (fd == null) return false;
            if (!done) { done = true; Kit.Get<ComboBox>(fd, "fileNameComboBox").Text = path; Kit.Get<Button>(fd, "openSaveButton").PerformClick(); }
            return true;
        };
    }

    static string Http(string url, string body = null, string key = null)
    {
        var w = (HttpWebRequest)WebRequest.Create(url);
        // No body means GET; a body makes it a JSON POST.
        w.Method = body == null ? "GET" : "POST"; w.Timeout = 10000;
        // The key goes out as an "Authorization: Bearer <key>" header, which is how the server is
        // asked for it.
        if (key != null) w.Headers["Authorization"] = "Bearer " + key;
        if (body != null)
        {
            w.ContentType = "application/json";
            byte[] b = Encoding.UTF8.GetBytes(body);
            using (var s = w.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        // GetResponse throws WebException on an error status, so a refused key or a missing page
        // fails the test instead of returning text.
        using (var r = w.GetResponse()) return new StreamReader(r.GetResponseStream()).ReadToEnd();
    }

    // ---------- 1. Start and its pre-checks ----------

    [Fact]
    public void StartLogsTheMaskedCommandShowsTheLoadThenReady()
    {
        int port;
        var f = Open(out port);
        try
        {
            // Attached before Start so the loading percentages shown during the load are recorded.
            var nav = Seen(Ctl<Label>(f, "lNavState"));
            Ctl<TextBox>(f, "tApiKey").Text = "sk-secret-1";
            Kit.Click(f, "4 Run");
            Kit.Click(f, "Start");
            // The loading text is checked straight after the click, before any waiting, so Start
            // sets it at once.
            Assert.Equal("Loading the model... giant models take a few minutes.", Kit.Status(f));
            Assert.True(Kit.Until(() => Ready(f), 20000), "not READY; log:\r\n" + Log(f));
            string log = Log(f);
            Assert.StartsWith("> llama-server ", log);
            // The log shows eight asterisks in place of the key, and the next assertion proves the
            // real key appears nowhere in it.
            Assert.Contains("--api-key ********", log);
            Assert.DoesNotContain("sk-secret-1", log);
            Assert.Contains("[model loaded ", log);
            // At least one nav text matched "Loading <n>% - not ready yet" during the load, as
            // recorded by Seen.
            Assert.Contains(nav, s => Regex.IsMatch(s, @"Loading \d+% - not ready yet"));
            Assert.True(Ctl<Panel>(f, "readyPanel").Visible);
            string ready = Ctl<Label>(f, "lReadyText").Text;
            Assert.Contains("READY - chat: http://127.0.0.1:" + port, ready);
            Assert.Contains("API (OpenAI-compatible): http://127.0.0.1:" + port + "/v1", ready);
            Assert.Equal("●  READY - chat and API live", Ctl<Label>(f, "lNavState").Text);
            // the server it started answers there, with the key
            Assert.Contains("choices", Http("http://127.0.0.1:" + port + "/v1/chat/completions", "{\"messages\":[{\"role\":\"user\",\"content\":\"hi there\"}]}", "sk-secret-1"));
            // a second start (the pool step "Start the model" calls the same) is refused
            Process first = Server(f);
            // Called directly instead of through the button; the same process object afterwards
            // proves no second server replaced the running one.
            Kit.Call(f, "StartServer");
            Assert.Contains("It is already running.", Kit.Dialogs);
            Assert.Same(first, Server(f));
        }
        finally { Done(f); }
    }

    [Fact]
    public void StartWithoutFolderOrModelOpensSetup()
    {
        // No settings at all, so neither the llama.cpp folder nor a model is set.
        var f = Kit.Start();
        try
        {
            Kit.Click(f, "4 Run");
            Kit.Click(f, "Start");
            // Comparing the whole list proves exactly one dialog appeared, the folder one, and no
            // server was tried.
            Assert.Equal(new[] { "Setup: pick the llama.cpp folder (with llama-server.exe)." }, Kit.Dialogs);
            Assert.True(Ctl<Panel>(f, "pgSetup").Visible);
            // With the folder now set, the next Start reaches the model check, so the folder is
            // checked before the model.
            Ctl<TextBox>(f, "tLlama").Text = Kit.LlamaDir;
            Kit.Click(f, "4 Run");
            Kit.Click(f, "Start");
            Assert.Equal("Setup: pick a model.", Kit.Dialogs.Last());
            Assert.True(Ctl<Panel>(f, "pgSetup").Visible);
            Assert.Null(Server(f));
        }
        finally { Done(f); }
    }

    // A GPU with nothing free, and every layer forced onto it: the plan says it will not load.
    [Fact]
    public void GpuTooFullAsksThenOutOfMemoryAdviceAndAtMostThreeRestarts()
    {
        int port;
        // Each device line reads name | description | total MiB | free MiB; here one GPU with 1024
        // total and 0 free.
        var f = Open(out port, gpus: "CUDA0 | Tiny GPU | 1024 | 0\n");
        try
        {
            var status = Seen(Ctl<Label>(f, "lStatus"));
            // CoreAt 0 places every layer's core on the first GPU, which has nothing free, so the
            // verdict becomes "Will not load".
            foreach (LayerPlan r in f.Plan) r.CoreAt = 0;
            // CountsFromPlan then RefreshAll turn the hand edit into counts and a new verdict, in
            // that order.
            Kit.Call(f, "CountsFromPlan"); Kit.Call(f, "RefreshAll");
            Assert.StartsWith("Will not load", Ctl<string>(f, "lastVerdict"));
            // Only the "Start anyway?" question is refused; any other dialog is answered OK.
            Kit.Answer = s => s.Contains("Start anyway?") ? DialogResult.Cancel : DialogResult.OK;
            Kit.Click(f, "4 Run");
            Kit.Click(f, "Start");
            Assert.Equal("A GPU is too full in your plan, so it will probably not load. Start anyway?", Kit.Dialogs.Last());
            Assert.Null(Server(f));
            Kit.Answer = s => DialogResult.OK;
            // The Run page is already showing, so Start is pressed again without "4 Run".
            Kit.Click(f, "Start");
            // With every layer on the GPU the command carries -ngl 999.
            Assert.Contains("-ngl 999", Log(f));
            // out of memory -> the advice; it stops on its own -> up to 3 restarts in a row, then no more
            Assert.True(Kit.Until(() => status.Any(s => s.Contains("3 times in a row")), 28000), string.Join("\n", status) + "\n" + Log(f));
            Assert.Contains("Out of memory: on Place it, drag the sliders of the GPU named in the log to the left.", status);
            for (int k = 1; k <= 3; k++) Assert.Contains(status, s => s.Contains("Restarting in 5 s (" + k + " of 3)"));
            // No fourth restart is ever announced.
            Assert.DoesNotContain(status, s => s.Contains("(4 of 3)"));
            Assert.Contains("out of memory", Log(f));
            Assert.True(Server(f).HasExited);
            // After the third failure the restart flag is down and the process stays exited.
            Assert.False(Ctl<bool>(f, "restarting"));
        }
        finally { Done(f); }
    }

    // ---------- 2. Warm-up, 3. Real speed ----------

    [Fact]
    public void WarmUpAnswersOnceBeforeReady()
    {
        int port;
        // A mixture-of-experts model, so there is an expert shelf to warm up; warm-up is on by
        // default.
        var f = Open(out port, moe: true);
        try
        {
            var nav = Seen(Ctl<Label>(f, "lNavState"));
            Assert.True(Ctl<CheckBox>(f, "kWarmup").Checked);
            StartAndWait(f);
            string log = Log(f);
            Assert.Contains("[warm-up: a short practice answer fills the expert shelf]", log);
            Assert.Matches(@"\[warm-up done in \d+ s: the expert shelf is filled\]", log);
            int warm = nav.FindIndex(s => s.Contains("Warming up - ready in a moment"));
            // FindIndex gives -1 when nothing matched, so this holds only when "Warming up" was
            // shown and came before the first READY text.
            Assert.True(warm >= 0 && warm < nav.FindIndex(s => s.Contains("READY")));
            Assert.Contains("(shelf warmed up in", Ctl<Label>(f, "lReadyText").Text);
        }
        finally { Done(f); }
    }

    [Fact]
    public void RealSpeedShowsAfterAChatAnswer()
    {
        int port;
        var f = Open(out port);
        try
        {
            StartAndWait(f);
            // Read before chatting, since the status afterwards must quote this estimate.
            string estimate = Ctl<Label>(f, "lSpeedBig").Text;
            string reply = Http("http://127.0.0.1:" + port + "/v1/chat/completions", "{\"messages\":[{\"role\":\"user\",\"content\":\"count to three\"}],\"stream\":false}");
            // The server's own tokens per second, read from predicted_per_second with the
            // invariant culture; the pattern also allows a sign and an exponent.
            double tps = double.Parse(Regex.Match(reply, "\"predicted_per_second\":([\\d.E+-]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(Kit.Until(() => Kit.Status(f).StartsWith("Real speed: "), 5000), Kit.Status(f));
            Assert.Matches(@"^Real speed: [\d.]+ tokens/s   \(estimate was " + Regex.Escape(estimate) + @"\)$", Kit.Status(f));
            double shown = double.Parse(Regex.Match(Kit.Status(f), @"Real speed: ([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // A 1% band lets the rounded figure in the status still match the server's value.
            Assert.InRange(shown, tps * 0.99, tps * 1.01);
        }
        finally { Done(f); }
    }

    // ---------- 4. Stop, 5. Auto-restart ----------

    [Fact]
    public void StopEndsTheServerAndTheReadyBar()
    {
        int port;
        var f = Open(out port);
        try
        {
            StartAndWait(f);
            Process p = Server(f);
            Kit.Click(f, "Stop");
            // Checked with no wait, so Stop ends the process before it returns.
            Assert.True(p.HasExited);
            Assert.Equal("Stopped.", Kit.Status(f));
            // The panel and the "[stopped, exit code" line change later, so they are polled.
            Assert.True(Kit.Until(() => !Ctl<Panel>(f, "readyPanel").Visible && Log(f).Contains("[stopped, exit code")));
            Assert.Equal("●  Stopped", Ctl<Label>(f, "lNavState").Text);
            Assert.False(Ctl<Control>(f, "footBar").Visible);   // the footer no longer says READY
            Assert.True(Ctl<Button>(f, "bStart").Enabled);
            Assert.False(Ctl<bool>(f, "restarting"));   // no restart after a stop the user asked for
            // The stopped process is kept in proc, not cleared.
            Assert.Same(p, Server(f));
        }
        finally { Done(f); }
    }

    [Fact]
    public void AutoRestartAfterADeathButNotAfterARefusedOption()
    {
        int port;
        var f = Open(out port);
        try
        {
            StartAndWait(f);
            Process first = Server(f);
            // A kill from outside counts as a death, unlike Stop, so the automatic restart starts.
            first.Kill();
            Assert.True(Kit.Until(() => Kit.Status(f).Contains("Restarting in 5 s (1 of 3)"), 5000), Kit.Status(f));
            Assert.Equal("●  Stopped - not answering", Ctl<Label>(f, "lNavState").Text);
            // A different process object that is READY again shows the restart went through.
            Assert.True(Kit.Until(() => Server(f) != first && Ready(f), 20000), Log(f));
            Assert.Contains("[restart: it stopped (exit code", Log(f));
            Assert.Equal(0, Ctl<int>(f, "autoRestarts"));   // listening again resets the count
            // an option llama.cpp refuses fails the same way every time: no restart
            Kit.Click(f, "Stop");
            // An option the server rejects on its command line.
            Ctl<TextBox>(f, "tExtra").Text = "--no-such-option";
            Kit.Click(f, "Start");
            Assert.True(Kit.Until(() => Kit.Status(f).StartsWith("llama.cpp refused an option"), 10000), Kit.Status(f) + "\n" + Log(f));
            // The status quotes the server's error line and names where to change it.
            Assert.Equal("llama.cpp refused an option and stopped: error: invalid argument: --no-such-option  - not restarting. Check Tune > Extra options, or update llama.cpp.", Kit.Status(f));
            Assert.False(Ctl<bool>(f, "restarting"));
            Assert.Equal(0, Ctl<int>(f, "autoRestarts"));
        }
        finally { Done(f); }
    }

    // ---------- 6. Open chat, Copy API address, Copy API key ----------

    [Fact]
    public void ReadyBarButtonsGiveTheAddressesAndTheKey()
    {
        int port;
        var f = Open(out port);
        try
        {
            StartAndWait(f);
            // Open chat goes to the server's own page
            Assert.Equal("http://127.0.0.1:" + port, Kit.Call(f, "ChatUrl"));
            Assert.Contains("<html", Http((string)Kit.Call(f, "ChatUrl") + "/"));
            Kit.Click(f, "Copy API key");
            // With an empty key nothing is copied and the status warns instead.
            Assert.Equal("No API key is set (Tune > Server): any program on the allowed network can use the API.", Kit.Status(f));
            Ctl<TextBox>(f, "tApiKey").Text = "sk-copy-me";
            Kit.Click(f, "Copy API key");
            Assert.Equal("API key copied.", Kit.Status(f));
            // The clipboard holds the real key, unlike the masked command.
            Assert.Equal("sk-copy-me", Clipboard.GetText());
            Kit.Click(f, "Copy API address");
            Assert.StartsWith("API address copied: http://127.0.0.1:" + port + "/v1", Kit.Status(f));
            Assert.Equal("http://127.0.0.1:" + port + "/v1", Clipboard.GetText());
        }
        finally { Done(f); }
    }

    // ---------- 7. Save setup / Load setup ----------

    [Fact]
    public void SavedSetupLoadsBackTheSameCommandWithoutLicence()
    {
        int port;
        var f = Open(out port, moe: true, gpus: "CUDA0 | Test GPU | 8192 | 8000\n");
        // The device list path is kept because Done clears the variable, and the second window
        // must see the same GPUs.
        string file = Path.Combine(Kit.TempDir("setup"), "mine.shrunk"), before, gpus = Environment.GetEnvironmentVariable("LLAMA_STANDIN_DEVICES");
        try
        {
            Ctl<NumericUpDown>(f, "nBatch").Value = 1024;
            Ctl<NumericUpDown>(f, "nThreads").Value = 3;
            // The backslash before "new" must survive save and load as plain characters and not
            // turn into a line break; the loaded window checks it unchanged.
            Ctl<TextBox>(f, "tLibrary").Text = @"D:\models\new";      // a folder name starting with n
            // -1 places a part in RAM: here the last layer's core and layer 0's experts.
            f.Plan[f.Plan.Count - 1].CoreAt = -1;       // one layer and layer 0's experts moved to RAM by hand
            f.Plan[0].ExpAt = -1;
            Kit.Call(f, "CountsFromPlan"); Kit.Call(f, "RefreshAll");
            Kit.Set(f, "licKey", "LH-TEST-KEY1");        // licence data stays in settings.ini
            before = Cmd(f);
            Assert.Contains("-b 1024", before);
            // Layer 0's expert tensors are sent to the CPU through this tensor pattern in the
            // command.
            Assert.Contains("blk\\.(0)\\.ffn_[a-z_]*_exps\\.=CPU,", before);
            Kit.Click(f, "4 Run");
            FileAnswer(file);
            Kit.Click(f, "Save setup");
            Assert.Equal("Setup saved.", Kit.Status(f));
            Kit.Set(f, "licKey", string.Empty);
        }
        finally { Done(f); }
        // Read after Done, once the first window is closed.
        string saved = File.ReadAllText(file);
        Assert.Contains("nBatch=1024", saved);
        // The plan line is a leading number, "a", then core,experts pairs per layer: "0,-1" for
        // layer 0, one or more "0,0" pairs, and "-1,<n>" for the last layer, for example
        // "plan=…;a;0,-1;0,0;0,0;-1,0".
        Assert.Matches(@"(?m)^plan=-?\d+;a;0,-1;(0,0;)+-1,-?\d+\r?$", saved);
        // No licence key or licence fields end up in the setup file.
        Assert.DoesNotContain("license", saved);
        Assert.DoesNotContain("unlock=", saved);
        Assert.DoesNotContain("LH-TEST", saved);

        // The variable is restored, since Done cleared it, so the second window sees the same rig.
        Environment.SetEnvironmentVariable("LLAMA_STANDIN_DEVICES", gpus);    // same rig, fresh settings
        var g = Kit.Start();
        try
        {
            // Checked first so that matching after Load setup cannot come from defaults.
            Assert.NotEqual(before, Cmd(g));
            Kit.Click(g, "4 Run");
            FileAnswer(file);
            Kit.Click(g, "Load setup");
            Assert.Equal("Setup loaded.", Kit.Status(g));
            Assert.Equal(before, Cmd(g));
            Assert.Equal(@"D:\models\new", Ctl<TextBox>(g, "tLibrary").Text);
        }
        finally { Done(g); }
    }

    // ---------- 8. Copy command, Save as .bat ----------

    [Fact]
    public void CopyCommandMasksTheKeyAndTheBatHoldsIt()
    {
        int port;
        var f = Open(out port, more: "view=all\r\n");
        try
        {
            Ctl<TextBox>(f, "tApiKey").Text = "sk-bat-key";
            Kit.Click(f, "4 Run");
            Kit.Click(f, "Copy command");
            Assert.Equal("Command copied.", Kit.Status(f));
            string copied = Clipboard.GetText();
            Assert.StartsWith(Path.Combine(Kit.LlamaDir, "llama-server.exe"), copied);
            // The trailing space shows the asterisks stand as their own argument.
            Assert.Contains("--api-key ******** ", copied);
            Assert.DoesNotContain("sk-bat-key", copied);

            string bat = Path.Combine(Kit.TempDir("bat"), "Run_test-model.bat");
            FileAnswer(bat);
            Kit.Click(f, "Save as .bat");
            Assert.Equal("Saved " + bat, Kit.Status(f));
            string[] lines = File.ReadAllLines(bat);
            Assert.Equal("@echo off", lines[0]);
            Assert.Contains("cd /d " + Kit.LlamaDir, lines);
            // The .bat line holds the real key and the port, unlike the copied command.
            Assert.Contains(lines, l => l.StartsWith(Path.Combine(Kit.LlamaDir, "llama-server.exe") + " -m ") && l.Contains("--api-key sk-bat-key") && l.Contains("--port " + port));
            Assert.Equal("pause", lines.Last());
        }
        finally { Done(f); }
    }

    // ---------- 9. Exit while running ----------

    [Fact]
    public void ExitWhileRunningAsksAndStopsTheServer()
    {
        int port;
        var f = Open(out port);
        try
        {
            StartAndWait(f);
            Process p = Server(f);
            Kit.Answer = s => DialogResult.Cancel;
            // Close is refused by the Cancel answer; Pump lets the closing events run before the
            // checks.
            f.Close(); Kit.Pump(200);
            Assert.Equal("The model is still running. Stop it and exit?", Kit.Dialogs.Last());
            Assert.False(f.IsDisposed);
            // After the refused exit both the window and the server are still alive.
            Assert.False(p.HasExited);
            Kit.Answer = s => DialogResult.OK;
            Kit.Close(f);
            Assert.True(f.IsDisposed);
            // Answering OK disposes the window and ends the server.
            Assert.True(p.HasExited);
        }
        finally { Done(f); }
    }

    // ---------- 10. Measure quality ----------

    [Fact]
    public void MeasureQualityRunsPerplexityTwiceAndCanBeStopped()
    {
        int port;
        var f = Open(out port, moe: true, more: "view=all\r\n");
        try
        {
            var experts = Ctl<ComboBox>(f, "cExperts");
            Kit.Click(f, "3 Tune");
            // Index 0 is not a faster setting, so the test is refused and no process starts.
            experts.SelectedIndex = 0;
            Kit.Click(f, "Measure quality");
            Assert.StartsWith("Pick a faster 'Experts per word' setting first", Kit.Dialogs.Last());
            Assert.Null(Ctl<Process>(f, "qualityProc"));

            experts.SelectedIndex = 2;                  // Faster: 1 of the model's 2 experts
            Kit.Click(f, "Measure quality");
            Assert.StartsWith("Measure quality: the model reads a short text twice, with 2 and with 1 experts per word", Kit.Dialogs.Last());
            // The failure message shows the quality label, which holds the progress or error text.
            Assert.True(Kit.Until(() => Log(f).Contains("[quality test: "), 25000), Ctl<Label>(f, "lQuality").Text);
            // The verdict is one of four phrases, followed by both scores and the percentage
            // change.
            Assert.Matches(@"\[quality test: Measured: 1 experts per word = (about the same|slightly worse|noticeably worse|much worse) than 2  \(score [\d.]+ vs [\d.]+, \+[\d.]+%; lower is better\)\]", Log(f));
            Assert.Equal("Measure quality", Ctl<Button>(f, "bQuality").Text);

            // pressing again while it runs stops it
            Kit.Click(f, "Measure quality");
            Assert.True(Kit.Until(() => Ctl<Process>(f, "qualityProc") != null && Ctl<Button>(f, "bQuality").Text == "Stop test", 5000));
            Kit.Click(f, "Stop test");
            Assert.True(Kit.Until(() => Ctl<Button>(f, "bQuality").Text == "Measure quality", 15000));
            // Stopping leaves "Test stopped." in the label and the log.
            Assert.Equal("Test stopped.", Ctl<Label>(f, "lQuality").Text);
            Assert.Contains("[quality test: Test stopped.]", Log(f));
        }
        finally { Done(f); }
    }

    // ---------- 11. Ask a rig: This rig ----------

    [Fact]
    public void AskThisRigShowsTheAnswerWithTimeAndSpeed()
    {
        int port;
        var f = Open(out port, more: "view=all\r\n");
        try
        {
            StartAndWait(f);
            Kit.Click(f, "5 Expert");
            var prompt = Ctl<TextBox>(f, "tPrompt"); var answer = Ctl<TextBox>(f, "tAnswer");
            Assert.Equal("This rig", Ctl<ComboBox>(f, "cSendRig").SelectedItem);
            // A prompt of spaces sends nothing and leaves the answer empty.
            prompt.Text = "   ";
            Kit.Click(Ctl<Button>(f, "bSend"));
            Assert.Equal(string.Empty, answer.Text);
            prompt.Text = "red green blue";
            Kit.Click(Ctl<Button>(f, "bSend"));
            Assert.True(Kit.Until(() => answer.Text.Contains("[this rig"), 15000), answer.Text);
            // The answer text, a blank line, then "[this rig, 1.2 s   34.5 tok/s]" with one
            // decimal in each figure.
            Assert.Matches(@"^\S.*\r\n\r\n\[this rig, \d+\.\d s   \d+\.\d tok/s\]$", answer.Text);
            Assert.Contains("Blue green red", answer.Text);   // the stand-in answers with the prompt's words backwards
            // Send is usable again once the answer is in.
            Assert.True(Ctl<Button>(f, "bSend").Enabled);
        }
        finally { Done(f); }
    }

    // ---------- rules ----------

    // The command follows the settings; flags this llama-server's --help does not list are left out and logged at Start.
    [Fact]
    public void CommandLineFollowsSettingsAndLeavesOutUnknownFlags()
    {
        int port;
        var f = Open(out port, moe: true, gpus: "CUDA0 | Test GPU | 8192 | 8000\n");
        try
        {
            // Default settings, before any edit.
            string cmd = Cmd(f);
            Assert.Contains("--fit off", cmd);
            Assert.StartsWith(Path.Combine(Kit.LlamaDir, "llama-server.exe") + " -m ", cmd);
            Assert.Contains("--host 127.0.0.1 --port " + port, cmd);
            // The default batch is not passed, so llama.cpp's own value applies.
            Assert.DoesNotContain(" -b ", cmd);                       // llama.cpp's default batch is not passed
            Assert.DoesNotContain("--override-kv", cmd);
            Ctl<NumericUpDown>(f, "nBatch").Value = 1024;
            // A blank host falls back to 127.0.0.1.
            Ctl<TextBox>(f, "tHost").Text = "  ";
            // Index 3 sets one expert per word through a qwen3moe key.
            Ctl<ComboBox>(f, "cExperts").SelectedIndex = 3;
            Ctl<TextBox>(f, "tApiKey").Text = "k 1";
            Ctl<TextBox>(f, "tExtra").Text = "--mlock\r\n--no-mmap";
            cmd = Cmd(f);
            Assert.Contains(" -b 1024", cmd);
            Assert.Contains("--host 127.0.0.1", cmd);
            Assert.Contains("--override-kv qwen3moe.expert_used_count=int:1", cmd);
            Assert.Contains("--api-key ******** ", cmd);
            Assert.Matches(@" --mlock\s+--no-mmap$", cmd);          // Extra options go last, on the one line
            // With false the key is written out, quoted because it holds a space.
            Assert.Contains("--api-key \"k 1\"", (string)Kit.Call(f, "CommandLine", false));
            // Cleared so the start below runs without the key or the extra options.
            Ctl<TextBox>(f, "tApiKey").Text = string.Empty;
            Ctl<TextBox>(f, "tExtra").Text = string.Empty;

            // a llama.cpp whose --help lacks two of them
            var flags = new HashSet<string>(Ctl<HashSet<string>>(f, "llamaFlags"));
            // The flags read from --help must be plausible before two are removed.
            Assert.True(flags.Count >= 30 && flags.Contains("--fit") && flags.Contains("--load-mode"));
            flags.Remove("--fit"); flags.Remove("--load-mode");
            // Written back so the next command is built against the reduced set.
            Kit.Set(f, "llamaFlags", flags);
            cmd = Cmd(f);
            Assert.DoesNotContain("--fit", cmd);
            Assert.DoesNotContain("--load-mode", cmd);
            Assert.Contains("-ngl ", cmd);
            StartAndWait(f);
            // The skipped flags are reported in the pool log and in activity.log under the
            // configuration folder.
            Assert.Contains("Left out of the command (this llama.cpp b", Ctl<TextBox>(f, "tPoolLog").Text);
            Assert.Contains("does not know them): --fit, --load-mode. A newer llama.cpp has them.", File.ReadAllText(Path.Combine(Kit.CfgDir, "activity.log")));
        }
        finally { Done(f); }
    }

    // Where chat and API are reached, and what the Tune card says, for each Address setting.
    [Fact]
    public void ReadyAddressesFollowTheHostSetting()
    {
        int port;
        var f = Open(out port);
        try
        {
            var host = Ctl<TextBox>(f, "tHost");
            var nic = Ctl<ComboBox>(f, "cNicReq");
            nic.Items.Add(new PoolNet.Nic { Ip = "10.9.8.7", Name = "test card" });
            nic.SelectedIndex = nic.Items.Count - 1;
            foreach (var c in new[] { new[] { "127.0.0.1", "127.0.0.1", "127.0.0.1", "127.0.0.1" }, new[] { "", "127.0.0.1", "127.0.0.1", null },
                                      new[] { "0.0.0.0", "127.0.0.1", "10.9.8.7", "<this PC's IP>" }, new[] { "192.168.5.5", "192.168.5.5", "192.168.5.5", "192.168.5.5" } })
            {
                host.Text = c[0];
                Assert.Equal("http://" + c[1] + ":" + port, Kit.Call(f, "ChatUrl"));
                Assert.Equal("http://" + c[2] + ":" + port + "/v1", Kit.Call(f, "ApiUrl"));
                Kit.Call(f, "UpdateCommand");
                if (c[3] != null) Assert.Contains("http://" + c[3] + ":" + port + "/v1", Ctl<Label>(f, "lApiInfo").Text);
            }
            // 0.0.0.0 with a card that has no address: this PC
            nic.Items.Add(new PoolNet.Nic()); nic.SelectedIndex = nic.Items.Count - 1;
            host.Text = "0.0.0.0";
            Assert.Equal("http://127.0.0.1:" + port + "/v1", Kit.Call(f, "ApiUrl"));
        }
        finally { Done(f); }
    }
}
