using Valnenia.Fenrinor.Pdf;

namespace Valnenia.Fenrinor.Viewer;

/// <summary>Request for a rectangular region of a page, identified by its page index.</summary>
public readonly record struct PageRectRequest(int PageIndex, PdfRect Rect);
