/*
 * Holds the state of the main Windows Forms window and declares no methods of its own. The fields
 * fall into commented groups: licence checks, pool rigs, model placement, pages and layout,
 * progress meters, experts and quality checks, and the helper banner with the synced master view.
 * It also defines fixed text constants and two Win32 imports, one for hard links and one for
 * flashing the window. Until they are assigned, reference fields are null, numbers are zero, bools
 * are false and DateTime fields hold DateTime.MinValue. A few fields are marked volatile because
 * they may be read and written from different threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class MainForm : Form {
    // licence state
    private bool licOwner;
    private bool licBusy;
    private long licLastTry;
    private Lic.Token licTok;
    /// <summary>
    /// Timer here resolves to System.Windows.Forms.Timer, the only Timer type among the imported
    /// namespaces. Its Tick event is raised on the UI thread through the message loop, so a handler
    /// can touch controls directly, but the window stops responding while the handler runs. The
    /// same holds for watch, stepTimer and progTick.
    /// </summary>
    private Timer licTimer;
    private Button bView;

    // pool (master / helper rigs)
    private PoolAgent agent;
    private PoolRouter router;
    /// <summary>
    /// Marked volatile, so after one thread stores a new Process reference, another thread's next
    /// read sees that reference rather than a cached one. The field is null until a process is
    /// assigned.
    /// </summary>
    private volatile Process rpcProc;
    private string snapRocmBin;
    private bool snapRunning;
    private bool snapHelperMode;
    private Timer watch;
    private bool watchBusy;
    private CardPanel expLock;
    private TextBox tPoolKey;
    private TextBox tRigName;
    private TextBox tLibrary;
    private TextBox tAddIp;
    private TextBox tPrompt;
    private TextBox tAnswer;
    private TextBox tPoolLog;
    private CheckBox kRouter;
    private CheckBox kShowKey;
    private CheckBox kRpcCache;
    private CheckBox kWatch;
    private CheckBox kAutoRestart;
    private CheckBox kPromptCache;
    private CheckBox kCacheReuse;
    private RadioButton rMaster;
    private RadioButton rHelper;
    private RadioButton rOff;
    private Panel modeBox;
    private ComboBox cNicReq;
    private ComboBox cNicXfer;
    private ComboBox cSendRig;
    private DataGridView gRigs;
    private Label lShare;
    private Label lNetWarn;
    private Label lAppSha;
    private Label lRouter;
    private Slider sBw;
    private Label lBw;
    private Label lBwNow;
    private Button bBw;
    private bool bwPending;
    private int bwActive;
    private const string Lan = "10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16";
    private bool fwBlocked;
    private NumericUpDown nSendTemp;
    private NumericUpDown nPromptCache;
    private Button bSend;
    private Button bRelease;
    private Button bStep;
    private Label lRigsNote;
    private Label lStepHint;
    private Timer stepTimer;
    private bool fwDone;
    private string savedNicReq;
    private string savedNicXfer;
    /// <summary>
    /// Volatile string, so a value written on a background thread is visible on the next read from
    /// the UI thread without a lock. Because strings are immutable, a reader always sees one
    /// complete value.
    /// </summary>
    private volatile string lastNoAnswer;

    /// <summary>
    /// As a public const, this value is copied into each place that uses it at compile time, so
    /// changing it takes effect only in code that is recompiled. VERSION below behaves the same
    /// way.
    /// </summary>
    public const string APP = "LabHerd";
    public const string VERSION = "5.9";

    // model and placement
    private ModelInfo model;
    private double ramTotal;
    private double ramFree;
    private bool loading;
    private bool customOrder;
    private Process proc;
    private string savedDevs;
    private string savedPlan;
    private double lastTps;
    private int llamaBuild;
    private Panel poolBox;
    private RadioButton rPoolNeed;
    private RadioButton rPoolSpread;
    private RadioButton rPoolFill;
    private Label lPool;
    private Label lSplit;
    private CardPanel mapCard;
    private PoolMap placeMap;
    private PoolMap runMap;
    private Button bMapHide;
    private bool mapHidden;
    private Label lLive;

    // pages and layout
    private Panel header;
    private Panel nav;
    private Panel pgSetup;
    private Panel pgPlace;
    private Panel pgTune;
    private Panel pgRun;
    private Panel pgExpert;
    private Panel pgHelp;
    private Panel board;
    private Panel goalBox;
    private Panel kvBox;
    private Panel splitBox;
    private Panel respLock;
    private RadioButton rSplitLayer;
    private RadioButton rSplitRow;
    private RadioButton rSplitTensor;
    private CheckBox kSampling;
    private NumericUpDown nTemp;
    private NumericUpDown nTopP;
    private NumericUpDown nTopK;
    private NumericUpDown nMinP;
    private NumericUpDown nRepeat;
    private NumericUpDown nPresence;
    private NumericUpDown nMaxTok;
    private NumericUpDown nSeed;
    private Label lApiInfo;
    private Label lServerLock;
    /// <summary>
    /// Index of the current page. It starts at 0 before anything assigns it.
    /// </summary>
    private int page;
    private Button bTheme;
    private Button bStart;
    private Button bStop;
    private Button bGoPro;
    private LinkLabel lFootPro;
    private Label lStatus;
    private Label lModelHead;
    private Label lModelBody;
    private Label lHwRam;
    private Label lHwCpu;
    private Label lDrive;
    private Label lSpeedBig;
    private Label lSpeedVerdict;
    private Label lSpeedText;
    private Label lCtx;
    private Label lBoardNote;
    private Label chip;
    private TextBox tLlama;
    private TextBox tRocm;
    private TextBox tModel;
    private TextBox tCmd;
    private TextBox tLog;
    private TextBox tDraft;
    private TextBox tHost;
    private TextBox tApiKey;
    private TextBox tAlias;
    private TextBox tExtra;
    private TextBox tHelp;
    private DataGridView gGpu;
    private DataGridView gParts;
    private DataGridView gFiles;
    private Button bFix;
    private CheckBox kMtp;
    private CheckBox kVision;
    private Label lFileNote;
    private NumericUpDown nKeepGpu;
    private NumericUpDown nKeepRam;
    private NumericUpDown nRamBw;
    private NumericUpDown nDiskBw;
    private NumericUpDown nBatch;
    private NumericUpDown nUbatch;
    private NumericUpDown nPar;
    private NumericUpDown nThreads;
    private NumericUpDown nThreadsB;
    private NumericUpDown nPort;
    private NumericUpDown nDraftNgl;
    private NumericUpDown nDraftMax;
    private ComboBox cFa;
    private ComboBox cLoad;
    private ComboBox cNuma;
    private ComboBox cPrio;
    private ComboBox cSpec;
    private ComboBox cDraftDev;
    private ComboBox cKvWhere;
    private ComboBox cOutWhere;
    private ComboBox cMmprojDev;
    private Label lPartLayers;
    private string savedRigs;
    private bool userStopped;
    private bool restarting;
    private int autoRestarts;
    private CheckBox kJinja;
    private CheckBox kMetrics;
    private CheckBox kNoWebui;
    private CheckBox kConsole;
    private RadioButton rFast;
    private RadioButton rSave;
    private RadioButton rKvHalf;
    private RadioButton rKvFull;
    private RadioButton rKvQuarter;
    private Slider sCtx;
    private bool rpcUnreachable;
    /// <summary>
    /// Volatile so that a message stored by one thread is seen by the next read on another thread.
    /// Null means no message has been stored.
    /// </summary>
    private volatile string argError;
    private bool ctxSaved;
    /// <summary>
    /// A HashSet&lt;string&gt; built with the default comparer is case-sensitive and ordinal, so a
    /// lookup of "-NGL" does not match "-ngl". It stays null until it is built.
    /// </summary>
    private HashSet<string> llamaFlags;

    // progress and load meters
    private LoadBar footBar;
    private LoadBar runBar;
    /// <summary>
    /// Shares the UI-thread tick behaviour of licTimer. The progress fields below (progWhat,
    /// progStart, progOn) are plain fields, so they need no locking when only tick handlers and UI
    /// events touch them.
    /// </summary>
    private Timer progTick;
    private bool modelLoading;
    private DateTime loadStart;
    private int loadDots;
    private string progWhat;
    private DateTime progStart;
    private bool progOn;
    private long netSentLoad;
    private DateTime netLastT;
    private double netRate;
    private double diskRate;
    private double diskReadLoad;
    /// <summary>
    /// A PerformanceCounter can fail to construct when the counter category is unavailable.
    /// diskTried is a separate flag that can record whether creation was attempted, so a null
    /// counter does not have to mean it was never tried.
    /// </summary>
    private PerformanceCounter diskCtr;
    private bool diskTried;

    // experts (MoE) and quality check
    private ComboBox cMoeCache;
    private ComboBox cCpuShare;
    private ComboBox cExperts;
    private ComboBox cExpSplit;
    private ComboBox cHelperExp;
    private NumericUpDown nMoeCache;
    private CheckBox kWarmup;
    private Label lShelf;
    private Label lExpertsInfo;
    private Label lQuality;
    private Button bQuality;
    /// <summary>
    /// A second Process reference kept apart from proc and rpcProc, so stopping or checking one
    /// process does not involve the others. qualityStop is a plain bool beside it.
    /// </summary>
    private Process qualityProc;
    private bool qualityStop;
    private string pageFileNote;
    private bool healPending;
    /// <summary>
    /// A fixed five-part question prompt that ends with a newline. Being const, every use sends
    /// exactly the same bytes, so repeated runs start from identical input.
    /// </summary>
    private const string WarmPrompt = "Answer briefly. 1) Write a short Python function that checks if a number is prime. 2) Why does the sky look blue? 3) Name three uses of copper. 4) Translate 'good morning, friends' into Spanish and French. 5) What is 17 times 23?\n";
    /// <summary>
    /// A long, fixed English passage of about ten paragraphs separated by blank lines and ending
    /// with a newline. Keeping it constant makes results measured over it comparable from run to
    /// run.
    /// </summary>
    private const string QualityText = "The town library opened a new reading room last spring, and it quickly became the busiest place on Main Street. On weekday mornings retired teachers gather around the long oak table to argue about crossword clues, while parents bring toddlers to the story corner by the window. In the afternoon the room fills with students who spread notebooks, calculators and laptops across every free surface. The librarian, a patient woman who has worked there for twenty years, says the secret is simple: good light, comfortable chairs, and a strict rule that phones stay silent.\n\nBuilding the room was not easy. The old storage area had no windows, a leaking roof and wiring that dated from the nineteen fifties. A local carpenter offered to rebuild the shelves at cost, and a group of volunteers spent three weekends scraping paint and hauling broken furniture to the dump. The town council paid for new windows after a long debate about the budget. Some members worried that the money would be better spent on road repairs, but in the end the vote passed by a narrow margin.\n\nGardening is another passion in the town. Every house on Elm Street seems to have tomatoes growing along the fence by July. Experienced gardeners know that tomatoes need at least six hours of direct sun, regular watering at the roots rather than on the leaves, and a layer of mulch to keep the soil cool and moist. Beginners often plant too early, before the nights are warm enough, and then wonder why the plants stop growing. A simple rule is to wait until the soil feels warm to the touch in the early morning.\n\nCooking with fresh vegetables is easier than many people think. A quick tomato sauce needs only olive oil, garlic, chopped tomatoes, salt and a few leaves of basil. Warm the oil over medium heat, add the sliced garlic and stir until it smells sweet but has not turned brown. Add the tomatoes, a pinch of salt, and let everything simmer for about twenty minutes, stirring now and then. Tear the basil in at the end. The sauce keeps for several days in the refrigerator and freezes well in small jars.\n\nComputers have changed the way small businesses keep their books. A shop that once tracked every sale in a paper ledger can now see its daily totals on a phone. Still, the basic ideas have not changed. Money that comes in must be recorded, money that goes out must be recorded, and the two must be checked against the bank statement at the end of each month. Many owners set aside an hour every Friday afternoon to match receipts with payments, because small mistakes are much easier to fix when they are only a week old.\n\nA simple program can help with that work. For example, a short script might read a list of sales from a file, add up the amounts for each day, and print the totals in a table. The script opens the file, reads it line by line, splits each line at the commas, converts the amount to a number, and adds it to a running total for that date. At the end it sorts the dates and prints each one with its total. Even a beginner can write such a script in an afternoon, and it saves hours of work every month.\n\nWeather shapes daily life in the valley. Summer storms arrive quickly in the late afternoon, with dark clouds piling up over the western hills. The air turns cool, the wind picks up, and within minutes heavy rain is drumming on the roofs. Farmers watch the sky closely, because a sudden storm at harvest time can flatten a field of wheat. In winter the problem is ice. A thin layer of freezing rain can bring down power lines and close the roads for days, so most families keep extra firewood, candles and canned food in the cellar.\n\nHistory is never far away in the valley either. The stone bridge over the river was built more than a century ago by workers who cut the blocks by hand from a quarry on the hillside. The old mill beside it once ground grain for every farm in the county. Today the mill is a small museum, and on Saturdays a volunteer explains how the water wheel turned the heavy millstones. Children are always surprised to learn that a single pair of stones could grind several tons of flour in a day.\n\nLearning a new skill as an adult takes patience. Whether it is playing the guitar, speaking a second language or fixing a small engine, progress often feels slow at first. Teachers recommend short, regular practice rather than long sessions once a week. Fifteen minutes a day builds habits, and habits build skill. It also helps to set small goals that can be reached in a few weeks, such as learning three chords, holding a simple conversation, or replacing a spark plug without help.\n\nAt the end of the day, the reading room closes at eight. The librarian turns off the lamps one by one, checks that the windows are locked, and walks home under the streetlights. Tomorrow the teachers will be back with their crosswords, the children with their picture books, and the students with their endless questions. The room was built for all of them, and judging by the crowds, it was worth every penny.\n";
    private CheckBox kNetOpt;
    /// <summary>
    /// 10485760 is 10 × 1024 × 1024. Declaring it long lets it be compared with long lengths
    /// without a cast and without int overflow.
    /// </summary>
    private const long HashThreshold = 10485760L;

    // helper banner, synced master view, ready state
    private Panel helperBanner;
    private Label lBanner1;
    private Label lBanner2;
    private Label lBanner3;
    /// <summary>
    /// A plain Dictionary with string keys and object values, so entries can hold different types
    /// and readers must cast. Dictionary is not thread-safe, so access from more than one thread
    /// needs outside coordination, for example through syncBusy.
    /// </summary>
    private Dictionary<string, object> masterView;
    /// <summary>
    /// Volatile gives each read the latest written value. However, reading the flag and then
    /// setting it are two separate steps, not one atomic operation.
    /// </summary>
    private volatile bool syncBusy;
    private double lastLoadPct;
    /// <summary>
    /// Keyed by the control instance itself: Control does not override Equals, so two different
    /// controls never share an entry. Values are stored as object, so numbers and bools are boxed,
    /// and readers must cast back to the control's own value type.
    /// </summary>
    private Dictionary<Control, object> tuneDefaults;
    private Panel readyPanel;
    private Label lReadyText;
    private Label lNavState;
    private NumericUpDown nDriveKeep;
    private bool readyNow;

    /// <summary>
    /// Imports the Win32 CreateHardLink call, which makes newName a second directory entry for the
    /// data of an existing file. Hard links only work within a single volume. With SetLastError
    /// set, Marshal.GetLastWin32Error returns the error code after a false result. The last
    /// argument is passed as IntPtr, so IntPtr.Zero supplies a null pointer. CharSet.Unicode
    /// selects the wide-character entry point.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateHardLink", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string newName, string existing, IntPtr sec);

    /// <summary>
    /// Imports the Win32 FlashWindow call. With invert set to true, it flips the title bar between
    /// its active and inactive look once. Its bool result reports whether the window was shown as
    /// active before the call, not whether flashing worked. No SetLastError is declared, so
    /// GetLastWin32Error gives nothing useful after this call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FlashWindow")]
    private static extern bool FlashWindow(IntPtr hwnd, bool invert);
}
