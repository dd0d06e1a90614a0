// Stand-in for the native point-cloud library (PointStreamCLI): a panoramic image and where it was taken (metres).
namespace CLI;

public class PanoramaLoader
{
    public string ImagePath { get; }
    public Vector3 Position { get; }
    public Orientation Rotation { get; }

    public PanoramaLoader(string imagePath, Vector3 position, Orientation rotation)
    {
        ImagePath = imagePath;
        Position = position;
        Rotation = rotation;
    }
}
