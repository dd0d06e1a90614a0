using System.Net;
using System.Net.Sockets;
using RevitAddin.Core;
using RevitAddin.Stubs.Service;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// The service stand-in on loopback as the add-in's clients meet it: the payload routes over a
/// folder and the session routes (events, SSE, feedback, uploads, claims), with one open session.
/// </summary>
public sealed class ServiceStandIn : IDisposable
{
    private readonly ServiceHost _host;

    public ServiceStandIn(string? payloadFolder = null, string? projectId = "project-1")
    {
        Folder = Directory.CreateTempSubdirectory("service-").FullName;
        Payload = new PayloadRoutes(payloadFolder ?? Path.Combine(Folder, "payload"));
        Sessions = new SessionRoutes(Folder, Payload.ServedPayloadSha256);
        _host = new ServiceHost(FreePort(), [new Slow(this), Payload, Sessions]);
        Sessions.BaseAddress = _host.BaseAddress;
        _host.Start();
        (SessionId, SessionToken) = Sessions.OpenSession(projectId);
    }

    public string Folder { get; }
    public PayloadRoutes Payload { get; }
    public SessionRoutes Sessions { get; }
    public Uri BaseAddress => _host.BaseAddress;
    public string SessionId { get; }
    public string SessionToken { get; }

    /// <summary>How long each request waits before it is answered.</summary>
    public TimeSpan Latency { get; set; }

    /// <summary>The add-in's client of this service, made as the pane makes it from its config.</summary>
    public ServiceClient Client() =>
        ServiceClient.Create(new AddinConfig { BaseUrl = BaseAddress.AbsoluteUri }, RequestTimeouts.CreateClient(), new PendingModelRequests());

    public void Dispose()
    {
        Sessions.Dispose();
        _host.Dispose();
    }

    private sealed class Slow(ServiceStandIn service) : IServiceRoutes
    {
        public bool TryHandle(HttpListenerContext context, string path)
        {
            Thread.Sleep(service.Latency);
            return false;
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
