// Stand-in for the product's web service (loopback only): serves the add-in payload and installer routes from a folder, and the add-in's session routes (events, SSE, feedback, uploads); `publish` writes a signed payload into that folder.
using System.Globalization;
using RevitAddin.Stubs.Service;

const string PortVariable = "FENNORA_SERVICE_PORT";
const string FolderVariable = "FENNORA_SERVICE_FOLDER";
const int DefaultPort = 5080; // where the shipped config.default.json baseUrl points

var options = ParseOptions(args.Skip(args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? 1 : 0).ToArray());
var command = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? args[0] : "serve";

try
{
    return command switch
    {
        "serve" => Serve(),
        "publish" => Publish(),
        _ => Usage($"unknown command '{command}'"),
    };
}
catch (Exception ex) when (ex is ArgumentException or FormatException or IOException or InvalidOperationException)
{
    Console.Error.WriteLine($"service: {ex.Message}");
    return 1;
}

int Serve()
{
    var portText = Option("port") ?? Environment.GetEnvironmentVariable(PortVariable);
    var port = portText is null ? DefaultPort : int.Parse(portText, NumberStyles.None, CultureInfo.InvariantCulture);
    var folder = Path.GetFullPath(Option("folder") ?? Environment.GetEnvironmentVariable(FolderVariable) ?? "service-data");
    var payload = new PayloadRoutes(Path.Combine(folder, "payload"), Option("token"));
    using var sessions = new SessionRoutes(folder, payload.ServedPayloadSha256, Option("wire-schema"));
    var routes = new IServiceRoutes[]
    {
        payload,
        new InstallerRoutes(Path.Combine(folder, "installers")),
        sessions,
    };

    using var host = new ServiceHost(port, routes, line => Console.WriteLine($"[service] {line}"));
    sessions.BaseAddress = host.BaseAddress;
    host.Start();
    Console.WriteLine($"[service] serving {folder} (payload/, installers/; sessions, their events and SSE stream, feedback/ and uploads/); set the add-in's baseUrl to {host.BaseAddress}");
    Console.WriteLine("[service] press Enter or close standard input to stop");

    using var stop = new ManualResetEventSlim();
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
    _ = Task.Run(() => { Console.In.ReadLine(); stop.Set(); });
    stop.Wait();
    return 0;
}

int Publish()
{
    var folder = Path.GetFullPath(Option("folder") ?? Environment.GetEnvironmentVariable(FolderVariable) ?? "service-data");
    var from = Option("from") ?? throw new ArgumentException("publish needs --from <folder of payload files>");
    var years = (Option("years") ?? "2025,2026")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(year => int.Parse(year, NumberStyles.None, CultureInfo.InvariantCulture))
        .ToArray();
    var release = new PayloadRelease(
        from,
        Option("label") ?? Path.GetFileName(Path.GetFullPath(from)),
        Option("tfm") ?? "net8.0-windows",
        years,
        Option("min-loader") ?? "2.0",
        long.Parse(Option("floor") ?? "0", NumberStyles.None, CultureInfo.InvariantCulture),
        Option("commit"));

    using var key = options.ContainsKey("unsigned") ? null : PayloadPublisher.LoadOrCreateKey(Option("key") ?? "signing-key.pem");
    var sha = PayloadPublisher.Publish(release, Path.Combine(folder, "payload"), key);
    Console.WriteLine($"[service] published payload '{release.Label}' as {sha}{(key is null ? " (unsigned)" : string.Empty)}");
    if (key is not null && Option("pin") is { } install)
    {
        PayloadPublisher.PinKey(key, install);
        Console.WriteLine($"[service] pinned the signing key in {Path.Combine(install, PayloadPublisher.TrustFileName)}");
    }

    return 0;
}

int Usage(string problem)
{
    Console.Error.WriteLine($"service: {problem}");
    Console.Error.WriteLine("usage: Service [serve] [--port N] [--folder DIR] [--token T] [--wire-schema SHA256]");
    Console.Error.WriteLine("       Service publish --from DIR [--folder DIR] [--key KEY.pem] [--pin INSTALL_DIR] [--label L]");
    Console.Error.WriteLine("                       [--years 2025,2026] [--tfm net8.0-windows] [--min-loader 2.0] [--floor 0] [--commit SHA1] [--unsigned]");
    Console.Error.WriteLine($"settings: {PortVariable} (port, default {DefaultPort}), {FolderVariable} (folder, default ./service-data)");
    return 2;
}

string? Option(string name) => options.TryGetValue(name, out var value) ? value : null;

static Dictionary<string, string?> ParseOptions(string[] arguments)
{
    var parsed = new Dictionary<string, string?>(StringComparer.Ordinal);
    for (var i = 0; i < arguments.Length; i++)
    {
        if (!arguments[i].StartsWith("--", StringComparison.Ordinal))
        {
            throw new ArgumentException($"unexpected argument '{arguments[i]}'");
        }

        var name = arguments[i][2..];
        var hasValue = i + 1 < arguments.Length && !arguments[i + 1].StartsWith("--", StringComparison.Ordinal);
        parsed[name] = hasValue ? arguments[++i] : null;
    }

    return parsed;
}
