/*
 * Drives the window's modal interactions: an update check that reads a manifest, compares
 * versions, asks the user and starts a downloaded setup; a save prompt that decides whether an
 * action on a modified document may go on; file pickers that pass chosen paths to opening, merging
 * or image insertion; and keyboard movement through the command palette. Each dialog is attached
 * to Root.XamlRoot, and each picker is bound to this window's handle before it is shown. The
 * update flow reports its progress and outcome through Status.Text, while URI launch errors go to
 * ShowFailureAsync.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Valnenia.Fenrinor.Viewer;
using Windows.System;
using WinRT.Interop;

namespace Valnenia.Fenrinor;

public sealed partial class MainWindow : Window
{
    /// <summary>Checks the update manifest and, when a newer version is offered and accepted,
    /// downloads the verified setup and starts it.</summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            // The 20-second timeout belongs to this client, which is disposed when the method
            // leaves by any path.
            using var client = NewUpdateClient(TimeSpan.FromSeconds(20));
            var manifest = await TryReadManifestAsync(client);
            if (manifest is null)
            {
                Status.Text = Strings.Get("UpdateFailed");
                return;
            }

            var current = ProductVersion();
            // Both strings pass through NormalizeVersion before parsing, and if either fails to
            // parse the flow ends as up to date rather than failed, so a malformed manifest never
            // offers an update. Example: available 2.1.0 against installed 2.1.0 is not greater,
            // so no dialog is shown.
            if (!Version.TryParse(NormalizeVersion(manifest.Version), out var available) ||
                !Version.TryParse(NormalizeVersion(current), out var installed) ||
                available <= installed)
            {
                Status.Text = Strings.Get("UpdateCurrent");
                return;
            }

            Status.Text = Strings.Get("UpdateAvailable");
            var dialog = new ContentDialog
            {
                Title = Strings.Get("UpdateAvailable"),
                Content = new TextBlock
                {
                    Text = current + "\n" + manifest.Version,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 360
                },
                PrimaryButtonText = Strings.Get("UpdateInstall"),
                CloseButtonText = Strings.Get("Cancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Root.XamlRoot
            };
            // Any result but the install button, including dismissing the dialog, ends the flow
            // and leaves the status showing UpdateAvailable.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            Status.Text = Strings.Get("UpdateDownloading");
            var path = await DownloadVerifiedSetupAsync(manifest);
            if (path is null)
            {
                Status.Text = Strings.Get("UpdateFailed");
                return;
            }

            // UseShellExecute lets the shell open the file by its path; the method does not wait
            // for the process and only reports that it was started.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Status.Text = Strings.Get("UpdateReady");
        }
        catch
        {
            // Any exception, whether from the network, the dialog or starting the process, ends in
            // the same failure status instead of reaching the caller.
            Status.Text = Strings.Get("UpdateFailed");
        }
    }

    /// <summary>Shows a dialog with the given title and content and OK/Cancel buttons.</summary>
    private async Task<ContentDialogResult> ShowDialogAsync(string title, UIElement content)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = Strings.Get("Ok"),
            CloseButtonText = Strings.Get("Cancel"),
            XamlRoot = Root.XamlRoot
        };
        return await dialog.ShowAsync();
    }

    /// <summary>Asks whether to save a modified document; true when it is safe to go on.</summary>
    private async Task<bool> ConfirmSaveAsync(PdfViewport view)
    {
        // A null Session or one that is not dirty needs no prompt, so the caller may go on at
        // once.
        if (view.Session is not { IsDirty: true })
        {
            return true;
        }

        var dialog = new ContentDialog
        {
            Title = Strings.Get("UnsavedTitle"),
            Content = new TextBlock
            {
                Text = Strings.Get("UnsavedBody"), TextWrapping = TextWrapping.Wrap, MaxWidth = 360
            },
            PrimaryButtonText = Strings.Get("SaveChanges"),
            SecondaryButtonText = Strings.Get("Discard"),
            CloseButtonText = Strings.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Root.XamlRoot
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // Saves over the session's own path; if saving throws, the exception propagates and
            // the caller never gets true.
            await view.Session.SaveAsync(view.Session.Path, true);
            Status.Text = Strings.Get("Saved");
            return true;
        }

        // Discard returns true without saving; Cancel or dismissal gives None and returns false,
        // so the caller should stop.
        return result == ContentDialogResult.Secondary;
    }

    /// <summary>Appends a picked PDF to the end of the active document.</summary>
    private async Task AppendDocumentAsync()
    {
        var view = Active;
        // RequireModify is consulted only once a session exists, and a false result blocks the
        // append.
        if (view?.Session is null || !RequireModify(view))
        {
            return;
        }

        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".pdf" } };
        // Desktop WinUI pickers need the owner window handle before they are shown, or picking
        // fails.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        // The viewport is re-attached to the same session after the merge, then thumbnails are
        // invalidated and the side panel refreshed, so each later step works from the merged
        // document.
        await view.Session.MergeAsync(file.Path, null);
        await view.AttachAsync(view.Session);
        InvalidateThumbs();
        await RefreshSideAsync();
    }

    /// <summary>Lets the user pick a PDF and opens it.</summary>
    private async Task PromptOpenPathAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".pdf" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is not null)
        {
            await OpenPathAsync(file.Path, null);
        }
    }

    /// <summary>Open an arbitrary URI in the user's default handler.</summary>
    private async Task LaunchUriAsync(string uri)
    {
        // Constructing the Uri throws on a malformed string, and that error, like a launch
        // failure, is shown through ShowFailureAsync.
        try { await Windows.System.Launcher.LaunchUriAsync(new Uri(uri)); }
        catch (Exception ex) { await ShowFailureAsync(ex); }
    }

    /// <summary>Keyboard handling of the command palette: Escape closes it, Up/Down move the
    /// selection and Enter runs the selected (or first) command.</summary>
    private async void PaletteQuery_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            Palette.Visibility = Visibility.Collapsed;
            return;
        }

        if (e.Key == VirtualKey.Down && PaletteList.Items.Count > 0)
        {
            e.Handled = true;
            // With 5 items and index 4, Math.Min keeps 4, so Down stops at the last item; from no
            // selection (-1) it starts at 0.
            var next = Math.Min(PaletteList.SelectedIndex + 1, PaletteList.Items.Count - 1);
            if (PaletteList.SelectedIndex < 0)
            {
                next = 0;
            }

            PaletteList.SelectedIndex = next;
            PaletteList.ScrollIntoView(PaletteList.SelectedItem);
            return;
        }

        if (e.Key == VirtualKey.Up && PaletteList.Items.Count > 0)
        {
            e.Handled = true;
            // Up stops at index 0, and from no selection (-1) it also lands on 0.
            PaletteList.SelectedIndex = Math.Max(PaletteList.SelectedIndex - 1, 0);
            PaletteList.ScrollIntoView(PaletteList.SelectedItem);
            return;
        }

        if (e.Key == VirtualKey.Enter && PaletteList.Items.Count > 0)
        {
            // Enter falls back to the first item when nothing is selected or the selection gives
            // no id; this path leaves e.Handled unset.
            var id = PaletteId(PaletteList.SelectedItem) ?? PaletteId(PaletteList.Items[0]);
            if (id is not null)
            {
                Palette.Visibility = Visibility.Collapsed;
                // The palette is collapsed before the command is awaited.
                await RunAsync(id);
            }
        }
    }

    /// <summary>Lets the user pick an image file; null when cancelled.</summary>
    private async Task<string?> PickImageAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".png", ".jpg", ".jpeg" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        // Cancelling yields a null file, which becomes a null path.
        return file?.Path;
    }
}
