namespace Valnenia.Fenrinor.Pdf;

// Near-grey pixels that are very light or very dark are inverted; coloured pixels stay put.
public static class NightMode
{
    public static void Apply(Span<byte> bgra, int width, int height, int stride)
    {
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            // Only width*4 bytes per row are touched, so stride padding and the alpha byte stay
            // unchanged.
            for (int p = row, end = row + width * 4; p < end; p += 4)
            {
                byte b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
                byte max = Math.Max(r, Math.Max(g, b));
                int min = Math.Min(r, Math.Min(g, b));
                int lum = (r + g + b) / 3;
                if (max - min >= 28) continue;     // saturated: a figure, leave it alone
                // For example, (r,g,b)=(250,245,240) has spread 10 and lum 245, so it becomes
                // (5,10,15).
                if (lum > 186 || lum < 48) { bgra[p] = (byte)(255 - b); bgra[p + 1] = (byte)(255 - g); bgra[p + 2] = (byte)(255 - r); }
            }
        }
    }
}
