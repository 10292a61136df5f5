/*
 * Renders a run's progress and the panel where the script's questions are answered. ShowStrip
 * draws one cell for each tile that is not skipped, coloured by its state, and then calls
 * ShowRunner. ShowStepper sorts tiles into pipeline stages using StageOf and styles one dot per
 * stage. It builds the dots once and later reads them back by child position, so the tree layout
 * and the update code must stay in step. ShowQuestion rebuilds AskHost for the current question: a
 * "nothing" line, a checklist, or a prompt with answer buttons and an optional text box. Every
 * answer goes out through Send.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Dordatra.Engine;
using Dordatra.Model;

namespace Dordatra;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------ board --

    private void ShowStrip()
    {
        if (model is null) return;
        // Skipped tiles are left out of both the count and the cells, so the strip covers only
        // work that can finish.
        List<TileVm> actionable = model.Tiles.Where(t => t.State != "skip").ToList();
        StripCount.Text = $"{FinishedNow()}/{actionable.Count}";
        
        // At least one cell is kept, so when no tile is actionable a single empty cell still
        // shows.
        int n = Math.Max(actionable.Count, 1);
        // Existing borders are reused; the panel only grows or trims to n instead of being rebuilt
        // on each refresh.
        while (StripHost.Children.Count < n)
            StripHost.Children.Add(new Border { CornerRadius = new CornerRadius(2.5), Margin = new Thickness(0, 0, 5, 0) });
        while (StripHost.Children.Count > n) StripHost.Children.RemoveAt(StripHost.Children.Count - 1);
        for (int i = 0; i < n; i++)
        {
            Border cell = (Border)StripHost.Children[i];
            // A done tile with Out set is drawn as "ask" (amber), not green. The index runs past
            // the tile list only for the lone placeholder cell, which gets the empty state.
            string state = i < actionable.Count ? actionable[i].State == "done" && actionable[i].Out ? "ask" : actionable[i].State : "";
            cell.Background = state switch
            {
                "done" => App.B("Green"),
                "work" => new SolidColorBrush(Color.FromRgb(165, 243, 252)),
                "ask" => App.B("Amber"),
                "bad" => App.B("Red"),
                "dry" => App.B("Violet"),
                _ => new SolidColorBrush(Color.FromArgb(64, 11, 7, 32)),
            };
            cell.BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
            // Only empty or waiting cells get an outline, because their background is the faint
            // default.
            cell.BorderThickness = state is "" or "wait" ? new Thickness(1) : new Thickness(0);
            // Only working and done cells glow. A done-with-Out tile was turned into "ask" above,
            // so it gets no glow.
            cell.Effect = state is "work" or "done" ? new DropShadowEffect
            {
                Color = state == "work" ? Color.FromRgb(34, 211, 238) : Color.FromRgb(52, 211, 153),
                BlurRadius = 8, ShadowDepth = 0, Opacity = 0.7
            } : null;
        }
        ShowRunner();
    }

    /// Where each tile sits in the pipeline.
    private static int StageOf(TileVm t, int last) => t.State switch
    {
        "done" => t.Out ? Math.Max(1, last - 1) : last,
        "skip" => -1,
        "dry" when t.Step >= t.Steps => last,
        "dry" or "wait" or "" when t.Step == 0 => 0,
        _ => Math.Clamp(t.Step + 1, 1, Math.Max(1, last - 1)),
    };

    /// What the stepper should say each stage *does*.
    private string[] StepsNow()
    {
        // Returns tool.Steps unchanged except during a Vcu run with vcuOnceRun set.
        if (!Vcu || !vcuOnceRun) return tool.Steps;
        // The array is cloned so relabelling stage 1 does not change tool.Steps itself.
        string[] s = (string[])tool.Steps.Clone();
        if (s.Length > 1) s[1] = "Snapshot or group check";
        return s;
    }

    /// <summary>
    /// The dot tree holds the connector line at child 0 and one StackPanel per step after it. Each
    /// circle holds body, sheen, ring and number, in that order.
    /// </summary>
    private void ShowStepper()
    {
        if (model is null) return;
        string[] steps = StepsNow();
        int last = steps.Length - 1;
        // Notes come from the "vcu-once" key in that mode and from the tool id otherwise. A
        // missing key gives no note lines.
        string[] notes = StepNotes.TryGetValue(Vcu && vcuOnceRun ? "vcu-once" : tool.Id, out var n) ? n : [];
        var mono = (FontFamily)FindResource("Mono");

        // Build the dots once.  Recreating them on every refresh would throw
        // away their geometry and leave the line behind them stale.
        if (StepperGrid.Children.Count == 0)
        {
            // Step labels and notes are written only inside this one-time build, so later
            // refreshes update counts and colours but keep the labels from the first build.
            StepperGrid.ColumnDefinitions.Clear();
            for (int i = 0; i < steps.Length; i++)
                StepperGrid.ColumnDefinitions.Add(new ColumnDefinition());
            var line = new Rectangle
            {
                Height = 1.5, Fill = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(40, 17, 40, 0),
            };
            // The line is added before the cells, so it sits at child 0 and draws behind the dots.
            Grid.SetColumnSpan(line, steps.Length);
            StepperGrid.Children.Add(line);
            // The line spans the row, so its ends follow the grid's width
            // rather than trusting a width measured now.
            StepperGrid.SizeChanged += (_, _) =>
            {
                // With a 600-wide grid and 4 columns, col is 150, so each end is inset 75, running
                // from the first dot's centre to the last. The top margin of 17 is half the
                // 34-high circle.
                double col = StepperGrid.ActualWidth / Math.Max(1, StepperGrid.ColumnDefinitions.Count);
                line.Margin = new Thickness(col / 2, 17, col / 2, 0);
            };
            for (int i = 0; i < steps.Length; i++)
            {
                var cell = new StackPanel();
                var circle = new Grid { Width = 34, Height = 34, HorizontalAlignment = HorizontalAlignment.Center };
                circle.Children.Add(new Ellipse());                       // body
                circle.Children.Add(new Ellipse                  // sheen
                {
                    Fill = new RadialGradientBrush(Color.FromArgb(89, 255, 255, 255), Color.FromArgb(0, 255, 255, 255))
                    {
                        GradientOrigin = new Point(0.34, 0.28), Center = new Point(0.34, 0.28),
                        RadiusX = 0.6, RadiusY = 0.6,
                    },
                    IsHitTestVisible = false,
                });
                circle.Children.Add(new Ellipse { StrokeThickness = 2 });         // ring
                circle.Children.Add(new TextBlock
                {
                    FontFamily = mono, FontSize = 13, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                cell.Children.Add(circle);
                cell.Children.Add(new TextBlock
                {
                    Text = steps[i], FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 9, 4, 0),
                });
                // A step gets a note line only if the notes array reaches that index, so cells can
                // have two or three children.
                if (i < notes.Length)
                    cell.Children.Add(new TextBlock
                    {
                        Text = notes[i], FontSize = 11, Foreground = App.B("Faint"),
                        HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 2, 4, 0),
                    });
                Grid.SetColumn(cell, i);
                StepperGrid.Children.Add(cell);
            }
        }

        int[] counts = new int[steps.Length];
        bool[] flagged = new bool[steps.Length];
        foreach (TileVm t in model.Tiles)
        {
            // StageOf puts skipped tiles at -1 and done tiles at the last stage, or one before it
            // (at least 1) when Out is set. A dry tile at full step count goes last. A dry,
            // waiting or blank tile at step 0 goes to stage 0. Everything else lands at Step+1,
            // clamped to 1..last-1; with last = 4, Step 1 gives 2 and Step 5 gives 3.
            int s = StageOf(t, last);
            if (s < 0) continue;
            counts[s]++;
            // A stage is flagged if any tile in it is asking or failed.
            if (t.State is "ask" or "bad") flagged[s] = true;
        }

        for (int i = 0; i < steps.Length; i++)
        {
            // Offset by one because the connector line occupies child 0.
            var cell = (StackPanel)StepperGrid.Children[i + 1];
            var circle = (Grid)cell.Children[0];
            var body = (Ellipse)circle.Children[0];
            var ring = (Ellipse)circle.Children[2];
            var num = (TextBlock)circle.Children[3];
            num.Text = counts[i].ToString();
            ((TextBlock)cell.Children[1]).FontSize = NarrowBoard ? 11 : 12.5;
            // The Count check covers cells built without a note line.
            if (cell.Children.Count > 2) cell.Children[2].Visibility = NarrowBoard ? Visibility.Collapsed : Visibility.Visible;

            // Effect and ring are cleared first because the same elements are restyled on every
            // refresh.
            circle.Effect = null;
            ring.Stroke = null;
            // The first matching case wins: an empty stage is dim; a filled last stage is green; a
            // flagged stage is amber; stage 0 is neutral; any other filled stage is cyan with a
            // ring and glow.
            if (counts[i] == 0) { body.Fill = new SolidColorBrush(Color.FromRgb(44, 42, 69)); num.Foreground = App.B("Faint"); }
            else if (i == last) { body.Fill = App.B("Green"); num.Foreground = new SolidColorBrush(Color.FromRgb(5, 46, 34)); Glow(circle, 52, 211, 153); }
            else if (flagged[i]) { body.Fill = App.B("Amber"); num.Foreground = new SolidColorBrush(Color.FromRgb(59, 38, 2)); Glow(circle, 251, 191, 36); }
            else if (i == 0) { body.Fill = new SolidColorBrush(Color.FromRgb(58, 55, 88)); num.Foreground = App.B("Text"); }
            else { body.Fill = new SolidColorBrush(Color.FromRgb(14, 42, 51)); ring.Stroke = App.B("Cyan"); num.Foreground = new SolidColorBrush(Color.FromRgb(165, 243, 252)); Glow(circle, 34, 211, 238); }
        }

        // unit only feeds the Ad titles; the other branches pick vCenter, cluster or host
        // directly.
        string unit = model.Choices.Job == "hosts" ? "host" : "rule";
        BoardTitle.Text = Ad ? (finished ? $"Where every {unit} ended up" : $"Where every {unit} is right now")
            : Vcu ? (finished ? "Where every vCenter ended up" : "Where every vCenter is right now")
            : (finished ? tool.Kind == ToolKind.ClusterImage ? "Where every cluster ended up" : "Where every host ended up" : tool.Kind == ToolKind.ClusterImage ? "Where every cluster is right now" : "Where every host is right now");
    }

    /// <summary>
    /// Shared by the stepper dots; it has a wider blur and higher opacity than the strip cells'
    /// shadow.
    /// </summary>
    private static void Glow(FrameworkElement e, byte r, byte g, byte b)
        => e.Effect = new DropShadowEffect { Color = Color.FromRgb(r, g, b), BlurRadius = 16, ShadowDepth = 0, Opacity = 0.8 };

    private void Page_Checked(object sender, RoutedEventArgs e)
    {
        // Checked also fires before the tabs exist, while the XAML is being built.
        if (Pages is null) return;
        // Each page RadioButton's Tag holds the tab index as text, which int.Parse turns into the
        // selected page.
        if (sender is RadioButton { Tag: string tag }) Pages.SelectedIndex = int.Parse(tag);
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e) => PageLog.IsChecked = true;

    // ------------------------------------------------------------ ask ----

    private void ShowQuestion(Question? q)
    {
        // The question is remembered before AskHost is cleared and rebuilt for it.
        shownQuestion = q;
        AskHost.Children.Clear();

        if (q is null)
        {
            AskHost.Children.Add(DotLine(App.B("Green"), "Nothing.",
                finished ? "The script has finished." : "The run carries on by itself."));
            if (!finished) AskHost.Children.Add(Dim("Every question the script asks that this window cannot answer from your choices comes here."));
            return;
        }

        // The taskbar flashes only when the window is minimised or not active, since a visible
        // window shows the question itself.
        if (WindowState == WindowState.Minimized || !IsActive) FlashTaskbar();

        if (q.Owner.Length > 0)
            AskHost.Children.Add(new TextBlock
            {
                Text = q.Owner, FontFamily = (FontFamily)FindResource("Mono"),
                FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = App.B("Magenta"), Margin = new Thickness(0, 0, 0, 6),
            });

        // Pick and list questions are drawn entirely by ShowChecklist, so none of the prompt,
        // buttons or text box below applies to them.
        if (q.Kind is "pick" or "list")
        {
            ShowChecklist(q);
            return;
        }

        string text = q.Says;
        var line = DotLine(App.B("Amber"), text, "");
        // The prompt is taken to be the first TextBlock DotLine produced; if there is none, the
        // automation naming is skipped.
        var says = line.Children.OfType<TextBlock>().FirstOrDefault();
        if (says is not null)
        {
            // A screen reader announces a control through its automation name.
            // Naming this one (and labelling every answer) is what keeps the
            // question from becoming a silence.
            AutomationProperties.SetAutomationId(says, "AskPrompt");
            AutomationProperties.SetName(says, (q.Owner.Length > 0 ? q.Owner + ": " : "") + text);
        }
        AskHost.Children.Add(line);
        // Context is shown only when the prompt text does not already contain it.
        if (q.Context.Length > 0 && !text.Contains(q.Context)) AskHost.Children.Add(Dim(q.Context));
        AskHost.Children.Add(new Border { Height = 10 });

        foreach (Choice c in q.Choices)
        {
            // An "E" or "EXIT" answer whose label mentions exiting is the exit choice.
            bool exit = (c.Answer.Equals("E", StringComparison.OrdinalIgnoreCase) || c.Answer == "EXIT") && c.Label.Contains("xit");
            var b = ChoiceButton(c.Answer, c.Label, exit);
            // When no group is set, choosing exit first runs ExitAskedSingle and then sends the
            // answer.
            b.Click += (_, _) => { if (exit && group == null) ExitAskedSingle(); Send(c.Answer, c.Label); };
            AskHost.Children.Add(b);
        }

        if (q.FreeText)
        {
            Control box;
            Func<string> read;
            // A secure question uses a PasswordBox; the read delegate hides which control is in
            // use from SendNow.
            if (q.Secure) { var pw = new PasswordBox(); box = pw; read = () => pw.Password; }
            else { var tb = new TextBox(); box = tb; read = () => tb.Text; }

            var send = new Button { Content = "Send", Style = (Style)FindResource("Primary"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(16, 7, 16, 7) };
            AutomationProperties.SetAutomationId(box, "AskBox");
            AutomationProperties.SetAutomationId(send, "AskSend");
            // The top gap is added only when answer buttons sit above the box.
            var panel = new DockPanel { Margin = new Thickness(0, q.Choices.Count > 0 ? 8 : 0, 0, 0) };
            DockPanel.SetDock(send, Dock.Right);
            // Docked buttons are added before the box because a DockPanel's last child fills the
            // space left over.
            panel.Children.Add(send);

            // A path question gets a Browse button beside the box, so the
            // answer is a real path chosen from disk rather than one typed from
            // memory.  Typing still works; the button simply fills the box.
            TextBox? pathBox = box as TextBox;
            string filter;
            // Browse is offered only for a plain TextBox whose prompt AsksForPath recognises. The
            // filter it returns is passed on to BrowseInto.
            if (pathBox is not null && AsksForPath(q.Prompt, out filter))
            {
                var browse = new Button { Content = "Browse…", Style = (Style)FindResource("Btn"), Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 7, 14, 7) };
                browse.Click += (_, _) => BrowseInto(pathBox, filter);
                DockPanel.SetDock(browse, Dock.Right);
                panel.Children.Add(browse);
            }
            panel.Children.Add(box);
            AskHost.Children.Add(panel);

            void SendNow()
            {
                string v = read();
                // An empty box is sent as a single space, so Send is never given an empty string.
                // A secret answer is shown masked in the log.
                Send(v.Length > 0 ? v : " ", q.Secure ? "(hidden)" : v);
            }
            send.Click += (_, _) => SendNow();
            // Pressing Enter in the box sends exactly as the Send button does.
            box.KeyDown += (_, ke) => { if (ke.Key == Key.Enter) SendNow(); };

            // The hint appears when the prompt says "press Enter to use" or "press Enter for", in
            // any case.
            if (Regex.IsMatch(q.Prompt, @"press Enter (?:to use|for)\b", RegexOptions.IgnoreCase))
                AskHost.Children.Add(Dim("Leave it blank to use the script's own default."));

            // Focus is queued on the dispatcher at Input priority, so the box is focused only
            // after this method has returned.
            Dispatcher.BeginInvoke(new Func<bool>(() => { box.Focus(); return true; }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
