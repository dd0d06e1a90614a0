// Stand-in for the native point-cloud library (PointStreamCLI): what the update server says about the newest release.
namespace CLI;

public class ProductInfo
{
    public string? Version { get; set; }
}
