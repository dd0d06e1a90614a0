using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The proof checks for an accepted native binding. Binding count equality names elements; it
/// never equates distinct identities, and its read basis is normalized before comparison.
/// </summary>
public static class AcceptedCheckpointEvidence
{
    /// <summary>
    /// Every baseline needs a persisted record equal to it and a distinct, non-blank native
    /// identity. With the count check, this makes names and native identities one-to-one.
    /// </summary>
    public static void ValidateBindings(
        IReadOnlyDictionary<string, AppliedBaselineRecord> baselines,
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted,
        IReadOnlyDictionary<string, string> nativeUniqueIdsBySource)
    {
        // Two names that share one native id fail on the second Add.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        if (baselines.Count != nativeUniqueIdsBySource.Count)
            throw new InvalidOperationException("Every accepted binding requires exactly one native identity.");

        foreach (var (name, baseline) in baselines)
        {
            // A reverse-read record marked as lagging the element may equal the in-memory baseline
            // from the server write that outran it.
            if (persisted.TryGetValue(name, out var persistedEntry) && persistedEntry.StampPending
                && persistedEntry with { StampPending = false } == baseline with { StampPending = false })
                throw new InvalidOperationException("The accepted native binding for '" + name + "' has a reverse-read record that lags Lanlafen AI's last write to it.");
            // Record equality compares every member, StampPending included, so any drift from the
            // baseline fails here.
            if (!persisted.TryGetValue(name, out var entry) || entry != baseline
                || !nativeUniqueIdsBySource.TryGetValue(name, out var identity)
                || string.IsNullOrWhiteSpace(identity) || !identities.Add(identity))
                throw new InvalidOperationException("The accepted native binding for '" + name + "' is absent, ambiguous or not persisted.");
        }
    }

    public static NativeCheckpointEntry Entry(
        ModelSnapshot snapshot,
        string sourceName,
        string nativeUniqueId,
        AppliedBaselineRecord baseline,
        IReadOnlyList<ChangedField> measured)
    {
        // && binds tighter than ||. An unknown fingerprint version passes only for a diverged
        // baseline whose fingerprint is a previous-checkpoint one.
        if (baseline.ElementId <= 0 || baseline.Refused is not null || baseline.StampPending
            || !CommandFingerprint.IsKnownVersion(baseline.Fingerprint)
            && (!baseline.Diverged || !CommandFingerprint.IsPreviousCheckpointFingerprint(baseline.Fingerprint)))
            throw new InvalidOperationException("The accepted baseline of '" + sourceName + "' is incomplete or unsupported.");
        var identity = ElementBindingIdentity.ForSnapshot(snapshot, sourceName);
        string readBasis = ReadEvidence(identity.ServerKey, baseline.ElementId, measured);
        return new NativeCheckpointEntry(
            nativeUniqueId,
            sourceName,
            ElementBindingIdentity.UidForSnapshot(snapshot, sourceName),
            identity.ServerKey,
            !baseline.Adopted,
            true,
            baseline.Fingerprint,
            readBasis);
    }

    /// <summary>
    /// Durable values of persisted native state, in ordinal key order. Text that is a JSON
    /// document is kept as that document; any other text becomes a JSON string.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonElement> ProtectedStates(
        IReadOnlyDictionary<string, string> states)
    {
        ArgumentNullException.ThrowIfNull(states);
        var clones = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var (key, text) in states)
        {
            if (IsJsonDocument(text))
            {
                using var document = JsonDocument.Parse(text);
                // Clone detaches the element from the document, which is disposed at the end of
                // this block.
                clones.Add(key, document.RootElement.Clone());
                continue;
            }
            // Text that is not a document is stored as a JSON string value, so abc becomes "abc".
            clones.Add(key, JsonSerializer.SerializeToElement(text));
        }
        return clones;
    }

    /// <summary>
    /// Text starting and ending structurally like a JSON object or array must still be a
    /// complete document before it becomes (validated) document evidence.
    /// </summary>
    internal static bool IsJsonDocument(string text)
    {
        // Only a matching {…} or […] pair of at least two characters is parsed. Text like "{]", or
        // text with leading whitespace, stays a literal string.
        if (text.Length < 2
            || (text[0] != '{' || text[^1] != '}') && (text[0] != '[' || text[^1] != ']')) return false;
        return AcceptedEvidenceForms.IsDocument(text, IsDocument);
    }

    static bool IsDocument(string text)
    {
        try { using var document = JsonDocument.Parse(text); return true; }
        catch (JsonException) { return false; } // not a document: a literal string value.
    }

    /// <summary>
    /// The measured fields of one native element other than the reverse-read ones, each
    /// canonical and agreeing with itself, serialized in ordinal order.
    /// </summary>
    public static string ReadEvidence(
        string serverKey,
        long nativeElementId,
        IReadOnlyList<ChangedField> measured)
    {
        var supported = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var field in measured.Where(field => !PhasePlan.ReverseFieldNames.Contains(field.Field)))
        {
            // An ElementId of 0 is accepted. Any other id must match the native element, and the
            // Guid must match the server key.
            if (field.ElementGuid != serverKey || field.ElementId != 0 && field.ElementId != nativeElementId
                || string.IsNullOrWhiteSpace(field.Field)
                || !ReverseReadValue.TryCanonical(field.Value, out var canonical))
                throw new InvalidOperationException("The native read includes foreign or unreadable field evidence.");
            // Repeated reads of one field must be equivalent, and the last canonical value is
            // kept.
            if (supported.TryGetValue(field.Field, out var previous)
                && !ReverseReadValue.Equivalent(field.Field, previous, canonical))
                throw new InvalidOperationException("The native read disagrees with itself about '" + field.Field + "'.");
            supported[field.Field] = canonical;
        }

        // Evidence made only of the pinned field, or of nothing at all, is rejected.
        if (!supported.Keys.Any(field => field != "pinned"))
            throw new InvalidOperationException("The native element has no supported measured shape or property evidence.");
        // The ordinal SortedDictionary makes the serialized text independent of the order of
        // measured.
        return JsonSerializer.Serialize(supported);
    }
}
