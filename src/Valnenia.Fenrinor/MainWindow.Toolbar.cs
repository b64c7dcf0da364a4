/*
 * Builds the main window's top toolbar from the command catalogue and keeps its toggles, pane
 * columns, chrome rows and recent-files list in step with the settings and the active document.
 * BuildToolbar empties the Commands panel and refills it through three helpers that add plain,
 * toggle and flyout buttons, each click sending a command id to RunAsync. Toggle buttons for
 * editing tools are recorded in _toolToggles so that SyncToolToggles can check the one matching
 * the active document's tool. ApplyPaneLayout turns the pane widths in the settings into grid
 * column widths, and ApplyChromeVisibility collapses the rows and panes or restores them through
 * ApplyPaneLayout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Valnenia.Fenrinor.Viewer;
using Windows.Graphics;
using Windows.Media.Core;
using Windows.System;

namespace Valnenia.Fenrinor;

/// <summary>
/// The whole desktop shell: chrome, tabs, palette, intro and all actions.
/// Markup lives in MainWindow.xaml; the partial files beside this one hold the behaviour.
/// </summary>
public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// BuildToolbar keeps these so the sync methods can set their checked state; each stays null
    /// when the catalogue has no entry for its id.
    /// </summary>
    Microsoft.UI.Xaml.Controls.Primitives.ToggleButton? _nightToggle;
    Microsoft.UI.Xaml.Controls.Primitives.ToggleButton? _sideToggle;
    Microsoft.UI.Xaml.Controls.Primitives.ToggleButton? _commentsToggle;
    string? _pendingImagePath;
    CancellationTokenSource? _thumbLifetime;
    Microsoft.UI.Xaml.Controls.ListView? _thumbs;
    PdfViewport? _thumbView;
    readonly Dictionary<string, Func<Task>> _actions;
    bool _fullScreen;
    bool _restored;
    int _reporting;

    /// <summary>Rebuilds the top toolbar from the command catalogue.</summary>
    void BuildToolbar()
    {
        // Clearing the panel, the tool map and the held toggles together means a rebuild leaves no
        // references to removed buttons.
        Commands.Children.Clear();
        _toolToggles.Clear();
        _nightToggle = null;
        _sideToggle = null;
        _commentsToggle = null;
        AddIconCommand("open");
        AddIconCommand("save");
        AddIconCommand("print");
        AddSeparator();
        AddIconCommand("zoom-out");
        AddIconCommand("zoom-in");
        AddIconCommand("fit-width");
        AddIconCommand("fit-page");
        // Each flyout item pairs a command id, passed to RunAsync, with a string key for its
        // label.
        AddFlyoutButton("Layout", "\uE8A5", [("continuous", "Continuous"), ("single", "Single"), ("two", "TwoUp"), ("book", "Book")]);
        _nightToggle = AddToggleCommand("night");
        AddSeparator();
        var selectButton = AddToggleCommand("select");
        // Select starts checked, but SyncToolToggles at the end resets this to match the active
        // document's tool.
        if (selectButton is not null) selectButton.IsChecked = true;
        AddFlyoutButton("Annotate", "\uE7C7",
            [("highlight", "Highlight"), ("underline", "Underline"), ("strike", "Strike"),
             ("note", "Note"), ("freetext", "FreeText"), ("pen", "Pen"),
             ("sign-draw", "SignDraw"), ("sign-image", "SignImage"), ("place-image", "PlaceImage"),
             ("replace-text", "ReplaceText"), ("redact", "Redact")]);
        AddSeparator();
        AddIconCommand("find");
        AddIconCommand("palette");
        _sideToggle = AddToggleCommand("toggle-side");
        _commentsToggle = AddToggleCommand("toggle-comments");
        AddIconCommand("settings");
        // Both syncs run last, after every button they touch has been created.
        SyncPaneToggles();
        SyncToolToggles();
    }

    /// <summary>A hairline between groups of icons.</summary>
    void AddSeparator()
    {
        Commands.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 1,
            Margin = new Microsoft.UI.Xaml.Thickness(6, 8, 6, 8),
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["DividerStrokeColorDefaultBrush"],
        });
    }

    void AddIconCommand(string id)
    {
        var command = CommandCatalog.Get(id);
        // An id missing from the catalogue adds nothing, so the toolbar just omits that button.
        if (command is null) return;
        var button = new Microsoft.UI.Xaml.Controls.Button
        {
            Tag = id,
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["FenrinorIconButton"],
            Content = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = command.Glyph, FontSize = 16 },
        };
        button.Click += async (_, _) => await RunAsync(id);
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, Tip(command));
        Commands.Children.Add(button);
    }

    Microsoft.UI.Xaml.Controls.Primitives.ToggleButton? AddToggleCommand(string id)
    {
        var command = CommandCatalog.Get(id);
        if (command is null) return null;
        var button = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
        {
            Tag = id,
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["FenrinorToolButton"],
            Content = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = command.Glyph, FontSize = 16 },
        };
        // Tool toggles are resynced after the command runs because clicking flips the button by
        // itself; SyncToolToggles then leaves only the active tool's button checked, so a second
        // click on the current tool stays checked if its command keeps that tool. Pane and night
        // toggles are not resynced here.
        button.Click += async (_, _) =>
        {
            if (id is "toggle-side" or "toggle-comments" or "night") await RunAsync(id);
            else
            {
                await RunAsync(id);
                SyncToolToggles();
            }
        };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, Tip(command));
        Commands.Children.Add(button);
        // Only tool ids go into the map, so SyncToolToggles never touches the pane or night
        // toggles; a repeated id replaces the earlier entry instead of throwing.
        if (id is "select" or "strike" or "redact" or "highlight" or "underline" or "sign-draw" or "note" or "freetext" or "pen" or "sign-image" or "place-image" or "replace-text") _toolToggles[id] = button;
        return button;
    }

    /// <summary>A toolbar button that opens a flyout of further commands.</summary>
    void AddFlyoutButton(string titleKey, string glyph, (string Id, string TextKey)[] items)
    {
        var button = new Microsoft.UI.Xaml.Controls.Button
        {
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["FenrinorIconButton"],
            Content = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = glyph, FontSize = 16 },
        };
        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        foreach ((string id, string textKey) in items)
        {
            var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = Strings.Get(textKey), Tag = id };
            // The command may change the active tool, so the tool buttons are resynced once it
            // finishes.
            item.Click += async (_, _) => { await RunAsync(id); SyncToolToggles(); };
            flyout.Items.Add(item);
        }
        button.Flyout = flyout;
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, Strings.Get(titleKey));
        Commands.Children.Add(button);
    }

    /// <summary>The command name with its shortcut, shown in tooltips.</summary>
    static string Tip(AppCommand command)
    {
        var name = Strings.Get(command.TextKey);
        // With a gesture of Ctrl+O the tooltip reads "Name (Ctrl+O)"; with no gesture it is just
        // the localized name.
        return string.IsNullOrEmpty(command.Gesture) ? name : $"{name} ({command.Gesture})";
    }

    /// <summary>Highlights the tool button that matches the active document's tool.</summary>
    void SyncToolToggles()
    {
        // A missing active document, or a tool not listed here, maps to "select".
        var mode = Active?.Tool switch
        {
            ViewerTool.Highlight => "highlight",
            ViewerTool.Underline => "underline",
            ViewerTool.Strikeout => "strike",
            ViewerTool.Note => "note",
            ViewerTool.FreeText => "freetext",
            ViewerTool.Pen => "pen",
            ViewerTool.SignDraw => "sign-draw",
            ViewerTool.SignImage => "sign-image",
            ViewerTool.PlaceImage => "place-image",
            ViewerTool.ReplaceText => "replace-text",
            ViewerTool.Redact => "redact",
            _ => "select",
        };
        // Exactly the button whose id equals the mode is checked; if no registered button matches,
        // none is.
        foreach (var (id, button) in _toolToggles) button.IsChecked = id == mode;
        // With no active document, the night state falls back to the saved setting.
        if (_nightToggle is not null) _nightToggle.IsChecked = Active?.Night ?? _settings.Night;
    }

    /// <summary>Shows which panes are open on their own little toggle buttons.</summary>
    void SyncPaneToggles()
    {
        if (_sideToggle is not null) _sideToggle.IsChecked = _settings.SideOpen;
        if (_commentsToggle is not null) _commentsToggle.IsChecked = _settings.CommentsOpen;
        // Each side-view toggle is checked only when _side names its view, so an unknown value
        // leaves all four unchecked.
        ShowThumbs.IsChecked = _side == "thumbs";
        ShowOutline.IsChecked = _side == "outline";
        ShowFiles.IsChecked = _side == "files";
        ShowLayers.IsChecked = _side == "layers";
    }

    /// <summary>Opens, closes and resizes the two side panes and styles the toggle buttons.</summary>
    void ApplyPaneLayout()
    {
        // A closed pane gets width 0 and an open one is clamped; for example, a SideWidth of 600
        // becomes 480 and 100 becomes 180, while the comment pane tops out at 420.
        double side = _settings.SideOpen ? Math.Clamp(_settings.SideWidth, 180, 480) : 0;
        double comments = _settings.CommentsOpen ? Math.Clamp(_settings.CommentsWidth, 180, 420) : 0;
        SideColumn.Width = new Microsoft.UI.Xaml.GridLength(side);
        CommentColumn.Width = new Microsoft.UI.Xaml.GridLength(comments);
        // Visibility follows the computed width, and because an open pane is at least 180 wide it
        // is always shown.
        Side.Visibility = side > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        CommentPane.Visibility = comments > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        SyncPaneToggles();
    }

    /// <summary>Hides or shows the window chrome.</summary>
    void ApplyChromeVisibility(bool visible)
    {
        TitleChrome.Visibility = visible ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        ToolbarHost.Visibility = visible ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        StatusHost.Visibility = visible ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // Rows get zero height when hidden so they take no space; the toolbar row is Auto so it
        // fits its buttons.
        TitleRow.Height = visible ? new Microsoft.UI.Xaml.GridLength(40) : new Microsoft.UI.Xaml.GridLength(0);
        ToolbarRow.Height = visible ? Microsoft.UI.Xaml.GridLength.Auto : new Microsoft.UI.Xaml.GridLength(0);
        StatusRow.Height = visible ? new Microsoft.UI.Xaml.GridLength(28) : new Microsoft.UI.Xaml.GridLength(0);
        // Hiding zeroes the columns directly without changing the settings, so showing the chrome
        // again restores the saved layout through ApplyPaneLayout.
        if (!visible)
        {
            FindBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            SideColumn.Width = new Microsoft.UI.Xaml.GridLength(0);
            CommentColumn.Width = new Microsoft.UI.Xaml.GridLength(0);
            Side.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            CommentPane.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        else ApplyPaneLayout();
    }

    /// <summary>The recent documents under the Open button. Missing files are skipped.</summary>
    void FillRecentList()
    {
        RecentList.Children.Clear();
        // Missing files are dropped before Take(8), so up to eight existing files are listed even
        // when earlier entries are gone, in the order the settings hold them.
        var existing = _settings.Recent.Where(File.Exists).Take(8).ToList();
        // With nothing to list, even the header is left out.
        if (existing.Count == 0) return;
        RecentList.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = Strings.Get("Recent"), Opacity = 0.7,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 4),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
        });
        foreach (var path in existing)
        {
            var button = new Microsoft.UI.Xaml.Controls.Button
            {
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8),
                Tag = path,
                Content = new Microsoft.UI.Xaml.Controls.StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new Microsoft.UI.Xaml.Controls.TextBlock { Text = Path.GetFileName(path), TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap },
                        new Microsoft.UI.Xaml.Controls.TextBlock { Text = Path.GetDirectoryName(path) ?? "", Opacity = 0.55, FontSize = 12, TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap },
                    },
                },
            };
            // The path is read back from Tag at click time and opened through OpenPathAsync with
            // null as its second argument.
            button.Click += async (_, _) => { if (button.Tag as string is { } p) await OpenPathAsync(p, null); };
            RecentList.Children.Add(button);
        }
    }
}
