// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService): a server of an external service.
namespace Autodesk.Revit.DB.ExternalService;

public interface IExternalServer
{
    Guid GetServerId();
    ExternalServiceId GetServiceId();
    string GetName();
    string GetVendorId();
    string GetDescription();
}
