/*
 * Supports picking family types, maps category names to IFC entity names and back, resolves
 * placement hosts, and queues family-library snapshots for sending. FamilyPickPolicy answers on
 * its own only when the choice is forced. FamilyLibraryMapping is static lookup shared by export
 * and import directions. FamilyLibraryPublication expects callers to Offer snapshots, poll
 * WaitBeforeSend or call Take, send the returned post, then pass that same post to Complete. Reset
 * starts a new epoch so that completions of older posts are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed record FamilyPickResult(
    [property: System.Text.Json.Serialization.JsonPropertyName("selected_ids")] IReadOnlyList<string> SelectedIds,
    [property: System.Text.Json.Serialization.JsonPropertyName("selected_items")] IReadOnlyList<FamilyTypeItem> SelectedItems)
{
    public static FamilyPickResult Empty { get; } = new([], []);
    /// <summary>
    /// The id list and the item list both hold exactly the given item, keeping the two lists
    /// parallel.
    /// </summary>
    public static FamilyPickResult Of(FamilyTypeItem item) => new([item.Id], [item]);
}

public sealed record FamilyPickDecision(
    FamilyTypeItem? AutoAnswer,
    IReadOnlyList<FamilyTypeItem> Candidates)
{
    public bool IsAutoAnswered => AutoAnswer is not null;
}

public static class FamilyPickPolicy
{
    public static FamilyPickDecision Decide(IReadOnlyList<FamilyTypeItem> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Only a list with exactly one entry is auto-answered; an empty list yields no answer and
        // no candidates rather than throwing.
        return candidates.Count == 1 ? new(candidates[0], candidates) : new(null, candidates);
    }
}

public static class FamilyLibraryQueryAnswer
{
    /// <summary>
    /// Complete requires both a project document and an uncut read; any other combination reports
    /// NotLoaded.
    /// </summary>
    public static FamilyLibraryAnswer Decide(bool hasProjectDocument, bool readWasCutShort) =>
        hasProjectDocument && !readWasCutShort ? FamilyLibraryAnswer.Complete : FamilyLibraryAnswer.NotLoaded;
}

public static class FamilyLibraryMapping
{
    public const string ProxyIfcType = "IfcBuildingElementProxy";
    public const string WallHost = "wall";
    public const string CeilingHost = "ceiling";
    public const string RoofHost = "roof";
    public const string CurtainPanelHost = "curtain_panel";

    private static readonly Dictionary<string, string> SystemIfcTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Walls"] = "IfcWallType",
        ["Floors"] = "IfcSlabType",
        ["Ceilings"] = "IfcCovering",
        ["Roofs"] = "IfcRoof",
        ["Railings"] = "IfcRailing",
        ["Ramps"] = "IfcRamp",
        ["Stairs"] = "IfcStair",
    };

    private static readonly Dictionary<string, string> LoadableIfcTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Doors"] = "IfcDoor",
        ["Windows"] = "IfcWindow",
        ["Structural Columns"] = "IfcColumn",
        ["Columns"] = "IfcColumn",
        ["Structural Framing"] = "IfcBeam",
        ["Structural Foundations"] = "IfcFooting",
        ["Furniture"] = "IfcFurnishingElement",
        ["Casework"] = "IfcFurnishingElement",
        ["Plumbing Fixtures"] = "IfcSanitaryTerminal",
        ["Lighting Fixtures"] = "IfcLightFixture",
        ["Air Terminals"] = "IfcAirTerminal",
        ["Generic Models"] = ProxyIfcType,
    };

    /// <summary>
    /// Values are deduplicated ordinally, so IfcColumn and IfcFurnishingElement appear once each,
    /// and the explicit proxy entry collapses with the Generic Models value.
    /// </summary>
    public static IReadOnlyCollection<string> LoadableInstanceIfcTypes { get; } =
        [.. LoadableIfcTypes.Values.Append(ProxyIfcType).Distinct(StringComparer.Ordinal)];

    public static string IfcTypeFor(string category, bool isSystem)
    {
        if (string.IsNullOrWhiteSpace(category)) return ProxyIfcType;
        var dictionary = isSystem ? SystemIfcTypes : LoadableIfcTypes;
        // The table is chosen by isSystem first, so IfcTypeFor("Doors", true) falls back to the
        // proxy type because Doors exists only in the loadable table.
        return dictionary.TryGetValue(category, out var value) ? value : ProxyIfcType;
    }

    public static string? CategoryForIfcType(string ifcType)
    {
        if (string.IsNullOrWhiteSpace(ifcType)) return null;
        // A trailing "Type" is cut by its four characters, so "IfcDoorType" becomes "IfcDoor"
        // before matching.
        var typeName = ifcType.EndsWith("Type", StringComparison.OrdinalIgnoreCase)
            ? ifcType[..^4]
            : ifcType;
        // The proxy maps back to null rather than Generic Models, so proxy elements get no
        // category.
        if (string.Equals(typeName, ProxyIfcType, StringComparison.OrdinalIgnoreCase)) return null;
        // Loadable names are matched on the stripped form; where two categories share a value, the
        // first one enumerated wins.
        foreach (var (category, name) in LoadableIfcTypes)
            if (string.Equals(name, typeName, StringComparison.OrdinalIgnoreCase)) return category;
        // System values mix suffixed and plain names, so three forms are tried: "IfcWall" matches
        // Walls through typeName + "Type", and "IfcCovering" matches Ceilings directly.
        foreach (var (category, name) in SystemIfcTypes)
            if (string.Equals(name, ifcType, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, typeName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, typeName + "Type", StringComparison.OrdinalIgnoreCase)) return category;
        return null;
    }

    public static string? HostFor(string placementType, string? hostCategory = null, string? hostingBehavior = null)
    {
        // A known hosting behavior overrides the placement type; an unknown or blank one falls
        // through to the placement rules.
        if (!string.IsNullOrWhiteSpace(hostingBehavior)
            && HostingBehaviorHosts.TryGetValue(hostingBehavior, out var behaviorHost))
            return behaviorHost;
        if (string.IsNullOrWhiteSpace(placementType)) return null;
        // Level-based hosted families go to a ceiling only when the host category names one, else
        // to a wall; unlisted placement types return null.
        return placementType switch
        {
            "OneLevelBasedHosted" => IsCeilingCategory(hostCategory) ? CeilingHost : WallHost,
            "WorkPlaneBased" or "ViewBased" or "CurveBased" or "CurveBasedDetail" or "CurveDrivenStructural" => "face",
            _ => null,
        };
    }

    private static bool IsCeilingCategory(string? hostCategory) =>
        !string.IsNullOrWhiteSpace(hostCategory)
        && hostCategory.Contains("Ceiling", StringComparison.OrdinalIgnoreCase);

    private static readonly Dictionary<string, string> HostingBehaviorHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Wall"] = WallHost,
        ["Floor"] = "floor",
        ["Ceiling"] = CeilingHost,
        ["Roof"] = RoofHost,
        ["Face"] = "face",
    };
}

public sealed record FamilyLibraryPost(long Epoch, long Sequence, long HumanVersion, FamilyLibrary Library, string Hash);

/// <summary>
/// Holds at most one pending snapshot and one in-flight post under _gate, replacing pending
/// snapshots with newer ones and pacing retries against the injected clock.
/// </summary>
public sealed class FamilyLibraryPublication(IClock clock)
{
    private readonly object _gate = new();
    private long _epoch;
    private long _sequence;
    private long _humanVersion;
    /// <summary>
    /// Stays set across sends until a delivered post carries the current human version.
    /// </summary>
    private bool _humanChanged;
    private FamilyLibrary? _pending;
    private string? _pendingHash;
    private FamilyLibraryPost? _attempt;
    /// <summary>
    /// Last hash offered; Offer reports a change relative to this, not to what was delivered.
    /// </summary>
    private string? _observedHash;
    private string? _deliveredHash;
    /// <summary>
    /// Caps timer waits just below uint.MaxValue milliseconds, the longest span a timer accepts.
    /// </summary>
    private static readonly TimeSpan MaximumTimerArm = TimeSpan.FromMilliseconds(uint.MaxValue - 1.0);
    /// <summary>
    /// Clock time before which Take refuses to hand out a post; raised by retries and cleared on
    /// delivery.
    /// </summary>
    private TimeSpan _notBefore;

    public static TimeSpan TimerDelay(TimeSpan wait) => wait <= MaximumTimerArm ? wait : MaximumTimerArm;
    public long Epoch { get { lock (_gate) return _epoch; } }

    public void Reset()
    {
        lock (_gate)
        {
            // Bumping the epoch makes Complete ignore any post taken before the reset; _sequence
            // is kept, so sequence numbers keep rising across resets.
            _epoch++;
            _pending = null;
            _pendingHash = _observedHash = _deliveredHash = null;
            _attempt = null;
            _humanChanged = false;
            _humanVersion = 0;
            _notBefore = TimeSpan.Zero;
        }
    }

    public bool Offer(FamilyLibrary library, string hash, bool humanChanged)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentException.ThrowIfNullOrEmpty(hash);
        lock (_gate)
        {
            var changed = _observedHash != hash;
            _observedHash = hash;
            // With nothing in flight, no pending human change and the hash already delivered, the
            // snapshot is a no-op and any pending one is dropped.
            if (_attempt is null && _deliveredHash == hash && !_humanChanged && !humanChanged)
            {
                _pending = null;
                _pendingHash = null;
                _humanChanged = false;
                return changed;
            }
            if (humanChanged)
            {
                _humanChanged = true;
                _humanVersion++;
            }
            // Only the newest offer is kept; an earlier unsent snapshot is replaced.
            _pending = library;
            _pendingHash = hash;
            return changed;
        }
    }

    public TimeSpan? WaitBeforeSend
    {
        get
        {
            // Null means nothing to send or a send in flight; otherwise it is the time left until
            // _notBefore, or zero once it is due.
            lock (_gate) return _pending is not null && _attempt is null
                ? (_notBefore > clock.Now ? _notBefore - clock.Now : TimeSpan.Zero)
                : null;
        }
    }

    public FamilyLibraryPost? Take()
    {
        lock (_gate)
        {
            if (_pending is null || _attempt is not null || clock.Now < _notBefore) return null;
            _attempt = new(
                _epoch,
                ++_sequence,
                _humanVersion,
                _pending with { HumanChanged = _humanChanged },
                _pendingHash!);
            _pending = null;
            _pendingHash = null;
            return _attempt;
        }
    }

    public void Complete(FamilyLibraryPost post, SendOutcome outcome, TimeSpan? retryAfter = null)
    {
        lock (_gate)
        {
            // A post that is not the current attempt, or that comes from an earlier epoch, is
            // ignored.
            if (!ReferenceEquals(_attempt, post) || post.Epoch != _epoch) return;
            _attempt = null;
            if (outcome == SendOutcome.Delivered)
            {
                _deliveredHash = post.Hash;
                // If a human change arrived during the send, the version has moved on and the flag
                // stays set for the next post.
                if (post.HumanVersion == _humanVersion) _humanChanged = false;
                if (_pendingHash == post.Hash && post.HumanVersion == _humanVersion)
                {
                    _pending = null;
                    _pendingHash = null;
                }
                _notBefore = TimeSpan.Zero;
            }
            else if (outcome == SendOutcome.Retry)
            {
                // Clearing the delivered hash stops Offer from skipping a resend of the same hash;
                // ??= keeps a newer offer that arrived during the failed send.
                _deliveredHash = null;
                _pending ??= post.Library;
                _pendingHash ??= post.Hash;
                // A missing or non-positive retryAfter means one second: at Now = 10 s, _notBefore
                // becomes 11 s, and it never moves earlier.
                var wait = retryAfter > TimeSpan.Zero ? retryAfter.Value : TimeSpan.FromSeconds(1);
                var due = clock.Now + wait;
                if (due > _notBefore) _notBefore = due;
            }
        }
    }

    public static TimeSpan? RetryAfter(System.Net.Http.HttpResponseMessage response, DateTimeOffset utcNow)
    {
        // A delta takes precedence; a date already past gives zero, and no header gives null.
        if (response.Headers.RetryAfter?.Delta is { } delta) return delta;
        return response.Headers.RetryAfter?.Date is { } date
            ? date > utcNow ? date - utcNow : TimeSpan.Zero
            : null;
    }
}
