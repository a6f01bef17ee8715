/*
 * Manages the rigs of the pool from the master's side. It draws the rig table from the shared
 * `rigs` list and claims or releases helper rigs through CallRig. It starts their helper servers
 * and gathers each reachable host:port into rpcEndpoints, which FindGpus(true) then reads again. A
 * watchdog polls the helpers, drops and rejoins them and restarts the model. The same code sends a
 * test prompt, runs a pool API that forwards chat calls to rigs, and compares model file SHA-256
 * hashes across rigs. Network work runs in Task.Factory.StartNew, and every UI change comes back
 * through BeginInvoke in ContinueWith.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

/// The pool: the rig table, helper lending, the watchdog, the pool API and model checks.
partial class MainForm {

    // ------------------------------- pool -------------------------------

    void FillRigs() {
        // The loading flag stays raised across the refill, as RouterOn does around kRouter, so
        // that code-driven cell changes can be told apart from user edits.
        loading = true;
        gRigs.Rows.Clear();
        foreach (PoolRig r in rigs) {
            // An empty AppSha shows "?", a hash equal to appSha shows "same", and anything else
            // shows "DIFFERENT"; the colour for each is set a few lines down.
            string same = r.AppSha == string.Empty ? "?" : r.AppSha == appSha ? "same" : "DIFFERENT";
            // A build mismatch counts only when both build numbers are known (above 0). For
            // example, a rig on b4000 while this rig has b4100 shows "llama.cpp b4000 (here
            // b4100!)".
            bool otherBuild = r.Llama > 0 && llamaBuild > 0 && r.Llama != llamaBuild;
            string devs = (r.Llama > 0 ? "llama.cpp b" + r.Llama + (otherBuild ? " (here b" + llamaBuild + "!)" : string.Empty) + "  |  " : string.Empty)
                        + string.Join(", ", r.Devices.Where(x => x.Kind == "GPU").Select(x => x.Name + " " + x.GB.ToString("0")).ToArray());
            // The separator is added only when devs already has text, so the cell never starts
            // with a bar.
            if (r.RamGB > 0) devs += (devs == string.Empty ? string.Empty : "  |  ") + "RAM " + r.RamGB.ToString("0") + " GB";
            if (r.Model != string.Empty) devs += "  |  running " + r.Model;
            // The cell order is name, ip, same, trust, devices, lend GPU, lend RAM, role, status,
            // gain, model copy. The styling below uses these positions, so reordering the columns
            // means changing the indexes too. Math.Max keeps a negative Role from indexing Roles.
            int row = gRigs.Rows.Add(r.Name, r.Ip, same, r.Trusted ? "OK" : "different", devs,
                                     r.LendGpu, r.LendRam, Roles[Math.Max(0, r.Role)],
                                     r.Status, r.Gain + (r.Wifi && r.Rpc != string.Empty ? "  (Wi-Fi: slow to load, a cable is better)" : string.Empty),
                                     r.ModelCopy);
            DataGridViewRow g = gRigs.Rows[row];
            g.Cells[2].Style.ForeColor = same == "same" ? Th.Good : same == "?" ? Th.Muted : Th.Warn;
            g.Cells[3].Style.ForeColor = r.Trusted ? Th.Good : Th.Bad;
            if (otherBuild) g.Cells[4].Style.ForeColor = Th.Warn;
            // The status cell is red when the rig is offline, green when it holds a helper
            // endpoint, and muted otherwise.
            g.Cells[8].Style.ForeColor = !r.Online ? Th.Bad : r.Rpc != string.Empty ? Th.Good : Th.Muted;
            g.Cells[9].Style.ForeColor = r.Gain.StartsWith("+0") ? Th.Muted : Th.Good;
            g.Cells[10].Style.ForeColor = r.ModelCopy.StartsWith("has") ? Th.Good : r.ModelCopy == string.Empty ? Th.Muted : Th.Warn;
            // Only trusted rigs get an editable role, and the lend checkboxes stay editable only
            // while the rig's role is 1.
            g.Cells[7].ReadOnly = !r.Trusted;
            g.Cells[5].ReadOnly = g.Cells[6].ReadOnly = r.Role != 1;
        }
        loading = false;
        // FillSendRigs runs after loading is lowered, so its selection change is not treated as
        // part of the refill.
        FillSendRigs();
    }

    void FillSendRigs() {
        // The current choice is kept by its text, and Convert.ToString turns a null selection into
        // an empty string.
        string keep = Convert.ToString(cSendRig.SelectedItem);
        cSendRig.Items.Clear();
        cSendRig.Items.Add("This rig");
        // This list holds trusted role-2 rigs in `rigs` order. SendAsk maps an index back with the
        // same filter, as index minus 1.
        foreach (PoolRig r in rigs.Where(x => x.Trusted && x.Role == 2)) cSendRig.Items.Add(r.Name + "  (" + r.Ip + ")");
        int i = cSendRig.Items.IndexOf(keep);
        // When the earlier choice no longer exists, selection falls back to "This rig".
        cSendRig.SelectedIndex = i >= 0 ? i : 0;
    }

    /// <summary>
    /// r.Role already holds the new value and `was` holds the old one. Only a change into role 1 or
    /// out of it makes a network call.
    /// </summary>
    void RoleChanged(PoolRig r, int was) {
        // The key is read on the UI thread, because the worker below must not touch the text box.
        string key = tPoolKey.Text;
        if (r.Role == 1) {
            r.Status = "claiming...";
            FillRigs();
            // The claim runs on a worker thread. On failure the role goes back to `was`, and the
            // status shows the inner exception, because the task wraps it in an
            // AggregateException.
            Task.Factory.StartNew(() => CallRig(r, key, "claim", Who(), 15000)).ContinueWith(t => BeginInvoke(new Action(() => {
                if (t.Exception != null) {
                    r.Status = t.Exception.InnerException.Message;
                    r.Role = was;
                    PoolLog(r.Name + ": " + r.Status);
                } else {
                    r.Status = "my helper - tick what it lends, then Connect / apply";
                    // The Watchdog compares this master name with the master each helper reports.
                    r.Master = rigNameCache;
                    PoolLog(r.Name + " is now a helper of this master.");
                }
                FillRigs();
            })));
        } else if (was == 1) {
            r.Status = "releasing...";
            FillRigs();
            Task.Factory.StartNew(() => {
                // Release errors are swallowed, so local state is cleared even when the helper
                // cannot be reached.
                try { CallRig(r, key, "release", Who(), 15000); } catch { }
            }).ContinueWith(t => BeginInvoke(new Action(() => {
                bool hadRpc = r.Rpc != string.Empty;
                r.Rpc = string.Empty;
                r.Lent.Clear();
                r.Master = string.Empty;
                r.Status = "released";
                PoolLog(r.Name + " released.");
                if (hadRpc) {
                    // The list is rebuilt from every rig that still has an endpoint.
                    // FindGpus(true) then reads devices again, so the released rig's devices
                    // disappear.
                    rpcEndpoints = rigs.Where(x => x.Rpc != string.Empty).Select(x => x.Rpc).ToList();
                    FindGpus(true);
                    Status(r.Name + " released. Its GPUs/RAM left the Place it board.", Th.Warn);
                }
                FillRigs();
            })));
        } else {
            FillRigs();
        }
    }

    /// <summary>
    /// Runs on a worker thread from ConnectHelpers and Watchdog and changes h directly. It returns
    /// null on success or when nothing is lent, and otherwise returns "name: message".
    /// </summary>
    string ApplyHelper(PoolRig h, string key, bool cache) {
        List<string> lend = new List<string>();
        // GPU ids come from Devices, and RAM is lent as the literal "CPU". With GPUs A and B and
        // RAM ticked, devices becomes "A,B,CPU".
        if (h.LendGpu) lend.AddRange(h.Devices.Where(x => x.Kind == "GPU").Select(x => x.Id));
        if (h.LendRam) lend.Add("CPU");
        try {
            // The rig is claimed on every call, so it belongs to this master before any rpc_start.
            CallRig(h, key, "claim", Who(), 15000);
            if (lend.Count == 0) {
                // With nothing ticked, a running helper server is stopped, and the result is not
                // reported as an error.
                if (h.Rpc != string.Empty) CallRig(h, key, "rpc_stop", Who(), 15000);
                h.Rpc = string.Empty;
                h.Lent.Clear();
                h.Status = "lends nothing (tick Lend GPUs / RAM)";
                return null;
            }
            Dictionary<string, object> args = Who();
            args["devices"] = string.Join(",", lend.ToArray());
            args["cache"] = cache;
            if (h.BindAny) args["bind"] = "any";
            // The 90 s timeout is longer than the 45 s wait the error text mentions, so the
            // helper's own listening verdict can come back.
            Dictionary<string, object> reply = PoolNet.Parse(CallRig(h, key, "rpc_start", args, 90000));
            string host = PoolNet.S(reply, "host");
            // An empty or wildcard host is replaced by the address the pool already uses for this
            // rig.
            if (host == string.Empty || host == "0.0.0.0") host = h.Ip;
            // int.Parse throws when the port is missing, and the catch below reports that as a
            // failure.
            int port = int.Parse(PoolNet.S(reply, "port"));
            if (PoolNet.S(reply, "listening").ToLower() != "true")
                throw new Exception("its helper server did not start listening in 45 s. Its output: " + PoolNet.S(reply, "log"));
            PoolLog(h.Name + ": helper server listening on " + host + ":" + port + ". Testing the port from this rig...");
            // The retry happens only when the reported host differs from h.Ip. The rig is then
            // restarted bound to any card, and h.Ip is used from then on. BindAny is remembered,
            // so later starts from the Watchdog bind the same way.
            if (!PoolNet.CanConnect(host, port, 3000) && host != h.Ip) {
                PoolLog(h.Name + ": " + host + " is not reachable from here - asking it to listen on every network card and using " + h.Ip + " (the address the pool already reaches).");
                args["bind"] = "any";
                reply = PoolNet.Parse(CallRig(h, key, "rpc_start", args, 90000));
                host = h.Ip;
                h.BindAny = true;
            }
            // This second check covers whichever host was finally chosen; if it fails, the
            // firewall message is returned.
            if (!PoolNet.CanConnect(host, port, 3000))
                throw new Exception("this rig cannot open port " + port + " on " + host + ", although the helper server is running there. Its Windows Firewall blocks it: on " + h.Name
                    + " press 'Allow in firewall' (this also removes the block rule Windows makes when its pop-up for ggml-rpc-server.exe is closed).");
            PoolLog(h.Name + ": port " + port + " on " + host + " is open from this rig.");
            // This host:port string is what rpcEndpoints collects for llama.cpp.
            h.Rpc = host + ":" + port;
            h.Lent = ReadDevs(reply.ContainsKey("lent") ? reply["lent"] : null);
            h.Online = true;
            h.Status = "lending " + string.Join(" + ", h.Lent.Select(x => x.Kind == "CPU" ? "RAM" : x.Id).ToArray());
            return null;
        } catch (Exception ex) {
            h.Status = ex.Message;
            PoolLog(h.Name + ": " + ex.Message);
            return h.Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Connects every trusted role-1 rig in turn. It then rebuilds the endpoints, finds devices
    /// again and reports which helpers failed.
    /// </summary>
    void ConnectHelpers() {
        List<PoolRig> helpers = rigs.Where(x => x.Trusted && x.Role == 1).ToList();
        if (helpers.Count == 0) {
            MessageBox.Show(this, "Set at least one rig's role to \"Helper (slave)\" first.");
            return;
        }
        string key = tPoolKey.Text;
        bool cache = kRpcCache.Checked;
        Status("Connecting helpers...", null);
        Progress("Connecting " + helpers.Count + " helper rig(s)", -1);
        // Whether the model was running is captured now, to decide afterwards between a restart
        // and a hint.
        bool wasRunning = proc != null && !proc.HasExited;
        // ToList forces every ApplyHelper call inside the worker, one after another. The result
        // holds only the error strings.
        Task.Factory.StartNew(() => helpers.Select(h => ApplyHelper(h, key, cache)).Where(e => e != null).ToList())
            .ContinueWith(t => BeginInvoke(new Action(() => {
                // Unlike the release path, only rigs whose role is still 1 count as endpoints
                // here.
                rpcEndpoints = rigs.Where(x => x.Rpc != string.Empty && x.Role == 1).Select(x => x.Rpc).ToList();
                FillRigs();
                PoolLog("Helpers: " + (rpcEndpoints.Count == 0 ? "none" : string.Join(", ", rpcEndpoints.ToArray())));
                FindGpus(true);
                // Remote devices are counted after FindGpus. Endpoints present while remote is 0
                // means llama.cpp did not accept the helpers.
                int remote = gpus.Count(g => g.Remote);
                ProgressDone(t.Result.Count > 0 ? "Some helpers did not connect" : remote + " helper device(s) connected",
                             t.Result.Count > 0 ? Th.Warn : Th.Good, false);
                if (t.Result.Count > 0) MessageBox.Show(this, string.Join("\r\n", t.Result.ToArray()), APP);
                if (rpcEndpoints.Count > 0 && remote == 0) {
                    Status("The helper is lending, but llama.cpp here did not take it: " + RpcAdvice() + "  (llama.cpp's own words are in Activity)", Th.Bad);
                } else if (rpcEndpoints.Count > 0) {
                    Status(remote + " helper device(s) joined Place it. " + placeNote
                           + (wasRunning && !kAutoRestart.Checked ? " Stop and Start the model on Run to use it." : string.Empty), Th.Good);
                }
                if (wasRunning && kAutoRestart.Checked) RestartModel("new helper layout", 3000);
            })));
    }

    /// <summary>
    /// Returns at once when tPoolKey has not been created.
    /// </summary>
    void DisconnectHelpers() {
        if (tPoolKey == null) return;
        string key = tPoolKey.Text;
        List<PoolRig> helpers = rigs.Where(x => x.Rpc != string.Empty).ToList();
        // Nothing is done when no rig holds an endpoint and the list is already empty.
        if (helpers.Count == 0 && rpcEndpoints.Count == 0) return;
        Task.Factory.StartNew(() => {
            // The stop calls run one after another on the worker, and failures are ignored so that
            // every rig gets cleared.
            foreach (PoolRig r in helpers) {
                try { CallRig(r, key, "rpc_stop", Who(), 15000); } catch { }
                r.Rpc = string.Empty;
                r.Lent.Clear();
                r.Status = "disconnected";
            }
        }).ContinueWith(t => BeginInvoke(new Action(() => {
            // The whole endpoint list is emptied, and FindGpus(true) drops the remote devices.
            rpcEndpoints.Clear();
            FillRigs();
            FindGpus(true);
            Status("Helpers disconnected.", null);
        })));
    }

    /// <summary>
    /// watchBusy stops passes from overlapping, since a single pass can wait up to 90 s on one rig.
    /// Only rigs with a live or a dropped endpoint are polled.
    /// </summary>
    void Watchdog() {
        if (watchBusy || !IsMaster || kWatch == null || !kWatch.Checked) return;
        List<PoolRig> helpers = rigs.Where(x => x.Rpc != string.Empty || x.DroppedRpc != string.Empty).ToList();
        if (helpers.Count == 0) {
            // With no helpers left, a pending heal is finished at once with nothing changed.
            if (healPending) HealDone(false, false);
            return;
        }
        watchBusy = true;
        string key = tPoolKey.Text;
        bool cache = kRpcCache.Checked;
        // The heal flag is snapshotted for the worker. While healing, one failed poll is enough to
        // drop a helper.
        bool heal = healPending;
        Task.Factory.StartNew(() => {
            List<string> news = new List<string>();
            bool reconnected = false, dropped = false, rejoined = false;
            foreach (PoolRig r in helpers) {
                try {
                    Dictionary<string, object> st = PoolNet.Parse(CallRig(r, key, "status", null, 8000));
                    bool lending = PoolNet.S(st, "helper").ToLower() == "true";
                    string master = PoolNet.S(st, "master");
                    if (!r.Online) news.Add(r.Name + " is back online.");
                    r.Online = true;
                    r.Fails = 0;
                    // A rig that left helper mode or now reports another master is reset to role
                    // 0, and both of its endpoints are cleared. This counts as a layout change.
                    if (PoolNet.S(st, "mode") != "helper" || master != rigNameCache) {
                        r.DroppedRpc = string.Empty;
                        r.Rpc = string.Empty;
                        r.Lent.Clear();
                        r.Role = 0;
                        r.Status = master == string.Empty ? "released on its own side" : "now helps " + master;
                        dropped = true;
                        news.Add(r.Name + " left this master (" + r.Status + "). Its GPUs/RAM were taken off Place it.");
                        continue;
                    }
                    // A dropped rig that answers again is reapplied. DroppedRpc is cleared only on
                    // success, so a failed reapply is tried again on the next pass.
                    if (r.Rpc == string.Empty && r.DroppedRpc != string.Empty) {
                        if (ApplyHelper(r, key, cache) == null) {
                            r.DroppedRpc = string.Empty;
                            rejoined = true;
                            news.Add(r.Name + " is back - re-planning with it.");
                        }
                        continue;
                    }
                    // The rig still belongs to this master but is not lending, so it is restarted
                    // with the recorded Lent ids. The reply is not read, so r.Rpc keeps its
                    // earlier host:port.
                    if (!lending) {
                        string devs = string.Join(",", r.Lent.Select(x => x.Id).ToArray());
                        CallRig(r, key, "claim", Who(), 8000);
                        Dictionary<string, object> args = Who();
                        args["devices"] = devs;
                        args["cache"] = cache;
                        if (r.BindAny) args["bind"] = "any";
                        CallRig(r, key, "rpc_start", args, 90000);
                        news.Add(r.Name + " had stopped lending - reconnected (" + devs.Replace("CPU", "RAM") + ").");
                        r.Status = "reconnected";
                        reconnected = true;
                    }
                } catch (Exception ex) {
                    // Fails counts failed polls in a row and is reset by any answer. The first
                    // failure only marks the rig offline. The second (Fails = 2) moves Rpc into
                    // DroppedRpc, or the first does while healing.
                    r.Fails++;
                    if (r.Online) news.Add(r.Name + " is not answering: " + ex.Message);
                    r.Online = false;
                    r.Status = "OFFLINE - retrying";
                    if (r.Rpc != string.Empty && (r.Fails >= 2 || heal)) {
                        r.DroppedRpc = r.Rpc;
                        r.Rpc = string.Empty;
                        r.Lent.Clear();
                        dropped = true;
                        r.Status = "OFFLINE - dropped out, the pool runs without it";
                        news.Add(r.Name + " dropped out: re-planning without it so the pool keeps answering. It rejoins by itself when it is back.");
                    }
                }
            }
            // The result holds the news lines, whether a rig reconnected, and whether the layout
            // changed (a drop or a rejoin).
            return Tuple.Create(news, reconnected, dropped || rejoined);
        }).ContinueWith(t => BeginInvoke(new Action(() => {
            watchBusy = false;
            // t.Exception is set only when something outside the per-rig try throws.
            if (t.Exception != null) {
                if (healPending) HealDone(false, false);
                return;
            }
            foreach (string line in t.Result.Item1) PoolLog(line);
            // After a layout change, endpoints are rebuilt from role-1 rigs. A pending heal then
            // finishes as changed; otherwise, with auto-restart on, a running model that the user
            // did not stop is restarted.
            if (t.Result.Item3) {
                rpcEndpoints = rigs.Where(x => x.Rpc != string.Empty && x.Role == 1).Select(x => x.Rpc).ToList();
                FindGpus(true);
                FillRigs();
                if (healPending) HealDone(true, true);
                else if (kAutoRestart.Checked && proc != null && !proc.HasExited && !userStopped)
                    RestartModel("the pool changed - running on the rigs there are now", 3000);
            } else if (healPending) {
                HealDone(false, t.Result.Item2);
            }
            if (t.Result.Item1.Count > 0) {
                FillRigs();
                // The status shows the last news line, in red while any rig holding an endpoint is
                // offline.
                Status(t.Result.Item1.Last(), rigs.Any(x => x.Rpc != string.Empty && !x.Online) ? Th.Bad : Th.Warn);
            }
            // A restart after a reconnect happens only when the layout did not change, so the
            // branch above never restarts twice.
            if (t.Result.Item2 && !t.Result.Item3 && kAutoRestart.Checked && proc != null && !proc.HasExited && !userStopped) {
                PoolLog("Restarting the model to use the reconnected helper.");
                RestartModel("a helper reconnected", 3000);
            }
        })));
    }

    /// <summary>
    /// Clears healPending, then restarts the model unless the user stopped it. After autoRestarts
    /// reaches 3 it only reports, and this method never resets the counter.
    /// </summary>
    void HealDone(bool changed, bool reconnected) {
        healPending = false;
        if (userStopped) return;
        if (autoRestarts < 3) {
            autoRestarts++;
            RestartModel(changed ? "the model stopped and the pool changed - restarting on the rigs there are now" : "it stopped (the helpers all answer)", 3000);
        } else {
            Status("The model stopped 3 times in a row - not restarting again. Check the log on Run and Activity on Expert.", Th.Bad);
        }
    }

    /// <summary>
    /// Builds a chat-completions body with one user message and stream set to false, so the reply
    /// arrives whole.
    /// </summary>
    void SendAsk() {
        string prompt = tPrompt.Text.Trim();
        if (prompt == string.Empty) return;
        string body = PoolNet.Json(new Dictionary<string, object> {
            { "messages", new object[] { new Dictionary<string, object> { { "role", "user" }, { "content", prompt } } } },
            { "temperature", (double)nSendTemp.Value },
            { "stream", false }
        });
        // Index 0 means this rig. Other indexes use the filter from FillSendRigs, and a rig
        // missing since then gives null, which sends the prompt locally.
        PoolRig target = cSendRig.SelectedIndex <= 0 ? null : rigs.Where(x => x.Trusted && x.Role == 2).ElementAtOrDefault(cSendRig.SelectedIndex - 1);
        string key = tPoolKey.Text;
        bSend.Enabled = false;
        tAnswer.Text = "Waiting for " + (target == null ? "this rig" : target.Name) + "...";
        // The stopwatch covers the whole round trip, including the network.
        Stopwatch sw = Stopwatch.StartNew();
        UpdateSnap();
        // A remote chat may take up to 600000 ms, which is 10 minutes.
        Task.Factory.StartNew(() => target == null ? ChatLocal(body) : CallRig(target, key, "chat", new Dictionary<string, object> { { "body", body } }, 600000))
            .ContinueWith(t => BeginInvoke(new Action(() => {
                bSend.Enabled = true;
                if (t.Exception != null) {
                    tAnswer.Text = "Error: " + t.Exception.InnerException.Message;
                    return;
                }
                string answer = t.Result;
                string speed = string.Empty;
                // Reads choices[0].message.content and timings.predicted_per_second. If any of
                // these fail, the raw reply is shown with no speed.
                try {
                    Dictionary<string, object> reply = PoolNet.Parse(t.Result);
                    object[] choices = (object[])reply["choices"];
                    Dictionary<string, object> message = ((Dictionary<string, object>)choices[0])["message"] as Dictionary<string, object>;
                    answer = PoolNet.S(message, "content");
                    object timings;
                    if (reply.TryGetValue("timings", out timings))
                        speed = "   " + Convert.ToDouble(((Dictionary<string, object>)timings)["predicted_per_second"]).ToString("0.0") + " tok/s";
                } catch { }
                // For example, this shows "...[this rig, 12.3 s   25.4 tok/s]".
                tAnswer.Text = answer + "\r\n\r\n[" + (target == null ? "this rig" : target.Name) + ", " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s" + speed + "]";
            })));
    }

    /// <summary>
    /// Starts or stops the pool API. A failed start unchecks kRouter again.
    /// </summary>
    void RouterOn(bool on) {
        if (on) {
            if (tier < 2) {
                kRouter.Checked = false;
                return;
            }
            try {
                // The API listens on the address of the chosen network card, or on loopback when
                // no card is chosen.
                PoolNet.Nic nic = Nic(cNicReq);
                string key = tPoolKey.Text;
                // ApiKey and Targets are delegates, so the router reads the current key and rig
                // list on each request. The pool key is captured once, when the router starts.
                router = new PoolRouter {
                    ApiKey = () => snapApiKey,
                    Log = PoolLog,
                    Targets = () => rigs.Where(x => x.Trusted && x.Role == 2)
                        .Select(x => new KeyValuePair<string, Func<string, string>>(x.Name,
                            b => CallRig(x, key, "chat", new Dictionary<string, object> { { "body", b } }, 600000)))
                        .ToList()
                };
                string ip = nic != null ? nic.Ip : "127.0.0.1";
                // The port is always 8090.
                router.Start(ip, 8090);
                lRouter.Text = "API for all sub-agents: http://" + ip + ":" + 8090 + "/v1   (model: \"rig:<name>\" or leave it out). "
                             + (snapApiKey == string.Empty ? "Tip: set an API key on Tune." : "Uses your API key.");
                lRouter.Tag = "fixed";
                lRouter.ForeColor = Th.Good;
                PoolLog("Pool API on " + ip + ":" + 8090);
            } catch (Exception ex) {
                MessageBox.Show(this, "Could not start the pool API: " + ex.Message);
                // The flag is raised while unchecking, so the change counts as code-driven.
                loading = true;
                kRouter.Checked = false;
                loading = false;
            }
        } else {
            if (router != null) router.Stop();
            router = null;
            lRouter.ForeColor = Th.Muted;
            PoolLog("Pool API stopped.");
        }
    }

    /// <summary>
    /// Hashes every part of the selected model here, then asks each trusted rig for the hash of
    /// each part by file name.
    /// </summary>
    void VerifyModels() {
        if (model == null) {
            MessageBox.Show(this, "Pick a model on Setup first.");
            return;
        }
        List<string> files = Gguf.Parts(model.Path);
        List<PoolRig> others = rigs.Where(x => x.Trusted).ToList();
        string key = tPoolKey.Text;
        PoolLog("Checking SHA-256 of " + files.Count + " model file(s) here and on " + others.Count + " rig(s)... (big models take minutes)");
        Status("Checking model files with SHA-256...", null);
        // The total byte count drives the progress percent, and Math.Max(1, ...) avoids dividing
        // by zero.
        double totalB = files.Sum(x => new FileInfo(x).Length);
        double doneB = 0;
        Task.Factory.StartNew(() => {
            Dictionary<string, string> mine = new Dictionary<string, string>();
            foreach (string file in files) {
                FileInfo fi = new FileInfo(file);
                // Path, size and write time form the cache key, so a changed file is hashed again
                // while an unchanged one reuses its hash.
                string cacheKey = file + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string sha;
                // hashCache is locked around every access because this code runs on a worker
                // thread.
                lock (hashCache) hashCache.TryGetValue(cacheKey, out sha);
                if (sha == null) {
                    double before = doneB;
                    double len = fi.Length;
                    // pr is the fraction of the current file. With parts of 4 GB and 6 GB and the
                    // second half done, progress is (4 + 0.5 × 6) / 10 × 100 = 70%.
                    sha = PoolNet.FileSha256(file, pr => Progress("Checking model files (SHA-256)", (before + pr * len) / Math.Max(1d, totalB) * 100d));
                    lock (hashCache) hashCache[cacheKey] = sha;
                }
                doneB += fi.Length;
                Progress("Checking model files (SHA-256)", doneB / Math.Max(1d, totalB) * 100d);
                // Hashes are keyed by file name only, so other rigs are asked for the name, not
                // this rig's path.
                mine[Path.GetFileName(file)] = sha;
                PoolLog("this rig  " + Path.GetFileName(file) + "  " + sha.Substring(0, 16) + "...");
            }
            foreach (PoolRig r in others) {
                int match = 0, differ = 0, missing = 0;
                foreach (KeyValuePair<string, string> f in mine) {
                    try {
                        // Each remote hash may take up to 3600000 ms, which is an hour.
                        Dictionary<string, object> reply = PoolNet.Parse(CallRig(r, key, "hash", new Dictionary<string, object> { { "file", f.Key } }, 3600000));
                        if (PoolNet.S(reply, "sha256") == f.Value) match++;
                        else differ++;
                    } catch {
                        // Any failure, including a timeout, counts the file as missing.
                        missing++;
                    }
                }
                // A difference wins over missing files. Three parts with 2 matching and 1 failing
                // give "2 match, 1 missing".
                r.Status = differ > 0 ? "model files DIFFER" : missing > 0 ? match + " match, " + missing + " missing" : "model files match (SHA-256)";
                PoolLog(r.Name + ": " + r.Status);
            }
        }).ContinueWith(t => BeginInvoke(new Action(() => {
            FillRigs();
            // An exception from the local hashing ends the task, and its inner message is shown.
            Status(t.Exception != null ? "Check failed: " + t.Exception.InnerException.Message : "SHA-256 check done (see Activity).", t.Exception != null ? Th.Bad : Th.Good);
            ProgressDone(t.Exception != null ? "SHA-256 check failed" : "SHA-256 check done", t.Exception != null ? Th.Bad : Th.Good, false);
        })));
    }
}
