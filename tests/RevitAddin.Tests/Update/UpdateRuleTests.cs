/*
 * Pins down each reason the updater refuses or defers a payload, first end to end through a test
 * install and then on UpdateDecision.Decide alone. The end-to-end cases publish a payload that
 * breaks one rule and offer it against the installed baseline. They check both the outcome's
 * reason text and that the store's active pointer stays empty. The decision cases feed a synthetic
 * manifest and fixed hashes, so they touch neither disk nor network.
 */
using System.Security.Cryptography;
using RevitAddin.Update;
using Xunit;

namespace RevitAddin.Tests.Update;

public class UpdateRuleTests
{
    private static readonly Dictionary<string, string> Build = new() { ["RevitAddin.dll"] = "payload assembly" };

    [Fact]
    public async Task An_unsigned_manifest_is_refused_as_unsigned_and_nothing_is_stored()
    {
        using var install = new UpdateInstall();
        // Publishing with unsigned set passes no key, so the manifest goes out without a
        // signature.
        var sha = install.Publish("unsigned", Build, unsigned: true);

        var outcome = await install.Updater().OfferAsync(install.Offer(sha), install.Installed, CancellationToken.None);

        var refused = Assert.IsType<UpdateOutcome.Refused>(outcome);
        Assert.Contains("came with no signature", refused.Reason);
        Assert.Null(install.Store.ReadActive(install.Target));
        // Not even the manifest is kept once the signature check refuses it.
        Assert.Null(install.Store.ReadManifest(sha));
    }

    [Fact]
    public async Task A_manifest_signed_by_a_key_the_install_does_not_pin_is_refused_as_untrusted()
    {
        using var install = new UpdateInstall();
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A fresh P-256 key is valid in form but absent from the install's trust file.
        var sha = install.Publish("stranger", Build, key: stranger);

        var outcome = await install.Updater().OfferAsync(install.Offer(sha), install.Installed, CancellationToken.None);

        Assert.Contains("by any pinned key", Assert.IsType<UpdateOutcome.Refused>(outcome).Reason);
        Assert.Null(install.Store.ReadActive(install.Target));
    }

    [Fact]
    public void A_trust_file_with_a_key_that_is_not_P256_is_refused_when_read()
    {
        var folder = Directory.CreateTempSubdirectory("trust-").FullName;
        using var rsa = RSA.Create(2048);
        // The $$ raw string takes double braces for interpolation, so the JSON's single braces
        // stay literal.
        File.WriteAllText(Path.Combine(folder, AddinUpdateTrust.FileName),
            $$"""{ "schema": "{{AddinUpdateTrust.SchemaId}}", "signing_keys": ["{{Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo())}}"] }""");

        // The RSA key is rejected while the file is read, with the message naming its index. A
        // folder with no trust file throws the same exception type.
        Assert.Contains("signing_keys[0]", Assert.Throws<FormatException>(() => AddinUpdateTrust.Load(folder)).Message);
        Assert.Throws<FormatException>(() => AddinUpdateTrust.Load(Path.Combine(folder, "missing")));
    }

    [Fact]
    public async Task A_blob_whose_bytes_differ_from_the_manifest_is_refused()
    {
        using var install = new UpdateInstall();
        var sha = install.Publish("1.5.0", Build);
        // The service now serves other bytes under the signed manifest's file.
        File.WriteAllText(Path.Combine(install.PayloadFiles, "RevitAddin.dll"), "swapped on the server");

        var outcome = await install.Updater().OfferAsync(install.Offer(sha), install.Installed, CancellationToken.None);

        Assert.Contains("Blob bytes hash to", Assert.IsType<UpdateOutcome.Refused>(outcome).Reason);
        Assert.Null(install.Store.ReadActive(install.Target));
    }

    [Fact]
    public async Task A_payload_for_another_runtime_is_refused_and_not_offered()
    {
        using var install = new UpdateInstall();
        // The framework and year list are set away from the defaults that Publish uses.
        var sha = install.Publish("net10", Build, tfm: "net10.0-windows", years: [2027]);
        var notices = new NoticeBarState();

        var outcome = await install.Updater().OfferAsync(install.Offer(sha), install.Installed, CancellationToken.None);
        // A refused outcome leaves nothing pending on the notice bar.
        notices.AfterOffer(install.Offer(sha), outcome, liveSwapAllowed: true);

        Assert.Contains("targets net10.0-windows", Assert.IsType<UpdateOutcome.Refused>(outcome).Reason);
        Assert.Null(notices.PendingPayload);
        Assert.Null(install.Store.ReadActive(install.Target));
    }

    [Fact]
    public async Task A_payload_needing_a_newer_loader_API_is_not_offered_and_asks_for_the_installer()
    {
        using var install = new UpdateInstall();
        var sha = install.Publish("3.0", Build, minLoader: "3.0");
        var notices = new NoticeBarState();
        // The installer link travels on the offer, and the NeedsInstaller notice is expected to
        // carry it unchanged.
        var offer = install.Offer(sha) with { ClientUpdateUrl = "https://downloads.lanlafen.example/releases/msi/pro/x.msi" };

        var outcome = await install.Updater().OfferAsync(offer, install.Installed, CancellationToken.None);
        var needs = Assert.IsType<UpdateOutcome.NeedsNewLoader>(outcome);
        var shown = notices.AfterOffer(offer, needs, liveSwapAllowed: true);

        Assert.Equal(new LoaderApiVersion(3, 0), needs.Required);
        Assert.Null(notices.PendingPayload);
        Assert.Equal(offer.ClientUpdateUrl, Assert.IsType<UpdateNotice.NeedsInstaller>(shown).InstallerLink!.AbsoluteUri);
        Assert.Null(install.Store.ReadActive(install.Target));
    }

    /// <summary>
    /// Fixed 64-character hashes for the decision cases. ShaA serves both as a blob hash and, where
    /// a test needs it, as a running or served manifest hash.
    /// </summary>
    private static readonly string ShaA = new('a', 64);
    private static readonly string ShaB = new('b', 64);
    private static readonly LoaderTarget Loader = LoaderRuntime.TargetFor("2026");
    private static readonly AddinUpdateFlags On = new(downloads: true, remoteCheck: true);

    /// <summary>
    /// With no files given, the manifest holds one assembly at the root and one nested web file.
    /// The floor argument sets the manifest's own security floor, and the minimum loader API is
    /// 2.0.
    /// </summary>
    private static PayloadManifest Manifest(long floor = 0, params PayloadFile[] files) => new(
        "2.0", new string('c', 40), "net8.0-windows", [2026], new LoaderApiVersion(2, 0), floor,
        files.Length == 0 ? [new PayloadFile("RevitAddin.dll", ShaA, 1), new PayloadFile("web/app.js", ShaB, 1)] : files);

    [Fact]
    public void UpdateDecision_keeps_what_runs_and_honours_the_switches_and_the_security_floor()
    {
        // Matching running and served hashes, or nothing served at all, count as up to date. With
        // remote checks off, a new hash is skipped.
        Assert.Equal(UpdateAction.UpToDate, UpdateDecision.Decide(ShaA, ShaA, Manifest(), LoaderApiVersion.Current, Loader, 0, On).Action);
        Assert.Equal(UpdateAction.UpToDate, UpdateDecision.Decide(ShaA, null, null, LoaderApiVersion.Current, Loader, 0, On).Action);
        Assert.Equal(UpdateAction.SkippedUpdatesDisabled,
            UpdateDecision.Decide(ShaA, ShaB, Manifest(), LoaderApiVersion.Current, Loader, 0, new AddinUpdateFlags(downloads: true, remoteCheck: false)).Action);

        // A manifest floor of 3 under a required floor of 5 is blocked, and the decision reports
        // the 5.
        var below = UpdateDecision.Decide(null, ShaB, Manifest(floor: 3), LoaderApiVersion.Current, Loader, 5, On);
        Assert.Equal(UpdateAction.BlockedBelowSecurityFloor, below.Action);
        Assert.Equal(5, below.SecurityFloor);
    }

    [Fact]
    public void UpdateDecision_downloads_only_the_missing_blobs_and_defers_without_live_swap()
    {
        var missingB = new PayloadVerification(PayloadVerificationStatus.MissingBlob, [ShaB]);

        // Only ShaB, the blob that verification found missing, is queued. With live swap off, the
        // update waits for the next start.
        var download = UpdateDecision.Decide(null, ShaA, Manifest(), LoaderApiVersion.Current, Loader, 0,
            new AddinUpdateFlags(downloads: true, remoteCheck: true, liveSwap: false), missingB);

        Assert.Equal(UpdateAction.Download, download.Action);
        Assert.Equal([ShaB], download.ShasToDownload);
        Assert.True(download.ApplyAtNextStart);
    }

    [Fact]
    public void UpdateDecision_refuses_assemblies_below_the_root_and_throws_on_a_mismatched_blob()
    {
        // An assembly one folder down is blocked, while the default manifest's nested web/app.js
        // passes in the download case, so the rule concerns assemblies.
        var nested = Manifest(0, new PayloadFile("lib/Tool.dll", ShaA, 1));
        Assert.Equal(UpdateAction.BlockedAssemblyBelowRoot,
            UpdateDecision.Decide(null, ShaB, nested, LoaderApiVersion.Current, Loader, 0, On).Action);

        var mismatch = new PayloadVerification(PayloadVerificationStatus.Mismatch, []) { Path = "RevitAddin.dll", ExpectedSha256 = ShaA, ActualSha256 = ShaB };
        // A mismatched blob is not an action to choose, so Decide throws instead.
        Assert.Throws<InvalidOperationException>(() =>
            UpdateDecision.Decide(null, ShaB, Manifest(), LoaderApiVersion.Current, Loader, 0, On, mismatch));
    }
}
