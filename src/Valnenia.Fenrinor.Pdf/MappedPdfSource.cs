/*
 * Maps a PDF file read-only into memory and serves it in two ways: to managed callers through
 * Read(offset, span), and to PDFium through an FPDF_FILEACCESS whose callback copies straight from
 * the mapped view. The constructor rejects missing, empty and over-uint-sized files before
 * mapping, and PdfOpenException records which case it was. Both read paths fail once Dispose has
 * cleared the view.
 */
using System.IO.MemoryMappedFiles;
using PDFiumCore;
using PDFiumCore.Delegates;
using static PDFiumCore.fpdfview;

namespace Valnenia.Fenrinor.Pdf;

internal sealed class PdfOpenException(PdfOpenError error) : Exception(error.ToString())
{
    public PdfOpenError Error { get; } = error;
}

internal sealed class MappedPdfSource : IDisposable
{
    private MemoryMappedFile? _file;
    private MemoryMappedViewAccessor? _view;
    private readonly FPDF_FILEACCESS _access;
    private readonly Func_int___IntPtr_uint_bytePtr_uint _read;
    private long _length;

    private unsafe MappedPdfSource(string path)
    {
        Path = path;
        var info = new FileInfo(path);
        if (!info.Exists) throw new IOException(path);
        if (info.Length == 0) throw new PdfOpenException(PdfOpenError.Empty);
        // FPDF_FILEACCESS holds the file length as a uint, so a larger file cannot be described to
        // PDFium.
        if (info.Length > uint.MaxValue) throw new PdfOpenException(PdfOpenError.TooLarge);
        _length = info.Length;
        _file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        _view = _file.CreateViewAccessor(0, _length, MemoryMappedFileAccess.Read);
        // Holding the delegate in a field keeps it reachable for as long as PDFium may call it.
        _read = Read;
        _access = new FPDF_FILEACCESS { MFileLen = (uint)_length, MGetBlock = _read, MParam = nint.Zero };
    }

    public string Path { get; }
    public long Length => _length;
    public FPDF_FILEACCESS Access => _access;

    public static MappedPdfSource Open(string path) => new(path);

    public void Read(long offset, Span<byte> destination)
    {
        if (_view is null) throw new ObjectDisposedException(nameof(MappedPdfSource));
        if (offset < 0 || offset + destination.Length > _length) throw new ArgumentOutOfRangeException(nameof(offset));
        var buffer = new byte[destination.Length];
        _view.ReadArray(offset, buffer, 0, buffer.Length);
        buffer.CopyTo(destination);
    }

    public void Dispose()
    {
        _view?.Dispose();
        _file?.Dispose();
        _view = null;
        _file = null;
    }

    private unsafe int Read(nint param, uint position, byte* buffer, uint size)
    {
        var view = _view;
        if (view is null || size == 0 || (long)position + size > _length) return 0;
        byte* src = null;
        // AcquirePointer yields the view's base address. Because the view was created at offset 0,
        // position is a file offset, so position 100 with size 50 copies bytes 100 to 149.
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref src);
        try
        {
            Buffer.MemoryCopy(src + position, buffer, size, size);
            return 1;
        }
        finally
        {
            view.SafeMemoryMappedViewHandle.ReleasePointer();
        }
    }
}
