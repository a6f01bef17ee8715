/*
 * Turns the app's state into two things: a read-only Help page, and the command-line argument list
 * for llama-server or one of llama.cpp's own tools. Args walks the current placement Plan, the
 * device list from Used() and the UI controls in a fixed order. It collects each option as a
 * key/value pair and hands them all to Finish at the end. Q and Layers are small string helpers:
 * Layers builds the layer groups inside the -ot tensor-override patterns, and Q quotes values for
 * .bat lines. Args only reads form state, so it can be called repeatedly (with tool true or false)
 * without side effects beyond the UI reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

partial class MainForm : Form
{
    /// <summary>
    /// Builds the Help tab from a fresh Page() with one card holding a borderless, scrollable,
    /// read-only text box; the box is kept in the tHelp field, and the page (not the card) is
    /// returned to the caller.
    /// </summary>
    Panel PageHelp()
    {
        var page = Page();
        // The card spans nearly the whole page (1232 x 660 at 14,14); the text box below is sized
        // to sit inside it with matching margins.
        var card = Card(page, "How WellaVel works", 14, 14, 1232, 660, null);
        // The help lines are joined with "\r\n" because a multiline WinForms TextBox breaks lines
        // on CRLF; a bare "\n" would not start a new line on screen.
        tHelp = new TextBox
        {
            Left = 17, Top = 48, Width = 1196, Height = 596, Multiline = true, ReadOnly = true,
            BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 10f),
            Text = string.Join("\r\n", new[]
            {
                "THE IDEA",
                "A model is a stack of layers. Each layer has a CORE (read in full for every word it writes) and, in mixture-of-experts",
                "models, EXPERTS (big, but only a few percent are read per word). Every place has a read speed:",
                "    GPU memory 300 - 1800 GB/s      RAM 25 - 90 GB/s      NVMe drive 2 - 7 GB/s",
                "So: cores on GPUs, then experts on GPUs, then RAM, then the drive. Big lookup tables (Engram) can live on the drive:",
                "only a few rows are read per word.",
                "",
                "HOW TO USE IT",
                "  1  Setup:     show it your llama.cpp folder and model. It reads your GPUs, RAM, CPU and drive.",
                "  2  Place it:  press Auto place, then drag. Each lane is a GPU, RAM or the drive. Drag a slider right to put more",
                "                layers there, left for fewer. The drive gets what is left. Watch the bars and the speed change live.",
                "                Red bar = that GPU is too full and the model will not load.  Amber RAM = the extra is read from the drive.",
                "                Drag the grey 'Lookup tables' chip between RAM and Drive (or click it).",
                "  3  Tune:      optional: threads, batch sizes, MTP / draft speed-up, server address and API key.",
                "  4  Run:       Start. When it says Ready, press Open chat. The status bar shows the real speed after each answer.",
                "",
                "MODEL FILES, SPEED-UPS AND FIXES  (Setup page)",
                "  - Split models: every part is checked by the part number stored INSIDE the file, not just its name.",
                "  - Strata / GSQ-RCO sets (e.g. DeepSeek V4.1 Flash): part 6 is a shared Engram file with its own name. 'Fix part names'",
                "    gives it the name llama.cpp needs with a hard link: a second name for the same file, no extra space, original kept.",
                "    Missing parts are listed so you know what to download again.",
                "  - MTP head (mtp-*.gguf next to the model, or MTP layers built into the model): tick 'Use MTP speed-up' for 1.3-2x",
                "    faster writing with the same answers (llama.cpp --spec-type draft-mtp).",
                "  - Vision (mmproj-*.gguf next to the model): tick 'Use vision' to send pictures to the model.",
                "  - Strata .pack files run only inside Strata; this app uses the .gguf files.",
                "  - DeepSeek V4.1 needs llama.cpp b11870 or newer: you are warned if yours is older.",
                "",
                "BIG MoE MODELS (Tune, first card) - new in 5.1",
                "  EXPERT SHELF: llama.cpp (October 2026 and newer) can keep the experts used most on the GPU, for experts that sit in",
                "     RAM or on the drive. Automatic sizes it from the room left on this rig's GPUs (up to 30% of those experts); the",
                "     card shows its size and an estimate of how many expert reads it catches. After loading, Run shows what llama.cpp",
                "     really made. 'Experts not on the shelf': copied to the GPU (default) or partly worked by the CPU.",
                "  EXPERTS PER WORD: fewer experts per word = less to read = faster, at some quality cost. Measure quality runs",
                "     llama-perplexity on a short text with full and with fewer experts and says it plainly: about the same, slightly,",
                "     noticeably or much worse. The model must be stopped for the test (it loads the model itself).",
                "  WARM-UP: after loading, a short practice answer fills the shelf before your first question.",
                "  EXPERT PARTS (5.3): each layer's experts have a down part (about 1/3) and gate + up parts (about 2/3). 'Move together'",
                "     sends all of them to RAM / the drive; or keep the down part (or gate + up) on the core's GPU and move only the rest.",
                "     Use it when a GPU has some room left but not enough for whole experts. Fine-tune each layer sets it per layer too.",
                "     The expert shelf only caches layers whose experts sit whole in RAM.",
                "  ON HELPER RIGS (5.3): 'cores on a helper GPU, experts in its RAM' fits several times more layers on a helper's GPU:",
                "     the cores run on its GPU, the experts are read from that helper's own RAM. No data crosses for it, only one short",
                "     message per layer. Fine-tune each layer allows it per layer (experts on the same helper as their core).",
                "  SAFETY CHECKS before Start: free RAM, the Windows page file, and a model read from a network share or a slow drive",
                "     for every word (copy it to an NVMe in the master).",
                "",
                "SIMPLE VIEW AND ALL SETTINGS",
                "  WellaVel starts in Simple view: only what you need to load and run a model. The All settings button (top right)",
                "  shows every option: This PC on Setup, layer split and per-layer tuning on Place it, every Tune card, the command",
                "  on Run, and network tips, caching, Ask a rig and the shared API on Expert. Simple view hides them; it changes nothing.",
                "",
                "CONTEXT (how much text the model remembers)",
                "  Place it > Context goes from 2K up to 1M on every model. The small mark on the slider is the length the model was",
                "  trained for. Past it the slider turns amber ('stretched'): WellaVel adds YaRN rope scaling (--rope-scaling yarn).",
                "  More context needs more memory for the KV cache: watch the lanes. Memory 'Half' or 'Quarter' fits much more.",
                "",
                "FREE AND LICENSED",
                "  Free:      everything on one PC - placing models on GPUs / RAM / SSD, MTP, vision, model fixes, response settings,",
                "             API mode for your network with an API key, row and tensor split, caching - and HELPER mode on any PC.",
                "  License:   a monthly license (licensing.example) unlocks the pool MASTER: one model across many rigs, sub-agents, one API.",
                "             Press License (top right), paste your key (LH-XXXXX-XXXXX-XXXXX-XXXXX) and press Register this PC.",
                "             WellaVel checks the license at start and every few hours; it must reach the license server at least",
                "             every 30 days. Moving PCs: press Remove license from this PC first, then register on the new one.",
                "             Unpaid or cancelled: the MASTER pauses; everything else keeps working.",
                "",
                "ONE MODEL ACROSS MANY RIGS (Expert tab)",
                "  Make one rig the MASTER and the others HELPERS (slaves). Helpers lend their GPUs and/or their RAM to the master, so one",
                "  giant model is split over every rig: layers, their KV memory, experts and the MTP / draft head. Only the master runs",
                "  the model and answers; it controls the helpers and you can change any of it at any time.",
                "  1  Install this app on every rig. On the first rig press New key, then copy the same pool key to every rig.",
                "  2  On each helper choose 'This rig is: HELPER (slave)' and press 'Allow in firewall' (home / office network only).",
                "     Do it again after every update: Windows treats each new copy of the app as a new program.",
                "  3  On the master choose MASTER, press Find rigs (or Add by IP) and set each rig's role:",
                "       Helper     - lends its GPUs and/or RAM: tick Lend GPUs / Lend RAM, then press Connect / apply.",
                "                    Each lent GPU and each helper's RAM becomes a lane on Place it. Helper lanes hold WHOLE layers",
                "                    (core + KV + experts together): that is how llama.cpp sends work to another rig.",
                "       Sub-agent  - runs its own model. Send it requests on 'Ask a rig', or serve one API for all sub-agents.",
                "  4  Choose what goes where (Place it). 'Helper rigs' picks how Auto place uses them:",
                "       Fastest   - every layer goes to the fastest place in the pool: GPUs first, then the fastest RAM (the master's",
                "                   or a helper's), the drive last. Every rig added or upgraded makes it faster until the whole model",
                "                   fits in GPUs and RAM. The rigs list on Expert shows what each helper adds (+ words/s) and its job.",
                "       Spread    - whole layers on every GPU in the pool, by how much room each has",
                "       Fill      - fill the helpers' GPUs first, keep the master's GPUs as free as possible",
                "     Or drag any lane: dragging a lane up takes layers from the drive, then RAM, then the fullest other lane - so a",
                "     helper can take layers straight from your GPUs. 'Where it all goes' lists every place and exactly what it holds",
                "     (layers, KV memory, experts, output, MTP / draft, lookup tables) - and copies it as text.",
                "  5  Tune > 'Where each part of the model runs': KV memory (with each layer or this rig's RAM), the output layer, the",
                "     MTP head / draft model and the vision projector - each on this rig or any helper device. Helpers do NOT need the",
                "     model file: the master sends each helper its part when the model loads (only sub-agents need their own copy).",
                "  6  Start: the load bar (Run page and bottom of the window) shows the percent and the time left.",
                "  THE MAP (Place it and Run): a strip with every layer coloured by where it runs (top: layer core + KV, bottom: experts),",
                "     then the path every word takes - this rig, dashed arrows over the network to each helper, back to this rig - with",
                "     every GPU / RAM, its layers and how full it is. While loading, each helper shows how much it has received and how",
                "     fast. After loading it shows what llama.cpp itself says it put on each device.",
                "  LIVE LINE (Run): disk read speed, speed to the helpers and how much they got, and how long since llama.cpp's last",
                "     news. A big model over the network can take minutes: as long as these numbers move, it is working. If nothing",
                "     moves for 40 s the bar turns amber and tells you where to look.",
                "  SPEED LIMIT TO HELPERS (Expert, Speed and stability): a slider from 'no limit' to 25 Gb/s. Lower it if your network or",
                "     switch chokes while a model loads, or other things need room. Only layers sent to helpers are slowed. Windows asks",
                "     for administrator permission once; the limit lasts until Windows restarts.",
                "  POOL STEPS at the top of Expert always shows your next step, and its button does it for you.",
                "  Change it any time: set a role back to 'Not used' (that helper is released), 'Remove selected' (or Delete / right-",
                "  click) takes a rig off the list, tick other devices and press Connect / apply again. A helper obeys only the master",
                "  that claimed it; 'Release from master' on the helper frees it. Same Key ID on every rig = same pool key.",
                "  IF A HELPER CANNOT BE REACHED: the master waits until the helper's server really listens (GPU drivers can take a",
                "  while to start), then tests the port itself. If the helper's chosen network card cannot be reached it switches to",
                "  the address the pool already uses. If the port is blocked, press 'Allow in firewall' on that helper: it works on",
                "  Private AND Public networks (private addresses only, never the internet) and removes the block rule Windows makes",
                "  when its firewall pop-up was closed. Everything is written to activity.log (next to the settings) to send for help.",
                "  'NO ANSWER' WHEN CONNECTING: the master could not open the rig's pool port (47900). Right-click the rig > Test",
                "  connection (or the Test button) says what answers and what does not. Usual fixes, on that rig: the app is open and",
                "  set to HELPER, the same pool key (same Key ID), 'Allow in firewall' pressed with THIS version, and every rig on the",
                "  same version. If a rig's address changed, the master finds it again by name by itself.",
                "MASTER AND HELPERS IN STEP - new in 5.4",
                "  Every change on the master (Auto place, a slider, Tune, start / stop) is sent to its helpers within a few seconds.",
                "  A helper shows a banner on every page and, on Place it, Tune and Run, exactly what the master gave it: the model, its",
                "  part (which layers on which GPU, experts in its RAM), whether it has its own copy of the model, and what the master is",
                "  doing (loading 45%, running at 27 tokens/s, stopped). A helper's own settings are not used: the master sets them.",
                "  The master's rigs list has a 'Model copy' column: does that helper have this model in its Model library? If not, its",
                "  part goes over the network and the master warns before the load with the size and the time it takes.",
                "  Tune > 'Reset Tune to defaults' puts every Tune setting back (your API key is kept).",
                "",
                "WHEN IS IT READY? - new in 5.5",
                "  Top right of every page: a dot says where the model is - Starting, Loading 63% - not ready yet, Warming up, READY,",
                "  or Stopped. Click it to jump to Run.",
                "  When the model answers, Run shows a green READY bar with both addresses:",
                "    chat:  http://<host>:<port>          (the web chat, also the 'Open chat' button)",
                "    API:   http://<host>:<port>/v1       (OpenAI-compatible: put it as the base URL in your app)",
                "  'Copy API address' and 'Copy API key' put them on the clipboard. The window title starts with READY and the taskbar",
                "  button flashes if WellaVel is behind other windows. Until then the chat and the API do NOT answer yet.",
                "",
                "LEAVE ON THE DRIVE - new in 5.5",
                "  Tune > 'Leave on the drive': keep at least this many GB of the model on the drive, read only when a word needs it.",
                "  0 (default) = only what does not fit in the GPUs and RAM. Raise it to free RAM for other programs.",
                "  What moves first: experts in RAM (only a few are read per word), then whole layers in RAM, then experts on this rig's",
                "  GPUs. Helpers' parts never move. The more stays on the drive, the slower each word: use a fast NVMe.",
                "",
                "NETWORK OPTIMIZER (Expert > Speed and stability, on by default) - new in 5.2",
                "  It looks at the model you load and at the plan, and keeps off the network what does not need to cross it:",
                "  - Per word only one word's hidden state crosses at each hop (embedding size x 4 bytes, e.g. 28 KB for DeepSeek).",
                "    Place it shows the KB per word. Each helper holds one solid block of whole layers, so there are as few hops as can be.",
                "  - KV memory stays with its layer: in this rig's RAM the helpers' layers would pull it over the network every word.",
                "  - The output layer goes where it costs least: on a helper it sends every word's scores back (vocabulary x 4 bytes),",
                "    so it moves to this rig when reading it here is quicker than sending them.",
                "  - MTP / draft and vision on a helper are flagged: 'automatic' keeps them on this rig.",
                "  - LOADING: a helper that has its own copy of the model (its own drive or the NAS, in its Model library) reads ONLY",
                "    the tensors of its own layers into llama.cpp's helper cache before the load. llama.cpp then sends a short hash for",
                "    each big tensor instead of the data. Without a copy it gets its part over the network once and keeps it.",
                "    Needs 'Helpers keep a copy' on and the load mode on automatic or mmap.",
                "",
                "SPEED AND STABILITY (Expert tab, each one on or off)",
                "  - Helpers keep a copy of their part on their own drive: the next load is much faster (llama.cpp RPC cache).",
                "  - Watch helpers every 10 s: a helper whose server stopped is reconnected; one that went offline is shown in red.",
                "  - Keep the pool running (self-healing): a helper that stops answering twice (20 s) is taken out of the plan and the",
                "    model restarts on the rigs that are left; when the helper is back it is lent again, re-planned in and restarted.",
                "    If the model itself stops, the helpers are checked first, then it restarts (3 tries).",
                "  - Prompt cache in RAM and reuse of the matching start of a chat: faster follow-up answers.",
                "  SECURITY: every message between rigs is encrypted (AES-256) and signed (HMAC-SHA-256) with the pool key; old",
                "  or replayed messages are refused. Each rig shows its app's SHA-256 and warns when another rig runs a different",
                "  build. Verify models (SHA-256) checks that every rig has exactly the same model files. The pool key is stored",
                "  encrypted for your Windows user. Helper traffic uses llama.cpp RPC, which is not encrypted: it only starts when the",
                "  master that claimed the rig asks, on the card you chose - keep pooling on your own network.",
                "  NETWORK: 10 GbE cards or faster for helpers. Best: one card for requests/answers and one for models and helper",
                "  traffic. Even better: keep models on a NAS / Samba share that every rig reads from over a fast link.",
                "",
                "AMD CARDS (Radeon Pro V620, W6800, RX 6000/7000/9000) - ROCm",
                "  llama.cpp's AMD (ROCm) build needs hipBLAS and rocBLAS from a ROCm install. Download TheRock for your card family",
                "  yourself (gfx103X for V620 / W6800 / RX 6800-6950), unzip it, and set 'ROCm (AMD)' on Setup (Find ROCm looks on your",
                "  Desktop, Documents, Downloads and drives). The app adds that folder only for llama.cpp - nothing is copied into",
                "  Windows. Helpers use their own ROCm folder. Your rocBLAS must have gfx1030 kernels for V620 / W6800: Setup warns if not.",
                "  Saved .bat files set the same ROCm folder.",
                "",
                "BIGGER THAN YOUR GPUs + RAM?",
                "  It still runs. What does not fit is read from the drive as needed. Use your fastest NVMe and expect a few words per",
                "  second. More RAM is the best upgrade: spare RAM keeps drive parts cached after the first answers.",
                "",
                "TIPS FOR 1 TO 10 CARDS",
                "  1 card:   cores + memory on the card, experts in RAM.  2-10 cards: layers are spread over the cards.",
                "  Use the fewest cards that hold the plan. Risers (x1/x4) are fine. Put the first card in your fastest slot.",
                "",
                "THE SPEED NUMBER",
                "  A guide worked out from memory speeds, not a benchmark. Compare it with the real speed after the first answer and",
                "  adjust the speeds on the Setup page if your PC is faster or slower.",
                "",
                "Dark / light mode: the button at the top right.",
                "",
                "Note: nothing is made smaller on disk. The model is 'shrunk' to fit your PC by spreading it over GPUs, RAM and SSD."
            })
        };
        // Attaching the box to the card rather than to the page puts it inside the card's frame
        // under its title.
        card.Controls.Add(tHelp);
        return page;
    }

    // quotes a value for a .bat line when cmd would otherwise split or interpret it
    static string Q(string s)
    {
        // Wraps the whole value in double quotes when it holds a space, tab or any cmd
        // metacharacter, e.g. C:\My Models\a.gguf becomes "C:\My Models\a.gguf", while C:\m\a.gguf
        // is returned unchanged; embedded quotes are not escaped.
        return s.IndexOfAny(new[] { ' ', '\t', '&', '(', ')', '^', '|', '<', '>' }) >= 0 ? "\"" + s + "\"" : s;
    }

    // layer numbers as a regex alternation: (3|4|5)
    static string Layers(IEnumerable<int> ls)
    {
        // Example: layers 3, 4, 5 give "(3|4|5)", which sits inside patterns such as
        // blk\.(3|4|5)\.; an empty sequence gives "()", which matches the empty string.
        return "(" + string.Join("|", ls.Select(i => i.ToString()).ToArray()) + ")";
    }

    // llama-server arguments for the current plan and settings; tool = for llama.cpp's own tools (no server options)
    List<string> Args(bool tool = false)
    {
        // Options are kept as key/value pairs until Finish so each flag stays tied to its value; a
        // null value marks a flag that takes no argument (such as --jinja).
        var pairs = new List<string[]>();
        Action<string, string> add = (k, v) => pairs.Add(new[] { k, v });
        // An empty model path simply leaves out -m, so the list can still be built before a model
        // is chosen.
        if (tModel.Text != "") add("-m", tModel.Text);

        // Device indices used in Plan (CoreAt, ExpAt) and returned by DevOrder and DraftLoc index
        // into this list; Count is also the index of the RAM tier in Tiers() below.
        var used = Used();
        int draftAt = DraftLoc();
        // helper devices are passed only when the plan puts something on them
        var devs = DevOrder().Where(i => !used[i].Remote || Plan.Count == 0
            || Plan.Any(r => r.CoreAt == i || (r.Experts > 0 && r.ExpAt == i)) || draftAt == i).ToList();
        // remote is true as soon as any kept device belongs to a helper rig; it switches off
        // row/tensor split, -ot core placement and the per-device expert overrides for helpers on
        // other rigs.
        bool remote = devs.Any(i => used[i].Remote);
        // The --rpc endpoint list is only sent when a helper device is actually in use and at
        // least one endpoint is known.
        if (remote && rpcEndpoints.Count > 0) add("--rpc", string.Join(",", rpcEndpoints.ToArray()));
        // --device is needed only when the selection differs from llama.cpp's default of every
        // local GPU: a subset of the local GPUs, or any helper device; the order follows DevOrder,
        // which also fixes the order of the -ts values.
        if (devs.Count > 0 && (devs.Count < gpus.Count || remote))
            add("--device", string.Join(",", devs.Select(i => used[i].Id).ToArray()));
        // When GPUs exist but the plan uses none of them, "--device none" keeps all work off the
        // GPUs.
        if (gpus.Count > 0 && devs.Count == 0) add("--device", "none");

        // Row and tensor split are offered only from tier 1, with more than one device and no
        // helpers; every other case falls back to layer split.
        string sm = tier >= 1 && devs.Count > 1 && !remote ? (rSplitRow.Checked ? "row" : rSplitTensor.Checked ? "tensor" : "layer") : "layer";
        // A single device needs no split, so it gets "-sm none"; "layer" is never written, as it
        // is llama.cpp's default.
        if (devs.Count == 1) add("-sm", "none");
        else if (sm != "layer") add("-sm", sm);

        // coreLayers counts Plan rows whose core sits on a device (CoreAt >= 0); negative values
        // are CPU or drive.
        int coreLayers = Plan.Count(r => r.CoreAt >= 0);
        int nextN = model != null ? model.NextN : 0;
        // An empty plan counts as "all on devices", so a plan-less run still offloads everything
        // that fits.
        bool allCore = Plan.Count == 0 || coreLayers == Plan.Count;
        // Worked values: no devices, or a plan with no device cores, gives 0; all cores on devices
        // gives 999 (everything); otherwise the count plus the model's NextN layers, e.g. 40 cores
        // with NextN 1 gives "41".
        add("-ngl", devs.Count == 0 || (coreLayers == 0 && Plan.Count > 0) ? "0" : allCore ? "999" : (coreLayers + nextN).ToString());
        // With layer split and no helpers, cores are pinned to devices by -ot patterns further
        // down instead of relying on -ngl and -ts alone.
        bool coresByOt = sm == "layer" && !remote;

        // -ts matters only with more than one device and some cores to place.
        if (devs.Count > 1 && coreLayers > 0)
        {
            // Layer split weights each device by its number of core layers in the Plan; row and
            // tensor split weight by free memory rounded to whole GB with a floor of 1, e.g. 23.6
            // GB gives 24 and 0.3 GB gives 1.
            int[] split = sm == "layer"
                ? devs.Select(i => Plan.Count(r => r.CoreAt == i)).ToArray()
                : devs.Select(i => Math.Max(1, (int)Math.Round(used[i].FreeGB))).ToArray();
            // The last device also gets the NextN layers, plus one more when every layer's core is
            // on a device. Example: devices holding 30 and 31 cores, NextN 1, all cores on devices
            // gives "30,33".
            if (sm == "layer") split[split.Length - 1] += nextN + (allCore ? 1 : 0);
            add("-ts", string.Join(",", split.Select(x => x.ToString()).ToArray()));
        }

        // Tensor overrides are written only when there is a plan and at least one device;
        // otherwise llama.cpp places tensors itself.
        if (Plan.Count > 0 && used.Count > 0)
        {
            // Automatic fitting is turned off so llama.cpp keeps the placement below instead of
            // moving tensors on its own.
            add("--fit", "off");
            // moved keeps layers whose experts sit somewhere other than their core. That covers
            // experts on CPU or drive (ExpAt < 0), experts on a local device under layer split,
            // and experts on a helper device on the same rig as the core (SameRig).
            var moved = Plan.Where(r => r.Experts > 0 && r.ExpAt != r.CoreAt
                && (r.ExpAt < 0 || (sm == "layer" && !used[r.ExpAt].Remote) || (used[r.ExpAt].Remote && SameRig(r.CoreAt, r.ExpAt))));
            // Layers sharing a target and an expert-part split form one -ot rule. The key is
            // target * 4 + EffSplit, e.g. device 1 with split 2 gives 6, so targets stay apart
            // while EffSplit is below 4. All negative targets fold to -1, so CPU and drive share
            // one rule.
            foreach (var grp in moved.GroupBy(r => (r.ExpAt < 0 ? -1 : r.ExpAt) * 4 + EffSplit(r)))
            {
                var first = grp.First();
                // Example rule: experts of layers 3 and 4 moved to RAM give
                // blk\.(3|4)\.<ExpPattern for the split>=CPU. A device target uses that device's
                // Buft name instead of CPU.
                add("-ot", "blk\\." + Layers(grp.Select(r => r.Layer)) + "\\." + ExpPattern(EffSplit(first)) + "="
                    + (first.ExpAt < 0 ? "CPU" : used[first.ExpAt].Buft));
            }
            // Cores are grouped by device, with every negative location folded into one CPU group.
            foreach (var grp in Plan.GroupBy(r => r.CoreAt < 0 ? -1 : r.CoreAt))
                if ((grp.Key != 0 || used.Count != 1) && (grp.Key < 0 || coresByOt))
                    add("-ot", "blk\\." + Layers(grp.Select(r => r.Layer)) + "\\.=" + (grp.Key < 0 ? "CPU" : used[grp.Key].Buft));
        }

        // A size of 0 from MoeCacheMiB means no expert shelf, and then neither cache option is
        // written.
        int cacheMiB = MoeCacheMiB();
        if (cacheMiB > 0)
        {
            add("--moe-cache-mib", cacheMiB.ToString());
            // The CPU share is written with two decimals in invariant culture, so a comma-decimal
            // locale still produces "0.25" and never "0,25".
            if (CpuShare > 0) add("--moe-cache-cpu-share", CpuShare.ToString("0.00", CultureInfo.InvariantCulture));
        }
        // The expert count is lowered only for server runs of MoE models where fewer experts per
        // word than the model's full count are chosen. The override key uses the model's
        // architecture name, e.g. <arch>.expert_used_count=int:4.
        if (!tool && model != null && model.IsMoE && ExpertsEff < ExpertsFull)
            add("--override-kv", model.Arch + ".expert_used_count=int:" + ExpertsEff);

        // Tiers() lists the devices first, then RAM at index used.Count, then the drive at
        // used.Count + 1.
        var tiers = Tiers();
        Tier ram = tiers[used.Count];
        // The model counts as read from the drive when more than 0.01 GB lands on the drive tier,
        // or any core or expert is placed at -2, or RAM is booked past its capacity.
        bool fromDrive = tiers[used.Count + 1].UsedGB > 0.01
            || Plan.Any(r => r.CoreAt == -2 || (r.Experts > 0 && r.ExpAt == -2))
            || ram.UsedGB > ram.CapGB;
        // Load mode 0 is automatic: it picks mmap when part of the model comes from the drive, so
        // pages can be evicted, and otherwise mmap+mlock to pin everything in RAM. Indices 1 to 3
        // map straight to mmap, mmap+mlock and none; the empty first entry is never reached.
        if (cLoad.SelectedIndex == 0) add("--load-mode", fromDrive ? "mmap" : "mmap+mlock");
        else add("--load-mode", new[] { "", "mmap", "mmap+mlock", "none" }[cLoad.SelectedIndex]);
        // Lazy mode is sent only for models that have big-table tensors. It is on when those
        // tables are placed on the drive (tablesAt == -2) and off otherwise.
        if (model != null && model.Sum(Cat.BigTable) > 0) add("--lazy-mode", tablesAt == -2 ? "on" : "off");

        // cpuWork is true when there are no devices or when any core or expert is placed off the
        // devices.
        bool cpuWork = used.Count == 0 || Plan.Any(r => r.CoreAt < 0 || (r.Experts > 0 && r.ExpAt < 0));
        // NUMA setting 0 (automatic) distributes only when the CPU does work and the machine has
        // at least 12 cores; 2 always distributes, 3 isolates, and 1 writes nothing.
        if ((cNuma.SelectedIndex == 0 && cpuWork && cores >= 12) || cNuma.SelectedIndex == 2) add("--numa", "distribute");
        else if (cNuma.SelectedIndex == 3) add("--numa", "isolate");

        // Tool runs leave out the context size; the tool-only return below also drops everything
        // from speculative decoding onwards.
        if (!tool) add("-c", CtxValue.ToString());
        // CtxStretched is expected to be true only with a model loaded, because model.CtxTrain is
        // read here without a check.
        if (!tool && CtxStretched)
        {
            add("--rope-scaling", "yarn");
            // The scale is the chosen context over the trained one, written with up to three
            // decimals in invariant culture, e.g. 262144 / 131072 gives "2" and 196608 / 131072
            // gives "1.5".
            add("--rope-scale", ((double)CtxValue / model.CtxTrain).ToString("0.###", CultureInfo.InvariantCulture));
            add("--yarn-orig-ctx", model.CtxTrain.ToString());
        }
        // KvIndex 0 is q8_0, 1 is f16 and 2 is q4_0; f16 writes nothing, and the other two set
        // both the K and V cache types together.
        string kv = new[] { "q8_0", "f16", "q4_0" }[KvIndex];
        if (kv != "f16") { add("-ctk", kv); add("-ctv", kv); }
        add("-fa", cFa.SelectedItem.ToString());
        // Batch values equal to llama.cpp's defaults (2048 and 512) are left out to keep the
        // command short.
        if (nBatch.Value != 2048) add("-b", nBatch.Value.ToString());
        if (nUbatch.Value != 512) add("-ub", nUbatch.Value.ToString());
        // Parallel slots are sent only above 1 and never to tools.
        if (nPar.Value > 1 && !tool) add("-np", nPar.Value.ToString());
        // A thread count of 0 means llama.cpp chooses, so -t and -tb are written only for positive
        // values.
        if (nThreads.Value > 0) add("-t", nThreads.Value.ToString());
        if (nThreadsB.Value > 0) add("-tb", nThreadsB.Value.ToString());
        if (cPrio.SelectedIndex > 0) add("--prio", cPrio.SelectedIndex.ToString());
        // Tool runs stop here; the rest is server-only (draft, vision, output placement, caching,
        // sampling, network).
        if (tool) return Finish(pairs);

        if (cSpec.SelectedIndex > 0)
        {
            if (tDraft.Text.Trim() != "") add("-md", tDraft.Text.Trim());
            // The spec type is the first word of the selected item's text, so any words after it
            // are display text only.
            add("--spec-type", cSpec.SelectedItem.ToString().Split(' ')[0]);
            // DraftLoc is asked again here; negative means no draft device, so --device-draft is
            // left out.
            int draftDev = DraftLoc();
            if (draftDev >= 0) add("--device-draft", used[draftDev].Id);
            // An explicit draft layer count of 0 or more wins; otherwise a draft on a device
            // offloads all draft layers with 999, and with no device nothing is written.
            if (nDraftNgl.Value >= 0) add("-ngld", nDraftNgl.Value.ToString());
            else if (draftDev >= 0) add("-ngld", "999");
            if (nDraftMax.Value > 0) add("--spec-draft-n-max", nDraftMax.Value.ToString());
        }
        // Vision is added only if the box is ticked and the projector file exists on disk, so a
        // stale path cannot break the command.
        if (kVision.Checked && File.Exists(visionPath))
        {
            add("--mmproj", visionPath);
            // Choice 1 keeps the projector off the GPUs; DevPick turns any later choice into a
            // device index (offset 2), and a negative result writes no device option.
            if (cMmprojDev.SelectedIndex == 1) add("--no-mmproj-offload", null);
            else
            {
                int dev = DevPick(cMmprojDev, 2);
                if (dev >= 0) add("--mmproj-device", used[dev].Id);
            }
        }
        // With the KV cache in RAM, --no-kv-offload stops llama.cpp from putting it on the GPUs.
        if (KvInRam) add("--no-kv-offload", null);
        // The output rule is written only with a plan and a choice other than automatic (index 0).
        if (Plan.Count > 0 && cOutWhere.SelectedIndex >= 1)
        {
            int dev = DevPick(cOutWhere, 2);
            // The anchored pattern matches exactly output.weight. Choice 1 sends it to CPU, and a
            // device choice uses that device's Buft, falling back to CPU when DevPick finds none.
            add("-ot", "^output\\.weight$=" + (cOutWhere.SelectedIndex == 1 ? "CPU" : dev >= 0 ? used[dev].Buft : "CPU"));
        }
        // Prompt caching is a tier 1 option and only applies once its controls exist.
        if (tier >= 1 && kPromptCache != null)
        {
            // An unticked prompt cache writes "--cache-ram 0" explicitly rather than leaving the
            // option out.
            add("--cache-ram", kPromptCache.Checked ? nPromptCache.Value.ToString() : "0");
            if (kCacheReuse.Checked) add("--cache-reuse", "256");
        }
        if (tier >= 1 && kSampling.Checked)
        {
            // Sampling decimals go through invariant culture so the server always gets a dot as
            // decimal separator, e.g. 0.7 and never 0,7.
            Func<decimal, string> inv = d => d.ToString(CultureInfo.InvariantCulture);
            add("--temp", inv(nTemp.Value));
            add("--top-p", inv(nTopP.Value));
            add("--top-k", nTopK.Value.ToString());
            add("--min-p", inv(nMinP.Value));
            add("--repeat-penalty", inv(nRepeat.Value));
            if (nPresence.Value != 0) add("--presence-penalty", inv(nPresence.Value));
            // Negative max tokens or seed mean "server default", so -n and --seed are written only
            // for values of 0 or more.
            if (nMaxTok.Value >= 0) add("-n", nMaxTok.Value.ToString());
            if (nSeed.Value >= 0) add("--seed", nSeed.Value.ToString());
        }
        add("--host", tier < 1 || tHost.Text.Trim() == "" ? "127.0.0.1" : tHost.Text.Trim());
        add("--port", nPort.Value.ToString());
        // The API key and alias are sent only from tier 1, so lower tiers run without them even if
        // the boxes hold text.
        if (tier >= 1 && tApiKey.Text != "") add("--api-key", tApiKey.Text);
        if (tier >= 1 && tAlias.Text.Trim() != "") add("--alias", tAlias.Text.Trim());
        if (kJinja.Checked) add("--jinja", null);
        if (kMetrics.Checked) add("--metrics", null);
        if (kNoWebui.Checked) add("--no-webui", null);
        // Every server run ends here; Finish receives the pairs in the order they were added.
        return Finish(pairs);
    }
}
