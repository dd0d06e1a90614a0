// Stand-in for the native point-cloud library (PointStreamCLI): the distance colour maps.
namespace CLI;

public enum ColorMap
{
    turbo,
    sinebow,
    intensity,
}
