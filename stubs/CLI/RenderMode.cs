// Stand-in for the native point-cloud library (PointStreamCLI): the colour modes of the renderer.
// The add-in's files come from several versions and name some modes twice; those names share one value.
namespace CLI;

public enum RenderMode
{
    Rgb = 0,
    RGB = Rgb,
    REAL_COLORS = Rgb,
    Normal = 1,
    NormalsColor = Normal,
    Xray = 2,
    XRay = Xray,
    Tomographic = Xray,
    TomographicColoring = 3,
    Cloud = 4,
    Analysis = 5,
    PASS_FAIL = Analysis,
    TRIANGLES = Analysis,
    Distance = Analysis,
    SPECTRAL_INTENSITY = 6,
    GRAYSCALE_INTENSITY = 7,
}
