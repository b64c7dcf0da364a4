/*
 * Runs the main window's settings dialog, opens links from tagged elements, and fills the
 * page-thumbnail list in two phases. The settings dialog builds its controls from `_settings` and
 * awaits `ConfirmAsync`. Only on the primary result does it write the values back, apply language,
 * theme and chrome, push cache and night mode to the active viewport, and persist. Thumbnail
 * containers get their layout in phase 0 and register for a later phase. That later phase renders
 * off the UI thread, then hands the bitmap back through the dispatcher with checks against
 * recycling, document switches and cancellation.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Valnenia.Fenrinor.Pdf;
using Valnenia.Fenrinor.Viewer;
using WinRT.Interop;

namespace Valnenia.Fenrinor;

public sealed partial class MainWindow : Window
{
    private async Task ShowSettingsAsync()
    {
        ComboBox theme = ThemeBox(_settings.Theme);
        ComboBox language = new();
        language.Items.Add("cs-CZ");
        language.Items.Add("en-US");
        language.SelectedItem = _settings.Language;

        NumberBox cache = new() { Value = _settings.CacheMb, Minimum = 64, Maximum = 4096 };
        CheckBox night = new() { Content = Strings.Get("Night"), IsChecked = _settings.Night };
        Button register = new() { Content = Strings.Get("Register"), HorizontalAlignment = HorizontalAlignment.Stretch };
        register.Click += RegisterPdf_Click;

        Button updates = new() { Content = Strings.Get("CheckUpdates"), HorizontalAlignment = HorizontalAlignment.Stretch };
        updates.Click += CheckUpdates_Click;

        StackPanel body = new()
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = Strings.Get("Theme") }, theme,
                new TextBlock { Text = Strings.Get("Language") }, language,
                new TextBlock { Text = Strings.Get("Cache") }, cache,
                night, register, updates,
            },
        };

        // Any result other than primary returns before `_settings` is touched, so cancelling
        // discards every edit made in the dialog.
        if (await ConfirmAsync(Strings.Get("Settings"), body) != ContentDialogResult.Primary)
            return;

        // Theme falls back to "System" when the selection is not a `ComboBoxItem` with a string
        // tag, and language falls back to "cs-CZ" when nothing is selected.
        _settings.Theme = (theme.SelectedItem as ComboBoxItem)?.Tag as string ?? "System";
        _settings.Language = language.SelectedItem?.ToString() ?? "cs-CZ";
        // A cleared `NumberBox` reports NaN, so the previous cache size is kept; otherwise the
        // value is truncated to an int.
        _settings.CacheMb = double.IsNaN(cache.Value) ? _settings.CacheMb : (int)cache.Value;
        _settings.Night = night.IsChecked ?? false;
        Strings.Use(_settings.Language);
        Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = _settings.Language;
        ApplyTheme();
        ApplyChrome();
        if (Active != null)
        {
            // Megabytes become bytes here, for example 256 gives 256 × 1024 × 1024 = 268435456.
            Active.CacheBudget = _settings.CacheMb * 1024 * 1024;
            await Active.SetNightAsync(_settings.Night);
        }
        // Persisting comes last, after the new values have been applied to the UI and viewport.
        SettingsStore.Save(_settings);
    }

    private async void Link_Click(object sender, RoutedEventArgs e)
    {
        // Only elements whose `Tag` is a string are handled; a malformed string makes the `Uri`
        // constructor throw inside the try, so it reaches `ShowFailureAsync`.
        if (sender is not FrameworkElement { Tag: string uri })
            return;

        try
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri(uri));
        }
        catch (Exception error)
        {
            await ShowFailureAsync(error);
        }
    }

    /// <summary>
    /// Builds a page thumbnail container in phase 0 and fills its image in a later phase.
    /// </summary>
    private async void Thumb_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers and non-int items get no content.
        if (args.InRecycleQueue || args.Item is not int page) return;
        PdfViewport? view = Active;
        if (view == null) return;

        // The token is read when this call starts, so the post-render check uses the lifetime that
        // was current when the request was made.
        CancellationToken token = _thumbLifetime?.Token ?? CancellationToken.None;
        // Marking the event handled tells the list that this handler supplied the container
        // content itself.
        args.Handled = true;
        if (args.Phase == 0)
        {
            Image image = new() { Width = 140, MinHeight = 40, Stretch = Stretch.Uniform, Tag = page };
            TextBlock number = new()
            {
                Text = (page + 1).ToString(), HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.7, FontSize = 12, Margin = new Thickness(0, 4, 0, 0),
            };
            // Every page gets a 2-pixel border, transparent except on the current page, so
            // thumbnails keep the same size whichever is highlighted.
            bool current = page == view.CurrentPage;
            Border border = new()
            {
                BorderThickness = new Thickness(2),
                BorderBrush = current
                    ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["FenrinorAccentBrush"]
                    : new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Padding = new Thickness(4), Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = new StackPanel { Children = { image, number } },
            };
            args.ItemContainer.Content = border;
            // Registering asks the list to call this handler again in a later phase, where the
            // image is filled.
            args.RegisterUpdateCallback(Thumb_ContainerContentChanging);
        }
        else if (args.ItemContainer.Content is Border border && border.Child is StackPanel stack && stack.Children.Count > 0
                 && stack.Children[0] is Image image)
        {
            // The dispatcher is captured before the await because `ConfigureAwait(false)` may
            // resume off the UI thread.
            Microsoft.UI.Dispatching.DispatcherQueue dispatcher = DispatcherQueue;
            // This handler is fire-and-forget, so a thumbnail failure must not escape
            // this async-void frame.
            try
            {
                RenderedTile tile = await view.ThumbnailAsync(page).ConfigureAwait(false);
                // The image tag is rechecked because the container may have been recycled for
                // another page meanwhile, and `Active` is compared in case the document changed.
                dispatcher.TryEnqueue(() => { if (image.Tag is int p && p == page && view == Active && !token.IsCancellationRequested) image.Source = Bitmap(tile); });
            }
            catch (OperationCanceledException)
            {
                // Normal during document churn.
            }
            catch
            {
                // A renderer/container race must not take the process down.
            }
        }
    }
}

/// <summary>A print request: contiguous page range, odd/even subset, placement and annotations.</summary>
public sealed record PrintChoice(
    int From, int To, bool Odd, bool Even, bool FitPage, bool Annotations);
