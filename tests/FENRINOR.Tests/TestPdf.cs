/*
 * Writes small uncompressed PDFs to temporary files. Build numbers the given objects from 1,
 * records each object's offset and appends a cross-reference table and a trailer naming object 1
 * as Root. TextObjects lays out a catalog, page tree and font followed by a page and content pair
 * for each text, and Qpdf runs the external qpdf program on a file and returns the file it wrote.
 */
using System.Diagnostics;
using System.Text;

namespace FENRINOR.Tests;

/// <summary>Small PDFs made for the tests: numbered objects, object 1 the catalog.</summary>
internal static class TestPdf
{
    /// <summary>
    /// A fresh GUID keeps paths apart; the files are left in the temporary folder.
    /// </summary>
    public static string NewPath(string extension = ".pdf") =>
        Path.Combine(Path.GetTempPath(), "fenrinor-" + Guid.NewGuid().ToString("N") + extension);

    public static string Write(params string[] objects)
    {
        var path = NewPath();
        File.WriteAllBytes(path, Build(objects));
        return path;
    }

    public static byte[] Build(IReadOnlyList<string> objects)
    {
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // Offsets are counted in characters, which equal bytes as long as every character fits
            // Latin1's one byte.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // The table starts at object 0 with count + 1 entries; entry 0 is the free entry with
        // generation 65535.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: 10-digit offset, space, 5-digit generation, space, "n",
        // space, newline.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>One US Letter page a text, each text in 24 pt Helvetica at (72, 700).</summary>
    public static string Text(params string[] pages) => Write(TextObjects(pages).ToArray());

    public static List<string> TextObjects(IReadOnlyList<string> pages, string catalogExtra = "", string pageExtra = "")
    {
        // Catalog, page tree and font take numbers 1 to 3, and each page takes two more, so page i
        // is object 4 + 2i and its content 5 + 2i.
        int first = 4;
        var kids = string.Join(" ", pages.Select((_, i) => $"{first + 2 * i} 0 R"));
        var objects = new List<string>
        {
            $"<< /Type /Catalog /Pages 2 0 R {catalogExtra} >>",
            $"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        foreach (var text in pages)
        {
            var content = $"BT /F1 24 Tf 72 700 Td ({text}) Tj ET";
            // With Count objects already listed, this page becomes number Count + 1 and its
            // content Count + 2.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R {pageExtra} >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        return objects;
    }

    /// <summary>Runs qpdf (Debian's package) on a file and returns the file it wrote.</summary>
    public static string Qpdf(string input, params string[] arguments)
    {
        var output = NewPath();
        var start = new ProcessStartInfo("qpdf") { RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.ArgumentList.Add(input);
        start.ArgumentList.Add(output);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        // Success is judged by the output file existing; otherwise qpdf's error text goes into the
        // exception.
        if (!File.Exists(output)) throw new InvalidOperationException("qpdf: " + process.StandardError.ReadToEnd());
        return output;
    }
}
