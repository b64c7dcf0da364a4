/*
 * Presents a byte array to PDFium as an FPDF_FILEACCESS whose callback copies requested ranges
 * from the array, which stays pinned until Dispose.
 */
using System.Runtime.InteropServices;
using PDFiumCore;
using PDFiumCore.Delegates;

namespace Valnenia.Fenrinor.Pdf;

internal sealed class BytesFileAccess : IDisposable
{
    private readonly byte[] _bytes;
    private GCHandle _pin;
    private readonly Func_int___IntPtr_uint_bytePtr_uint _read;

    public FPDF_FILEACCESS Access { get; }

    public unsafe BytesFileAccess(byte[] bytes)
    {
        _bytes = bytes;
        _pin = GCHandle.Alloc(_bytes, GCHandleType.Pinned);
        _read = Read;
        Access = new FPDF_FILEACCESS { MFileLen = (uint)bytes.Length, MGetBlock = _read, MParam = nint.Zero };
    }

    public void Dispose()
    {
        if (_pin.IsAllocated) _pin.Free();
    }

    private unsafe int Read(nint param, uint position, byte* buffer, uint size)
    {
        // Ranges past the end return 0 as a failed read, and the long cast keeps position plus
        // size from wrapping.
        if ((long)position + size > _bytes.Length) return 0;
        Marshal.Copy(_bytes, (int)position, (nint)buffer, (int)size);
        return 1;
    }
}
