/*
 * Runs this rig's side of a local machine pool, as a master that finds and queries other rigs or
 * as a helper that lends its devices through ggml-rpc-server. StartAgent builds a PoolAgent whose
 * callbacks run off the UI thread. Those callbacks read only the snapshot fields that UpdateSnap
 * copies from the form's controls under snapLock, plus the cached key and rig name. PoolControl
 * serves a master's commands: claim first, then the others only from the claiming address, with
 * rpc_start going through HelperStart and HelperStop. The claim lives in claimIp and claimName
 * under snapLock, while the server process and its devices and host live under lock(this). On the
 * master side, FindRigs and AddRig fill the rig list and RefreshRig updates each entry through
 * ReadStatus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Windows.Forms;

partial class MainForm : Form
{
    /// <summary>
    /// UpdateSnap runs before the agent exists, so the Status callback and PoolControl never see an
    /// empty snapshot. If anything throws, the agent is dropped and the role is switched back to
    /// Off, with loading held true only around that change.
    /// </summary>
    void StartAgent()
    {
        try
        {
            UpdateSnap();
            var req = Nic(cNicReq);
            agent = new PoolAgent
            {
                BindIp = req != null ? req.Ip : "0.0.0.0",
                AppSha = appSha,
                Version = VERSION,
                Key = delegate { return poolKeyCache; },
                Name = delegate { return rigNameCache; },
                Log = PoolLog,
                Status = delegate
                {
                    // Copying snap under snapLock lets this callback add and overwrite keys
                    // without changing the shared snapshot. The process state is read live under
                    // lock(this), so "lending" is empty whenever the server has exited, even if
                    // rpcDevices still holds a list.
                    Dictionary<string, object> s;
                    lock (snapLock) s = new Dictionary<string, object>(snap);
                    bool serving; string lent;
                    lock (this) { serving = rpcProc != null && !rpcProc.HasExited; lent = rpcDevices; }
                    s["helper"] = serving;
                    s["lending"] = serving ? lent : "";
                    // The live claimName replaces the copied "master" value, which is only as
                    // fresh as the last UpdateSnap.
                    lock (snapLock) s["master"] = claimName;
                    s["prime"] = primeProgress;
                    if (serving)
                    {
                        long rx, tx; string rh;
                        lock (this) rh = rpcHost;
                        // The rx counter comes from the interface the helper server is bound to,
                        // and it is only added when NicBytes succeeds.
                        if (PoolNet.NicBytes(rh, out tx, out rx)) s["rx"] = rx;
                    }
                    return s;
                },
                Control = PoolControl,
                Chat = ChatLocal,
                Hash = HashLocal
            };
            agent.Start();
            lShare.Tag = "fixed"; lShare.ForeColor = Th.Good; ShowShare();
            CheckFirewall();
            PoolLog((IsMaster ? "MASTER" : "HELPER") + " mode on " + agent.BindIp + ":" + agent.Port);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not join the pool: " + ex.Message);
            agent = null; loading = true; rOff.Checked = true; loading = false;
        }
    }

    /// <summary>
    /// Shows one of three texts: master, unclaimed helper (claimIp empty) or claimed helper. In the
    /// device list "CPU" is shown as "RAM", so "GPU0,CPU" reads "GPU0,RAM".
    /// </summary>
    void ShowShare()
    {
        if (agent == null || lShare == null) return;
        lShare.ForeColor = Th.Good;
        lShare.Text = IsMaster
            ? "MASTER on " + agent.BindIp + ":" + agent.Port + ". Find your helper rigs below."
            : (claimIp == "" ? "HELPER on " + agent.BindIp + ":" + agent.Port + ". Waiting for a master to claim this rig."
                             : "HELPER of MASTER " + claimName + " (" + claimIp + "). Lending: " + (rpcDevices == "" ? "nothing yet" : rpcDevices.Replace("CPU", "RAM")) + ".");
    }

    void StopAgent() { if (agent != null) agent.Stop(); agent = null; }

    /// <summary>
    /// The agent's Key and Name callbacks read these caches from other threads, so the text boxes
    /// are copied here and only once tPoolKey exists.
    /// </summary>
    void KeepPoolCaches()
    {
        if (tPoolKey != null) { poolKeyCache = tPoolKey.Text; rigNameCache = tRigName.Text; }
    }

    /// <summary>Let go of a master (decided on this rig): close the helper server and fall back to waiting.</summary>
    void ReleaseLocal(string why)
    {
        // The claim is cleared under snapLock before the server stops, so later commands from the
        // old master already fail the sender check. The log line and the save happen only when a
        // master was actually held, and the log also needs a reason.
        string was;
        lock (snapLock) { was = claimName; claimIp = ""; claimName = ""; }
        HelperStop();
        if (why != null && was != "") PoolLog("Released from master " + was + " (" + why + ").");
        // Persist the released state right away (fresh config snapshot) so it does not come
        // back after a restart; from another thread the window is updated with BeginInvoke.
        Action sync = () => { ShowShare(); LayoutExpert(); UpdateSnap(); if (was != "") SaveCfg(Path.Combine(CfgDir, "settings.ini")); };
        if (InvokeRequired) BeginInvoke(sync); else sync();
    }

    /// <summary>
    /// Runs on the agent's thread, so it reads only snapshot fields and caches and sends UI work
    /// through BeginInvoke. Checks come in a fixed order: the rig must be in helper mode, claim is
    /// handled next, and every other command needs the sender to be the claiming address.
    /// </summary>
    Dictionary<string, object> PoolControl(string cmd, string from, Dictionary<string, object> a)
    {
        string master = PoolNet.S(a, "master");
        bool helper; lock (snapLock) helper = snapHelperMode;
        if (!helper)
            throw new Exception(rigNameCache + " is not a helper. On that rig choose \"This rig is: HELPER (slave)\".");

        if (cmd == "claim")
        {
            lock (snapLock)
            {
                // A second claim from the same address passes and just refreshes the name. Only a
                // claim from a different address is refused while one is held.
                if (claimIp != "" && claimIp != from)
                    throw new Exception(rigNameCache + " already helps master " + claimName + " (" + claimIp + "). Release it there, or press Release on " + rigNameCache + ".");
                bool fresh = claimIp == "";
                claimIp = from;
                // A master that sends no name is known by its address.
                claimName = master == "" ? from : master;
                if (fresh) PoolLog("Claimed by master " + claimName + " (" + from + ").");
            }
            BeginInvoke((Action)delegate
            {
                ShowShare(); LayoutExpert(); UpdateSnap();
                // Saving here lets the claim be restored after a restart.
                SaveCfg(Path.Combine(CfgDir, "settings.ini"));      // the master survives a restart
                UpdateHelperBanner();
            });
            return new Dictionary<string, object> { { "ok", true } };
        }
        // On an unclaimed helper claimIp is "", so any sender fails here and gets the "set its
        // role" hint.
        lock (snapLock)
            if (claimIp != from)
                throw new Exception(rigNameCache + " is not your helper" + (claimIp != "" ? ": it helps master " + claimName + " (" + claimIp + ")." : " yet: set its role to Helper first."));

        if (cmd == "release")
        {
            ReleaseLocal("the master let it go");
            return new Dictionary<string, object>();
        }
        if (cmd == "prime") return PrimeLocal(a);
        if (cmd == "plan") return PlanFromMaster(a);
        if (cmd == "rpc_stop")
        {
            HelperStop();
            BeginInvoke((Action)delegate { ShowShare(); UpdateSnap(); });
            return new Dictionary<string, object>();
        }
        if (cmd != "rpc_start")
            throw new Exception(rigNameCache + " does not know the command '" + cmd + "' - update it to " + VERSION + ".");

        // Ids are trimmed, blanks dropped and repeats removed, so "GPU0, CPU,,GPU0" becomes GPU0
        // and CPU. A missing value yields an empty list, which passes the unknown check and then
        // fails as nothing to lend.
        var want = PoolNet.S(a, "devices").Split(',').Select(delegate(string x) { return x.Trim(); }).Where(delegate(string x) { return x != ""; }).Distinct().ToList();
        // snapDevIds holds the local GPU ids plus "CPU", the only ids accepted here.
        List<string> mine; lock (snapLock) mine = new List<string>(snapDevIds);
        var unknown = want.Where(delegate(string x) { return !mine.Contains(x); }).ToList();
        if (unknown.Count > 0)
            throw new Exception(rigNameCache + " has no device " + string.Join(", ", unknown.ToArray()) + ".");
        if (want.Count == 0) throw new Exception("Nothing to lend: tick Lend GPUs and/or Lend RAM.");

        // "cache" is matched case-insensitively against "true". A bind value of "any" makes the
        // server listen on all interfaces instead of the transfer link.
        Dictionary<string, object> r = HelperStart(want, PoolNet.S(a, "cache").ToLowerInvariant() == "true", PoolNet.S(a, "bind") == "any");
        BeginInvoke((Action)delegate { ShowShare(); UpdateSnap(); });
        return r;
    }

    /// <summary>Start (or reuse) ggml-rpc-server on this rig with the given devices.</summary>
    Dictionary<string, object> HelperStart(List<string> devs, bool cache, bool bindAny)
    {
        // Under lock(this) it either reuses a running server with the same devices and host or
        // replaces it. Outside the lock it polls for readiness for up to 45 seconds. It throws if
        // the process exits, but not on timeout: it then returns with "listening" false.
        string rocm, dir, host;
        string want = string.Join(",", devs.ToArray());
        object[] devArr;
        lock (snapLock) rocm = snapRocmBin;
        // The specific link the master asked for ('any' forces all interfaces).
        lock (snapLock) { dir = snapLlamaDir; host = (!bindAny && snapXferIp != "") ? snapXferIp : "0.0.0.0"; devArr = (object[])snap["devices"]; }
        bool started = false;
        Process p;
        lock (this)
        {
            // A running server with other devices or another host is stopped first. An identical
            // one is reused, skipping the spawn.
            if (rpcProc != null && !rpcProc.HasExited && (rpcDevices != want || rpcHost != host)) HelperStop();
            if (rpcProc == null || rpcProc.HasExited)
            {
                // Takes the first of the two executable names that exists in the llama.cpp folder.
                string bin = new[] { "ggml-rpc-server.exe", "rpc-server.exe" }.Select(delegate(string f) { return Path.Combine(dir, f); }).FirstOrDefault(File.Exists);
                if (bin == null) throw new Exception(rigNameCache + ": its llama.cpp folder has no ggml-rpc-server.exe.");
                var psi = new ProcessStartInfo(bin, "-H " + host + " -p " + 50052 + " -d " + want + (cache ? " -c" : ""))
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = dir
                };
                Rocm.Apply(psi, rocm);
                var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
                proc.Exited += delegate
                {
                    // HelperStop clears rpcProc before killing, and a restart stores a newer
                    // process. Either way this handler returns without logging or touching the
                    // label.
                    if (!ReferenceEquals(rpcProc, proc)) return;        // a stop we asked for (or a newer server)
                    // ExitCode can throw if it cannot be read, which leaves "?".
                    string code = "?"; try { code = proc.ExitCode.ToString(); } catch { }
                    PoolLog("Helper server stopped (exit code " + code + "). The master reconnects it when its watch is on.");
                    if (IsHandleCreated) BeginInvoke((Action)delegate
                    {
                        if (lShare != null) { lShare.Text = "HELPER of MASTER " + claimName + ": helper server stopped - waiting for the master to reconnect."; lShare.ForeColor = Th.Warn; }
                        UpdateSnap();
                    });
                };
                proc.Start();
                rpcProc = proc; rpcDevices = want; rpcHost = host;
                // Clearing rpcOut keeps an earlier server's "listening on" line from counting as
                // ready for this one.
                lock (rpcOut) rpcOut.Clear();
                DataReceivedEventHandler onOut = delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null || e.Data.Trim() == "") return;
                    PoolLog("helper: " + e.Data.Trim());
                    // Output and error share this handler, and only the newest 25 non-blank lines
                    // are kept.
                    lock (rpcOut) { rpcOut.Add(e.Data.Trim()); if (rpcOut.Count > 25) rpcOut.RemoveAt(0); }
                };
                rpcProc.OutputDataReceived += onOut;
                rpcProc.ErrorDataReceived += onOut;
                rpcProc.BeginOutputReadLine(); rpcProc.BeginErrorReadLine();
                PoolLog("Lending " + want.Replace("CPU", "RAM") + " to master " + claimName + " on " + host + ":" + 50052 + (cache ? " (with cache)" : "") + " - waiting for it to start...");
            }
            p = rpcProc;
        }
        // Verify before telling the master "started": poll until the server says it is
        // listening or accepts a connection, or until it exits.
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 45)
        {
            if (p.HasExited)
            {
                // The last six output lines go into the error. With no output, the message
                // suggests a busy port or an unknown device instead.
                string tail; lock (rpcOut) tail = string.Join(" | ", rpcOut.Skip(Math.Max(0, rpcOut.Count - 6)).ToArray());
                throw new Exception(rigNameCache + ": ggml-rpc-server stopped while starting" +
                                    (tail != "" ? ": " + tail : " (port " + 50052 + " in use, or a device it does not know)."));
            }
            bool ready; lock (rpcOut) ready = rpcOut.Any(delegate(string x) { return x.Contains("listening on"); });
            if (ready || PoolNet.CanConnect(host == "0.0.0.0" ? "127.0.0.1" : host, 50052, 500)) { started = true; break; }
            Thread.Sleep(500);
        }
        // The ready time is logged only when the start took more than 0.6 seconds.
        if (started && sw.Elapsed.TotalSeconds > 0.6) PoolLog("Helper server is listening on " + host + ":" + 50052 + " (ready after " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s).");
        var lent = new List<object>();
        // Lent entries are taken from the snapshot's device dictionaries in the order requested.
        // An id not found there is left out.
        foreach (string dv in devs)
        {
            var d = devArr.Cast<Dictionary<string, object>>().FirstOrDefault(delegate(Dictionary<string, object> x) { return PoolNet.S(x, "id") == dv; });
            if (d != null) lent.Add(d);
        }
        string[] tailAll; lock (rpcOut) tailAll = rpcOut.Skip(Math.Max(0, rpcOut.Count - 8)).ToArray();
        return new Dictionary<string, object>
        {
            { "host", host }, { "port", 50052 }, { "lent", lent.ToArray() },
            { "listening", started },               // confirmed (not just spawned)
            { "log", string.Join(" | ", tailAll) }  // the helper's own startup lines
        };
    }

    void HelperStop()
    {
        Process p; string d;
        // The fields are swapped out under the lock first, so the Exited handler sees a different
        // rpcProc and stays quiet. The kill waits up to 3 seconds, any exception is swallowed, and
        // the log line appears only if the process was still running.
        lock (this) { p = rpcProc; rpcProc = null; d = rpcDevices; rpcDevices = ""; rpcHost = ""; }
        try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(3000); PoolLog("Stopped lending " + d.Replace("CPU", "RAM") + "."); } }
        catch { }
    }

    /// <summary>
    /// Builds the snapshot on the UI thread and returns early until the controls exist. The CPU
    /// entry offers RAM minus the keep-free amount, floored at zero. For example, 64 GB total with
    /// 8 kept gives 56.
    /// </summary>
    void UpdateSnap()
    {
        if (tLlama == null || nKeepRam == null) return;     // too early
        var devs = new List<object>();
        foreach (var g in gpus.Where(delegate(Gpu x) { return !x.Remote; }))
            devs.Add(new Dictionary<string, object> { { "id", g.Id }, { "name", g.Name }, { "kind", "GPU" }, { "gb", Math.Round(g.TotalGB, 1) }, { "free", Math.Round(g.FreeGB, 1) }, { "bw", g.BwGBs } });
        devs.Add(new Dictionary<string, object>
        {
            { "id", "CPU" }, { "name", "RAM + CPU" }, { "kind", "CPU" },
            { "gb", Math.Round(Math.Max(0, ramTotal - (double)nKeepRam.Value), 1) }, { "free", Math.Round(ramFree, 1) }, { "bw", (double)nRamBw.Value }
        });
        bool helper;
        lock (this) helper = rpcProc != null && !rpcProc.HasExited;
        lock (snapLock)
        {
            // snap is replaced whole rather than edited, so a reader copying it under snapLock
            // always gets one consistent set of values.
            snap = new Dictionary<string, object>
            {
                { "name", tRigName == null ? Environment.MachineName : tRigName.Text }, { "version", VERSION }, { "appsha", appSha },
                { "devices", devs.ToArray() },
                { "model", model == null ? "" : Path.GetFileName(model.Path) }, { "running", proc != null && !proc.HasExited },
                { "port", (int)nPort.Value }, { "helper", helper }, { "lending", rpcDevices },
                { "mode", IsMaster ? "master" : (IsHelper ? "helper" : "off") }, { "master", claimName },
                { "llama", llamaBuild },
                { "link", Nic(cNicXfer) == null ? 0L : Nic(cNicXfer).Bps },
                { "wifi", IsWifi(Nic(cNicXfer)) }
            };
            snapRocmBin = RocmBin();
            snapDevIds = gpus.Where(delegate(Gpu x) { return !x.Remote; }).Select(delegate(Gpu x) { return x.Id; }).Concat(new[] { "CPU" }).ToList();
            snapLlamaDir = tLlama.Text;
            snapModelDir = model == null ? "" : Path.GetDirectoryName(model.Path);
            snapLibrary = tLibrary == null ? "" : tLibrary.Text;
            snapRunning = proc != null && !proc.HasExited;
            snapPort = (int)nPort.Value;
            // Below tier 1 the key is empty, so ChatLocal sends no Authorization header.
            snapApiKey = tier >= 1 ? tApiKey.Text : "";      // Expert users choose what the API asks for
            snapHelperMode = IsHelper;
        }
    }

    /// <summary>
    /// Forwards a chat body to the model server on this rig at the snapshot port, allowing ten
    /// minutes. An HTTP error's response body becomes the exception message, while errors with no
    /// response are rethrown unchanged.
    /// </summary>
    string ChatLocal(string body)
    {
        bool running; int port; string key;
        lock (snapLock) { running = snapRunning; port = snapPort; key = snapApiKey; }
        if (!running) throw new Exception("No model is running on " + rigNameCache + ". Start one on its Run page.");
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/v1/chat/completions");
        req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 600000; req.ReadWriteTimeout = 600000;
        if (!string.IsNullOrEmpty(key)) req.Headers["Authorization"] = "Bearer " + key;          // same check llama-server applies
        var bytes = Encoding.UTF8.GetBytes(body);
        req.ContentLength = bytes.Length;
        using (var rs = req.GetRequestStream()) rs.Write(bytes, 0, bytes.Length);
        try
        {
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch (WebException wex)
        {
            if (wex.Response != null) using (var es = wex.Response.GetResponseStream()) throw new Exception(new StreamReader(es).ReadToEnd());        // llama-server's message
            throw;
        }
    }

    /// <summary>A file's SHA-256, from this rig's own model library (hashed once, then remembered).</summary>
    string HashLocal(string name)
    {
        // Only bare file names pass, so "model.gguf" is accepted while "x/model.gguf",
        // "c:model.gguf" and anything containing ".." are refused.
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.Contains(".."))
            throw new Exception("Only file names in the model library.");
        string lib, mdir;
        lock (snapLock) { lib = snapLibrary; mdir = snapModelDir; }
        // Looks in the library folder first and then the running model's folder. Only if both miss
        // does it search the library's subfolders, and any error in that search counts as not
        // found.
        string path = new[] { lib, mdir }.Where(delegate(string d) { return !string.IsNullOrEmpty(d); })
            .Select(delegate(string d) { return Path.Combine(d, name); }).FirstOrDefault(File.Exists);
        if (path == null && !string.IsNullOrEmpty(lib) && Directory.Exists(lib))
            try { path = Directory.GetFiles(lib, name, SearchOption.AllDirectories).FirstOrDefault(); } catch { }
        if (path == null) throw new Exception(name + " is not in this rig's model library.");
        var fi = new FileInfo(path);
        // The cache key joins path, size and write time, so a replaced or changed file is hashed
        // again instead of reusing an old result.
        string ck = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        lock (hashCache) { if (hashCache.ContainsKey(ck)) return hashCache[ck]; }
        PoolLog("Checking SHA-256 of " + name + " ...");
        // Hashing runs outside the cache lock, so two requests for the same file may both hash it
        // and the later write wins.
        string h = PoolNet.FileSha256(path, null);
        lock (hashCache) hashCache[ck] = h;
        return h;
    }

    Dictionary<string, object> Who()
    {
        return new Dictionary<string, object> { { "master", rigNameCache } };
    }

    /// <summary>
    /// Sends discovery broadcasts on port 47901 off the UI thread, then handles the answers on it.
    /// A known rig with the same address and port is updated in place, and rigs answering with
    /// another pool key are listed but marked.
    /// </summary>
    void FindRigs()
    {
        string key = tPoolKey.Text;
        Status("Looking for rigs on your network...");
        Progress("Looking for rigs on your network");
        var myIps = new HashSet<string>(PoolNet.Nics().Select(delegate(PoolNet.Nic x) { return x.Ip; }));
        myIps.Add("127.0.0.1");
        Task.Factory.StartNew(delegate { return PoolClient.Discover(key, 1500, PoolNet.Broadcasts(), 47901); }).ContinueWith(delegate(Task<List<RigFound>> t) { return BeginInvoke((Action)delegate
        {
            if (t.Exception != null) { Status("Search failed: " + t.Exception.InnerException.Message, Th.Bad); ProgressDone("Search failed", Th.Bad, false); return; }
            int n = 0;
            foreach (var f in t.Result)
            {
                // A rig is treated as this one only when the address is one of this machine's and
                // the name matches, so another rig with the same name elsewhere is still listed.
                if (myIps.Contains(f.Ip) && f.Name == rigNameCache) continue;       // this very rig
                n++;
                var r = rigs.FirstOrDefault(delegate(PoolRig x) { return x.Ip == f.Ip && x.Port == f.Port; });
                if (r == null) rigs.Add(r = new PoolRig { Ip = f.Ip, Port = f.Port });
                r.Name = f.Name; r.Trusted = f.Trusted; r.AppSha = f.AppSha; r.Ver = f.Ver; r.Status = f.Trusted ? "found" : "different pool key";
            }
            FillRigs();
            Status(n == 0 ? "No other rigs answered. On each helper: same pool key, This rig is HELPER, and Allow in firewall."
                          : "Found " + n + " rig(s). Set the Role of each one that should help to Helper.",
                   n == 0 ? Th.Warn : Th.Good);
            ProgressDone(n == 0 ? "No other rigs found" : "Found " + n + " rig(s)", n == 0 ? Th.Warn : Th.Good, false);
            // Only trusted rigs are asked for status, and the list is copied first so RefreshRig
            // can run over a fixed set.
            foreach (var r in rigs.Where(delegate(PoolRig x) { return x.Trusted; }).ToList()) RefreshRig(r);
        }); });
    }

    void AddRig(string ip)
    {
        if (ip == "") return;
        int port = 47900;
        var m = Regex.Match(ip, @"^(.+):(\d+)$");
        if (m.Success) { ip = m.Groups[1].Value; port = int.Parse(m.Groups[2].Value); }
        var r = rigs.FirstOrDefault(delegate(PoolRig x) { return x.Ip == ip && x.Port == port; });
        if (r == null) rigs.Add(r = new PoolRig { Ip = ip, Port = port, Name = ip });
        FillRigs(); RefreshRig(r);
    }

    /// <summary>
    /// Anything other than an object array gives an empty list, and entries that are not
    /// dictionaries are dropped. A missing "gb" reads as 0 and a missing "bw" as 40.0.
    /// </summary>
    static List<LentDev> ReadDevs(object o)
    {
        var arr = o as object[];
        if (arr == null) return new List<LentDev>();
        return arr.OfType<Dictionary<string, object>>().Select(
            delegate(Dictionary<string, object> x)
        {
            return new LentDev { Id = PoolNet.S(x, "id"), Name = PoolNet.S(x, "name"), Kind = PoolNet.S(x, "kind"), GB = x.ContainsKey("gb") ? Convert.ToDouble(x["gb"]) : 0, BwGBs = x.ContainsKey("bw") ? Convert.ToDouble(x["bw"]) : 40.0 };
        }).ToList();
    }

    /// <summary>
    /// An answered status call means the pool key matched, so the rig is marked trusted and online.
    /// The model name is kept only while "running" is true, and RAM size and bandwidth come from
    /// the CPU entry when there is one.
    /// </summary>
    void ReadStatus(PoolRig r, Dictionary<string, object> d)
    {
        r.Trusted = true; r.Online = true; r.Name = PoolNet.S(d, "name");
        r.AppSha = PoolNet.S(d, "appsha"); r.Ver = PoolNet.S(d, "version");
        r.Mode = PoolNet.S(d, "mode"); r.Master = PoolNet.S(d, "master");
        r.Llama = (int)PoolNet.L(d, "llama");
        r.LinkBps = PoolNet.L(d, "link");
        r.Wifi = PoolNet.S(d, "wifi").ToLower() == "true";
        r.Model = PoolNet.S(d, "running").ToLower() == "true" ? PoolNet.S(d, "model") : "";
        r.Devices = ReadDevs(d.ContainsKey("devices") ? d["devices"] : null);
        var cpu = r.Devices.FirstOrDefault(delegate(LentDev x) { return x.Kind == "CPU"; });
        if (cpu != null) { r.RamGB = cpu.GB; r.RamBw = cpu.BwGBs; }
    }

    /// <summary>
    /// The status call runs off the UI thread with 10000 passed to CallRig, and the result is
    /// applied on the UI thread. A failure whose message mentions the pool key also marks the rig
    /// untrusted.
    /// </summary>
    void RefreshRig(PoolRig r)
    {
        string key = tPoolKey.Text;
        r.Status = "asking...";
        FillRigs();
        Task.Factory.StartNew(delegate { return PoolNet.Parse(CallRig(r, key, "status", null, 10000)); }).ContinueWith(delegate(Task<Dictionary<string, object>> t) { return BeginInvoke((Action)delegate
        {
            if (t.Exception != null) { r.Status = t.Exception.InnerException.Message; if (r.Status.Contains("pool key")) r.Trusted = false; }
            else { ReadStatus(r, t.Result); r.Status = r.Mode == "helper" ? (r.Master == "" ? "helper, free" : (r.Master == rigNameCache ? "my helper" : "helps " + r.Master)) : (r.Mode == "master" ? "a master" : "not a helper (set it on that rig)"); }
            FillRigs();
        }); });
    }
}
