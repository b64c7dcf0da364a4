/*
 * Starts the process either as a one-shot registration run or as the WinUI app. With
 * --set-default-pdf, Main writes the .pdf registration and returns 0 or 1 without creating any
 * window. Otherwise it sets up COM wrappers and calls Application.Start, whose callback installs a
 * dispatcher synchronization context and creates App. OnLaunched fills Resources before it creates
 * MainWindow, so the brushes and styles exist by key when the window is built. An unhandled
 * exception is written to crash.txt and then handed to the window's crash report.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Valnenia.Fenrinor;

/// <summary>The start of FENRINOR.exe: PDF paths as arguments open as tabs.</summary>
public static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // RegisterPdfAsync starts the program elevated with this switch and waits for its exit code.
        if (args.Contains("--set-default-pdf")) return RegistrySet.Apply() ? 0 : 1;
        // Needed before any WinRT object is created when Main is written by hand rather than
        // generated.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(start =>
        {
            // Awaits started on the UI thread then resume on it through the dispatcher queue.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        return 0;
    }
}

/// <summary>The WinUI application, written in code: its resources, the main window and the crash report.</summary>
public sealed class App : Application, IXamlMetadataProvider
{
    readonly Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider _controls = new();
    MainWindow? _window;

    public App() => UnhandledException += OnUnhandledException;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        var accent = Windows.UI.Color.FromArgb(255, 0, 255, 136);
        Resources["FenrinorAccentBrush"] = new SolidColorBrush(accent);
        Resources["FenrinorAccentInkBrush"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));
        Resources["FenrinorIconButton"] = ToolbarStyle(typeof(Button));
        Resources["FenrinorToolButton"] = ToolbarStyle(typeof(ToggleButton));
        _window = new MainWindow();
        _window.Activate();
    }

    static Style ToolbarStyle(Type target) => new(target)
    {
        Setters =
        {
            new Setter(Control.BackgroundProperty, new SolidColorBrush(Microsoft.UI.Colors.Transparent)),
            new Setter(Control.BorderThicknessProperty, new Thickness(0)),
            new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)),
            new Setter(FrameworkElement.MarginProperty, new Thickness(1, 0, 1, 0)),
        },
    };

    void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            File.WriteAllText(Path.Combine(SettingsStore.Folder, "crash.txt"), $"FENRINOR {MainWindow.ProductVersion()}\r\n{DateTime.Now:O}\r\n{e.Exception}");
        }
        catch (Exception) { /* the report still goes out without the file */ }
        // Before the window exists the exception stays unhandled, so WinUI ends the process once
        // the file is written.
        if (_window is null) return;
        e.Handled = true;
        _window.ReportCrash();
    }

    public IXamlType GetXamlType(Type type) => _controls.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _controls.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _controls.GetXmlnsDefinitions();
}
