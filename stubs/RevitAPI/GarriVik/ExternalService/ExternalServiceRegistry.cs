// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService): the host's registry of external services.
namespace Autodesk.Revit.DB.ExternalService;

public static partial class ExternalServiceRegistry
{
    private static readonly Dictionary<ExternalServiceId, ExternalService> s_services = new()
    {
        [ExternalServices.BuiltInExternalServices.DirectContext3DService] =
            new MultiServerService(ExternalServices.BuiltInExternalServices.DirectContext3DService),
    };

    public static ExternalService GetService(ExternalServiceId serviceId) =>
        s_services.TryGetValue(serviceId, out var service)
            ? service
            : throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown external service.");
}
