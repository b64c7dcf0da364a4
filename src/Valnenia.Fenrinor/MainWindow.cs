/*
 * Part of the main window: it builds the window chrome and wires tab changes, and it implements
 * the dialogs behind the comments list, outline, settings, about box, update check and default-app
 * registration. Most actions resolve the selected tab's viewport through Active at the moment they
 * run, so they follow whichever document is current. One AppSettings object is loaded at
 * construction, edited in place by the settings dialog and registration, and written back with
 * SettingsStore.Save. Every dialog goes through ConfirmAsync, and failures from event handlers
 * funnel into ShowFailureAsync. The update path reads a signed manifest, downloads the installer
 * to a temporary file, checks its size and SHA-256, and only then starts it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Valnenia.Fenrinor.Pdf;
using Valnenia.Fenrinor.Viewer;

namespace Valnenia.Fenrinor;

public sealed partial class MainWindow
{
    /// <summary>
    /// Tool toggle buttons keyed by name; ordinal comparison makes the lookup case-sensitive.
    /// </summary>
    readonly Dictionary<string, ToggleButton> _toolToggles = new(StringComparer.Ordinal);
    int _thumbCount = -1;
    int _thumbPage = -1;
    /// <summary>
    /// Loaded once per window and shared with StartupUpdate, which reads it through the window
    /// reference; changes are persisted only where SettingsStore.Save is called.
    /// </summary>
    readonly AppSettings _settings = SettingsStore.Load();
    string _side = "thumbs";
    bool _chromeVisible = true;
    int _statusPage = -2;
    public MainWindow()
    {
        Strings.Use(_settings.Language);
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleDrag);
        try { SystemBackdrop = new MicaBackdrop(); } catch (Exception) { /* Mica is cosmetic. */ }
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "FENRINOR.ico"));
        Mark.Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "valnenia-mark.png")));
        Hero.Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "fenrinor-mark.png")));
        OpenButton.Background = (Brush)Application.Current.Resources["FenrinorAccentBrush"];
        OpenButton.Foreground = (Brush)Application.Current.Resources["FenrinorAccentInkBrush"];
        _actions = BuildActions();
        Root.KeyDown += Root_KeyDown;
        AppWindow.Closing += AppWindow_Closing;
        // The lambda is async void, so each step is wrapped and routed to ShowFailureAsync rather
        // than letting an exception reach the dispatcher; the side pane is refreshed before the
        // toggles and find count.
        Tabs.SelectionChanged += async (_, _) => { try { await RefreshSideAsync(); SyncToolToggles(); RefreshFindCount(); } catch (Exception ex) { await ShowFailureAsync(ex); } };
        ApplyTheme();
        ApplyChrome();
        ApplyPaneLayout();
        // Runs on every activation of the window, not just the first.
        Activated += async (_, _) => await RestoreOnceAsync();
    }

    /// <summary>
    /// Each tab carries its viewport in Tag; this yields null when no tab is selected or the tag
    /// holds something else.
    /// </summary>
    PdfViewport? Active => Tabs.SelectedItem is TabViewItem tab ? tab.Tag as PdfViewport : null;

    void PaintThumb(int page, bool current)
    {
        // Out-of-range pages, including the negative ones, are ignored.
        if (_thumbs is null || page < 0 || page >= _thumbs.Items.Count)
            return;
        // Items scrolled out of a virtualized list have no container yet, so those pages are
        // skipped rather than painted.
        if (_thumbs.ContainerFromIndex(page) is not ListViewItem item || item.Content is not Border holder)
            return;
        // A transparent brush replaces the accent instead of clearing the border, so the frame
        // keeps its place when the highlight moves.
        holder.BorderBrush = current
            ? (Brush)Application.Current.Resources["FenrinorAccentBrush"]
            : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    }

    void AddOutline(OutlineNode node, int depth)
    {
        // Depth-first walk; each level indents 12 pixels, so a node at depth 2 starts 24 pixels
        // in.
        var button = new Button { Content = node.Title, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(depth * 12D, 0D, 0D, 0D) };
        // Active is read at click time, so the button navigates whichever tab is current then;
        // nodes with a negative page index do nothing.
        button.Click += async (_, _) => { try { if (Active is not null && node.PageIndex >= 0) await Active.GoToAsync(node.PageIndex); } catch (Exception ex) { await ShowFailureAsync(ex); } };
        SideBody.Children.Add(button);
        foreach (var child in node.Children)
            AddOutline(child, depth + 1);
    }

    async Task RefreshCommentsAsync()
    {
        // The list is cleared before the null check, so it ends up empty when no document is open.
        Comments.Items.Clear();
        var view = Active;
        if (view?.Session is null)
            return;
        foreach (var annotation in await view.Session.GetAnnotationsAsync(view.CurrentPage))
        {
            // Blank annotations of subtype 2 or 20 are left out; other blank ones are shown by
            // their subtype number instead of their text.
            if (string.IsNullOrWhiteSpace(annotation.Contents) && annotation.Subtype is (2 or 20))
                continue;
            var text = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(annotation.Contents) ? annotation.Subtype.ToString() : annotation.Contents!,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            var delete = new Button { Content = Strings.Get("DeleteComment"), Tag = annotation, Padding = new Thickness(8, 2, 8, 2) };
            // The handler keeps the viewport that was current when the list was built, not the one
            // active at click time.
            delete.Click += async (_, _) =>
            {
                try
                {
                    // Session and annotate permission are checked again at click time, because
                    // either may have changed since the row was created.
                    if (view.Session is null || !RequireAnnotate(view)) return;
                    if (delete.Tag is not PdfAnnotation note) return;
                    await view.Session.DeleteAnnotationAsync(view.CurrentPage, note.Index);
                    // Re-attaching the session redraws the page without the deleted annotation,
                    // and rebuilding the list gives the remaining rows annotation objects read
                    // after the delete.
                    await view.AttachAsync(view.Session);
                    await RefreshCommentsAsync();
                    RefreshStatus();
                }
                catch (Exception ex) { await ShowFailureAsync(ex); }
            };
            // The row's Tag holds the annotation so that Comments_ItemClick can find its
            // rectangle.
            var row = new Grid { Margin = new Thickness(0D, 0D, 0D, 4D), Tag = annotation };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1D, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(text, 0);
            Grid.SetColumn(delete, 1);
            row.Children.Add(text);
            row.Children.Add(delete);
            Comments.Items.Add(row);
        }
    }

    async void Comments_ItemClick(object _, ItemClickEventArgs e)
    {
        // Clicked items are the Grid rows built in RefreshCommentsAsync; anything without an
        // annotation in its Tag is ignored.
        if (Active is null || e.ClickedItem is not FrameworkElement { Tag: PdfAnnotation note })
            return;
        try { await Active.RevealRectAsync(Active.CurrentPage, note.Rect); }
        catch (Exception ex) { await ShowFailureAsync(ex); }
    }

    async Task SettingsAsync()
    {
        ComboBox shell = new(), theme = new(), color = new(), crop = new(), max = new(), update = new();
        CheckBox prompts = new() { Content = Strings.Get("AskRemain") }, bookmark = new() { Content = Strings.Get("Bookmark") };
        TextBox cache = new() { PlaceholderText = "0 / 64 MiB" };
        shell.Items.Add(Strings.Get("ThemeSystem")); shell.Items.Add(Strings.Get("ThemeLight")); shell.Items.Add(Strings.Get("ThemeDark"));
        shell.SelectedIndex = _settings.Shell == "Light" ? 1 : _settings.Shell == "Dark" ? 2 : 0;
        theme.Items.Add(Strings.Get("ThemeSystem")); theme.Items.Add(Strings.Get("ThemeLight")); theme.Items.Add(Strings.Get("ThemeDark"));
        theme.SelectedIndex = _settings.Theme == "Light" ? 1 : _settings.Theme == "Dark" ? 2 : 0;
        // Maps the two stored flags to one choice: no inversion gives 0, NormalLuminance gives 2,
        // and any other mode gives 1.
        int colorChoice = _settings.InvertColors ? (_settings.InvertMode == KnownInvertModes.NormalLuminance ? 2 : 1) : 0;
        color.Items.Add(Strings.Get("ColorNormal")); color.Items.Add(Strings.Get("ColorSmart")); color.Items.Add(Strings.Get("ColorContrast"));
        color.SelectedIndex = colorChoice;
        static void addCrop(ComboBox box, int percent, string key) => box.Items.Add(percent.ToString() + "% — " + Strings.Get(key));
        addCrop(crop, 0, "CropOff"); addCrop(crop, 50, "Crop50"); addCrop(crop, 60, "Crop60"); addCrop(crop, 70, "Crop70"); addCrop(crop, 80, "Crop80");
        // Stored values outside the offered list show as Off; for example, 65 selects index 0 and
        // is saved back as 0 if the dialog is confirmed.
        crop.SelectedIndex = _settings.CropPercent switch { 0 => 0, 50 => 1, 60 => 2, 70 => 3, 80 => 4, _ => 0 };
        foreach (var size in new[] { 0, 64, 128, 256, 512 })
            max.Items.Add(size == 0 ? Strings.Get("MaxUnlimited") : size + " MiB");
        max.SelectedIndex = _settings.MaxMemoryMb switch { 0 => 0, 64 => 1, 128 => 2, 256 => 3, 512 => 4, _ => 0 };
        update.Items.Add(Strings.Get("UpdateManual")); update.Items.Add(Strings.Get("UpdateAuto")); update.Items.Add(Strings.Get("UpdateOff"));
        // Any value other than Always or Never is shown, and later saved, as Manual.
        update.SelectedIndex = _settings.AutoUpdate is "Always" ? 1 : _settings.AutoUpdate is "Never" ? 2 : 0;
        cache.Text = _settings.CacheMb == 0 ? "" : _settings.CacheMb.ToString();
        prompts.IsChecked = _settings.AskFilePermissions; bookmark.IsChecked = _settings.StartBookmark;
        var language = new ComboBox();
        int i = 0;
        // Selects the culture whose name matches the stored language, ignoring case; with no match
        // the first culture is used.
        foreach (var culture in Strings.Cultures) { language.Items.Add(culture.NativeName); if (string.Equals(_settings.Language, culture.Name, StringComparison.OrdinalIgnoreCase)) language.SelectedIndex = i; i++; }
        if (language.SelectedIndex < 0) language.SelectedIndex = 0;
        CheckBox pollIndefinitely = new() { Content = Strings.Get("UpdatePollIndefinitely"), IsChecked = _settings.EnableAutoUpdateCheckingIndefinitely };
        CheckBox rememberThumbs = new() { Content = Strings.Get("ThumbRemember"), IsChecked = _settings.RememberThumbSize };
        CheckBox fromStored = new() { Content = Strings.Get("FromStoredFace"), IsChecked = _settings.ThumbsFromStoredFace },
            smart = new() { Content = Strings.Get("SmartPan"), IsChecked = _settings.SmartPanning },
            grayscale = new() { Content = Strings.Get("GrayscaleRender"), IsChecked = _settings.GrayscaleRender };
        TextBox crumbIgnore = new() { Text = Strings.FormatList(_settings.BreadcrumbIgnore), MinWidth = 320D },
            jsDomains = new() { Text = Strings.FormatList(_settings.JsAllowedDomains), MinWidth = 320D };
        // Thumbnails from the stored face can only be chosen while a document is open.
        fromStored.IsEnabled = Active is not null;

        StackPanel settingsPanel = new()
        {
            Spacing = 8D,
            Children =
            {
                shell, theme, color, crop, bookmark, prompts, rememberThumbs, fromStored, smart, grayscale, cache, max, update, language, pollIndefinitely, crumbIgnore, jsDomains,
                new TextBlock { Text = Strings.Get("ShellHint"), TextWrapping = TextWrapping.Wrap }
            }
        };
        // The same panel is shown again on each pass; this works because ConfirmAsync detaches it
        // from the dialog when the dialog closes. The loop ends on Cancel, after a successful
        // save, or when the recovery prompt is declined.
        while (await ConfirmAsync(Strings.Get("SettingsTitle"), settingsPanel) == ContentDialogResult.Primary)
        {
            try
            {
                Strings.Use(string.IsNullOrEmpty(_settings.Language) ? Strings.Language : _settings.Language);
                _settings.Shell = shell.SelectedIndex == 1 ? "Light" : shell.SelectedIndex == 2 ? "Dark" : "System";
                _settings.Theme = theme.SelectedIndex == 1 ? "Light" : theme.SelectedIndex == 2 ? "Dark" : "System";
                _settings.InvertColors = color.SelectedIndex != 0;
                _settings.InvertMode = color.SelectedIndex == 2 ? KnownInvertModes.NormalLuminance : KnownInvertModes.ExactReversed;
                int[] cropPercents = new[] { 0, 50, 60, 70, 80 };
                // Index clamping keeps the lookup inside the table even when nothing is selected
                // (index -1 maps to 0).
                _settings.CropPercent = cropPercents[Math.Clamp(crop.SelectedIndex, 0, 4)];
                _settings.Crop = _settings.CropPercent > 0;
                _settings.StartBookmark = bookmark.IsChecked == true;
                _settings.AskFilePermissions = prompts.IsChecked == true;
                _settings.RememberThumbSize = rememberThumbs.IsChecked == true;
                _settings.ThumbsFromStoredFace = fromStored.IsChecked == true;
                _settings.SmartPanning = smart.IsChecked == true;
                _settings.GrayscaleRender = grayscale.IsChecked == true;
                _settings.BreadcrumbIgnore = Strings.ParseStringList(crumbIgnore.Text);
                _settings.JsAllowedDomains = Strings.ParseStringList(jsDomains.Text);
                int[] maximums = new[] { 0, 64, 128, 256, 512 };
                _settings.MaxMemoryMb = maximums[Math.Clamp(max.SelectedIndex, 0, 4)];
                _settings.AutoUpdate = update.SelectedIndex == 1 ? "Always" : update.SelectedIndex == 2 ? "Never" : "Manual";
                bool wasPollingIndefinitely = _settings.EnableAutoUpdateCheckingIndefinitely;
                _settings.EnableAutoUpdateCheckingIndefinitely = pollIndefinitely.IsChecked == true;
                // Unchecking stops the timer; only a change from off to on starts it, so an
                // already running timer is not restarted.
                if (!_settings.EnableAutoUpdateCheckingIndefinitely)
                    StartupUpdate.StopPolling();
                else if (!wasPollingIndefinitely)
                    StartupUpdate.StartPolling();
                ulong megabytes;
                // Blank text means 0. Text that is not a number throws InvalidDataException, and a
                // number too large for uint throws OverflowException from the checked cast; both
                // go to the catch below, with the settings already assigned above it kept in
                // memory but not saved.
                _settings.CacheMb = string.IsNullOrWhiteSpace(cache.Text) ? 0U : ulong.TryParse(cache.Text, out megabytes) && megabytes <= ulong.MaxValue / PdfViewport.MegabyteBytes ? checked((uint)megabytes) : throw new InvalidDataException("bad cache limit");
                if (language.SelectedIndex >= 0)
                    _settings.Language = Strings.Cultures[language.SelectedIndex].Name;
                SettingsStore.Save(_settings);
                StartupUpdate.Refresh();
                ApplyTheme();
                // Open tabs whose Tag is not a viewport yield null and are skipped.
                foreach (var viewport in Tabs.TabItems.OfType<TabViewItem>().Select(tab => tab.Tag as PdfViewport))
                    viewport?.ApplyRenderSettings();
                Reconfigure();
                RefreshStatus();
                break;
            }
            catch (Exception ex)
            {
                await ShowFailureAsync(ex);
                // After a failure the user may open the settings file in its default editor; the
                // dialog is then shown again on the next pass.
                if (await ConfirmAsync(Strings.Get("SettingsTitle"), settingsPanel, Strings.Get("OpenSettingsFile"), Strings.Get("Cancel")).ConfigureAwait(true) != ContentDialogResult.Primary
                    || SettingsStore.PathForOpen() is not { } settingsPath)
                    break;
                _ = Process.Start(new ProcessStartInfo(settingsPath) { UseShellExecute = true });
            }
        }
    }

    async Task CheckUpdatesAsync()
    {
        Status.Text = Strings.Get("ChecksUpdates");
        try
        {
            using var http = NewUpdateClient(TimeSpan.FromSeconds(30)) ?? throw new HttpRequestException("unavailable");
            var manifest = await TryReadManifestAsync(http) ?? throw new InvalidDataException("no release");
            // Versions are compared after normalizing, so 1.2 and 1.2.0 count as the same release
            // and the primary button offers to reinstall.
            bool sameVersion = NormalizeVersion(manifest.Version) == NormalizeVersion(ProductVersion());
            if (await ConfirmAsync(Strings.Get("CheckUpdates"), new TextBlock { Text = string.Format(Strings.Get("UpdateAvailable"), manifest.Version), TextWrapping = TextWrapping.Wrap }, sameVersion ? Strings.Get("Reinstall") : Strings.Get("Download"), Strings.Get("NoUpdates")) == ContentDialogResult.Primary
                && await DownloadVerifiedSetupAsync(manifest) is { } setup)
                _ = Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true });
        }
        catch (InvalidDataException) { await ShowFailureAsync(new InvalidDataException(Strings.Get("UpdateBusy"))); }
        catch (Exception) { Status.Text = Strings.Get("Network"); }
    }

    static HttpClient NewUpdateClient(TimeSpan timeout)
    {
        // Redirects are off, so a 3xx reply is not a success and the request URI seen later is the
        // one actually sent; IsDirectFenrinorResponse relies on this.
        var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FENRINOR/" + ProductVersion());
        return http;
    }

    static bool IsDirectFenrinorResponse(HttpResponseMessage response)
    {
        Uri? final = response.RequestMessage?.RequestUri;
        // Requires a success status, HTTPS and the feed's host; IdnHost compares the ASCII form of
        // internationalized names, ignoring case.
        return response.IsSuccessStatusCode && final is not null
            && final.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && final.IdnHost.Equals(UpdateFeed.Host, StringComparison.OrdinalIgnoreCase);
    }

    static async Task<UpdateManifest?> TryReadManifestAsync(HttpClient http)
    {
        using var bodyResponse = await http.GetAsync(UpdateFeed.ManifestUrl);
        if (!IsDirectFenrinorResponse(bodyResponse))
            return null;
        var body = await bodyResponse.Content.ReadAsByteArrayAsync();
        using var sigResponse = await http.GetAsync(UpdateFeed.SignatureUrl);
        if (!IsDirectFenrinorResponse(sigResponse))
            return null;
        byte[] signature;
        // Surrounding whitespace is trimmed before decoding; text that is not Base64 yields null
        // instead of an exception.
        try { signature = Convert.FromBase64String((await sigResponse.Content.ReadAsStringAsync()).Trim()); }
        catch (FormatException) { return null; }
        // The signature is checked over the raw bytes before any JSON is parsed; malformed JSON
        // after a valid signature throws JsonException to the caller.
        if (!UpdateFeed.Verify(body, signature))
            return null;
        using var document = System.Text.Json.JsonDocument.Parse(body);
        string? version = document.RootElement.TryGetProperty("version", out var versionProperty) ? versionProperty.GetString() : null;
        string? url = document.RootElement.TryGetProperty("url", out var urlProperty) ? urlProperty.GetString() : null;
        string? sha256 = document.RootElement.TryGetProperty("sha256", out var sha256Property) ? sha256Property.GetString() : null;
        // Size is optional; when absent or not an integer it stays 0, which later skips the length
        // check.
        long size = document.RootElement.TryGetProperty("size", out var sizeProperty) && sizeProperty.TryGetInt64(out long parsedSize) ? parsedSize : 0;
        // A manifest is returned only with a non-blank version and hash and a URL that UpdateFeed
        // accepts.
        return !string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace(sha256) && UpdateFeed.IsDownloadUrl(url, out _) ? new UpdateManifest(version, url!, sha256, size) : null;
    }

    static async Task<string?> DownloadVerifiedSetupAsync(UpdateManifest manifest)
    {
        // The URL is checked again here because the manifest object may come from elsewhere than
        // TryReadManifestAsync.
        if (!UpdateFeed.IsDownloadUrl(manifest.Url, out Uri? source) || source is null)
            return null;
        // The version comes from the manifest, so version 2.1.0 gives
        // FENRINOR-2.1.0-win-x64-setup.exe in the temp folder.
        string final = Path.Combine(Path.GetTempPath(), "FENRINOR-" + manifest.Version + "-win-x64-setup.exe");
        string partial = final + ".partial";
        try
        {
            using var http = NewUpdateClient(TimeSpan.FromMinutes(5));
            // Reading headers first lets the body stream to disk instead of being buffered in
            // memory.
            using var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead);
            if (!IsDirectFenrinorResponse(response))
                return null;
            using (var input = await response.Content.ReadAsStreamAsync())
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                await input.CopyToAsync(output);
            // Any size mismatch rejects the download, but only when the manifest gave a positive
            // size.
            if (manifest.Size > 0 && new FileInfo(partial).Length != manifest.Size)
                return null;
            string actual;
            using (var checksum = File.OpenRead(partial))
                actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(checksum)).ToLowerInvariant();
            if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                return null;
            // Only a file that passed both checks gets the final name, replacing any earlier one.
            File.Move(partial, final, overwrite: true);
            return final;
        }
        finally
        {
            // Runs on every exit, including failed checks and exceptions; after a successful move
            // the partial file no longer exists.
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }

    static string NormalizeVersion(string value)
    {
        // Drops any pre-release or build suffix, pads to three parts and keeps at most four:
        // 1.2-beta gives 1.2.0, and 1.2.3.4.5 gives 1.2.3.4.
        var parts = value.Split('-', '+')[0].Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count < 3) parts.Add("0");
        return string.Join('.', parts.Take(4));
    }

    async Task AboutAsync()
    {
        MediaPlayerElement? video = null;
        UIElement mark;
        // Uses the intro video when it is present beside the app, otherwise a static image.
        if (File.Exists(IntroVideoPath))
        {
            video = new MediaPlayerElement
            {
                Width = 420D,
                MaxHeight = 236D,
                AreTransportControlsEnabled = false,
                AutoPlay = true,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(IntroVideoPath))
            };
            if (video.MediaPlayer is { } player)
            {
                // Muted and looping, because the clip only decorates the dialog.
                player.IsMuted = true;
                player.IsLoopingEnabled = true;
            }
            mark = video;
        }
        else
        {
            mark = new Image { Width = 320, Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "valnenia-lockup-dark.png"))) };
        }
        TextBlock text = new()
        {
            Text = $"FENRINOR {ProductVersion()}\n{Strings.Get("Tagline")}\n{Strings.Get("Freeware")}\n{Strings.Get("Copyright")}\n{Strings.Get("SupportNote")}",
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420D
        };
        Button coffee = new() { Content = Strings.Get("Coffee") };
        // The support buttons open their pages through OpenSupportAsync, which shows the address
        // if launching fails.
        coffee.Click += async (_, _) => await OpenSupportAsync("https://buymeacoffee.com/pdfviewer-dev");
        Button revolut = new() { Content = Strings.Get("Revolut") };
        revolut.Click += async (_, _) => await OpenSupportAsync("https://revolut.me/pdfviewerdev");
        Button notices = new() { Content = Strings.Get("ThirdParty") };
        notices.Click += async (_, _) => { try { OpenBeside("THIRD_PARTY_NOTICES.md"); } catch (Exception ex) { await ShowFailureAsync(ex); } };
        StackPanel links = new() { Orientation = Orientation.Horizontal, Spacing = 8D, HorizontalAlignment = HorizontalAlignment.Center };
        links.Children.Add(coffee);
        links.Children.Add(revolut);
        links.Children.Add(notices);
        try
        {
            await ConfirmAsync(Strings.Get("About"), new StackPanel { Spacing = 12D, Children = { mark, text, links } });
        }
        finally
        {
            // Stops playback and releases the media once the dialog closes, even if showing it
            // threw.
            video?.MediaPlayer?.Pause();
            if (video is not null)
                video.Source = null;
        }
    }

    static ComboBox ThemeBox(string selected)
    {
        var box = new ComboBox();
        // Each item's Tag holds the settings value, while its content holds the translated label.
        foreach (var (key, value) in new[] { ("ThemeSystem", "System"), ("ThemeLight", "Light"), ("ThemeDark", "Dark") })
        {
            var item = new ComboBoxItem { Content = Strings.Get(key), Tag = value };
            box.Items.Add(item);
            if (value == selected) box.SelectedItem = item;
        }
        // With no matching value the first item, System, is selected.
        box.SelectedItem ??= box.Items[0];
        return box;
    }

    async Task OpenSupportAsync(string uri)
    {
        bool opened;
        try
        {
            // A launch that throws is treated the same as one that returns false.
            opened = await Windows.System.Launcher.LaunchUriAsync(new Uri(uri));
        }
        catch (Exception)
        {
            opened = false;
        }

        if (opened)
        {
            // Clears any earlier failure text once the page has opened.
            Status.Text = "";
            return;
        }

        Status.Text = Strings.Get("SupportOpenFailed");
        var panel = new StackPanel
        {
            Spacing = 8D,
            Children =
            {
                new TextBlock { Text = Strings.Get("SupportOpenFailed"), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = uri, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap }
            }
        };
        await ConfirmAsync(Strings.Get("About"), panel);
    }

    void OpenBeside(string name)
    {
        // Names are resolved against the app's install folder, not the current directory.
        string path = Path.Combine(AppContext.BaseDirectory, name);
        if (!File.Exists(path))
        {
            Status.Text = Strings.Get("Io");
            return;
        }

        // Shell execution opens the file with whatever program is registered for its type.
        _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Reports a failure to the user in the status line and, when the window still has a
    /// XAML root, in a dialog.
    /// </summary>
    async Task ShowFailureAsync(Exception ex)
    {
        // Unwraps nested AggregateExceptions down to the first inner exception, so the mapping
        // below sees the real cause.
        while (ex is AggregateException aggregate && aggregate.InnerException != null)
            ex = aggregate.InnerException;

        if (await PdfViewport.IsDriveGoneAsync(ex))
        {
            // Retry asks for the path again, Close closes the active tab, and any other result
            // does nothing.
            switch (await ConfirmAsync(Strings.Get("DriveRemoved"), new TextBlock { Text = Strings.Get("ReconnectDrive") }, Strings.Get("Retry"), Strings.Get("Close")))
            {
                case ContentDialogResult.Primary: await PromptOpenPathAsync(); break;
                case ContentDialogResult.Secondary: await CloseAsync(); break;
            }
            return;
        }

        // Order matters: an InvalidDataException carrying a message shows that message, one
        // without a message falls to the Security text together with JsonException, and anything
        // unmatched shows Corrupt with the raw message.
        string text = ex switch
        {
            PdfSaveException { SavedWithoutSession: true } => Strings.Get("SaveReopenFailed"),
            PdfSaveException => Strings.Get("SaveFailed"),
            InvalidDataException { Message: not (null or "") } message => message.Message,
            IOException => Strings.Get("Io"),
            UnauthorizedAccessException => Strings.Get("Access"),
            HttpRequestException => Strings.Get("Network"),
            InvalidDataException or System.Text.Json.JsonException => Strings.Get("Security"),
            _ => Strings.Get("Corrupt") + " " + ex.Message
        };
        Status.Text = text;

        try
        {
            // Without a XAML root the dialog cannot be shown, so the status line is the only
            // report.
            if (Root.XamlRoot == null)
                return;

            await new ContentDialog
            {
                Title = ex is PdfSaveException ? Strings.Get("Save") : Strings.Get("Unexpected"),
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
                CloseButtonText = Strings.Get("Ok"),
                XamlRoot = Root.XamlRoot,
            }.ShowAsync();
        }
        catch (Exception)
        {
            // Another dialog is already open, or the element detached mid-await. The
            // caption above still states the problem; there is nothing more to do.
        }
    }

    async Task RegisterPdfAsync()
    {
        try
        {
            // Three paths: already default, relaunch elevated, or, when already running as the
            // system process, write the association directly.
            bool isSystem = RegistrySet.IsSystemProcess();
            if (RegistrySet.IsDefault())
            {
                // Recorded even when nothing changes, so the offer is not repeated.
                _settings.DefaultPdfOffered = true;
                SettingsStore.Save(_settings);
                Status.Text = Strings.Get("AlreadyDefault");
                return;
            }
            else if (!isSystem)
            {
                // The current executable is started again with the elevation verb; it is expected
                // to do the registration and exit with 0 on success.
                string? path = Process.GetCurrentProcess().MainModule?.FileName ?? Environment.ProcessPath;
                if (path is null)
                    throw new InvalidOperationException(Strings.Get("AssocFailed"));
                var info = new ProcessStartInfo(path, "--set-default-pdf")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                var process = Process.Start(info) ?? throw new InvalidOperationException(Strings.Get("AssocFailed"));
                await process.WaitForExitAsync();
                // A non-zero exit is treated as the user keeping the current default.
                if (process.ExitCode != 0)
                    throw new OperationCanceledException();
            }
            else
            {
                if (!RegistrySet.Apply())
                    throw new InvalidOperationException(Strings.Get("AssocFailed"));
            }

            _settings.DefaultPdfOffered = true;
            SettingsStore.Save(_settings);
            Status.Text = Strings.Get("DefaultDone");
            // Opens the system default-apps page without awaiting it, so the user can confirm the
            // choice there.
            _ = Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:defaultapps"));
        }
        catch (OperationCanceledException) { Status.Text = Strings.Get("DefaultKept"); }
        // ERROR_CANCELLED: the elevation prompt was declined.
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { Status.Text = Strings.Get("DefaultKept"); }
        catch (InvalidOperationException ex) { Status.Text = ex.Message; }
        catch (Exception ex) { await ShowFailureAsync(ex); }
    }

    async Task<string?> AskPasswordAsync(bool rejected)
    {
        var box = new PasswordBox();
        string text = rejected ? Strings.Get("WrongPassword") : Strings.Get("PasswordRequired");
        // Null means the user cancelled; an empty string means they confirmed with nothing typed.
        return await ConfirmAsync(text, box) == ContentDialogResult.Primary ? box.Password : null;
    }

    async Task<string?> AskAsync(string title, string text)
    {
        // Multi-line and prefilled with the current text; returns null on Cancel.
        var box = new TextBox { Text = text, AcceptsReturn = true, MinWidth = 280 };
        return await ConfirmAsync(title, box) == ContentDialogResult.Primary ? box.Text : null;
    }

    async Task<ContentDialogResult> ConfirmAsync(string title, UIElement content) =>
        await ConfirmAsync(title, content, Strings.Get("Ok"), Strings.Get("Cancel"));

    /// <summary>A dialog with two answers; its content is let go afterwards, so that it can be shown again.</summary>
    async Task<ContentDialogResult> ConfirmAsync(string title, UIElement content, string primary, string secondary)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            SecondaryButtonText = secondary,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Root.XamlRoot,
        };
        // Content is cleared in finally so that it is released even when ShowAsync throws, for
        // example while another dialog is open; SettingsAsync depends on this to show the same
        // panel again.
        try { return await dialog.ShowAsync(); }
        finally { dialog.Content = null; }
    }

    /// <summary>Applies the saved settings to the open window: language, texts and cache budgets.</summary>
    void Reconfigure()
    {
        Strings.Use(_settings.Language);
        ApplyChrome();
        foreach (var view in Tabs.TabItems.OfType<TabViewItem>().Select(tab => tab.Tag).OfType<PdfViewport>())
            view.CacheBudget = Math.Max(64, _settings.CacheMb) * 1024L * 1024L;
    }

    /// <summary>
    /// Empty when no document is open.
    /// </summary>
    string ActivePath => Active?.Session?.Path ?? "";

    /// <summary>Closes the active tab as its close button does.</summary>
    async Task CloseAsync()
    {
        if (Tabs.SelectedItem is TabViewItem tab) await CloseTabAsync(tab);
    }

    async void GoTo(int page)
    {
        // Async void, so any failure is reported here instead of being lost.
        try { if (Active is { } view) await view.GoToAsync(page); }
        catch (Exception ex) { await ShowFailureAsync(ex); }
    }

    /// <summary>Shows or hides a layer of the active document and redraws it.</summary>
    async void ToggleLayer(PdfLayer layer, bool visible)
    {
        try
        {
            if (Active is not { Session: { } session } view) return;
            // Visibility is set by layer name, then the viewport redraws to show the change.
            await session.SetLayerVisibleAsync(layer.Name, visible);
            await view.RefreshAsync();
        }
        catch (Exception ex) { await ShowFailureAsync(ex); }
    }

    /// <summary>Saves an attachment of the active document where the user picks.</summary>
    async void SaveAttachmentAs(PdfAttachment attachment)
    {
        try
        {
            if (Active?.Session is not { } session) return;
            var extension = Path.GetExtension(attachment.Name);
            // The extension must be at least a dot and one character: report.pdf keeps .pdf, while
            // data and data. both fall back to .bin.
            if (await PickSaveAsync(extension.Length > 1 ? extension : ".bin", Path.GetFileNameWithoutExtension(attachment.Name)) is not { } destination) return;
            await session.SaveAttachmentAsync(attachment.Index, destination);
            Status.Text = destination;
        }
        catch (Exception ex) { await ShowFailureAsync(ex); }
    }

    /// <summary>The scheduled update check: CheckForUpdateAsync once at start when updates are
    /// automatic, and on a timer while the settings ask to keep checking.</summary>
    static class StartupUpdate
    {
        static readonly TimeSpan Interval = TimeSpan.FromHours(24);
        static MainWindow? _window;
        static Microsoft.UI.Dispatching.DispatcherQueueTimer? _timer;

        public static void Begin(MainWindow window)
        {
            _window = window;
            // Static state holds a single window and timer; Begin must run first, because
            // StartPolling does nothing until a window is set.
            if (window._settings.AutoUpdate == "Always") _ = window.CheckForUpdateAsync();
            Refresh();
        }

        public static void StartPolling()
        {
            // Starting twice keeps the existing timer, so at most one is running.
            if (_window is not { } window || _timer is not null) return;
            _timer = window.DispatcherQueue.CreateTimer();
            _timer.Interval = Interval;
            // Each tick starts a check without awaiting it; the timer keeps its 24-hour interval.
            _timer.Tick += (_, _) => _ = window.CheckForUpdateAsync();
            _timer.Start();
        }

        public static void StopPolling()
        {
            _timer?.Stop();
            _timer = null;
        }

        /// <summary>Applies the saved settings.</summary>
        public static void Refresh()
        {
            // Before Begin has set a window this stops any timer, as the setting cannot be read.
            if (_window?._settings.EnableAutoUpdateCheckingIndefinitely == true) StartPolling();
            else StopPolling();
        }
    }

    async Task<string?> PickSaveAsync(string extension, string? name = null)
    {
        var picker = new FileSavePicker { CommitButtonText = "Save" };
        // Expects a leading dot: .pdf gives the file type label PDF with the pattern .pdf.
        picker.FileTypeChoices.Add(extension[1..].ToUpperInvariant(), new[] { extension });
        // Without a name, the active file's base name gets -comments appended, so C:\docs\a.pdf
        // suggests a-comments; with no document open the suggestion is just -comments.
        picker.SuggestedFileName = name ?? Path.GetFileNameWithoutExtension(ActivePath.Substring(Math.Max(ActivePath.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }), 0))) + "-comments";
        var windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
        // A desktop WinUI picker must be tied to the owning window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, windowHandle);
        // Null when the user cancels the picker.
        return (await picker.PickSaveFileAsync())?.Path;
    }

    static WriteableBitmap Bitmap(RenderedTile tile)
    {
        WriteableBitmap bitmap = new(tile.Width, tile.Height);
        using var stream = bitmap.PixelBuffer.AsStream();
        // Copies at most width × height × 4 bytes, so a 100 × 50 tile writes up to 20000 bytes; a
        // shorter buffer leaves the remaining pixels as the bitmap created them.
        stream.Write(tile.Bgra, 0, Math.Min(tile.Bgra.Length, tile.Width * tile.Height * 4));
        return bitmap;
    }
}
