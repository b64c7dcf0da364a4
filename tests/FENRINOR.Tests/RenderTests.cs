using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class RenderTests
{
    /// <summary>Pixels whose green is below 96 in the box [fromX, toX) x [fromY, toY).</summary>
    internal static int Dark(RenderedTile tile, int fromX, int fromY, int toX, int toY)
    {
        int dark = 0;
        for (int y = fromY; y < Math.Min(toY, tile.Height); y++)
            for (int x = fromX; x < Math.Min(toX, tile.Width); x++)
                if (tile.Bgra[y * tile.Stride + x * 4 + 1] < 96) dark++;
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
        int textBox = 68 * 25, textDark = Dark(day, 72, 70, 140, 95);
        Assert.InRange(textDark, 50, textBox - 50);
        Assert.Equal(0, Dark(day, 300, 300, 400, 400));
        Assert.Equal(100 * 100, Dark(night, 300, 300, 400, 400));
        Assert.InRange(Dark(night, 72, 70, 140, 95), textBox - textDark - 60, textBox - textDark + 60);
    }
}
