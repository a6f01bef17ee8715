/*
 * Decides where each model layer's dense part and expert weights live: local GPUs, remote helper
 * devices, host RAM or the drive. From that placement it tallies usage per tier and estimates
 * tokens per second and load time. AutoPlaceCore sets how many layers go to remote devices, carves
 * that block out of Plan, and passes the other rows to PlaceLocal, which fills local GPUs from the
 * last rows backward. Location codes are a device index for values of 0 or more, -1 for RAM and -2
 * for the drive, with -3 marking experts not yet placed. Tiers turns those codes on the shared
 * LayerPlan rows into totals, and Estimate costs them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;

partial class MainForm : Form {
  // Core first, overflow next, expert-weighted MoE layers only to spare VRAM.
  List<int> AutoPlaceCore(out int R) {
    List<Gpu> u = Used();
    double gb = 1073741824.0;
    int n = Plan.Count;
    // cap and cnt are indexed like u, and sizes are in GB using 2^30 bytes.
    double[] cap = u.Select(Cap).ToArray();
    // Embedding and other tensors are tallied in RAM, so they come off the RAM budget before any
    // layer is placed.
    double ram = RamCap() - (model.Sum(Cat.Embed) + model.Sum(Cat.Other)) / gb;
    var dev = DevOrder();
    // The output tensor is charged to the last device in DevOrder, which shrinks that device's
    // room for layers.
    if (dev.Count > 0) cap[dev.Last()] -= model.Sum(Cat.Output) / gb;
    var local = Enumerable.Range(0, u.Count).Where(i => !u[i].Remote).ToList();
    var remote = dev.Where(i => u[i].Remote).ToList();
    int[] cnt = new int[u.Count];
    // helper[j] is the remote CPU on the same host that takes device j's experts, or -1 when j
    // keeps its own.
    int[] helper = Enumerable.Repeat(-1, u.Count).ToArray();
    if (remote.Count > 0 && n > 0) {
      double totalGB = Plan.Sum(r => (r.Core + r.Kv + r.Experts) / gb), perLayerGB = totalGB / n;
      // Local GPU room keeps a 2% margin and RAM a 5% margin, and negative capacities count as
      // zero.
      double localCap = local.Sum(i => Math.Max(0.0, cap[i])) * 0.98;
      double ramC = Math.Max(0.0, ram) * 0.95;
      // spillTarget is what local GPUs cannot hold, or local GPUs plus RAM when rSave is checked;
      // e.g. 80 GB total, 30 GB local and 20 GB RAM with rSave gives 30 GB to place remotely.
      double spillTarget = totalGB - (rSave.Checked ? localCap + ramC : localCap);
      int rmode = rPoolSpread.Checked ? 1 : rPoolFill.Checked ? 2 : 0;

      var gpuRem = remote.Where(j => u[j].Kind != "CPU").ToList();
      if (rmode > 0) {
        double total = local.Sum(i => Math.Max(0.0, cap[i])) + gpuRem.Sum(j => Math.Max(0.0, cap[j]));
        int left = n;
        foreach (int j in gpuRem) {
          int L = (int)Math.Floor(Math.Max(0.0, cap[j]) * 0.97 / perLayerGB);
          // Fill mode gives each remote GPU every layer that fits in 97% of its room. Spread mode
          // caps that at its share of all GPU capacity, e.g. 12 of 48 GB with 40 layers gives
          // round(10). left keeps the total at or below n.
          int take = rmode == 2 ? L : Math.Min(L, (int)Math.Round(n * Math.Max(0.0, cap[j]) / Math.Max(1e-3, total)));
          take = Math.Max(0, Math.Min(left, take)); cnt[j] = take; left -= take;
        }
        // Unplaced layers beyond local GPU plus RAM room go to remote CPUs, each up to 95% of its
        // room; zeroing spillTarget skips the later passes.
        double deficit = (n - cnt.Sum()) * perLayerGB - (localCap + ramC);
        if (deficit > 0) {
          int need = (int)Math.Ceiling(deficit / perLayerGB);
          foreach (int j in remote.Where(j => u[j].Kind == "CPU")) {
            int L = Math.Max(0, Math.Min(need, (int)Math.Floor(Math.Max(0.0, cap[j]) * 0.95 / perLayerGB)));
            cnt[j] = L; need -= L;
          }
        }
        spillTarget = 0;
      }
      if (rmode == 0 && !rSave.Checked && spillTarget > 0) {
        var cands = new List<Tuple<int, double, double>>();
        // Candidates are (device, capacity GB, effective GB/s); -1 stands for all local GPUs at
        // the slowest one's speed and -2 for RAM.
        if (local.Count > 0) cands.Add(Tuple.Create(-1, localCap, local.Min(i => u[i].BwGBs) * 0.55));
        cands.Add(Tuple.Create(-2, ramC, (double)nRamBw.Value * 0.6));
        // cLoc and hLoc are average per-layer dense and expert sizes; mf is the share of experts
        // read per token, so only that share of expert bytes costs bandwidth.
        double cLoc = Plan.Average(r => (r.Core + r.Kv) / gb);
        double hLoc = Plan.Average(r => r.Experts / gb);
        double mf = model.IsMoE ? (double)Math.Max(1, ExpertsEff) / model.Experts : 1.0;
        double[] hostCap = new double[u.Count];
        // hostCap is the room left on each remote device, shared between a CPU's own layers and
        // the experts it hosts for a GPU on its host.
        foreach (int j in remote) hostCap[j] = Math.Max(0.0, cap[j]) * 0.95;
        foreach (int j in remote) {
          // With helper split on, a remote GPU pairs with the first remote CPU on its host, but
          // only when layers carry expert weights.
          int sp = HelperSplitOn && u[j].Kind != "CPU" && hLoc > 1e-3 ? remote.Where(c => u[c].Kind == "CPU" && u[c].Host == u[j].Host).DefaultIfEmpty(-1).First() : -1;
          helper[j] = sp;
          double eff = u[j].SlowLink ? 0.75 : 0.90;
          if (sp >= 0) {
            // Paired speed is bytes read per layer over the time to read the dense part from the
            // GPU plus the active experts from the CPU. Capacity counts how many dense parts fit
            // and converts them to full-layer GB. Slow links keep 75% of the speed, others 90%.
            double t = cLoc / (u[j].BwGBs * 0.55) + hLoc * mf / (u[sp].BwGBs * 0.60);
            cands.Add(Tuple.Create(j, Math.Floor(Math.Max(0.0, cap[j]) * 0.97 / Math.Max(1e-3, cLoc)) * perLayerGB, (cLoc + hLoc * mf) / t * eff));
          } else {
            cands.Add(Tuple.Create(j, Math.Max(0.0, cap[j]) * (u[j].Kind == "CPU" ? 0.95 : 0.97), u[j].BwGBs * (u[j].Kind == "CPU" ? 0.6 : 0.55) * eff));
          }
        }
        double rem = totalGB;
        // Greedy by speed: the local and RAM entries only reduce what is left, so a remote device
        // slower than both gets only what still does not fit.
        foreach (var c in cands.OrderByDescending(x => x.Item3)) {
          if (rem <= 0.001) break;
          if (c.Item1 < 0) { rem -= c.Item2; continue; }
          int j = c.Item1, sp = helper[j];
          double room = u[j].Kind == "CPU" ? Math.Min(c.Item2, hostCap[j]) : c.Item2;
          // L is the layers that fit in the room, but no more than rem needs; e.g. room 10 GB, rem
          // 5 GB, 2 GB per layer gives min(5, 3) = 3.
          int L = Math.Max(0, Math.Min((int)Math.Floor(room / perLayerGB), (int)Math.Ceiling(rem / perLayerGB)));
          // A paired GPU is also limited by how many layers' experts its helper can still hold.
          if (sp >= 0) L = Math.Min(L, (int)Math.Floor(hostCap[sp] / Math.Max(1e-3, hLoc)));
          // cnt.Sum includes earlier devices, so the total stays at or below n.
          L = Math.Max(0, Math.Min(L, n - cnt.Sum()));
          cnt[j] = L; rem -= L * perLayerGB;
          // Debiting the shared host room means a later candidate on the same host sees only what
          // remains.
          if (sp >= 0) hostCap[sp] -= L * hLoc; else if (u[j].Kind == "CPU") hostCap[j] -= L * perLayerGB;
        }
        spillTarget = 0;
      }
      if (spillTarget > 0) {
        // Reached with rSave checked and no pool mode: remote GPUs in DevOrder take the spilled
        // layers first, then remote CPUs take what still exceeds local GPU plus RAM room.
        int need = (int)Math.Min(n, Math.Ceiling(spillTarget / perLayerGB));
        foreach (int j in gpuRem) {
          int L = Math.Max(0, Math.Min(need, (int)Math.Floor(Math.Max(0.0, cap[j]) * 0.97 / perLayerGB)));
          cnt[j] = L; need -= L;
        }
        double deficit = (n - cnt.Sum()) * perLayerGB - (localCap + ramC);
        if (deficit > 0) {
          int need2 = (int)Math.Ceiling(deficit / perLayerGB);
          foreach (int j in remote.Where(j => u[j].Kind == "CPU")) {
            int L = Math.Max(0, Math.Min(need2, (int)Math.Floor(Math.Max(0.0, cap[j]) * 0.95 / perLayerGB)));
            cnt[j] = L; need2 -= L;
          }
        }
      }
    }
    R = Math.Min(n, cnt.Sum());
    double ramOut = ram;
    // Trial run on cloned capacities: k counts non-remote rows that land off the GPUs. Since
    // PlaceLocal puts GPU rows at the tail, the remote block sits after those k rows; e.g. n 40, R
    // 10, k 12 gives rows 0-11 on host, 12-21 remote, 22-39 local GPUs.
    PlaceLocal(Plan.Skip(R).ToList(), local, (double[])cap.Clone(), ref ramOut);
    int k = Plan.Skip(R).Count(r => r.CoreAt < 0);
    var list = Plan.Skip(k).Take(R).ToList();
    // The trial used up ramOut, so the real pass over rows before and after the remote block
    // starts from the full RAM budget.
    ramOut = ram;
    PlaceLocal(Plan.Take(k).Concat(Plan.Skip(k + R)).ToList(), local, (double[])cap.Clone(), ref ramOut);
    int p = 0;
    // Remote devices take consecutive rows of the block in DevOrder, cnt[dv] each, and a paired
    // GPU's experts go to its helper CPU.
    foreach (int dv in remote)
      for (int q = 0; q < cnt[dv] && p < list.Count; q++) {
        var r = list[p++]; r.CoreAt = r.ExpAt = dv;
        if (helper[dv] >= 0 && r.Experts > 0) r.ExpAt = helper[dv];
      }
    // Big tables go to RAM only if they fit in the RAM left after the real placement, else to the
    // drive.
    tablesAt = (model.Sum(Cat.BigTable) / gb <= ramOut) ? -1 : -2;
    KeepOnDrive();
    return remote;
  }

  /// <summary>
  /// Only a trailing run of rows goes to GPUs: counting back from the last row, rows join while
  /// their dense parts fit in 98% of local GPU room, stopping at the first that does not. cap is
  /// only read, used tracks fill, and ramCap is debited by what lands in RAM.
  /// </summary>
  void PlaceLocal(List<LayerPlan> rows, List<int> local, double[] cap, ref double ramCap) {
    double gb = 1073741824.0;
    bool save = rSave.Checked;
    double[] used = new double[cap.Length];
    double locCap = local.Sum(i => Math.Max(0.0, cap[i]));
    double reserve = 0; int k = 0;
    for (int i = rows.Count - 1; i >= 0 && local.Count > 0; i--) {
      double need = (rows[i].Core + rows[i].Kv) / gb;
      if (reserve + need <= locCap * 0.98) { reserve += need; k++; } else break;
    }
    double[] quota = new double[cap.Length];
    // Each GPU's quota is its capacity share of the reserve, e.g. caps 10 and 20 GB with a 27 GB
    // reserve give quotas 9 and 18.
    foreach (int d in local) quota[d] = Math.Max(0.0, cap[d]) / Math.Max(1e-3, locCap) * reserve;
    int last = 0;
    for (int i = 0; i < rows.Count; i++) {
      LayerPlan r = rows[i];
      double need = (r.Core + r.Kv) / gb;
      // The pointer moves on once a row would pass the current quota by more than half a row; a
      // GPU lacking real room falls back to the first one that fits, and -9 means none does.
      if (i >= rows.Count - k && local.Count > 0) {
        while (last < local.Count - 1 && used[local[last]] + need > quota[local[last]] + need * 0.5) last++;
        int d = local[last];
        int pick = used[d] + need <= cap[d] ? d : local.Where(x => used[x] + need <= cap[x]).DefaultIfEmpty(-9).First();
        if (pick != -9) { r.CoreAt = pick; used[pick] += need; continue; }
      }
      // Rows outside the trailing run, and GPU misses, go to RAM while ramCap lasts, then to the
      // drive.
      if (ramCap >= need) { r.CoreAt = -1; ramCap -= need; } else r.CoreAt = -2;
    }
    // Unless rSave is checked, experts first stay with their GPU core, then the rest, highest
    // layer first, go to the local GPU with most free room that fits them.
    foreach (LayerPlan r in rows) r.ExpAt = -3;
    if (!save) {
      foreach (LayerPlan r in rows) {
        double hg = r.Experts / gb; if (hg <= 0) continue;
        if (r.CoreAt >= 0 && used[r.CoreAt] + hg <= cap[r.CoreAt]) { r.ExpAt = r.CoreAt; used[r.CoreAt] += hg; }
      }
      foreach (LayerPlan r in rows.Where(x => x.ExpAt == -3 && x.Experts > 0).OrderByDescending(x => x.Layer)) {
        double hg = r.Experts / gb; int best = -1;
        foreach (int d in local) if (used[d] + hg <= cap[d]) if (best < 0 || cap[d] - used[d] > cap[best] - used[best]) best = d;
        if (best >= 0) { r.ExpAt = best; used[best] += hg; }
      }
    }
    // Leftover experts go to RAM while it lasts, else the drive; expert-free rows take their
    // core's location.
    foreach (LayerPlan r in rows.Where(x => x.ExpAt == -3 && x.Experts > 0)) {
      double hg = r.Experts / gb;
      if (ramCap >= hg) { r.ExpAt = -1; ramCap -= hg; } else r.ExpAt = -2;
    }
    foreach (LayerPlan r in rows.Where(x => x.Experts == 0)) r.ExpAt = r.CoreAt;
  }

  /// <summary>
  /// Builds one tier per used device in u order, then RAM and Drive, which Estimate finds at
  /// u.Count and u.Count + 1. Location -2 maps to the drive and any other negative code to RAM.
  /// </summary>
  List<Tier> Tiers() {
    var t = new List<Tier>();
    var u = Used();
    double gb = 1073741824.0;
    for (int i = 0; i < u.Count; i++) t.Add(new Tier { Label = u[i].Id, CapGB = Cap(u[i]) });
    Tier ram = new Tier { Label = "RAM", CapGB = RamCap() }, disk = new Tier { Label = "Drive", Disk = true };
    t.Add(ram); t.Add(disk);
    if (model == null || Plan.Count == 0) return t;
    Func<int, Tier> T = i => i >= 0 && i < u.Count ? t[i] : i == -2 ? disk : ram;
    Action<Tier, Cat, double> Add = (tier, c, g) => { double v; tier.Parts[c] = (tier.Parts.TryGetValue(c, out v) ? v : 0.0) + g; tier.UsedGB += g; };
    foreach (LayerPlan r in Plan) {
      Add(T(r.CoreAt), Cat.Core, r.Core / gb);
      // KV is tallied in KvGB rather than Parts and goes to RAM when KvInRam is set or the core is
      // off the GPUs, drive-held cores included.
      Tier kt = (KvInRam || r.CoreAt < 0) ? ram : T(r.CoreAt);
      kt.KvGB += r.Kv / gb; kt.UsedGB += r.Kv / gb;
      if (r.Experts > 0) Add(T(r.ExpAt), Cat.Experts, r.Experts / gb);
    }
    Add(ram, Cat.Embed, (model.Sum(Cat.Embed) + model.Sum(Cat.Other)) / gb);
    int ol = OutputLoc();
    Add(ol >= 0 ? t[ol] : ram, Cat.Output, model.Sum(Cat.Output) / gb);
    Tier tb = tablesAt == -2 ? disk : ram;
    Add(tb, Cat.BigTable, model.Sum(Cat.BigTable) / gb);
    int first = Enumerable.Range(0, u.Count).Where(i => !u[i].Remote).DefaultIfEmpty(-1).First();
    // A draft model counts under Output on DraftLoc's device, else the first local GPU, else RAM.
    if (cSpec != null && cSpec.SelectedIndex > 0 && File.Exists(tDraft.Text)) {
      int dl = DraftLoc();
      Add(dl >= 0 ? t[dl] : (first >= 0 ? t[first] : ram), Cat.Output, new FileInfo(tDraft.Text).Length / gb);
    }
    // The vision file goes to RAM when option 1 is selected, otherwise to DevPick's device with
    // the same fallbacks.
    if (kVision != null && kVision.Checked && File.Exists(visionPath)) {
      int vd = DevPick(cMmprojDev, 2);
      Add(cMmprojDev != null && cMmprojDev.SelectedIndex == 1 ? ram : (vd >= 0 ? t[vd] : first >= 0 ? t[first] : ram), Cat.Output, new FileInfo(visionPath).Length / gb);
    }
    return t;
  }

  /// <summary>
  /// Seconds per token is a sum of read times, each tier's GB per token over a derated bandwidth,
  /// plus fixed and network overheads; tps is the inverse. Also sets verdict, color, notes,
  /// estLoadSec and estLoadGB.
  /// </summary>
  void Estimate(List<Tier> tiers, out double tps, out string verdict, out Color col, out List<string> notes) {
    notes = new List<string>();
    tps = 0; verdict = ""; col = Th.Muted;
    if (model == null || Plan.Count == 0) return;
    double gb = 1073741824.0;
    var u = Used();
    double frac = model.IsMoE ? (double)Math.Max(1, ExpertsEff) / model.Experts : 1.0;
    double[] readGpu = new double[u.Count];
    double rdRam = 0, rdDisk = 0;
    foreach (LayerPlan r in Plan) {
      // Only the active expert share of expert weights is read per token, and the Kept part of the
      // core scales the same way. Locations below -1 count as drive reads.
      double cb = (r.Core - r.Kept) / gb + r.Kept / gb * frac;
      double eb = r.Experts / gb * frac;
      if (r.CoreAt >= 0) readGpu[r.CoreAt] += cb; else if (r.CoreAt == -1) rdRam += cb; else rdDisk += cb;
      if (r.ExpAt >= 0) readGpu[r.ExpAt] += eb; else if (r.ExpAt == -1) rdRam += eb; else rdDisk += eb;
    }
    int ol = OutputLoc();
    if (ol >= 0) readGpu[ol] += model.Sum(Cat.Output) / gb; else rdRam += model.Sum(Cat.Output) / gb;
    // Hot-expert cache shelf: its resident share reads at GPU speed from VRAM,
    // the rest stays in its expert's home (RAM / drive)
    int cacheMiB = MoeCacheMiB();
    double cacheGB = 0, hitFrac = 0;
    if (cacheMiB > 0) {
      double hostGB = HostExpertGB();
      // hitFrac comes from HitEst on cache size over host-held expert GB, floored at 0.1 GB; that
      // share of RAM and drive expert reads moves to cacheGB, costed at local GPU speed.
      hitFrac = HitEst((cacheMiB / 1024.0) / Math.Max(0.1, hostGB));
      double ramExpGB = Plan.Where(r => r.Experts > 0 && r.ExpAt == -1).Sum(r => r.Experts / gb * frac);
      double driveExpGB = Plan.Where(r => r.Experts > 0 && r.ExpAt == -2).Sum(r => r.Experts / gb * frac);
      rdRam -= ramExpGB * hitFrac; rdDisk -= driveExpGB * hitFrac; cacheGB = (ramExpGB + driveExpGB) * hitFrac;
      rdRam += ramExpGB * (1 - hitFrac) * (1 - CpuShare);
    }
    Tier ram = tiers[u.Count], disk = tiers[u.Count + 1];
    // With RAM overcommitted, the overflow share of RAM reads is charged to the drive, e.g. 60 GB
    // used of 48 moves 20%.
    double over = ram.UsedGB > ram.CapGB ? (ram.UsedGB - ram.CapGB) / Math.Max(1e-3, ram.UsedGB) : 0;
    rdDisk += rdRam * over; rdRam *= (1 - over);
    double room = Math.Max(0.0, ram.CapGB - ram.UsedGB);
    double spilled = disk.UsedGB + Math.Max(0.0, ram.UsedGB - ram.CapGB);
    // rf is the share of spilled data that free RAM can hold, e.g. 10 GB for 40 GB spilled gives
    // 0.25; that share of drive reads costs RAM speed, the rest drive speed at 35% for MoE or 80%
    // otherwise.
    double rf = spilled > 0 ? Math.Min(1.0, room / spilled) : 0;
    // Base is 2 ms plus 0.4 ms per extra device; GPU reads use 55% of bandwidth, and each
    // remote-core layer whose experts sit on another device of the same rig adds 0.3 ms.
    double t = 0.002 + 0.0004 * Math.Max(0, u.Count - 1);
    for (int i = 0; i < u.Count; i++) t += readGpu[i] / (u[i].BwGBs * 0.55);
    t += 0.0003 * Plan.Count(r => r.Experts > 0 && r.CoreAt >= 0 && r.ExpAt >= 0 && r.CoreAt != r.ExpAt && u[r.CoreAt].Remote && SameRig(r.CoreAt, r.ExpAt));
    if (cacheGB > 0) {
      t += cacheGB / (u.Where(g => !g.Remote).Average(g => g.BwGBs) * 0.55);
    }
    t += rdRam / ((double)nRamBw.Value * 0.6);
    t += rdDisk * rf / ((double)nRamBw.Value * 0.6) + rdDisk * (1 - rf) / ((double)nDiskBw.Value * (model.IsMoE ? 0.35 : 0.8));
    string netPart = "";
    double loadExtraNet = 0;
    // home lists the host of each stage, with empty strings for this machine at both ends, so hops
    // counts host changes; layers local, A, A, local with local output give two hops.
    var home = new List<string>(); home.Add("");
    foreach (LayerPlan r in Plan) home.Add(r.CoreAt >= 0 && u[r.CoreAt].Remote ? u[r.CoreAt].Host : "");
    home.Add(ol >= 0 && u[ol].Remote ? u[ol].Host : "");
    home.Add("");
    int hops = 0; for (int i = 1; i < home.Count; i++) if (home[i] != home[i-1]) hops++;
    // netT is GB per token read from remote CPUs and selects the helper-RAM verdict.
    double netT = Enumerable.Range(0, u.Count).Where(i => u[i].Remote && u[i].Kind == "CPU").Sum(i => readGpu[i]);
    if (hops > 0) {
      var nic = Nic(cNicXfer);
      bool fast = nic != null && nic.Bps >= 10000000000L; // 10 GbE: hops cost ~1.2 ms, not ~3.5
      double perHop = fast ? 0.0012 : 0.0035;
      if (IsWifi(nic) || u.Any(g => g.Remote && g.SlowLink)) { perHop = 0.008; fast = false; } // ~8 ms/hop: Wi-Fi or sub-Gbit
      t += hops * perHop;
      int helperHosts = home.Where(h => h != "").Distinct().Count();
      double helperGB = Enumerable.Range(0, u.Count).Where(i => u[i].Remote).Sum(i => tiers[i].UsedGB);
      notes.Add("Network: " + helperHosts + " helper rig(s), " + hops + " hops per word = " + (hops * perHop * 1000.0).ToString("0.0") + " ms, about "
        + NetKBPerWord(hops).ToString("0") + " KB per word" + (fast ? "." : " (10 GbE: " + (hops * 1.2).ToString("0.0") + " ms)."));
      // Network load time scales helper GB by the NIC's Gbit/s when it reports at least 100
      // Mbit/s, else assumes 0.5 GB/s.
      loadExtraNet = (nic != null && nic.Bps >= 100000000L) ? helperGB * 8.6 / (nic.Bps / 1e9) : helperGB / 0.5;
      netPart = "; helpers get " + helperGB.ToString("0") + " GB over the network" + ((nic != null && nic.Bps >= 100000000L)
        ? " (~" + Math.Max(1.0, helperGB * 8.6 / (nic.Bps / 1e9) / 60.0).ToString("0") + " min)" : "") + (kRpcCache != null && kRpcCache.Checked ? ", cached after" : "");
    }
    tps = 1.0 / t;
    bool gpuTooFull = Enumerable.Range(0, u.Count).Any(i => tiers[i].UsedGB > tiers[i].CapGB + 0.001);
    // After this rdDisk holds only the uncached drive share; verdicts are checked in order and the
    // first match wins.
    rdDisk *= (1 - rf);
    if (gpuTooFull) { verdict = "Will not load: a GPU is too full"; col = Th.Bad; notes.Add("Drag the red lane's sliders left (or press Auto place)."); }
    else if (rdDisk > 0.05) { verdict = tps >= 2 ? "Works, limited by the drive" : "Slow: reads a lot from the drive"; col = tps >= 2 ? Th.Warn : Th.Bad; notes.Add(rdDisk.ToString("0.0") + " GB per token from the drive. More RAM or a faster NVMe helps most."); }
    else if (netT > 0.01 && rdRam <= 0.01) { verdict = tps >= 8 ? "Good: GPUs + helper RAM" : "OK: helper RAM sets the pace"; col = tps >= 8 ? Th.Good : Th.Warn; notes.Add(netT.ToString("0.0") + " GB per token from the helpers' RAM: their RAM speed sets the pace."); }
    else if (rdRam > 0.01) { verdict = tps >= 8 ? "Good: GPUs + RAM" : "OK: limited by RAM speed"; col = tps >= 8 ? Th.Good : Th.Warn; notes.Add(rdRam.ToString("0.0") + " GB per token from RAM: RAM speed and CPU cores set the pace."); }
    else { verdict = hops > 0 ? "Fast: GPUs on every rig" : "Fast: everything on GPUs"; col = Th.Good; notes.Add("Everything that is read per token is on GPUs" + (hops > 0 ? " (this rig's and the helpers')." : ".")); }
    // Front inserts stack, so the speed-up note ends up ahead of the expert note.
    if (cacheMiB > 0 && !gpuTooFull) notes.Insert(0, "Expert shelf: about " + (hitFrac * 100).ToString("0") + "% of expert reads come from the GPU (estimate)"
      + (ExpertsEff < ExpertsFull ? "; " + ExpertsEff + " of " + ExpertsFull + " experts per word." : "."));
    else if (ExpertsEff < ExpertsFull && !gpuTooFull) notes.Insert(0, ExpertsEff + " of " + ExpertsFull + " experts per word: faster, some quality cost (Tune > Measure quality).");
    if (cSpec.SelectedIndex > 0 && !gpuTooFull) notes.Insert(0, "Speed-up (" + cSpec.SelectedItem.ToString().Split(' ')[0] + ") on: often 1.3-2x this number.");
    // Load time is 15 s plus GB held off the drive, capped at model size, over drive speed, plus
    // network time.
    double loadGB = Math.Min(model.GiB, tiers.Where(x => !x.Disk).Sum(x => Math.Min(x.UsedGB, x.CapGB)));
    // one-time model load estimate
    estLoadSec = 15 + loadGB / Math.Max(0.05, (double)nDiskBw.Value) + loadExtraNet;
    estLoadGB = loadGB;
    notes.Add("First load: ~" + Math.Max(1, loadGB / Math.Max(0.05, (double)nDiskBw.Value) / 60).ToString("0") + " min (" + loadGB.ToString("0") + " GB)" + (netPart != "" ? netPart + "." : ". Later loads are faster."));
    // The network note moves to second place, after whichever note now comes first.
    if (hops > 0) { var nl = notes.First(x => x.StartsWith("Network:")); notes.Remove(nl); notes.Insert(Math.Min(1, notes.Count), nl); }
  }
}
