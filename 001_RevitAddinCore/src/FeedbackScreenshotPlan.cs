namespace RevitAddin.Core;

/// <summary>
/// How the client fits its viewport screenshot under its size budget.
/// </summary>
public static class FeedbackScreenshotPlan
{
    /// <summary>1,500,000 bytes: the raw image whose base64 is 2,000,000 bytes.</summary>
    private const int DesiredMaximumBytes = 1_500_000;
    public const int MinimumLongEdgePixels = 480;
    private const double HeadroomShrink = 0.9;
    private const int InitialLongEdgePixels = 1600;

    /// <summary>The first capture: the whole viewport, at most 1600 px on its long edge.</summary>
    public static PixelSize Initial(PixelSize captured) => Fit(captured, InitialLongEdgePixels);

    /// <summary>
    /// The next size to try, or null when <paramref name="encodedBytes"/> already fits the desired budget.
    /// Throws when the shrink would go below the legibility floor.
    /// </summary>
    public static PixelSize? Next(PixelSize drawn, int encodedBytes)
    {
        if (encodedBytes <= DesiredMaximumBytes) return null;
        // The edge shrinks by the square root of the byte ratio, so the area shrinks by the ratio,
        // then by 0.9 for headroom. For example, 1600 px at 6,000,000 bytes gives 1600 × 0.5 × 0.9
        // = 720.
        var next = Math.Floor(Math.Max(drawn.Width, drawn.Height) * (Math.Sqrt((double)DesiredMaximumBytes / encodedBytes) * HeadroomShrink));
        // Below 480 px the image is dropped rather than sent illegible.
        if (next < MinimumLongEdgePixels)
        {
            throw new InvalidOperationException(
                $"The screenshot is still {encodedBytes} bytes at {drawn.Width}x{drawn.Height}; it is not sent.");
        }
        return Fit(drawn, (int)next);
    }

    private static PixelSize Fit(PixelSize size, int longEdge)
    {
        if (size.Width <= 0 || size.Height <= 0) throw new ArgumentOutOfRangeException(nameof(size), size, "A screenshot needs a positive size.");
        var current = Math.Max(size.Width, size.Height);
        // Never upscales; a size already within the edge comes back unchanged.
        if (current <= longEdge) return size;
        var scale = (double)longEdge / current;
        // The floor of 1 stops a thin side from rounding to zero: 10000×2 scaled to 1600 would
        // give 0.32.
        return new PixelSize(
            Math.Max(1, (int)Math.Round(size.Width * scale)),
            Math.Max(1, (int)Math.Round(size.Height * scale)));
    }
}
