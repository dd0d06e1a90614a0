using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddin.Core;

public sealed class ExternalSignInListener : IDisposable
{
    /// <summary>
    /// Port 0 makes the OS choose a free port, and binding to Loopback keeps other machines from
    /// connecting.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// The ten-minute limit starts when the object is constructed, not when waiting begins.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new(TimeSpan.FromMinutes(10));
    private readonly CancellationTokenRegistration _stop;
    private int _waiting;
    private int _disposed;
    /// <summary>
    /// The cached task makes repeated OpenAsync calls share one browser launch, and their later
    /// arguments are ignored.
    /// </summary>
    private Task<Uri>? _opening;

    public ExternalSignInListener()
    {
        _listener.Start(4);
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // 24 random bytes become a 48-character lowercase hex path segment.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        ReturnUri = new Uri($"http://127.0.0.1:{port}/lanlafen-ai/sign-in/{token}");
        // Stopping the listener when the lifetime expires makes a pending accept fail instead of
        // hanging.
        _stop = _lifetime.Token.Register(_listener.Stop);
    }

    public Uri ReturnUri { get; }

    public Task<Uri> OpenAsync(string target, string configuredBase, Uri active, Action<Uri> openBrowser) =>
        _opening ??= OpenBrowserAsync(target, configuredBase, active, openBrowser);

    private async Task<Uri> OpenBrowserAsync(string target, string configuredBase, Uri active, Action<Uri> openBrowser)
    {
        var authorization = ExternalBrowserSignIn.Authorize(target, configuredBase, active)
            ?? throw new InvalidOperationException("Sign-in requires an approved provider callback.");
        openBrowser(authorization.AuthorizationUri);
        return await WaitAsync(authorization).ConfigureAwait(false);
    }

    public async Task<Uri> WaitAsync(ExternalSignInAuthorization authorization,
        CancellationToken cancellationToken = default)
    {
        // The flag is never reset and the finally block disposes the instance, so a second call
        // always throws.
        if (Interlocked.Exchange(ref _waiting, 1) != 0)
            throw new InvalidOperationException("Sign-in is already waiting.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken);
        // A caller's cancellation also stops the socket, and the SocketException that follows is
        // turned into an OperationCanceledException below.
        using var cancellation = linked.Token.Register(_listener.Stop);
        try
        {
            // Stray requests, such as a favicon fetch or a malformed request, each use up one of
            // the 16 attempts.
            for (var attempt = 0; attempt < 16; attempt++)
            {
                var client = await _listener.AcceptTcpClientAsync(linked.Token).ConfigureAwait(false);
                using (client)
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(linked.Token))
                {
                    // A client that stays silent for five seconds is dropped and counts as an
                    // attempt, while the overall wait keeps going.
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));
                    var stream = client.GetStream();
                    Uri? acceptedCallback;
                    string? target;
                    try
                    {
                        target = await ReadTargetAsync(stream, timeout.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!linked.IsCancellationRequested)
                    {
                        continue;
                    }
                    // The target is null when the connection closed early, the request was
                    // malformed, or the Host header did not match.
                    acceptedCallback = target is null
                        ? null
                        : ExternalBrowserSignIn.Callback(target, ReturnUri, authorization);
                    var page = ExternalSignInResponsePage.Render(acceptedCallback is not null);
                    // Content-Length counts UTF-8 bytes, so a non-ASCII character in the page,
                    // such as the em dash in the title, is counted correctly.
                    var response = (acceptedCallback is null ? "HTTP/1.1 400 Bad Request" : "HTTP/1.1 200 OK") +
                        "\r\nContent-Type: text/html; charset=utf-8" +
                        "\r\nContent-Security-Policy: " + ExternalSignInResponsePage.ContentSecurityPolicy +
                        "\r\nX-Content-Type-Options: nosniff" +
                        "\r\nCache-Control: no-store" +
                        "\r\nReferrer-Policy: no-referrer" +
                        $"\r\nContent-Length: {Encoding.UTF8.GetByteCount(page)}" +
                        "\r\nConnection: close\r\n\r\n" + page;
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(response), linked.Token).ConfigureAwait(false);
                    // The success page is written before returning so the browser tab shows it.
                    if (acceptedCallback is not null) return acceptedCallback;
                }
            }
            throw new InvalidOperationException("Too many invalid sign-in responses.");
        }
        catch (SocketException) when (linked.IsCancellationRequested)
        {
            throw new OperationCanceledException(linked.Token);
        }
        finally
        {
            Dispose();
        }
    }

    private async Task<string?> ReadTargetAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var requestBuffer = new byte[8192];
        var length = 0;
        while (length < requestBuffer.Length)
        {
            var read = await stream.ReadAsync(requestBuffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
            if (read == 0) return null;
            length += read;
            var text = Encoding.ASCII.GetString(requestBuffer, 0, length);
            var boundary = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (boundary < 0) continue;
            var lines = text[..boundary].Split("\r\n");
            var parts = lines[0].Split(' ');
            var hosts = lines.Skip(1)
                .Where(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            return parts.Length == 3 && parts[0] == "GET" && parts[2] == "HTTP/1.1" &&
                hosts.Length == 1 && hosts[0][5..].Trim() == ReturnUri.Authority
                ? parts[1]
                : null;
        }
        // Headers that fill all 8192 bytes without ending are rejected.
        return null;
    }

    public void Dispose()
    {
        // The exchange makes a second Dispose call do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first runs the registered Stop and cancels any linked wait before the source
        // is disposed.
        _lifetime.Cancel();
        _stop.Dispose();
        _lifetime.Dispose();
        _listener.Stop();
    }
}
