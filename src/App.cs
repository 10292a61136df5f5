using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dordatra;

/// <summary>
/// The program: starts the window (or a self-test of it), holds the brushes, fonts and button styles that the window
/// and its dialogs use, and hands a fault nothing else caught to the window.
/// </summary>
public sealed class App : Application
{
    /// <summary>One frozen brush per name, so the same name always gives the same instance: the window builds row
    /// keys from a brush's hash.</summary>
    private static readonly Dictionary<string, Brush> Named = new()
    {
        ["Amber"] = Make("#FBBF24"),
        ["AmberInk"] = Make("#FCD34D"),
        ["Bg"] = Make("#0B0720"),
        ["BrandInk"] = Make("#C4B5FD"),
        ["Cyan"] = Make("#22D3EE"),
        ["Dim"] = Make("#A9A5C6"),
        ["Faint"] = Make("#6F6B92"),
        ["Green"] = Make("#34D399"),
        ["Line"] = Make("#24FFFFFF"),
        ["Magenta"] = Make("#E879F9"),
        ["Red"] = Make("#FB7185"),
        ["Text"] = Make("#ECEAF8"),
        ["Violet"] = Make("#8B5CF6"),
    };

    // The fonts and the two button looks that FindResource reads. Primary is Btn filled violet.
    private const string ResourcesXaml = @"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <FontFamily x:Key=""Mono"">Cascadia Mono, Consolas</FontFamily>
    <FontFamily x:Key=""Display"">Segoe UI Variable Display, Segoe UI</FontFamily>
    <Style x:Key=""Btn"" TargetType=""Button"">
        <Setter Property=""Foreground"" Value=""#ECEAF8""/>
        <Setter Property=""Background"" Value=""#12FFFFFF""/>
        <Setter Property=""BorderBrush"" Value=""#24FFFFFF""/>
        <Setter Property=""BorderThickness"" Value=""1""/>
        <Setter Property=""Padding"" Value=""14,7""/>
        <Setter Property=""MinHeight"" Value=""22""/>
        <Setter Property=""Cursor"" Value=""Hand""/>
        <Setter Property=""HorizontalContentAlignment"" Value=""Center""/>
        <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
        <Setter Property=""FocusVisualStyle"">
            <Setter.Value>
                <Style>
                    <Setter Property=""Control.Template"">
                        <Setter.Value>
                            <ControlTemplate>
                                <Rectangle Margin=""-2"" RadiusX=""8"" RadiusY=""8"" Stroke=""#C4B5FD"" StrokeThickness=""1.5""/>
                            </ControlTemplate>
                        </Setter.Value>
                    </Setter>
                </Style>
            </Setter.Value>
        </Setter>
        <Setter Property=""Template"">
            <Setter.Value>
                <ControlTemplate TargetType=""Button"">
                    <Border Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""{TemplateBinding BorderThickness}""
                            CornerRadius=""6"" Padding=""{TemplateBinding Padding}"">
                        <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}"" VerticalAlignment=""{TemplateBinding VerticalContentAlignment}""/>
                    </Border>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
        <Style.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True""><Setter Property=""Background"" Value=""#24FFFFFF""/></Trigger>
            <Trigger Property=""IsPressed"" Value=""True""><Setter Property=""Background"" Value=""#36FFFFFF""/></Trigger>
            <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.45""/></Trigger>
        </Style.Triggers>
    </Style>
    <Style x:Key=""Primary"" TargetType=""Button"" BasedOn=""{StaticResource Btn}"">
        <Setter Property=""Foreground"" Value=""White""/>
        <Setter Property=""Background"" Value=""#8B5CF6""/>
        <Setter Property=""BorderBrush"" Value=""#A78BFA""/>
        <Style.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True""><Setter Property=""Background"" Value=""#7C3AED""/></Trigger>
            <Trigger Property=""IsPressed"" Value=""True""><Setter Property=""Background"" Value=""#6D28D9""/></Trigger>
        </Style.Triggers>
    </Style>
</ResourceDictionary>";

    /// <summary>The brush for one of the names above.</summary>
    public static Brush B(string name) => Named[name];

    private static Brush Make(string colour)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
        brush.Freeze();
        return brush;
    }

    /// <summary>Returns what the run ends with, so a self-test's exit code reaches its caller.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Resources = (ResourceDictionary)XamlReader.Parse(ResourcesXaml);
        // A fault on the window's thread is handed to the window and the window lives on, so that a run in
        // progress can still be carried on and its DRS changes put back.
        app.DispatcherUnhandledException += (_, e) =>
        {
            (app.MainWindow as MainWindow)?.OnFault(e.Exception);
            e.Handled = true;
        };
        // A fault on another thread ends the program. The window is given a few seconds to show the running
        // scripts' consoles first; its thread may be busy waiting.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            app.Dispatcher.Invoke(() => (app.MainWindow as MainWindow)?.OnFault((Exception)e.ExceptionObject),
                DispatcherPriority.Send, CancellationToken.None, TimeSpan.FromSeconds(5));
        var test = SelfTest.FromArgs(args);
        var window = new MainWindow(test);
        return app.Run(window);
    }
}
