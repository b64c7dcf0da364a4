namespace Valnenia.Fenrinor;

/// <summary>Hands a crash report to the user's mail program.</summary>
public static class ErrorReporter
{
    /// <summary>Opens a new mail with the report text and crash.txt from the settings folder.</summary>
    public static async Task SendAsync(string text)
    {
        var crash = Path.Combine(SettingsStore.Folder, "crash.txt");
        var body = File.Exists(crash) ? text + "\r\n\r\n" + await File.ReadAllTextAsync(crash) : text;
        // Both parts are percent-escaped so that spaces, line breaks and ampersands in the report
        // survive inside the mailto query.
        var mail = "mailto:?subject=" + Uri.EscapeDataString("FENRINOR " + MainWindow.ProductVersion()) + "&body=" + Uri.EscapeDataString(body);
        await Windows.System.Launcher.LaunchUriAsync(new Uri(mail));
    }
}
