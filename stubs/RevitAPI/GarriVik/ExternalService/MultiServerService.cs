// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService): a service that runs several active servers.
namespace Autodesk.Revit.DB.ExternalService;

public partial class MultiServerService : ExternalService
{
    private readonly List<Guid> _active = new();

    internal MultiServerService(ExternalServiceId id) : base(id) { }

    public IList<Guid> GetActiveServerIds() => _active.ToList();

    public void SetActiveServers(IList<Guid> serverIds)
    {
        var registered = GetRegisteredServerIds();
        foreach (var id in serverIds)
            if (!registered.Contains(id))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An active server must be registered first.");
        _active.Clear();
        _active.AddRange(serverIds.Distinct());
    }

    public bool IsServerActive(Guid serverId) => _active.Contains(serverId);

    private protected override void OnServerRemoved(Guid serverId) => _active.Remove(serverId);
}
