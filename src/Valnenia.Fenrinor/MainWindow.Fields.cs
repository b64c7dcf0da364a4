// What WinUI's XAML compiler would also write for MainWindow.xaml (MainWindow.Chrome.cs holds
// InitializeComponent and Connect): the connector interface, the loaded flag and one field for each
// element that Connect assigns.
namespace Valnenia.Fenrinor;

public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private bool _contentLoaded;
    /// <summary>
    /// Every field below is declared without an initializer, so each is null until Connect assigns
    /// it. Code that runs before InitializeComponent has finished must not touch them.
    /// </summary>
    private global::Microsoft.UI.Xaml.Controls.Grid Root;
    /// <summary>
    /// The four rows are kept as RowDefinition objects rather than as elements. Code can change a
    /// row's Height to collapse or restore that band of the window without removing its content.
    /// </summary>
    private global::Microsoft.UI.Xaml.Controls.RowDefinition TitleRow;
    private global::Microsoft.UI.Xaml.Controls.RowDefinition ToolbarRow;
    private global::Microsoft.UI.Xaml.Controls.RowDefinition FindRow;
    private global::Microsoft.UI.Xaml.Controls.RowDefinition StatusRow;
    private global::Microsoft.UI.Xaml.Controls.Grid TitleChrome;
    private global::Microsoft.UI.Xaml.Controls.Border ToolbarHost;
    private global::Microsoft.UI.Xaml.Controls.Border FindBar;
    private global::Microsoft.UI.Xaml.Controls.Grid ContentChrome;
    private global::Microsoft.UI.Xaml.Controls.Border StatusHost;
    private global::Microsoft.UI.Xaml.Controls.Grid Palette;
    private global::Microsoft.UI.Xaml.Controls.Grid IntroOverlay;
    private global::Microsoft.UI.Xaml.Controls.MediaPlayerElement IntroPlayer;
    private global::Microsoft.UI.Xaml.Controls.Button IntroSkip;
    private global::Microsoft.UI.Xaml.Controls.TextBox PaletteQuery;
    private global::Microsoft.UI.Xaml.Controls.ListView PaletteList;
    private global::Microsoft.UI.Xaml.Controls.TextBlock Status;
    /// <summary>
    /// Likewise for the two columns: a ColumnDefinition's Width, not the pane itself, sets how much
    /// room its pane gets.
    /// </summary>
    private global::Microsoft.UI.Xaml.Controls.ColumnDefinition SideColumn;
    private global::Microsoft.UI.Xaml.Controls.ColumnDefinition CommentColumn;
    private global::Microsoft.UI.Xaml.Controls.Grid Side;
    private global::Microsoft.UI.Xaml.Controls.Grid CommentPane;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CommentTitle;
    private global::Microsoft.UI.Xaml.Controls.ListView Comments;
    private global::Microsoft.UI.Xaml.Controls.TabView Tabs;
    private global::Microsoft.UI.Xaml.Controls.StackPanel Empty;
    private global::Microsoft.UI.Xaml.Controls.Image Hero;
    private global::Microsoft.UI.Xaml.Controls.TextBlock Subtitle;
    private global::Microsoft.UI.Xaml.Controls.Button OpenButton;
    private global::Microsoft.UI.Xaml.Controls.StackPanel RecentList;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton SupportCoffee;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton SupportRevolut;
    private global::Microsoft.UI.Xaml.Controls.Grid SideHost;
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer SideScroll;
    private global::Microsoft.UI.Xaml.Controls.StackPanel SideBody;
    /// <summary>
    /// ToggleButton is the target type of App's FenrinorToolButton style, so these four can share
    /// that style by resource key.
    /// </summary>
    private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton ShowThumbs;
    private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton ShowOutline;
    private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton ShowFiles;
    private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton ShowLayers;
    private global::Microsoft.UI.Xaml.Controls.TextBox FindBox;
    private global::Microsoft.UI.Xaml.Controls.TextBlock FindCount;
    private global::Microsoft.UI.Xaml.Controls.Button FindPrev;
    private global::Microsoft.UI.Xaml.Controls.Button FindNext;
    private global::Microsoft.UI.Xaml.Controls.Button FindClose;
    private global::Microsoft.UI.Xaml.Controls.StackPanel Commands;
    private global::Microsoft.UI.Xaml.Controls.StackPanel TitleDrag;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DocumentTitle;
    private global::Microsoft.UI.Xaml.Controls.Image Mark;
}
