/*
 * Builds the main window's visual tree in code rather than from markup. Each named control is a
 * field created with the window; InitializeComponent then sets their text and event handlers and
 * nests them through the Fill, Rows and Columns helpers. It stacks the title bar, update banner,
 * band, strip and body as rows of Root. Two item templates are parsed from XAML strings at that
 * point. The rest animates the runner image frame by frame, resets its placement when its lane is
 * resized, and words host counts.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dordatra;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Dordatra
{
    public partial class MainWindow
    {
        /// <summary>
        /// Registered with no metadata, so its default is 0 and no change callback runs;
        /// nameof(Rev) keeps the registered name in step with the CLR property of that name.
        /// </summary>
        public static readonly DependencyProperty RevProperty =
            DependencyProperty.Register(nameof(Rev), typeof(int), typeof(MainWindow));

        /// <summary>
        /// Same registration pattern as RevProperty; the default is false.
        /// </summary>
        public static readonly DependencyProperty NarrowBoardProperty =
            DependencyProperty.Register(nameof(NarrowBoard), typeof(bool), typeof(MainWindow));

        /// <summary>
        /// Keyed by job kind; each array holds one short note per position, and the arrays are
        /// five, six or three long, so an index valid for one key may be out of range for another.
        /// "vcu" and "vcu-once" differ only in their second note.
        /// </summary>
        private static readonly Dictionary<string, string[]> StepNotes = new()
        {
            ["image"] = new[] { "their turn", "current image read", "draft built", "checked by vLCM", "desired image set" },
            ["esxi"] = new[] { "their turn", "DRS moves the VMs off", "onto the Autodeploy image", "back in vCenter", "compliant carries on by itself", "on the new image" },
            ["vcu"] = new[] { "their round", "whole group off together", "patch from the ISO", "after the install", "group healthy again", "on the new build" },
            ["vcu-once"] = new[] { "their round", "off together once; checked before each", "patch from the ISO", "after the install", "group healthy again", "on the new build" },
            ["rules"] = new[] { "read; would change in a preview", "changed, then checked", "named image, checked" },
            ["fw"] = new[] { "their turn", "DRS moves the VMs off", "through Intersight or UCS Manager", "back in vCenter", "compliant carries on by itself", "on the new firmware" },
        };

        /// <summary>
        /// Field initializers run before any constructor body, so every control below already
        /// exists when InitializeComponent runs; that method only sets content, handlers and
        /// nesting. Root becomes the window's Content.
        /// </summary>
        internal Grid Root = new();
        internal TextBlock Crumb = new();
        internal Run CrumbGroup = new();
        internal Run CrumbSep = new();
        internal Run CrumbName = new();
        internal StackPanel ToolTabs = new() { Orientation = Orientation.Horizontal };
        internal StackPanel PageTabs = new() { Orientation = Orientation.Horizontal };
        internal RadioButton PageHosts = new();
        internal RadioButton PageLog = new();
        internal RadioButton PageSummary = new();
        internal Button InstallUpdateButton = new();
        internal TextBlock VersionText = new();
        internal Button MaxButton = new();
        internal Path MaxGlyph = new();
        internal Border ModeBadge = new();
        internal Ellipse ModeDot = new();
        internal TextBlock ModeText = new();
        internal TextBlock ContextText = new();
        /// <summary>
        /// Placed in the second row of Root, between the title bar and the band.
        /// </summary>
        internal Border UpdateBanner = new();
        internal TextBlock UpdateBannerText = new();
        internal Border Band = new();
        internal Grid BandInner = new();
        /// <summary>
        /// Added to BandInner before BandGrid, so it is drawn behind the band's text and buttons in
        /// the same cell.
        /// </summary>
        internal Canvas Floor = new();
        internal Path FloorV = new();
        internal Path FloorH = new();
        internal Rectangle FloorShade = new();
        internal Rectangle FloorGlow = new();
        internal Grid BandGrid = new();
        internal StackPanel BandHead = new() { Orientation = Orientation.Horizontal };
        internal Ellipse BandDot = new();
        internal TextBlock BandStatus = new();
        internal TextBlock Headline = new();
        internal TextBlock SubText = new();
        internal StackPanel BandRight = new();
        internal StackPanel BandCounts = new() { Orientation = Orientation.Horizontal };
        internal TextBlock CDoneLabel = new();
        internal TextBlock CDone = new();
        internal TextBlock CWorkLabel = new();
        internal TextBlock CWork = new();
        internal Button KAskButton = new();
        internal Border KAsk = new();
        internal TextBlock CAsk = new();
        internal Button KBadButton = new();
        internal Border KBad = new();
        internal TextBlock CBad = new();
        internal TextBlock Elapsed = new();
        internal StackPanel BandButtons = new() { Orientation = Orientation.Horizontal };
        internal Button StartBandButton = new();
        internal Button AddButton = new();
        internal Button ExitButton = new();
        internal Button KillButton = new();
        internal Button RetryButton = new();
        internal Button NewButton = new();
        internal Grid Strip = new();
        internal Run StripThing = new();
        internal Run StripWhat = new();
        internal Run StripCount = new();
        internal Canvas RunnerLane = new();
        /// <summary>
        /// Its Source and the runner timer's interval are changed together on every tick by
        /// RunnerTimer_Tick.
        /// </summary>
        internal Image Runner = new();
        /// <summary>
        /// Receives no children in InitializeComponent; it is placed as the third row of Strip,
        /// under the strip text and the runner lane.
        /// </summary>
        internal UniformGrid StripHost = new();
        internal Grid StartView = new();
        /// <summary>
        /// Second column of StartView, holding the script panel and Start button; no width is set
        /// here, so it defaults to one star and shares space equally with the first column.
        /// </summary>
        internal ColumnDefinition StartSide = new();
        internal TextBlock VcLabel = new();
        internal TextBox VcBox = new();
        internal TextBlock VcHint = new();
        internal WrapPanel RecentPanel = new();
        internal StackPanel ScopePanel = new();
        internal Button ScopeConnect = new();
        internal TextBlock ScopeStatus = new();
        internal StackPanel ScopeBody = new();
        internal TextBox ScopeFilter = new();
        internal StackPanel ScopeHost = new();
        internal TextBlock ScopeSummary = new();
        internal StackPanel ScopeDonePanel = new();
        internal TextBlock ScopeDoneText = new();
        internal CheckBox ScopeAllowDone = new();
        internal RadioButton EsxiBoth = new();
        internal RadioButton EsxiAssocOnly = new();
        internal RadioButton EsxiRestartOnly = new();
        internal TextBlock EsxiDoHint = new();
        internal StackPanel EsxiImagePanel = new();
        internal TextBox EsxiImageBox = new();
        internal TextBlock EsxiImageHint = new();
        internal StackPanel AdPanel = new();
        internal TextBlock AdJobLabel = new();
        internal Border AdJobBox = new();
        internal RadioButton AdRulesRadio = new();
        internal RadioButton AdHostsRadio = new();
        internal TextBlock AdJobHint = new();
        internal StackPanel AdRulesPanel = new();
        internal Button AdRulesBoxPick = new();
        internal TextBox AdRulesBox = new();
        internal StackPanel AdHostsPanel = new();
        internal Button AdClusterBoxPick = new();
        internal TextBox AdClusterBox = new();
        internal CheckBox AdAllHosts = new();
        internal CheckBox AdIgnoreCert = new();
        internal Button AdImageBoxPick = new();
        internal TextBox AdImageBox = new();
        internal StackPanel VcuPanel = new();
        internal StackPanel VcuRows = new();
        internal Button VcuAdd = new();
        internal Button VcuFind = new();
        internal DockPanel VcuIsoOne = new();
        internal Button VcuIsoPick = new();
        internal TextBox VcuIso = new();
        internal StackPanel VcuIsoSites = new();
        internal TextBlock VcuIsoHint = new();
        internal RadioButton VcuAskCreds = new();
        internal RadioButton VcuSavedCreds = new();
        internal TextBlock VcuCredHint = new();
        internal RadioButton VcuNew = new();
        internal RadioButton VcuResume = new();
        internal RadioButton VcuFresh = new();
        internal TextBlock VcuStateHint = new();
        internal Button VcuLogFolderPick = new();
        internal TextBox VcuLogFolder = new();
        internal StackPanel VcuPlinkPanel = new();
        internal TextBox VcuPlinkPath = new();
        internal CheckBox VcuStrict = new();
        internal WrapPanel HowPanel = new();
        internal RadioButton DryRadio = new();
        internal TextBlock DryTitle = new();
        internal RadioButton LiveRadio = new();
        internal TextBlock LiveTitle = new();
        internal TextBlock RunHint = new();
        internal StackPanel VcuWayPanel = new();
        internal RadioButton VcuEveryRadio = new();
        internal RadioButton VcuOnceRadio = new();
        internal TextBlock VcuWayHint = new();
        internal StackPanel BatchPanel = new();
        internal RadioButton AutoRadio = new();
        internal RadioButton SingleRadio = new();
        internal TextBlock BatchHint = new();
        internal StackPanel EnginePanel = new();
        internal RadioButton PwshRadio = new();
        internal RadioButton WinPsRadio = new();
        internal TextBlock PwshText = new();
        internal StackPanel VcuLivePanel = new();
        internal StackPanel VcuApprovalPanel = new();
        internal TextBox VcuApprover = new();
        internal TextBlock VcuApprovalLabel = new();
        /// <summary>
        /// PasswordBox has no TextChanged event, so PasswordChanged is the event wired to
        /// Inputs_Changed.
        /// </summary>
        internal PasswordBox VcuApproval = new();
        internal TextBlock VcuApprovalHint = new();
        internal TextBlock VcuConfirmLabel = new();
        internal TextBox VcuConfirm = new();
        internal CheckBox VcuHardOff = new();
        internal CheckBox VcuRemoveSnaps = new();
        internal CheckBox VcuSshOff = new();
        internal CheckBox VcuProceed = new();
        internal CheckBox VcuSkipDry = new();
        internal TextBlock ScriptPath = new();
        internal TextBlock ScriptState = new();
        internal TextBlock StartNote = new();
        internal Button StartButton = new();
        internal StackPanel ReadyHost = new();
        internal TextBlock ToolChanges = new();
        internal Grid RunView = new();
        /// <summary>
        /// Second column of RunView, holding the notice, ask, keys and clusters cards; like
        /// StartSide it gets no width here.
        /// </summary>
        internal ColumnDefinition RunSide = new();
        internal TabControl Pages = new();
        internal TabItem BoardTab = new();
        internal TextBlock BoardHeader = new();
        internal TextBlock BoardTitle = new();
        internal Border StepperWell = new();
        internal Grid StepperGrid = new();
        internal TextBlock BoardEmpty = new();
        /// <summary>
        /// Uses the tile template parsed from TileXaml.
        /// </summary>
        internal ItemsControl Board = new();
        internal TextBlock BoardFoot = new();
        internal Button LogFollowButton = new();
        internal TextBlock LogHint = new();
        /// <summary>
        /// Uses the line template parsed from LogLineXaml.
        /// </summary>
        internal ListBox LogList = new();
        internal DataGrid SummaryGrid = new();
        internal Border NoticeCard = new();
        internal TextBlock NoticeText = new();
        internal Border AskCard = new();
        internal TextBlock AskLabel = new();
        internal StackPanel AskHost = new();
        internal Border KeysCard = new();
        internal StackPanel KeysHost = new();
        internal Border ClustersCard = new();
        internal TextBlock ClustersLabel = new();
        internal StackPanel LanesHost = new();
        internal TextBlock OosLabel = new();
        internal StackPanel OosHost = new();
        internal StackPanel LatestHost = new();

        /// <summary>
        /// A tile on the board: a dot coloured by its state, the short name, its status, detail and reconnect words.
        /// </summary>
        private const string TileXaml = @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" xmlns:d=""clr-namespace:Dordatra;assembly=Dordatra"">
    <DataTemplate.Resources><d:StateBrush x:Key=""StateBrush""/><d:ShortHost x:Key=""ShortHost""/></DataTemplate.Resources>
    <StackPanel Margin=""0,0,0,8"">
        <StackPanel Orientation=""Horizontal"">
            <Ellipse Width=""7"" Height=""7"" Margin=""0,0,8,0"" Fill=""{Binding State, Converter={StaticResource StateBrush}}""/>
            <TextBlock Text=""{Binding Name, Converter={StaticResource ShortHost}}"" ToolTip=""{Binding Name}""/>
        </StackPanel>
        <TextBlock Text=""{Binding Status}"" TextWrapping=""Wrap""/>
        <TextBlock Text=""{Binding Detail}"" TextWrapping=""Wrap""/>
        <TextBlock Text=""{Binding Recon}"" TextWrapping=""Wrap""/>
    </StackPanel>
</DataTemplate>";

        /// <summary>
        /// A log line: its time, then its text coloured by its kind.
        /// </summary>
        private const string LogLineXaml = @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" xmlns:d=""clr-namespace:Dordatra;assembly=Dordatra"">
    <DataTemplate.Resources><d:KindBrush x:Key=""KindBrush""/></DataTemplate.Resources>
    <StackPanel Orientation=""Horizontal"">
        <TextBlock Text=""{Binding At}"" Margin=""0,0,8,0""/>
        <TextBlock Text=""{Binding Text}"" Foreground=""{Binding Kind, Converter={StaticResource KindBrush}}""/>
    </StackPanel>
</DataTemplate>";

        /// <summary>
        /// Fills each area in order. StartBandButton and StartButton both raise Start_Click. A
        /// double click on the title bar goes to Maximise_Click; a single one calls DragMove, which
        /// only works while the left button is down. StartView and RunView share one body cell, so
        /// their Visibility decides which one shows. The templates' d: prefix maps to the Dordatra
        /// assembly, so StateBrush, ShortHost and KindBrush must resolve there or XamlReader.Parse
        /// throws. Rows makes every Root row Auto, so the last line sets the body row to one star,
        /// letting it take the remaining height.
        /// </summary>
        private void InitializeComponent()
        {
            SizeChanged += Window_SizeChanged;
            Content = Root;

            // Title bar
            Crumb.Inlines.Add(CrumbGroup);
            Crumb.Inlines.Add(CrumbSep);
            Crumb.Inlines.Add(CrumbName);

            PageHosts.Content = "Hosts";
            PageLog.Content = "Log";
            PageSummary.Content = "Summary";
            PageHosts.Checked += Page_Checked;
            PageLog.Checked += Page_Checked;
            PageSummary.Checked += Page_Checked;
            Fill(PageTabs, PageHosts, PageLog, PageSummary);

            InstallUpdateButton.Content = "Install update";
            InstallUpdateButton.Click += InstallUpdate_Click;

            var minimiseButton = new Button { Content = "Minimise" };
            minimiseButton.Click += Minimise_Click;
            MaxButton.Content = MaxGlyph;
            MaxButton.Click += Maximise_Click;
            var closeButton = new Button { Content = "Close" };
            closeButton.Click += CloseWindow_Click;

            ModeBadge.Child = Fill(new StackPanel { Orientation = Orientation.Horizontal }, ModeDot, ModeText);

            var titleBar = Fill(new StackPanel { Orientation = Orientation.Horizontal },
                Crumb, ToolTabs, PageTabs, InstallUpdateButton, VersionText,
                minimiseButton, MaxButton, closeButton, ModeBadge, ContextText);
            // The window draws its own title bar: it is dragged by it, and a double click maximises.
            titleBar.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) Maximise_Click(this, e); else DragMove(); };

            // Update banner
            var dismissBannerButton = new Button { Content = "Dismiss" };
            dismissBannerButton.Click += DismissUpdateBanner_Click;
            UpdateBanner.Child = Fill(new StackPanel { Orientation = Orientation.Horizontal }, dismissBannerButton, UpdateBannerText);

            // Band
            Band.Child = BandInner;
            BandInner.SizeChanged += BandInner_SizeChanged;
            Fill(Floor, FloorV, FloorH, FloorShade, FloorGlow);
            BandGrid.SizeChanged += Band_SizeChanged;

            Fill(BandHead, BandDot, BandStatus);

            KAsk.Child = CAsk;
            KAskButton.Content = KAsk;
            KAskButton.Click += NeedsYou_Click;
            KBad.Child = CBad;
            KBadButton.Content = KBad;
            KBadButton.Click += Problems_Click;
            Fill(BandCounts, CDoneLabel, CDone, CWorkLabel, CWork, KAskButton, KBadButton);
            Fill(BandRight, BandCounts, Elapsed);

            StartBandButton.Click += Start_Click;
            AddButton.Content = "Add clusters";
            AddButton.Click += AddClusters_Click;
            ExitButton.Content = "Exit safely";
            ExitButton.Click += Exit_Click;
            KillButton.Content = "Stop now";
            KillButton.Click += Kill_Click;
            RetryButton.Content = "Retry";
            RetryButton.Click += Retry_Click;
            NewButton.Content = "New run";
            NewButton.Click += New_Click;
            Fill(BandButtons, StartBandButton, AddButton, ExitButton, KillButton, RetryButton, NewButton);

            Columns(BandGrid, Fill(new StackPanel(), BandHead, Headline, SubText), BandRight, BandButtons);
            Fill(BandInner, Floor, BandGrid);

            // Strip
            var stripText = new TextBlock();
            stripText.Inlines.Add(StripThing);
            stripText.Inlines.Add(StripWhat);
            stripText.Inlines.Add(StripCount);
            RunnerLane.Children.Add(Runner);
            Rows(Strip, stripText, RunnerLane, StripHost);

            // Start view
            VcLabel.Text = "vCenter";
            VcBox.TextChanged += Inputs_Changed;
            VcHint.Text = "Enter the vCenter to work in, one per line.";

            ScopeConnect.Click += ScopeConnect_Click;
            ScopeFilter.TextChanged += ScopeFilter_Changed;
            Fill(ScopeBody, ScopeFilter, ScopeHost, ScopeSummary);
            ScopeAllowDone.Content = "Let them be ticked all the same";
            ScopeAllowDone.Checked += ScopeAllowDone_Changed;
            ScopeAllowDone.Unchecked += ScopeAllowDone_Changed;
            Fill(ScopeDonePanel, ScopeDoneText, ScopeAllowDone);
            Fill(ScopePanel, ScopeConnect, ScopeStatus, ScopeBody, ScopeDonePanel);

            EsxiBoth.Content = "Host association, then restart";
            EsxiBoth.Checked += Inputs_Changed;
            EsxiAssocOnly.Content = "Host association only";
            EsxiAssocOnly.Checked += Inputs_Changed;
            EsxiRestartOnly.Content = "Restart only";
            EsxiRestartOnly.Checked += Inputs_Changed;

            var pickEsxiImageButton = new Button { Content = "Image profile…" };
            pickEsxiImageButton.Click += PickEsxiImage_Click;
            EsxiImageBox.TextChanged += Inputs_Changed;
            Fill(EsxiImagePanel, pickEsxiImageButton, EsxiImageBox, EsxiImageHint);

            AdJobLabel.Text = "Job";
            AdRulesRadio.Content = "Autodeploy rules";
            AdRulesRadio.Checked += AdJob_Changed;
            AdHostsRadio.Content = "Host image associations";
            AdHostsRadio.Checked += AdJob_Changed;
            AdJobBox.Child = Fill(new StackPanel { Orientation = Orientation.Horizontal }, AdRulesRadio, AdHostsRadio);

            AdRulesBoxPick.Content = "Rules…";
            AdRulesBoxPick.Click += PickRules_Click;
            AdRulesBox.TextChanged += Inputs_Changed;
            Fill(AdRulesPanel, AdRulesBoxPick, AdRulesBox);

            AdClusterBoxPick.Content = "Cluster…";
            AdClusterBoxPick.Click += PickCluster_Click;
            AdClusterBox.TextChanged += Inputs_Changed;
            AdAllHosts.Content = "Every host in this vCenter";
            AdAllHosts.Checked += Inputs_Changed;
            AdAllHosts.Unchecked += Inputs_Changed;
            AdIgnoreCert.Content = "Ignore invalid certificate";
            AdIgnoreCert.Checked += Inputs_Changed;
            AdIgnoreCert.Unchecked += Inputs_Changed;
            Fill(AdHostsPanel, AdClusterBoxPick, AdClusterBox, AdAllHosts, AdIgnoreCert);

            AdImageBoxPick.Content = "Image profile…";
            AdImageBoxPick.Click += PickImage_Click;
            AdImageBox.TextChanged += Inputs_Changed;
            Fill(AdPanel, AdJobLabel, AdJobBox, AdJobHint, AdRulesPanel, AdHostsPanel, AdImageBoxPick, AdImageBox);

            VcuAdd.Content = "Add a vCenter";
            VcuAdd.Click += VcuAdd_Click;
            VcuFind.Content = "Find the hosts";
            VcuFind.Click += FindVcuHosts_Click;
            VcuIsoPick.Content = "Browse datastore…";
            VcuIsoPick.Click += PickIso_Click;
            VcuIso.TextChanged += Inputs_Changed;
            DockPanel.SetDock(VcuIsoPick, Dock.Right);
            Fill(VcuIsoOne, VcuIsoPick, VcuIso);
            VcuAskCreds.Content = "Ask in this tool's sign-in box";
            VcuAskCreds.Checked += Inputs_Changed;
            VcuSavedCreds.Content = "Saved sign-ins";
            VcuSavedCreds.Checked += Inputs_Changed;
            VcuNew.Content = "New";
            VcuNew.Checked += Inputs_Changed;
            VcuResume.Content = "Resume a stopped run";
            VcuResume.Checked += Inputs_Changed;
            VcuFresh.Content = "Start fresh";
            VcuFresh.Checked += Inputs_Changed;
            VcuLogFolderPick.Content = "Log folder…";
            VcuLogFolderPick.Click += PickLogFolder_Click;
            VcuLogFolder.TextChanged += Inputs_Changed;

            var pickPlinkButton = new Button { Content = "plink.exe…" };
            pickPlinkButton.Click += PickPlink_Click;
            Fill(VcuPlinkPanel, pickPlinkButton, VcuPlinkPath);
            VcuStrict.Content = "Strict certificates";

            Fill(VcuPanel, VcuRows, VcuAdd, VcuFind, VcuIsoOne, VcuIsoSites, VcuIsoHint,
                VcuAskCreds, VcuSavedCreds, VcuCredHint, VcuNew, VcuResume, VcuFresh, VcuStateHint,
                VcuLogFolderPick, VcuLogFolder, VcuPlinkPanel, VcuStrict);

            DryRadio.Content = DryTitle;
            DryRadio.Checked += Inputs_Changed;
            LiveRadio.Content = LiveTitle;
            LiveRadio.Checked += Inputs_Changed;
            Fill(HowPanel, DryRadio, LiveRadio);

            VcuEveryRadio.Content = "Before every vCenter";
            VcuEveryRadio.Checked += Inputs_Changed;
            VcuOnceRadio.Content = "Once, at the start";
            VcuOnceRadio.Checked += Inputs_Changed;
            VcuWayHint.Text = "How often the whole group is shut down for its snapshot.";
            Fill(VcuWayPanel, VcuEveryRadio, VcuOnceRadio, VcuWayHint);

            AutoRadio.Content = "Auto batches";
            AutoRadio.Checked += Inputs_Changed;
            SingleRadio.Content = "One host at a time";
            SingleRadio.Checked += Inputs_Changed;
            BatchHint.Text = "Auto sizes each group of hosts from the cluster's live capacity, never more than half the cluster.";
            Fill(BatchPanel, AutoRadio, SingleRadio, BatchHint);

            PwshRadio.Content = "PowerShell 7";
            PwshRadio.Checked += Inputs_Changed;
            WinPsRadio.Content = "Windows PowerShell 5.1";
            WinPsRadio.Checked += Inputs_Changed;
            PwshText.Text = "PowerShell 7 is used when it is installed; otherwise Windows PowerShell 5.1.";
            Fill(EnginePanel, PwshRadio, WinPsRadio, PwshText);

            VcuApprover.TextChanged += Inputs_Changed;
            VcuApprovalLabel.Text = "Password";
            VcuApproval.PasswordChanged += Inputs_Changed;
            VcuApprovalHint.Text = "Type an approver's account name and its password, or leave the account empty and type the approval password set on this computer.";
            Fill(VcuApprovalPanel, VcuApprover, VcuApprovalLabel, VcuApproval, VcuApprovalHint);
            VcuConfirmLabel.Text = "Type the first vCenter's short name to confirm";
            VcuConfirm.TextChanged += Inputs_Changed;
            VcuHardOff.Content = "Hard power off";
            VcuRemoveSnaps.Content = "Remove the snapshots";
            VcuSshOff.Content = "Turn SSH off once all are upgraded";
            VcuProceed.Content = "Proceed";
            VcuSkipDry.Content = "Skip the dry run";
            VcuProceed.Checked += Inputs_Changed;
            VcuProceed.Unchecked += Inputs_Changed;
            VcuSkipDry.Checked += Inputs_Changed;
            VcuSkipDry.Unchecked += Inputs_Changed;
            Fill(VcuLivePanel, VcuApprovalPanel, VcuConfirmLabel, VcuConfirm,
                VcuHardOff, VcuRemoveSnaps, VcuSshOff, VcuProceed, VcuSkipDry);

            var browseButton = new Button { Content = "Change…" };
            StartNote.Text = "Nothing changes until you start.";
            browseButton.Click += Browse_Click;
            StartButton.Click += Start_Click;

            var startMain = new ScrollViewer
            {
                Content = Fill(new StackPanel(),
                    VcLabel, VcBox, VcHint, RecentPanel, ScopePanel,
                    EsxiBoth, EsxiAssocOnly, EsxiRestartOnly, EsxiDoHint, EsxiImagePanel,
                    AdPanel, VcuPanel, HowPanel, RunHint, VcuWayPanel, BatchPanel, EnginePanel, VcuLivePanel)
            };
            var startRight = Fill(new StackPanel(), browseButton, ScriptPath, ScriptState, StartNote, StartButton, ReadyHost, ToolChanges);
            StartView.ColumnDefinitions.Add(new ColumnDefinition());
            StartView.ColumnDefinitions.Add(StartSide);
            Grid.SetColumn(startRight, 1);
            Fill(StartView, startMain, startRight);

            // Run view
            StepperWell.Child = StepperGrid;
            BoardTab.Header = BoardHeader;
            BoardTab.Content = Fill(new StackPanel(), BoardTitle, StepperWell, BoardEmpty, Board, BoardFoot);

            Board.ItemTemplate = (DataTemplate)XamlReader.Parse(TileXaml);

            LogFollowButton.Content = "Stop following";
            LogFollowButton.Click += LogFollow_Click;
            LogHint.Text = "The newest line is kept in view.";
            LogList.ItemTemplate = (DataTemplate)XamlReader.Parse(LogLineXaml);
            var logTab = new TabItem { Header = "Log", Content = Fill(new StackPanel(), LogFollowButton, LogHint, LogList) };
            var summaryTab = new TabItem { Header = "Summary", Content = SummaryGrid };
            Pages.Items.Add(BoardTab);
            Pages.Items.Add(logTab);
            Pages.Items.Add(summaryTab);

            NoticeCard.Child = NoticeText;
            AskCard.Child = Fill(new StackPanel(), AskLabel, AskHost);
            KeysCard.Child = KeysHost;
            var openLogButton = new Button { Content = "Open the log" };
            openLogButton.Click += OpenLog_Click;
            OosLabel.Text = "OUT OF SERVICE";
            ClustersCard.Child = Fill(new StackPanel(), ClustersLabel, LanesHost, OosLabel, OosHost, openLogButton);

            var runRight = Fill(new StackPanel(), NoticeCard, AskCard, KeysCard, ClustersCard, LatestHost);
            RunView.ColumnDefinitions.Add(new ColumnDefinition());
            RunView.ColumnDefinitions.Add(RunSide);
            Grid.SetColumn(runRight, 1);
            Fill(RunView, Pages, runRight);

            var body = Fill(new Grid(), StartView, RunView);

            Rows(Root, titleBar, UpdateBanner, Band, Strip, body);
            Root.RowDefinitions[Root.RowDefinitions.Count - 1].Height = new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Returns the same panel it was given, so a call can be nested inside another Fill or used
        /// as a Content value.
        /// </summary>
        private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
        {
            // Children are added in argument order; in a Grid or Canvas, later ones are drawn on
            // top of earlier ones in the same spot. With no children the panel is returned
            // unchanged. WPF throws InvalidOperationException if a child already has a parent.
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// Every child gets its own new Auto row, appended after any rows the grid already has.
        /// </summary>
        private static void Rows(Grid grid, params UIElement[] children)
        {
            // For Root, the five children land in rows 0 to 4 in the order passed: title bar,
            // banner, band, strip, body.
            foreach (var child in children)
            {
                // Rows are Auto here; a caller that wants a stretching row changes its Height
                // afterwards, as InitializeComponent does for Root's last row.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The row index is taken after the add, so Count − 1 is the row just created: with
                // two rows already present, the third child goes into row 2.
                Grid.SetRow(child, grid.RowDefinitions.Count - 1);
                // SetRow is applied before the child is added; the attached value is kept either
                // way.
                grid.Children.Add(child);
            }
        }

        /// <summary>
        /// Mirror of Rows for columns: each child gets a new Auto column appended to the right.
        /// </summary>
        private static void Columns(Grid grid, params UIElement[] children)
        {
            // BandGrid receives three columns this way: headline stack, counts, then buttons.
            foreach (var child in children)
            {
                // Auto width makes each column as wide as its content; no column stretches.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Count − 1 is the column just added, so the first child goes into column 0 on an
                // empty grid.
                Grid.SetColumn(child, grid.ColumnDefinitions.Count - 1);
                // Children are added in order, matching the columns created for them.
                grid.Children.Add(child);
            }
        }

        /// <summary>
        /// Each frame carries its own image and display time in milliseconds, so the interval is
        /// reset every tick to the new frame's time.
        /// </summary>
        private void RunnerTimer_Tick(object? sender, EventArgs e)
        {
            // Wraps to the first frame after the last: with four frames, frame 3 becomes (3 + 1) %
            // 4 = 0. runnerFrames must not be empty, since % 0 throws DivideByZeroException.
            runnerFrame = (runnerFrame + 1) % runnerFrames.Count;
            // Item1 is the frame's image source.
            Runner.Source = runnerFrames[runnerFrame].Item1;
            // Item2 is the time this frame stays shown before the next tick.
            runnerTimer.Interval = TimeSpan.FromMilliseconds(runnerFrames[runnerFrame].Item2);
        }

        /// <summary>
        /// Any change in the lane's size leads here.
        /// </summary>
        private void RunnerLane_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // NaN is unequal to every number, itself included, so any comparison with the old
            // position fails.
            runnerAt = double.NaN;

            // Called after the reset, so ShowRunner works from the new lane size with no earlier
            // position kept.
            ShowRunner();
        }

        /// <summary>
        /// Only exactly 1 is singular: 1 gives "1 host", while 0 gives "0 hosts" and 3 gives "3
        /// hosts".
        /// </summary>
        internal static string HostsText(int n) => n == 1 ? "1 host" : $"{n} hosts";
    }
}
