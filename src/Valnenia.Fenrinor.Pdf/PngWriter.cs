/*
 * Encodes BGRA pixels as an 8-bit-per-channel RGBA PNG. The output is the signature, then IHDR,
 * then one zlib-compressed IDAT holding every row, then IEND. Each chunk ends with a CRC-32 over
 * its type and data.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Valnenia.Fenrinor.Pdf;

public static class PngWriter
{
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// File.Create replaces any existing file at path.
    /// </summary>
    public static void Write(string path, ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        using var stream = File.Create(path);
        Write(stream, bgra, width, height, stride);
    }

    public static void Write(Stream stream, ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        stream.Write(Signature);
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        // Bit depth 8, color type 6 (RGBA).
        header[8] = 8;
        header[9] = 6;
        Chunk(stream, "IHDR"u8, header);
        using (var compressedStore = new MemoryStream())
        {
            using (var zlib = new ZLibStream(compressedStore, CompressionLevel.Fastest, leaveOpen: true))
            {
                // Byte 0 of each row is the filter type; it is never written, so it stays 0,
                // meaning no filter.
                var rowBuffer = new byte[1 + width * 4];
                for (var y = 0; y < height; y++)
                {
                    // stride may exceed width * 4 when rows are padded; only the first width
                    // pixels are read.
                    var source = y * stride;
                    for (var x = 0; x < width; x++)
                    {
                        var from = source + x * 4;
                        var to = 1 + x * 4;
                        // Swaps blue and red; alpha keeps its place.
                        rowBuffer[to] = bgra[from + 2];
                        rowBuffer[to + 1] = bgra[from + 1];
                        rowBuffer[to + 2] = bgra[from];
                        rowBuffer[to + 3] = bgra[from + 3];
                    }
                    zlib.Write(rowBuffer);
                }
            }
            // The zlib stream was disposed just above, which flushes it; leaveOpen keeps
            // compressedStore readable.
            Chunk(stream, "IDAT"u8, compressedStore.ToArray());
        }
        Chunk(stream, "IEND"u8, ReadOnlySpan<byte>.Empty);
    }

    private static void Chunk(Stream stream, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        stream.Write(length);
        stream.Write(type);
        stream.Write(data);
        var crc = Crc(type, data);
        // The length span is reused to hold the CRC.
        BinaryPrimitives.WriteUInt32BigEndian(length, crc);
        stream.Write(length);
    }

    private static uint Crc(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data) =>
        Update(Update(0xFFFF_FFFF, type), data) ^ 0xFFFF_FFFF;

    private static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var value in data)
        {
            crc ^= value;
            // Reflected CRC-32 with polynomial 0xEDB88320, started and finished with all ones as
            // PNG requires.
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return crc;
    }
}
