using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
partial class MainForm : Form {
  //----- licence -----
  string licKey=string.Empty;            // key this PC is registered to, pretty form, empty = not registered
  string licToken=string.Empty;          // latest token the server returned
  string licWhy=string.Empty;            // why no valid token for the saved key
  string licNotice=string.Empty;         // last notice shown, so an unchanged one is not repeated
  string licBuy=string.Empty;            // server-provided purchase page, remembered for this run
  string licLastMsg=string.Empty;        // why the last key was not accepted, for the licence window
  //----- simple view (default on): the settings a first-time user needs; the rest is folded behind "All settings". -----
  bool simpleView=true;
  readonly HashSet<Control> advanced=new HashSet<Control>();   // shown only in "All settings"
  readonly HashSet<Control> advInside=new HashSet<Control>();  // inside a shared card, shown only in "All settings"
  readonly HashSet<Control> simpleOnly=new HashSet<Control>(); // shown only in simple view
  readonly Dictionary<Control,Rectangle> home=new Dictionary<Control,Rectangle>();
  string rpcDevices=string.Empty;                 // devices we passed to an RPC-listening child
  List<PoolRig> rigs=new List<PoolRig>();       // MASTER side: one entry per GPU set (local + remote)
  List<string> rpcEndpoints=new List<string>();
  string appSha=string.Empty;                    // this exe's sha256
  string fwFor=string.Empty;
  List<Label> lSteps=new List<Label>();
  readonly object logFileLock=new object();
  string rpcProblem=string.Empty, placeNote=string.Empty;
  string poolKeyCache=string.Empty, rigNameCache=string.Empty;   // key/rig name the running pool/router were built with
  string claimIp=string.Empty, claimName=string.Empty;   // who holds the MASTER seat right now (set by the claim check)
  readonly List<string> rpcOut=new List<string>();
  string rpcHost=string.Empty;   // dev host(s) the running RPC children serve, for the change-apply check
  readonly Dictionary<string,DateTime> noAnswerAt=new Dictionary<string,DateTime>();
  volatile string primeProgress=string.Empty;   // shelf-fill progress line shown and cleared by the main tick
  string primedKey=string.Empty;   // dev list already re-placed for, so primes cannot loop
  int tablesAt=-1;
  readonly Dictionary<string,string> qualityDone=new Dictionary<string,string>();   // layer plans already tested this run
  string shelfSeen=string.Empty;
  readonly List<string> netNotes=new List<string>();   // last detected problems per NIC (empty = "LAN reachable")
  DateTime lastNews=DateTime.Now;   // when the on-screen numbers last changed (stall detector)
  /// <summary>
  /// -1 means not read yet.
  /// </summary>
  long netBase=-1, netLast=-1;      // total NIC bytes at Load (start of this run)
  DateTime diskLastT=DateTime.Now;
  // per-helper transfer readings, keyed by "ip|nic", so each row in mixed-NIC pools keeps its own readings
  readonly Dictionary<string,long> rxBase=new Dictionary<string,long>(), rxLast=new Dictionary<string,long>();
  readonly Dictionary<string,DateTime> rxLastT=new Dictionary<string,DateTime>();
  readonly Dictionary<string,double> rxGB=new Dictionary<string,double>(), rxRate=new Dictionary<string,double>();   // GB received, MB/s
  int[] cCnt=new int[2], eCnt=new int[2];
  /// <summary>
  /// Half the logical processors, at least 1. For example, 8 gives 4 and 1 gives 1 instead of 0.
  /// </summary>
  int cores=Math.Max(1,Environment.ProcessorCount/2);
  readonly Dictionary<string,double[]> actual=new Dictionary<string,double[]>();   // measured tok/s per layer plan
  List<Control> expCards=new List<Control>();
  string offloaded=string.Empty;
  readonly List<Button> navButtons=new List<Button>();
  int tier=1;                                   // 1 Free, 2 Pro (pool MASTER)
  ToolTip tip=new ToolTip();
  string mtpPath=string.Empty,visionPath=string.Empty;
  //----- per-GPU llama.cpp lanes -----
  List<Lane> lanes=new List<Lane>();
  //----- layer-by-layer cards -----
  List<Gpu> gpus=new List<Gpu>();
  public List<LayerPlan> Plan=new List<LayerPlan>();
  //----- launch-verdict cards -----
  string lastVerdict=string.Empty;
  List<Tuple<string,string>> linkFixes=new List<Tuple<string,string>>();   // Step-5 link rows that offer to Apply a fix (used by Fix everything)
  // model-load estimate for the progress bar, and launch flags dropped after errors
  List<string> droppedFlags=new List<string>();
  string llamaFlagsFor=string.Empty;
  double estLoadSec=60, estLoadGB=10;
  string loadPhase=string.Empty;   // "Reading the model" until the first spoken token, then "Loading it into GPU memory"
  DateTime hideBarAt=DateTime.MaxValue;
  double progPct=-1;   // exact percent from rich llama.cpp output [24/33]; -1 = not seen, use the time estimate
  string snapLlamaDir=string.Empty,snapModelDir=string.Empty,snapLibrary=string.Empty,snapApiKey=string.Empty,snapXferIp=string.Empty;   // settings captured for use off the UI thread
  int snapPort=8080;
  List<string> snapDevIds=new List<string>();
  //----- view snapshot: UI control values read on the UI thread for background use -----
  readonly object snapLock=new object();
  Dictionary<string,object> snap=new Dictionary<string,object>();
  readonly Dictionary<string,string> hashCache=new Dictionary<string,string>();   // llama-server.exe path -> sha256 (cached: hashing it again every 2s tick stalled the UI badly)
  readonly List<Panel> overlays=new List<Panel>();
  DateTime masterViewAt=DateTime.MinValue;
  readonly object masterViewLock=new object();
  bool syncDirty=true;
  string lastSyncState=string.Empty;
  DateTime lastSyncAt=DateTime.MinValue;
  string lastRealTps=string.Empty;
  public MainForm(){
    Text="WellaVel  5.9  -  Built for local home labs.";
    Font=new Font("Segoe UI",9.5f);
    ClientSize=new Size(1260,900);
    MinimumSize=new Size(1180,860);
    StartPosition=FormStartPosition.CenterScreen;
    loading=true;
    BuildHeader();
    BuildNav();
    Panel foot=new Panel(){Dock=DockStyle.Bottom,Height=30,Tag="card"};
    lStatus=new Label(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(14,0,0,0),UseMnemonic=false,Tag="accent",Text="Step 1: pick your llama.cpp folder and your model."};
    lFootPro=new LinkLabel(){Dock=DockStyle.Right,Width=400,TextAlign=ContentAlignment.MiddleRight,Padding=new Padding(0,0,14,0),Text="Free version  -  license: pool MASTER",LinkBehavior=LinkBehavior.HoverUnderline};
    lFootPro.LinkClicked+=(s,e)=>ShowLicense();
    footBar=new LoadBar(){Dock=DockStyle.Right,Width=440,Visible=false,Padding=new Padding(0,4,0,4)};
    foot.Controls.Add(lStatus); foot.Controls.Add(footBar); foot.Controls.Add(lFootPro);
    progTick=new Timer{Interval=1000};
    progTick.Tick+=(s,e)=>ProgressTick();
    progTick.Start();
    pgSetup=PageSetup();
    pgPlace=PagePlace();
    pgTune=PageTune();
    pgRun=PageRun();
    pgExpert=PageExpert();
    pgHelp=PageHelp();
    foreach(Panel pg in new Panel[]{pgSetup,pgPlace,pgTune,pgRun,pgExpert,pgHelp}) Controls.Add(pg);
    // order matters: banner docks under the navy header, the bar above it - Add in reverse dock order
    BuildHelperBanner();
    Controls.Add(foot); Controls.Add(helperBanner); Controls.Add(nav); Controls.Add(header);
    Timer t=new Timer{Interval=2000};
    t.Tick+=(s,e)=>{ SyncTick(); if(IsHelper)UpdateHelperBanner(); };
    t.Start();
    loading=false;
    Shown+=(s,e)=>{
      LoadCfg(System.IO.Path.Combine(CfgDir,"settings.ini"));
      ApplyTheme(); ApplyView();
      ShowPage(0);
      Resize+=(s2,e2)=>SizePages();
      ScanHost();
      if(System.IO.File.Exists(System.IO.Path.Combine(tLlama.Text,"llama-server.exe"))) FindGpus(false);
      else RebuildLanes();
      if(System.IO.File.Exists(tModel.Text)){ OpenModel(tModel.Text,false); if(savedPlan!=null) ApplySavedPlan(savedPlan); CountsFromPlan(); RefreshAll(); }
      LoadNics();
      KeepPoolCaches();
      ComputeAppSha();
      UpdatePro();
      UpdateSnap();
      tPoolKey.TextChanged+=(s4,e4)=>KeepPoolCaches();   // after the snapshot exists
      tRigName.TextChanged+=(s4,e4)=>KeepPoolCaches();
      // the saved system choice (HELPER, or MASTER on a pooling tier) starts serving ONCE at startup
      if((tier>=2 || rHelper.Checked) && !rOff.Checked){ SetMode(true); if(IsMaster && savedRigs!=null) RestoreRigs(savedRigs); }
      else { loading=true; rOff.Checked=true; loading=false; }
      // The router only starts on a pooling tier, whatever the saved checkbox says.
      if(tier>=2 && kRouter.Checked) RouterOn(true);
      LicStart();
    };
    FormClosing+=(s,e)=>{
      if(proc!=null && !proc.HasExited){
        // Declining leaves the model running and cancels the exit. Settings are only saved once
        // exit is confirmed.
        if(MessageBox.Show(this,"The model is still running. Stop it and exit?",APP,MessageBoxButtons.OKCancel)!=DialogResult.OK){ e.Cancel=true; return; }
        StopServer();
      }
      SaveCfg(Path.Combine(CfgDir,"settings.ini"));
      // Shutdown errors are swallowed so the form always closes. One failing stop skips the stops
      // after it.
      try{ StopHelpersNow(); if(agent!=null)agent.Stop(); if(router!=null)router.Stop(); HelperStop(); }catch{}
    };
  }
  //----- licence helpers -----
  internal string LicKey { get { return licKey; } }   // Expert tab copy field
  internal bool LicHasKey { get { return licKey!=string.Empty; } }
  internal bool LicActive { get { return licOwner || licTok!=null; } }
  internal string LicKeyShown(){ return licKey; }
  /// <summary>
  /// The server-supplied purchase page wins. Otherwise buy.php under the licence server is used.
  /// </summary>
  internal string LicBuyUrl(){ return licBuy!=string.Empty?licBuy:Lic.Server.TrimEnd('/')+"/buy.php"; }
  /// <summary>
  /// Whole days between the last check and expiry, never below 1. For example, 259200 s gives 3
  /// days. Without a token it shows 30.
  /// </summary>
  internal string LicDaysText(){ return (licTok!=null?Math.Max(1L,(licTok.Expires-licTok.Checked)/86400L):30L)+" days"; }
  internal string LicStateText(){
    if(licOwner) return "Licensed with the owner key on this PC. Pooling as MASTER is on.";
    // Only the last 4 characters of Last4 are shown, even if the server sends more.
    if(licTok!=null) return "Licensed: key LH-..."+licTok.Last4.Substring(Math.Max(0,licTok.Last4.Length-4))+"  ("+(licTok.Seats==1?"1 MASTER PC":(licTok.Seats+" MASTER PCs"))+")\r\n"
      +"Paid until "+Lic.When(licTok.PaidUntil).ToString("d MMM yyyy")+".  Checked "+Lic.When(licTok.Checked).ToString("d MMM yyyy HH:mm")+".";
    if(licKey!=string.Empty) return "License "+licKey+" is paused on this PC:\r\n"+(licLastMsg!=string.Empty?licLastMsg:licWhy)+"  Press Check now once it is sorted.";
    return "Free version. Everything on one PC, and HELPER mode, are free.\r\nRegister a license key to run the pool MASTER.";
  }
  void ShowLicense(){ using(LicenseForm f=new LicenseForm(this)) f.ShowDialog(this); }
  void LicEvaluate(bool live=true){
    licTok=licToken!=string.Empty?Lic.Read(licToken,out licWhy):null;
    int oldTier=tier;
    tier=(licOwner || licTok!=null)?2:1;
    // With live=false only the tier is recomputed, with no UI update and no mode change.
    if(!live) return;
    UpdatePro();
    // Only a drop from the pooling tier turns off a running MASTER. A tier that stays at 1 does
    // nothing.
    if(oldTier>=2 && tier<2){
      if(rMaster!=null && rMaster.Checked){ loading=true; rOff.Checked=true; loading=false; SetMode(false); }
      Status("License paused: "+(licLastMsg!=string.Empty?licLastMsg:licWhy)+"  Pooling as MASTER is off; everything else keeps working.",Th.Warn);
    }
  }
  void LicSave(){ SaveCfg(Path.Combine(CfgDir,"settings.ini")); }
  internal void LicOwner(){ licOwner=true; LicSave(); LicEvaluate(); }
  internal void LicClear(){ licKey=licToken=string.Empty; licOwner=false; licLastMsg=string.Empty; LicSave(); LicEvaluate(); }
  internal void LicApply(string action,string key,Lic.Answer a){
    licLastTry=Lic.Now;
    if(a.BuyUrl!=string.Empty) licBuy=a.BuyUrl;
    // A notice is shown only when the server was reached and the text differs from the last one,
    // so repeats stay quiet.
    if(a.Reached && a.Notice!=string.Empty && a.Notice!=licNotice){ licNotice=a.Notice; Status("Message from WellaVel: "+a.Notice,Th.Accent); }
    if(a.Ok && a.Token!=string.Empty){
      // The token's signature is verified locally before the key and token are stored. If it
      // fails, nothing is saved and the answer is turned into a failure.
      string why; if(Lic.Read(a.Token,out why)!=null){ licKey=Lic.PrettyKey(key); licToken=a.Token; licLastMsg=string.Empty; }
      else { a.Ok=false; a.Message="The license server's answer is not genuine ("+why+"). Check the server address, or contact WellaVel support (licensing.example)."; } // only a token with a genuine signature is kept
    } else if(a.Definite){
      // A definite refusal clears the token only for a check, or for the key already registered.
      // Trying a different key that is rejected leaves the current licence in place.
      if(action=="check" || Lic.NormKey(key)==Lic.NormKey(licKey)){ licToken=string.Empty; licLastMsg=a.Message; }
    }
    LicSave();
    LicEvaluate();
  }
  void LicCheck(){
    // licBusy keeps one check in flight at a time. The key is copied so the answer is applied to
    // the key that was actually sent, even if licKey changes meanwhile.
    if(licBusy || licKey==string.Empty) return;
    licBusy=true;
    string key=licKey;
    Task.Factory.StartNew(()=>Lic.Call("check",key,Environment.MachineName))
      .ContinueWith(t=>{ try{ BeginInvoke((Action)(()=>{
          licBusy=false;
          Lic.Answer a=t.Result;
          LicApply("check",key,a);
          if(!a.Ok && a.Definite) Status("License: "+a.Message,Th.Warn);
        })); }catch{ licBusy=false; } });
  }
  void LicStart(){
    UpdatePro();
    if(licKey!=string.Empty) LicCheck();   // offline during grace = silent
    licTimer=new Timer{Interval=600000};   // 10 min housekeeping: evaluate + maybe check
    licTimer.Tick+=(s,e)=>{
      LicEvaluate();
      if(licKey==string.Empty) return;
      // 259200 s is 3 days. Within 3 days of expiry, checks retry every 30 min (1800 s) instead of
      // every 4 h (14400 s).
      bool soon=licTok!=null && licTok.Expires-Lic.Now<259200;   // inside 3 days of the grace end: retry sooner
      if(Lic.Now-licLastTry>(soon?1800L:14400L)) LicCheck();
      // 700 s is just over the 600 s tick, so the warning only shows on the tick right after a
      // check attempt, not on every tick.
      if(soon && licTok!=null && Lic.Now-licLastTry<700) Status("License: WellaVel could not reach the license server. It must check in by "+Lic.When(licTok.Expires).ToString("d MMM HH:mm")+" or pooling as MASTER pauses.",Th.Warn);
    };
    licTimer.Start();
  }
  //----- simple view: marking + toggling -----
  void Adv(params Control[] cs){ foreach(Control c in cs) if(c!=null)advanced.Add(c); }   // hidden in simple view
  void AdvIn(params Control[] cs){ foreach(Control c in cs) if(c!=null)advInside.Add(c); }        // hidden only in simple view (kept inside visible cards)
  /// <summary>
  /// In simple view the advanced set is hidden; in all-settings view the simple-only set is hidden.
  /// Controls in neither set are always shown.
  /// </summary>
  bool Hidden(Control c){ return simpleView ? advanced.Contains(c) : simpleOnly.Contains(c); }
  void BuildViewButton(){
    bView=new Button{Width=130,Height=32,Top=20,FlatStyle=FlatStyle.Flat,ForeColor=Color.White,BackColor=Color.FromArgb(30,36,50),Font=new Font("Segoe UI Semibold",9f),Cursor=Cursors.Hand,Tag="fixed"};
    bView.FlatAppearance.BorderColor=Color.FromArgb(60,68,86);
    bView.Click+=(s,e)=>{ simpleView=!simpleView; ApplyView(); Status(simpleView?"Simple view: the settings you need to load and run a model.":"All settings: every option is shown.",Th.Good); };
    tip.SetToolTip(bView,"Simple view shows what you need to load and run a model. All settings shows every option.");
    header.Controls.Add(bView);
  }
  void PlaceHeaderButtons(){
    bTheme.Left=header.Width-bTheme.Width-18;
    if(bView!=null) bView.Left=bTheme.Left-bView.Width-10;
    // Buttons are placed right to left from bTheme, so bTheme must be positioned first. bGoPro
    // falls back to sitting beside bTheme when there is no view button.
    bGoPro.Left=(bView!=null?bView.Left:bTheme.Left)-bGoPro.Width-10;
  }
  // "you can ignore all of this" line at the top of simple view; a click shows the full page. Pushes the cards down.
  void SimpleHint(Panel p,string text){
    // Existing controls are shifted down 40 px before the hint is added, so the hint (top 12,
    // height 26) sits above them and is not shifted itself.
    foreach(Control c in p.Controls) c.Top+=40;
    Label l=new Label{Left=16,Top=12,Width=1210,Height=26,Text=text,Tag="muted",UseMnemonic=false,Font=new Font("Segoe UI",9.25f),Cursor=Cursors.Hand};
    l.Click+=(s,e)=>{ simpleView=false; ApplyView(); };
    p.Controls.Add(l); simpleOnly.Add(l);
  }
  // flow the cards top-down, each behind its own visible areas: hidden advanced cards and hidden rows inside a
  // visible card KEEP their space exactly, so the advanced page keeps its original spacing. Every child control
  // returns to its home position first, so toggling back restores the advanced layout pixel for pixel.
  void ApplyView(){
    foreach(Panel p in new Panel[]{pgSetup,pgTune,pgRun}) Reflow(p);
    foreach(Control c in advInside) c.Visible=!simpleView;
    if(bView!=null) bView.Text=simpleView?"All settings":"Simple view";
    LayoutExpert();
    LayoutRun();
    foreach(Panel p in new Panel[]{pgSetup,pgTune,pgRun,pgExpert}) p.PerformLayout();
  }
  void Reflow(Panel p){
    // Scrolling is reset first so that Top values read here are in the same unscrolled coordinates
    // as the saved homes.
    p.AutoScrollPosition=Point.Empty;
    List<Control> all=p.Controls.Cast<Control>().Where(c=>c.Dock==DockStyle.None).ToList();
    // The first pass through a page records each control's home rectangle, and later passes never
    // overwrite it. Every reflow therefore starts from the full-settings layout, so toggling views
    // any number of times cannot make positions drift.
    foreach(Control c in all) if(!home.ContainsKey(c)) home[c]=new Rectangle(c.Left,c.Top,c.Width,c.Height);   // first arrange: the saved home
    // vertical bands not covered by any visible control while at least one advanced control in it is hidden
    List<int[]> raw=new List<int[]>();
    // A hidden control gives a band from its home top to its home bottom plus a 12 px gap. The
    // band only collapses if no visible control overlaps it vertically, so a hidden row beside a
    // visible one keeps its space.
    foreach(Control c in all) if(Hidden(c)){
      int t=home[c].Top, b=home[c].Bottom+12;
      bool covered=all.Any(o=>o!=c && !Hidden(o) && home[o].Top<b && home[o].Bottom>t);
      if(!covered) raw.Add(new[]{t,b});
    }
    raw=raw.OrderBy(x=>x[0]).ToList();
    List<int[]> bands=new List<int[]>();
    // Sorted bands that touch or overlap are merged so shared pixels are not removed twice. For
    // example, [100,150] and [140,200] become [100,200], which removes 100 px rather than 110.
    foreach(int[] r in raw){ if(bands.Count>0 && r[0]<=bands[bands.Count-1][1]) bands[bands.Count-1][1]=Math.Max(bands[bands.Count-1][1],r[1]); else bands.Add(new[]{r[0],r[1]}); }
    p.SuspendLayout();
    foreach(Control c in all){
      // Only controls marked advanced or simple-only change visibility here. Rows inside shared
      // cards are switched by ApplyView.
      if(advanced.Contains(c) || simpleOnly.Contains(c)) c.Visible=!Hidden(c);
      int at=home[c].Top;
      // A control moves up by the total height of the bands that end at or above its home top
      // (with 1 px of slack). With a band [100,200], a control at 250 moves to 150, while one at
      // 120 stays put.
      int remove=bands.Where(g=>g[1]<=at+1).Sum(g=>g[1]-g[0]);   // removed only if the band sits wholly above: hidden text inside a visible control keeps its height
      c.Top=at-remove;
    }
    p.ResumeLayout();
  }
  //----- inbound firewall: Windows silently blocks another rig's request to our RPC server ("no answer",
  //      verify sees nothing, the green badge and the MASTER log blame the other rig). Read the firewall
  //      rules off a background task (netsh is slow) and tell the user once, on the UI thread.
  void CheckFirewall(){
    string exe=Application.ExecutablePath;
    // This takes the first of the two server names that exists. When neither exists it is null,
    // and only this exe is matched.
    string rpc=new[]{"ggml-rpc-server.exe","rpc-server.exe"}.Select(f=>Path.Combine(tLlama.Text,f)).FirstOrDefault(File.Exists);
    Task.Factory.StartNew(()=>{
      string txt=Hw.Shell("netsh","advfirewall firewall show rule name=all dir=in verbose",null,20000,null);
      // Empty or timed-out netsh output (20 s limit) is treated as not blocked.
      if(string.IsNullOrEmpty(txt)) return false;
      // netsh prints one rule per blank-line-separated block. A block counts when it names this
      // exe or the RPC server path and has an action reading Block.
      return Regex.Split(txt,@"\r?\n\s*\r?\n").Any(b=>(b.IndexOf(exe,StringComparison.OrdinalIgnoreCase)>=0
        || (rpc!=null && b.IndexOf(rpc,StringComparison.OrdinalIgnoreCase)>=0))
        && Regex.IsMatch(b,@":\s*Block",RegexOptions.IgnoreCase));
    }).ContinueWith(t=>BeginInvoke((Action)(()=>{ fwBlocked=t.Exception==null && t.Result; if(fwBlocked){ PoolLog("Windows Firewall has a BLOCK rule for this app or its helper server (made when a firewall pop-up was closed). Press 'Allow in firewall'."); Status("Windows Firewall is BLOCKING this app - other rigs get 'no answer'. Press 'Allow in firewall' on Expert.",Th.Bad); } UpdatePoolSteps(); })));
  }
}
