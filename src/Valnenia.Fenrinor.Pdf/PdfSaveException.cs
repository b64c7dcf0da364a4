using PDFiumCore;
using static PDFiumCore.fpdf_annot;
using static PDFiumCore.fpdf_attachment;
using static PDFiumCore.fpdf_catalog;
using static PDFiumCore.fpdf_doc;
using static PDFiumCore.fpdf_ppo;
using static PDFiumCore.fpdf_save;
using static PDFiumCore.fpdf_text;
using static PDFiumCore.fpdfview;

namespace Valnenia.Fenrinor.Pdf;

public sealed class PdfSaveException(string message, Exception? innerException) : Exception(message, innerException)
{
    public PdfSaveException() : this("Save failed.", null) { }
    public PdfSaveException(string message) : this(message, null) { }
    public bool SavedWithoutSession { get; init; }
}
