// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService): adding and removing servers on a service as
// GarriVik does (through the service it got from the registry).
namespace Autodesk.Revit.DB.ExternalService;

public abstract partial class ExternalService
{
    public void AddServer(IExternalServer server)
    {
        if (this is MultiServerService multi) multi.AddServer(server);
        else throw new Autodesk.Revit.Exceptions.InvalidOperationException("This service takes no servers.");
    }

    public void RemoveServer(Guid serverId)
    {
        if (this is MultiServerService multi) multi.RemoveServer(serverId);
        else throw new Autodesk.Revit.Exceptions.InvalidOperationException("This service takes no servers.");
    }
}
