/*
 * Opens PDF files into tabs and routes window commands to the document in the active tab. Opening
 * a file loops through password prompts until the file opens or the user cancels. Each opened file
 * gets its own viewport, and the viewport's events are wired to prompts, permission checks and
 * comment-pane refreshes. Commands for zoom, layout, paging, saving, printing, page edits,
 * annotation tools, OCR and signatures act on the active viewport's session. Page-changing edits
 * re-attach the session and invalidate the thumbnail cache. Image tools save a picked path in
 * _pendingImagePath, and HandleRectAsync consumes it when the user finishes drawing a rectangle.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Valnenia.Fenrinor.Pdf;
using Valnenia.Fenrinor.Viewer;

namespace Valnenia.Fenrinor;

public sealed partial class MainWindow
{
    /// <summary>
    /// A missing file returns silently without any status message, so callers get no feedback for a
    /// stale recent-file entry.
    /// </summary>
    private async Task OpenPathAsync(string path, string? password = null)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var opened = await Pdf.DocumentSession.OpenAsync(path, password);
        // A password request prompts the user and calls this method again with the typed password,
        // so a wrong password prompts again. Cancelling (null) ends the chain with no tab opened.
        if (opened is Pdf.OpenResult.NeedsPassword needs)
        {
            string? typed = await AskPasswordAsync(needs.Rejected);
            if (typed is not null)
            {
                await OpenPathAsync(path, typed);
            }

            return;
        }

        if (opened is Pdf.OpenResult.Broken broken)
        {
            // The error value's name is used as the string resource key, so each error member
            // needs a matching entry in Strings.
            Status.Text = Strings.Get(broken.Error.ToString());
            return;
        }

        // The cast relies on NeedsPassword and Broken having returned above; any other result type
        // would throw InvalidCastException here.
        var session = ((Pdf.OpenResult.Ready)opened).Session;
        // One viewport per document keeps scroll, zoom and selection with their own file. A shared
        // viewport would either lose the position on every switch or leak metadata between files.
        var view = new Viewer.PdfViewport { CacheBudget = Math.Max(64, _settings.CacheMb) * 1024L * 1024L };
        // ViewChanged gets two handlers. This one keeps the status bar and tool toggles in step,
        // and a second one below refreshes comments while a markup tool is active.
        view.ViewChanged += (_, _) => { RefreshStatus(); SyncToolToggles(); };
        // The discard starts the link launch without awaiting it, so the event handler returns at
        // once.
        view.LinkActivated += (_, target) => _ = LaunchUriAsync(target);
        // Form-field edits need annotate permission. A cancelled prompt (null) leaves the field
        // alone, but an empty string is written as the new value.
        view.FieldEditRequested += async (_, field) =>
        {
            if (!RequireAnnotate(view) || view.Session is null)
            {
                return;
            }

            string? typed = await AskAsync(field.Name, field.Value);
            if (typed is null)
            {
                return;
            }

            // The field is written on the viewport's current page, and the page is re-rendered so
            // the new value shows before the status refresh.
            await view.Session.SetFieldTextAsync(view.CurrentPage, field.Index, typed);
            await view.RefreshAsync();
            RefreshStatus();
        };
        // The active tool decides between a sticky note and free text. Blank or whitespace-only
        // input is dropped, unlike field edits.
        view.TextRequested += async (_, point) =>
        {
            if (!RequireAnnotate(view))
            {
                return;
            }

            var text = view.Tool == ViewerTool.Note ? Strings.Get("Note") : Strings.Get("FreeText");
            string? typed = await AskAsync(text, "");
            if (string.IsNullOrWhiteSpace(typed))
            {
                return;
            }

            if (view.Tool == ViewerTool.Note)
            {
                await view.AddNoteAsync(point.X, point.Y, typed);
            }
            else
            {
                await view.AddFreeTextAsync(point.X, point.Y, typed);
            }

            // The comments pane is opened first so the new annotation appears in the list that is
            // refreshed next.
            EnsureCommentsOpen();
            await RefreshCommentsAsync();
            RefreshStatus();
        };
        // The rectangle work runs inside try/catch so that failures from session edits in this
        // async handler are shown to the user and don't escape the event.
        view.RectRequested += async (_, request) =>
        {
            try
            {
                await HandleRectAsync(view, request);
            }
            catch (Exception failure)
            {
                await ShowFailureAsync(failure);
            }
        };
        view.ContextMenuRequested += (_, point) => ShowPageContextMenu(view, point);
        // While a markup or ink tool is active, every view change re-opens and refreshes the
        // comments list. This way, annotations the viewport creates itself show up without a
        // separate event.
        view.ViewChanged += async (_, _) =>
        {
            if (view.Tool is ViewerTool.Highlight or ViewerTool.Underline or ViewerTool.Strikeout
                          or ViewerTool.Pen or ViewerTool.SignDraw)
            {
                EnsureCommentsOpen();
                await RefreshCommentsAsync();
            }
        };

        // The viewport gets its session, saved layout and zoom, and night mode before its tab is
        // created and selected.
        await view.AttachAsync(session);
        await ApplyViewPrefsAsync(view);
        if (_settings.Night)
        {
            await view.SetNightAsync(true);
        }

        // The header shows only the file name, so files with the same name in different folders
        // get identical tab headers.
        var item = new TabViewItem { Header = System.IO.Path.GetFileName(path), Content = view, Tag = view };
        Tabs.TabItems.Add(item);
        Tabs.SelectedItem = item;
        Empty.Visibility = Visibility.Collapsed;
        // Only files that opened successfully are added to the recent list.
        Remember(path);
        await RefreshSideAsync();
        RefreshStatus();
        SyncToolToggles();
    }

    private async Task ApplyViewPrefsAsync(Viewer.PdfViewport view)
    {
        // An empty or unrecognised stored layout falls back to Continuous.
        var mode = Enum.TryParse(_settings.Layout, out PageViewMode m) ? m : PageViewMode.Continuous;
        await view.SetModeAsync(mode);
        // A stored named zoom mode such as a fit mode wins. Percent, or a value that can't be
        // parsed, falls back to the stored zoom percentage.
        if (Enum.TryParse(_settings.ZoomMode, out ZoomKind kind) && kind != ZoomKind.Percent)
        {
            await view.SetZoomModeAsync(kind);
        }
        else
        {
            await view.SetZoomAsync(_settings.Zoom);
        }
    }

    private async Task PersistLayoutAsync(PageViewMode mode)
    {
        // With no open tab the layout is neither applied nor saved.
        if (Active is null)
        {
            return;
        }

        await Active.SetModeAsync(mode);
        _settings.Layout = mode.ToString();
        SettingsStore.Save(_settings);
    }

    /// <summary>
    /// The zoom action runs first. Both the resulting percentage and the mode are then stored, so a
    /// fit mode is restored as a mode on the next open rather than as a fixed percentage.
    /// </summary>
    private async Task PersistZoomAsync(Func<Task> action)
    {
        await action();
        if (Active is null)
        {
            return;
        }

        _settings.Zoom = Active.ZoomPercent;
        _settings.ZoomMode = Active.ZoomMode.ToString();
        SettingsStore.Save(_settings);
    }

    private Task ModeZoomAsync(ZoomKind kind) => PersistZoomAsync(() => Active?.SetZoomModeAsync(kind) ?? Task.CompletedTask);

    private Task ZoomAsync(double factor) => PersistZoomAsync(() => Active?.ZoomByAsync(factor) ?? Task.CompletedTask);

    private async Task NavigatePageAsync(int delta)
    {
        if (Active is null)
        {
            return;
        }

        // int.MinValue and int.MaxValue act as jumps to the first and last page; any other delta
        // is relative, for example current page 4 with delta -1 gives 3. No clamping happens here,
        // so page 0 with delta -1 passes -1 to GoToAsync.
        int page = delta == int.MinValue ? 0 : delta == int.MaxValue ? Active.PageCount - 1 : Active.CurrentPage + delta;
        await Active.GoToAsync(page);
    }

    private async Task SaveAsync(bool saveAs)
    {
        var view = Active;
        if (view?.Session is null)
        {
            return;
        }

        // A plain save targets the session's own path. Save As replaces it with the picked file,
        // and a cancelled picker aborts.
        string? target = view.Session.Path;
        if (saveAs)
        {
            target = await PickSaveAsync(".pdf");
            if (target is null)
            {
                return;
            }
        }

        // The second argument is true only for a plain save back to the same path. Save As passes
        // false even if the user picks the current file.
        await view.Session.SaveAsync(target!, !saveAs && target == view.Session.Path);
        Status.Text = Strings.Get("Saved");
        Remember(view.Session.Path);
        RefreshStatus();
    }

    private void EnsureCommentsOpen()
    {
        // The pane is toggled only when the setting says it is closed, so repeated calls don't
        // close it again.
        if (!_settings.CommentsOpen)
        {
            ToggleCommentsPane(true);
        }
    }

    private async Task CopyAsync()
    {
        var view = Active;
        if (view?.Session is null)
        {
            return;
        }

        // Copying honours the document's copy permission and reports a refusal in the status bar.
        if (!view.Session.CanCopy)
        {
            Status.Text = Strings.Get("NoCopy");
            return;
        }

        await view.CopySelectionAsync();
    }

    private async Task ToggleNightAsync()
    {
        if (Active is null)
        {
            return;
        }

        // Night mode flips from the viewport's current state, and the setting copies the result,
        // so new tabs open in the last chosen mode.
        await Active.SetNightAsync(!Active.Night);
        _settings.Night = Active.Night;
        SettingsStore.Save(_settings);
        SyncToolToggles();
    }

    /// <summary>
    /// The tool is set synchronously and a completed task is returned, so this fits the async
    /// command signature. With no tab, only the status and toggles update.
    /// </summary>
    private Task SetToolAsync(ViewerTool tool)
    {
        if (Active is not null)
        {
            Active.Tool = tool;
        }

        Status.Text = Strings.Get(ToolKey(tool));
        SyncToolToggles();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Annotation tools are selected only when the active session allows annotating; otherwise
    /// RequireAnnotate has already written the refusal.
    /// </summary>
    private Task SetAnnotateToolAsync(ViewerTool tool)
    {
        if (Active is null)
        {
            return Task.CompletedTask;
        }

        if (!RequireAnnotate(Active))
        {
            return Task.CompletedTask;
        }

        return SetToolAsync(tool);
    }

    /// <summary>
    /// Page-modifying tools are gated on modify permission the same way.
    /// </summary>
    private Task SetModifyToolAsync(ViewerTool tool)
    {
        if (Active is null)
        {
            return Task.CompletedTask;
        }

        if (!RequireModify(Active))
        {
            return Task.CompletedTask;
        }

        return SetToolAsync(tool);
    }

    /// <summary>
    /// Maps tools to string resource keys. Strikeout uses "Strike", and any tool not listed,
    /// including Select, falls back to "Select".
    /// </summary>
    private static string ToolKey(ViewerTool tool) => tool switch
    {
        ViewerTool.Highlight => "Highlight",
        ViewerTool.Underline => "Underline",
        ViewerTool.Strikeout => "Strike",
        ViewerTool.Note => "Note",
        ViewerTool.FreeText => "FreeText",
        ViewerTool.Pen => "Pen",
        ViewerTool.SignDraw => "SignDraw",
        ViewerTool.SignImage => "SignImage",
        ViewerTool.PlaceImage => "PlaceImage",
        ViewerTool.ReplaceText => "ReplaceText",
        ViewerTool.Redact => "Redact",
        _ => "Select",
    };

    private bool RequireAnnotate(Viewer.PdfViewport view)
    {
        // The null-conditional makes a viewport without a session count as not permitted.
        if (view.Session?.CanAnnotate == true)
        {
            return true;
        }

        Status.Text = Strings.Get("NoAnnotate");
        return false;
    }

    private bool RequireModify(Viewer.PdfViewport view)
    {
        if (view.Session?.CanModify == true)
        {
            return true;
        }

        Status.Text = Strings.Get("NoModify");
        return false;
    }

    /// <summary>
    /// The existing query is selected so that typing replaces it.
    /// </summary>
    private Task FocusSearchAsync()
    {
        FindBar.Visibility = Visibility.Visible;
        FindBox.Focus(FocusState.Programmatic);
        FindBox.SelectAll();
        return Task.CompletedTask;
    }

    /// <summary>The in-page right-click menu.</summary>
    private void ShowPageContextMenu(Viewer.PdfViewport view, Point point)
    {
        // The menu items run the same named commands as the rest of the window through RunAsync.
        // The menu opens at the click point relative to the viewport.
        var menu = new MenuFlyout();
        var copy = new MenuFlyoutItem { Text = Strings.Get("Copy") };
        copy.Click += async (_, _) => await RunAsync("copy");
        var note = new MenuFlyoutItem { Text = Strings.Get("Note") };
        note.Click += async (_, _) => await RunAsync("note");
        var fit = new MenuFlyoutItem { Text = Strings.Get("FitWidth") };
        fit.Click += async (_, _) => await RunAsync("fit-width");
        menu.Items.Add(copy);
        menu.Items.Add(note);
        menu.Items.Add(fit);
        menu.ShowAt(view, point);
    }

    private async Task PrintAsync()
    {
        var view = Active;
        if (view?.Session is null)
        {
            return;
        }

        if (!view.Session.CanPrint)
        {
            Status.Text = Strings.Get("NoPrint");
            return;
        }

        // Both range boxes are bounded to 1..PageCount and default to the whole document.
        var from = new NumberBox { Value = 1, Minimum = 1, Maximum = view.PageCount };
        var to = new NumberBox { Value = view.PageCount, Minimum = 1, Maximum = view.PageCount };
        var odd = new CheckBox { Content = Strings.Get("OddPages"), IsChecked = true };
        var even = new CheckBox { Content = Strings.Get("EvenPages"), IsChecked = true };
        var fit = new CheckBox { Content = Strings.Get("FitPage"), IsChecked = true };
        var notes = new CheckBox { Content = Strings.Get("Comments"), IsChecked = true };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(from);
        panel.Children.Add(to);
        panel.Children.Add(odd);
        panel.Children.Add(even);
        panel.Children.Add(fit);
        panel.Children.Add(notes);
        // Any dialog result other than the primary button cancels printing.
        if (await ConfirmAsync(Strings.Get("Print"), panel) != ContentDialogResult.Primary)
        {
            return;
        }

        // NumberBox values are doubles, so the casts truncate any fractional input.
        var choice = new PrintChoice((int)from.Value, (int)to.Value,
            odd.IsChecked == true, even.IsChecked == true, fit.IsChecked == true, notes.IsChecked == true);
        // The page list is 1-based. An empty list, for example from unchecking both odd and even,
        // stops with a status message.
        var pages = PdfPrint.PageNumbers(choice);
        if (pages.Count == 0)
        {
            Status.Text = Strings.Get("NoPages");
            return;
        }

        // Re-render at sheet detail rather than reusing the viewing tiles.
        var session = view.Session!;
        // The window handle and dispatcher queue are captured on the UI thread before Task.Run,
        // because the background print loop can't touch UI objects. Progress is posted back
        // through TryEnqueue.
        var owner = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var queue = DispatcherQueue;
        // PDF units are points of 1/72 inch, so dividing the print DPI by 72 gives the render
        // scale; a Dpi of 144, for instance, would give 2.0.
        const double printZoom = PdfPrint.Dpi / 72.0;
        await Task.Run(() => PdfPrint.Run(
            Path.GetFileName(session.Path), pages,
            page =>
            {
                // Print pages are 1-based and render calls take 0-based indexes. Because the
                // callback is synchronous and already on a pool thread, the async renders are
                // blocked on with GetResult.
                var index = page - 1;
                return choice.Annotations
                    ? session.RenderPageAsync(index, 0, printZoom, false).GetAwaiter().GetResult()
                    : session.RenderTileAsync(new TileRequest(index, 0, printZoom, 0, 0, 20000, false, 0L, false, true)).GetAwaiter().GetResult();
            },
            choice.FitPage, owner,
            (current, total) => queue.TryEnqueue(() => Status.Text = $"{Strings.Get("Print")} {current}/{total}")));
    }

    private async Task DeletePageAsync()
    {
        var view = Active;
        if (view?.Session is null || !RequireModify(view))
        {
            return;
        }

        // After the structural edit, the session is re-attached so the viewport reloads its page
        // list. The thumbnails are invalidated so RefreshSideAsync rebuilds them.
        await view.Session.DeletePageAsync(view.CurrentPage);
        await view.AttachAsync(view.Session);
        InvalidateThumbs();
        await RefreshSideAsync();
    }

    private async Task RotatePageAsync()
    {
        var view = Active;
        if (view?.Session is null || !RequireModify(view))
        {
            return;
        }

        await view.Session.RotatePageAsync(view.CurrentPage, 1);
        await view.AttachAsync(view.Session);
        InvalidateThumbs();
        await RefreshSideAsync();
    }

    private async Task MovePageAsync(int delta)
    {
        var view = Active;
        if (view?.Session is null || !RequireModify(view))
        {
            return;
        }

        int from = view.CurrentPage;
        int to = from + delta;
        // Moves that would leave the document are ignored; for example page 0 with delta -1 gives
        // -1 and returns.
        if (to < 0 || to >= view.PageCount)
        {
            return;
        }

        await view.Session.MovePageAsync(from, to);
        await view.AttachAsync(view.Session);
        // After the re-attach, the view jumps to the moved page's new position so it stays on
        // screen.
        await view.GoToAsync(to);
        InvalidateThumbs();
        await RefreshSideAsync();
    }

    private async Task ExtractAsync()
    {
        var view = Active;
        if (view?.Session is null)
        {
            return;
        }

        string? dest = await PickSaveAsync(".pdf");
        if (dest is null)
        {
            return;
        }

        // Only the current page is extracted, and the status bar shows the destination path.
        await view.Session.ExtractPagesAsync([view.CurrentPage], dest);
        Status.Text = dest;
    }

    private async Task InsertImageAsync()
    {
        var view = Active;
        if (view?.Session is null || !RequireModify(view))
        {
            return;
        }

        string? path = await PickImageAsync();
        if (path is null)
        {
            return;
        }

        await view.Session.InsertImageAsync(path);
        await view.AttachAsync(view.Session);
    }

    private async Task BeginSignImageAsync()
    {
        var view = Active;
        if (view is null || !RequireAnnotate(view))
        {
            return;
        }

        string? path = await PickImageAsync();
        if (path is null)
        {
            return;
        }

        // The picked path waits in _pendingImagePath until the user draws a rectangle. The sign
        // and place tools share this field.
        _pendingImagePath = path;
        await SetToolAsync(ViewerTool.SignImage);
    }

    private async Task BeginPlaceImageAsync()
    {
        var view = Active;
        if (view is null || !RequireModify(view))
        {
            return;
        }

        string? path = await PickImageAsync();
        if (path is null)
        {
            return;
        }

        _pendingImagePath = path;
        await SetToolAsync(ViewerTool.PlaceImage);
    }

    /// <summary>Handles a finished rectangle gesture from the viewport — signature placement, image placement, in-place replacement, or redaction.</summary>
    private async Task HandleRectAsync(PdfViewport view, PageRectRequest request)
    {
        if (view.Session is null)
        {
            return;
        }

        if (view.Tool == ViewerTool.SignImage)
        {
            // Permission is checked again when the gesture finishes, and a rectangle drawn without
            // a pending image does nothing.
            if (!RequireAnnotate(view) || string.IsNullOrWhiteSpace(_pendingImagePath))
            {
                return;
            }

            await view.Session.AddSignatureAppearanceAsync(request.PageIndex, request.Rect, null, _pendingImagePath);
            // The pending path is cleared after use so the next rectangle can't reuse the image,
            // and the tool returns to Select.
            _pendingImagePath = null;
            await view.AttachAsync(view.Session);
            await RefreshCommentsAsync();
            await SetToolAsync(ViewerTool.Select);
        }
        else if (view.Tool == ViewerTool.PlaceImage)
        {
            if (!RequireModify(view) || string.IsNullOrWhiteSpace(_pendingImagePath))
            {
                return;
            }

            await view.Session.PlaceImageOnPageAsync(request.PageIndex, _pendingImagePath, request.Rect);
            _pendingImagePath = null;
            await view.AttachAsync(view.Session);
            await SetToolAsync(ViewerTool.Select);
        }
        else if (view.Tool == ViewerTool.ReplaceText)
        {
            if (!RequireModify(view))
            {
                return;
            }

            // Cancelling the prompt aborts, but an empty string is passed on as the replacement
            // text.
            string? text = await AskAsync(Strings.Get("ReplaceText"), "");
            if (text is null)
            {
                return;
            }

            await view.Session.ReplaceTextInRectAsync(request.PageIndex, request.Rect, text);
            await view.AttachAsync(view.Session);
            await SetToolAsync(ViewerTool.Select);
        }
        else if (view.Tool == ViewerTool.Redact)
        {
            if (!RequireModify(view))
            {
                return;
            }

            // Redaction needs explicit confirmation; closing the dialog any other way leaves the
            // page untouched.
            var confirm = await ConfirmAsync(Strings.Get("Redact"), new TextBlock { Text = Strings.Get("RedactConfirm"), TextWrapping = TextWrapping.Wrap });
            if (confirm != ContentDialogResult.Primary)
            {
                return;
            }

            await view.Session.RedactRectsAsync(request.PageIndex, [request.Rect]);
            await view.AttachAsync(view.Session);
            await SetToolAsync(ViewerTool.Select);
        }
    }

    private async Task ExportPngAsync()
    {
        var view = Active;
        if (view?.Session is null)
        {
            return;
        }

        string? dest = await PickSaveAsync(".png");
        if (dest is null)
        {
            return;
        }

        await view.Session.ExportPngAsync(view.CurrentPage, dest, 144);
        Status.Text = dest;
    }

    private async Task OcrAsync()
    {
        var view = Active;
        if (view?.Session is null || !RequireModify(view))
        {
            return;
        }

        // OCR uses English only when the UI language is en-US, otherwise Czech. The result is
        // negative when OCR is unavailable, 0 when nothing was found, and positive when text was
        // added. The view reloads only in the positive case.
        int added = await view.Session.ApplyOcrAsync(view.CurrentPage, Strings.Language == "en-US" ? "en-US" : "cs-CZ");
        Status.Text = added < 0 ? Strings.Get("OcrUnavailable") : added == 0 ? Strings.Get("OcrEmpty") : Strings.Get("Ocr");
        if (added > 0)
        {
            await view.AttachAsync(view.Session);
        }
    }

    private async Task SignaturesAsync()
    {
        var view = Active;
        if (view?.Session is null)
        {
            return;
        }

        var list = await view.Session.GetSignaturesAsync();
        // With no signatures a dash is shown; otherwise each signature takes one line with status,
        // detail, reason and time.
        string text = list.Count == 0 ? "—" : string.Join("\n", list.Select(item => $"{item.Status}: {item.Detail} {item.Reason} {item.Time}"));
        await ConfirmAsync(Strings.Get("Signatures"), new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
    }

    private bool SameThumbs(Viewer.PdfViewport view)
    {
        // The cached thumbnail list is reused only for the same viewport, the same page count and
        // while it is still hosted in the side panel. InvalidateThumbs clears _thumbView, which
        // makes this check fail and forces a rebuild.
        return _thumbs is not null && _thumbView == view && _thumbCount == view.PageCount && SideHost.Children.Contains(_thumbs);
    }

    private void InvalidateThumbs() => _thumbView = null;

    private void HighlightThumb(int page)
    {
        // Highlighting applies only while the thumbnails pane is shown and the page index is
        // within the list.
        if (_thumbs is null || _side != "thumbs" || page < 0 || page >= _thumbs.Items.Count)
        {
            return;
        }

        // The old highlight is cleared only when the page changes, and the new page is always
        // painted and scrolled into view.
        if (_thumbPage != page)
        {
            PaintThumb(_thumbPage, false);
        }

        PaintThumb(page, true);
        _thumbPage = page;
        _thumbs.ScrollIntoView(_thumbs.Items[page]);
    }
}
