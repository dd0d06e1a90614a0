// Stand-in for the native point-cloud library (PointStreamCLI): shows a panoramic image; it draws no points.
namespace CLI;

public class PanoRenderer : RendererBase
{
    public PanoramaLoader Loader { get; }

    public PanoRenderer(PanoramaLoader loader) { Loader = loader ?? throw new ArgumentNullException(nameof(loader)); }

    public override bool empty() => string.IsNullOrEmpty(Loader.ImagePath);

    public override BoundingBox boundingBox() => new(Loader.Position, Loader.Position);

    protected override void BuildFrame() { }
}
