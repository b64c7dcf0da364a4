/*
 * Wraps one PDF opened through pdfium and offers reading, rendering, annotating, form filling,
 * page editing, saving, OCR and signature checks as tasks. Each public call goes through
 * InvokeAsync to a private Worker thread. That thread first runs the open step and then runs
 * queued delegates one at a time under the shared PdfNative.Api lock, so native handles are used
 * from that thread. At most one page handle and one text page are open at once: Page, Text and
 * PageForPaint reuse or replace them, and a page stripped of hidden layers for painting is dropped
 * before any other access. Save writes an incremental append or a full copy through a temporary
 * file, closes the handles, moves the file into place and reopens it.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PDFiumCore;

namespace Valnenia.Fenrinor.Pdf;

/// <summary>
/// One open PDF. Every pdfium call runs on the document's own thread, on
/// document-owned source bytes.
/// </summary>
public sealed class DocumentSession : IAsyncDisposable
{
    // pdfium header values.
    const int FPDF_ANNOT = 0x01;
    /// <summary>
    /// Together with FPDF_ANNOT above, these are the render flags that RenderTile combines for
    /// FPDF_RenderPageBitmap and FPDF_FFLDraw.
    /// </summary>
    const int FPDF_LCD_TEXT = 0x02;
    const int FPDF_PRINTING = 0x800;
    /// <summary>
    /// Annotation subtypes passed to FPDFPageCreateAnnot by the Add methods; AddMarkup picks one of
    /// the three markup kinds from TextMarkup.
    /// </summary>
    const int FPDF_ANNOT_TEXT = 1;
    const int FPDF_ANNOT_FREETEXT = 3;
    const int FPDF_ANNOT_HIGHLIGHT = 9;
    const int FPDF_ANNOT_UNDERLINE = 10;
    const int FPDF_ANNOT_STRIKEOUT = 12;
    const int FPDF_ANNOT_STAMP = 13;
    const int FPDF_ANNOT_INK = 15;
    /// <summary>
    /// Set on every annotation this class creates, so the annotation also appears when the page is
    /// printed.
    /// </summary>
    const int FPDF_ANNOT_FLAG_PRINT = 4;
    /// <summary>
    /// Fields skips any annotation whose form field type comes back as this value.
    /// </summary>
    const int FPDF_FORMFIELD_UNKNOWN = 0;
    const int FPDF_FONT_TRUETYPE = 2;
    /// <summary>
    /// Page object types returned by FPDFPageObjGetType; ObjectKind maps them to PdfPageObjectKind
    /// and RemovePageObjectsInRect filters on them.
    /// </summary>
    const int FPDF_PAGEOBJ_TEXT = 1;
    const int FPDF_PAGEOBJ_PATH = 2;
    const int FPDF_PAGEOBJ_IMAGE = 3;
    const int FPDF_PAGEOBJ_SHADING = 4;
    const int FPDF_PAGEOBJ_FORM = 5;
    const int FPDF_FILLMODE_WINDING = 2;
    /// <summary>
    /// Flags for FPDF_SaveAsCopy: TryIncremental asks for an incremental update, while
    /// ReplaceWithFullCopy and ExtractPagesAsync ask for a full rewrite.
    /// </summary>
    const uint FPDF_INCREMENTAL = 1;
    const uint FPDF_NO_INCREMENTAL = 2;
    /// <summary>
    /// Links compares an action's type with this value before it reads a URI target.
    /// </summary>
    const uint PDFACTION_URI = 3;

    /// <summary>
    /// Owns the thread on which the document is opened and every native call runs; it is created in
    /// the constructor and joined in DisposeAsync.
    /// </summary>
    readonly Worker _worker;
    /// <summary>
    /// Cancelled and disposed once in DisposeAsync.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Mapped bytes of the open file that pdfium reads through FPDF_LoadCustomDocument; it must
    /// stay open as long as _document does, so CloseHandles disposes it only after closing the
    /// document.
    /// </summary>
    MappedPdfSource _source = null!;
    FpdfDocumentT _document;
    FpdfFormHandleT _form;
    FPDF_FORMFILLINFO _formInfo = null!;
    FpdfPageT _page;
    /// <summary>
    /// Index of the page in _page, or -1 when no page is loaded.
    /// </summary>
    int _openPage = -1;
    FpdfTextpageT _text;
    /// <summary>
    /// Page index that _text was built for; -1 makes the next Text call build a fresh text page.
    /// </summary>
    int _textPage = -1;
    /// <summary>
    /// Kept so that the reopen after a save, and the recovery paths, open the file with the same
    /// password.
    /// </summary>
    string _password = null;
    /// <summary>
    /// Set to 1 once by Interlocked.Exchange in DisposeAsync; InvokeAsync refuses new work after
    /// that.
    /// </summary>
    int _disposed;

    /// <summary>
    /// Set by OpenHandles, so after a save to another destination it names the file that is now
    /// open.
    /// </summary>
    public string Path { get; private set; } = "";
    public int PageCount { get; private set; }
    public bool CanPrint { get; private set; }
    public bool CanCopy { get; private set; }
    public bool CanModify { get; private set; }
    public bool CanAnnotate { get; private set; }
    public bool CanFillForm { get; private set; }
    public bool IsEncrypted { get; private set; }
    /// <summary>
    /// Set by MarkDirty after each edit and cleared only by a completed Save.
    /// </summary>
    public bool IsDirty { get; private set; }

    /// <summary>
    /// The open step runs on the worker thread. On failure it releases any handles opened so far
    /// and rethrows, which faults Worker.Ready and lets OpenAsync report the error.
    /// </summary>
    DocumentSession(string path, string password)
    {
        _worker = new(() =>
        {
            try {OpenHandles(path, password, false);}
            catch {CloseHandles(); throw;}
        });
    }

    /// <summary>
    /// Start 0 with int.MaxValue as the count returns the whole page, because RangeText clamps the
    /// count to the characters present.
    /// </summary>
    public Task<string> GetTextAsync(int page, CancellationToken cancellationToken = default)
        => InvokeAsync(() => RangeText(page, 0, int.MaxValue), cancellationToken);

    /// <summary>
    /// The two 8s are the x and y tolerances, in page units, within which pdfium matches a
    /// character to the point.
    /// </summary>
    public Task<int> HitTestAsync(int page, double x, double y,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() => PDFiumCore.fpdf_text.FPDFTextGetCharIndexAtPos(Text(page),
            x, y, 8, 8), cancellationToken);

    /// <summary>
    /// Returns the text rectangles for a character range on a page; SearchAsync reports its hits in
    /// the same form.
    /// </summary>
    public Task<IReadOnlyList<PdfRect>> GetRangeQuadsAsync(int page, int start, int count,
        CancellationToken cancellationToken = default)
        => InvokeAsync<IReadOnlyList<PdfRect>>(() => Quads(Text(page), start, count), cancellationToken);
    public Task<string> GetRangeTextAsync(int page, int start, int count,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() => RangeText(page, start, count), cancellationToken);
    /// <summary>
    /// Search walks every page and replaces the cached page and text page as it goes, so it runs in
    /// one worker item.
    /// </summary>
    public Task<IReadOnlyList<SearchHit>> SearchAsync(string query, CancellationToken cancellationToken = default)
        => InvokeAsync<IReadOnlyList<SearchHit>>(() => Search(query), cancellationToken);
    /// <summary>
    /// Passing null as the parent makes Children start at the top-level bookmarks.
    /// </summary>
    public Task<IReadOnlyList<OutlineNode>> GetOutlineAsync(
        CancellationToken cancellationToken = default) => InvokeAsync<IReadOnlyList<OutlineNode>>(() => Children(null), cancellationToken);
    public Task<IReadOnlyList<PdfLink>> GetLinksAsync(int page,
        CancellationToken cancellationToken = default) => InvokeAsync<IReadOnlyList<PdfLink>>(() => Links(page), cancellationToken);
    public Task<IReadOnlyList<PdfAttachment>> GetAttachmentsAsync(
        CancellationToken cancellationToken = default) => InvokeAsync(Attachments, cancellationToken);
    public Task SaveAttachmentAsync(int index, string destination,
        CancellationToken cancellationToken = default) => InvokeAsync(() => SaveAttachment(index, destination),
            cancellationToken);
    public Task<IReadOnlyList<PdfLayer>> GetLayersAsync(
        CancellationToken cancellationToken = default) => InvokeAsync(Layers, cancellationToken);
    /// <summary>
    /// Changing a layer bumps _hiddenGeneration and closes the page, so the next render reloads the
    /// page and strips it against the new hidden set.
    /// </summary>
    public Task SetLayerVisibleAsync(string name, bool visible,
        CancellationToken cancellationToken = default) => InvokeAsync(() =>
        {
            if (visible) _hiddenLayers.Remove(name); else _hiddenLayers.Add(name);
            _hiddenGeneration++;
            _paintStripped = false;
            ClosePage();
            return 0;
        }, cancellationToken);

    /// <summary>
    /// Layer names hidden from rendering, compared ordinally with the names StripHidden reads from
    /// page object marks.
    /// </summary>
    readonly HashSet<string> _hiddenLayers = new(StringComparer.Ordinal);
    /// <summary>
    /// _hiddenGeneration value that the stripped page in _page was built for; PageForPaint compares
    /// the two before reusing that page.
    /// </summary>
    int _paintGeneration = -1;
    int _hiddenGeneration;
    /// <summary>
    /// True while _page is a copy with hidden-layer objects removed; DiscardPaintPage closes such a
    /// page before any other use.
    /// </summary>
    bool _paintStripped;
    // Rendering takes a page with hidden layers stripped; any other page access
    // discards that instance.

    FpdfTextpageT Text(int page)
    {
        // Loads the page first, which also drops a stripped paint page, because the text page must
        // be built from the current page handle.
        Page(page);
        // The cached text page is reused only when it belongs to the requested page and is still
        // alive.
        if (_textPage == page && PdfNative.Alive(_text))
            return _text;
        if (PdfNative.Alive(_text))
            PDFiumCore.fpdf_text.FPDFTextClosePage(_text);
        _text = PDFiumCore.fpdf_text.FPDFTextLoadPage(_page);
        _textPage = page;
        return _text;
    }

    string RangeText(int page, int start, int count)
    {
        var text = Text(page);
        int charCount = PDFiumCore.fpdf_text.FPDFTextCountChars(text);
        // An empty page, or a start at or past the last character, gives "" without calling
        // FPDFTextGetText.
        if (charCount <= 0 || start >= charCount)
            return "";
        start = Math.Max(0, start);
        // Example: 100 characters, start 90, count int.MaxValue gives count 10, which also keeps
        // count + 1 below overflow.
        count = Math.Min(count, charCount - start);
        // The extra element gives pdfium room for its terminating zero.
        var buffer = new ushort[count + 1];
        int copied = PDFiumCore.fpdf_text.FPDFTextGetText(text, start, count, ref buffer[0]);
        // FromWide receives a byte length of two bytes per copied UTF-16 unit, with a negative
        // return treated as nothing copied.
        return PdfNative.FromWide(buffer, (uint)(Math.Max(0, copied) * 2));
    }

    /// <summary>
    /// FPDFTextCountRects computes the rectangles for the range and FPDFTextGetRect reads them by
    /// index, so the two calls must stay on the same text page.
    /// </summary>
    List<PdfRect> Quads(FpdfTextpageT text, int start, int count)
    {
        var quads = new List<PdfRect>();
        int total = PDFiumCore.fpdf_text.FPDFTextCountRects(text, start, count);
        for (int i = 0; i < total; i++)
        {
            double left = 0, top = 0, right = 0, bottom = 0;
            // A rectangle that pdfium does not return is skipped rather than added as zeros.
            if (PDFiumCore.fpdf_text.FPDFTextGetRect(text, i, ref left, ref top, ref right, ref bottom) != 0)
                quads.Add(PdfNative.Normalize(left, top, right, bottom));
        }
        return quads;
    }

    /// <summary>
    /// An empty or null query gives no hits. Otherwise each page's matches are collected in page
    /// order, each with its start, length and rectangles.
    /// </summary>
    List<SearchHit> Search(string query)
    {
        var hits = new List<SearchHit>();
        if (string.IsNullOrEmpty(query))
            return hits;
        var wide = PdfNative.Wide(query);
        for (int page = 0; page < PageCount; page++)
        {
            var text = Text(page);
            // Flags 0 asks for no match-case or whole-word restriction, and the search starts at
            // character 0.
            var handle = PDFiumCore.fpdf_text.FPDFTextFindStart(text, ref wide[0], 0, 0);
            if (!PdfNative.Alive(handle))
                continue;
            while (PDFiumCore.fpdf_text.FPDFTextFindNext(handle) != 0)
            {
                int start = PDFiumCore.fpdf_text.FPDFTextGetSchResultIndex(handle);
                int count = PDFiumCore.fpdf_text.FPDFTextGetSchCount(handle);
                // Matches of length zero are dropped.
                if (count > 0)
                    hits.Add(new SearchHit(page, start, count, Quads(text, start, count)));
            }
            // The find handle is closed before the next page's Text call closes the text page it
            // belongs to.
            PDFiumCore.fpdf_text.FPDFTextFindClose(handle);
        }
        return hits;
    }

    /// <summary>
    /// Builds the outline tree depth-first: each bookmark's children are read recursively before
    /// moving on to its next sibling.
    /// </summary>
    List<OutlineNode> Children(FpdfBookmarkT parent)
    {
        var nodes = new List<OutlineNode>();
        var bookmark = PDFiumCore.fpdf_doc.FPDFBookmarkGetFirstChild(_document, parent);
        while (PdfNative.Alive(bookmark))
        {
            string title = BookmarkTitle(bookmark);
            int page = -1;
            var dest = PDFiumCore.fpdf_doc.FPDFBookmarkGetDest(_document, bookmark);
            // A bookmark without a direct destination may carry an action that points to one; the
            // page stays -1 when neither gives a destination.
            if (!PdfNative.Alive(dest))
            {
                var action = PDFiumCore.fpdf_doc.FPDFBookmarkGetAction(bookmark);
                if (PdfNative.Alive(action))
                    dest = PDFiumCore.fpdf_doc.FPDFActionGetDest(_document, action);
            }
            if (PdfNative.Alive(dest))
                page = PDFiumCore.fpdf_doc.FPDFDestGetDestPageIndex(_document, dest);
            nodes.Add(new OutlineNode(title, page, Children(bookmark)));
            bookmark = PDFiumCore.fpdf_doc.FPDFBookmarkGetNextSibling(_document, bookmark);
        }
        return nodes;
    }

    /// <summary>
    /// pdfium is first called with no buffer to get the byte length, then again to fill an
    /// unmanaged buffer of that size with UTF-16 text.
    /// </summary>
    static string BookmarkTitle(FpdfBookmarkT bookmark)
    {
        uint length = PDFiumCore.fpdf_doc.FPDFBookmarkGetTitle(bookmark, IntPtr.Zero, 0);
        // The reported length counts the UTF-16 terminator, so two bytes or fewer means an empty
        // title.
        if (length <= 2)
            return "";
        var pointer = Marshal.AllocHGlobal((int)length);
        try
        {
            PDFiumCore.fpdf_doc.FPDFBookmarkGetTitle(bookmark, pointer, length);
            return Marshal.PtrToStringUni(pointer) ?? "";
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Lists the page's links with rectangles in normalized form, an optional destination page
    /// index and an optional URI.
    /// </summary>
    List<PdfLink> Links(int pageIndex)
    {
        var page = Page(pageIndex);
        var links = new List<PdfLink>();
        int start = 0;
        // EnumerateLinks advances start past each link it returns, so the loop ends when it
        // returns 0 or a null link.
        while (PdfNative.EnumerateLinks(page.__Instance, ref start, out var pointer) != 0 && pointer != IntPtr.Zero)
        {
            var link = PdfNative.From<FpdfLinkT>(pointer);
            var rectangle = new FS_RECTF_();
            PDFiumCore.fpdf_doc.FPDFLinkGetAnnotRect(link, rectangle);
            var rect = PdfNative.Normalize(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
            int? destination = null;
            string target = null;
            var dest = PDFiumCore.fpdf_doc.FPDFLinkGetDest(_document, link);
            var action = PDFiumCore.fpdf_doc.FPDFLinkGetAction(link);
            // A direct destination is preferred; only without one is the destination taken from a
            // go-to action.
            if (!PdfNative.Alive(dest) && PdfNative.Alive(action))
                dest = PDFiumCore.fpdf_doc.FPDFActionGetDest(_document, action);
            if (PdfNative.Alive(dest))
                destination = PDFiumCore.fpdf_doc.FPDFDestGetDestPageIndex(_document, dest);
            // The URI is read only for URI actions; other action types leave target null.
            if (PdfNative.Alive(action) && PDFiumCore.fpdf_doc.FPDFActionGetType(action) == PDFACTION_URI)
                target = ActionUri(action);
            links.Add(new PdfLink(rect, destination, target));
        }
        return links;
    }

    /// <summary>
    /// Returns null when pdfium reports no URI bytes; otherwise the bytes are decoded as UTF-8.
    /// </summary>
    string ActionUri(FpdfActionT action)
    {
        uint length = PDFiumCore.fpdf_doc.FPDFActionGetURIPath(_document, action, IntPtr.Zero, 0);
        if (length == 0)
            return null;
        // One extra byte beyond the reported length is allocated for the buffer.
        var pointer = Marshal.AllocHGlobal((int)length + 1);
        try
        {
            PDFiumCore.fpdf_doc.FPDFActionGetURIPath(_document, action, pointer, length);
            return Marshal.PtrToStringUTF8(pointer);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Attachments are numbered by their position; entries pdfium cannot return are skipped but
    /// keep their index for SaveAttachment.
    /// </summary>
    IReadOnlyList<PdfAttachment> Attachments()
    {
        int count = PDFiumCore.fpdf_attachment.FPDFDocGetAttachmentCount(_document);
        var result = new List<PdfAttachment>();
        for (int i = 0; i < count; i++)
        {
            var attachment = PDFiumCore.fpdf_attachment.FPDFDocGetAttachment(_document, i);
            if (!PdfNative.Alive(attachment))
                continue;
            // The name is read into a fixed buffer of 512 UTF-16 units, with its size passed in
            // bytes.
            var buffer = new ushort[512];
            uint byteCount = PDFiumCore.fpdf_attachment.FPDFAttachmentGetName(attachment, ref buffer[0],
                (uint)buffer.Length * 2);
            uint fileLength = 0;
            // A call with no buffer only reports the file's byte length, which is listed without
            // reading the contents.
            PDFiumCore.fpdf_attachment.FPDFAttachmentGetFile(attachment, IntPtr.Zero, 0, ref fileLength);
            result.Add(new PdfAttachment(i, PdfNative.FromWide(buffer, byteCount), fileLength));
        }
        return result;
    }

    int SaveAttachment(int index, string destination)
    {
        var attachment = PDFiumCore.fpdf_attachment.FPDFDocGetAttachment(_document, index);
        uint length = 0;
        // Asks only for the size first; an attachment with no data is written as an empty file at
        // the destination.
        PDFiumCore.fpdf_attachment.FPDFAttachmentGetFile(attachment, IntPtr.Zero, 0, ref length);
        if (length == 0)
        {
            File.WriteAllBytes(destination, []);
            return 0;
        }
        var pointer = Marshal.AllocHGlobal((int)length);
        try
        {
            // The second call fills the buffer and updates length, which then sizes the byte array
            // copied to the file.
            PDFiumCore.fpdf_attachment.FPDFAttachmentGetFile(attachment, pointer, length, ref length);
            var bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, (int)length);
            File.WriteAllBytes(destination, bytes);
            return (int)length;
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Lists every layer name found in the file, marked visible unless it is in _hiddenLayers.
    /// </summary>
    IReadOnlyList<PdfLayer> Layers()
        => LayerNames(_source).Select(name => new PdfLayer(name, !_hiddenLayers.Contains(name))).ToList();

    /// <summary>
    /// Reads the first two million bytes of the source, or the whole file if it is shorter, into a
    /// managed buffer and scans that.
    /// </summary>
    internal static List<string> LayerNames(MappedPdfSource source)
    {
        // A bounded source scan keeps layer discovery inexpensive on large files.
        var bytes = new byte[Math.Min(source.Length, 2_000_000)];
        // Reads the prefix of the mapped file into the buffer, starting at offset 0.
        source.Read(0, bytes);
        return LayerNames(bytes);
    }

    /// <summary>
    /// Finds each optional content group by its type marker, in either spaced or compact form, and
    /// reads the /Name literal string from that group's own object, keeping the first occurrence of
    /// each name in file order.
    /// </summary>
    internal static List<string> LayerNames(ReadOnlySpan<byte> pdf)
    {
        var groupMarker = "/Type /OCG"u8;
        var compactMarker = "/Type/OCG"u8;
        var result = new List<string>();
        int offset = 0;
        while (offset < pdf.Length)
        {
            int found = pdf[offset..].IndexOf(groupMarker);
            int compact = pdf[offset..].IndexOf(compactMarker);
            // Takes whichever of the two markers comes first; index stays negative only when
            // neither is left, which ends the scan.
            int index = found < 0 ? compact : compact < 0 ? found : Math.Min(found, compact);
            if (index < 0)
                break;
            index += offset;
            // The window spans at most 220 bytes on each side of the marker, clipped to the
            // buffer.
            var start = Math.Max(0, index - 220);
            var end = Math.Min(pdf.Length, index + 220);
            // Only this group's own object: a neighbour's /Name is not its name.
            start += Math.Max(0, pdf[start..index].LastIndexOf("obj"u8));
            // The window ends at the first "endobj" after the marker when one lies within the 220
            // bytes.
            var close = pdf[index..end].IndexOf("endobj"u8);
            if (close >= 0)
                end = index + close;
            var window = pdf[start..end];
            var name = PdfName(window);
            if (name is not null && !result.Contains(name))
                result.Add(name);
            // Eight bytes is the length of the compact marker, so the next search starts past the
            // current marker.
            offset = index + 8;
        }
        return result;
    }

    /// <summary>
    /// Returns the text of a parenthesised /Name after skipping line feeds, carriage returns and
    /// spaces; any other value form gives null.
    /// </summary>
    static string PdfName(ReadOnlySpan<byte> window)
    {
        var marker = "/Name"u8;
        int index = window.IndexOf(marker);
        if (index < 0)
            return null;
        index += marker.Length;
        while (index < window.Length && window[index] is 10 or 13 or 32)
            index++;
        if (index >= window.Length)
            return null;
        // Only literal strings are read, up to the first closing parenthesis, and decoded as
        // Latin-1.
        if (window[index] == '(')
        {
            int close = window[(index + 1)..].IndexOf((byte)')');
            return close < 0 ? null : Encoding.Latin1.GetString(window.Slice(index + 1, close));
        }
        return null;
    }

    /// <summary>
    /// Removes every page object that carries a mark whose name is hidden; walking from the last
    /// index down keeps the indices of objects not yet visited unchanged.
    /// </summary>
    void StripHidden(FpdfPageT page)
    {
        for (int i = PDFiumCore.fpdf_edit.FPDFPageCountObjects(page) - 1; i >= 0; i--)
        {
            var obj = PDFiumCore.fpdf_edit.FPDFPageGetObject(page, i);
            if (!PdfNative.Alive(obj))
                continue;
            int marks = PDFiumCore.fpdf_edit.FPDFPageObjCountMarks(obj);
            for (int m = 0; m < marks; m++)
            {
                var mark = PDFiumCore.fpdf_edit.FPDFPageObjGetMark(obj, (uint)m);
                // One matching mark is enough: the object is removed and destroyed and the
                // remaining marks are not read.
                if (_hiddenLayers.Contains(MarkName(mark)))
                {
                    PDFiumCore.fpdf_edit.FPDFPageRemoveObject(page, obj);
                    PDFiumCore.fpdf_edit.FPDFPageObjDestroy(obj);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Reads up to 128 bytes into a pinned buffer: the mark's Name parameter when present, else the
    /// mark's own name.
    /// </summary>
    static string MarkName(FpdfPageobjectmarkT mark)
    {
        var buffer = new byte[128];
        var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            uint length = 0;
            // An /OC mark's tag is OC; the layer's own name is the /Name of its property dictionary.
            if (PDFiumCore.fpdf_edit.FPDFPageObjMarkGetParamStringValue(mark, "Name", pin.AddrOfPinnedObject(),
                    (uint)buffer.Length, ref length) == 0)
                PDFiumCore.fpdf_edit.FPDFPageObjMarkGetName(mark, pin.AddrOfPinnedObject(), (uint)buffer.Length,
                    ref length);
            int count = (int)Math.Min(length, (uint)buffer.Length);
            // The bytes are decoded as UTF-16 and trailing zero characters, such as the
            // terminator, are trimmed.
            return Encoding.Unicode.GetString(buffer, 0, count).TrimEnd('\0');
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>
    /// Public so callers can flag unsaved changes; every edit in this class also calls it after its
    /// native work succeeds.
    /// </summary>
    public void MarkDirty() => IsDirty = true;

    void RequireCanAnnotate()
    {
        if (!CanAnnotate)
            throw new InvalidOperationException("Annotations are not allowed.");
    }

    void RequireCanFillForm()
    {
        if (!CanFillForm)
            throw new InvalidOperationException("Form filling is not allowed.");
    }

    void RequireCanModify()
    {
        if (!CanModify)
            throw new InvalidOperationException("Document changes are not allowed.");
    }

    /// <summary>
    /// Maps open failures to results: a missing password gives NeedsPassword(false), a wrong one
    /// NeedsPassword(true), other open errors Broken, and anything else is rethrown after disposal.
    /// </summary>
    public static async Task<OpenResult> OpenAsync(string path, string password,
        CancellationToken cancellationToken = default)
    {
        // The native library must be ready before the worker thread starts opening the document.
        PdfNative.EnsureLibrary();
        var session = new DocumentSession(path, password);
        try
        {
            // Waits for the worker's open step; cancelling this wait does not stop the open, and
            // the general catch disposes the session.
            await session._worker.Ready.WaitAsync(cancellationToken);
            return new OpenResult.Ready(session);
        }
        catch (PdfOpenException ex) when (ex.Error == PdfOpenError.PasswordRequired)
        {
            // Every failed open disposes the session so that its worker thread is stopped and
            // joined.
            await session.DisposeAsync();
            return new OpenResult.NeedsPassword(Rejected: false);
        }
        catch (PdfOpenException ex) when (ex.Error == PdfOpenError.WrongPassword)
        {
            await session.DisposeAsync();
            return new OpenResult.NeedsPassword(Rejected: true);
        }
        catch (PdfOpenException ex)
        {
            await session.DisposeAsync();
            return new OpenResult.Broken(ex.Error);
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
    }

    public Task<PageGeometry> GetPageAsync(int page, CancellationToken cancellationToken = default)
        => InvokeAsync(() => ReadGeometry(page), cancellationToken);

    public Task<IReadOnlyList<PageGeometry>> GetGeometriesAsync(
        CancellationToken cancellationToken = default)
        => InvokeAsync<IReadOnlyList<PageGeometry>>(
            () => [.. Enumerable.Range(0, PageCount).Select(ReadGeometry)], cancellationToken);

    public Task<RenderedTile> RenderTileAsync(TileRequest request,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() => RenderTile(request), cancellationToken);

    public Task<RenderedTile> RenderPageAsync(int page, int rotation, double pixelsPerPoint, bool night,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            // Computes the displayed page size at the combined rotation, then asks for one tile
            // large enough to hold the whole page.
            var geometry = ReadGeometry(page);
            int angle = Norm(geometry.Rotation + rotation);
            double pageWidth = angle is 1 or 3 ? geometry.Height : geometry.Width;
            double pageHeight = angle is 1 or 3 ? geometry.Width : geometry.Height;
            int width = Math.Max(1, (int)Math.Ceiling(pageWidth * pixelsPerPoint));
            int height = Math.Max(1, (int)Math.Ceiling(pageHeight * pixelsPerPoint));
            // Row and column 0 with a tile side equal to the larger dimension yields the entire
            // page as a single tile.
            return RenderTile(new TileRequest(page, rotation, pixelsPerPoint, 0, 0,
                Math.Max(width, height), night, 0, Annotations: true));
        }, cancellationToken);

    public Task SaveAsync(string path, bool incremental, CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            Save(path, incremental);
            return 0;
        }, cancellationToken);

    /// <summary>
    /// The first call closes the handles on the worker and stops the thread; later calls return at
    /// once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _lifetime.Cancel();
        try
        {
            // Queued even while the document is still opening, so that it closes once open.
            var closing = _worker.InvokeAsync(() =>
            {
                CloseHandles();
                return 0;
            });
            // The close is awaited only after a successful open; if the open failed, the worker
            // thread ended without draining the queue and the close would never run.
            if (_worker.Ready.IsCompletedSuccessfully)
                await closing;
        }
        catch
        {
        }
        // Stops new work and waits for the thread to finish any queued items, so this can block
        // until the open and the close have both run.
        _worker.Complete();
        _lifetime.Dispose();
    }

    void Reopen(string path, string password)
    {
        OpenHandles(path, password, false);
    }

    /// <summary>
    /// Replaces any open document with the file at path. Errors throw PdfOpenException, and the
    /// handles opened before the error stay set for the caller to close.
    /// </summary>
    void OpenHandles(string path, string password, bool probeOnly)
    {
        // Existing handles are released first because only one document, form environment and
        // source are held at a time.
        CloseHandles();
        Path = path;
        _password = password;
        _source = MappedPdfSource.Open(path);
        // A null password is passed to pdfium as an empty string.
        var document = PDFiumCore.fpdfview.FPDF_LoadCustomDocument(_source.Access, password ?? "");
        if (!PdfNative.Alive(document))
        {
            var error = PDFiumCore.fpdfview.FPDF_GetLastError();
            _source.Dispose();
            _source = null;
            // ErrPassword with no password given becomes PasswordRequired, and with a password
            // given becomes WrongPassword; ErrFile becomes Io and every other code Corrupt.
            throw new PdfOpenException(error switch
            {
                PdfNative.ErrFile => PdfOpenError.Io,
                PdfNative.ErrPassword when password is null => PdfOpenError.PasswordRequired,
                PdfNative.ErrPassword => PdfOpenError.WrongPassword,
                _ => PdfOpenError.Corrupt,
            });
        }

        _document = document;
        _formInfo = PdfNative.CreateFormInfo();
        _form = PDFiumCore.fpdf_formfill.FPDFDOC_InitFormFillEnvironment(_document, _formInfo);
        PageCount = PDFiumCore.fpdfview.FPDF_GetPageCount(_document);
        // A document that loads but reports no pages is treated as corrupt.
        if (PageCount <= 0)
            throw new PdfOpenException(PdfOpenError.Corrupt);
        uint permissions = PDFiumCore.fpdfview.FPDF_GetDocPermissions(_document);
        // Permission bits are numbered from 1 as in the PDF permission flags, so bit n is 1 << (n
        // - 1); for example Print, bit 3, is 4.
        const uint Modify = 1U << (4 - 1);
        const uint ExtractGraphics = 1U << (5 - 1);
        const uint Annotate = 1U << (6 - 1);
        const uint ModifyForms = 1U << (9 - 1);
        const uint Print = 1U << (3 - 1);
        CanPrint = (permissions & Print) != 0;
        CanModify = (permissions & Modify) != 0;
        CanCopy = (permissions & ExtractGraphics) != 0;
        CanAnnotate = (permissions & Annotate) != 0;
        // Form filling is allowed by either the form-fill bit or the annotate bit.
        CanFillForm = (permissions & (ModifyForms | Annotate)) != 0;
        // Any permission value other than all bits set, or a supplied password, counts as
        // encrypted.
        IsEncrypted = password is not null || permissions != uint.MaxValue;
    }

    /// <summary>
    /// Closes in dependency order: the page and text page, then the font, the form environment and
    /// the document, and only then the font's pinned bytes and the mapped source they relied on.
    /// </summary>
    void CloseHandles()
    {
        ClosePage();
        if (PdfNative.Alive(_font))
            PDFiumCore.fpdf_edit.FPDFFontClose(_font);
        if (PdfNative.Alive(_form))
            PDFiumCore.fpdf_formfill.FPDFDOC_ExitFormFillEnvironment(_form);
        if (PdfNative.Alive(_document))
            PDFiumCore.fpdfview.FPDF_CloseDocument(_document);
        _form = null;
        _formInfo = null;
        _document = null;
        // The pinned font bytes are released after the document that used the font is closed.
        if (_fontPin is { } pin)
            pin.Free();
        _fontPin = null;
        _fontBytes = null;
        _font = null;
        _source?.Dispose();
        _source = null;
        PageCount = 0;
    }

    /// <summary>
    /// Closes the page only when it is a stripped paint copy, so ordinary reads, edits and saves
    /// never work on a page missing hidden-layer objects.
    /// </summary>
    void DiscardPaintPage()
    {
        if (!_paintStripped)
            return;
        ClosePage();
        _paintStripped = false;
    }

    /// <summary>
    /// Returns the page handle for index, reusing the cached one when possible; an index outside
    /// 0..PageCount-1 throws.
    /// </summary>
    FpdfPageT Page(int index)
    {
        DiscardPaintPage();
        if (index < 0 || index >= PageCount)
            throw new ArgumentOutOfRangeException(nameof(index));
        // The page is reused only when it is the requested page and still alive; otherwise the old
        // page and its text page are closed first.
        if (_openPage == index && PdfNative.Alive(_page))
            return _page;
        ClosePage();
        _page = PDFiumCore.fpdfview.FPDF_LoadPage(_document, index);
        if (!PdfNative.Alive(_page))
            throw new PdfOpenException(PdfOpenError.Corrupt);
        // The form environment is told about each loaded page, and ClosePage tells it again before
        // the page closes.
        if (PdfNative.Alive(_form))
            PDFiumCore.fpdf_formfill.FORM_OnAfterLoadPage(_page, _form);
        _openPage = index;
        return _page;
    }

    /// <summary>
    /// Reuses the stripped page only when it is the same page and was stripped for the current
    /// hidden set; otherwise a plain page is loaded and stripped anew.
    /// </summary>
    FpdfPageT PageForPaint(int index)
    {
        if (_paintStripped && _openPage == index && _paintGeneration == _hiddenGeneration
            && PdfNative.Alive(_page))
            return _page;
        var page = Page(index);
        // With no hidden layers the plain page is returned and _paintStripped stays false, so
        // other access keeps using it.
        if (_hiddenLayers.Count > 0)
        {
            StripHidden(page);
            _paintStripped = true;
            _paintGeneration = _hiddenGeneration;
        }
        return page;
    }

    /// <summary>
    /// Closes the text page before its page, and notifies the form environment before closing the
    /// page, then clears both indices.
    /// </summary>
    void ClosePage()
    {
        if (PdfNative.Alive(_text))
            PDFiumCore.fpdf_text.FPDFTextClosePage(_text);
        _text = null;
        _textPage = -1;
        if (PdfNative.Alive(_page))
        {
            if (PdfNative.Alive(_form))
                PDFiumCore.fpdf_formfill.FORM_OnBeforeClosePage(_page, _form);
            PDFiumCore.fpdfview.FPDF_ClosePage(_page);
        }
        _page = null;
        _openPage = -1;
    }

    PageGeometry ReadGeometry(int index) => Geometry(Page(index));

    /// <summary>
    /// Returns the page size without /Rotate applied, plus the page's quarter-turn rotation.
    /// </summary>
    static PageGeometry Geometry(FpdfPageT page)
    {
        // pdfium's page size already includes the page's /Rotate; the geometry holds the unrotated size.
        double width = PDFiumCore.fpdfview.FPDF_GetPageWidthF(page);
        double height = PDFiumCore.fpdfview.FPDF_GetPageHeightF(page);
        int rotation = PDFiumCore.fpdf_edit.FPDFPageGetRotation(page);
        // Example: a 595 by 842 page with /Rotate 1 is reported by pdfium as 842 by 595; the
        // geometry holds 595 by 842 with rotation 1.
        return rotation is 1 or 3 ? new PageGeometry(height, width, rotation) : new PageGeometry(width, height, rotation);
    }

    /// <summary>
    /// Renders one square-grid tile of the page at the requested scale into a managed BGRA buffer,
    /// with form fields drawn over the page content.
    /// </summary>
    RenderedTile RenderTile(TileRequest request)
    {
        var page = PageForPaint(request.PageIndex);
        var geometry = Geometry(page);
        // The displayed orientation combines the page's own rotation with the requested turns; odd
        // quarter turns swap width and height.
        int pageRotation = Norm(geometry.Rotation + request.Rotation);
        double pageWidth = pageRotation is 1 or 3 ? geometry.Height : geometry.Width;
        double pageHeight = pageRotation is 1 or 3 ? geometry.Width : geometry.Height;
        // Example: a 612 by 792 page at 2 pixels per point and no rotation is 1224 by 1584 pixels;
        // ceiling and Math.Max keep each side at least one pixel.
        int fullWidth = Math.Max(1, (int)Math.Ceiling(pageWidth * request.PixelsPerPoint));
        int fullHeight = Math.Max(1, (int)Math.Ceiling(pageHeight * request.PixelsPerPoint));
        int originX = request.Column * request.TileSize;
        int originY = request.Row * request.TileSize;
        // A tile whose origin lies past the page edge returns a single pixel of zeros instead of
        // rendering.
        if (originX >= fullWidth || originY >= fullHeight)
            return new RenderedTile
            {
                Bgra = new byte[4], Width = 1, Height = 1, Stride = 4, Generation = request.Generation,
            };
        // Edge tiles are cut to the page; at tile size 512, column 2 of a 1224-pixel-wide page
        // starts at 1024 and is 200 pixels wide.
        int width = Math.Min(request.TileSize, fullWidth - originX);
        int height = Math.Min(request.TileSize, fullHeight - originY);
        int stride = width * 4;
        var bytes = new byte[stride * height];
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            // The pdfium bitmap writes straight into the pinned managed array, so the pin must
            // outlive the bitmap.
            var bitmap = PDFiumCore.fpdfview.FPDFBitmapCreateEx(width, height, PdfNative.BitmapBgra,
                pin.AddrOfPinnedObject(), stride);
            // Fills the tile with opaque white so transparent page areas come out as paper.
            PDFiumCore.fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, width, height, 0xFFFFFFFFU);
            int flags = FPDF_LCD_TEXT
                        | (request.Annotations ? FPDF_ANNOT : 0)
                        | (request.ForPrint ? FPDF_PRINTING : 0);
            // The full page is laid out at negative offsets so only the tile's region lands in the
            // bitmap; pdfium applies the page's own rotation, so only the requested turns are
            // passed.
            PDFiumCore.fpdfview.FPDF_RenderPageBitmap(bitmap, page, -originX, -originY, fullWidth, fullHeight,
                Norm(request.Rotation), flags);
            // Form fields are drawn after the page content, with the same offsets, size, rotation
            // and flags.
            if (PdfNative.Alive(_form))
                PDFiumCore.fpdf_formfill.FPDF_FFLDraw(_form, bitmap, page, -originX, -originY,
                    fullWidth, fullHeight, Norm(request.Rotation), flags);
            PDFiumCore.fpdfview.FPDFBitmapDestroy(bitmap);
        }
        finally
        {
            pin.Free();
        }
        // Night mode is applied to the finished pixels after the native bitmap is destroyed and
        // the pin released.
        if (request.Night)
            NightMode.Apply(bytes, width, height, stride);
        return new RenderedTile { Bgra = bytes, Width = width, Height = height, Stride = stride,
            Generation = request.Generation };
    }

    /// <summary>
    /// Drops any stripped paint page, then saves and clears IsDirty only when the save returns
    /// without throwing.
    /// </summary>
    void Save(string path, bool incremental)
    {
        DiscardPaintPage();
        // A blank path saves over the currently open file.
        string destination = string.IsNullOrWhiteSpace(path) ? Path : path;
        // Paths are compared as full paths ignoring case; an incremental save is tried only onto
        // the open file itself.
        bool sameFile = string.Equals(System.IO.Path.GetFullPath(destination),
            System.IO.Path.GetFullPath(Path), StringComparison.OrdinalIgnoreCase);
        // When the incremental attempt returns false, the code falls through to a full copy.
        if (sameFile && incremental && TryIncremental(destination))
        {
            IsDirty = false;
            return;
        }
        ReplaceWithFullCopy(destination);
        IsDirty = false;
    }

    /// <summary>
    /// Writes a full copy to a temporary file, closes the handles so the open file can be replaced,
    /// moves the copy over the destination and reopens from it.
    /// </summary>
    void ReplaceWithFullCopy(string dest)
    {
        var bytes = SaveBytes(_document, FPDF_NO_INCREMENTAL);
        // The temporary file sits beside the destination and is deleted in the finally block
        // whatever happens.
        string temp = dest + ".fenrinor-tmp";
        string password = _password;
        try
        {
            File.WriteAllBytes(temp, bytes);
            // Handles are closed before the move because the mapped source keeps the current file
            // open.
            CloseHandles();
            try
            {
                File.Move(temp, dest, overwrite: true);
            }
            catch
            {
                // If the move fails, the original file is reopened, so the session keeps a
                // document while the error propagates.
                TryReopen(Path, password);
                throw;
            }
            OpenSaved(dest, password);
        }
        finally
        {
            TryDelete(temp);
        }
    }

    /// <summary>
    /// Returns true once an incremental save has replaced dest and been reopened; false sends Save
    /// to a full copy, and save errors after the handles close are thrown as PdfSaveException.
    /// </summary>
    bool TryIncremental(string dest)
    {
        string temp = dest + ".fenrinor-inc";
        string password = _password;
        try
        {
            // The annotation count of the open document is the reference for checking the written
            // file.
            int before = CountAnnotations();
            var bytes = SaveBytes(_document, FPDF_INCREMENTAL);
            // Output that starts with '%' is taken as a whole file; any other output is appended
            // to a copy of the current file.
            bool appended = bytes.Length > 4 && bytes[0] == '%';
            if (appended)
            {
                File.WriteAllBytes(temp, bytes);
            }
            else
            {
                File.Copy(dest, temp, overwrite: true);
                using var stream = new FileStream(temp, FileMode.Append, FileAccess.Write,
                    FileShare.Read);
                stream.Write(bytes);
            }
            // The written file is opened independently and its annotations counted; a file that
            // cannot be opened counts as -1.
            int after = CountAnnotations(temp, _password);
            // Fewer annotations than before, including -1 from a file that would not open, rejects
            // the incremental result.
            if (after < before)
                return false;
            // From here the handles are closed, so any failure must reopen a file or throw.
            CloseHandles();
            try
            {
                File.Move(temp, dest, overwrite: true);
            }
            catch (Exception ex)
            {
                TryReopen(dest, password);
                throw new PdfSaveException("The saved copy could not replace the file.", ex);
            }
            OpenSaved(dest, password);
            return true;
        }
        catch (PdfSaveException)
        {
            throw;
        }
        catch
        {
            // For other errors, the document is reopened if it was closed; if it still cannot be
            // opened the error is rethrown, otherwise a full copy is tried.
            if (!PdfNative.Alive(_document))
                TryReopen(dest, password);
            if (!PdfNative.Alive(_document))
                throw;
            return false;
        }
        finally
        {
            TryDelete(temp);
        }
    }

    /// <summary>
    /// Tries the reopen twice; if both fail, the file is already saved but the session holds no
    /// document, which SavedWithoutSession reports.
    /// </summary>
    void OpenSaved(string dest, string password)
    {
        Exception last = null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                OpenHandles(dest, password, false);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }
        throw new PdfSaveException("Saved file could not be reopened.", last)
        {
            SavedWithoutSession = true,
        };
    }

    /// <summary>
    /// Best-effort reopen used on failure paths; errors are swallowed and callers check _document
    /// afterwards.
    /// </summary>
    void TryReopen(string path, string password)
    {
        try {OpenHandles(path, password, false);}
        catch {}
    }

    /// <summary>
    /// Best-effort removal of a temporary file; errors are ignored.
    /// </summary>
    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Counts by loading each page in turn through Page, so afterwards only the last page stays
    /// cached.
    /// </summary>
    int CountAnnotations()
    {
        int total = 0;
        for (int i = 0; i < PageCount; i++)
            total += PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(Page(i));
        return total;
    }

    /// <summary>
    /// Opens the file with its own mapped source and document, separate from the session's handles,
    /// and closes both before returning.
    /// </summary>
    static int CountAnnotations(string path, string password)
    {
        using var source = MappedPdfSource.Open(path);
        var document = PDFiumCore.fpdfview.FPDF_LoadCustomDocument(source.Access, password ?? "");
        if (!PdfNative.Alive(document))
            return -1;
        try
        {
            int pages = PDFiumCore.fpdfview.FPDF_GetPageCount(document);
            int total = 0;
            for (int i = 0; i < pages; i++)
            {
                var page = PDFiumCore.fpdfview.FPDF_LoadPage(document, i);
                total += PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(page);
                PDFiumCore.fpdfview.FPDF_ClosePage(page);
            }
            return total;
        }
        finally
        {
            PDFiumCore.fpdfview.FPDF_CloseDocument(document);
        }
    }

    /// <summary>
    /// pdfium calls WriteBlock once per chunk; each chunk is copied from native memory into a
    /// MemoryStream, and returning 1 lets the save go on.
    /// </summary>
    static byte[] SaveBytes(FpdfDocumentT document, uint flags)
    {
        var stream = new MemoryStream();
        var writer = new FPDF_FILEWRITE_
        {
            Version = 1,
            WriteBlock = (_, data, size) =>
            {
                var buffer = new byte[(int)size];
                Marshal.Copy(data, buffer, 0, (int)size);
                stream.Write(buffer);
                return 1;
            }
        };
        // A zero return from FPDF_SaveAsCopy means the save failed, and nothing is returned.
        if (PDFiumCore.fpdf_save.FPDF_SaveAsCopy(document, writer, flags) == 0)
            throw new PdfSaveException();
        return stream.ToArray();
    }

    // Every public operation performs its native work on the document thread.
    Task<T> InvokeAsync<T>(Func<T> work, CancellationToken cancellationToken = default)
    {
        // Calls after disposal throw at once instead of queueing.
        if (_disposed != 0)
            throw new ObjectDisposedException(nameof(DocumentSession));
        return _worker.InvokeAsync(work, cancellationToken);
    }

    /// <summary>
    /// Maps any quarter-turn count into 0..3; for example -1 becomes 3 and 5 becomes 1.
    /// </summary>
    static int Norm(int rotation) => ((rotation % 4) + 4) % 4;

    // ------------------------------------------------------------------ marks

    public Task<IReadOnlyList<PdfAnnotation>> GetAnnotationsAsync(int page,
        CancellationToken cancellationToken = default)
        => InvokeAsync<IReadOnlyList<PdfAnnotation>>(() => Annotations(page), cancellationToken);

    public Task AddTextMarkupAsync(int page, TextMarkup kind, IReadOnlyList<PdfRect> quads, string contents,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            // The permission check runs on the worker before the edit, so a refused edit throws
            // through the returned task and leaves IsDirty unchanged.
            RequireCanAnnotate();
            int index = AddMarkup(page, kind, quads, contents);
            MarkDirty();
            return index;
        }, cancellationToken);

    public Task AddNoteAsync(int page, double x, double y, string contents,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanAnnotate();
            int index = AddNote(page, x, y, contents);
            MarkDirty();
            return index;
        }, cancellationToken);

    public Task AddFreeTextAsync(int page, PdfRect rect, string contents,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanAnnotate();
            int index = AddFreeText(page, rect, contents);
            MarkDirty();
            return index;
        }, cancellationToken);

    public Task AddInkAsync(int page, IReadOnlyList<PdfPoint> points,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanAnnotate();
            int index = AddInk(page, points);
            MarkDirty();
            return index;
        }, cancellationToken);

    public Task AddSignatureAppearanceAsync(int page, PdfRect rect, IReadOnlyList<PdfPoint> inkPoints, string imagePath,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanAnnotate();
            int index = AddSignatureAppearance(page, rect, inkPoints, imagePath);
            MarkDirty();
            return index;
        }, cancellationToken);

    public Task DeleteAnnotationAsync(int page, int index, CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanAnnotate();
            // Removes by position, the same index that Annotations and the Add methods report.
            PDFiumCore.fpdf_annot.FPDFPageRemoveAnnot(Page(page), index);
            MarkDirty();
            return 0;
        }, cancellationToken);

    // ----------------------------------------------------------- form fields

    public Task<IReadOnlyList<PdfField>> GetFieldsAsync(int page,
        CancellationToken cancellationToken = default)
        => InvokeAsync<IReadOnlyList<PdfField>>(() => Fields(page), cancellationToken);

    public Task SetFieldTextAsync(int page, int index, string value,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanFillForm();
            // Writes the value into the annotation at index on the page, then flags the document
            // as changed.
            int result = SetFieldText(page, index, value);
            MarkDirty();
            return result;
        }, cancellationToken);

    public Task ToggleFieldAsync(int page, double x, double y,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanFillForm();
            var pg = Page(page);
            // A left button press and release at page coordinates lets the form environment toggle
            // whatever field is under the point.
            PDFiumCore.fpdf_formfill.FORM_OnLButtonDown(_form, pg, 0, x, y);
            PDFiumCore.fpdf_formfill.FORM_OnLButtonUp(_form, pg, 0, x, y);
            MarkDirty();
            return 0;
        }, cancellationToken);

    // ------------------------------------------------------------ page ops

    public Task RotatePageAsync(int page, int quarterTurns,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanModify();
            var loaded = Page(page);
            // The new rotation is the current one plus the quarter turns, wrapped by Norm; for
            // example 3 plus 2 gives 1.
            int rotation = Norm(PDFiumCore.fpdf_edit.FPDFPageGetRotation(loaded) + quarterTurns);
            PDFiumCore.fpdf_edit.FPDFPageSetRotation(loaded, rotation);
            // The page is closed so the next load reads the new rotation.
            ClosePage();
            MarkDirty();
            return rotation;
        }, cancellationToken);

    public Task DeletePageAsync(int page, CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanModify();
            // The cached page is closed before deletion, since it may be the page being removed.
            ClosePage();
            PDFiumCore.fpdf_edit.FPDFPageDelete(_document, page);
            // PageCount is read back from the document rather than decremented.
            PageCount = PDFiumCore.fpdfview.FPDF_GetPageCount(_document);
            MarkDirty();
            return PageCount;
        }, cancellationToken);

    public Task MovePageAsync(int from, int to, CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanModify();
            // Builds the full page order with one page moved, for example from 0 to 2 in four
            // pages: [1, 2, 0, 3]. A target outside the range is clamped to the ends.
            var order = Enumerable.Range(0, PageCount).ToList();
            int moved = order[from];
            order.RemoveAt(from);
            order.Insert(Math.Clamp(to, 0, order.Count), moved);
            Reorder([.. order]);
            MarkDirty();
            return PageCount;
        }, cancellationToken);

    // Writes a new file from the named pages; the open document's own file is
    // untouched. An empty selection makes an empty document.
    public Task ExtractPagesAsync(IReadOnlyList<int> pages, string destination,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            var order = pages.ToArray();
            var output = PDFiumCore.fpdf_edit.FPDF_CreateNewDocument();
            // The selected zero-based page indices are imported in the given order at the start of
            // the new document.
            if (order.Length != 0)
                PDFiumCore.fpdf_ppo.FPDF_ImportPagesByIndex(output, _document,
                    ref order[0], (uint)order.Length, 0);
            try {File.WriteAllBytes(destination, SaveBytes(output, FPDF_NO_INCREMENTAL));}
            finally {PDFiumCore.fpdfview.FPDF_CloseDocument(output);}
            return order.Length;
        }, cancellationToken);

    public Task MergeAsync(string otherPath, string password,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanModify();
            // The other document's pages are appended after the current last page.
            Merge(otherPath, password);
            MarkDirty();
            return PageCount;
        }, cancellationToken);

    public Task InsertImageAsync(string imagePath,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanModify();
            InsertImageAsNewPage(imagePath);
            MarkDirty();
            return PageCount;
        }, cancellationToken);

    public Task PlaceImageOnPageAsync(int page, string imagePath, PdfRect rect,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanModify();
            PlaceImageOnPage(page, imagePath, rect);
            MarkDirty();
            return 0;
        }, cancellationToken);

    public Task ExportPngAsync(int page, string destination, int dpi,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            // DPI below 36 is raised to 36; the scale is pixels per point, so 300 dpi gives about
            // 4.17.
            double scale = Math.Max(36, dpi) / 72.0;
            // One tile of up to 20000 pixels per side holds the page; a larger page is cut to that
            // size.
            var tile = RenderTile(new TileRequest(page, 0, scale, 0, 0, 20000, false, 0,
                Annotations: true));
            PngWriter.Write(destination, tile.Bgra, tile.Width, tile.Height, tile.Stride);
            return tile.Width;
        }, cancellationToken);

    public Task<IReadOnlyList<PdfSignatureInfo>> GetSignaturesAsync(
        CancellationToken cancellationToken = default)
        => InvokeAsync<IReadOnlyList<PdfSignatureInfo>>(Signatures, cancellationToken);

    /// <summary>Runs the built-in Windows OCR over one page and adds an invisible
    /// text layer.</summary>
    public async Task<int> ApplyOcrAsync(int page, string language,
        CancellationToken cancellationToken = default)
    {
        // The OCR scale is about 2.78 pixels per point, so a 612-point-wide page renders 1700
        // pixels wide.
        var geometry = await GetPageAsync(page, cancellationToken);
        // ~200 dpi.
        const double scale = 200.0 / 72.0;
        // Rendering, recognition and insertion are three separate steps; recognition runs off the
        // worker thread between the two queued steps.
        var tile = await RenderPageAsync(page, 0, scale, false, cancellationToken);
        var result = await RecognizeAsync(tile, language);
        // -1 means no OCR engine was available, 0 means nothing was recognised, and otherwise the
        // recognised word count is returned.
        if (!result.Available)
            return -1;
        if (result.Words.Count == 0)
            return 0;
        await InvokeAsync(() =>
        {
            RequireCanModify();
            // The pixel boxes are converted back to points with the same scale and page height
            // used for rendering.
            InsertWords(page, result.Words, scale, geometry.Height);
            MarkDirty();
            return 0;
        }, cancellationToken);
        return result.Words.Count;
    }

    /// <summary>
    /// Lists every annotation on the page with its index, subtype, normalized rectangle and up to
    /// 1024 UTF-16 units of Contents, closing each handle after reading.
    /// </summary>
    List<PdfAnnotation> Annotations(int pageIndex)
    {
        var page = Page(pageIndex);
        int count = PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(page);
        var list = new List<PdfAnnotation>();
        for (int i = 0; i < count; i++)
        {
            var annot = PDFiumCore.fpdf_annot.FPDFPageGetAnnot(page, i);
            int subtype = PDFiumCore.fpdf_annot.FPDFAnnotGetSubtype(annot);
            var rect = new FS_RECTF_();
            PDFiumCore.fpdf_annot.FPDFAnnotGetRect(annot, rect);
            var bounds = PdfNative.Normalize(rect.Left, rect.Top, rect.Right, rect.Bottom);
            var text = new ushort[1024];
            uint length = PDFiumCore.fpdf_annot.FPDFAnnotGetStringValue(annot, "Contents", ref text[0],
                (uint)text.Length * 2);
            list.Add(new PdfAnnotation(i, subtype, bounds, PdfNative.FromWide(text, length)));
            PDFiumCore.fpdf_annot.FPDFPageCloseAnnot(annot);
        }
        return list;
    }

    /// <summary>
    /// Returns -1 without touching the page when there are no quads. Otherwise it returns the new
    /// annotation's index, taken as the last one on the page.
    /// </summary>
    int AddMarkup(int pageIndex, TextMarkup kind, IReadOnlyList<PdfRect> quads, string contents)
    {
        if (quads.Count == 0)
            return -1;
        int subtype = kind switch
        {
            TextMarkup.Strikeout => FPDF_ANNOT_STRIKEOUT,
            TextMarkup.Underline => FPDF_ANNOT_UNDERLINE,
            _ => FPDF_ANNOT_HIGHLIGHT,
        };
        var page = Page(pageIndex);
        var annot = PDFiumCore.fpdf_annot.FPDFPageCreateAnnot(page, subtype);
        if (!PdfNative.Alive(annot))
            throw new InvalidOperationException("Annotation was not created, count=" +
                PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(page));
        // The annotation rectangle is the union of all quads; each quad also becomes an attachment
        // point.
        var bounds = quads[0];
        foreach (var quad in quads)
        {
            bounds = new PdfRect(Math.Min(bounds.Left, quad.Left), Math.Min(bounds.Bottom, quad.Bottom),
                Math.Max(bounds.Right, quad.Right), Math.Max(bounds.Top, quad.Top));
            PDFiumCore.fpdf_annot.FPDFAnnotAppendAttachmentPoints(annot, PdfNative.Quad(quad));
        }
        PDFiumCore.fpdf_annot.FPDFAnnotSetRect(annot, PdfNative.Rect(bounds));
        Paint(annot, kind switch
        {
            TextMarkup.Strikeout => (229, 57, 53),
            TextMarkup.Underline => (30, 136, 229),
            _ => (255, 235, 59),
        });
        SetContents(annot, contents);
        PDFiumCore.fpdf_annot.FPDFAnnotSetFlags(annot, FPDF_ANNOT_FLAG_PRINT);
        PDFiumCore.fpdf_annot.FPDFPageCloseAnnot(annot);
        // The new annotation's index is taken as the last position in the page's annotation list.
        return PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(page) - 1;
    }

    int AddNote(int pageIndex, double x, double y, string contents)
    {
        var page = Page(pageIndex);
        var annot = PDFiumCore.fpdf_annot.FPDFPageCreateAnnot(page, FPDF_ANNOT_TEXT);
        PDFiumCore.fpdf_annot.FPDFAnnotSetRect(annot,
            PdfNative.Rect(new PdfRect(x, y, x + 24, y + 24)));
        Paint(annot, (255, 213, 79));
        SetContents(annot, contents);
        PDFiumCore.fpdf_annot.FPDFAnnotSetFlags(annot, FPDF_ANNOT_FLAG_PRINT);
        PDFiumCore.fpdf_annot.FPDFPageCloseAnnot(annot);
        return PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(page) - 1;
    }

    int AddFreeText(int pageIndex, PdfRect rect, string contents)
    {
        var page = Page(pageIndex);
        var annot = PDFiumCore.fpdf_annot.FPDFPageCreateAnnot(page,
            FPDF_ANNOT_FREETEXT);
        PDFiumCore.fpdf_annot.FPDFAnnotSetRect(annot, PdfNative.Rect(rect));
        Paint(annot, (33, 33, 33));
        SetContents(annot, contents);
        PDFiumCore.fpdf_annot.FPDFAnnotSetFlags(annot, FPDF_ANNOT_FLAG_PRINT);
        PDFiumCore.fpdf_annot.FPDFPageCloseAnnot(annot);
        return PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(page) - 1;
    }

    /// <summary>
    /// Returns -1 for an empty point list; otherwise it creates an ink annotation whose rectangle
    /// bounds all points and adds them as one stroke.
    /// </summary>
    unsafe int AddInk(int pageIndex, IReadOnlyList<PdfPoint> points)
    {
        if (points.Count == 0)
            return -1;
        var page = Page(pageIndex);
        var annot = PDFiumCore.fpdf_annot.FPDFPageCreateAnnot(page, FPDF_ANNOT_INK);
        var bounds = new PdfRect(points.Min(p => p.X), points.Min(p => p.Y),
            points.Max(p => p.X), points.Max(p => p.Y));
        PDFiumCore.fpdf_annot.FPDFAnnotSetRect(annot, PdfNative.Rect(bounds));
        // The points are written as interleaved x, y floats in unmanaged memory for the native ink
        // call, which takes the point count.
        var pointer = Marshal.AllocHGlobal(points.Count * 2 * sizeof(float));
        try
        {
            var floats = (float*)pointer;
            for (int i = 0; i < points.Count; i++)
            {
                floats[i * 2] = (float)points[i].X;
                floats[i * 2 + 1] = (float)points[i].Y;
            }
            PdfNative.AddInkStroke(annot.__Instance, pointer, (nuint)points.Count);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
        Paint(annot, (13, 71, 161));
        PDFiumCore.fpdf_annot.FPDFAnnotSetFlags(annot, FPDF_ANNOT_FLAG_PRINT);
        PDFiumCore.fpdf_annot.FPDFPageCloseAnnot(annot);
        return PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(page) - 1;
    }

    /// <summary>
    /// Creates a stamp annotation over the normalized rectangle, labelled as a signature, that
    /// shows either an image or an ink path.
    /// </summary>
    int AddSignatureAppearance(int pageIndex, PdfRect rect, IReadOnlyList<PdfPoint> inkPoints, string imagePath)
    {
        var page = Page(pageIndex);
        var bounds = NormalizeRect(rect);
        var annot = PDFiumCore.fpdf_annot.FPDFPageCreateAnnot(page, FPDF_ANNOT_STAMP);
        if (!PdfNative.Alive(annot))
            throw new InvalidOperationException("Signature stamp was not created.");
        PDFiumCore.fpdf_annot.FPDFAnnotSetRect(annot, PdfNative.Rect(bounds));
        SetContents(annot, "Signature");
        Paint(annot, (13, 71, 161));
        PDFiumCore.fpdf_annot.FPDFAnnotSetFlags(annot, FPDF_ANNOT_FLAG_PRINT);
        // The stamp shows the image when there is one, else the ink stroke.
        if (!string.IsNullOrWhiteSpace(imagePath))
        {
            var image = CreateJpegObject(imagePath);
            // The image matrix scales the image to the rectangle's width and height and moves it
            // to the lower-left corner.
            PDFiumCore.fpdf_edit.FPDFImageObjSetMatrix(image, bounds.Width, 0, 0, bounds.Height, bounds.Left,
                bounds.Bottom);
            PDFiumCore.fpdf_annot.FPDFAnnotAppendObject(annot, image);
        }
        else if (inkPoints is {Count: > 1})
        {
            // A path needs at least two points: it starts at the first and draws straight lines
            // through the rest.
            var path = PDFiumCore.fpdf_edit.FPDFPageObjCreateNewPath((float)inkPoints[0].X,
                (float)inkPoints[0].Y);
            for (int i = 1; i < inkPoints.Count; i++)
                PDFiumCore.fpdf_edit.FPDFPathLineTo(path, (float)inkPoints[i].X, (float)inkPoints[i].Y);
            PDFiumCore.fpdf_edit.FPDFPageObjSetStrokeColor(path, 13, 71, 161, 255);
            PDFiumCore.fpdf_edit.FPDFPageObjSetStrokeWidth(path, 1.5f);
            // Stroked only, with no fill.
            PDFiumCore.fpdf_edit.FPDFPathSetDrawMode(path, PdfNative.FillModeNone, 1);
            PDFiumCore.fpdf_annot.FPDFAnnotAppendObject(annot, path);
        }
        PDFiumCore.fpdf_annot.FPDFPageCloseAnnot(annot);
        return PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(page) - 1;
    }

    /// <summary>
    /// Puts the smaller coordinates on the left and bottom, so rectangles given with swapped
    /// corners still have non-negative width and height.
    /// </summary>
    static PdfRect NormalizeRect(PdfRect rect)
        => new(Math.Min(rect.Left, rect.Right), Math.Min(rect.Bottom, rect.Top),
            Math.Max(rect.Left, rect.Right), Math.Max(rect.Bottom, rect.Top));

    /// <summary>
    /// Any image System.Drawing can read is re-encoded as JPEG in memory and loaded inline into a
    /// new image object of this document.
    /// </summary>
    FpdfPageobjectT CreateJpegObject(string imagePath)
    {
        using var image = Image.FromFile(imagePath);
        using var jpeg = new MemoryStream();
        image.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
        var obj = PDFiumCore.fpdf_edit.FPDFPageObjNewImageObj(_document);
        using var access = new BytesFileAccess(jpeg.ToArray());
        // No pages are passed, so the image is loaded into the object only; a zero return throws
        // with the image path.
        if (PDFiumCore.fpdf_edit.FPDFImageObjLoadJpegFileInline(PdfNative.Blank<FpdfPageT>(), 0, obj, access.Access) == 0)
            throw new IOException(imagePath);
        return obj;
    }

    /// <summary>
    /// Sets the annotation's main colour, fully opaque, from 0 to 255 RGB values.
    /// </summary>
    static void Paint(FpdfAnnotationT annot, (int R, int G, int B) color)
        => PDFiumCore.fpdf_annot.FPDFAnnotSetColor(annot, FPDFANNOT_COLORTYPE.FPDFANNOT_COLORTYPE_Color,
            (uint)color.R, (uint)color.G, (uint)color.B, 255);

    static void SetContents(FpdfAnnotationT annot, string contents)
    {
        // Null contents are written as an empty string.
        var wide = PdfNative.Wide(contents ?? "");
        PDFiumCore.fpdf_annot.FPDFAnnotSetStringValue(annot, "Contents", ref wide[0]);
    }

    /// <summary>
    /// Lists only annotations that the form environment reports as form fields, keeping each
    /// annotation's page index for SetFieldText.
    /// </summary>
    List<PdfField> Fields(int pageIndex)
    {
        var page = Page(pageIndex);
        int count = PDFiumCore.fpdf_annot.FPDFPageGetAnnotCount(page);
        var fields = new List<PdfField>();
        for (int i = 0; i < count; i++)
        {
            var annot = PDFiumCore.fpdf_annot.FPDFPageGetAnnot(page, i);
            int kind = PDFiumCore.fpdf_annot.FPDFAnnotGetFormFieldType(_form, annot);
            if (kind == FPDF_FORMFIELD_UNKNOWN)
            {
                PDFiumCore.fpdf_annot.FPDFPageCloseAnnot(annot);
                continue;
            }
            // Names are read into 256 and values into 1024 UTF-16 units, with sizes passed in
            // bytes.
            var name = new ushort[256];
            var value = new ushort[1024];
            uint nameLength = PDFiumCore.fpdf_annot.FPDFAnnotGetFormFieldName(_form, annot, ref name[0],
                (uint)name.Length * 2);
            uint valueLength = PDFiumCore.fpdf_annot.FPDFAnnotGetFormFieldValue(_form, annot, ref value[0],
                (uint)value.Length * 2);
            var rectangle = new FS_RECTF_();
            PDFiumCore.fpdf_annot.FPDFAnnotGetRect(annot, rectangle);
            // The checked state is read for every field type.
            bool set = PDFiumCore.fpdf_annot.FPDFAnnotIsChecked(_form, annot) != 0;
            fields.Add(new PdfField(i, PdfNative.FromWide(name, nameLength), kind,
                PdfNative.FromWide(value, valueLength), set,
                PdfNative.Normalize(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom)));
            PDFiumCore.fpdf_annot.FPDFPageCloseAnnot(annot);
        }
        return fields;
    }

    /// <summary>
    /// Writes the value to the annotation's V entry, then enters it through the form environment as
    /// well when one exists.
    /// </summary>
    int SetFieldText(int pageIndex, int index, string value)
    {
        var page = Page(pageIndex);
        var annot = PDFiumCore.fpdf_annot.FPDFPageGetAnnot(page, index);
        var wide = PdfNative.Wide(value);
        PDFiumCore.fpdf_annot.FPDFAnnotSetStringValue(annot, "V", ref wide[0]);
        if (PdfNative.Alive(_form))
        {
            // Focusing the field, selecting all of its text, replacing the selection and then
            // dropping focus enters the value as if typed.
            PDFiumCore.fpdf_formfill.FORM_SetFocusedAnnot(_form, annot);
            PDFiumCore.fpdf_formfill.FORM_SelectAllText(_form, page);
            PDFiumCore.fpdf_formfill.FORM_ReplaceSelection(_form, page, ref wide[0]);
            PDFiumCore.fpdf_formfill.FORM_ForceToKillFocus(_form);
        }
        PDFiumCore.fpdf_annot.FPDFPageCloseAnnot(annot);
        return index;
    }

    /// <summary>
    /// Drops any cached page, then has pdfium move the listed pages to position 0 in the given
    /// order; with every page listed this sets the whole order.
    /// </summary>
    void Reorder(int[] order)
    {
        DiscardPaintPage();
        ClosePage();
        if (order.Length != 0)
            PDFiumCore.fpdf_edit.FPDF_MovePages(_document, ref order[0], (uint)order.Length, 0);
    }

    /// <summary>
    /// Loads the other file from its own mapped source, appends all of its pages, and closes it
    /// again; a failed load throws PdfOpenException.
    /// </summary>
    void Merge(string otherPath, string password)
    {
        DiscardPaintPage();
        using var source = MappedPdfSource.Open(otherPath);
        var other = PDFiumCore.fpdfview.FPDF_LoadCustomDocument(source.Access, password ?? "");
        if (!PdfNative.Alive(other))
            throw new PdfOpenException(PDFiumCore.fpdfview.FPDF_GetLastError() == PdfNative.ErrPassword
                ? PdfOpenError.PasswordRequired : PdfOpenError.Corrupt);
        try
        {
            int otherPages = PDFiumCore.fpdfview.FPDF_GetPageCount(other);
            var theirs = Enumerable.Range(0, otherPages).ToArray();
            // A document with no pages adds nothing, but PageCount is still read back.
            if (theirs.Length != 0)
                PDFiumCore.fpdf_ppo.FPDF_ImportPagesByIndex(_document, other, ref theirs[0],
                    (uint)theirs.Length, PageCount);
            PageCount = PDFiumCore.fpdfview.FPDF_GetPageCount(_document);
        }
        finally
        {
            if (PdfNative.Alive(other))
                PDFiumCore.fpdfview.FPDF_CloseDocument(other);
        }
    }

    void InsertImageAsNewPage(string imagePath)
    {
        using var image = Image.FromFile(imagePath);
        // A resolution of 1 or less is replaced by 96 dpi.
        double hDpi = image.HorizontalResolution > 1 ? image.HorizontalResolution : 96;
        double vDpi = image.VerticalResolution > 1 ? image.VerticalResolution : 96;
        // Pixels become points at 72 per inch; for example 1200 pixels at 300 dpi give 288 points.
        double width = image.Width * 72.0 / hDpi;
        double height = image.Height * 72.0 / vDpi;
        // The new page is appended at index PageCount, after the cached page is closed.
        ClosePage();
        var page = PDFiumCore.fpdf_edit.FPDFPageNew(_document, PageCount, width, height);
        var obj = CreateJpegObject(imagePath);
        PDFiumCore.fpdf_edit.FPDFImageObjSetMatrix(obj, width, 0, 0, height, 0, 0);
        PDFiumCore.fpdf_edit.FPDFPageInsertObject(page, obj);
        // Writes the inserted image into the page's content before the page is closed.
        PDFiumCore.fpdf_edit.FPDFPageGenerateContent(page);
        PDFiumCore.fpdfview.FPDF_ClosePage(page);
        PageCount = PDFiumCore.fpdfview.FPDF_GetPageCount(_document);
    }

    void PlaceImageOnPage(int pageIndex, string imagePath, PdfRect rect)
    {
        var bounds = NormalizeRect(rect);
        // A rectangle with no area places nothing.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;
        var page = Page(pageIndex);
        var obj = CreateJpegObject(imagePath);
        PDFiumCore.fpdf_edit.FPDFImageObjSetMatrix(obj, bounds.Width, 0, 0, bounds.Height, bounds.Left,
            bounds.Bottom);
        PDFiumCore.fpdf_edit.FPDFPageInsertObject(page, obj);
        PDFiumCore.fpdf_edit.FPDFPageGenerateContent(page);
    }

    /// <summary>
    /// Adds each word as invisible text so it can be found and selected without changing what the
    /// page shows.
    /// </summary>
    void InsertWords(int pageIndex, IReadOnlyList<OcrWordBox> words, double scale, double pageHeight)
    {
        if (words.Count == 0)
            return;
        var page = Page(pageIndex);
        var font = Font();
        foreach (var word in words)
        {
            // The font size is 90 percent of the word's height in points, never below 4.
            float size = (float)Math.Max(4, word.Height / scale * 0.9);
            var text = PDFiumCore.fpdf_edit.FPDFPageObjCreateTextObj(_document, font, size);
            var wide = PdfNative.Wide(word.Text);
            PDFiumCore.fpdf_edit.FPDFTextSetText(text, ref wide[0]);
            PDFiumCore.fpdf_edit.FPDFTextObjSetTextRenderMode(text,
                FPDF_TEXT_RENDERMODE.FPDF_TEXTRENDERMODE_INVISIBLE);
            double left = word.X / scale;
            // OCR boxes run top-down in pixels and PDF runs bottom-up in points; at scale 200/72,
            // y 278 and height 28 on a 792-point page give a bottom of about 681.8.
            double bottom = pageHeight - (word.Y + word.Height) / scale;
            PDFiumCore.fpdf_edit.FPDFPageObjTransform(text, 1, 0, 0, 1, left, bottom);
            PDFiumCore.fpdf_edit.FPDFPageInsertObject(page, text);
        }
        PDFiumCore.fpdf_edit.FPDFPageGenerateContent(page);
    }

    /// <summary>
    /// Font loaded once per open document for inserted text; CloseHandles releases it.
    /// </summary>
    FpdfFontT _font;
    /// <summary>
    /// Pins _fontBytes, since pdfium is given a pointer to them, until CloseHandles frees the pin.
    /// </summary>
    GCHandle? _fontPin;
    byte[] _fontBytes;

    /// <summary>
    /// Returns the cached font, or loads the first listed Windows font that exists, else any
    /// TrueType file in the Fonts folder.
    /// </summary>
    unsafe FpdfFontT Font()
    {
        if (PdfNative.Alive(_font))
            return _font;
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        string path = new[]
        {
            System.IO.Path.Combine(fonts, "arial.ttf"),
            System.IO.Path.Combine(fonts, "calibri.ttf"),
            System.IO.Path.Combine(fonts, "segoeui.ttf"),
            System.IO.Path.Combine(fonts, "tahoma.ttf"),
            System.IO.Path.Combine(fonts, "cour.ttf"),
        }.FirstOrDefault(File.Exists)
        ?? Directory.EnumerateFiles(fonts, "*.ttf").FirstOrDefault()
        ?? throw new IOException("No TrueType font found in the Fonts folder.");
        _fontBytes = File.ReadAllBytes(path);
        _fontPin = GCHandle.Alloc(_fontBytes, GCHandleType.Pinned);
        // The font is loaded from the pinned bytes as TrueType with the CID flag set; a failed
        // load throws with the font path.
        _font = PDFiumCore.fpdf_edit.FPDFTextLoadFont(_document, (byte*)_fontPin.Value.AddrOfPinnedObject(),
            (uint)_fontBytes.Length, FPDF_FONT_TRUETYPE, 1);
        if (!PdfNative.Alive(_font))
            throw new IOException(path);
        return _font;
    }

    /// <summary>
    /// A recognised word with its bounding box in rendered-tile pixels.
    /// </summary>
    readonly record struct OcrWordBox(string Text, double X, double Y, double Width, double Height);
    readonly record struct OcrScan(bool Available, List<OcrWordBox> Words);

    /// <summary>
    /// Uses an engine for the requested language, falling back to the user's profile languages; no
    /// engine at all gives an unavailable result.
    /// </summary>
    static async Task<OcrScan> RecognizeAsync(RenderedTile tile, string language)
    {
        var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(
                         new Windows.Globalization.Language(language))
                     ?? Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is null)
            return new OcrScan(false, []);
        // The tile's BGRA bytes are copied into a premultiplied software bitmap of the same size
        // for the OCR engine.
        var bitmap = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(
            tile.Bgra.AsBuffer(), Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            tile.Width, tile.Height, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bitmap);
        var words = new List<OcrWordBox>();
        // Words are collected line by line in the engine's order.
        foreach (var line in result.Lines)
            foreach (var word in line.Words)
                words.Add(new OcrWordBox(word.Text, word.BoundingRect.X, word.BoundingRect.Y,
                    word.BoundingRect.Width, word.BoundingRect.Height));
        return new OcrScan(true, words);
    }

    /// <summary>
    /// Reads each signature's contents, byte range, reason, time and subfilter and checks it
    /// against the bytes of the file now open.
    /// </summary>
    List<PdfSignatureInfo> Signatures()
    {
        int count = PDFiumCore.fpdf_signature.FPDF_GetSignatureCount(_document);
        var result = new List<PdfSignatureInfo>();
        for (int i = 0; i < count; i++)
        {
            var signature = PDFiumCore.fpdf_signature.FPDF_GetSignatureObject(_document, i);
            if (!PdfNative.Alive(signature))
                continue;
            var contents = SignatureBytes(signature);
            var range = SignatureRange(signature);
            string reason = SignatureReason(signature);
            string time = SignatureTime(signature);
            string filter = SignatureFilter(signature);
            // Verification reads the signed bytes from the mapped source, so it applies to the
            // file as currently open.
            var status = Verify(contents, range, _source, out string detail);
            result.Add(new PdfSignatureInfo(i, reason, time, filter, status, detail));
        }
        return result;
    }

    /// <summary>
    /// Asks for the contents size first, then copies that many bytes of the signature contents from
    /// unmanaged memory.
    /// </summary>
    static byte[] SignatureBytes(FpdfSignatureT signature)
    {
        uint length = PDFiumCore.fpdf_signature.FPDFSignatureObjGetContents(signature, IntPtr.Zero, 0);
        if (length == 0)
            return [];
        var pointer = Marshal.AllocHGlobal((int)length);
        try
        {
            PDFiumCore.fpdf_signature.FPDFSignatureObjGetContents(signature, pointer, length);
            var bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, (int)length);
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Reads up to four offset and length pairs; a count of zero or one larger than the buffer
    /// gives an empty range.
    /// </summary>
    static int[] SignatureRange(FpdfSignatureT signature)
    {
        var values = new int[8];
        uint count = PDFiumCore.fpdf_signature.FPDFSignatureObjGetByteRange(signature, ref values[0],
            (uint)values.Length);
        return count == 0 || count > (uint)values.Length ? [] : values[..(int)count];
    }

    static string SignatureReason(FpdfSignatureT signature)
    {
        uint length = PDFiumCore.fpdf_signature.FPDFSignatureObjGetReason(signature, IntPtr.Zero, 0);
        // A length of two bytes or fewer holds no more than the UTF-16 terminator, so the reason
        // is empty.
        if (length <= 2)
            return "";
        var pointer = Marshal.AllocHGlobal((int)length);
        try
        {
            PDFiumCore.fpdf_signature.FPDFSignatureObjGetReason(signature, pointer, length);
            return Marshal.PtrToStringUni(pointer) ?? "";
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    static unsafe string SignatureTime(FpdfSignatureT signature)
    {
        var buffer = new byte[128];
        fixed (byte* pointer = buffer)
        {
            uint length = PDFiumCore.fpdf_signature.FPDFSignatureObjGetTime(signature, (sbyte*)pointer,
                (uint)buffer.Length);
            // The time is read as ASCII from up to 128 bytes, with trailing zeros trimmed.
            return length == 0 ? "" : Encoding.ASCII.GetString(buffer, 0, (int)Math.Min(length, (uint)buffer.Length)).TrimEnd('\0');
        }
    }

    /// <summary>
    /// The subfilter is read as ASCII from up to 64 bytes, with trailing zeros trimmed.
    /// </summary>
    static unsafe string SignatureFilter(FpdfSignatureT signature)
    {
        var buffer = new byte[64];
        fixed (byte* pointer = buffer)
        {
            uint length = PDFiumCore.fpdf_signature.FPDFSignatureObjGetSubFilter(signature, (sbyte*)pointer,
                (uint)buffer.Length);
            return length == 0 ? "" : Encoding.ASCII.GetString(buffer, 0, (int)Math.Min(length, (uint)buffer.Length)).TrimEnd('\0');
        }
    }

    /// <summary>
    /// Checks in order and stops at the first finding: empty contents, the CMS signature, the byte
    /// range and message digest, the digest match, the certificate and its chain. The detail text
    /// goes with each status.
    /// </summary>
    static SignatureStatus Verify(byte[] contents, int[] range, MappedPdfSource source, out string detail)
    {
        detail = "";
        if (contents.Length == 0)
        {
            detail = "Prázdný obsah podpisu.";
            return SignatureStatus.Unknown;
        }
        // A detached signature is checked over the bytes its range covers.
        var signed = Covered(source, range);
        System.Security.Cryptography.Pkcs.SignedCms cms;
        try
        {
            // The covered bytes are the detached content, so the CMS signature is checked against
            // exactly those bytes.
            cms = new System.Security.Cryptography.Pkcs.SignedCms(
                new System.Security.Cryptography.Pkcs.ContentInfo(signed), detached: true);
            cms.Decode(contents);
            // Only the signature itself is checked here; the certificate chain is built separately
            // at the end.
            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return SignatureStatus.Invalid;
        }
        var messageDigest = MessageDigest(cms);
        // Without a message digest, or when the range does not run from byte 0 to the end of the
        // file, the status is Unknown.
        if (messageDigest is null || !CoversStartToEnd(range, source.Length))
        {
            detail = "Podpis nepokrývá rozsah bajtů dokumentu.";
            return SignatureStatus.Unknown;
        }
        // The digest length chooses the hash, and the covered bytes must hash to exactly the
        // signed digest.
        var covered = HashRanges(signed, messageDigest.Length);
        if (covered.Length == 0 || !covered.AsSpan().SequenceEqual(messageDigest))
        {
            detail = "Rozsah bajtů nesedí s otiskem.";
            return SignatureStatus.Invalid;
        }
        // Only the first signer's certificate is used.
        var certificate = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : null;
        if (certificate is null)
        {
            detail = "Podpis nemá certifikát.";
            return SignatureStatus.Unknown;
        }
        using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
        // Revocation is not checked when building the chain.
        chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
        // Valid needs a built chain with no status entries at all; any entry gives Untrusted.
        bool trusted = chain.Build(certificate) && chain.ChainStatus.Length == 0;
        detail = certificate.Subject;
        return trusted ? SignatureStatus.Valid : SignatureStatus.Untrusted;
    }

    /// <summary>
    /// Joins the bytes of each offset and length pair in order; any negative offset, non-positive
    /// length or range past the file end gives an empty array.
    /// </summary>
    static byte[] Covered(MappedPdfSource source, int[] range)
    {
        var bytes = new List<byte>();
        for (int i = 0; i + 1 < range.Length; i += 2)
        {
            int offset = range[i];
            int length = range[i + 1];
            if (offset < 0 || length <= 0 || offset + (long)length > source.Length)
                return [];
            var buffer = new byte[length];
            source.Read(offset, buffer);
            bytes.AddRange(buffer);
        }
        return [.. bytes];
    }

    /// <summary>
    /// Example: [0, 100, 200, 50] on a 250-byte file passes, because it starts at 0, ends at byte
    /// 250 and the second pair starts after the first ends.
    /// </summary>
    static bool CoversStartToEnd(int[] range, long fileLength)
    {
        if (range.Length < 4 || range.Length % 2 != 0 || range[0] != 0
            || range[^2] + (long)range[^1] != fileLength)
            return false;
        // Each pair must start at or after the end of the pair before it, so the ranges do not
        // overlap.
        for (int i = 2; i + 1 < range.Length; i += 2)
        {
            if (range[i] < range[i - 2] + (long)range[i - 1])
                return false;
        }
        return true;
    }

    static byte[] MessageDigest(System.Security.Cryptography.Pkcs.SignedCms cms)
    {
        if (cms.SignerInfos.Count == 0)
            return null;
        foreach (System.Security.Cryptography.CryptographicAttributeObject attribute in
            cms.SignerInfos[0].SignedAttributes)
        {
            // Looks for the PKCS #9 message digest attribute among the first signer's signed
            // attributes.
            if (attribute.Oid?.Value != "1.2.840.113549.1.9.4" || attribute.Values.Count == 0)
                continue;
            // The raw value is a DER OCTET STRING: tag, length, then digest.
            var raw = attribute.Values[0].RawData;
            // A value that is not an OCTET STRING, tag 4, is skipped.
            if (raw.Length < 2 || raw[0] != 4)
                continue;
            // Short-form lengths are read directly; for example bytes 04 20 give a 32-byte digest
            // starting at offset 2.
            int length = raw[1];
            int start = 2;
            // The one-byte long form, 0x81 followed by the length, is also accepted; a length that
            // runs past the data is skipped.
            if (length == 0x81 && raw.Length >= 3)
            {
                length = raw[2];
                start = 3;
            }
            if (start + length <= raw.Length)
                return raw[start..(start + length)];
        }
        return null;
    }

    static byte[] HashRanges(byte[] signed, int digestLength)
    {
        // The digest length picks the algorithm: 20 bytes SHA-1, 48 SHA-384, 64 SHA-512, and any
        // other length SHA-256.
        var algorithm = digestLength switch
        {
            20 => System.Security.Cryptography.HashAlgorithmName.SHA1,
            48 => System.Security.Cryptography.HashAlgorithmName.SHA384,
            64 => System.Security.Cryptography.HashAlgorithmName.SHA512,
            _ => System.Security.Cryptography.HashAlgorithmName.SHA256,
        };
        // An empty input gives an empty result, which Verify treats as a mismatch.
        if (signed.Length == 0)
            return [];
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(algorithm);
        hash.AppendData(signed);
        return hash.GetHashAndReset();
    }

    // ------------------------------------------------------------ page objects

    public Task<IReadOnlyList<PdfPageObject>> GetPageObjectsAsync(int page,
        CancellationToken cancellationToken = default)
        => InvokeAsync<IReadOnlyList<PdfPageObject>>(() => PageObjects(page), cancellationToken);

    public Task<int> RemovePageObjectsInRectAsync(int page, PdfRect rect,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanModify();
            int removed = RemovePageObjectsInRect(page, rect, textOnly: false);
            if (removed > 0)
                MarkDirty();
            return removed;
        }, cancellationToken);

    public Task ReplaceTextInRectAsync(int page, PdfRect rect, string text,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanModify();
            ReplaceTextInRect(page, rect, text);
            MarkDirty();
            return 0;
        }, cancellationToken);

    public Task RedactRectsAsync(int page, IReadOnlyList<PdfRect> rects,
        CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            RequireCanModify();
            RedactRects(page, rects);
            MarkDirty();
            return 0;
        }, cancellationToken);

    /// <summary>
    /// Lists the page objects with their current index, kind and normalized bounds; indices shift
    /// after any removal.
    /// </summary>
    List<PdfPageObject> PageObjects(int pageIndex)
    {
        var page = Page(pageIndex);
        int count = PDFiumCore.fpdf_edit.FPDFPageCountObjects(page);
        var objects = new List<PdfPageObject>(count);
        for (int i = 0; i < count; i++)
        {
            var obj = PDFiumCore.fpdf_edit.FPDFPageGetObject(page, i);
            if (!PdfNative.Alive(obj))
                continue;
            objects.Add(new PdfPageObject(i, ObjectKind(obj), ObjectBounds(obj)));
        }
        return objects;
    }

    /// <summary>
    /// Removes every text, path, image or form object whose bounds overlap the rectangle, or only
    /// text objects when textOnly is set, and returns how many were removed.
    /// </summary>
    int RemovePageObjectsInRect(int pageIndex, PdfRect rect, bool textOnly)
    {
        var target = NormalizeRect(rect);
        var page = Page(pageIndex);
        int removed = 0;
        // Walks from the last object down so removals do not shift the indices still to be
        // visited.
        for (int i = PDFiumCore.fpdf_edit.FPDFPageCountObjects(page) - 1; i >= 0; i--)
        {
            var obj = PDFiumCore.fpdf_edit.FPDFPageGetObject(page, i);
            if (!PdfNative.Alive(obj))
                continue;
            int type = PDFiumCore.fpdf_edit.FPDFPageObjGetType(obj);
            if (textOnly && type != FPDF_PAGEOBJ_TEXT)
                continue;
            // Shading objects and unknown types are never removed.
            if (type is not (FPDF_PAGEOBJ_TEXT
                             or FPDF_PAGEOBJ_PATH
                             or FPDF_PAGEOBJ_IMAGE
                             or FPDF_PAGEOBJ_FORM))
                continue;
            // Overlap must be strict, so objects that only touch the rectangle's edge are kept.
            if (!Intersects(target, ObjectBounds(obj)))
                continue;
            PDFiumCore.fpdf_edit.FPDFPageRemoveObject(page, obj);
            removed++;
        }
        if (removed > 0)
        {
            // The page content is regenerated only when something was removed.
            PDFiumCore.fpdf_edit.FPDFPageGenerateContent(page);
            _textPage = -1;   // the page's text is read again
        }
        return removed;
    }

    /// <summary>
    /// Removes the text objects in the rectangle, then writes the new text at the rectangle's
    /// lower-left corner; empty text only removes.
    /// </summary>
    void ReplaceTextInRect(int pageIndex, PdfRect rect, string text)
    {
        var target = NormalizeRect(rect);
        RemovePageObjectsInRect(pageIndex, target, textOnly: true);
        if (string.IsNullOrEmpty(text))
            return;
        var page = Page(pageIndex);
        // The font size is 85 percent of the rectangle height, kept between 8 and 72; for example
        // a 20-point-high rectangle gives 17.
        float fontSize = (float)Math.Max(8, Math.Min(72, target.Height * 0.85));
        var font = Font();
        var textObject = PDFiumCore.fpdf_edit.FPDFPageObjCreateTextObj(_document, font, fontSize);
        var wide = PdfNative.Wide(text);
        PDFiumCore.fpdf_edit.FPDFTextSetText(textObject, ref wide[0]);
        // Only a translation is applied, so the text is not scaled to fit the rectangle's width.
        PDFiumCore.fpdf_edit.FPDFPageObjTransform(textObject, 1, 0, 0, 1, target.Left, target.Bottom);
        PDFiumCore.fpdf_edit.FPDFPageInsertObject(page, textObject);
        PDFiumCore.fpdf_edit.FPDFPageGenerateContent(page);
    }

    /// <summary>
    /// Removes every overlapping object under each rectangle, then covers each rectangle with an
    /// opaque black box and regenerates the page content once.
    /// </summary>
    void RedactRects(int pageIndex, IReadOnlyList<PdfRect> rects)
    {
        if (rects.Count == 0)
            return;
        var page = Page(pageIndex);
        // Each removal pass regenerates content by itself when it removed something; the boxes are
        // added only after all passes.
        foreach (var rect in rects)
            RemovePageObjectsInRect(pageIndex, rect, textOnly: false);
        foreach (var rect in rects)
        {
            var normalized = NormalizeRect(rect);
            if (normalized.Width <= 0 || normalized.Height <= 0)
                continue;
            // Rectangles with no area get no box.
            var box = PDFiumCore.fpdf_edit.FPDFPageObjCreateNewRect((float)normalized.Left,
                (float)normalized.Bottom, (float)normalized.Width, (float)normalized.Height);
            PDFiumCore.fpdf_edit.FPDFPageObjSetFillColor(box, 0, 0, 0, 255);
            // Filled with the winding rule and not stroked.
            PDFiumCore.fpdf_edit.FPDFPathSetDrawMode(box, FPDF_FILLMODE_WINDING, 0);
            PDFiumCore.fpdf_edit.FPDFPageInsertObject(page, box);
        }
        PDFiumCore.fpdf_edit.FPDFPageGenerateContent(page);
    }

    /// <summary>
    /// Maps pdfium object types to PdfPageObjectKind, with any unlisted type as Unknown.
    /// </summary>
    static PdfPageObjectKind ObjectKind(FpdfPageobjectT obj) => PDFiumCore.fpdf_edit.FPDFPageObjGetType(obj) switch
    {
        FPDF_PAGEOBJ_TEXT => PdfPageObjectKind.Text,
        FPDF_PAGEOBJ_PATH => PdfPageObjectKind.Path,
        FPDF_PAGEOBJ_IMAGE => PdfPageObjectKind.Image,
        FPDF_PAGEOBJ_SHADING => PdfPageObjectKind.Shading,
        FPDF_PAGEOBJ_FORM => PdfPageObjectKind.Form,
        _ => PdfPageObjectKind.Unknown,
    };

    /// <summary>
    /// Reads the object's bounds from pdfium and normalizes them so left and bottom are the smaller
    /// coordinates.
    /// </summary>
    static PdfRect ObjectBounds(FpdfPageobjectT obj)
    {
        float left = 0, bottom = 0, right = 0, top = 0;
        PDFiumCore.fpdf_edit.FPDFPageObjGetBounds(obj, ref left, ref bottom, ref right, ref top);
        return NormalizeRect(new PdfRect(left, bottom, right, top));
    }

    /// <summary>
    /// Strict comparison: rectangles that only share an edge do not intersect.
    /// </summary>
    static bool Intersects(PdfRect a, PdfRect b) =>
        a.Left < b.Right && a.Right > b.Left && a.Bottom < b.Top && a.Top > b.Bottom;

    /// <summary>
    /// A single background thread: it runs the open step, then runs queued work in order until the
    /// queue is completed.
    /// </summary>
    sealed class Worker
    {
        readonly Thread _thread;
        /// <summary>
        /// Holds queued delegates; after CompleteAdding, Add throws and the consuming loop ends
        /// once the queue is empty.
        /// </summary>
        readonly BlockingCollection<Action> _queue = new();

        public Worker(Action open)
        {
            // Continuations run asynchronously so code awaiting Ready does not run on the worker
            // thread.
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Ready = ready.Task;
            _thread = new Thread(() =>
            {
                try
                {
                    // The open step takes the same PdfNative.Api lock as queued work, so pdfium
                    // calls from all sessions never overlap.
                    lock (PdfNative.Api)
                        open();
                    ready.TrySetResult();
                }
                catch (Exception ex)
                {
                    ready.TrySetException(ex);
                    // A failed open ends the thread without reading the queue, so nothing queued
                    // afterwards is run.
                    return;
                }
                foreach (var work in _queue.GetConsumingEnumerable())
                    work();
            })
            {
                IsBackground = true,
                Name = "FENRINOR document",
            };
            _thread.Start();
        }

        public Task Ready { get; }

        public Task<T> InvokeAsync<T>(Func<T> work, CancellationToken cancellationToken = default)
        {
            var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // An already cancelled token gives a cancelled task without queueing anything.
            if (cancellationToken.IsCancellationRequested)
            {
                source.SetCanceled(cancellationToken);
                return source.Task;
            }
            try
            {
                _queue.Add(() =>
                {
                    // Cancellation is checked again when the item is reached; once work starts it
                    // runs to completion.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        source.TrySetCanceled(cancellationToken);
                        return;
                    }
                    // Results and exceptions are set under the lock, and continuations run
                    // asynchronously, so no caller code runs while the lock is held.
                    lock (PdfNative.Api)
                    {
                        try
                        {
                            source.TrySetResult(work());
                        }
                        catch (Exception ex)
                        {
                            source.TrySetException(ex);
                        }
                    }
                });
            }
            catch (InvalidOperationException ex)
            {
                // Adding after CompleteAdding throws InvalidOperationException, which is reported
                // as the session being disposed.
                source.TrySetException(new ObjectDisposedException(nameof(DocumentSession), ex));
            }
            return source.Task;
        }

        public void Complete()
        {
            // Ends the consuming loop after the queued items run, then blocks until the thread
            // exits.
            _queue.CompleteAdding();
            _thread.Join();
        }
    }
}
