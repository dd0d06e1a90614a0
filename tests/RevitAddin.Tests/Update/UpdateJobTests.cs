/*
 * Covers the updater's successful path and its start-time re-check against a test install. It also
 * covers installer link resolution through a handler that sends the public download address to the
 * loopback service. The offer test registers with PayloadOfferDelivery before fetching, then
 * delivers the outcome to the notice bar under that same sequence.
 */
using System.Net;
using RevitAddin.Update;
using Xunit;

namespace RevitAddin.Tests.Update;

public class UpdateJobTests
{
    /// <summary>
    /// A nested path is included so that staging must handle files in subfolders.
    /// </summary>
    private static readonly Dictionary<string, string> NewBuild = new()
    {
        ["RevitAddin.dll"] = "new payload assembly",
        ["web/index.html"] = "<html>pane</html>",
    };

    [Fact]
    public async Task A_newer_signed_payload_is_fetched_verified_stored_and_offered()
    {
        using var install = new UpdateInstall();
        var sha = install.Publish("1.4.0", NewBuild);
        var order = new PayloadOfferOrder();
        var delivery = new PayloadOfferDelivery(order);
        var notices = new NoticeBarState();
        var offer = install.Offer(sha);
        var sequence = delivery.Register(offer);

        // The shared order and the sequence from Register tie this offer's outcome to its
        // registration; TryDeliver is expected to accept it.
        var outcome = await install.Updater(order: order).OfferAsync(offer, install.Installed, CancellationToken.None, sequence);
        UpdateNotice? shown = null;
        Assert.True(delivery.TryDeliver(sequence, offer, outcome, (o, answered) => shown = notices.AfterOffer(o, answered, liveSwapAllowed: true)));

        var staged = Assert.IsType<UpdateOutcome.Staged>(outcome);
        Assert.Equal(sha, install.Store.ReadActive(install.Target));
        Assert.NotNull(install.Store.ReadManifest(sha));
        // Every blob named in the verified payload must exist on disk in the store.
        foreach (var path in staged.Payload.BlobPathBySha256.Values)
        {
            Assert.True(File.Exists(path));
        }
        var ready = Assert.IsType<UpdateNotice.Ready>(shown);
        Assert.Equal("1.4.0", ready.Label);
        Assert.True(ready.OffersReloadNow);
        // Live swap was reported as allowed, so the Ready notice offers reload now and a reload
        // request arms this manifest.
        Assert.True(notices.RequestReload());
        Assert.Equal(sha, notices.PayloadToReload!.ManifestSha256);
    }

    [Fact]
    public async Task A_stored_payload_is_verified_again_at_start_and_a_refused_one_falls_back()
    {
        using var install = new UpdateInstall();
        var sha = install.Publish("1.4.0", NewBuild);
        await install.Updater().OfferAsync(install.Offer(sha), install.Installed, CancellationToken.None);
        var trust = AddinUpdateTrust.Load(install.InstallDirectory);
        var flags = new AddinUpdateFlags(downloads: true, remoteCheck: true);
        var baseline = Path.Combine(install.InstallDirectory, "payload");

        var first = PayloadActivation.Choose(install.Store, trust, install.Target, LoaderApiVersion.Current, flags, baseline);
        Assert.Equal(sha, Assert.IsType<PayloadCandidate.Staged>(first).Payload.ManifestSha256);

        // The stored assembly is changed on disk between two starts.
        var assembly = Assert.IsType<PayloadCandidate.Staged>(first).Payload.Manifest.Files.Single(f => f.Path == "RevitAddin.dll");
        // The blob path is keyed by content hash, so overwriting it leaves its bytes disagreeing
        // with the signed manifest.
        File.WriteAllText(install.Store.BlobPath(assembly.Sha256), "tampered");

        // The second start falls back to the baseline, flags the refusal, names the expected hash
        // and clears the active pointer.
        var second = PayloadActivation.Choose(install.Store, trust, install.Target, LoaderApiVersion.Current, flags, baseline);
        var fallback = Assert.IsType<PayloadCandidate.Baseline>(second);
        Assert.True(fallback.RefusedStagedPayload);
        Assert.Equal(baseline, fallback.Directory);
        Assert.Contains($"should hash to {assembly.Sha256}", fallback.Why);
        Assert.Null(install.Store.ReadActive(install.Target));
    }

    [Fact]
    public async Task An_unreachable_server_link_falls_back_to_the_editions_installer()
    {
        using var install = new UpdateInstall();
        var pro = Path.Combine(install.ServiceFolder, "installers", "pro");
        Directory.CreateDirectory(pro);
        File.WriteAllText(Path.Combine(pro, "lanlafen-ai-pro-edition.msi"), "MSI bytes");
        var resolver = new InstallerUrlResolver(new HttpClient(new DownloadsOnLoopback(install.Service)));

        // The linked versioned file is not among the pro installers, so the resolver settles on
        // the edition's canonical latest URL.
        var found = await resolver.ResolveAsync(
            "https://downloads.lanlafen.example/releases/msi/pro/lanlafen-ai-pro-edition-9.9.msi", "pro");

        Assert.Equal(InstallerUrlResolver.LatestMsiUrlForEdition("pro"), found);
    }

    [Fact]
    public async Task A_server_link_redirecting_to_the_newest_installer_is_taken_and_none_is_found_without_one()
    {
        using var install = new UpdateInstall();
        var pro = Path.Combine(install.ServiceFolder, "installers", "pro");
        Directory.CreateDirectory(pro);
        File.WriteAllText(Path.Combine(pro, "lanlafen-ai-pro-edition-2.0.msi"), "MSI bytes");
        var resolver = new InstallerUrlResolver(new HttpClient(new DownloadsOnLoopback(install.Service)));
        const string latest = "https://downloads.lanlafen.example/releases/latest/pro";

        // Auto-redirect is off, so the resolver sees the redirect for the latest link itself and
        // returns the link unchanged.
        Assert.Equal(latest, await resolver.ResolveAsync(latest, "pro"));
        // No installer is published for the team edition, and its canonical one is absent too.
        Assert.Null(await resolver.ResolveAsync("https://downloads.lanlafen.example/releases/latest/team", "team"));
    }

    /// <summary>
    /// Routes the public download origin to the service stand-in on loopback, the way a hosts
    /// entry would: the path is kept, the host and scheme become the stand-in's.
    /// </summary>
    private sealed class DownloadsOnLoopback(Uri service) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // PathAndQuery is absolute, so combining it with the service address keeps only the
            // service's scheme, host and port and replaces any path that address had.
            request.RequestUri = new Uri(service, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }
}
