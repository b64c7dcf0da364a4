/*
 * Outcome of opening: a ready session, a password request noting rejection, or an error.
 */
namespace Valnenia.Fenrinor.Pdf;

public abstract record OpenResult
{
    public sealed record Ready(DocumentSession Session) : OpenResult;
    public sealed record NeedsPassword(bool Rejected) : OpenResult;
    public sealed record Broken(PdfOpenError Error) : OpenResult;
}
