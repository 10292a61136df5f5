using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dordatra.Engine;
using Dordatra.Model;

namespace Dordatra;

public partial class MainWindow : Window
{
    // ---- the run ----------------------------------------------------------------------------

    /// <summary>
    /// The window's model of the run; in a band, the band's combined model. It is kept after the
    /// run ends, so the finished run stays on screen.
    /// </summary>
    private RunModel? model;
    /// <summary>The single script. Null while a band runs.</summary>
    private ScriptRun? run;
    /// <summary>The band of lanes, one script per cluster. Null for a single run; kept after it ends.</summary>
    private Band? group;
    private readonly Settings settings;
    /// <summary>The tool on screen, set by SelectTool.</summary>
    private ToolDef? tool;
    /// <summary>Set only for a self-test.</summary>
    private readonly SelfTest? test;
    private bool finished;
    /// <summary>The run pump: each tick takes in what the script said and answers what the model answers.</summary>
    private readonly DispatcherTimer timer = new();
    /// <summary>True while the start page is shown.</summary>
    private bool startMode = true;
    /// <summary>The work units the next band starts with. StartRun hands them over and clears them.</summary>
    private List<WorkUnit>? pendingUnits;
    /// <summary>The self-test's script, which CurrentScript prefers.</summary>
    private string? scriptOverride;
    private readonly List<RadioButton> toolTabs = new();

    // ---- the run log file and the answer cards ---------------------------------------------

    private string? runLogFile;
    private int runLogWritten;
    private DateTime runLogAt;
    private Question? shownQuestion;
    private string keysShown = "";
    /// <summary>Whether the log page keeps its last line in view.</summary>
    private bool logFollow = true;
    /// <summary>Whether the single script's console is shown for a sign-in typed there.</summary>
    private bool consoleForCred;
    private DateTime refreshedAt;

    // ---- DRS for a single run ----------------------------------------------------------------

    private string drsState = "";
    private string drsCluster = "";
    private string drsWas = "";
    private string drsError = "";
    private IReadOnlyList<DrsRule> drsRules = Array.Empty<DrsRule>();
    private IReadOnlyList<DrsVm> drsVms = Array.Empty<DrsVm>();
    private int drsSerial = -1;
    private Task<DrsResult>? drsTask;
    private CancellationTokenSource? drsStop;
    private readonly List<string> drsEndNotes = new();
    private bool drsLeft, drsBlocked;
    private bool drsLeftLevel, drsLeftRules, drsLeftVms;
    private string drsFakeRun = "";

    // ---- the reconnect watch and the sign-ins ------------------------------------------------

    private HostReconnect? recon;
    private int reconSerial = -1;
    private string reconFakeRun = "";
    /// <summary>Root sign-ins typed in this run, by message.</summary>
    private readonly Dictionary<string, SignIn> rootTyped = new();
    private readonly HashSet<string> rootDeclined = new();
    /// <summary>Sign-ins kept while the window is open, newest first.</summary>
    private readonly List<Remembered> remembered = new();
    private readonly Queue<SignInRequest> signInQueue = new();
    private bool signInOpen;
    /// <summary>"Lane|message" of every sign-in asked in this run.</summary>
    private readonly HashSet<string> askedThisRun = new();
    private bool cancelledAtRoot;

    // ---- the scope tree of the ESXi start page -----------------------------------------------

    private readonly List<ScopeNode> scopeRoots = new();
    private string scopeServer = "";
    private SignIn? scopeSignIn;
    private bool scopeTrust;
    private bool scopeBusy;
    private string scopeJudgedBy = "";
    private bool scopeSetting;
    private bool esxiChecking;
    private bool rerunOpen;

    // ---- the runner on the strip -------------------------------------------------------------

    private readonly List<(BitmapSource Bitmap, int Delay)> runnerFrames = new();
    private int runnerFrame;
    private readonly DispatcherTimer runnerTimer = new();
    /// <summary>NaN makes the runner jump to its place rather than walk there.</summary>
    private double runnerAt = double.NaN;

    // ---- the vCenter upgrade page ------------------------------------------------------------

    private readonly List<(TextBox, TextBox, TextBox)> vcuRows = new();
    private readonly Dictionary<string, TextBox> vcuSiteIso = new();
    private string vcuSitesShown = "";
    private string vcuApprovedBy = "";
    private bool vcuOnceRun;

    // ---- self-test bookkeeping ---------------------------------------------------------------

    private bool testAdded;
    private Question? handled;
    private DateTime questionSeen;
    private string keysHandled = "";
    private int keysPressed;
    private DateTime keysSeenAt;
    private DateTime lastShot;
    private int shots;

    /// <summary>
    /// Builds the window. App passes the self-test, or null for a normal start, which opens on the
    /// first tool; a self-test opens on its own tool and starts once the window is on screen.
    /// </summary>
    public MainWindow(SelfTest? test)
    {
        this.test = test;
        settings = Settings.Load();
        // DRS notes of this window are told apart from those of an earlier or another window.
        DrsLedger.RunId = Guid.NewGuid().ToString("N");
        Title = "CP Midrange Patching Tool";
        // Its own buttons minimise, maximise and close it; maximised, it fills the work area (OnSourceInitialized).
        WindowStyle = WindowStyle.None;
        Background = App.B("Bg");
        Foreground = App.B("Text");
        // Between BeginInit and EndInit the input handlers ignore the events that building the
        // tree and setting its defaults raise.
        BeginInit();
        InitializeComponent();
        Closing += OnClosing;
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += Timer_Tick;
        // Page_Checked reads the page index from the Tag.
        PageHosts.Tag = "0";
        PageLog.Tag = "1";
        PageSummary.Tag = "2";
        // These five share one panel, so without group names they would be one group.
        VcuAskCreds.GroupName = VcuSavedCreds.GroupName = "VcuCreds";
        VcuNew.GroupName = VcuResume.GroupName = VcuFresh.GroupName = "VcuState";
        DryRadio.IsChecked = true;
        AutoRadio.IsChecked = true;
        EsxiBoth.IsChecked = true;
        AdRulesRadio.IsChecked = true;
        VcuNew.IsChecked = true;
        // Nothing fills the update banner.
        UpdateBanner.Visibility = Visibility.Collapsed;
        // The window opens on the start page, as New_Click leaves it.
        RunView.Visibility = PageTabs.Visibility = Visibility.Collapsed;
        NewButton.Visibility = RetryButton.Visibility = ExitButton.Visibility = KillButton.Visibility = AddButton.Visibility = Visibility.Collapsed;
        MaxGlyph.Stroke = App.B("Text");
        foreach (var t in Tools.All)
        {
            var tab = new RadioButton { Content = t.Name, GroupName = "Tools" };
            tab.Click += (_, _) => SelectTool(t);
            toolTabs.Add(tab);
            ToolTabs.Children.Add(tab);
        }
        AddVcuRow();
        LoadRunner();
        EndInit();
        SelectTool(test != null ? Tools.All.First(t => t.Id == test.Tool) : Tools.All[0]);
        if (test is { Width: > 0, Height: > 0 })
        {
            Width = test.Width;
            Height = test.Height;
        }
        ShowVersion();
        // A modal box needs the window on screen; a self-test shows none and starts once the
        // tree is laid out, so its first shot has something to show.
        ContentRendered += (_, _) =>
        {
            if (test == null) ShowDrsLeftBehind();
            else Dispatcher.BeginInvoke(new Action(StartSelfTest), DispatcherPriority.ApplicationIdle);
        };
    }

    /// <summary>
    /// Starts the tool's script: a band of lanes for a tool that runs clusters side by side, one
    /// script otherwise. Model is set before it returns, so the caller can add notes to it.
    /// </summary>
    private void StartRun(RunChoices choices, Dictionary<string, string> ps)
    {
        // The Start buttons are off while a run is active or the script is missing; a rerun and
        // a self-test come here past them.
        if (RunActive || !File.Exists(CurrentScript)) return;
        finished = false;
        cancelledAtRoot = false;
        consoleForCred = false;
        askedThisRun.Clear();
        // Not null, so the first Refresh draws the empty Needs you card.
        shownQuestion = new Question();
        keysShown = "";
        keysHandled = "";
        handled = null;
        questionSeen = default;
        keysSeenAt = default;
        vcuOnceRun = Vcu && ps.ContainsKey("SnapshotOnce");
        drsFakeRun = DrsFakeNow;
        reconFakeRun = SelfTest.IsStandIn(CurrentScript) ? settings.ReconFake : "";
        model = new RunModel(tool!, choices);
        if (tool!.Parallel)
        {
            run = null;
            group = new Band(tool, CurrentScript, LookupEngine, settings, test, drsFakeRun, reconFakeRun, model, choices, ps,
                pendingUnits, QueueSignIn,
                () => remembered.FirstOrDefault(r => r.Message.StartsWith("vCenter account for ", StringComparison.OrdinalIgnoreCase))?.Value ?? scopeSignIn)
            {
                // The read after each cluster's run is the window's own, as Connect signed in and
                // trusted, and it brings the start page's tree up to date.
                ReadCluster = ReadClusterNow,
                TakeRead = ScopeTakeRead,
            };
            pendingUnits = null;
        }
        else
        {
            group = null;
            run = new ScriptRun(CurrentScript, LookupEngine);
        }
        StartRunLog();
        // After run, model and group are set: it reads all three.
        StartDrsSingle();
        if (run != null) StartReconSingle();

        StartView.Visibility = Visibility.Collapsed;
        RunView.Visibility = Visibility.Visible;
        ToolTabs.Visibility = Visibility.Collapsed;
        PageTabs.Visibility = Visibility.Visible;
        PageHosts.IsChecked = true;
        StartBandButton.Visibility = NewButton.Visibility = RetryButton.Visibility = Visibility.Collapsed;
        ExitButton.Visibility = KillButton.Visibility = Visibility.Visible;
        ExitButton.IsEnabled = KillButton.IsEnabled = true;
        foreach (var t in toolTabs) t.IsEnabled = false;
        startMode = false;
        Strip.Visibility = BandCounts.Visibility = Visibility.Visible;
        SetModeBadge(choices.Live, false);
        ContextText.Text = string.Join(", ", choices.VCenters);
        // ShowStepper builds its dots once, and another tool has other steps.
        StepperGrid.Children.Clear();
        StepperGrid.ColumnDefinitions.Clear();
        AskHost.Children.Clear();
        KeysHost.Children.Clear();
        LanesHost.Children.Clear();
        ClustersLabel.Visibility = LanesHost.Visibility = group != null ? Visibility.Visible : Visibility.Collapsed;
        Board.ItemsSource = model.Tiles;
        LogList.ItemsSource = model.Log;
        SummaryGrid.ItemsSource = model.Summary;
        runnerAt = double.NaN;
        Elapsed.Text = "0:00:00";

        if (run != null)
        {
            try
            {
                run.Start(tool.ProbesJson, ps, test?.CredentialsJson(), tool.SharePattern);
            }
            catch (Exception ex)
            {
                // Finish writes the end with exit code -1.
                model.Note("Could not start the script: " + ex.Message, "bad");
                Finish();
                return;
            }
        }
        timer.Start();
        Refresh();
    }

    /// <summary>
    /// One beat of the run. A band pumps its own lanes; a single run takes in the script's events,
    /// hands a sign-in request to the sign-in box, shows the console for a sign-in typed there,
    /// drops a key the script did not read, moves the DRS step and the reconnect watch on, and
    /// types the answers the model gave for you. The run finishes once the script has ended and
    /// DRS is put back.
    /// </summary>
    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (model == null || finished) return;
        int changed = 0;
        if (group != null)
        {
            changed = group.Tick();
            if (test != null) SelfTestStep();
            if (finished) return;
            if (group.Final) { Finish(); return; }
        }
        else
        {
            if (run == null) return;
            // A bounded batch, so a script that writes fast cannot hold the window up.
            while (changed < 200 && run.Events.TryDequeue(out var ev))
            {
                changed++;
                if (ev.T == "signin") OnCredAsk(run, ev.Str("m"), ev.Str("user"));
                else model.Apply(ev);
            }
            model.Tick();
            // The "cred" event tells the person the console is shown for them to sign in there.
            if (model.CredInConsole && model.Notice.Length > 0 && !consoleForCred)
            {
                consoleForCred = true;
                run.SetConsole(true);
            }
            else if (consoleForCred && model.Notice.Length == 0)
            {
                consoleForCred = false;
                run.SetConsole(false);
            }
            // A key still unread once its menu is gone (the model drops keys after two minutes)
            // is thrown away, so it cannot become the start of a later answer.
            if (run.SettleKey(TimeSpan.FromMinutes(2)) is { } key)
            {
                model.Note("The script did not read the key " + key + ", so it was dropped.", "warn");
                model.Forget(key.ToString());
                changed++;
            }
            // DRS first: the reconnect watch waits for this cluster's DRS outcome.
            changed += DrsTickSingle() + ReconTickSingle();
            while (model.Outbox.Count > 0)
            {
                // The model has already logged why; an empty answer is a plain Enter.
                Type(model.Outbox.Dequeue().Answer);
                changed++;
            }
            if (test != null) SelfTestStep();
            if (finished) return;
            if (run.Finished && run.Events.IsEmpty && DrsSingleSettledAtEnd())
            {
                // Cancelling the root sign-in killed the script on purpose: say so, rather than
                // an exit code.
                if (cancelledAtRoot)
                    model.ShowGroup("stopped", "Stopped before any host was touched", "You cancelled the root sign-in, so the script was stopped. Nothing was patched.");
                Finish();
                return;
            }
        }
        FlushRunLog();
        // Once a second at least, for the elapsed time.
        if (changed > 0 || (DateTime.Now - refreshedAt).TotalSeconds >= 1) Refresh();
    }

    /// <summary>Types an answer into the single script's console, as one line and Enter.</summary>
    private void Type(string text)
    {
        if (run != null && model != null) Model.Band.Type(run, model, text);
    }

    /// <summary>
    /// Brings the run view up to date with the model: the band, its counts, the notice, the Needs
    /// you card, the keys, the clusters, what is out of service, the latest lines, the strip and
    /// the stepper. The start page is drawn by ShowStartBand and ShowReady instead.
    /// </summary>
    private void Refresh()
    {
        if (model == null) return;
        refreshedAt = DateTime.Now;
        Rev++;
        bool running = !finished && model.Phase == "running";
        bool waiting = model.NeedsYou || model.Notice.Length > 0;
        // DRS left to put back by hand outranks how the run ended.
        string drs = DrsLeftBehind ? "  ·  " + DrsByHandWords.ToUpperInvariant() : "";
        BandStatus.Text = (running ? waiting ? "RUNNING  ·  WAITING FOR YOU" : "RUNNING"
            : model.Phase switch { "stopped" => "STOPPED", "failed" => "ENDED WITH AN ERROR", _ => "FINISHED" }) + drs;
        BandDot.Fill = running ? App.B(waiting ? "Amber" : "Cyan")
            : App.B(model.Phase is "stopped" or "failed" ? "Red" : drs.Length > 0 ? "Amber" : "Green");
        Headline.Text = model.Headline;
        SubText.Text = model.Sub;
        SubText.Visibility = model.Sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Left as it was at the end, so a finished run shows how long it took.
        if (!finished)
        {
            var took = DateTime.Now - model.Started;
            Elapsed.Text = (int)took.TotalHours + took.ToString(@"\:mm\:ss");
        }
        if (InstallUpdateButton.IsEnabled == RunActive) ShowVersion();

        // The two chips count the lines their boxes list.
        int ask = BehindRows(false).Count, bad = BehindRows(true).Count;
        CDone.Text = FinishedNow().ToString();
        CWork.Text = BusyTiles().Count.ToString();
        CWorkLabel.Text = Vcu ? "being worked on" : Ad ? "being changed" : tool!.Kind == ToolKind.ClusterImage ? "in progress" : "out of service";
        CAsk.Text = ask + (ask == 1 ? " needs you" : " need you");
        CAsk.Foreground = App.B(ask > 0 ? "Amber" : "Dim");
        CBad.Text = bad + (bad == 1 ? " problem" : " problems");
        CBad.Foreground = App.B(bad > 0 ? "Red" : "Dim");

        NoticeCard.Visibility = model.Notice.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoticeText.Text = model.Notice;
        AskLabel.Text = "NEEDS YOU" + (model.Question is { AlsoWaiting: > 0 } q ? "  ·  " + q.AlsoWaiting + " MORE WAITING" : "");
        // Only a new question rebuilds the card, so a half-typed answer is kept.
        if (!ReferenceEquals(model.Question, shownQuestion)) ShowQuestion(model.Question);
        ShowKeys();
        if (group != null) ShowClusters();
        ShowOutOfService();
        ShowLatest();
        ShowStrip();
        ShowStepper();
        AddButton.Visibility = !finished && (group != null ? group.CanAdd : CanAddSingle) ? Visibility.Visible : Visibility.Collapsed;
        BoardEmpty.Visibility = model.Tiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (logFollow && model.Log.Count > 0) LogList.ScrollIntoView(model.Log[^1]);
    }
}
