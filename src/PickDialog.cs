/*
 * A modal picker that runs a caller-supplied async load once the window is shown, lists the
 * returned rows in a filterable ListBox styled from an inline XAML string, and copies the ticked
 * rows into Picked on accept. Read runs the load and shows any failure. ShowRows rebuilds the
 * visible list from the full row set whenever the filter text changes or a load succeeds, keeping
 * ticks on rows that stay visible. Enable ties the accept button to the current selection, and
 * closing the window cancels the shared token so a late result is ignored.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dordatra;

/// <summary>
/// The picker behind Browse: asks the server over the supplied connection and lets the person tick.
/// </summary>
public sealed class PickDialog : ToolDialog
{
    /// <summary>When set, the first list shown starts with everything ticked, or the first row for a single pick.</summary>
    public bool SelectAll { get; init; }

    /// <summary>
    /// Filled only by Accept, and in the order of the loaded rows rather than the order they were
    /// clicked.
    /// </summary>
    public List<Engine.LookupRow> Picked { get; } = new();
    /// <summary>
    /// Holds the result of the latest load attempt, failed or not; ShowRows does nothing until this
    /// holds a successful result.
    /// </summary>
    public Engine.LookupResult? Loaded_ { get; private set; }

    /// <summary>
    /// Makes SelectAll apply only to the first non-empty list shown, so later filtering does not
    /// re-tick rows the person cleared.
    /// </summary>
    private bool selectedOnce;
    /// <summary>
    /// Receives this window, the state of the trust checkbox and the dialog's token; if it throws,
    /// Read turns the exception into a failed result.
    /// </summary>
    private readonly Func<Window, bool, CancellationToken, Task<Engine.LookupResult>> load;
    private readonly bool multi;
    private readonly TextBox filter = new() { MinHeight = 32 };
    private readonly ListBox list;
    private readonly TextBlock status;
    private readonly Button ok;
    private readonly Button retry;
    private readonly CheckBox trust = new() { Content = "Trust this server's certificate for this lookup", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// The full, unfiltered rows from the last successful load; the filter always works from this
    /// set, never from the shown subset.
    /// </summary>
    private List<Engine.LookupRow> rows = new();

    // The hairline rows and purple ticks are drawn here directly.
    private const string ListXaml = @"<ListBox xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
         Background=""#09FFFFFF"" BorderBrush=""#24FFFFFF"" BorderThickness=""1"" Foreground=""#ECEAF8""
         ScrollViewer.HorizontalScrollBarVisibility=""Disabled"" HorizontalContentAlignment=""Stretch"">
    <ListBox.ItemContainerStyle>
        <Style TargetType=""ListBoxItem"">
            <Setter Property=""Template"">
                <Setter.Value>
                    <ControlTemplate TargetType=""ListBoxItem"">
                        <Border x:Name=""B"" Background=""Transparent"" BorderBrush=""#12FFFFFF"" BorderThickness=""0,0,0,1"" Padding=""10,7"">
                            <DockPanel>
                                <Border x:Name=""Tick"" DockPanel.Dock=""Left"" Width=""14"" Height=""14"" CornerRadius=""3"" BorderBrush=""#6F6B92"" BorderThickness=""1.5"" Margin=""0,0,10,0"" VerticalAlignment=""Center""/>
                                <ContentPresenter/>
                            </DockPanel>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""B"" Property=""Background"" Value=""#12FFFFFF""/></Trigger>
                            <Trigger Property=""IsSelected"" Value=""True"">
                                <Setter TargetName=""B"" Property=""Background"" Value=""#407C3AED""/>
                                <Setter TargetName=""Tick"" Property=""Background"" Value=""#8B5CF6""/>
                                <Setter TargetName=""Tick"" Property=""BorderBrush"" Value=""#C4B5FD""/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
    </ListBox.ItemContainerStyle>
    <ListBox.ItemTemplate>
        <DataTemplate>
            <StackPanel>
                <TextBlock Text=""{Binding Name}"" FontFamily=""Cascadia Mono, Consolas"" FontSize=""13"" TextWrapping=""Wrap""/>
                <TextBlock Text=""{Binding Detail}"" FontSize=""12"" Foreground=""#A9A5C6"" TextWrapping=""Wrap"" Margin=""0,2,0,0""/>
            </StackPanel>
        </DataTemplate>
    </ListBox.ItemTemplate>
</ListBox>";

    public PickDialog(Window owner, string title, string what, string from, bool multi,
                      Func<Window, bool, CancellationToken, Task<Engine.LookupResult>> load)
        : base(owner, title, 640)
    {
        this.load = load;
        this.multi = multi;
        Body.Children.Add(Text(what, 16, "Text", bold: true));
        Body.Children.Add(Text(from, 12.5, "Dim", topMargin: 4));

        Body.Children.Add(Label("Filter", 14));
        Body.Children.Add(filter);
        // The XAML string's root element must stay a ListBox, or this cast throws while the dialog
        // is being built.
        list = (ListBox)XamlReader.Parse(ListXaml);
        list.SelectionMode = multi ? SelectionMode.Multiple : SelectionMode.Single;
        list.Height = 300;
        list.Margin = new Thickness(0, 8, 0, 0);
        Body.Children.Add(list);
        status = Text("", 12.5, "Dim", topMargin: 8);
        Body.Children.Add(status);
        Body.Children.Add(trust);

        Body.Children.Add(Buttons);
        retry = Button("Try again", false, false);
        retry.Visibility = Visibility.Collapsed;
        // Retrying reads the trust checkbox again, so a box ticked after a certificate failure is
        // used on the next attempt.
        retry.Click += async (_, _) => await Read();
        var cancelButton = Button("Cancel", false, cancel: true);
        ok = Button(multi ? "Use the ticked ones" : "Use this one", primary: true);
        ok.Click += (_, _) => Accept();
        list.SelectionChanged += (_, _) => Enable();
        list.MouseDoubleClick += (_, _) => { if (!multi) Accept(); };
        filter.TextChanged += (_, _) => ShowRows();

        AutomationProperties.SetAutomationId(list, "PickList");
        AutomationProperties.SetAutomationId(ok, "PickOk");
        AutomationProperties.SetAutomationId(status, "PickStatus");

        // Cancelling here is what lets Read see that the window is gone and skip updating it.
        Closed += (_, _) => cancel.Cancel();
        // The load starts only after the window is on screen, so the waiting message is visible
        // during a slow sign-in.
        Loaded += async (_, _) => { Activate(); await Read(); };
        Enable();
    }

    private async Task Read()
    {
        retry.Visibility = Visibility.Collapsed;
        status.Foreground = App.B("Dim");
        status.Text = "Signing in and reading. This can take up to a minute while PowerCLI loads…";
        // Clearing the list means a retry never shows the previous rows under the new waiting
        // message.
        list.ItemsSource = null;
        Engine.LookupResult r;
        try { r = await load(this, trust.IsChecked == true, cancel.Token); }
        catch (Exception e) { r = Engine.LookupResult.Fail(e.Message, false); }
        // Returns before Loaded_ is set, so a result that arrives after the window closed leaves
        // the dialog state untouched.
        if (cancel.IsCancellationRequested) return;
        Loaded_ = r;
        if (!r.Ok)
        {
            status.Foreground = App.B("Red");
            status.Text = "Could not read the list: " + r.Error;
            // The trust box appears only for failures flagged as certificate problems, and it
            // stays visible after that.
            if (r.CertProblem) trust.Visibility = Visibility.Visible;
            retry.Visibility = Visibility.Visible;
            return;
        }
        rows = r.Rows;
        ShowRows();
        filter.Focus();
    }

    private void ShowRows()
    {
        if (Loaded_ is null || !Loaded_.Ok) return;
        string f = filter.Text.Trim();
        // Keeps rows whose Name or Detail contains the trimmed text, ignoring case; for example
        // "prod" matches "web-Prod-01". Blank or whitespace-only text shows every row.
        var shown = f.Length == 0 ? rows : rows.Where(r => r.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
                                                        || r.Detail.Contains(f, StringComparison.OrdinalIgnoreCase)).ToList();
        // The ticks are captured before the source is swapped, because replacing ItemsSource drops
        // the selection. Rows that the filter hides lose their tick and do not regain it when they
        // reappear.
        var wasTicked = list.SelectedItems.Cast<Engine.LookupRow>().ToList();
        list.ItemsSource = shown;
        foreach (var r in wasTicked)
            if (shown.Contains(r)) { if (multi) list.SelectedItems.Add(r); else list.SelectedItem = r; }
        if (SelectAll && !selectedOnce && shown.Count > 0)
        {
            selectedOnce = true;
            if (multi) list.SelectAll(); else list.SelectedIndex = 0;
        }
        var notes = Loaded_.Notes.Count > 0 ? "  " + string.Join("  ", Loaded_.Notes) : "";
        // Amber signals either an empty result or server notes; otherwise the count is shown in
        // the dim colour.
        status.Foreground = App.B(rows.Count == 0 || Loaded_.Notes.Count > 0 ? "Amber" : "Dim");
        // With 40 rows and a filter matching 5, this reads "5 of 40 shown."; when all 40 match, it
        // reads "40 found."
        status.Text = (rows.Count == 0 ? "Nothing was found."
                      : shown.Count == rows.Count ? $"{rows.Count} found."
                      : $"{shown.Count} of {rows.Count} shown.") + (multi && rows.Count > 0 ? " Click rows to tick them." : "") + notes;
        Enable();
    }

    private void Enable() => ok.IsEnabled = list.SelectedItems.Count > 0;
    private void Accept()
    {
        if (list.SelectedItems.Count == 0) return;
        Picked.Clear();
        // Only ticked rows that are currently visible count, because hidden rows have already lost
        // their tick in ShowRows.
        var chosen = list.SelectedItems.Cast<Engine.LookupRow>().ToHashSet();
        Picked.AddRange(rows.Where(chosen.Contains));
        // Setting DialogResult closes the dialog with a true result. In single mode, a
        // double-click reaches this point too.
        DialogResult = true;
    }
}
