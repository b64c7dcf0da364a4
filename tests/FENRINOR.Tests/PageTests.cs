/*
 * Tests page edits on a DocumentSession: turning, deleting, moving, extracting, merging and adding
 * pictures. Each test builds a PDF with TestPdf, opens it through OpenTests.Open and checks
 * results with the Texts helper, page geometry, page objects or dark-pixel counts from
 * RenderTests.Dark. Edits live in the session until SaveAsync, so the tests compare the file's
 * bytes before and after to show that nothing on disk changed early.
 */
using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class PageTests
{
    /// <summary>
    /// Reads the pages one after another in page order and trims each text, so a whole document
    /// compares as a short list such as ["B", "C", "D"].
    /// </summary>
    internal static async Task<string[]> Texts(DocumentSession session)
    {
        var texts = new string[session.PageCount];
        for (int i = 0; i < texts.Length; i++) texts[i] = (await session.GetTextAsync(i)).Trim();
        return texts;
    }

    /// <summary>
    /// Writes a width x height PNG to a new temporary path and returns that path; pixels are 4
    /// bytes each with a stride of width * 4, and the array starts as zeros, so setting only each
    /// alpha byte leaves every pixel black.
    /// </summary>
    internal static string Picture(int width = 40, int height = 20)
    {
        var path = TestPdf.NewPath(".png");
        var pixels = new byte[width * height * 4];
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;   // opaque black
        PngWriter.Write(path, pixels, width, height, width * 4);
        return path;
    }

    [Fact]
    public async Task PagesAreRotatedDeletedAndMoved()
    {
        // Objects 4 to 10 are the pages; 12 and 13 an outline entry that points at "D".
        var objects = TestPdf.TextObjects(["A", "B", "C", "D"], "/Outlines 12 0 R");
        // TextObjects makes eleven objects for four pages, so these two become numbers 12 and 13,
        // matching the /Outlines 12 0 R already in the catalog.
        objects.Add("<< /Type /Outlines /First 13 0 R /Last 13 0 R /Count 1 >>");
        objects.Add("<< /Title (Last) /Parent 12 0 R /Dest [10 0 R /Fit] >>");
        var path = TestPdf.Write([.. objects]);
        // Kept so the test can show later that the unsaved edits left the file on disk untouched.
        var original = File.ReadAllBytes(path);
        await using var session = await OpenTests.Open(path);
        await session.RotatePageAsync(1, 1);
        // A second file whose only page carries /Rotate 90 itself, so a page turned by the session
        // and one turned in the file must behave alike.
        await using var turnedInFile = await OpenTests.Open(TestPdf.Write([.. TestPdf.TextObjects(["B"], pageExtra: "/Rotate 90")]));
        foreach (var turned in new[] { session, turnedInFile })
        {
            int page = turned == session ? 1 : 0;
            // Both report rotation 1 while width and height stay the unturned 612 x 792, so one
            // step of RotatePageAsync and /Rotate 90 come out as the same quarter turn.
            Assert.Equal(new PageGeometry(612, 792, 1), await turned.GetPageAsync(page));
            var tile = await turned.RenderPageAsync(page, 0, 1.0, false);
            Assert.Equal((792, 612), (tile.Width, tile.Height));
            // "B" at the top left of the upright page now stands down the right-hand side.
            Assert.Equal(0, RenderTests.Dark(tile, 0, 0, 200, 200));
            // The text's baseline, 92 pixels from the top, becomes x 700 after a clockwise turn
            // and its left edge at 72 becomes y 72, which this box covers.
            Assert.True(RenderTests.Dark(tile, 792 - 130, 60, 792 - 60, 110) > 50);
        }
        await session.DeletePageAsync(0);
        Assert.Equal(["B", "C", "D"], await Texts(session));
        // The page at index 2 ("D") moves to index 0; "B" carries its rotation from index 0 to
        // index 1.
        await session.MovePageAsync(2, 0);
        Assert.Equal(["D", "B", "C"], await Texts(session));
        Assert.Equal(1, (await session.GetPageAsync(1)).Rotation);
        // The move is an unsaved edit of the whole document: the file waits for a save, the outline follows the page.
        Assert.Equal(original, File.ReadAllBytes(path));
        // The outline entry points at D's page object, so after the delete and move it resolves to
        // index 0.
        var last = Assert.Single(await session.GetOutlineAsync());
        Assert.Equal(("Last", 0), (last.Title, last.PageIndex));
        // Saved over the same path; reopening shows that both the new order and the outline target
        // were written.
        await session.SaveAsync(path, true);
        await using var saved = await OpenTests.Open(path);
        Assert.Equal(["D", "B", "C"], await Texts(saved));
        Assert.Equal(0, Assert.Single(await saved.GetOutlineAsync()).PageIndex);
    }

    [Fact]
    public async Task ExtractWritesTheChosenPagesAndMergeAppendsAnotherFile()
    {
        var path = TestPdf.Text("A", "B", "C");
        var original = File.ReadAllBytes(path);
        await using var session = await OpenTests.Open(path);
        var extracted = TestPdf.NewPath();
        // Pages are written in the order given, so the new file reads C then A while the session
        // keeps all three pages.
        await session.ExtractPagesAsync([2, 0], extracted);
        await using (var part = await OpenTests.Open(extracted))
            Assert.Equal(["C", "A"], await Texts(part));
        Assert.Equal(3, session.PageCount);
        // The other file's pages are appended after the last page.
        await session.MergeAsync(TestPdf.Text("X", "Y"), null);
        Assert.Equal(["A", "B", "C", "X", "Y"], await Texts(session));
        Assert.Equal(original, File.ReadAllBytes(path));
        // qpdf encrypts a one-page file with a user password; merging it with null fails as
        // PasswordRequired and leaves the page count at five.
        var locked = TestPdf.Qpdf(TestPdf.Text("Z"), "--encrypt", "user", "owner", "256", "--");
        var refused = await Assert.ThrowsAsync<PdfOpenException>(() => session.MergeAsync(locked, null));
        Assert.Equal(PdfOpenError.PasswordRequired, refused.Error);
        Assert.Equal(5, session.PageCount);
    }

    [Fact]
    public async Task APictureBecomesANewLastPageOrIsPlacedOnAPage()
    {
        await using var session = await OpenTests.Open(TestPdf.Text("A"));
        // The 96 x 48 pixel picture becomes a 72 x 36 point page, that is 96 pixels to the inch
        // (96 * 72 / 96 = 72, 48 * 72 / 96 = 36).
        await session.InsertImageAsync(Picture(96, 48));
        Assert.Equal(2, session.PageCount);
        Assert.Equal(new PageGeometry(72, 36, 0), await session.GetPageAsync(1));
        var image = Assert.Single(await session.GetPageObjectsAsync(1));
        Assert.Equal(PdfPageObjectKind.Image, image.Kind);
        await session.PlaceImageOnPageAsync(0, Picture(), new PdfRect(100, 100, 300, 200));
        var placed = (await session.GetPageObjectsAsync(0)).Last();
        Assert.Equal((PdfPageObjectKind.Image, new PdfRect(100, 100, 300, 200)), (placed.Kind, placed.Bounds));
        var tile = await session.RenderPageAsync(0, 0, 1.0, false);
        // The rectangle covers y 100 to 200 in PDF points, pixel rows 592 to 692 from the top; the
        // checked box, 150..250 by 617..667, lies inside it, so all 100 * 50 pixels are dark.
        Assert.Equal(100 * 50, RenderTests.Dark(tile, 150, 792 - 175, 250, 792 - 125));
    }
}
