/*
 * Builds and tears down a self-contained update environment for each test. It holds a temp root
 * with an install folder and baseline payload folder, a payload store, and a loopback ServiceHost
 * serving payload and installer routes from the service folder. Publish writes build files to
 * their own folder and hands them to PayloadPublisher, returning the manifest hash that Offer and
 * the store assertions use. Updater wires a PayloadUpdater to the same store, trust and target.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using RevitAddin.Stubs.Service;
using RevitAddin.Update;

namespace RevitAddin.Tests.Update;

/// <summary>
/// One test's world: an install folder whose update-trust.json pins this test's own P-256 key,
/// a payload store, and the service stand-in on loopback serving what this test publishes.
/// </summary>
internal sealed class UpdateInstall : IDisposable
{
    public const string RevitVersion = "2026";
    /// <summary>
    /// The payload routes and Offer use this same session token.
    /// </summary>
    public const string Session = "session-token-1";

    private readonly ServiceHost _service;

    public UpdateInstall()
    {
        // A fresh, uniquely named temp folder per instance keeps tests running in parallel apart.
        Root = Directory.CreateTempSubdirectory("update-test-").FullName;
        InstallDirectory = Path.Combine(Root, "install");
        Directory.CreateDirectory(Path.Combine(InstallDirectory, "payload"));
        ServiceFolder = Path.Combine(Root, "service");
        SigningKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        PayloadPublisher.PinKey(SigningKey, InstallDirectory);
        Store = new PayloadStore(Path.Combine(Root, "store"));
        _service = new ServiceHost(
            FreePort(),
            [new PayloadRoutes(Path.Combine(ServiceFolder, "payload"), Session), new InstallerRoutes(Path.Combine(ServiceFolder, "installers"))]);
        _service.Start();
    }

    public string Root { get; }
    public string InstallDirectory { get; }
    public string ServiceFolder { get; }
    public ECDsa SigningKey { get; }
    public PayloadStore Store { get; }
    public Uri Service => _service.BaseAddress;
    public LoaderTarget Target { get; } = LoaderRuntime.TargetFor(RevitVersion);
    public string PayloadFiles => Path.Combine(ServiceFolder, "payload", PayloadRoutes.FilesFolderName);

    /// <summary>The payload the installer laid down, which runs until an update is staged.</summary>
    public RunningPayload Installed { get; } = new(null!, new string('0', 40), "installed");

    /// <summary>Publishes files on the service; the signing key defaults to the pinned one, null publishes unsigned.</summary>
    public string Publish(
        string label,
        IReadOnlyDictionary<string, string> files,
        ECDsa? key = null,
        bool unsigned = false,
        string tfm = "net8.0-windows",
        int[]? years = null,
        string minLoader = "2.0") =>
        Publish(label, files.ToDictionary(file => file.Key, file => System.Text.Encoding.UTF8.GetBytes(file.Value)), key, unsigned, tfm, years, minLoader);

    /// <summary>
    /// Files are written under a build folder named from the label, with spaces turned into
    /// hyphens; nested paths such as web/index.html get their subfolders. The unsigned flag wins
    /// over any key; otherwise the given key, or else the pinned one, signs.
    /// </summary>
    public string Publish(
        string label,
        IReadOnlyDictionary<string, byte[]> files,
        ECDsa? key = null,
        bool unsigned = false,
        string tfm = "net8.0-windows",
        int[]? years = null,
        string minLoader = "2.0")
    {
        var source = Path.Combine(Root, "build-" + label.Replace(' ', '-'));
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, path))!);
            File.WriteAllBytes(Path.Combine(source, path), bytes);
        }

        return PayloadPublisher.Publish(
            new PayloadRelease(source, label, tfm, years ?? [2025, 2026], minLoader, 0),
            Path.Combine(ServiceFolder, "payload"),
            unsigned ? null : key ?? SigningKey);
    }

    /// <summary>
    /// Trust is read from disk on each call. Each offer gets its own HttpClient bound to the
    /// offer's service address and session token.
    /// </summary>
    public PayloadUpdater Updater(AddinUpdateFlags? flags = null, PayloadOfferOrder? order = null) => new(
        Store,
        AddinUpdateTrust.Load(InstallDirectory),
        Target,
        LoaderApiVersion.Current,
        flags ?? new AddinUpdateFlags(downloads: true, remoteCheck: true),
        offer => new PayloadClient(new HttpClient { BaseAddress = offer.Service }, offer.SessionToken),
        order);

    public PayloadOffer Offer(string servedSha) => new(Service, Session, servedSha, null!, false);

    /// <summary>
    /// The service is stopped before the folder it serves from is deleted. An IOException from the
    /// delete is swallowed, so disposal does not fail the test.
    /// </summary>
    public void Dispose()
    {
        _service.Dispose();
        SigningKey.Dispose();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port, which is read back and released so the
    /// service can take it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
