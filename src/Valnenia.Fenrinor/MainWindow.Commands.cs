/*
 * Drives the main window's commands. At startup it opens documents from the command line or the
 * saved session, and it shows the bundled intro film only when nothing opened and the intro has
 * not been seen. Each command id maps to an async action in the _actions table. The palette,
 * buttons and shortcuts all go through RunAsync, which refreshes the status, tool toggles and find
 * count after each action. Pane and intro flags live in _settings and are saved through
 * SettingsStore.Save whenever they change. Tab closing, palette filtering, search stepping and the
 * crash dialog share this window's UI thread through its DispatcherQueue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Valnenia.Fenrinor.Pdf;
using Valnenia.Fenrinor.Viewer;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;

namespace Valnenia.Fenrinor;

public sealed partial class MainWindow
{
    /// <summary>
    /// Runs its body once. _restored is set before the first await, so a second call made while
    /// documents are still opening also returns at once.
    /// </summary>
    private async Task RestoreOnceAsync()
    {
        if (_restored) return;
        _restored = true;
        StartupUpdate.Begin(this);
        bool openedDocs = false;
        try
        {
            // Skip(1) drops the executable path, and arguments starting with '-' are treated as
            // switches. For example, "app.exe -x a.pdf b.pdf" opens a.pdf and then b.pdf, one
            // after another.
            var args = Environment.GetCommandLineArgs().Skip(1).Where(a => !a.StartsWith('-')).ToList();
            if (args.Count > 0)
            {
                foreach (var path in args) await OpenPathAsync(path);
                // Set once the loop finishes, whatever the tab count ends up being, so a
                // command-line start never shows the intro.
                openedDocs = true;
            }
            else
            {
                // Saved session paths whose files no longer exist are skipped rather than
                // reported.
                foreach (var path in _settings.Session.Where(File.Exists)) await OpenPathAsync(path);
                // Taken from the tab count, so a session whose files are all gone or fail to open
                // still counts as nothing opened.
                openedDocs = Tabs.TabItems.Count > 0;
            }
        }
        catch (Exception error) { await ShowFailureAsync(error); }
        // Also reached after a failure in the try block, so a start that throws can still lead to
        // the intro.
        if (!openedDocs && !_settings.IntroSeen) ShowIntroOverlay();
    }

    // The intro film, bundled with the app. "Skip" closes it; playing it through to the end
    // closes it too.
    private static string IntroVideoPath
        => Path.Combine(AppContext.BaseDirectory, "Assets", "valnenia-moon-hero.mp4");

    /// <summary>
    /// If the film file is missing, the intro is marked seen so later starts do not try again.
    /// Otherwise the Skip button gets its localized text and accent brushes from the application
    /// resources.
    /// </summary>
    private void ShowIntroOverlay()
    {
        if (!File.Exists(IntroVideoPath)) { MarkIntroSeen(); return; }
        IntroSkip.Content = Strings.Get("IntroSkip");
        IntroSkip.Background = (Brush)Application.Current.Resources["FenrinorAccentBrush"];
        IntroSkip.Foreground = (Brush)Application.Current.Resources["FenrinorAccentInkBrush"];
        IntroPlayer.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(IntroVideoPath));
        var player = IntroPlayer.MediaPlayer;
        if (player is not null)
        {
            player.IsMuted = true;
            // The handler is detached before it is attached, so showing the overlay more than once
            // never stacks several end handlers.
            player.MediaEnded -= IntroMedia_Ended;
            player.MediaEnded += IntroMedia_Ended;
            player.Play();
        }
        // The overlay is shown even when the element has no MediaPlayer yet; Skip or Escape can
        // still close it then.
        IntroOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The media player's end event can arrive off the UI thread, so dismissal is queued onto the
    /// window's dispatcher rather than touching the overlay here.
    /// </summary>
    private void IntroMedia_Ended(Windows.Media.Playback.MediaPlayer sender, object args)
        => DispatcherQueue.TryEnqueue(DismissIntroOverlay);
    private void IntroSkip_Click(object sender, RoutedEventArgs e) => DismissIntroOverlay();

    /// <summary>
    /// The visibility check makes this idempotent. Skip, Escape and the end event can all call it,
    /// and only the first call does the work.
    /// </summary>
    private void DismissIntroOverlay()
    {
        if (IntroOverlay.Visibility != Visibility.Visible) return;
        var player = IntroPlayer.MediaPlayer;
        if (player is not null)
        {
            player.MediaEnded -= IntroMedia_Ended;
            player.Pause();
        }
        // Clearing Source lets go of the film once it is no longer shown.
        IntroPlayer.Source = null;
        IntroOverlay.Visibility = Visibility.Collapsed;
        MarkIntroSeen();
    }

    /// <summary>
    /// Saves only on the first change, so repeated dismissals do not write the settings again.
    /// </summary>
    private void MarkIntroSeen()
    {
        if (_settings.IntroSeen) return;
        _settings.IntroSeen = true;
        SettingsStore.Save(_settings);
    }

    /// <summary>
    /// Any stored value other than exactly "Light" or "Dark", including null, falls back to
    /// ElementTheme.Default.
    /// </summary>
    private void ApplyTheme() => Root.RequestedTheme = _settings.Theme switch
    {
        "Light" => ElementTheme.Light,
        "Dark" => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    /// <summary>
    /// Puts localized text on the fixed chrome controls, then rebuilds the toolbar and the
    /// recent-files list.
    /// </summary>
    private void ApplyChrome()
    {
        Subtitle.Text = Strings.Get("Tagline");
        OpenButton.Content = Strings.Get("Open");
        SupportCoffee.Content = Strings.Get("Coffee");
        SupportRevolut.Content = Strings.Get("Revolut");
        Status.Text = Strings.Get("Ready");
        CommentTitle.Text = Strings.Get("Comments");
        ShowThumbs.Content = Strings.Get("Thumbs");
        ShowOutline.Content = Strings.Get("Outline");
        ShowFiles.Content = Strings.Get("Files");
        ShowLayers.Content = Strings.Get("Layers");
        FindBox.PlaceholderText = Strings.Get("Search");
        ToolTipService.SetToolTip(FindPrev, Strings.Get("FindPrev"));
        ToolTipService.SetToolTip(FindNext, Strings.Get("FindNext"));
        ToolTipService.SetToolTip(FindClose, Strings.Get("CloseFind"));
        BuildToolbar();
        FillRecentList();
    }

    // One entry point per command identifier -- the palette and the shortcuts dispatch here.
    private Dictionary<string, Func<Task>> BuildActions() => new()
    {
        ["open"] = () => PromptOpenPathAsync(),
        ["save"] = () => SaveAsync(saveAs: false),
        ["save-as"] = () => SaveAsync(saveAs: true),
        ["print"] = () => PrintAsync(),
        ["find"] = () => FocusSearchAsync(),
        ["palette"] = () => { TogglePalette(); return Task.CompletedTask; },
        ["copy"] = () => CopyAsync(),
        ["zoom-in"] = () => ZoomAsync(1.1),
        ["zoom-out"] = () => ZoomAsync(1 / 1.1),
        ["fit-width"] = () => ModeZoomAsync(ZoomKind.FitWidth),
        ["fit-page"] = () => ModeZoomAsync(ZoomKind.FitPage),
        ["actual"] = () => PersistZoomAsync(() => Active?.SetZoomAsync(100, null) ?? Task.CompletedTask),
        ["rotate"] = () => Active?.RotateAsync() ?? Task.CompletedTask,
        ["rotate-page"] = () => RotatePageAsync(),
        ["move-page-up"] = () => MovePageAsync(-1),
        ["move-page-down"] = () => MovePageAsync(1),
        ["night"] = () => ToggleNightAsync(),
        ["continuous"] = () => PersistLayoutAsync(PageViewMode.Continuous),
        ["single"] = () => PersistLayoutAsync(PageViewMode.Single),
        ["two"] = () => PersistLayoutAsync(PageViewMode.TwoUp),
        ["book"] = () => PersistLayoutAsync(PageViewMode.Book),
        ["fullscreen"] = () => { ToggleFullScreen(); return Task.CompletedTask; },
        ["page-up"] = () => NavigatePageAsync(-1),
        ["page-down"] = () => NavigatePageAsync(1),
        ["first-page"] = () => NavigatePageAsync(int.MinValue),
        ["last-page"] = () => NavigatePageAsync(int.MaxValue),
        ["toggle-side"] = () => { ToggleSidePane(); return Task.CompletedTask; },
        ["toggle-comments"] = () => { ToggleCommentsPane(); return Task.CompletedTask; },
        ["select"] = () => SetToolAsync(ViewerTool.Select),
        ["highlight"] = () => SetAnnotateToolAsync(ViewerTool.Highlight),
        ["underline"] = () => SetAnnotateToolAsync(ViewerTool.Underline),
        ["strike"] = () => SetAnnotateToolAsync(ViewerTool.Strikeout),
        ["note"] = () => SetAnnotateToolAsync(ViewerTool.Note),
        ["freetext"] = () => SetAnnotateToolAsync(ViewerTool.FreeText),
        ["pen"] = () => SetAnnotateToolAsync(ViewerTool.Pen),
        ["sign-draw"] = () => SetAnnotateToolAsync(ViewerTool.SignDraw),
        ["sign-image"] = () => BeginSignImageAsync(),
        ["place-image"] = () => BeginPlaceImageAsync(),
        ["replace-text"] = () => SetModifyToolAsync(ViewerTool.ReplaceText),
        ["redact"] = () => SetModifyToolAsync(ViewerTool.Redact),
        ["delete-page"] = () => DeletePageAsync(),
        ["merge"] = () => AppendDocumentAsync(),
        ["extract"] = () => ExtractAsync(),
        ["insert-image"] = () => InsertImageAsync(),
        ["export-png"] = () => ExportPngAsync(),
        ["ocr"] = () => OcrAsync(),
        ["signatures"] = () => SignaturesAsync(),
        ["settings"] = () => SettingsAsync(),
        ["register"] = () => RegisterPdfAsync(),
        ["check-updates"] = () => CheckUpdatesAsync(),
        ["about"] = () => AboutAsync(),
    };

    /// <summary>
    /// An unknown id is ignored without error, but the status, tool toggles and find count are
    /// still refreshed. Any exception from the action or from a refresh is shown through
    /// ShowFailureAsync rather than escaping.
    /// </summary>
    private async Task RunAsync(string id)
    {
        try
        {
            if (_actions.TryGetValue(id, out var action)) await action();
            RefreshStatus();
            SyncToolToggles();
            RefreshFindCount();
        }
        catch (Exception error) { await ShowFailureAsync(error); }
    }

    /// <summary>
    /// These async void handlers rely on RunAsync catching its own failures.
    /// </summary>
    private async void Open_Click(object sender, RoutedEventArgs e) => await RunAsync("open");
    private async void Tabs_Add(TabView sender, object args) => await RunAsync("open");
    private async void Support_Click(object sender, RoutedEventArgs e)
        => await LaunchUriAsync(AppCatalog.Product.SupportUrl);

    /// <summary>
    /// Only TabViewItem items are closed; any other item type is left alone.
    /// </summary>
    private async void Tabs_Close(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        if (args.Item is TabViewItem tab) await CloseTabAsync(tab);
    }

    /// <summary>
    /// Stops without change if the tab carries no PdfViewport or if ConfirmSaveAsync returns false.
    /// </summary>
    private async Task CloseTabAsync(TabViewItem tab)
    {
        try
        {
            if (tab.Tag is not PdfViewport view) return;
            if (!await ConfirmSaveAsync(view)) return;
            // The session is disposed before the view is detached and the tab removed.
            if (view.Session is not null) await view.Session.DisposeAsync();
            view.Detach();
            Tabs.TabItems.Remove(tab);
            // Closing the last tab brings back the empty page with a refreshed recent list.
            if (Tabs.TabItems.Count == 0)
            {
                Empty.Visibility = Visibility.Visible;
                FillRecentList();
            }
            // Runs after the removal, so the remembered session follows the tabs that are still
            // open.
            RememberSession();
        }
        catch (Exception error) { await ShowFailureAsync(error); }
    }

    private async void Side_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A sender without a string Tag leaves _side as it was, but the toggles and the side
            // pane are still resynced.
            if (sender is ToggleButton button && button.Tag is string pane) _side = pane;
            SyncPaneToggles();
            await RefreshSideAsync();
        }
        catch (Exception error) { await ShowFailureAsync(error); }
    }

    /// <summary>
    /// Modifier state is read from the thread's current keyboard state, not from the event. Escape
    /// closes one layer at a time, in this order: intro, palette, find bar, full screen. Shortcuts
    /// start RunAsync without awaiting it, because RunAsync reports its own failures.
    /// </summary>
    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        bool ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(CoreVirtualKeyStates.Down);
        bool shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(CoreVirtualKeyStates.Down);

        // If none of the four layers is open, Escape drops through to the checks below, and none
        // of them matches it.
        if (e.Key == VirtualKey.Escape)
        {
            if (IntroOverlay.Visibility == Visibility.Visible)
            {
                // The first-run film first; Escape closes the nearest transient piece of chrome.
                e.Handled = true;
                DismissIntroOverlay();
                return;
            }
            if (Palette.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                Palette.Visibility = Visibility.Collapsed;
                return;
            }
            if (FindBar.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                FindBar.Visibility = Visibility.Collapsed;
                return;
            }
            if (_fullScreen)
            {
                e.Handled = true;
                ToggleFullScreen();
                return;
            }
        }
        if (ctrl && e.Key == VirtualKey.O) { e.Handled = true; _ = RunAsync("open"); return; }
        // Ctrl+Shift+S must be tested before Ctrl+S, because the plain Ctrl+S test would also
        // match when Shift is held.
        if (ctrl && shift && e.Key == VirtualKey.S) { e.Handled = true; _ = RunAsync("save-as"); return; }
        if (ctrl && e.Key == VirtualKey.S) { e.Handled = true; _ = RunAsync("save"); return; }
        if (ctrl && e.Key == VirtualKey.P) { e.Handled = true; _ = RunAsync("print"); return; }
        if (ctrl && e.Key == VirtualKey.F) { e.Handled = true; _ = RunAsync("find"); return; }
        if (ctrl && e.Key == VirtualKey.K) { e.Handled = true; TogglePalette(); return; }
        // Copy is handled only when focus is not in a text entry; otherwise the key is left
        // unhandled for the text control.
        if (ctrl && e.Key == VirtualKey.C)
        {
            // Ctrl+C inside the find box must keep copying the search text.
            if (IsTextEntry(FocusManager.GetFocusedElement(Root.XamlRoot))) return;
            e.Handled = true;
            _ = RunAsync("copy");
            return;
        }
        if (ctrl && shift && e.Key == VirtualKey.N) { e.Handled = true; _ = RunAsync("toggle-side"); return; }
        if (ctrl && e.Key == VirtualKey.Tab) { e.Handled = true; NextTab(); return; }
        // Zoom in and zoom out each accept two key codes, and each press scales the zoom by a
        // factor of 1.1.
        if (ctrl && (e.Key == VirtualKey.Add || e.Key == (VirtualKey)187)) { e.Handled = true; _ = RunAsync("zoom-in"); return; }
        if (ctrl && (e.Key == VirtualKey.Subtract || e.Key == (VirtualKey)189)) { e.Handled = true; _ = RunAsync("zoom-out"); return; }
        if (e.Key == VirtualKey.F11) { e.Handled = true; ToggleFullScreen(); return; }
        // F3 steps forward through search hits and Shift+F3 steps back. It does nothing without an
        // active document.
        if (e.Key == VirtualKey.F3 && Active is not null) { e.Handled = true; _ = NavigateFindAsync(shift ? -1 : 1); return; }

        // Page keys act only without Ctrl. Home and End reach the first and last page by passing
        // int.MinValue and int.MaxValue to NavigatePageAsync.
        if (!ctrl && e.Key == VirtualKey.PageUp) { e.Handled = true; _ = RunAsync("page-up"); return; }
        if (!ctrl && e.Key == VirtualKey.PageDown) { e.Handled = true; _ = RunAsync("page-down"); return; }
        if (!ctrl && e.Key == VirtualKey.Home) { e.Handled = true; _ = RunAsync("first-page"); return; }
        if (!ctrl && e.Key == VirtualKey.End) { e.Handled = true; _ = RunAsync("last-page"); return; }
        // Space stands down while a text box has focus, so it can still be typed there.
        if (!ctrl && e.Key == VirtualKey.Space && !(FocusManager.GetFocusedElement(Root.XamlRoot) is TextBox)) { e.Handled = true; _ = RunAsync("page-down"); return; }
    }

    /// <summary>
    /// Wraps around the tabs. With three tabs and index 2 selected, (2+1)%3 selects index 0, and
    /// with no selection (-1) the first tab is chosen.
    /// </summary>
    private void NextTab()
    {
        if (Tabs.TabItems.Count == 0) return;
        Tabs.SelectedIndex = Tabs.SelectedIndex < 0 ? 0 : (Tabs.SelectedIndex + 1) % Tabs.TabItems.Count;
    }

    // The chrome folds in and out as one unit.
    private void ToggleFullScreen()
    {
        // Chrome visibility is always set to the opposite of full screen, so the two cannot drift
        // apart.
        _fullScreen = !_fullScreen;
        _chromeVisible = !_fullScreen;
        AppWindow.SetPresenter(_fullScreen ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Default);
        ApplyChromeVisibility(_chromeVisible);
    }

    /// <summary>
    /// The pane layout is applied first and the change is then saved at once, so the choice
    /// survives a restart.
    /// </summary>
    private void ToggleSidePane()
    {
        _settings.SideOpen = !_settings.SideOpen;
        ApplyPaneLayout();
        SettingsStore.Save(_settings);
    }

    /// <summary>
    /// Null toggles the comments pane; true or false forces it open or shut.
    /// </summary>
    private void ToggleCommentsPane(bool? open = null)
    {
        _settings.CommentsOpen = open ?? !_settings.CommentsOpen;
        ApplyPaneLayout();
        SettingsStore.Save(_settings);
    }

    // ------------------------------------------------------------- command palette

    private void TogglePalette()
    {
        // Each time the palette opens, the query is cleared, the full list is rebuilt and focus
        // moves to the query box.
        Palette.Visibility = Palette.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        if (Palette.Visibility == Visibility.Visible)
        {
            PaletteQuery.Text = "";
            FillPalette("");
            PaletteQuery.Focus(FocusState.Programmatic);
        }
    }

    private void Palette_Dismiss(object sender, TappedRoutedEventArgs e)
    {
        // Only taps that land on the palette backdrop itself dismiss it. Taps on rows inside have
        // a different OriginalSource and are ignored.
        if (e.OriginalSource == Palette) Palette.Visibility = Visibility.Collapsed;
    }

    private void Palette_Filter(object sender, TextChangedEventArgs e) => FillPalette(PaletteQuery.Text);

    /// <summary>
    /// Escape hides the palette without marking the key handled. Enter runs the selected row's
    /// command after hiding the palette, so any dialog it opens is not covered.
    /// </summary>
    private async void Palette_Key(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape) { Palette.Visibility = Visibility.Collapsed; return; }
        if (e.Key != VirtualKey.Enter) return;
        if (PaletteList.SelectedItem is not FrameworkElement { Tag: string id }) return;
        e.Handled = true;
        Palette.Visibility = Visibility.Collapsed;
        await RunAsync(id);
    }

    private async void Palette_Run(object sender, ItemClickEventArgs e)
    {
        // Clicks on items without a string Tag are ignored.
        if (PaletteId(e.ClickedItem) is not { } id) return;
        Palette.Visibility = Visibility.Collapsed;
        await RunAsync(id);
    }

    /// <summary>
    /// Returns null for anything that is not a FrameworkElement carrying a string Tag.
    /// </summary>
    private static string PaletteId(object item) => item is FrameworkElement { Tag: string id } ? id : null;

    /// <summary>
    /// Rebuilds the list from scratch on every keystroke. A command stays when the query is a
    /// case-insensitive substring of its label, gesture or id; for example, "zoom" keeps "zoom-in"
    /// through its id, and an empty query keeps all.
    /// </summary>
    private void FillPalette(string query)
    {
        PaletteList.Items.Clear();
        foreach (var cmd in CommandCatalog.All)
        {
            string label = Strings.Get(cmd.TextKey);
            if (!label.Contains(query ?? "", StringComparison.OrdinalIgnoreCase)
                && !cmd.Gesture.Contains(query ?? "", StringComparison.OrdinalIgnoreCase)
                && !cmd.Id.Contains(query ?? "", StringComparison.OrdinalIgnoreCase))
                continue;
            // The Tag carries the command id, which Palette_Key and PaletteId later read. The
            // label takes the star column and the dimmed gesture the auto-sized one.
            var row = new Grid { Tag = cmd.Id, ColumnSpacing = 12, Padding = new Thickness(4, 2, 4, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = label });
            var chord = new TextBlock { Text = cmd.Gesture, Opacity = 0.55, FontSize = 12 };
            Grid.SetColumn(chord, 1);
            row.Children.Add(chord);
            PaletteList.Items.Add(row);
        }
        // The first match is preselected, so Enter works straight after typing.
        if (PaletteList.Items.Count > 0) PaletteList.SelectedIndex = 0;
    }

    // ------------------------------------------------------------------ search

    // Enter runs the search for the text in the box.
    private async void FindBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter with an active document starts a search; the key is then marked handled.
        if (e.Key != VirtualKey.Enter || Active is not { } view) return;
        e.Handled = true;
        try
        {
            await view.SearchAsync(FindBox.Text);
            RefreshFindCount();
            RefreshStatus();
        }
        catch (Exception error) { await ShowFailureAsync(error); }
    }

    private async void FindPrev_Click(object sender, RoutedEventArgs e) => await NavigateFindAsync(-1);
    private async void FindNext_Click(object sender, RoutedEventArgs e) => await NavigateFindAsync(1);
    private void FindClose_Click(object sender, RoutedEventArgs e) => FindBar.Visibility = Visibility.Collapsed;

    /// <summary>
    /// A direction of -1 moves to the previous hit and 1 to the next.
    /// </summary>
    private async Task NavigateFindAsync(int direction)
    {
        if (Active is null) return;
        try
        {
            await Active.NextHitAsync(direction);
            RefreshFindCount();
            RefreshStatus();
        }
        catch (Exception error) { await ShowFailureAsync(error); }
    }

    private void RefreshFindCount()
    {
        var view = Active;
        // Shows the position as index over total, for example "3/12". It is empty when there is no
        // active document or no hits.
        FindCount.Text = view is null || view.SearchCount == 0 ? "" : $"{view.SearchIndex}/{view.SearchCount}";
    }

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Offers a copy for any drag without looking at the data being dragged.
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = Strings.Get("Drop");
    }

    /// <summary>
    /// Interlocked.Exchange returns the old flag. A 1 means a crash dialog is already pending or
    /// showing, so this call returns. The dialog is queued onto the dispatcher, so ReportCrash can
    /// be called from any thread.
    /// </summary>
    public void ReportCrash()
    {
        if (Interlocked.Exchange(ref _reporting, 1) == 1) return;
        DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                var dialog = new ContentDialog
                {
                    Title = Strings.Get("CrashTitle"),
                    Content = Strings.Get("CrashBody"),
                    PrimaryButtonText = Strings.Get("CrashSend"),
                    CloseButtonText = Strings.Get("CrashIgnore"),
                    SecondaryButtonText = Strings.Get("CrashReport"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = Root.XamlRoot,
                };
                // Primary sends a report headed with the product version, Secondary opens the
                // preview page, and Close does nothing more.
                var answer = await dialog.ShowAsync();
                if (answer == ContentDialogResult.Primary)
                    await ErrorReporter.SendAsync($"FENRINOR {ProductVersion()}\r\n\r\nminidumps:");
                else if (answer == ContentDialogResult.Secondary)
                    await LaunchUriAsync(AppCatalog.Product.PreviewUrl);
            }
            finally { Interlocked.Exchange(ref _reporting, 0); }
        });
    }

    internal static string ProductVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "1.0.0" : version.ToString(3);
    }
}
