using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Dordatra;

/// <summary>
/// Shows a list of lines, each a dot, a bold head and what it says; the tone "ask" gives an amber dot, "bad" a red
/// one and anything else a dim one. It can be hundreds of lines long, so it scrolls.
/// </summary>
public sealed class ListDialog : ToolDialog
{
    public ListDialog(Window owner, string title, string lead, IReadOnlyList<(string Head, string Says, string Tone)> rows)
        : base(owner, title, 600)
    {
        Body.Children.Add(Text(lead, 16, "Text", bold: true));
        var list = new StackPanel();
        foreach (var row in rows)
        {
            var line = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var dot = new Ellipse
            {
                Width = 7, Height = 7, Fill = App.B(row.Tone == "ask" ? "Amber" : row.Tone == "bad" ? "Red" : "Dim"),
                Margin = new Thickness(0, 6, 11, 0), VerticalAlignment = VerticalAlignment.Top
            };
            DockPanel.SetDock(dot, Dock.Left);
            line.Children.Add(dot);
            var words = new StackPanel();
            words.Children.Add(Text(row.Head, 13.5, "Text", bold: true));
            if (row.Says.Length > 0) words.Children.Add(Text(row.Says, 12.5, "Dim", topMargin: 2));
            line.Children.Add(words);
            list.Children.Add(line);
        }
        Body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 0) });

        Body.Children.Add(Buttons);
        Button("Close", primary: true, cancel: true);
    }
}
