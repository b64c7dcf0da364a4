using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class AnnotationTests
{
    static readonly PdfRect Box = new(300, 300, 400, 340);

    /// <summary>
    /// Counts pixels inside rect that differ from the blank render by more than 20 in blue, green
    /// or red. The break counts each pixel once. At scale 1.0 one pixel is one point.
    /// </summary>
    static async Task<int> Changed(DocumentSession session, RenderedTile before, PdfRect rect)
    {
        var after = await session.RenderPageAsync(0, 0, 1.0, false);
        int changed = 0;
        // PDF y runs up and pixel rows run down on the 792-point page. Box's top 340 and bottom
        // 300 give rows 452 to 491.
        for (int y = 792 - (int)rect.Top; y < 792 - (int)rect.Bottom; y++)
            for (int x = (int)rect.Left; x < (int)rect.Right; x++)
                for (int c = 0; c < 3; c++)
                    if (Math.Abs(after.Bgra[y * after.Stride + x * 4 + c] - before.Bgra[y * before.Stride + x * 4 + c]) > 20) { changed++; break; }
        return changed;
    }

    public static TheoryData<string> Kinds => new() { "highlight", "underline", "strikeout", "note", "freetext", "ink" };

    [Theory]
    [MemberData(nameof(Kinds))]
    public async Task EachAnnotationIsListedShownAndDeleted(string kind)
    {
        await using var session = await OpenTests.Open(TestPdf.Text("Mark this"));
        var blank = await session.RenderPageAsync(0, 0, 1.0, false);
        // The number paired with each kind is the subtype that GetAnnotationsAsync must report for
        // it.
        var (subtype, task) = kind switch
        {
            "highlight" => (9, session.AddTextMarkupAsync(0, TextMarkup.Highlight, [Box], kind)),
            "underline" => (10, session.AddTextMarkupAsync(0, TextMarkup.Underline, [Box], kind)),
            "strikeout" => (12, session.AddTextMarkupAsync(0, TextMarkup.Strikeout, [Box], kind)),
            "note" => (1, session.AddNoteAsync(0, Box.Left, Box.Bottom, kind)),
            "freetext" => (3, session.AddFreeTextAsync(0, Box, kind)),
            _ => (15, session.AddInkAsync(0, [new PdfPoint(300, 300), new PdfPoint(350, 340), new PdfPoint(400, 300)])),
        };
        await task;
        var annotation = Assert.Single(await session.GetAnnotationsAsync(0));
        Assert.Equal(subtype, annotation.Subtype);
        // Ink is added without text, so its Contents comes back empty.
        Assert.Equal(kind == "ink" ? "" : kind, annotation.Contents);
        // Allows two points either way, since the stored rectangle need not equal the one asked
        // for.
        Assert.InRange(annotation.Rect.Left, Box.Left - 2, Box.Left + 2);
        Assert.InRange(annotation.Rect.Bottom, Box.Bottom - 2, Box.Bottom + 2);
        // Samples the annotation's own stored rectangle, not Box.
        Assert.True(await Changed(session, blank, annotation.Rect) > 20, "the annotation shows in a render");
        await session.DeleteAnnotationAsync(0, annotation.Index);
        Assert.Empty(await session.GetAnnotationsAsync(0));
    }

    [Fact]
    public async Task ANoteLongerThanHalfTheBufferComesBackWhole()
    {
        await using var session = await OpenTests.Open(TestPdf.Text("Long"));
        // Six hundred characters, which must come back whole, not cut short.
        var text = new string('x', 600);
        await session.AddNoteAsync(0, 100, 100, text);
        Assert.Equal(text, Assert.Single(await session.GetAnnotationsAsync(0)).Contents);
    }

    [Fact]
    public async Task ASignatureStampShowsInkOrAPicture()
    {
        await using var session = await OpenTests.Open(TestPdf.Text("Signed"));
        var blank = await session.RenderPageAsync(0, 0, 1.0, false);
        await session.AddSignatureAppearanceAsync(0, Box, [new PdfPoint(300, 300), new PdfPoint(400, 340)], null);
        var picture = TestPdf.NewPath(".png");
        // The 20 x 10 picture is 800 bytes of zero. The loop below sets only alpha, every fourth
        // byte.
        var pixels = Enumerable.Repeat<byte>(0, 20 * 10 * 4).ToArray();   // black, opaque below
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        // The stride of 80 is 20 pixels times 4 bytes.
        PngWriter.Write(picture, pixels, 20, 10, 80);
        var lower = new PdfRect(300, 100, 400, 140);
        await session.AddSignatureAppearanceAsync(0, lower, null, picture);
        var stamps = await session.GetAnnotationsAsync(0);
        // Ink and picture signatures are both reported with the same subtype.
        Assert.Equal([13, 13], stamps.Select(s => s.Subtype));
        Assert.True(await Changed(session, blank, Box) > 20, "the ink stroke shows");
        // The lower rectangle is 100 x 40 = 4000 pixels, so more than 3000 means the 20 x 10
        // picture is stretched over most of it.
        Assert.True(await Changed(session, blank, lower) > 3000, "the picture fills its rectangle");
    }
}
