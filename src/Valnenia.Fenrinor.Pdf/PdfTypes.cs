/*
 * Immutable data types that carry PDF page-tile render requests and their pixel results, plus
 * search hits, outline trees, links, attachments, layers and annotations.
 */
namespace Valnenia.Fenrinor.Pdf;

/// <summary>
/// Being a record struct, two requests compare equal only when every field matches, including
/// Generation and the defaulted Annotations and ForPrint flags.
/// </summary>
public readonly record struct TileRequest(int PageIndex, int Rotation, double PixelsPerPoint, int Column, int Row, int TileSize, bool Night, long Generation, bool Annotations = true, bool ForPrint = false);

public sealed class RenderedTile
{
    public required byte[] Bgra { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Stride { get; init; }
    public long Generation { get; init; }
}

public readonly record struct SearchHit(int PageIndex, int CharIndex, int Count, IReadOnlyList<PdfRect> Quads);

public sealed record OutlineNode(string Title, int PageIndex, IReadOnlyList<OutlineNode> Children);

public sealed record PdfLink(PdfRect Rect, int? PageIndex, string? Uri);

public sealed record PdfAttachment(int Index, string Name, uint Size);

public sealed record PdfLayer(string Name, bool Visible);

public sealed record PdfAnnotation(int Index, int Subtype, PdfRect Rect, string Contents);
