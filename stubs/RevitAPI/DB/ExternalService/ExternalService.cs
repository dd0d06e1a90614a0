// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService): external services and their servers
// (the DirectContext3D drawing service), registered for the session.
namespace Autodesk.Revit.DB.ExternalService;

public partial class ExternalServiceId : IEquatable<ExternalServiceId>
{
    internal ExternalServiceId(Guid guid) => Guid = guid;
    public Guid Guid { get; }
    public bool Equals(ExternalServiceId? other) => other is not null && other.Guid == Guid;
    public override bool Equals(object? obj) => obj is ExternalServiceId other && Equals(other);
    public override int GetHashCode() => Guid.GetHashCode();
}

public static partial class ExternalServices
{
    public static partial class BuiltInExternalServices
    {
        public static ExternalServiceId DirectContext3DService { get; } = new(new Guid("e0c1f6b6-7e21-4c56-8d2c-5b9bd1d5d3a1"));
    }
}

public abstract partial class ExternalService
{
    protected ExternalService(ExternalServiceId id) => ServiceId = id;
    public ExternalServiceId ServiceId { get; }
}

public partial class MultiServerService : ExternalService
{
    private readonly Dictionary<Guid, IExternalServer> _servers = new();
    private readonly List<Guid> _active = new();

    internal MultiServerService(ExternalServiceId id) : base(id) { }

    public void AddServer(IExternalServer server)
    {
        if (!server.GetServiceId().Equals(ServiceId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The server is for another service.");
        if (_servers.ContainsKey(server.GetServerId())) throw new Autodesk.Revit.Exceptions.ArgumentException("The server is already registered.");
        _servers[server.GetServerId()] = server;
    }

    public void RemoveServer(Guid serverId)
    {
        if (!_servers.Remove(serverId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The server is not registered.");
        _active.Remove(serverId);
    }

    public IList<Guid> GetRegisteredServerIds() => _servers.Keys.ToList();
    public IExternalServer? GetServer(Guid serverId) => _servers.TryGetValue(serverId, out IExternalServer? server) ? server : null;
    public IList<Guid> GetActiveServerIds() => _active.ToList();

    public void SetActiveServers(IList<Guid> serverIds)
    {
        if (serverIds.Any(id => !_servers.ContainsKey(id))) throw new Autodesk.Revit.Exceptions.ArgumentException("A server is not registered.");
        _active.Clear();
        _active.AddRange(serverIds.Distinct());
    }

    public bool IsServerActive(Guid serverId) => _active.Contains(serverId);
}

public static partial class ExternalServiceRegistry
{
    private static readonly MultiServerService DirectContext3D = new(ExternalServices.BuiltInExternalServices.DirectContext3DService);

    /// <summary>
    /// Only the DirectContext3D service is known here, and any other id gives null, whereas Revit
    /// has many built-in external services.
    /// </summary>
    public static ExternalService? GetService(ExternalServiceId serviceId)
        => serviceId.Equals(ExternalServices.BuiltInExternalServices.DirectContext3DService) ? DirectContext3D : null;
}
