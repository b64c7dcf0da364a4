/*
 * Checks helpers that need no document: zoom percentages, page arrangement for each view mode,
 * tile cache eviction, night mode's pixel change, PNG writing and the scan for layer names.
 */
using System.Text;
using Valnenia.Fenrinor.Pdf;

namespace FENRINOR.Tests;

public class RuleTests
{
    /// <summary>
    /// US Letter in points, unturned.
    /// </summary>
    static readonly PageGeometry Letter = new(612, 792, 0);

    [Fact]
    public void ZoomFitsTheWidthOrTheWholePageAndClampsAPercent()
    {
        // 612 pt = 816 DIP; the view keeps 32 DIP of margin.
        Assert.Equal(100, PageLayout.ZoomPercent(Letter, 0, ZoomKind.FitWidth, 0, 848, 300), 6);
        // Height 792 pt is 1056 DIP, and (560 - 32) / 1056 = 0.5 gives 50 %.
        Assert.Equal(50, PageLayout.ZoomPercent(Letter, 0, ZoomKind.FitPage, 0, 2000, 560), 6);
        // Turned a quarter, the width to fit is 792 pt = 1056 DIP, so 560 DIP of view again gives
        // 50 %.
        Assert.Equal(50, PageLayout.ZoomPercent(Letter, 1, ZoomKind.FitWidth, 0, 560, 2000), 6);
        // Percents are clamped to 10..1600: 2 becomes 10, 5000 becomes 1600, 125 stays.
        Assert.Equal((10, 1600, 125), (PageLayout.ZoomPercent(Letter, 0, ZoomKind.Percent, 2, 0, 0),
            PageLayout.ZoomPercent(Letter, 0, ZoomKind.Percent, 5000, 0, 0), PageLayout.ZoomPercent(Letter, 0, ZoomKind.Percent, 125, 0, 0)));
    }

    [Fact]
    public void PagesAreArrangedForEachLayoutWithRotationSwappingSides()
    {
        var pages = Enumerable.Repeat(new PageGeometry(72, 144, 0), 5).ToList();
        // Groups the page boxes by their Y, so each group is one row; rows are joined by "|" and
        // pages in a row by ",".
        string Rows(PageViewMode mode, int current = 0) => string.Join("|", PageLayout.Arrange(pages, mode, current, 0, 75)
            .GroupBy(b => b.Y).Select(row => string.Join(",", row.Select(b => b.Index))));
        Assert.Equal("0|1|2|3|4", Rows(PageViewMode.Continuous));
        Assert.Equal("3", Rows(PageViewMode.Single, 3));
        Assert.Equal("0,1|2,3|4", Rows(PageViewMode.TwoUp));
        // Book puts the first page alone and pairs the rest.
        Assert.Equal("0|1,2|3,4", Rows(PageViewMode.Book));
        var turned = PageLayout.Arrange(pages, PageViewMode.Single, 0, 1, 75).Single();
        Assert.Equal((144 * 1.0, 72 * 1.0), (turned.Width, turned.Height));   // 75 % of 96/72 is one DIP a point
        // Extent adds one Gap on every side of the boxes.
        Assert.Equal((144 + 2 * PageLayout.Gap, 72 + 2 * PageLayout.Gap), PageLayout.Extent([turned]));
    }

    [Fact]
    public void TheTileCacheEvictsTheLeastRecentlyUsedPastItsCapacityAndReleasesIt()
    {
        var released = new List<string>();
        // Capacity 300 with a callback that records each value the cache lets go.
        var cache = new TileCache<string>(300, released.Add);
        TileKey Key(int page) => new(page, 0, 1000, 0, 0, false);
        cache.Put(Key(1), "one", 100);
        cache.Put(Key(2), "two", 100);
        cache.Put(Key(3), "three", 100);
        // Reading key 1 makes it the most recently used, so adding key 4 evicts key 2 instead.
        Assert.True(cache.TryGet(Key(1), out _));
        cache.Put(Key(4), "four", 100);
        Assert.Equal(["two"], released);
        Assert.False(cache.TryGet(Key(2), out _));
        // Putting a new value under key 1 releases the old one, leaving three entries and 300
        // used.
        cache.Put(Key(1), "one again", 100);
        Assert.Equal(["two", "one"], released);
        Assert.Equal((3, 300L), (cache.Count, cache.Used));
        cache.Clear();
        // Clear releases the three remaining values, bringing the total to 5.
        Assert.Equal(5, released.Count);
    }

    [Fact]
    public void NightModeInvertsNearGreyLightAndDarkPixelsAndKeepsColours()
    {
        // Four BGRA pixels: near white, near black, mid grey and a strongly red one.
        byte[] pixels = [250, 250, 250, 255, 10, 12, 8, 255, 128, 128, 128, 255, 40, 40, 220, 255];
        NightMode.Apply(pixels, 4, 1, 16);
        // 250 becomes 255 - 250 = 5 and 10, 12, 8 become 245, 243, 247; mid grey and the coloured
        // pixel stay as they were.
        Assert.Equal([5, 5, 5, 255, 245, 243, 247, 255, 128, 128, 128, 255, 40, 40, 220, 255], pixels);
    }

    [Fact]
    public void APngIsReadBackWithItsSizeAndColours()
    {
        var path = TestPdf.NewPath(".png");
        byte[] bgra = [255, 0, 0, 255, 0, 0, 255, 255, 0, 0, 0, 0, 0, 255, 0, 128, 9, 9, 9, 9];   // two rows of two pixels, 12 bytes apart
        // The 20 bytes are one full 12-byte stride plus one 8-byte row, so the last row needs no
        // padding.
        PngWriter.Write(path, bgra.AsSpan(0, 20), 2, 2, 12);
        using var image = new System.Drawing.Bitmap(path);
        Assert.Equal((2, 2), (image.Width, image.Height));
        // Bytes 255, 0, 0, 255 in BGRA order are opaque blue; FromArgb takes alpha, red, green,
        // blue.
        Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0, 255), image.GetPixel(0, 0));
        Assert.Equal(System.Drawing.Color.FromArgb(255, 255, 0, 0), image.GetPixel(1, 0));
        Assert.Equal(System.Drawing.Color.FromArgb(128, 0, 255, 0), image.GetPixel(0, 1));
    }

    [Fact]
    public void LayerNamesAreFoundInBothSpellingsOnceEach()
    {
        // Maps appears twice with its keys in either order, Notes without spaces around its keys,
        // and one OCG has no /Name; each name must come back once, in the order first seen.
        var pdf = Encoding.Latin1.GetBytes(
            "1 0 obj << /Type /OCG /Name (Maps) >> endobj 2 0 obj <</Type/OCG/Name (Notes)>> endobj " +
            "3 0 obj << /Name (Maps) /Type /OCG >> endobj 4 0 obj << /Type /OCG >> endobj");
        Assert.Equal(["Maps", "Notes"], DocumentSession.LayerNames(pdf));
    }
}
