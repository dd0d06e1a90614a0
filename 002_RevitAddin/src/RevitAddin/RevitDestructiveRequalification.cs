using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Re-reads the destructive holds the apply loop has held back for a
/// later look, presenting fresh evidence for those ids from the model
/// as it now stands. The elements may be hosted (re-derived ids, resolved
/// through their host) or freestanding (their own evidence is read).
/// </summary>
internal static class RevitDestructiveRequalification
{
    internal static IReadOnlyList<(DestructiveRequalification Held, bool Released)> Run(
        Document document,
        ForwardApplyCoordinator coordinator,
        RevitNativePreservation preservation)
    {
        // With no document or no preservation, the coordinator is never asked, so no hold is read
        // or released.
        if (document == null || preservation == null)
            return Array.Empty<(DestructiveRequalification, bool)>();
        return coordinator.RequalifyDestructiveHolds(
            id => ReDerivedFrom(document, id),
            owed => Read(document, preservation, owed));
    }

    private static DestructiveRequalificationReading Read(
        Document document, RevitNativePreservation preservation, DestructiveRequalification owed)
    {
        var element = document.GetElement(new ElementId(owed.ElementId));
        if (element == null) return null;
        // Fresh native reads through a probe that does not record them;
        // a re-derived hold skips the recovery evidence read.
        var probe = new RevitNativePreservation(document, false);
        var nativeToken = owed.ReDerived
            ? null
            : probe.ReadRecoveryEvidence(element, readWhole: null);
        // The masked evidence always comes from the non-recording probe, while the release
        // decision is made by the caller's preservation.
        var release = preservation.RequalifyDestructiveEvidence(
            element, owed, nativeToken,
            probe.ReadMaskedDestructiveEvidence(element), out var maskedToken);
        return new DestructiveRequalificationReading(element.UniqueId, release, maskedToken);
    }

    private static long[] ReDerivedFrom(Document document, long elementId)
    {
        var element = document.GetElement(new ElementId(elementId));
        var host = element == null ? null : RevitNativePreservation.HostOf(element);
        // A missing element, or one with no host, re-derives to an empty array; otherwise to
        // exactly one id, its host's.
        return host.HasValue ? new[] { host.Value } : Array.Empty<long>();
    }
}
