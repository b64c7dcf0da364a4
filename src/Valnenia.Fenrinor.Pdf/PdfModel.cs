namespace Valnenia.Fenrinor.Pdf
{
    /// <summary>A form field as surfaced to the viewer: index, name, type, value and widget rect.</summary>
    public sealed record PdfField(int Index, string Name, int Kind, string? Value, bool Checked, PdfRect Rect);

    /// <summary>A page object with its kind and bounds.</summary>
    public sealed record PdfPageObject(int Index, PdfPageObjectKind Kind, PdfRect Bounds);

    /// <summary>A digital-signature dictionary plus its cryptographic validity.</summary>
    public sealed record PdfSignatureInfo(int Index, string? Reason, string? Time, string? SubFilter,
                                          SignatureStatus Status, string Detail);

    /// <summary>Identity of a rendered tile. Night mode is part of the key so day/night tiles never collide.</summary>
    public readonly record struct TileKey(int Page, int Rotation, int ScaleBucket, int Column, int Row, bool Night);

    /// <summary>One page's geometry in PDF points.</summary>
    public readonly record struct PageBox(int Index, double X, double Y, double Width, double Height);
}
