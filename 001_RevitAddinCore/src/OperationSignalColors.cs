namespace RevitAddin.Core;

/// <summary>
/// The operation signals' anchor colours (pause amber, stop red) and the surfaces they are drawn on,
/// with the rule that keeps a signal readable there: at least the 3:1 contrast WCAG asks of graphical
/// objects. An anchor that falls short is moved toward black or white just far enough.
/// </summary>
public static class OperationSignalColors
{
    /// <summary>The contrast a signal needs against its surface (WCAG 2.1, 1.4.11).</summary>
    public const double MinimumContrast = 3.0;

    // How finely a shade is moved toward black or white.
    private const int Steps = 256;

    public static SignalRgb PauseAnchor { get; } = new(0xF1, 0xA1, 0x0D);

    public static SignalRgb StopAnchor { get; } = new(0xE5, 0x48, 0x4D);

    public static SignalRgb DarkRibbonSurface { get; } = new(0x3B, 0x44, 0x53);

    public static SignalRgb LightRibbonSurface { get; } = new(0xF5, 0xF5, 0xF5);

    public static SignalRgb DarkCardSurface { get; } = new(0x3A, 0x3A, 0x3C);

    public static SignalRgb LightCardSurface { get; } = new(0xFF, 0xFF, 0xFF);

    /// <summary>The anchor itself when it reads on the surface; otherwise the nearest shade that does.</summary>
    public static SignalRgb ReadableOn(SignalRgb anchor, SignalRgb surface) => ReadableOnEither(anchor, surface, surface);

    /// <summary>
    /// One colour for both surfaces: the anchor when it reads on both, else the least-moved shade
    /// (toward black or white) that does; when none does (a dark and a light surface leave almost no
    /// room), the shade whose weaker contrast is best.
    /// </summary>
    public static SignalRgb ReadableOnEither(SignalRgb anchor, SignalRgb first, SignalRgb second)
    {
        var best = anchor;
        var bestContrast = Weaker(anchor, first, second);
        if (bestContrast >= MinimumContrast)
        {
            return anchor;
        }
        for (var step = 1; step <= Steps; step++)
        {
            var amount = step / (double)Steps;
            foreach (var target in new[] { new SignalRgb(0, 0, 0), new SignalRgb(255, 255, 255) })
            {
                var shade = Mix(anchor, target, amount);
                var contrast = Weaker(shade, first, second);
                if (contrast >= MinimumContrast)
                {
                    return shade;
                }
                if (contrast > bestContrast)
                {
                    (best, bestContrast) = (shade, contrast);
                }
            }
        }
        return best;
    }

    /// <summary>The WCAG contrast ratio of two colours, 1 to 21.</summary>
    public static double Contrast(SignalRgb a, SignalRgb b)
    {
        var (lighter, darker) = (Luminance(a), Luminance(b)) is var (x, y) && x >= y ? (x, y) : (y, x);
        return (lighter + 0.05) / (darker + 0.05);
    }

    private static double Weaker(SignalRgb colour, SignalRgb first, SignalRgb second) =>
        Math.Min(Contrast(colour, first), Contrast(colour, second));

    private static SignalRgb Mix(SignalRgb from, SignalRgb to, double amount) => new(
        (byte)Math.Round(from.R + (to.R - from.R) * amount),
        (byte)Math.Round(from.G + (to.G - from.G) * amount),
        (byte)Math.Round(from.B + (to.B - from.B) * amount));

    private static double Luminance(SignalRgb colour) =>
        0.2126 * Linear(colour.R) + 0.7152 * Linear(colour.G) + 0.0722 * Linear(colour.B);

    private static double Linear(byte channel)
    {
        var c = channel / 255.0;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
}
