using System.Windows;
using System.Windows.Controls;

namespace Dordatra;

/// <summary>
/// Asks one question answered with a line of text.
/// </summary>
public sealed class TextDialog : ToolDialog
{
    private readonly TextBox box;

    /// <summary>The text as typed, untrimmed.</summary>
    public string Value => box.Text;

    public TextDialog(Window owner, string title, string question, string hint, string value)
        : base(owner, title, 480)
    {
        Body.Children.Add(Text(question, 16, "Text", bold: true));
        Body.Children.Add(Text(hint, 12.5, "Dim", topMargin: 4));
        box = new TextBox { Text = value, MinHeight = 32, Margin = new Thickness(0, 14, 0, 0) };
        Body.Children.Add(box);

        Body.Children.Add(Buttons);
        Button("Cancel", cancel: true);
        Button("OK", primary: true).Click += (_, _) => DialogResult = true;
        Loaded += (_, _) => { Activate(); box.Focus(); };
    }
}
