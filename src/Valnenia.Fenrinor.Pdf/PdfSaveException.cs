/*
 * Signals a failed save, carrying an optional inner exception and an init-only SavedWithoutSession
 * flag.
 */
namespace Valnenia.Fenrinor.Pdf;

public sealed class PdfSaveException(string message, Exception? innerException) : Exception(message, innerException)
{
    public PdfSaveException() : this("Save failed.", null) { }
    public PdfSaveException(string message) : this(message, null) { }
    public bool SavedWithoutSession { get; init; }
}
