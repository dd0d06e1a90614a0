// Stand-in for the product's web service: an HttpListener on 127.0.0.1 that hands each request to the route families it was given.
using System.Net;
using System.Text;

namespace RevitAddin.Stubs.Service;

/// <summary>One family of routes: answers a request when the path is one of its own.</summary>
public interface IServiceRoutes
{
    /// <summary>True when this family answered the request (any status), false when the path is not one of its own.</summary>
    bool TryHandle(HttpListenerContext context, string path);
}

/// <summary>
/// The listener. Bound to 127.0.0.1 only, on the port it is given; every request is logged with
/// its status, and a path no family knows gets 404.
/// </summary>
public sealed class ServiceHost : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly IReadOnlyList<IServiceRoutes> _routes;
    private readonly Action<string> _log;
    private Task? _loop;

    public ServiceHost(int port, IReadOnlyList<IServiceRoutes> routes, Action<string>? log = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);
        _routes = routes ?? throw new ArgumentNullException(nameof(routes));
        _log = log ?? (_ => { });
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.AbsoluteUri);
    }

    /// <summary>What a client's base URL (config.json <c>baseUrl</c>) is set to.</summary>
    public Uri BaseAddress { get; }

    public void Start()
    {
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
        _log($"listening on {BaseAddress}");
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url?.AbsolutePath ?? "/";
        try
        {
            var handled = false;
            foreach (var routes in _routes)
            {
                if (routes.TryHandle(context, path))
                {
                    handled = true;
                    break;
                }
            }

            if (!handled)
            {
                Respond.Text(context, HttpStatusCode.NotFound, $"No route for {request.HttpMethod} {path}.");
            }
        }
        catch (Exception ex)
        {
            _log($"{request.HttpMethod} {path} failed: {ex.GetType().Name}: {ex.Message}");
            try
            {
                Respond.Text(context, HttpStatusCode.InternalServerError, ex.Message);
            }
            catch (Exception)
            {
                // The client went away; nothing left to answer.
            }
        }
        finally
        {
            _log($"{request.HttpMethod} {path} -> {context.Response.StatusCode}");
            try
            {
                context.Response.Close();
            }
            catch (Exception)
            {
                // Already closed by a failed write.
            }
        }
    }

    public void Dispose()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }

        _listener.Close();
        try
        {
            _loop?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }
    }
}

/// <summary>Writing a response: status, content type, length and body (no body for HEAD).</summary>
internal static class Respond
{
    public static void Text(HttpListenerContext context, HttpStatusCode status, string text) =>
        Bytes(context, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));

    public static void Bytes(HttpListenerContext context, HttpStatusCode status, string contentType, byte[] body)
    {
        // A request refused before its body was read (401, 413) is read to its end first: closing
        // the connection under a client still sending would reach it as a reset, not as the answer.
        if (context.Request.HasEntityBody) context.Request.InputStream.CopyTo(Stream.Null);
        var response = context.Response;
        response.StatusCode = (int)status;
        response.ContentType = contentType;
        response.ContentLength64 = body.LongLength;
        if (!string.Equals(context.Request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase))
        {
            response.OutputStream.Write(body, 0, body.Length);
        }
    }

    public static void Redirect(HttpListenerContext context, string location)
    {
        var response = context.Response;
        response.StatusCode = (int)HttpStatusCode.Found;
        response.RedirectLocation = location;
        response.ContentLength64 = 0;
    }
}
