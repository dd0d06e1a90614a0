// Stand-in for the native point-cloud library (PointStreamCLI): where a point cloud's data lies; here a text file
// with one point per line: "x y z" or "x y z r g b" (metres, colours 0..255).
namespace CLI;

public class Location
{
    public string Path { get; }

    public Location(string path) { Path = path; }
}
