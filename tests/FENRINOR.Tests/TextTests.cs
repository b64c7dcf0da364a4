/*
 * Checks reading page text, searching, hit testing and selecting on pages made by TestPdf.
 */
using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class TextTests
{
    [Fact]
    public async Task PageTextIsReadAndSearchFindsAWordWithItsPageAndRectangle()
    {
        await using var session = await OpenTests.Open(TestPdf.Text("Alpha beta", "Gamma needle delta"));
        Assert.Equal("Gamma needle delta", (await session.GetTextAsync(1)).Trim());
        var hit = Assert.Single(await session.SearchAsync("needle"));
        // In "Gamma needle delta" the word starts at character 6 and is 6 characters long.
        Assert.Equal((1, 6, 6), (hit.PageIndex, hit.CharIndex, hit.Count));
        var rect = Assert.Single(hit.Quads);
        // Text starts at x 72, so the word after "Gamma " falls between 140 and 200; the baseline
        // at 700 puts the bottom near it.
        Assert.InRange(rect.Left, 140, 200);
        Assert.InRange(rect.Bottom, 690, 705);
        Assert.True(rect.Top > rect.Bottom && rect.Right > rect.Left);
    }

    [Fact]
    public async Task HitTestFindsTheCharacterUnderAPointAndASelectionGivesItsRectanglesAndText()
    {
        await using var session = await OpenTests.Open(TestPdf.Text("Alpha beta"));
        // (76, 708) in PDF points lies inside the "A" drawn from x 72 just above the baseline at
        // 700; an empty point gives a negative index.
        int first = await session.HitTestAsync(0, 76, 708);
        Assert.Equal(0, first);
        Assert.True(await session.HitTestAsync(0, 400, 300) < 0);
        // Five characters from index 0 are "Alpha", one rectangle on one line.
        var quads = await session.GetRangeQuadsAsync(0, first, 5);
        var quad = Assert.Single(quads);
        Assert.InRange(quad.Left, 70, 75);
        Assert.InRange(quad.Width, 50, 80);
        Assert.Equal("Alpha", await session.GetRangeTextAsync(0, first, 5));
    }
}
