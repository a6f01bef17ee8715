/*
 * Turns the planned flag pairs into a llama-server command line and checks each flag against the
 * server's own --help output. It shows that command, writes it to a batch file, and runs the
 * footer progress bar. While a model loads it measures disk reads, NIC bytes sent and what each
 * helper reports received, and turns these into a percent and time left. ModelLoadStart resets the
 * shared counters and dictionaries, then SampleLive and PollHelpers fill them. LoadPhase, LoadDot
 * and ReadPlacement are fed llama.cpp log lines, and ModelReady closes the load. BuildMap draws
 * the route from this rig through its helpers from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class MainForm : Form {
  /// <summary>
  /// Collapses every -ot pair into a single "-ot" at the spot of the first one, with all values
  /// joined by commas. Flags that LlamaHas rejects are dropped and kept in droppedFlags. A null
  /// second element means a flag with no value. Example: [-ot a], [-c 4096], [-ot b] gives -ot
  /// "a,b" -c 4096.
  /// </summary>
  List<string> Finish(List<string[]> pairs) {
    var otValues = pairs.Where(x => x[0]=="-ot").Select(x => x[1]).ToList();
    var args = new List<string>();
    bool put = false;
    var dropped = new List<string>();
    foreach (var p in pairs) {
      if (p[0]=="-ot") { if (!put) { args.Add("-ot"); args.Add(string.Join(",", otValues.ToArray())); put = true; } }
      else if (!LlamaHas(p[0])) dropped.Add(p[0]);
      else { args.Add(p[0]); if (p[1]!=null) args.Add(p[1]); }
    }
    droppedFlags = dropped;
    return args;
  }
  // Which flags this llama.cpp really has - read from its own --help, so we never pass one it doesn't know
  bool LlamaHas(string flag) { return llamaFlags==null || llamaFlags.Count<30 || llamaFlags.Contains(flag); }
  /// <summary>
  /// Reads the server's --help once per binary and keeps the set of flag-like tokens in llamaFlags.
  /// If the exe is missing this returns without changing anything. Any exception leaves llamaFlags
  /// null, which makes LlamaHas accept every flag.
  /// </summary>
  void ReadLlamaFlags() {
    try {
      string exe = Path.Combine(tLlama.Text, "llama-server.exe");
      if (!File.Exists(exe)) return;
      // Cache key is path plus last-write ticks, so a replaced llama-server.exe is read again and
      // an unchanged one is skipped.
      string key = exe + "|" + new FileInfo(exe).LastWriteTimeUtc.Ticks;
      if (key == llamaFlagsFor) return;
      string help = Hw.Shell(exe, "--help", tLlama.Text, 30000, RocmBin());
      var set = new HashSet<string>();
      // The lookbehind stops a match inside a hyphenated word, so "multi-gpu" does not yield
      // "-gpu".
      foreach (Match m in Regex.Matches(help ?? string.Empty, @"(?<![\w-])(--?[A-Za-z][\w-]*)")) set.Add(m.Groups[1].Value);
      // Fewer than 30 flags is treated as unusable help text. llamaFlagsFor is then not updated,
      // so the next call tries again.
      if (set.Count >= 30) { llamaFlags = set; llamaFlagsFor = key; } else llamaFlags = null;
    } catch { llamaFlags = null; }
  }
  /// <summary>
  /// Each argument is quoted by Q. With hideKey, only the token right after --api-key is masked,
  /// and i &gt; 0 keeps a[i-1] in range. The extra-arguments box goes in unquoted, after its line
  /// breaks become spaces.
  /// </summary>
  string CommandLine(bool hideKey) {
    List<string> a = Args(false);
    var sb = new StringBuilder();
    for (int i = 0; i < a.Count; i++) sb.Append(' ').Append(Q(hideKey && i > 0 && a[i-1]=="--api-key" ? "********" : a[i]));
    string extra = (tExtra.Text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
    if (extra != string.Empty) sb.Append(' ').Append(extra);
    return sb.ToString();
  }
  string Server { get { return Path.Combine(tLlama.Text, "llama-server.exe"); } }
  void UpdateCommand() {
    // Returns until the controls it reads have been created.
    if (tCmd == null || cFa == null || sCtx == null) return;
    // An exception from building the arguments is shown in parentheses in the command box rather
    // than thrown.
    try { tCmd.Text = Q(Server) + CommandLine(true); } catch (Exception ex) { tCmd.Text = "(" + ex.Message + ")"; }
    if (lApiInfo != null) {
      string host = tier >= 1 ? tHost.Text.Trim() : "127.0.0.1";
      if (host == string.Empty || host == "0.0.0.0") host = "<this PC's IP>";
      lApiInfo.Text = "OpenAI-compatible API:\r\nhttp://" + host + ":" + nPort.Value + "/v1\r\n"
        + (tier >= 1 && tApiKey.Text != string.Empty ? "API key: required (Bearer)" : "API key: none")
        + "\r\nWorks with apps that take an OpenAI base URL (Open WebUI, Continue, SillyTavern...).";
    }
  }
  /// <summary>
  /// Writes a runnable .bat that changes to the llama.cpp folder, sets up ROCm when RocmBin()
  /// returns a folder, and starts the server with the real, unmasked key.
  /// </summary>
  void WriteBat(string path) {
    var sb = new StringBuilder();
    sb.AppendLine("@echo off");
    sb.AppendLine(":: made with LabHerd 5.9");
    sb.AppendLine("cd /d " + Q(tLlama.Text));
    string rb = RocmBin();
    if (rb != null) {
      sb.AppendLine("set \"PATH=" + rb + ";%PATH%\"");
      foreach (KeyValuePair<string, string> kv in Rocm.Vars(rb)) sb.AppendLine("set \"" + kv.Key + "=" + kv.Value + "\"");
    }
    // Every % is doubled because cmd would otherwise read %...% in the arguments as variable
    // references.
    sb.AppendLine(Q(Server) + CommandLine(false).Replace("%", "%%"));
    sb.AppendLine("pause");
    // UTF8Encoding(false) writes no byte-order mark, so the file starts with @echo off itself.
    File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
  }
  // ---------- live progress under the main deck (every long task shows this) ----------
  static string Dur(double s) {
    // Times under 1 s show as 1 s. Examples: 45 gives "45 s", 125 gives "2 min 05 s", 3725 gives
    // "1 h 2 min".
    s = Math.Max(1, s);
    return s < 60 ? s.ToString("0") + " s" : s < 3600 ? ((int)(s / 60)) + " min " + ((int)(s % 60)).ToString("00") + " s" : ((int)(s / 3600)) + " h " + ((int)((s % 3600) / 60)) + " min";
  }
  // what: "What the bar is tracking", pct: 0..100, or -1 for "working but unmeasurable".
  void Progress(string what, double pct = -1) {
    // May be called from worker threads, so the call is re-posted to the UI thread.
    if (InvokeRequired) { BeginInvoke(new Action(delegate { Progress(what, pct); })); return; }
    // The clock restarts only for a new label or when the bar was off, so repeated updates of one
    // task keep counting its elapsed time.
    if (!progOn || what != progWhat) { progStart = DateTime.Now; progWhat = what; }
    // Setting hideBarAt to MaxValue cancels any pending auto-hide from an earlier ProgressDone.
    progOn = true; progPct = pct; hideBarAt = DateTime.MaxValue;
    DrawProgress();
  }
  void DrawProgress() {
    if (!progOn) return;
    double el = (DateTime.Now - progStart).TotalSeconds;
    // Time left is linear: elapsed * (100 - p) / p. For example 30 s at 25% gives 90 s. It is
    // shown only from 2% up to below 100%, since tiny percents give wild guesses.
    string txt = progPct < 0 ? progWhat + "  -  " + Dur(el) :
      progWhat + "  " + progPct.ToString("0") + "%" + (progPct >= 2 && progPct < 100 ? "  -  about " + Dur(el * (100 - progPct) / progPct) + " left" : string.Empty);
    footBar.Visible = true; footBar.Set(progPct, txt, null);
  }
  void ProgressDone(string text, Color c, bool keepOnRun = false) {
    if (InvokeRequired) { BeginInvoke(new Action(delegate { ProgressDone(text, c, keepOnRun); })); return; }
    // Stops live redraws and shows the final text. ProgressTick hides the bar 6 s later.
    progOn = false;
    footBar.Visible = true; footBar.Set(100, text, c);
    hideBarAt = DateTime.Now.AddSeconds(6);
    if (keepOnRun) runBar.Set(100, text, c);
  }
  void ProgressTick() {
    // Hides the footer bar once the deadline set by ProgressDone has passed.
    if (DateTime.Now > hideBarAt) { footBar.Visible = false; hideBarAt = DateTime.MaxValue; }
    // Live sampling runs only while a load is underway, the server process is running, or the
    // expert page is visible.
    if (modelLoading || ((proc != null && !proc.HasExited) || (pgExpert != null && pgExpert.Visible))) {
      SampleLive();
      if (lBwNow != null) lBwNow.Text = "Now sending to helpers: " + Rate(netRate) + (bwActive > 0 ? "   (limit " + BwNames[bwActive] + " on)" : "") + (bwPending ? "   - press Apply limit" : "");
    }
    // During a load, ShowModelLoad owns the bars, so the generic progress text is not drawn over
    // it.
    if (modelLoading) { ShowModelLoad(); return; }
    if (progOn) DrawProgress();
  }
  // ---------- watch a model load, and where the model is going to live ----------
  void ModelLoadStart() {
    modelLoading = true; loadStart = DateTime.Now; loadDots = 0; loadPhase = "Starting llama.cpp"; lastNews = DateTime.Now;
    // netBase = -1 makes the first NIC sample of this load the baseline for netSentLoad.
    netBase = -1; netSentLoad = 0; diskReadLoad = 0;
    rxBase.Clear(); rxGB.Clear(); rxRate.Clear(); rxLast.Clear(); rxLastT.Clear();
    actual.Clear(); offloaded = string.Empty;
    ShowModelLoad();
  }
  /// <summary>
  /// Uses decimal units, so 2.5e9 shows as "2.5 GB/s". Anything below 1000 B/s shows as "0 MB/s".
  /// </summary>
  static string Rate(double bps) { return bps >= 1e9 ? (bps / 1e9).ToString("0.0") + " GB/s" : bps >= 1e6 ? (bps / 1e6).ToString("0") + " MB/s" : bps >= 1000 ? (bps / 1000).ToString("0") + " KB/s" : "0 MB/s"; }
  void SampleLive() {
    DateTime now = DateTime.Now;
    // what we are sending to helpers (each tick)
    long out1, in1; PoolNet.Nic nic = Nic(cNicXfer);
    if (PoolNet.NicBytes(nic != null ? nic.Ip : string.Empty, out out1, out in1)) {
      // The rate is the byte delta over time. Gaps of 0.2 s or less are skipped to avoid dividing
      // by almost nothing, and Math.Max keeps a counter reset from giving a negative rate.
      if (netLast >= 0) { double dt = (now - netLastT).TotalSeconds; if (dt > 0.2) netRate = Math.Max(0, (out1 - netLast) / dt); }
      if (modelLoading && netBase < 0) netBase = out1;
      netLast = out1; netLastT = now;
      if (modelLoading && netBase >= 0) netSentLoad = out1 - netBase;
    }
    // how much is coming off the drive. starting the counter is slow, so it is done once; on PCs where it
    // cannot be read this stays off and the bar uses the size estimate instead
    if (!diskTried) { diskTried = true;
      // The first NextValue of a rate counter returns 0, so it is read once here to prime it.
      try { diskCtr = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total"); diskCtr.NextValue(); } catch { diskCtr = null; }
    }
    if (diskCtr != null) {
      try { double dt = (now - diskLastT).TotalSeconds; double v = diskCtr.NextValue(); diskRate = v;
            // Rate times interval adds up the bytes read. The interval is capped at 5 s so a long
            // gap, or the first tick after diskLastT was never set, cannot add a huge amount.
            if (modelLoading) diskReadLoad += v * Math.Min(5, dt); } catch { diskCtr = null; }
    }
    diskLastT = now;
    // Anything over 5 MB/s counts as progress for the "nothing moving" warning.
    if (netRate > 5e6 || diskRate > 5e6) lastNews = now;
    // what EACH helper says it has received - asked in the background, and measured from when that host
    // asked, so the bar never says more than what is actually there; skipped while one is already in
    // the air, because a helper on a bad network takes longer to answer than the 2 s between asks
    if (modelLoading && rpcEndpoints.Count > 0) {
      if ((now - helperPollAt).TotalSeconds >= 2 && !helperPollBusy) PollHelpers();
    }
  }
  // every helper, off the screen's own thread, every couple of seconds while loading
  bool helperPollBusy;
  DateTime helperPollAt = DateTime.MinValue;
  /// <summary>
  /// Key and helper list are taken on the UI thread before the background task runs. Each helper
  /// gets a "status" call with a 4000 timeout, and any that fail or give a non-numeric rx are left
  /// out of the results.
  /// </summary>
  void PollHelpers() {
    helperPollBusy = true; helperPollAt = DateTime.Now;
    string key = tPoolKey.Text;
    List<PoolRig> hs = rigs.Where(x => x.Rpc != string.Empty).ToList();
    Task.Factory.StartNew(delegate {
      var r = new Dictionary<string, long>();
      foreach (PoolRig x in hs) {
        try {
          Dictionary<string, object> d = PoolNet.Parse(CallRig(x, key, "status", null, 4000));
          long v; if (long.TryParse(PoolNet.S(d, "rx"), out v)) r[x.Rpc] = v;
        } catch { }
      }
      return r;
    }).ContinueWith(delegate(Task<Dictionary<string, long>> t) {
      // Results are applied on the UI thread, where helperPollBusy is cleared so SampleLive can
      // poll again.
      BeginInvoke(new Action(delegate {
        helperPollBusy = false;
        DateTime now = DateTime.Now;
        foreach (KeyValuePair<string, long> s in t.Result) {
          string id = s.Key;
          // A helper's first report becomes its baseline, so rxGB counts only what arrived after
          // polling began.
          if (!rxBase.ContainsKey(id)) rxBase[id] = s.Value;
          // The rate needs more than 0.3 s between replies. Above 5 MB/s it also refreshes
          // lastNews.
          if (rxLast.ContainsKey(id)) { double dt = (now - rxLastT[id]).TotalSeconds; if (dt > 0.3) rxRate[id] = Math.Max(0, (s.Value - rxLast[id]) / dt); if (rxRate[id] > 5e6) lastNews = now; }
          // Dividing by 1073741824 (2^30) turns the byte count into GiB.
          rxLast[id] = s.Value; rxLastT[id] = now; rxGB[id] = (s.Value - rxBase[id]) / 1073741824.0;
        }
      }));
    });
  }
  void ReadPlacement(string s) {
    // Matches log lines such as "CUDA0 model buffer size = 1234.5 MiB" and adds the size, in GiB,
    // to that device's slot: 0 model, 1 KV, 2 compute. Invariant culture parses the dot as the
    // decimal point.
    var m = Regex.Match(s, @"(\S+)\s+(model|KV|compute) buffer size\s*=\s*([\d.]+)\s*MiB");
    if (m.Success) { string dev = m.Groups[1].Value; double[] r; if (!actual.TryGetValue(dev, out r)) actual[dev] = r = new double[3];
      r[m.Groups[2].Value == "model" ? 0 : m.Groups[2].Value == "KV" ? 1 : 2] += double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) / 1024.0; }
    var off = Regex.Match(s, @"offloaded (\d+)/(\d+) layers to GPU");
    // Keeps the last "offloaded N/M layers to GPU" text for the summary in ModelReady.
    if (off.Success) offloaded = off.Value;
  }
  // The {model, KV, work} that llama.cpp reported for ONE place over the whole load, in GB
  double[] ActualFor(int loc) {
    // Returns null before any buffer line has been read, and also when nothing matches this place.
    if (actual.Count == 0) return null;
    List<Gpu> used = Used(); double[] r = new double[3]; bool hit = false;
    foreach (KeyValuePair<string, double[]> kv in actual) {
      string dev = kv.Key; bool m;
      // A remote device also matches a buffer name that contains its host, but only if it is the
      // only remote device on that host. Otherwise the buffer could belong to any of them.
      if (loc >= 0) m = dev == used[loc].Id || dev == used[loc].Buft || (used[loc].Remote && used[loc].Host != string.Empty && dev.Contains(used[loc].Host) && used.Count(g => g.Remote && g.Host == used[loc].Host) == 1);
      else          m = loc == -1 && (dev.StartsWith("CPU") || dev.Contains("Host"));
      if (m) { for (int i = 0; i < 3; i++) r[i] += kv.Value[i]; hit = true; }
    }
    return hit ? r : null;
  }
  Color LocColor(int loc) {
    List<Gpu> used = Used();
    // -1 is system RAM and anything below -1 is the drive. GPU indexes cycle through the palette
    // with modulo.
    if (loc == -1) return Th.RamColor;
    if (loc < -1)  return Th.DriveColor;
    // a helper that splits across its own RAM and its GPUs shows as two different colours on the map
    return used[loc].Remote && used[loc].Kind == "CPU" ? Th.Mix(Th.RamColor, Th.Brand2, 0.35) : Th.GpuColors[loc % Th.GpuColors.Length];
  }
  /// <summary>
  /// Rebuilds the map's stops, each a rig with its devices, and hops, the links between them. live
  /// shows each helper's receive progress, and otherwise llama.cpp's reported placement is shown
  /// when there is one.
  /// </summary>
  void BuildMap(PoolMap m, bool live) {
    if (m == null) return;
    m.Stops.Clear(); m.Hops.Clear();
    // With no model or plan the map is emptied and layer colours set to an empty array.
    if (model == null || Plan.Count == 0) { m.CoreCol = new Color[0]; m.Invalidate(); return; }
    List<Gpu> used = Used(); List<Tier> tt = Tiers(); int n = used.Count;
    int outAt = OutputLoc(), draftAt = DraftLoc();
    m.CoreCol = Plan.Select(r => LocColor(r.CoreAt)).ToArray();
    m.ExpCol  = Plan.Select(r => LocColor(r.Experts > 0 ? r.ExpAt : r.CoreAt)).ToArray();
    string me = tRigName != null && tRigName.Text.Trim() != string.Empty ? tRigName.Text.Trim() : Environment.MachineName;
    Func<int, MapDev> devAt = delegate(int loc) {
      // Tiers() is indexed 0..n-1 for devices, n for RAM and n+1 for the drive.
      Tier tr = loc >= 0 ? tt[loc] : (loc == -1 ? tt[n] : tt[n + 1]);
      IEnumerable<int> core = Plan.Where(r => r.CoreAt == loc).Select(r => r.Layer);
      // Experts are listed apart only when they sit somewhere other than their layer's core.
      IEnumerable<int> exp  = Plan.Where(r => r.Experts > 0 && r.ExpAt == loc && r.CoreAt != loc).Select(r => r.Layer);
      string lay = core.Any() ? "layers " + Ranges(core) : string.Empty;
      if (exp.Any()) lay += (lay == string.Empty ? string.Empty : "  +  ") + "experts of " + Ranges(exp);
      var extra = new List<string>();
      // The output layer shows on RAM when OutputLoc() is negative.
      if (loc >= 0 && loc == outAt || loc == -1 && outAt < 0) extra.Add("output");
      if (loc >= 0 && loc == draftAt) extra.Add("draft/MTP");
      if (loc == -1) extra.Add("embeddings");
      string nm = loc >= 0 ? (used[loc].Remote ? (used[loc].Kind=="CPU" ? "RAM" : ShortGpu(used[loc].Name)) : used[loc].Id + " " + ShortGpu(used[loc].Name)) : (loc == -1 ? "RAM" : "Drive");
      var dv = new MapDev { Name = nm + (extra.Count > 0 ? "  (+ " + string.Join(", ", extra.ToArray()) + ")" : string.Empty), Layers = lay, Used = tr.UsedGB, Cap = loc == -2 ? 0 : tr.CapGB,
        Col = LocColor(loc), Bad = loc != -2 && tr.UsedGB > tr.CapGB + 0.05 };
      double[] a = live ? null : ActualFor(loc);
      if (a != null) dv.Detail = "llama.cpp put " + a[0].ToString("0.0") + " GB" + (a[1] > 0.01 ? " + KV " + a[1].ToString("0.0") : string.Empty) + (a[2] > 0.01 ? " + work " + a[2].ToString("0.0") : string.Empty) + " here";
      else dv.Detail = loc == -2 ? tr.UsedGB.ToString("0.0") + " GB read as needed (slowest)" : tr.UsedGB.ToString("0.0") + " of " + tr.CapGB.ToString("0.0") + " GB" + (dv.Bad ? "  - TOO FULL" : string.Empty);
      if (live && loc >= 0 && used[loc].Remote) {
        // rxGB is per host, so progress compares it with the total planned for every device on
        // that host, capped at 1.
        string h = used[loc].Host; double tot = Enumerable.Range(0, n).Where(i => used[i].Remote && used[i].Host == h).Sum(i => tt[i].UsedGB);
        double got;
        if (rxGB.TryGetValue(h, out got) && tot > 0) {
          dv.Progress = Math.Min(1, got / tot);
          double ra; dv.Detail = "received " + got.ToString("0.0") + " of " + tot.ToString("0.0") + " GB" + (rxRate.TryGetValue(h, out ra) ? "  -  " + Rate(ra) : string.Empty);
        } else dv.Detail = "waiting for its layers...";
      }
      return dv;
    };
    MapStop first = new MapStop { Rig = "This rig  (" + me + ")", Sub = "starts every word" + (rpcEndpoints.Count > 0 ? "  -  master" : string.Empty) };
    first.Devs.Add(devAt(-1));
    // The drive gets a box only when the plan uses it or its tier holds more than 0.05 GB.
    if (Plan.Any(r => r.CoreAt == -2 || r.ExpAt == -2) || tt[n + 1].UsedGB > 0.05) first.Devs.Add(devAt(-2));
    m.Stops.Add(first);
    // Put ONE GPU's part each, on the host that really has it.
    string cur = "local";
    PoolNet.Nic lnic = Nic(cNicXfer);
    // 1.2 ms per network hop for a 10 Gbit/s link, 3.5 ms otherwise. These are the shown figures,
    // not measured ones.
    double rtt = lnic != null && lnic.Bps >= 10000000000L ? 1.2 : 3.5;   // 10 GbE LAN vs anything else
    foreach (int loc in DevOrder()) {
      // Devices with no layers are skipped, unless they hold the output or draft, so that hop
      // still shows.
      if (!Plan.Any(r => r.CoreAt == loc || (r.Experts > 0 && r.ExpAt == loc))) {
        if (loc != outAt && loc != draftAt) continue;   // a helper hosting only the output/MTP still gets a stop so the hop is real
      }
      string h = used[loc].Remote ? used[loc].Host : "local";
      // A new stop and hop begin each time the host changes, so devices on one rig share a stop.
      if (h != cur || m.Stops.Count == 0) {
        m.Hops.Add(h != cur ? "network\r\n+" + rtt.ToString("0.0") + " ms" : "same rig");
        bool gone = used[loc].Remote && rigs.Any(r => r.Rpc == used[loc].Host && !r.Online);
        m.Stops.Add(new MapStop { Rig = used[loc].Remote ? "Helper  " + used[loc].Rig : "This rig  (" + me + ")",
          Sub = used[loc].Remote ? Regex.Replace(used[loc].Host, @":\d+$", string.Empty) + (gone ? "  -  OFFLINE" : "  -  lends its " + (used.Count(g => g.Remote && g.Host == used[loc].Host && g.Kind == "CPU") > 0 ? "GPUs / RAM" : "GPUs")) : "its GPUs",
          Helper = used[loc].Remote, Offline = gone });
        cur = h;
      } else if (m.Stops.Count == 1 && h == "local") m.Stops[0].Sub = "starts every word, then its GPUs";
      m.Stops[m.Stops.Count - 1].Devs.Add(devAt(loc));
    }
    // A chain that ends on a helper gets a last hop back to this rig, which picks the next word.
    if (cur != "local") {
      m.Hops.Add("network\r\n+" + rtt.ToString("0.0") + " ms");
      m.Stops.Add(new MapStop { Rig = "This rig  (" + me + ")", Sub = "picks the next word" });
      m.Stops.Last().Devs.Add(new MapDev { Name = "back here", Detail = "the answer comes back", Col = Th.Accent });
    }
    m.Invalidate();
  }
  // what the main deck's map looks like right now: its own height, the boxes under it, and the
  // board below those
  void LayoutPlaceMap() {
    // Steps go top to bottom, each control placed under the one above, so the order matters. The
    // board never drops below 150 px.
    if (mapCard == null) return;
    placeMap.Visible = !mapHidden;
    bMapHide.Text = mapHidden ? "Show map" : "Hide map";
    placeMap.Height = placeMap.NeedHeight();
    mapCard.Height = mapHidden ? 48 : placeMap.Height + 70;
    lBoardNote.Top = mapCard.Bottom + 6;
    board.Top = lBoardNote.Bottom + 4;
    // what is left of the window under the banner, after the fixed parts - and never below a workable minimum
    int inner = ClientSize.Height - header.Height - nav.Height - BannerH - 30;
    board.Height = Math.Max(150, inner - board.Top - 10);
    LayoutLanes();
  }
  void LayoutRun() {
    if (runMap == null) return;
    // Same layout pattern as the map: the map sets its height, then the log fills what is left,
    // with at least 150 px.
    runMap.Height = runMap.NeedHeight(); runMap.Width = tLog.Width;
    lLive.Width = tLog.Width - 4;
    tLog.Top = runMap.Bottom + 8;
    int inner = ClientSize.Height - header.Height - nav.Height - BannerH - 30;
    tLog.Height = Math.Max(150, inner - tLog.Top - 12);
  }
  /// <summary>
  /// The percent comes from the best source at hand. Warming up is 98%. Then log dots count at
  /// 0.97% each, capped at 97%. Then measured bytes over expected bytes, capped at 96%. Last comes
  /// elapsed time against estLoadSec, capped at 90% and marked "(estimate)".
  /// </summary>
  void ShowModelLoad() {
    DateTime now = DateTime.Now; double el = (now - loadStart).TotalSeconds; double GB = 1024.0 * 1024 * 1024;
    double frac; string left; string est = string.Empty;
    List<Gpu> used = Used(); List<Tier> tt = Tiers();
    bool anyRemote = used.Any(g => g.Remote) && rpcEndpoints.Count > 0;
    double remGB = Enumerable.Range(0, used.Count).Where(i => used[i].Remote).Sum(i => tt[i].UsedGB);
    double denom = Math.Max(1.0, estLoadGB);
    // Example: estLoadGB 20, 5 GB read, no helpers gives 25%. At 60 s that means 60*75/25 = 180 s,
    // shown as "about 3 min 00 s left".
    double got   = (diskReadLoad + (anyRemote ? netSentLoad : 0)) / GB;
    double total = denom + (anyRemote ? remGB : 0);
    if (loadPhase == "Warming up") { frac = 98; left = "almost ready"; }
    else if (loadDots > 0) { frac = Math.Min(97, loadDots * 0.97); left = loadDots >= 2 ? "about " + Dur(el * (100 - loadDots) / loadDots) + " left" : "working out the time"; }
    else if ((diskCtr != null || anyRemote) && got > 0.05) { frac = Math.Min(96, got / Math.Max(0.5, total) * 100.0); left = frac >= 2 ? "about " + Dur(el * (100 - frac) / Math.Max(1, frac)) + " left" : "working out the time"; }
    else { frac = Math.Min(90, el / Math.Max(10, estLoadSec) * 90.0); left = "about " + Dur(Math.Max(5, estLoadSec - el)) + " left"; est = " (estimate)"; }
    // ---- "0% after 13 minutes" looked exactly like a crash - say what IS moving, and how long since ----
    double since = (now - lastNews).TotalSeconds;
    string nums = (diskCtr != null ? "  |  disk " + Rate(diskRate) : string.Empty) + (anyRemote ? "  |  to helpers " + Rate(netRate) : string.Empty);
    // After 40 s without news, the bar and live line turn to the warning colour and say how long
    // nothing has moved.
    string stuck = since > 40 ? "  |  nothing moving for " + Dur(since) + (anyRemote ? " - see the helpers below / Activity on Expert" : " - see the log below") : string.Empty;
    string txt = loadPhase + "  " + frac.ToString("0") + "%" + est + "  -  " + left + "  -  " + Dur(el) + " so far" + nums + stuck;
    lastLoadPct = frac;
    runBar.Set(frac, txt, stuck != string.Empty ? Th.Warn : (Color?)null);
    NotReady("Loading " + frac.ToString("0") + "% - not ready yet", Th.Accent);
    footBar.Visible = true; footBar.Set(frac, loadPhase + "  " + frac.ToString("0") + "%  -  " + left + (stuck != string.Empty ? "  - nothing moving" : string.Empty), null);
    // Keeps the footer bar from auto-hiding for as long as the load runs.
    hideBarAt = DateTime.MaxValue;
    lLive.Text = "Reading from disk: " + (diskCtr != null ? Rate(diskRate) + " (" + (diskReadLoad / GB).ToString("0.0") + " GB so far)" : "not measurable here")
      + (anyRemote ? "     Sending to helpers: " + Rate(netRate) + " (" + (netSentLoad / GB).ToString("0.0") + " of ~" + remGB.ToString("0") + " GB"
                   + (kRpcCache != null && kRpcCache.Checked ? ", less if they have it cached" : string.Empty) + ")" : string.Empty)
      + "     Last news from llama.cpp: " + (since < 2 ? "just now" : Dur(since) + " ago");
    lLive.ForeColor = stuck != string.Empty ? Th.Warn : Th.Muted;
    BuildMap(runMap, true); LayoutRun();
  }
  /// <summary>
  /// Phases only move forward, from Starting llama.cpp to Loading the model to Warming up. Lines
  /// seen after the load are ignored.
  /// </summary>
  void LoadPhase(string s) {
    if (!modelLoading) return;
    if (s.Contains("warming up") || s.Contains("llama_context:") || s.Contains("llama_kv_cache")) { if (loadPhase != "Warming up") { loadPhase = "Warming up"; ShowModelLoad(); } }
    else if (loadPhase == "Starting llama.cpp" && (s.Contains("llama_model_load") || s.Contains("load_tensors") || s.Contains("llama_model_loader") || s.Contains("loading model"))) { loadPhase = "Loading the model"; ShowModelLoad(); }
  }
  /// <summary>
  /// Each progress dot llama.cpp prints adds one point, up to 100, and counts as news.
  /// </summary>
  void LoadDot() { if (!modelLoading) return; lastNews = DateTime.Now; loadDots = Math.Min(100, loadDots + 1); if (loadPhase == "Starting llama.cpp") loadPhase = "Loading the model"; ShowModelLoad(); }
  void ModelReady() {
    // Guards against a second ready signal after the load has finished.
    if (!modelLoading) return;
    modelLoading = false;
    string done = "Loaded in " + Dur((DateTime.Now - loadStart).TotalSeconds);
    runBar.Set(100, done, Th.Good); footBar.Set(100, "Model loaded", Th.Good); hideBarAt = DateTime.MaxValue;
    string[] side = actual.Select(kv => kv.Key + " " + kv.Value[0].ToString("0.0") + " GB" + (kv.Value[1] > 0.01 ? " + KV " + kv.Value[1].ToString("0.0") : string.Empty)).ToArray();
    lLive.Text = side.Length > 0 ? "llama.cpp put:  " + string.Join("   |   ", side) + (offloaded != string.Empty ? "     (" + offloaded + ")" : string.Empty) : "Loaded. (llama.cpp did not report its buffers.)";
    lLive.ForeColor = Th.Good;
    // ---- record exactly what went where on THIS machine, so "why is my context 8k" has an answer in the log ----
    if (side.Length > 0) Log("[where llama.cpp put it: " + string.Join("; ", side) + (offloaded != string.Empty ? "; " + offloaded : string.Empty) + "]");
    BuildMap(runMap, false); LayoutRun();
    if (shelfSeen != string.Empty) { Log("[expert shelf: " + shelfSeen + "]"); lLive.Text += "     Expert shelf: " + shelfSeen; }
    // The ready state is set here only when WarmUp() returns false.
    if (!WarmUp()) SetReady(true, "(loaded in " + Dur((DateTime.Now - loadStart).TotalSeconds) + ")");
  }
}
