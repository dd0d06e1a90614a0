// Stand-in for the product's shared library (Quabevel): which product build runs, for the configuration service.
namespace Quabevel;

public static class EnvConfig
{
    public enum ProductType
    {
        Quabevel,
        NavvisqStream,
    }

    public static ProductType? Product { get; private set; }

    public static void SetProduct(ProductType product) => Product = product;
}
