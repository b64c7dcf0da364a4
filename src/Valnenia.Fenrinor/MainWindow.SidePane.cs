/*
 * Fills the window's side column for the active PDF view and handles two shell tasks: registering
 * the app for PDF files and opening dropped files. RefreshSideAsync either only moves the
 * thumbnail highlight or clears the thumbnail state and every SideHost child except SideScroll. It
 * then fills SideBody with outline, attachment or layer rows, or adds a ListView of page indices.
 * Every path ends with RefreshCommentsAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using Valnenia.Fenrinor.Pdf;
using Valnenia.Fenrinor.Viewer;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Valnenia.Fenrinor;

public sealed partial class MainWindow : Window
{
    /// <summary>Refresh the outline, attachments, layers or thumbnails pane —
    /// whichever is open — against the active document. Thumbnails of the same
    /// document only move the highlight; every other case rebuilds the side column.</summary>
    private async Task RefreshSideAsync()
    {
        PdfViewport? view = Active;
        // The fast path needs the thumbnails pane to be open and SameThumbs to accept the view;
        // any other case falls through to a full rebuild.
        if (_side == "thumbs" && view?.Session != null && SameThumbs(view))
        {
            HighlightThumb(view.CurrentPage);
            await RefreshCommentsAsync();
            return;
        }
        // Cancelling the old token lets work tied to the previous list stop. The -1 count and page
        // match no real page count or index.
        _thumbLifetime?.Cancel();
        _thumbLifetime = null;
        _thumbs = null;
        _thumbView = null;
        _thumbCount = -1;
        _thumbPage = -1;
        SideBody.Children.Clear();
        SideScroll.Visibility = Visibility.Visible;
        // The loop walks backwards so RemoveAt does not shift children it has not yet checked.
        // SideScroll is kept because the non-thumbnail panes reuse it.
        for (int i = SideHost.Children.Count - 1; i >= 0; i--)
            if (!ReferenceEquals(SideHost.Children[i], SideScroll))
                SideHost.Children.RemoveAt(i);
        // Without a session, the pane stays empty and only the comments are refreshed.
        if (view?.Session != null)
        {
            if (_side == "outline")
            {
                IReadOnlyList<OutlineNode> roots = await view.Session.GetOutlineAsync();
                if (roots.Count == 0) SideBody.Children.Add(new TextBlock() { Text = Strings.Get("EmptyPane"), Opacity = 0.7 });
                else foreach (OutlineNode node in roots) AddOutline(node, 0);
            }
            else if (_side == "files")
            {
                IReadOnlyList<PdfAttachment> files = await view.Session.GetAttachmentsAsync();
                if (files.Count == 0) SideBody.Children.Add(new TextBlock() { Text = Strings.Get("EmptyPane"), Opacity = 0.7 });
                else foreach (PdfAttachment file in files)
                {
                    Button row = new() { Content = file.Name, HorizontalAlignment = HorizontalAlignment.Stretch };
                    // Each foreach iteration gets a fresh variable, so each button saves its own
                    // attachment.
                    row.Click += (_, _) => SaveAttachmentAs(file);
                    SideBody.Children.Add(row);
                }
            }
            else if (_side == "layers")
            {
                IReadOnlyList<PdfLayer> layers = await view.Session.GetLayersAsync();
                if (layers.Count == 0) SideBody.Children.Add(new TextBlock() { Text = Strings.Get("EmptyPane"), Opacity = 0.7 });
                else foreach (PdfLayer layer in layers)
                {
                    // IsChecked is set before the handlers are attached, so the initial state
                    // never calls ToggleLayer.
                    CheckBox toggle = new() { Content = layer.Name, IsChecked = layer.Visible };
                    toggle.Checked += (_, _) => ToggleLayer(layer, true);
                    toggle.Unchecked += (_, _) => ToggleLayer(layer, false);
                    SideBody.Children.Add(toggle);
                }
            }
            else
            {
                // Thumbnails live in a dedicated ListView beside the side scroller.
                SideScroll.Visibility = Visibility.Collapsed;
                _thumbLifetime = new CancellationTokenSource();
                ListView list = new()
                {
                    SelectionMode = ListViewSelectionMode.None,
                    IsItemClickEnabled = true,
                    ItemsSource = Enumerable.Range(0, view.PageCount).ToList(),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };
                list.ItemClick += (_, e) => { if (e.ClickedItem is int page) GoTo(page); };
                list.ContainerContentChanging += Thumb_ContainerContentChanging;
                SideHost.Children.Add(list);
                _thumbs = list; _thumbView = view; _thumbCount = view.PageCount;
                // CurrentPage is copied now because the queued callback runs later. The
                // null-conditional on _thumbs covers a rebuild that clears it before the callback
                // runs.
                int visible = view.CurrentPage;
                DispatcherQueue.TryEnqueue(() =>
                {
                    _thumbs?.ScrollIntoView(visible);
                    HighlightThumb(visible);
                });
            }
        }
        await RefreshCommentsAsync();
    }

    /// <summary>Register FENRINOR for the current user as a handler for PDF files, then
    /// open the Default apps settings page so the user can pick it.</summary>
    private async Task SetDefaultAppAsync()
    {
        // If registration reports failure, the method stops and the status text stays unchanged.
        if (!RegistrySet.Apply()) return;
        Status.Text = Strings.Get("Registered");
        try
        {
            // The page is first tried with the registeredAppUser query. If that launch returns
            // false or throws, the plain default apps page is opened, and a second failure is
            // ignored.
            if (!await Launcher.LaunchUriAsync(new Uri("ms-settings:defaultapps?registeredAppUser=FENRINOR")))
                await Launcher.LaunchUriAsync(new Uri("ms-settings:defaultapps"));
        }
        catch
        {
            try { await Launcher.LaunchUriAsync(new Uri("ms-settings:defaultapps")); }
            catch { }
        }
    }

    /// <summary>Open every PDF file dropped onto the window.</summary>
    private async void Root_Drop(object sender, DragEventArgs e)
    {
        try
        {
            // Drops that carry no storage items return silently.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
            foreach (StorageFile file in items.OfType<StorageFile>())
            {
                // The extension match ignores case, so ".PDF" is accepted. Folders were already
                // skipped by OfType.
                if (!file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
                // Files open one after another, and an exception stops the remaining ones.
                await OpenPathAsync(file.Path, null);
            }
        }
        catch (Exception ex)
        {
            // The handler is async void, so failures are caught and shown here instead of
            // escaping.
            await ShowFailureAsync(ex);
        }
    }
}
