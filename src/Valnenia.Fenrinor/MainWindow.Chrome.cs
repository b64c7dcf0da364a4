using System.IO;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Valnenia.Fenrinor.Viewer;

namespace Valnenia.Fenrinor;

public sealed partial class MainWindow
{
    private static bool IsTextEntry(object focused) => focused is TextBox or PasswordBox or RichEditBox or NumberBox or AutoSuggestBox;

    private void RefreshStatus()
    {
        var view = Active;
        if (view?.Session == null) { Status.Text = Strings.Get("Ready"); DocumentTitle.Text = ""; Title = "FENRINOR"; _statusPage = -2; return; }
        var name = Path.GetFileName(view.Session.Path);
        var dirty = view.Session.IsDirty ? " •" : "";
        Title = $"FENRINOR — {name}{dirty}"; DocumentTitle.Text = $"{name}{dirty}";
        var found = view.SearchCount == 0 ? "" : $"   {view.SearchIndex}/{view.SearchCount}";
        Status.Text = $"{Strings.Get("Page")} {view.CurrentPage + 1}/{view.PageCount}    {view.ZoomPercent:0}%{found}";
        if (_statusPage != view.CurrentPage) { _statusPage = view.CurrentPage; HighlightThumb(view.CurrentPage); _ = RefreshCommentsAsync(); }
    }

    private void Remember(string path)
    {
        _settings.Recent.RemoveAll(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
        _settings.Recent.Insert(0, path);
        if (_settings.Recent.Count > 10) _settings.Recent.RemoveRange(10, _settings.Recent.Count - 10);
        RememberSession(); FillRecentList();
    }

    // Persists the open paths (for next launch) and the per-document view state.
    private void RememberSession()
    {
        _settings.Session = [.. Tabs.TabItems.OfType<TabViewItem>().Select(item => item.Tag).OfType<PdfViewport>()
            .Select(view => view.Session?.Path).Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>()];
        _settings.Night = Active?.Night ?? _settings.Night;
        if (Active != null) { _settings.Zoom = Active.ZoomPercent; _settings.ZoomMode = Active.ZoomMode.ToString(); _settings.Layout = Active.Mode.ToString(); }
        SettingsStore.Save(_settings);
    }

    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        args.Cancel = true;
        var tabs = Tabs.TabItems.OfType<TabViewItem>().ToList();
        foreach (var tab in tabs)
            if (tab.Tag is PdfViewport view && !await ConfirmSaveAsync(view)) return; // user cancelled: window stays open
        RememberSession();
        foreach (var tab in tabs)
        {
            if (tab.Tag is not PdfViewport view) continue;
            if (view.Session != null) await view.Session.DisposeAsync();
            view.Detach();
            Tabs.TabItems.Remove(tab);
        }
        AppWindow.Closing -= AppWindow_Closing;
        Close();
    }

    private async void RegisterPdf_Click(object sender, RoutedEventArgs e) => await RegisterPdfAsync();
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await CheckUpdatesAsync();

    private async void ReportIssueAsync(Exception ex)
    {
        try
        {
            if (Root.XamlRoot == null) return;
            Status.Text = Strings.Get("Unexpected");
            var dialog = new ContentDialog
            {
                Title = Strings.Get("CrashTitle"),
                Content = new TextBlock { Text = Strings.Get("CrashBody"), TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
                CloseButtonText = Strings.Get("Ok"),
                XamlRoot = Root.XamlRoot,
            };
            await dialog.ShowAsync();
        }
        catch (Exception) { /* the UI itself may be gone; never escape */ }
        finally { Interlocked.Exchange(ref _reporting, 0); }
    }

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    [System.Diagnostics.DebuggerNonUserCode]
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Microsoft.UI.Xaml.Application.LoadComponent(this, new System.Uri("ms-appx:///MainWindow.xaml"), Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    [System.Diagnostics.DebuggerNonUserCode]
    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 2:
                this.Root = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.Controls.Grid)this.Root).DragOver += this.Root_DragOver;
                ((global::Microsoft.UI.Xaml.Controls.Grid)this.Root).Drop += this.Root_Drop;
                break;
            case 3:
                this.TitleRow = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 4:
                this.ToolbarRow = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 5:
                this.FindRow = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 6:
                this.StatusRow = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 7:
                this.TitleChrome = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 8:
                this.ToolbarHost = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 9:
                this.FindBar = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 10:
                this.ContentChrome = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 11:
                this.StatusHost = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 12:
                this.Palette = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.Controls.Grid)this.Palette).Tapped += this.Palette_Dismiss;
                break;
            case 13:
                this.IntroOverlay = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 14:
                this.IntroPlayer = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MediaPlayerElement>(target);
                break;
            case 15:
                this.IntroSkip = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.IntroSkip).Click += this.IntroSkip_Click;
                break;
            case 16:
                this.PaletteQuery = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                this.PaletteQuery.TextChanged += this.Palette_Filter;
                ((global::Microsoft.UI.Xaml.Controls.TextBox)this.PaletteQuery).KeyDown += this.PaletteQuery_KeyDown;
                break;
            case 17:
                this.PaletteList = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.PaletteList).ItemClick += this.Palette_Run;
                break;
            case 18:
                this.Status = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 19:
                this.SideColumn = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 20:
                this.CommentColumn = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 21:
                this.Side = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 22:
                this.CommentPane = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 23:
                this.CommentTitle = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 24:
                this.Comments = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.ListViewBase)this.Comments).ItemClick += this.Comments_ItemClick;
                break;
            case 25:
                this.Tabs = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TabView>(target);
                this.Tabs.TabCloseRequested += this.Tabs_Close;
                this.Tabs.AddTabButtonClick += this.Tabs_Add;
                break;
            case 26:
                this.Empty = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 27:
                this.Hero = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
            case 28:
                this.Subtitle = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 29:
                this.OpenButton = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.OpenButton).Click += this.Open_Click;
                break;
            case 30:
                this.RecentList = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 31:
                this.SupportCoffee = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.HyperlinkButton)this.SupportCoffee).Click += this.Support_Click;
                break;
            case 32:
                this.SupportRevolut = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.HyperlinkButton)this.SupportRevolut).Click += this.Support_Click;
                break;
            case 33:
                this.SideHost = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                break;
            case 34:
                this.SideScroll = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 35:
                this.SideBody = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 36:
                this.ShowThumbs = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ShowThumbs).Click += this.Side_Click;
                break;
            case 37:
                this.ShowOutline = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ShowOutline).Click += this.Side_Click;
                break;
            case 38:
                this.ShowFiles = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ShowFiles).Click += this.Side_Click;
                break;
            case 39:
                this.ShowLayers = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.ShowLayers).Click += this.Side_Click;
                break;
            case 40:
                this.FindBox = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.TextBox)this.FindBox).KeyDown += this.FindBox_KeyDown;
                break;
            case 41:
                this.FindCount = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 42:
                this.FindPrev = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.FindPrev).Click += this.FindPrev_Click;
                break;
            case 43:
                this.FindNext = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.FindNext).Click += this.FindNext_Click;
                break;
            case 44:
                this.FindClose = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.FindClose).Click += this.FindClose_Click;
                break;
            case 45:
                this.Commands = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 46:
                this.TitleDrag = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 47:
                this.DocumentTitle = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 48:
                this.Mark = WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                break;
        }
        this._contentLoaded = true;
    }

    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2608")]
    [System.Diagnostics.DebuggerNonUserCode]
    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
        return returnValue;
    }
}
