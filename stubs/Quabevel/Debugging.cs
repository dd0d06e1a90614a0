// Stand-in for the product's shared library (Quabevel): sets up logging for a product.
using Logging;

namespace Quabevel;

public static class Debugging
{
    public static void InitLogging(EventTracker.Product product, string? applicationName)
        => EventTracker.Inst.Init(product, applicationName);
}
