// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService): a service holding the servers added to it.
namespace Autodesk.Revit.DB.ExternalService;

public partial class ExternalService
{
    private readonly Dictionary<Guid, IExternalServer> _servers = new();

    internal ExternalService(ExternalServiceId id) { ServiceId = id; }

    public ExternalServiceId ServiceId { get; }

    public void AddServer(IExternalServer server)
    {
        if (server == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(server));
        if (!server.GetServiceId().Equals(ServiceId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The server does not belong to this service.");
        if (_servers.ContainsKey(server.GetServerId()))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A server with this id is already registered.");
        _servers[server.GetServerId()] = server;
    }

    public void RemoveServer(Guid serverId)
    {
        if (!_servers.Remove(serverId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("No server with this id is registered.");
        OnServerRemoved(serverId);
    }

    public IList<Guid> GetRegisteredServerIds() => _servers.Keys.ToList();

    public IExternalServer? GetServer(Guid serverId) => _servers.TryGetValue(serverId, out var s) ? s : null;

    private protected virtual void OnServerRemoved(Guid serverId) { }
}
