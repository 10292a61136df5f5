using System.Globalization;
using System.Windows.Data;

namespace Dordatra;

/// <summary>
/// A tile's state as the colour of its dot, as the strip and the bulbs colour it.
/// </summary>
public sealed class StateBrush : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture) => App.B(value switch
    {
        "done" => "Green",
        "work" => "Cyan",
        "ask" => "Amber",
        "bad" => "Red",
        "dry" => "Violet",
        "wait" => "Dim",
        _ => "Faint",
    });

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture) => Binding.DoNothing;
}

/// <summary>
/// A log line's kind as the colour of its text.
/// </summary>
public sealed class KindBrush : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture) => App.B(value switch
    {
        "head" or "step" => "Cyan",
        "ok" => "Green",
        "warn" or "ask" => "Amber",
        "bad" => "Red",
        "dim" => "Faint",
        "you" => "Magenta",
        "wait" => "Dim",
        _ => "Text",
    });

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture) => Binding.DoNothing;
}

/// <summary>
/// A host name without its domain: "esx01.site.example.test" gives "esx01". A dotted-quad IP is kept whole, and so is
/// a name with a space in it (a rule or cluster name).
/// </summary>
public sealed class ShortHost : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        var name = value as string ?? "";
        return name.Any(char.IsWhiteSpace) ? name : MainWindow.ShortName(name);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture) => Binding.DoNothing;
}
