using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class NavigationTests
{
    [Fact]
    public async Task OutlineGivesTheBookmarkTreeWithTitlesAndTargetPages()
    {
        // Objects 4 and 6 are the pages; 8 to 10 the outline.
        var objects = TestPdf.TextObjects(["First", "Second"], "/Outlines 8 0 R");
        // Object 8, the outline root, with the single top-level entry 9.
        objects.Add("<< /Type /Outlines /First 9 0 R /Last 9 0 R /Count 2 >>");
        // Object 9 points at page object 4, which is page index 0.
        objects.Add("<< /Title (Part one) /Parent 8 0 R /Dest [4 0 R /Fit] /First 10 0 R /Last 10 0 R /Count 1 >>");
        // Object 10, the child of 9, points at page object 6, which is page index 1.
        objects.Add("<< /Title (Chapter two) /Parent 9 0 R /Dest [6 0 R /Fit] >>");
        await using var session = await OpenTests.Open(TestPdf.Write([.. objects]));
        var root = Assert.Single(await session.GetOutlineAsync());
        Assert.Equal(("Part one", 0), (root.Title, root.PageIndex));
        var child = Assert.Single(root.Children);
        Assert.Equal(("Chapter two", 1, 0), (child.Title, child.PageIndex, child.Children.Count));
    }

    [Fact]
    public async Task LinksGiveTheirRectangleWithATargetPageOrAUri()
    {
        // Objects 8 and 9 are the two links.
        var objects = TestPdf.TextObjects(["First", "Second"], pageExtra: "/Annots [8 0 R 9 0 R]");
        objects.Add("<< /Type /Annot /Subtype /Link /Rect [72 600 200 620] /Dest [6 0 R /Fit] >>");
        objects.Add("<< /Type /Annot /Subtype /Link /Rect [72 500 200 520] /A << /S /URI /URI (https://example.com/a) >> >>");
        await using var session = await OpenTests.Open(TestPdf.Write([.. objects]));
        var links = await session.GetLinksAsync(0);
        Assert.Equal(2, links.Count);
        // Dest [6 0 R] resolves to page index 1, with no URI.
        Assert.Equal(new PdfLink(new PdfRect(72, 600, 200, 620), 1, null), links[0]);
        Assert.Equal(new PdfRect(72, 500, 200, 520), links[1].Rect);
        Assert.Equal("https://example.com/a", links[1].Uri);
    }

    [Fact]
    public async Task AttachmentsAreListedWithNameAndSizeAndOneIsSaved()
    {
        // The name tree maps "notes.txt" to file spec 6, whose /EF points at stream 7.
        var objects = TestPdf.TextObjects(["Files"], "/Names << /EmbeddedFiles << /Names [(notes.txt) 6 0 R] >> >>");
        objects.Add("<< /Type /Filespec /F (notes.txt) /UF (notes.txt) /EF << /F 7 0 R >> >>");
        objects.Add("<< /Type /EmbeddedFile /Length 11 >>\nstream\nhello world\nendstream");
        await using var session = await OpenTests.Open(TestPdf.Write([.. objects]));
        var attachment = Assert.Single(await session.GetAttachmentsAsync());
        // The size is 11, the byte length of "hello world".
        Assert.Equal(new PdfAttachment(0, "notes.txt", 11), attachment);
        var saved = TestPdf.NewPath(".txt");
        await session.SaveAttachmentAsync(0, saved);
        Assert.Equal("hello world", File.ReadAllText(saved));
    }

    [Fact]
    public async Task AHiddenLayerLeavesTheRenderAndComesBackWhenShown()
    {
        // The text is marked content tied to /oc1, which the page's /Properties maps to layer
        // object 6.
        const string content = "/OC /oc1 BDC BT /F1 24 Tf 72 700 Td (Layered) Tj ET EMC";
        // Written by hand, because the catalogue needs /OCProperties and the page needs
        // /Properties.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R /OCProperties << /OCGs [6 0 R] /D << /Order [6 0 R] /ON [6 0 R] >> >> >>",
            "<< /Type /Pages /Kids [4 0 R] /Count 1 >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> /Properties << /oc1 6 0 R >> >> /Contents 5 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /OCG /Name (Notes) >>",
        };
        await using var session = await OpenTests.Open(TestPdf.Write([.. objects]));
        Assert.Equal([new PdfLayer("Notes", true)], await session.GetLayersAsync());
        // The box around "Layered", whose baseline sits 92 pixels from the top.
        async Task<int> Ink() => RenderTests.Dark(await session.RenderPageAsync(0, 0, 1.0, false), 72, 70, 180, 95);
        Assert.True(await Ink() > 50);
        await session.SetLayerVisibleAsync("Notes", false);
        Assert.Equal([new PdfLayer("Notes", false)], await session.GetLayersAsync());
        // Hiding the layer must leave no dark pixel at all in the box.
        Assert.Equal(0, await Ink());
        await session.SetLayerVisibleAsync("Notes", true);
        Assert.True(await Ink() > 50);
    }
}
