using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class ContentTests
{
    // The text "Old words" stands at (72, 700); a black square at (300, 300).
    static string Page()
    {
        // One text object, then one filled path, in that order.
        const string content = "BT /F1 24 Tf 72 700 Td (Old words) Tj ET 0 g 300 300 50 50 re f";
        var objects = TestPdf.TextObjects(["unused"]);
        // List index 4 is object 5, the page's content stream, which is swapped for the one above.
        objects[4] = $"<< /Length {content.Length} >>\nstream\n{content}\nendstream";
        return TestPdf.Write([.. objects]);
    }

    /// <summary>
    /// Encloses the 24-point text whose baseline is at (72, 700).
    /// </summary>
    static readonly PdfRect TextArea = new(60, 690, 300, 730);

    [Fact]
    public async Task PageObjectsAreListedWithKindAndBounds()
    {
        await using var session = await OpenTests.Open(Page());
        var objects = await session.GetPageObjectsAsync(0);
        Assert.Equal([PdfPageObjectKind.Text, PdfPageObjectKind.Path], objects.Select(o => o.Kind));
        // A filled rectangle reports its exact bounds.
        Assert.Equal(new PdfRect(300, 300, 350, 350), objects[1].Bounds);
        // Text bounds come from glyph outlines, so only a range is checked.
        Assert.InRange(objects[0].Bounds.Left, 71, 75);
    }

    [Fact]
    public async Task TextInARectangleIsReplacedInTheFontFromTheFontsFolder()
    {
        await using var session = await OpenTests.Open(Page());
        await session.ReplaceTextInRectAsync(0, TextArea, "New text");
        Assert.Equal("New text", (await session.GetTextAsync(0)).Trim());
        // The replaced text takes the old text object's place, so the count stays at two.
        Assert.Equal(2, (await session.GetPageObjectsAsync(0)).Count);
    }

    [Fact]
    public async Task RedactionRemovesWhatARectangleCoversAndPaintsItBlack()
    {
        await using var session = await OpenTests.Open(Page());
        Assert.Equal("Old words", (await session.GetTextAsync(0)).Trim());
        await session.RedactRectsAsync(0, [TextArea]);
        Assert.Equal("", (await session.GetTextAsync(0)).Trim());
        var tile = await session.RenderPageAsync(0, 0, 1.0, false);
        // Rows 792 - 730 = 62 to 792 - 690 = 102 and columns 60 to 300: all 240 x 40 pixels must
        // be dark.
        Assert.Equal(240 * 40, RenderTests.Dark(tile, 60, 792 - 730, 300, 792 - 690));
    }

    [Fact]
    public async Task ObjectsInARectangleAreRemovedAndOthersStay()
    {
        await using var session = await OpenTests.Open(Page());
        // The first rectangle takes only the square. The second covers nothing and returns 0.
        Assert.Equal(1, await session.RemovePageObjectsInRectAsync(0, new PdfRect(290, 290, 360, 360)));
        Assert.Equal(0, await session.RemovePageObjectsInRectAsync(0, new PdfRect(400, 400, 500, 500)));
        Assert.Equal([PdfPageObjectKind.Text], (await session.GetPageObjectsAsync(0)).Select(o => o.Kind));
        Assert.True(session.IsDirty);
    }

    [Fact]
    public async Task ExportWritesAPngOfThePageAtTheGivenDpi()
    {
        await using var session = await OpenTests.Open(Page());
        var png = TestPdf.NewPath(".png");
        await session.ExportPngAsync(0, png, 144);
        using var image = new System.Drawing.Bitmap(png);
        // 144 dpi is twice 72, so 612 x 792 points become 1224 x 1584 pixels.
        Assert.Equal((1224, 1584), (image.Width, image.Height));
        Assert.Equal(255, image.GetPixel(10, 10).R);
        // Point (325, 325), inside the square, lands at pixel (650, 1584 - 650).
        Assert.Equal(0, image.GetPixel(650, 1584 - 650).R);
    }
}
