// Stand-in for the native point-cloud library (PointStreamCLI): the renderer's pixel viewport.
namespace CLI;

public struct Viewport
{
    public int X;
    public int Y;
    public int Width;
    public int Height;

    public Viewport(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
}
