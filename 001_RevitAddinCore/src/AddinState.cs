using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// How many apply passes an element still unapplied has WAITED, and what was true of
/// it at the end.
/// </summary>
/// <param name="Passes">Passes this element sat held.</param>
/// <param name="ElementBound">
/// The element already has a Revit element behind it, so the finding is about a later
/// version that did not apply rather than a missing element.
/// </param>
/// <param name="HostBound">The element's host already exists in Revit.</param>
public readonly record struct DeferStanding(int Passes, bool ElementBound, bool HostBound);

/// <summary>
/// The sentences for an element that was WAITING when the apply loop stopped.
/// </summary>
public static class AgedDeferInapplicableIntent
{
    /// <summary>
    /// The still-waiting sentence: on a bound host when the host is known and in Revit,
    /// otherwise the generic waiting sentence.
    /// </summary>
    public static InapplicableIntent StillWaiting(
        string name, string kind, string? hostName, DeferStanding standing)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(kind);
        // This needs both a bound host and its name. A bound host with no name gets the generic
        // waiting sentence.
        return standing.HostBound && hostName is not null
            ? OnABoundHost(name, kind, hostName, standing)
            : Waiting(name, kind, standing);
    }

    /// <summary>
    /// The apply loop stopped while the element was still waiting; it will not be retried
    /// until the model changes and is re-synced.
    /// </summary>
    public static InapplicableIntent Abandoned(
        string name, string kind, string? hostName, DeferStanding standing)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(kind);
        // A host clause is added only when a host is named, and HostBound picks which clause.
        return new(name, "create", RequestedLine(name, kind, hostName),
            NotDone(standing) + " — the apply loop stopped after " +
            CountPhrase.Of(standing.Passes, "attempt") + " while this element was still waiting",
            "the apply loop stopped while this element was still waiting; it will not retry until the model changes" +
            HostContext(hostName, standing) +
            " — edit the design and re-sync to start a fresh attempt",
            "high");
    }

    /// <summary>
    /// The element's host could not be applied and is held out of this apply, so the
    /// element is held out behind it.
    /// </summary>
    public static InapplicableIntent OnAHeldOutHost(
        string name, string kind, string hostName, DeferStanding standing)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(kind);
        ArgumentException.ThrowIfNullOrEmpty(hostName);
        // Unlike the other sentences here, this one sets Cause, to "dependency".
        return new(name, "create", RequestedLine(name, kind, hostName),
            $"{NotDone(standing)} after {CountPhrase.Of(standing.Passes, "attempt")} — its host " +
            $"'{hostName}' is held out of this apply",
            "the host '" + hostName + "' could not be applied, so it is held out of the work-set and " +
            "this element is held out behind it — nothing it is waiting for can arrive while that " +
            "stands; fix what holds '" + hostName + "' out (its own cannot-apply finding says what) " +
            "and re-sync, and this element applies with it",
            "high")
        {
            Cause = "dependency",
        };
    }

    /// <summary>
    /// An element built as part of a carrier (a stair's rails) whose carrier was not
    /// applied, so it was not built either.
    /// </summary>
    public static InapplicableIntent RidingALostCarrier(
        string name, string kind, string carrierName)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(kind);
        ArgumentException.ThrowIfNullOrEmpty(carrierName);
        // No DeferStanding is taken, so no attempt count appears in this sentence.
        return new(name, "create",
            $"apply {kind} '{name}' to Revit, as part of '{carrierName}'",
            $"not created — it is built as part of '{carrierName}', which was not applied",
            "this element has no Revit element of its own: it is built together with " +
            $"'{carrierName}' (a stair's authored rails are created with the stair, because a Revit stair " +
            "carries one rail system). '" + carrierName + "' could not be applied, so nothing built this " +
            "either — fix what holds '" + carrierName + "' out (its own cannot-apply finding says what) " +
            "and re-sync, and both arrive together",
            "high");
    }

    /// <summary>
    /// The host exists in Revit, yet the element still cannot be applied to it.
    /// </summary>
    private static InapplicableIntent OnABoundHost(
        string name, string kind, string hostName, DeferStanding standing) =>
        new(name, "create", RequestedLine(name, kind, hostName),
            string.Concat($"still {NotDone(standing)} after {CountPhrase.Of(standing.Passes, "attempt")} — its host is ",
                          "bound, yet the element cannot be applied to it"),
            "the host element exists in Revit and the add-in is still told 'cannot act yet' on every attempt — " +
            "a bound host never turns into something else, so this cannot resolve on its own; check that " +
            "the host can carry this element (a window or door needs a wall to sit in) and re-sync",
            "high");

    /// <summary>
    /// The generic still-waiting sentence: "not created yet" for a new element, or the
    /// previous version still showing for one already in Revit.
    /// </summary>
    private static InapplicableIntent Waiting(string name, string kind, DeferStanding standing) =>
        new(name, "create", $"apply {kind} '{name}' to Revit",
            standing.ElementBound
                ? "still waiting after " + CountPhrase.Of(standing.Passes, "pass", "passes") +
                  " — the element is in Revit but still shows its previous version"
                : "still waiting after " + CountPhrase.Of(standing.Passes, "pass", "passes") + " — not created yet",
            "the element is still being told 'cannot act yet' while something it depends on has not " +
            "landed; it clears itself once that arrives, so no action is needed unless it persists",
            "low");

    /// <summary>The requested operation, naming the host when it is known.</summary>
    private static string RequestedLine(string name, string kind, string? hostName) =>
        hostName is null ? $"apply {kind} '{name}' to Revit" : $"apply {kind} '{name}' to Revit, hosted on '{hostName}'";

    /// <summary>
    /// The sentence's one fact about the element: it was never created, or it was and
    /// is waiting on an update that did not land.
    /// </summary>
    private static string NotDone(DeferStanding standing) =>
        standing.ElementBound
            ? "not updated — the element is in Revit but still shows its previous version"
            : "not created";

    /// <summary>
    /// There are three outcomes. No named host adds nothing, a host in Revit points at what the
    /// host can carry, and an unbuilt host points at the wait.
    /// </summary>
    private static string HostContext(string? hostName, DeferStanding standing)
    {
        if (hostName is null)
        {
            return string.Empty;
        }

        return standing.HostBound
            ? "; its host '" + hostName + "' is in Revit but cannot carry it, so check the host can take this element"
            : "; it is waiting for its host '" + hostName + "', which was not built";
    }
}

/// <summary>
/// One persisted apply-cycle baseline entry: an element's native id and operation
/// fingerprint as of the last apply, with its per-element flags.
/// </summary>
public sealed record AppliedBaselineRecord
{
    /// <summary>
    /// System.Text.Json binds these parameters to properties by name, so each must keep its
    /// property's name. An absent field takes the parameter default, so entries written without the
    /// flags read back as false or null.
    /// </summary>
    public AppliedBaselineRecord(
        long ElementId, string Fingerprint, bool StampPending = false, bool Diverged = false,
        RefusedRecord? Refused = null, bool Adopted = false,
        PersistedHeldBack? Held = null)
    {
        this.ElementId = ElementId;
        this.Fingerprint = Fingerprint;
        this.StampPending = StampPending;
        this.Diverged = Diverged;
        this.Refused = Refused;
        this.Adopted = Adopted;
        this.Held = Held;
    }

    /// <summary>The element's native Revit id at the time of the apply.</summary>
    [JsonPropertyName("element_id")]
    public long ElementId { get; init; }

    /// <summary>The element's operation fingerprint at the time of that cycle's Apply.</summary>
    [JsonPropertyName("fp")]
    public string Fingerprint { get; init; }

    /// <summary>True while this entry's stamp is still pending. Written only while true.</summary>
    [JsonPropertyName("stamp_pending")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool StampPending { get; init; }

    /// <summary>True once this element has diverged from its applied record. Written only while true.</summary>
    [JsonPropertyName("diverged")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Diverged { get; init; }

    /// <summary>The refused change recorded for this element; null when there is none.</summary>
    [JsonPropertyName("refused")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RefusedRecord? Refused { get; init; }

    /// <summary>True when this element's drift was adopted into the design. Written only while true.</summary>
    [JsonPropertyName("adopted")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Adopted { get; init; }

    /// <summary>What held this element back at its applied commit; null when nothing did.</summary>
    [JsonPropertyName("held")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(ReadableHeldBackConverter))]
    public PersistedHeldBack? Held { get; init; }

    /// <summary>
    /// The order matches the constructor's. A new field must be added to both, in the same
    /// position.
    /// </summary>
    public void Deconstruct(
        out long ElementId, out string Fingerprint, out bool StampPending, out bool Diverged,
        out RefusedRecord? Refused, out bool Adopted, out PersistedHeldBack? Held)
    {
        ElementId = this.ElementId;
        Fingerprint = this.Fingerprint;
        StampPending = this.StampPending;
        Diverged = this.Diverged;
        Refused = this.Refused;
        Adopted = this.Adopted;
        Held = this.Held;
    }
}
