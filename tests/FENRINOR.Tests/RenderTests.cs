/*
 * Renders pages and counts dark pixels to check where text lands, what night mode does, how tiles
 * of a turned page are cut and when annotations are drawn. Dark is also used by other test
 * classes.
 */
using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class RenderTests
{
    /// <summary>Pixels whose green is below 160 in the box [fromX, toX) x [fromY, toY).</summary>
    internal static int Dark(RenderedTile tile, int fromX, int fromY, int toX, int toY)
    {
        int dark = 0;
        // The box is clipped to the tile, so a box past the edge counts only the pixels inside;
        // offset 1 in each 4-byte BGRA pixel is green.
        for (int y = fromY; y < Math.Min(toY, tile.Height); y++)
            for (int x = fromX; x < Math.Min(toX, tile.Width); x++)
                if (tile.Bgra[y * tile.Stride + x * 4 + 1] < 160) dark++;
        return dark;
    }

    [Fact]
    public async Task TextIsDarkOnThePageAndNightModeInvertsIt()
    {
        await using var session = await OpenTests.Open(TestPdf.Text("Hello"));
        // One pixel per point: the text's baseline stands 792 - 700 = 92 pixels from the top.
        var day = await session.RenderPageAsync(0, 0, 1.0, night: false);
        var night = await session.RenderPageAsync(0, 0, 1.0, night: true);
        Assert.Equal((612, 792), (day.Width, day.Height));
        Assert.True(Dark(day, 72, 70, 140, 95) > 50);
        Assert.Equal(0, Dark(day, 300, 300, 400, 400));
        // A blank area, free of dark pixels by day, is dark in every one of its 100 * 100 pixels
        // at night.
        Assert.Equal(100 * 100, Dark(night, 300, 300, 400, 400));
        // Starts at 1 and steps by 4 to visit each green byte.
        for (int at = 1; at < day.Bgra.Length; at += 4)
            if (day.Bgra[at] < 40) Assert.True(night.Bgra[at] > 215);   // black ink turns light
    }

    [Fact]
    public async Task ATileOfATurnedPageIsCutFromTheTurnedPage()
    {
        await using var session = await OpenTests.Open(TestPdf.Text("Hello", "Two"));
        Assert.Equal([new PageGeometry(612, 792, 0), new PageGeometry(612, 792, 0)], await session.GetGeometriesAsync());
        // Turned a quarter clockwise the page is 792 x 612 and the text stands at x 697-722, y 72-140.
        var tile = await session.RenderTileAsync(new TileRequest(0, 1, 1.0, 2, 0, 256, false, 7));
        Assert.Equal((256, 256, 7L), (tile.Width, tile.Height, tile.Generation));
        Assert.True(Dark(tile, 185, 72, 212, 140) > 50);
        // Tile (3, 2) would span x 768 to 1023 and y 512 to 767 of a 792 x 612 page, so it is cut
        // to 24 x 100.
        var edge = await session.RenderTileAsync(new TileRequest(0, 1, 1.0, 3, 2, 256, false, 7));
        Assert.Equal((24, 100), (edge.Width, edge.Height));
    }

    [Fact]
    public async Task AnnotationsAreDrawnOnlyWhenAskedForOnScreenAndInPrint()
    {
        await using var session = await OpenTests.Open(TestPdf.Text("Hello"));
        // The stroke runs from y 390 to 420 in PDF points, rows 792 - 420 = 372 to 792 - 390 = 402
        // from the top, hence the box Ink counts.
        await session.AddInkAsync(0, [new PdfPoint(300, 390), new PdfPoint(400, 420)]);
        async Task<int> Ink(bool annotations, bool print) => Dark(
            await session.RenderTileAsync(new TileRequest(0, 0, 1.0, 0, 0, 1024, false, 0, annotations, print)), 300, 372, 400, 402);
        Assert.Equal(0, await Ink(false, false));
        Assert.True(await Ink(true, false) > 50);
        Assert.True(await Ink(true, true) > 50);
    }
}
