// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService): a server that plugs into an external service.
namespace Autodesk.Revit.DB.ExternalService;

public interface IExternalServer
{
    Guid GetServerId();
    ExternalServiceId GetServiceId();
    string GetName();
    string GetDescription();
    string GetVendorId();
}
