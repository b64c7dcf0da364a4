/*
 * Shows a PDF document session inside a scrolling Win2D virtual canvas, drawing each page from
 * cached 1024-pixel bitmap tiles and turning pointer input into selection, markup, ink, rectangle
 * and link actions. RelayoutAsync asks the session for page geometries, has PageLayout compute the
 * zoom and page boxes, and sizes the canvas so the ScrollViewer's extent matches them. When the
 * canvas reports invalidated regions, DrawRegion draws the tiles it has and asks for the rest;
 * rendered tiles arrive on the dispatcher, go into the cache, and trigger another redraw. A
 * generation counter, a layout serial and a per-session cancellation source together keep late
 * results from an older layout, render setting or session from being shown.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Valnenia.Fenrinor.Pdf;
using Windows.Foundation;
using Windows.System;

namespace Valnenia.Fenrinor.Viewer;

public sealed class PdfViewport : UserControl
{
    private readonly ScrollViewer _scroll = new();
    private readonly CanvasVirtualControl _canvas = new();
    /// <summary>
    /// Rendered tile bitmaps keyed by page, rotation, scale bucket, column, row and night flag; the
    /// constructor gives it a callback that disposes a bitmap it lets go.
    /// </summary>
    private readonly TileCache<CanvasBitmap> _cache;
    /// <summary>
    /// Tile keys that have a render in flight, so one key is never requested twice at once.
    /// </summary>
    private readonly HashSet<TileKey> _pending = new();
    /// <summary>
    /// Ink stroke points in PDF page units, collected during a Pen or SignDraw drag.
    /// </summary>
    private readonly List<PdfPoint> _ink = new();
    private DocumentSession? _session;
    private IReadOnlyList<PageGeometry> _pages = [];
    private IReadOnlyList<PageBox> _boxes = [];
    private IReadOnlyList<SearchHit> _hits = [];
    private double _zoom = 100;
    private int _page;
    private int _hit = -1;
    /// <summary>
    /// Selection endpoints as indices returned by the session's hit test; either end may be the
    /// larger, and -1 means no selection.
    /// </summary>
    private int _anchor = -1;
    private int _focus = -1;
    private int _selectionPage = -1;
    /// <summary>
    /// Quarter turns, kept between 0 and 3 by RotateAsync.
    /// </summary>
    private int _rotation;
    /// <summary>
    /// Bumped whenever existing tiles no longer match the view; tile requests carry it and results
    /// with an older value are thrown away.
    /// </summary>
    private long _generation;
    private bool _dragging;
    private bool _rectDragging;
    private PdfPoint _rectStart;
    private PdfPoint _rectEnd;
    /// <summary>
    /// Incremented by Detach and by every RelayoutAsync; a layout that finds a newer serial after
    /// an await stops.
    /// </summary>
    private int _layoutSerial;
    /// <summary>
    /// Nonzero while RelayoutAsync runs its synchronous passes; a nested call only sets
    /// _layoutAgain, and the outer call reruns once in its finally block.
    /// </summary>
    private int _layoutDepth;
    private bool _layoutAgain;
    /// <summary>
    /// Set once a layout ran with a real viewport height; until then LayoutUpdated keeps asking for
    /// relayout.
    /// </summary>
    private bool _arranged;
    /// <summary>
    /// Its token goes to every session call; Detach cancels it and replaces it, so work for the old
    /// session stops.
    /// </summary>
    private CancellationTokenSource _viewLifetime = new();
    public ZoomKind ZoomMode { get; private set; } = ZoomKind.FitPage;
    public string SearchQuery { get; private set; } = "";
    private readonly List<PdfRect> _selectionQuads = new();
    private PdfRect? _pulseRect;
    private int _pulsePage = -1;

    public PdfViewport()
    {
        // Put charges each tile width × height × 4 bytes, so this budget is 512 MiB of BGRA
        // pixels.
        _cache = new TileCache<CanvasBitmap>(512 * 1024 * 1024, bitmap => bitmap.Dispose());
        // Top-left alignment with an explicit Width and Height (set in RelayoutAsync) makes the
        // canvas size the ScrollViewer's scroll extent.
        _canvas.HorizontalAlignment = HorizontalAlignment.Left;
        _canvas.VerticalAlignment = VerticalAlignment.Top;
        _scroll.Content = _canvas;
        _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _scroll.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 32, 32, 32));
        _scroll.ViewChanged += (_, _) => UpdateCurrentPage();
        _scroll.SizeChanged += (_, _) => _ = RelayoutAsync();
        Loaded += (_, _) => _ = RelayoutAsync();
        // LayoutUpdated fires on every layout pass, so it only relayouts while a session is
        // attached and no layout has yet run against a measured viewport.
        LayoutUpdated += (_, _) =>
        {
            if (_arranged || _session is null) return;
            if (_scroll.ViewportHeight > 1 || ActualHeight > 1) _ = RelayoutAsync();
        };
        _canvas.RegionsInvalidated += OnRegions;
        _canvas.PointerPressed += OnPressed;
        _canvas.PointerMoved += OnMoved;
        _canvas.PointerReleased += OnReleased;
        _canvas.PointerWheelChanged += OnWheel;
        _canvas.RightTapped += OnRightTapped;
        Content = _scroll;
        SizeChanged += (_, _) => _ = RelayoutAsync();
    }

    /// <summary>Bytes in a megabyte, the unit of the cache setting.</summary>
    public const ulong MegabyteBytes = 1024 * 1024;

    /// <summary>Whether a failure means the drive that holds the file is gone (removed or not ready).</summary>
    public static Task<bool> IsDriveGoneAsync(Exception error) => Task.FromResult(error is DriveNotFoundException
        || error is IOException { HResult: unchecked((int)0x80070015) or unchecked((int)0x80070037) });

    /// <summary>Redraws the document after the render settings changed.</summary>
    public void ApplyRenderSettings() => _ = RefreshAsync();

    public DocumentSession? Session => _session;
    public int CurrentPage => _page;
    public int PageCount => _pages.Count;
    public double ZoomPercent => _zoom;
    public PageViewMode Mode { get; private set; }
    public int QuarterTurns => _rotation;
    public bool Night { get; private set; }
    public ViewerTool Tool { get; set; }
    public int SearchCount => _hits.Count;
    public int SearchIndex => _hits.Count == 0 ? 0 : _hit + 1;
    public bool HasSelection => _anchor >= 0 && _focus >= 0 && _selectionPage >= 0;
    /// <summary>
    /// Reads and writes the tile cache's capacity directly; its unit is whatever TileCache.Capacity
    /// uses, which Put fills in bytes.
    /// </summary>
    public long CacheBudget { get => _cache.Capacity; set => _cache.Capacity = value; }

    public event EventHandler? ViewChanged;
    public event EventHandler<string>? LinkActivated;
    public event EventHandler<Point>? TextRequested;
    public event EventHandler<PdfField>? FieldEditRequested;
    public event EventHandler<PageRectRequest>? RectRequested;
    public event EventHandler<Point>? ContextMenuRequested;
    public IReadOnlyList<PdfRect> SelectionQuads => _selectionQuads;
    /// <summary>
    /// Union of all selection quads, built as (left, bottom, right, top) with PDF's upward y; null
    /// when nothing is selected.
    /// </summary>
    public PdfRect? SelectionBounds
    {
        get
        {
            if (_selectionQuads.Count == 0) return null;
            var bounds = _selectionQuads[0];
            foreach (var q in _selectionQuads)
                bounds = new PdfRect(Math.Min(bounds.Left, q.Left), Math.Min(bounds.Bottom, q.Bottom), Math.Max(bounds.Right, q.Right), Math.Max(bounds.Top, q.Top));
            return bounds;
        }
    }

    private static bool UsesRectGesture(ViewerTool t) => t is ViewerTool.SignImage or ViewerTool.PlaceImage or ViewerTool.ReplaceText or ViewerTool.Redact;
    private static bool UsesInkGesture(ViewerTool t) => t is ViewerTool.Pen or ViewerTool.SignDraw;

    /// <summary>
    /// Detach runs first, so any layout, search or tile work for the previous session is cancelled
    /// before the new one is laid out.
    /// </summary>
    public async Task AttachAsync(DocumentSession session)
    {
        Detach();
        _session = session;
        _page = 0; _anchor = _focus = _selectionPage = -1;
        _hits = [];
        await RelayoutAsync();
    }

    public void Detach()
    {
        // Raising the serial makes a RelayoutAsync waiting on geometries abandon its result.
        _layoutSerial++;
        _viewLifetime.Cancel();
        _viewLifetime = new CancellationTokenSource();
        _session = null; _pages = []; _boxes = []; _hits = [];
        _pending.Clear(); _cache.Clear(); _canvas.Invalidate();
    }

    public async Task SetModeAsync(PageViewMode mode)
    {
        Mode = mode;
        await RelayoutAsync();
    }

    public async Task SetZoomModeAsync(ZoomKind kind)
    {
        ZoomMode = kind;
        await RelayoutAsync();
    }

    /// <summary>
    /// Any explicit zoom switches to Percent mode so RelayoutAsync stops recomputing zoom from the
    /// fit rule; values are held to 10–1600.
    /// </summary>
    public async Task SetZoomAsync(double percent, Point? anchor = null)
    {
        ZoomMode = ZoomKind.Percent;
        await ZoomToAsync(Math.Clamp(percent, 10, 1600), anchor);
    }
    /// <summary>
    /// Multiplies the current percent, so ZoomByAsync(1.1) at 100 gives 110, then SetZoomAsync
    /// clamps it.
    /// </summary>
    public async Task ZoomByAsync(double factor, Point? anchor = null) => await SetZoomAsync(_zoom * factor, anchor);

    /// <summary>
    /// Clears every cached tile and bumps the generation, so tiles rendered before a document
    /// change are neither shown nor accepted when they arrive.
    /// </summary>
    public async Task RefreshAsync()
    {
        _generation++;
        _cache.Clear();
        _canvas.Invalidate();
        ViewChanged?.Invoke(this, EventArgs.Empty);
        await Task.CompletedTask;
    }

    public async Task RotateAsync()
    {
        // Cycles 0 → 1 → 2 → 3 → 0; layout is rebuilt because page boxes swap width and height.
        _rotation = (_rotation + 1) % 4;
        await RelayoutAsync();
    }

    /// <summary>
    /// Night is part of the tile key, so the cache is not cleared here; tiles for both themes can
    /// stay cached while the generation bump rejects in-flight ones.
    /// </summary>
    public async Task SetNightAsync(bool night)
    {
        Night = night;
        _generation++;
        _canvas.Invalidate();
        ViewChanged?.Invoke(this, EventArgs.Empty);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Scrolls so the page's top sits 8 DIPs below the viewport top; PageLayout.Arrange takes the
    /// current page, so Single mode needs a new layout instead of a scroll.
    /// </summary>
    public async Task GoToAsync(int page)
    {
        if (_boxes.Count == 0) return;
        _page = Math.Clamp(page, 0, _pages.Count - 1);
        var b = _boxes.FirstOrDefault(item => item.Index == _page);
        _scroll.ChangeView(b.X, Math.Max(0, b.Y - 8), null, false);
        if (Mode == PageViewMode.Single) await RelayoutAsync();
        else ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task SearchAsync(string query)
    {
        SearchQuery = query ?? "";
        // An empty query or no session clears the hits without calling the session.
        _hits = _session is null || SearchQuery.Length == 0
            ? []
            : await _session.SearchAsync(SearchQuery, _viewLifetime.Token);
        _hit = 0;
        if (_hits.Count > 0) await RevealHitAsync(_hits[0]);
        _canvas.Invalidate();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task NextHitAsync(int direction)
    {
        if (_hits.Count == 0) return;
        // Wraps in both directions: with 5 hits at index 0, direction -1 gives (0 - 1 + 5) % 5 =
        // 4.
        _hit = (_hit + direction + _hits.Count) % _hits.Count;
        await RevealHitAsync(_hits[_hit]);
        _canvas.Invalidate();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Scrolls the rectangle into view, then outlines it for 700 ms through ClearPulseAsync, which
    /// runs without being awaited.
    /// </summary>
    public async Task RevealRectAsync(int page, PdfRect rect)
    {
        await GoToAsync(page);
        await RevealPdfRectAsync(page, rect);
        _pulseRect = rect;
        _pulsePage = page;
        _canvas.Invalidate();
        _ = ClearPulseAsync();
    }

    public async Task CopySelectionAsync()
    {
        if (_session is null || !HasSelection || !_session.CanCopy) return;
        // The range is inclusive and order-free: anchor 10 and focus 4 give start 4 and count 7.
        var start = Math.Min(_anchor, _focus);
        var count = Math.Abs(_focus - _anchor) + 1;
        var text = await _session.GetRangeTextAsync(_selectionPage, start, count, _viewLifetime.Token);
        var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
        data.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
    }

    public async Task ApplyMarkupAsync()
    {
        if (_session is null || !HasSelection) return;
        // Markup kind follows the active tool, and any tool other than Underline or Strikeout
        // produces a highlight.
        var kind = Tool switch
        {
            ViewerTool.Underline => TextMarkup.Underline,
            ViewerTool.Strikeout => TextMarkup.Strikeout,
            _ => TextMarkup.Highlight
        };
        var start = Math.Min(_anchor, _focus);
        var count = Math.Abs(_focus - _anchor) + 1;
        var quads = await _session.GetRangeQuadsAsync(_selectionPage, start, count, _viewLifetime.Token);
        await _session.AddTextMarkupAsync(_selectionPage, kind, quads, "", _viewLifetime.Token);
        await RefreshAsync();
    }

    public async Task AddNoteAsync(double x, double y, string text)
    {
        if (_session is null) return;
        // The point is converted against the current page's box, not the page under the point.
        var p = ScreenToPdf(_page, x, y);
        await _session.AddNoteAsync(_page, p.X, p.Y, text, _viewLifetime.Token);
        await RefreshAsync();
    }
    public async Task AddFreeTextAsync(double x, double y, string text)
    {
        if (_session is null || _pages.Count == 0) return;
        var p = ScreenToPdf(_page, x, y);
        // The free-text box hangs from the click point: 180 PDF units wide and 18 tall, with its
        // top edge at the click.
        var r = new PdfRect(p.X, p.Y - 18, p.X + 180, p.Y);
        await _session.AddFreeTextAsync(_page, r, text, _viewLifetime.Token);
        await RefreshAsync();
    }

    public async Task<RenderedTile> ThumbnailAsync(int page)
    {
        if (_session is null) throw new InvalidOperationException();
        // Uses the laid-out geometry when available, otherwise asks the session, so thumbnails
        // work before the first layout.
        var g = _pages.Count > page ? _pages[page] : await _session.GetPageAsync(page);
        // Picks a scale that makes the page width times scale equal 140, e.g. a 612-point-wide
        // page gets about 0.229; the width is held to at least 1 to avoid dividing by zero.
        var scale = 140 / Math.Max(g.Width, 1);
        return await _session.RenderPageAsync(page, 0, scale, Night, _viewLifetime.Token);
    }

    private async Task RelayoutAsync()
    {
        if (_session is null) return;
        if (_layoutDepth > 0)
        {
            _layoutAgain = true;
            return;
        }
        // The serial and token are captured before the await; if Detach or a newer layout runs
        // meanwhile, the geometries are dropped.
        var serial = ++_layoutSerial;
        var token = _viewLifetime.Token;
        var pages = await _session.GetGeometriesAsync(token);
        if (serial != _layoutSerial || token.IsCancellationRequested || _session != Session) return;
        _pages = pages;
        if (_pages.Count == 0) return;
        _page = Math.Clamp(_page, 0, _pages.Count - 1);
        _layoutDepth++;
        try
        {
            // Resizing the canvas can show or hide scroll bars and change the viewport, so up to
            // three passes repeat the zoom and arrangement until viewport and canvas sizes stop
            // moving.
            for (var pass = 0; pass < 3; pass++)
            {
                if (serial != _layoutSerial) return;
                // Forcing layout first makes ViewportWidth and ViewportHeight current; before the
                // ScrollViewer is measured they are near zero, so the control's own size is used
                // instead.
                _scroll.UpdateLayout();
                var width = _scroll.ViewportWidth > 1 ? _scroll.ViewportWidth : ActualWidth;
                var height = _scroll.ViewportHeight > 1 ? _scroll.ViewportHeight : ActualHeight;
                if (width < 1) return;
                if (height < 1) height = 32;
                // Fit modes derive the zoom from the current page, the rotation and the available
                // size; Percent mode keeps _zoom as set.
                if (ZoomMode != ZoomKind.Percent)
                    _zoom = PageLayout.ZoomPercent(_pages[_page], _rotation, ZoomMode, _zoom, width, height);
                _boxes = PageLayout.Arrange(_pages, Mode, _page, _rotation, _zoom, width);
                var (w, h) = PageLayout.Extent(_boxes, width);
                var nextWidth = Math.Max(1, w);
                var nextHeight = Math.Max(1, h);
                // The canvas is resized only when the extent differs by more than half a DIP, so
                // small rounding changes do not start another layout cycle.
                if (double.IsNaN(_canvas.Width) || double.IsNaN(_canvas.Height) ||
                    Math.Abs(_canvas.Width - nextWidth) > .5 || Math.Abs(_canvas.Height - nextHeight) > .5)
                {
                    _canvas.Width = nextWidth;
                    _canvas.Height = nextHeight;
                    _canvas.InvalidateMeasure();
                    _scroll.UpdateLayout();
                }
                if (Math.Abs(_scroll.ViewportWidth - width) < .5 &&
                    Math.Abs(_scroll.ViewportHeight - height) < .5 &&
                    Math.Abs(_canvas.ActualWidth - nextWidth) < 1 &&
                    Math.Abs(_canvas.ActualHeight - nextHeight) < 1) break;
            }
            if (serial != _layoutSerial) return;
            // Only a layout with a real viewport height counts as arranged; earlier ones let
            // LayoutUpdated try again.
            if (_scroll.ViewportHeight > 1) _arranged = true;
            // New boxes mean new tile placement, so older tile results are rejected and the canvas
            // is redrawn, then adjacent pages are prefetched.
            _generation++;
            _canvas.Invalidate();
            PrefetchNeighbors();
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // Any relayout asked for during these passes is run once here, after the depth drops
            // back to zero.
            _layoutDepth--;
            if (_layoutAgain)
            {
                _layoutAgain = false;
                _ = RelayoutAsync();
            }
        }
    }

    private async Task ZoomToAsync(double percent, Point? anchor)
    {
        // Without an anchor, the viewport centre in canvas coordinates is kept in place; the old
        // zoom is held to at least 1 to keep the factor finite.
        var oldZoom = Math.Max(1, _zoom);
        var focus = anchor ?? new Point(_scroll.HorizontalOffset + _scroll.ViewportWidth / 2, _scroll.VerticalOffset + _scroll.ViewportHeight / 2);
        _zoom = percent;
        await RelayoutAsync();
        var factor = _zoom / oldZoom;
        // Scales the focus point by the zoom ratio and centres it: going from 100 to 110 with
        // focus y 1000 and an 800-DIP viewport gives a vertical offset of 1100 - 400 = 700.
        _scroll.ChangeView(Math.Max(0, focus.X * factor - _scroll.ViewportWidth / 2), Math.Max(0, focus.Y * factor - _scroll.ViewportHeight / 2), null, true);
    }

    private void OnRegions(CanvasVirtualControl sender, CanvasRegionsInvalidatedEventArgs args)
    {
        if (_session is null) return;
        // Each invalidated region gets its own drawing session; a failure in one region is dropped
        // so the remaining regions still draw.
        foreach (var region in args.InvalidatedRegions)
        try
        {
            DrawRegion(sender, region);
        }
        catch (Exception)
        {
        }
    }

    private void DrawRegion(CanvasVirtualControl sender, Rect region)
    {
        using var drawing = sender.CreateDrawingSession(region);
            drawing.Clear(Windows.UI.Color.FromArgb(255, 38, 38, 38));
            var dpi = sender.Dpi;
            // Device pixels per PDF point: at 100% and 96 DPI this is 96 / 72 ≈ 1.333, so a
            // 612-point page is 816 pixels wide.
            var pixelsPerPoint = _zoom / 100 * (dpi / 72);
            var bucket = PageLayout.ScaleBucket(pixelsPerPoint);
            // Layers are drawn back to front: page background, tiles, other search hits, the
            // current hit in a stronger colour, selection, pulse, the rectangle being dragged,
            // then live ink.
            foreach (var box in _boxes)
            {
                var dest = new Rect(box.X, box.Y, box.Width, box.Height);
                if (!Overlaps(dest, region)) continue;
                var background = Night ? Windows.UI.Color.FromArgb(255, 26, 26, 26) : Windows.UI.Color.FromArgb(255, 255, 255, 255);
                drawing.FillRectangle(dest, background);
                DrawTiles(sender, drawing, box, region, dpi, pixelsPerPoint, bucket);
                DrawQuads(drawing, box, SearchQuads(box.Index, false), Windows.UI.Color.FromArgb(70, 255, 196, 0));
                DrawQuads(drawing, box, SearchQuads(box.Index, true), Windows.UI.Color.FromArgb(140, 255, 160, 0));
                if (box.Index == _selectionPage)
                    DrawQuads(drawing, box, _selectionQuads, Windows.UI.Color.FromArgb(80, 0, 120, 255));
                if (_pulsePage == box.Index && _pulseRect is PdfRect pr)
                    DrawQuads(drawing, box, [pr], Windows.UI.Color.FromArgb(120, 0, 255, 136));
                if (_rectDragging && box.Index == _page)
                {
                    var r = new PdfRect(Math.Min(_rectStart.X, _rectEnd.X), Math.Min(_rectStart.Y, _rectEnd.Y), Math.Max(_rectStart.X, _rectEnd.X), Math.Max(_rectStart.Y, _rectEnd.Y));
                    DrawQuads(drawing, box, [r], Windows.UI.Color.FromArgb(90, 0, 255, 136));
                }
                if (_dragging && UsesInkGesture(Tool) && box.Index == _page && _ink.Count > 1)
                    DrawInk(drawing, box);
            }
        }


    /// <summary>
    /// Splits the page's full pixel size into 1024-pixel tiles and maps each back to its share of
    /// the page box in DIPs.
    /// </summary>
    private void DrawTiles(CanvasVirtualControl sender, CanvasDrawingSession drawing, PageBox box, Rect region, float dpi, double pixelsPerPoint, int bucket)
    {
        var (pointWidth, pointHeight) = PageLayout.DisplayPoints(_pages[box.Index], _rotation);
        var fullW = Math.Max(1, (int)Math.Ceiling(pointWidth * pixelsPerPoint));
        var fullH = Math.Max(1, (int)Math.Ceiling(pointHeight * pixelsPerPoint));
        // Ceiling division: a 2500-pixel-wide page needs 3 columns, and the last one is 2500 -
        // 2048 = 452 pixels wide, so its DIP width is box.Width × 452 / 2500.
        var columns = Math.Max(1, (fullW + 1024 - 1) / 1024);
        var rows = Math.Max(1, (fullH + 1024 - 1) / 1024);
        for (var row = 0; row < rows; row++)
        for (var column = 0; column < columns; column++)
        {
            var logicalWidth = box.Width * Math.Min(1024, fullW - column * 1024) / fullW;
            var logicalHeight = box.Height * Math.Min(1024, fullH - row * 1024) / fullH;
            var dest = new Rect(box.X + box.Width * (column * 1024) / fullW, box.Y + box.Height * (row * 1024) / fullH, logicalWidth, logicalHeight);
            if (!Overlaps(dest, region)) continue;
            var key = new TileKey(box.Index, _rotation, bucket, column, row, Night);
            // On a cache miss, a tile of the same cell at any other scale is stretched in as a
            // placeholder while the right one is requested.
            if (_cache.TryGet(key, out var bitmap)) drawing.DrawImage(bitmap, dest);
            else
            {
                TryOlder(box, column, row, dest, drawing);
                Request(key, pixelsPerPoint, column, row, 1024);
            }
        }
    }

    /// <summary>
    /// Returns at the first cached tile matching page, rotation, theme, column and row, ignoring
    /// the scale bucket; returns false when there is none.
    /// </summary>
    private bool TryOlder(PageBox box, int col, int row, Rect dest, CanvasDrawingSession drawing)
    {
        foreach (var key in _cache.Keys)
            if (key.Page == box.Index && key.Rotation == _rotation && key.Night == Night && key.Column == col && key.Row == row && _cache.TryGet(key, out var old))
            {
                drawing.DrawImage(old, dest);
                return true;
            }
        return false;
    }

    private void Request(TileKey key, double pixelsPerPoint, int col, int row, int tile)
    {
        // HashSet.Add returns false for a key already pending, so a tile is only in flight once.
        if (_session is null || !_pending.Add(key)) return;
        // The generation and session are captured now so the result can be checked against the
        // view that asked for it.
        var generation = _generation;
        var session = _session;
        _ = LoadTileAsync(session, key, pixelsPerPoint, col, row, tile, generation);
    }

    private async Task LoadTileAsync(DocumentSession session, TileKey key, double pixelsPerPoint, int col, int row, int tile, long generation)
    {
        try
        {
            var rendered = await session.RenderTileAsync(new TileRequest(key.Page, key.Rotation, pixelsPerPoint, col, row, tile, key.Night, generation), _viewLifetime.Token);
            // Checked once after rendering and again on the UI thread, because a refresh or detach
            // can happen between the two.
            if (generation != _generation || session != _session) return;
            DispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    if (generation != _generation || session != _session || _canvas.Device is null || rendered.Width < 1 || rendered.Height < 1) return;
                    // The bitmap is built on the dispatcher against the canvas, and skipped when
                    // its device is not available or the render came back empty.
                    var bitmap = CanvasBitmap.CreateFromBytes(_canvas, rendered.Bgra, rendered.Width, rendered.Height, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized);
                    _cache.Put(key, bitmap, rendered.Width * rendered.Height * 4);
                    _canvas.Invalidate();
                }
                catch (Exception)
                {
                }
            });
        }
        catch (OperationCanceledException) { }
        catch { }
        finally { _pending.Remove(key); }
    }

    /// <summary>
    /// With currentOnly false it yields every hit on the page except the current one; with true,
    /// only the current one, so the two calls in DrawRegion never draw a hit twice.
    /// </summary>
    private IEnumerable<PdfRect> SearchQuads(int page, bool currentOnly)
    {
        for (var i = 0; i < _hits.Count; i++)
        {
            var hit = _hits[i]; if (hit.PageIndex != page) continue;
            if (currentOnly && i != _hit) continue;
            if (!currentOnly && i == _hit) continue;
            foreach (var quad in hit.Quads) yield return quad;
        }
    }

    private void DrawInk(CanvasDrawingSession drawing, PageBox box)
    {
        // Ink is stored in PDF units with y upward, so each point is scaled and flipped against
        // the displayed page height to get canvas DIPs.
        var pageHeight = PageLayout.DisplayPoints(_pages[box.Index], _rotation).Height;
        var scale = _zoom / 100 * PageLayout.PointToDip;
        var color = Windows.UI.Color.FromArgb(220, 0, 255, 136);
        for (var i = 1; i < _ink.Count; i++)
        {
            var a = _ink[i - 1]; var b = _ink[i];
            var x1 = box.X + a.X * scale; var y1 = box.Y + (pageHeight - a.Y) * scale;
            var x2 = box.X + b.X * scale; var y2 = box.Y + (pageHeight - b.Y) * scale;
            drawing.DrawLine((float)x1, (float)y1, (float)x2, (float)y2, color, 2);
        }
    }

    private async Task RevealHitAsync(SearchHit hit)
    {
        await GoToAsync(hit.PageIndex);
        if (hit.Quads.Count > 0) await RevealPdfRectAsync(hit.PageIndex, hit.Quads[0]);
    }

    private Task RevealPdfRectAsync(int page, PdfRect rect)
    {
        var box = _boxes.FirstOrDefault(item => item.Index == page);
        // A page missing from _boxes gives a default box with zero width, and nothing is scrolled.
        if (box.Width <= 0) return Task.CompletedTask;
        var pageHeight = PageLayout.DisplayPoints(_pages[page], _rotation).Height;
        var scale = _zoom / 100 * PageLayout.PointToDip;
        var x = box.X + rect.Left * scale;
        // PDF y counts upward from the bottom, so the rectangle's top is measured down from the
        // page top as pageHeight - Top.
        var y = box.Y + (pageHeight - rect.Top) * scale;
        var width = Math.Max(1, rect.Width * scale);
        var height = Math.Max(1, rect.Height * scale);
        // Centres the rectangle in the viewport, held at zero so it never asks for a negative
        // offset.
        var targetX = Math.Max(0, x + width / 2 - _scroll.ViewportWidth / 2);
        var targetY = Math.Max(0, y + height / 2 - _scroll.ViewportHeight / 2);
        _scroll.ChangeView(targetX, targetY, null, disableAnimation: false);
        return Task.CompletedTask;
    }

    private async Task ClearPulseAsync()
    {
        await Task.Delay(700);
        _pulseRect = null;
        _pulsePage = -1;
        _canvas.Invalidate();
    }

    private void PrefetchNeighbors()
    {
        if (_session is null || _pages.Count == 0) return;
        // Falls back to 96 DPI when the canvas has no usable DPI yet.
        var dpi = _canvas.Dpi <= 0 ? 96 : _canvas.Dpi;
        var pixelsPerPoint = _zoom / 100 * (dpi / 72);
        var bucket = PageLayout.ScaleBucket(pixelsPerPoint);
        // Only tile (0, 0) of the pages just before and after the current one is requested,
        // skipping ones already cached or pending.
        foreach (var neighbor in new[] { _page - 1, _page + 1 })
            if (neighbor >= 0 && neighbor < _pages.Count)
            {
                var key = new TileKey(neighbor, _rotation, bucket, 0, 0, Night);
                if (!_cache.TryGet(key, out _) && !_pending.Contains(key)) Request(key, pixelsPerPoint, 0, 0, 1024);
            }
    }

    private void OnRightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        var point = e.GetPosition(_canvas);
        ContextMenuRequested?.Invoke(this, point);
    }

    private void DrawQuads(CanvasDrawingSession drawing, PageBox box, IEnumerable<PdfRect> quads, Windows.UI.Color color)
    {
        // Returns when the page has no geometry yet; quads are at least 1 DIP in each direction so
        // thin ones stay visible.
        if (_pages.Count <= box.Index) return;
        var pageHeight = PageLayout.DisplayPoints(_pages[box.Index], _rotation).Height;
        var scale = _zoom / 100 * PageLayout.PointToDip;
        foreach (var q in quads)
        {
            var left = box.X + q.Left * scale;
            var top = box.Y + (pageHeight - q.Top) * scale;
            drawing.FillRectangle(new Rect(left, top, Math.Max(1, q.Width * scale), Math.Max(1, q.Height * scale)), color);
        }
    }

    /// <summary>
    /// Strict comparisons, so rectangles that only touch at an edge do not overlap.
    /// </summary>
    private static bool Overlaps(Rect a, Rect b)
        => a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        // Only Ctrl+wheel zooms, 10% per step in or out around the pointer; without Ctrl the event
        // is left unhandled and the ScrollViewer scrolls.
        if (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
        {
            e.Handled = true;
            var point = e.GetCurrentPoint(_canvas);
            var delta = point.Properties.MouseWheelDelta;
            _ = ZoomByAsync(delta > 0 ? 1.10 : 1 / 1.10, point.Position);
        }
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // Capturing the pointer keeps move and release events coming while the drag leaves the
        // canvas.
        _canvas.CapturePointer(e.Pointer);
        var point = e.GetCurrentPoint(_canvas).Position;
        var page = PageAt(point);
        if (page < 0) return;
        _page = page;
        // Tools are checked in order: ink tools start a stroke, rectangle tools start a drag, text
        // tools ask for text, and anything else starts a new text selection.
        if (UsesInkGesture(Tool)) { _ink.Clear(); _ink.Add(ScreenToPdf(page, point.X, point.Y)); _dragging = true; return; }
        if (UsesRectGesture(Tool)) { _rectStart = _rectEnd = ScreenToPdf(page, point.X, point.Y); _rectDragging = true; _dragging = true; return; }
        if (Tool is ViewerTool.FreeText or ViewerTool.Note) { TextRequested?.Invoke(this, point); return; }
        // Clears the old selection before hit testing, so a press that hits no text leaves nothing
        // selected.
        _dragging = true; _anchor = _focus = _selectionPage = -1; _selectionQuads.Clear();
        _ = HitAsync(page, point, true);
    }

    private void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        var point = e.GetCurrentPoint(_canvas).Position;
        var page = PageAt(point);
        if (page < 0) return;
        // Moves outside every page box are ignored, so the stroke or rectangle keeps its last
        // point on a page.
        if (UsesInkGesture(Tool)) { _ink.Add(ScreenToPdf(page, point.X, point.Y)); _canvas.Invalidate(); return; }
        if (_rectDragging) { _rectEnd = ScreenToPdf(page, point.X, point.Y); _canvas.Invalidate(); return; }
        _ = HitAsync(page, point, false);
    }

    /// <summary>
    /// The drag flag is cleared before anything else, so no further moves are handled even if the
    /// session is gone.
    /// </summary>
    private async void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_canvas).Position;
        _canvas.ReleasePointerCapture(e.Pointer);
        _dragging = false;
        if (_session is null) return;
        if (_rectDragging)
        {
            _rectDragging = false;
            var r = new PdfRect(Math.Min(_rectStart.X, _rectEnd.X), Math.Min(_rectStart.Y, _rectEnd.Y), Math.Max(_rectStart.X, _rectEnd.X), Math.Max(_rectStart.Y, _rectEnd.Y));
            _canvas.Invalidate();
            // A rectangle must exceed 2 PDF units in both directions, so a plain click with a
            // rectangle tool raises nothing.
            if (r.Width > 2 && r.Height > 2) RectRequested?.Invoke(this, new PageRectRequest(_page, r));
            return;
        }
        if (Tool == ViewerTool.Pen && _ink.Count > 1)
        {
            await _session.AddInkAsync(_page, _ink.ToArray(), _viewLifetime.Token);
            _ink.Clear(); await RefreshAsync();
            return;
        }
        if (Tool == ViewerTool.SignDraw && _ink.Count > 1)
        {
            // The drawn signature gets its stroke bounds padded by 2 units on each side.
            double x0 = _ink.Min(p => p.X), y0 = _ink.Min(p => p.Y), x1 = _ink.Max(p => p.X), y1 = _ink.Max(p => p.Y);
            var rect = new PdfRect(x0 - 2, y0 - 2, x1 + 2, y1 + 2);
            await _session.AddSignatureAppearanceAsync(_page, rect, _ink.ToArray(), null, _viewLifetime.Token);
            _ink.Clear(); await RefreshAsync();
            return;
        }
        if (Tool is ViewerTool.Highlight or ViewerTool.Underline or ViewerTool.Strikeout && HasSelection)
        {
            await ApplyMarkupAsync();
            return;
        }
        // A click is a press without a selection or one that stayed on a single index; it tries a
        // link first and a form field only if no link was hit.
        bool click = !HasSelection || _anchor == _focus;
        if (click && await ActivateLinkAsync(point)) return;
        if (click) await EditFieldAsync(point);
    }

    private async Task HitAsync(int page, Point point, bool setAnchor)
    {
        if (_session is null) return;
        var p = ScreenToPdf(page, point.X, point.Y);
        var index = await _session.HitTestAsync(page, p.X, p.Y, _viewLifetime.Token);
        // A miss keeps the previous endpoints, so dragging over blank space does not shrink the
        // selection.
        if (index < 0) return;
        if (setAnchor)
        {
            _anchor = _focus = index;
            _selectionPage = page;
        }
        else
        {
            _focus = index;
            _selectionPage = page;
        }
        var start = Math.Min(_anchor, _focus);
        var count = Math.Abs(_focus - _anchor) + 1;
        // The quads are replaced together after the await, so the drawn selection always matches
        // one range.
        var quads = await _session.GetRangeQuadsAsync(page, start, count, _viewLifetime.Token);
        _selectionQuads.Clear();
        _selectionQuads.AddRange(quads);
        _canvas.Invalidate();
    }

    private async Task<bool> ActivateLinkAsync(Point point)
    {
        if (_session is null) return false;
        var page = PageAt(point);
        if (page < 0) return false;
        var links = await _session.GetLinksAsync(page, _viewLifetime.Token);
        var pdf = ScreenToPdf(page, point.X, point.Y);
        // Link rectangles use PDF y upward, so the point must lie between Bottom and Top; the
        // first matching link wins.
        foreach (var link in links)
            if (pdf.X >= link.Rect.Left && pdf.X <= link.Rect.Right && pdf.Y >= link.Rect.Bottom && pdf.Y <= link.Rect.Top)
            {
                // An internal target scrolls to its page; otherwise a non-blank URI is passed to
                // LinkActivated.
                if (link.PageIndex is { } target) await GoToAsync(target);
                else if (!string.IsNullOrWhiteSpace(link.Uri)) LinkActivated?.Invoke(this, link.Uri!);
                return true;
            }
        return false;
    }

    private async Task EditFieldAsync(Point point)
    {
        if (_session is null || Tool != ViewerTool.Select) return;
        var page = PageAt(point);
        if (page < 0) return;
        var pdf = ScreenToPdf(page, point.X, point.Y);
        foreach (var field in await _session.GetFieldsAsync(page, _viewLifetime.Token))
            if (pdf.X >= field.Rect.Left && pdf.X <= field.Rect.Right && pdf.Y >= field.Rect.Bottom && pdf.Y <= field.Rect.Top)
            {
                // Field kinds 2 and 3 are toggled in place through the session and then redrawn;
                // every other kind raises FieldEditRequested for the host to handle.
                if (field.Kind is 2 or 3)
                {
                    await _session.ToggleFieldAsync(page, pdf.X, pdf.Y, _viewLifetime.Token);
                    await RefreshAsync();
                }
                else FieldEditRequested?.Invoke(this, field);
                return;
            }
    }

    /// <summary>
    /// Returns the first page box that contains the point, edges included, or -1 when the point is
    /// between or outside pages.
    /// </summary>
    private int PageAt(Point point)
    {
        foreach (var box in _boxes)
            if (point.X >= box.X && point.X <= box.X + box.Width && point.Y >= box.Y && point.Y <= box.Y + box.Height) return box.Index;
        return -1;
    }

    /// <summary>
    /// Converts canvas DIPs to PDF units: with a box at y 100 on a 792-point-high page, a click at
    /// y 100 gives PDF y 792, the page top; it throws if the page has no box.
    /// </summary>
    private PdfPoint ScreenToPdf(int page, double x, double y)
    {
        var b = _boxes.First(item => item.Index == page);
        var height = PageLayout.DisplayPoints(_pages[page], _rotation).Height;
        var scale = _zoom / 100 * PageLayout.PointToDip;
        return new PdfPoint((x - b.X) / scale, height - ((y - b.Y) / scale));
    }

    private void UpdateCurrentPage()
    {
        if (_boxes.Count == 0) return;
        // When scrolled to within 1 DIP of the end, the last box counts as current even if its top
        // never reaches the probe.
        if (_scroll.ScrollableHeight > 1 && _scroll.VerticalOffset >= _scroll.ScrollableHeight - 1)
        {
            _page = _boxes[^1].Index;
        }
        else
        {
            // The probe sits half a viewport below the top, at least 24 DIPs; with an 800-DIP
            // viewport it is 400 DIPs down, and the last box starting above it becomes current.
            var probe = _scroll.VerticalOffset + Math.Max(24, _scroll.ViewportHeight / 2);
            var box = _boxes.LastOrDefault(item => item.Y <= probe);
            // Keeps the current page when no box starts above the probe, instead of taking the
            // default box.
            if (_boxes.Any(item => item.Y <= probe)) _page = box.Index;
        }
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }
}
