/*
 * Declares the enumerations this PDF layer shares: zoom and page-view modes, reasons a document
 * fails to open, page-object kinds, text-markup styles and signature check outcomes.
 */
namespace Valnenia.Fenrinor.Pdf;

public enum ZoomKind
{
    Percent,
    FitWidth,
    FitPage,
}

public enum PageViewMode
{
    Continuous,
    Single,
    TwoUp,
    Book,
}

public enum PdfOpenError
{
    Empty,
    Corrupt,
    PasswordRequired,
    WrongPassword,
    TooLarge,
    Io,
}

public enum PdfPageObjectKind
{
    Unknown,
    Text,
    Path,
    Image,
    Shading,
    Form,
}

public enum TextMarkup
{
    Highlight,
    Underline,
    Strikeout,
}

public enum SignatureStatus
{
    None,
    Valid,
    Untrusted,
    Invalid,
    Unknown,
}
