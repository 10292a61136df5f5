/*
 * Builds the interactive parts of the main window from the current model: the cluster checklist,
 * the answer-key buttons, the tiles for what is out of service, and the latest log lines. Answers
 * and key presses take one of two paths. When `group` is set, several scripts run at once, and
 * each answer or key goes to the lane that owns the question or key. Otherwise the text is typed
 * into the single script through `Type` or `run.Key` and recorded in `model`. Each answer or key
 * path calls `Refresh` afterwards. All the Show methods except `ShowChecklist` return at once when
 * `model` is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Dordatra.Engine;
using Dordatra.Model;
using WpfBrush = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfButton = System.Windows.Controls.Button;
using WpfCheck = System.Windows.Controls.CheckBox;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfRichText = System.Windows.Controls.RichTextBox;

namespace Dordatra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds one checkbox per row of the question to `AskHost`. A "pick" question chooses clusters
    /// to run, and any other kind chooses clusters to change in this vCenter.
    /// </summary>
    private void ShowChecklist(Question q)
    {
        bool pick = q.Kind == "pick";
        AskHost.Children.Add(DotLine(App.B("Amber"),
            pick ? "Which cluster?" : q.Title,
            ""));
        AskHost.Children.Add(Dim(pick && group != null
            ? "Tick one, several, or every cluster. They run " + group.AtOnceWords
              + ", each in its own copy of the script; a fault in one stops that cluster only."
            : pick
            ? "Tick one, or several to do one after another. The script still asks before each cluster; this window picks the next one you ticked."
            : "Tick the clusters to change in this vCenter."));
        var boxes = new List<(WpfCheck Box, PickRow Row)>();
        // Rows with an empty datacenter share the "" group, and GroupBy keeps first-seen order.
        // For example, rows in DC1, DC1 and "" give a "DC1" header and then a "Clusters" header,
        // or no header at all when the question is not a pick.
        foreach (var groupRows in q.Rows.GroupBy(r => r.Datacenter.Length > 0 ? r.Datacenter : ""))
        {
            var dc = groupRows.Key.Length > 0 ? groupRows.Key : (pick ? "Clusters" : "");
            // The vCenter shown beside the header comes from the group's first row, and it is only
            // shown for pick questions.
            var vc = groupRows.First().VCenter;
            if (dc.Length > 0)
            {
                var label = new TextBlock
                {
                    Text = dc + (vc.Length > 0 && pick ? "   " + vc : ""),
                    Foreground = App.B("Magenta"), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 12, 0, 4)
                };
                AskHost.Children.Add(label);
            }

            foreach (var row in groupRows)
            {
                var line = new WpfPanel();
                line.Children.Add(new TextBlock { Text = row.Name, FontFamily = (FontFamily)FindResource("Mono"), FontSize = 13 });
                if (row.Info.Length > 0)
                    line.Children.Add(new TextBlock { Text = row.Info, FontSize = 11, Foreground = App.B("Dim") });
                var box = new WpfCheck
                {
                    Content = line, IsChecked = row.Picked, Margin = new Thickness(0, 4, 0, 4)
                };
                // Without this name, assistive tools would read the box's panel content instead of
                // a plain cluster name.
                AutomationProperties.SetName(box, row.Name);
                // These handlers keep `row.Picked` in step with the box, so the question's rows
                // carry the ticks even before the main button is clicked.
                box.Checked += (_, _) => row.Picked = true;
                box.Unchecked += (_, _) => row.Picked = false;
                boxes.Add((box, row));
                AskHost.Children.Add(box);
            }
        }
        var go = new WpfButton
        {
            Content = pick ? "Run the ticked clusters" : "Use the ticked clusters",
            Style = (Style)FindResource("Primary"), Margin = new Thickness(0, 14, 0, 0)
        };
        go.Click += (_, _) =>
        {
            // The ticks are read from the boxes in display order, which is grouped by datacenter
            // and so may differ from the order of `q.Rows`.
            var picked = boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Row).ToList();
            // An empty selection is refused here, so the only way to answer with nothing is the
            // none/skip button.
            if (picked.Count == 0)
            {
                System.Windows.MessageBox.Show(this, "Tick at least one cluster, or use the button below it.", "CP Midrange Patching Tool");
                return;
            }
            if (pick)
            {
                AnswerPick(q, picked);
                return;
            }
            // A non-pick answer is the comma-joined row indices; for example, rows with Index 2
            // and 5 send "2,5", and the log shows their names.
            Send(string.Join(",", picked.Select(p => p.Index)), string.Join(", ", picked.Select(p => p.Name)));
        };
        AskHost.Children.Add(go);
        // The tick-all button appears for non-pick questions, and for pick questions only when
        // several scripts run at once.
        if (!pick || group != null)
        {
            var all = new WpfButton
            {
                Content = pick ? "Tick every cluster" : "Tick all",
                Style = (Style)FindResource("Btn"), Margin = new Thickness(0, 8, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            all.Click += (_, _) => { foreach (var b in boxes) b.Box.IsChecked = true; };
            AskHost.Children.Add(all);
        }
        var none = new WpfButton
        {
            Content = pick ? "None (the script stops safely)" : "Skip this vCenter",
            Style = (Style)FindResource("Btn"), Margin = new Thickness(0, 8, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // An empty answer is sent; only the logged wording differs between the two kinds of
        // question.
        none.Click += (_, _) => Send("", pick ? "none" : "skip this vCenter");
        AskHost.Children.Add(none);
    }

    /// <summary>
    /// Builds one answer button with a thin coloured bar on the left, red for the exit key and cyan
    /// otherwise. The shown label gets a capital first letter: "retry" becomes "Retry". The
    /// automation name keeps the raw label, as in "R: retry".
    /// </summary>
    private Button ChoiceButton(string key, string label, bool exit)
    {
        var row = new DockPanel();
        var bar = new Border
        {
            Width = 4, CornerRadius = new CornerRadius(2),
            Background = exit ? App.B("Red") : App.B("Cyan"),
            Margin = new Thickness(0, 1, 10, 1)
        };
        DockPanel.SetDock(bar, Dock.Left);
        row.Children.Add(bar);
        // The length check guards `label[0]`; for a one-character label, `label[1..]` is just
        // empty.
        string text = label.Length > 0 && char.IsLower(label[0])
            ? char.ToUpperInvariant(label[0]) + label[1..]
            : label;
        row.Children.Add(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Foreground = exit ? App.B("Red") : App.B("Text")
        });
        var b = new WpfButton
        {
            Content = row, Style = (Style)FindResource("Btn"), Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(10, 7, 10, 7), HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(b, key + ": " + label);
        return b;
    }

    /// <summary>
    /// When a lane owns the question, the group builds the answer text and records it against that
    /// lane. Otherwise `model.AnswerPick` builds the text and `Send` types it. An empty list sends
    /// "".
    /// </summary>
    private void AnswerPick(Question q, List<PickRow> picked)
    {
        string shown = string.Join(", ", picked.Select(p => p.Name));
        if (group != null)
        {
            var lane0 = group.Owner(q);
            if (lane0 != null)
            {
                var text0 = group.AnswerPick(lane0, picked);
                // With more than one cluster, the log line gets the group's wording for running at
                // once, for example "A, B (…)".
                group.Answer(lane0, text0, shown + (picked.Count > 1 ? " (" + group.AtOnceWords + ")" : ""));
                Refresh();
                return;
            }
        }
        // Outside group mode, more than one cluster means one after another, and the logged text
        // says so.
        Send(picked.Count > 0 ? model!.AnswerPick(picked) : "",
            shown + (picked.Count > 1 ? " (one after another)" : ""));
    }

    /// <summary>
    /// Sends an answer. In group mode, if no lane owns the current question, the answer is dropped,
    /// but the view still refreshes.
    /// </summary>
    private void Send(string text, string shown)
    {
        if (model == null) return;
        if (group != null)
        {
            // Several at once: the click belongs to the script that asked.
            var lane = group.Owner(model.Question);
            if (lane != null) group.Answer(lane, text, shown);
            Refresh();
            return;
        }
        // The text is typed into the script first; only then is the answer recorded in the model
        // under its readable form.
        Type(text);
        model.Answered(shown);
        Refresh();
    }

    private void ShowKeys()
    {
        if (model == null) return;
        // The signature covers the key count plus each answer and label; for example, keys R
        // "Retry" and E "Exit" give "2|RRetry;EExit".
        var signature = model.Keys.Count + "|" + string.Join(";", model.Keys.Select(k => k.Answer + k.Label));
        if (signature == keysShown) return;              // unchanged: keep the buttons as they are
        keysShown = signature;
        KeysHost.Children.Clear();
        // The card is hidden when there are no keys or once the run has finished.
        KeysCard.Visibility = model.Keys.Count > 0 && !finished ? Visibility.Visible : Visibility.Collapsed;
        foreach (var k in model.Keys)
        {
            // Only the key whose answer is exactly "E" is styled as the exit choice.
            bool exit = k.Answer == "E";
            var b = ChoiceButton(k.Answer, k.Label, exit);
            b.Click += (_, _) => PressKey(k);
            KeysHost.Children.Add(b);
        }
        if (model.Keys.Count > 0)
            KeysHost.Children.Add(Dim("The script waits a set time for these, then carries on by itself."));
    }

    /// <summary>
    /// In group mode the key goes to the lane found by `LaneFor`, with the lane prefix cut off; for
    /// example, in lane "C1" the label "C1: Retry" is logged as "Retry". Only the first character
    /// of `Answer` is sent.
    /// </summary>
    private void PressKey(Choice k)
    {
        if (group != null)
        {
            var lane = group.LaneFor(k);
            // The key's label starts with the lane's label; the lane already says it.
            if (lane != null)
            {
                var plain = k.Label.StartsWith(lane.Label + ": ") ? k.Label[(lane.Label.Length + 2)..] : k.Label;
                group.Press(lane, k.Answer[0], plain);
                Refresh();
                return;
            }
        }
        // With no group, or no lane for this key, the key goes to the single running script.
        PressKey(k.Answer[0], k.Label);
    }

    /// <summary>
    /// Presses the key in the running script. If `run.Key` throws a Win32Exception, `model.Pressed`
    /// is skipped and a "bad" note is logged instead, and the view refreshes either way.
    /// </summary>
    private void PressKey(char key, string label)
    {
        if (run == null || model == null) return;
        try
        {
            run.Key(key);
            model.Pressed(key.ToString(), label);
        }
        catch (Win32Exception e)
        {
            model.Note("Could not press the key: " + e.Message, "bad");
        }
        Refresh();
    }

    /// <summary>
    /// Draws the count of items being worked on, a row of tiles, and one line per busy item. The
    /// wording depends on the mode: Vcu, Ad, cluster-image tool, or hosts by default.
    /// </summary>
    private void ShowOutOfService()
    {
        if (model == null) return;
        OosHost.Children.Clear();
        var busy = BusyTiles();       // one copy for the count, the tiles and the mini tiles below
        bool clusters = tool.Kind == ToolKind.ClusterImage;
        var head = new TextBlock { Margin = new Thickness(0, -2, 0, 10) };
        head.Inlines.Add(new Run(busy.Count.ToString())
            { FontFamily = (FontFamily)FindResource("Display"), FontSize = 30, Foreground = App.B("BrandInk") });
        // This noun is used only in the Ad wording: "hosts" jobs say host, and every other job
        // says rule.
        string what = model.Choices.Job == "hosts" ? "host" : "rule";
        head.Inlines.Add(new Run(Vcu
            ? (busy.Count == 1 ? "  vCenter being worked on" : "  vCenters being worked on")
            : Ad ? "  " + what + (busy.Count == 1 ? "" : "s") + " being changed"
            : clusters
            ? (busy.Count == 1 ? "  cluster in progress" : "  clusters in progress")
            : (busy.Count == 1 ? "  host out of service" : "  hosts out of service"))
            { FontSize = 13, Foreground = App.B("Dim") });
        OosHost.Children.Add(head);

        // Glowing tiles, at least five; empty ones show as outlines.
        var row = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Margin = new Thickness(0, 0, 0, 10), Height = 30 };
        // The tile count is at least five; for example, 3 busy items give 5 tiles with 3 lit and 2
        // outlined, while 8 busy items give 8 tiles. With Rows = 1, the grid splits the width
        // equally among them.
        for (int pad = Math.Max(5, busy.Count), n = 0; n < pad; n++)
        {
            var t = n < busy.Count ? busy[n] : null;
            var bulb = new Border
            {
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 6, 0),
                BorderThickness = new Thickness(1)
            };
            if (t == null)
            {
                bulb.BorderBrush = new SolidColorBrush(WpfColor.FromArgb(38, 255, 255, 255));
            }
            else
            {
                // The colour is picked by state: "bad", "ask", or anything else. The top of the
                // gradient is lightened and clamped at 255, so the default (34,211,238) becomes
                // (104,241,253) at the top.
                var hue = t.State switch { "bad" => (R: (byte)251, G: (byte)113, B: (byte)133), "ask" => (R: (byte)251, G: (byte)191, B: (byte)36), _ => (R: (byte)34, G: (byte)211, B: (byte)238) };
                bulb.Background = new System.Windows.Media.LinearGradientBrush(
                    WpfColor.FromRgb((byte)Math.Min(255, hue.R + 70), (byte)Math.Min(255, hue.G + 30), (byte)Math.Min(255, hue.B + 15)),
                    WpfColor.FromRgb(hue.R, hue.G, hue.B), 90);
                bulb.BorderBrush = new SolidColorBrush(WpfColor.FromArgb(153, 255, 255, 255));
                bulb.Effect = new System.Windows.Media.Effects.DropShadowEffect
                { Color = WpfColor.FromRgb(hue.R, hue.G, hue.B), BlurRadius = 12, ShadowDepth = 0, Opacity = 0.6 };
                bulb.ToolTip = t.Name + ": " + t.Status;
            }
            row.Children.Add(bulb);
        }
        OosHost.Children.Add(row);
        // The failed count is shown only in the Ad and Vcu modes.
        if ((Ad || Vcu) && model.Count("bad") > 0)
            OosHost.Children.Add(Dim(model.Count("bad") + " failed: its tile and the log say why."));
        // In Vcu mode an empty list ends the method here. In the other modes a message is added,
        // and the loop below simply has nothing to draw.
        if (busy.Count == 0 && Vcu)
        {
            OosHost.Children.Add(Dim(finished
                ? "Nothing is being worked on."
                : "None yet. The checks come first; nothing is shut down before the start."));
            return;
        }
        if (busy.Count == 0)
        {
            OosHost.Children.Add(Dim(Ad
                ? "Nothing is being changed. No host restarts in this tool."
                : clusters
                ? "Nothing in progress."
                : "No host is out of service because of this run."));
        }

        foreach (var t in busy)
        {
            var row1 = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            // The StateBrush converter is called directly with a null parameter and culture, so
            // the dot gets that converter's colour for the state.
            var dot = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = (Brush)new StateBrush().Convert(t.State, typeof(Brush), null, null)! };
            dot.Margin = new Thickness(0, 0, 10, 0); dot.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(dot, Dock.Left);
            row1.Children.Add(dot);
            var status = new TextBlock { Text = t.Status, FontSize = 11.5, Foreground = App.B("Dim"), TextTrimming = TextTrimming.CharacterEllipsis };
            status.Margin = new Thickness(10, 0, 0, 0); status.VerticalAlignment = VerticalAlignment.Center; status.MaxWidth = 170;
            DockPanel.SetDock(status, Dock.Right);
            row1.Children.Add(status);
            // The name is shortened by ShortHost for display, and the full name stays in the
            // tooltip.
            row1.Children.Add(new TextBlock { Text = (string)new ShortHost().Convert(t.Name, typeof(string), null, null)!, ToolTip = t.Name, FontFamily = (FontFamily)FindResource("Mono"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            OosHost.Children.Add(row1);
        }
    }

    /// <summary>
    /// Shows the last seven log lines worth reading. It skips "dim" lines, lines of two characters
    /// or fewer once trimmed, lines with no letter or digit, and lines starting with "---".
    /// Filtering happens before TakeLast, so skipped lines never use up one of the seven places.
    /// </summary>
    private void ShowLatest()
    {
        if (model == null) return;
        LatestHost.Children.Clear();
        var mono = (FontFamily)FindResource("Mono");
        foreach (var l in model.Log
            .Where(l => l.Kind != "dim" && l.Text.Trim().Length > 2
                && l.Text.Any(char.IsLetterOrDigit) && !l.Text.TrimStart().StartsWith("---"))
            .TakeLast(7))
        {
            var p = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // The fixed 62-unit width keeps the time column aligned across rows.
            var at = new TextBlock { Text = l.At, FontFamily = mono, FontSize = 11, Foreground = App.B("Faint"), Width = 62 };
            DockPanel.SetDock(at, Dock.Left);
            p.Children.Add(at);
            p.Children.Add(new TextBlock
            {
                Text = l.Text.Trim(), FontFamily = mono, FontSize = 11.5, LineHeight = 17,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)new KindBrush().Convert(l.Kind, typeof(Brush), null, null)!
            });
            LatestHost.Children.Add(p);
        }
    }
}
