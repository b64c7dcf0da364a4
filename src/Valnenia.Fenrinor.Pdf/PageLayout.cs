/*
 * Computes zoom levels and page placement, working in PDF points converted to device-independent
 * pixels at 96/72. Arrange groups page indices into rows by view mode and stacks the rows top to
 * bottom with Gap spacing. It centres a row when the view is wide enough. Extent then sizes the
 * scrollable area around the resulting boxes.
 */
namespace Valnenia.Fenrinor.Pdf;

public readonly record struct PdfPoint(double X, double Y);
public readonly record struct PdfRect(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;
    public double Height => Top - Bottom;
}
public readonly record struct PageGeometry(double Width, double Height, int Rotation);

public static class PageLayout
{
    public const double Gap = 16;
    public const double PointToDip = 96.0 / 72.0;

    public static double ZoomPercent(PageGeometry page, int extraRotation, ZoomKind kind, double requestedPercent, double viewWidth, double viewHeight)
    {
        if (kind == ZoomKind.Percent) return Math.Clamp(requestedPercent, 10, 1600);
        var (pw, ph) = DisplayPoints(page, extraRotation);
        double w = pw * PointToDip, h = ph * PointToDip;
        double ax = Math.Max(32, viewWidth - 32), ay = Math.Max(32, viewHeight - 32);
        // FitWidth uses horizontal room only, while any other non-Percent kind fits both axes. For
        // example, a 612×792 pt page is 816×1056 DIP. In a 1000×800 view, ax=968 and ay=768, so
        // the fit gives min(1.186, 0.727)×100 ≈ 72.7%.
        double z = kind == ZoomKind.FitWidth ? ax / w * 100 : Math.Min(ax / w, ay / h) * 100;
        return Math.Clamp(z, 10, 1600);
    }

    public static (double Width, double Height) DisplayPoints(PageGeometry page, int extraRotation)
    {
        // Rotation counts quarter turns, and the double modulo maps negatives into 0–3, so -1
        // becomes 3. Values 1 and 3 swap width and height.
        int rotation = ((page.Rotation + extraRotation) % 4 + 4) % 4;
        return rotation is 1 or 3 ? (page.Height, page.Width) : (page.Width, page.Height);
    }

    public static IReadOnlyList<PageBox> Arrange(IReadOnlyList<PageGeometry> pages, PageViewMode mode, int current, int extraRotation, double zoomPercent, double viewWidth = 0)
    {
        if (pages.Count == 0) return [];
        current = Math.Clamp(current, 0, pages.Count - 1);
        var scale = zoomPercent / 100.0 * PointToDip;
        var slots = WorkingSlots(pages.Count, mode, current);
        var boxes = new List<PageBox>();
        double y = Gap;
        foreach (var slot in slots)
        {
            double rowWidth = slot.Sum(i => DisplayPoints(pages[i], extraRotation).Width * scale) + Gap * (slot.Count - 1);
            // The row is centred only when the view exceeds its width plus one Gap on each side.
            // Otherwise it starts at the left Gap.
            double x = viewWidth > rowWidth + 2 * Gap ? (viewWidth - rowWidth) / 2 : Gap;
            double rowHeight = 0;
            foreach (var i in slot)
            {
                var (pw, ph) = DisplayPoints(pages[i], extraRotation);
                var w = pw * scale; var h = ph * scale;
                boxes.Add(new PageBox(i, x, y, w, h));
                x += w + Gap;
                rowHeight = Math.Max(rowHeight, h);
            }
            y += rowHeight + Gap;
        }
        return boxes;
    }

    public static (double Width, double Height) Extent(IReadOnlyList<PageBox> boxes, double viewWidth = 0)
    {
        if (boxes.Count == 0) return (Math.Max(0, viewWidth), 0);
        double width = Math.Max(viewWidth, boxes.Max(b => b.X + b.Width) + Gap);
        return (width, boxes.Max(b => b.Y + b.Height) + Gap);
    }

    /// <summary>
    /// Rounding to thousandths lets nearly equal scales share one key, so 1.3334 and 1.3331 both
    /// give 1333.
    /// </summary>
    public static int ScaleBucket(double pixelsPerPoint) => (int)Math.Round(pixelsPerPoint * 1000);

    private static List<List<int>> WorkingSlots(int count, PageViewMode mode, int current)
    {
        var slots = new List<List<int>>();
        if (mode == PageViewMode.Single) { slots.Add([current]); return slots; }
        if (mode == PageViewMode.Continuous)
        {
            for (int i = 0; i < count; i++) slots.Add([i]);
            return slots;
        }
        int start;
        // Book mode sets page 0 alone, so the pairs that follow are (1,2), (3,4) and so on. In
        // every paired mode, a trailing unpaired page stands alone.
        if (mode == PageViewMode.Book && count > 0) { slots.Add([0]); start = 1; } else start = 0;
        for (int i = start; i < count; i += 2)
            slots.Add(i + 1 < count ? [i, i + 1] : [i]);
        return slots;
    }
}
