using System.Security.Cryptography;
using System.Text;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>One link's harvest decision and the wire entry that tells the server about it.</summary>
/// <remarks>
/// <paramref name="Entry"/> is reported for every loaded link, including one whose model will not be uploaded this
/// time, so the server always knows what is placed where. <paramref name="Action"/> is what to do about the link's
/// model itself. Immutable, like every other runner-core orchestration result.
/// </remarks>
public sealed record LinkedContextStep(LinkedContextEntry Entry, LinkedContextAction Action);

/// <summary>The link connector's upload decision, free of Revit.</summary>
/// <remarks>
/// The orchestration half of <c>ContextHarvester.BuildLinkedContext</c> lives here so every branch the plugin takes
/// is a unit test instead of a check only a running Revit reaches: which entries are capped and in what order, and
/// whether a link's reading passes the server's own checks before it is trusted for the answer.
/// <para>
/// Every fact taken from the model is already on this machine - an id Revit handed out or a 16-number transform -
/// so nothing here reads a file, a path or a setting. A link document is never an input; the caller exports one
/// only when <see cref="Compute"/> asks it to, and only for entries returned as <see cref="LinkedContextAction.Upload"/>.
///
/// The wire unit is always meters, in row-major order with the translation in the fourth column. The plugin
/// converts Revit's feet and its basis vectors into that shape; this class checks the result against the server's
/// own tolerance rather than against a value it wishes had come out right.
///
/// At most <see cref="MaxEntries"/> links are planned. When a model has more, the ones kept are the first by
/// instance id in ordinal order, so the same model gives the same set on every run.
/// </para></remarks>
public static class LinkedContextPlan
{
    /// <summary>A link's display name is capped before it is counted against the registry's cap.</summary>
    public const int DisplayNameMaxLength = 256;

    /// <summary>Entries sent to the server, matching <see cref="ServerLimits.MaxLinkedContextLinks"/>.</summary>
    public const int MaxEntries = 1000;

    /// <summary>Mirrors <c>LINKED_DOCUMENT_STAMP_MAX_LENGTH</c>.</summary>
    public const int IdMaxLength = 128;

    /// <summary>
    /// Interpolating a number does not give a constant, so these are readonly fields. The text
    /// never includes the id itself, so its length is fixed.
    /// </summary>
    private static readonly string IdTooLongReason =
        $"Revit's id for this link is longer than {IdMaxLength} characters, so it is not read.";

    private static readonly string StampTooLongReason =
        $"Revit's version stamp for this link is longer than {IdMaxLength} characters, so it is not read.";

    /// <summary>How close to exact a transform has to be for the server to resolve the link.</summary>
    /// <remarks>Mirrors <c>RIGID_TOLERANCE</c> in the Convex link-id module.</remarks>
    public const double RigidTolerance = 1e-9;

    /// <summary>Values in a transform: sixteen.</summary>
    private const int TransformSize = 16;

    /// <summary>The identity, used only as a placeholder on an entry the server marks not exported.</summary>
    private static readonly double[] IdentityTransform =
    [
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        0, 0, 0, 1
    ];

    /// <summary>
    /// These reasons are sent without Cut, so each must stay within ReasonMaxLength (512).
    /// </summary>
    private const string NotLoadedReason = "The link is not loaded in Revit.";

    private const string NestedReason =
        "The link is nested inside another link; only links placed in this model are read.";

    private const string NotConformalReason =
        "The link is scaled, mirrored or tilted; only a move and a turn about the vertical are read.";

    private const string OverTheCeilingReason =
        "Its last export took longer than 5 seconds, so it is exported only when you refresh linked models.";

    /// <summary>Mirrors <c>HARVESTED_LINKED_CONTEXT_REASON_MAX_LENGTH</c>.</summary>
    public const int ReasonMaxLength = 512;

    /// <summary>The id as it is stored and sent: the id itself when it fits, its SHA-256 when it does not.</summary>
    /// <remarks>
    /// A Revit link-instance id carries no length contract, so an id is never sent pretending it fits.
    /// </remarks>
    private static string WireInstanceId(string instanceUniqueId) =>
        instanceUniqueId.Length <= IdMaxLength
            ? instanceUniqueId
            : "sha256-" +
              Convert.ToHexString(SHA256.HashData(
                      Encoding.UTF8.GetBytes(instanceUniqueId)))
                  .ToLowerInvariant();

    /// <summary>
    /// The id is tested first, so a link with both an overlong id and an overlong stamp gets the id
    /// reason. A null stamp counts as within the bound.
    /// </summary>
    private static string OverBound(LinkInstanceFacts link) => link.InstanceUniqueId.Length > IdMaxLength
        ? IdTooLongReason
        : link.VersionStamp?.Length > IdMaxLength
            ? StampTooLongReason
            : null;

    /// <remarks>Unlike an id, a stamp over the bound is not sent at all: it is stored as the unversioned
    /// marker.</remarks>
    private static string WireStamp(string versionStamp) =>
        versionStamp is { Length: > 0 and <= IdMaxLength } ? versionStamp : "";

    /// <summary>Trims a name to the cap it is measured against, without ever leaving half of a character behind the
    /// cut, so what is reported is the name that was billed.</summary>
    private static string Cut(string text, int maxLength) => text.Length <= maxLength
        ? text
        : text.Substring(0, char.IsHighSurrogate(text[maxLength - 1]) ? maxLength - 1 : maxLength);

    /// <summary>Whether a transform is a move and a turn about the vertical.</summary>
    /// <remarks>The plugin's own check, before anything leaves Revit: the server checks again, with the same
    /// tolerance, because a transform dropped between the two is silently lost otherwise.</remarks>
    public static bool IsRigidUpright(IReadOnlyList<double> transformMeters)
    {
        // A null list throws. A wrong count or a non-finite value returns false instead.
        ArgumentNullException.ThrowIfNull(transformMeters);
        if (transformMeters.Count != TransformSize ||
            transformMeters.Any(value => !double.IsFinite(value)))
        {
            return false;
        }

        // Row major, the fourth column is the displacement. A turn about the vertical puts (cos, -sin) at the start
        // of the first row and (sin, cos) at the start of the second, with the rest of the block fixed.
        var m = transformMeters;
        var cos = m[0];
        var sin = m[4];
        // Each of these must be zero: no z in the first two rows (m[2], m[6]), no x or y in the
        // third (m[8], m[9]), a zero bottom row before m[15], equal cosines (m[0] - m[5]) and
        // opposite sines (m[1] + m[4]). The displacements m[3], m[7] and m[11] are left free. A
        // 90° turn has m[0] = m[5] = 0, m[1] = -1 and m[4] = 1, and passes.
        var leaningComponents = new[] { m[2], m[6], m[8], m[9], m[12], m[13], m[14], m[0] - m[5], m[1] + m[4] };
        // Each of these must be one. cos² + sin² = 1 rules out a scale in plan, and m[10] = 1
        // rules out a vertical scale or flip. A plan scale of 2 gives 4 and fails. A mirror in x
        // gives m[0] = -1 and m[5] = 1, so it already fails the equal-cosine test above.
        var structuralComponents = new[] { m[10], m[15], (cos * cos) + (sin * sin) };
        return leaningComponents.All(value => Math.Abs(value) <= RigidTolerance) &&
               structuralComponents.All(value => Math.Abs(value - 1) <= RigidTolerance);
    }

    /// <summary>Plans the link-context report for one model.</summary>
    /// <param name="links">Every link found in the model, in any order, loaded or not.</param>
    /// <param name="uploadedStampByDocument">Link revision already visible to this workstation: the version-control
    /// server's model version when the link's document is server-shared, otherwise the last exported stamp.</param>
    /// <param name="documentsOverTheCeiling">Link documents this document has already learned time out past the wire
    /// ceiling - a stored fact.</param>
    /// <param name="refusedByDocument">What the server refused for this link document, whatever it came back as -
    /// an export failure <i>or</i> a report that was not usable - and the stamp it refused, so the fact holds for that
    /// revision of the model and not forever.</param>
    /// <param name="onRequest">Whether the user asked for a refresh of the links - only <c>RefreshLinkedModels</c>
    /// does, and the context is also built after every other command too.</param>
    /// <exception cref="ArgumentException"><paramref name="links"/> lists one link twice, or a loaded link's
    /// transform is not sixteen numbers.</exception>
    public static LinkedContextPlanResult Compute(
        IReadOnlyList<LinkInstanceFacts> links,
        IReadOnlyDictionary<string, string> uploadedStampByDocument,
        IReadOnlySet<string> documentsOverTheCeiling,
        IReadOnlyDictionary<string, LinkUploadRefusal> refusedByDocument,
        bool onRequest)
    {
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(uploadedStampByDocument);
        ArgumentNullException.ThrowIfNull(documentsOverTheCeiling);
        ArgumentNullException.ThrowIfNull(refusedByDocument);

        // Duplicates are checked across every link before the cap is applied, so a repeated id
        // throws even when neither copy would be planned.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var link in links)
        {
            if (!ids.Add(link.InstanceUniqueId))
            {
                throw new ArgumentException(
                    $"Link instance {link.InstanceUniqueId} is listed more than once.", nameof(links));
            }
        }

        // Taken by link instance id, in ordinal order, so the set is the same on every run of the same model
        // whatever order Revit returns the links in.
        var planned = links.Count <= MaxEntries
            ? ids
            : ids.Order(StringComparer.Ordinal).Take(MaxEntries).ToHashSet(StringComparer.Ordinal);

        // A loaded link with the same model behind it as an earlier one contributes no upload: two placements of
        // one model cost one export and only the first returned uses it.
        var plannedModels = new HashSet<string>();
        var steps = new List<LinkedContextStep>(planned.Count);
        // Steps follow the caller's order of links, and the set only decides membership. "First
        // returned" in the upload rule therefore means first in this list.
        foreach (var link in links.Where(link => planned.Contains(link.InstanceUniqueId)))
        {
            var document = LinkedDocumentKey.For(link.LinkTypeUniqueId, link.ProjectInformationUniqueId,
                link.CreationGuid,
                link.InstanceUniqueId);
            // The id and the stamp are both checked against the bound before they are named in the report,
            // because a report the server rejects outright contributes no fact at all, so an id too long to be
            // sent is reported as itself not read.
            var stamp = WireStamp(link.VersionStamp);
            // A revision the server already stores is never held back, even when a refusal or a
            // ceiling fact is recorded for that document.
            var heldBack = IsStored(document, stamp, uploadedStampByDocument)
                ? null
                : HeldBackReason(document, stamp, refusedByDocument, documentsOverTheCeiling, onRequest);
            var (status, reason) = StatusOf(link, heldBack);
            // The short-circuit order matters here. plannedModels.Add runs only for a loaded link
            // whose revision is not stored, so a nested, not-conformal or held-back placement
            // never claims the document. A later readable placement of the same model can still be
            // the one uploaded.
            var isNewModel = status == LinkedContextEntryStatus.Loaded &&
                !IsStored(document, stamp, uploadedStampByDocument) && plannedModels.Add(document);
            var entry = new LinkedContextEntry
            {
                InstanceId = WireInstanceId(link.InstanceUniqueId),
                LinkDocumentId = document,
                DisplayName = Cut(link.DisplayName, DisplayNameMaxLength),
                Status = status,
                Reason = reason,
                Transform = WireTransform(link),
                VersionStamp = stamp
            };
            // Attach covers every step that is not the first upload of a new model: stored
            // revisions, repeat placements and every status other than Loaded.
            steps.Add(new LinkedContextStep(
                entry,
                isNewModel ? LinkedContextAction.Upload : LinkedContextAction.Attach));
        }

        // The second value is how many links the cap left out; it is 0 at or under 1000 links.
        return new LinkedContextPlanResult(steps, links.Count - steps.Count);
    }

    /// <summary>Whether this link document is one the server has already said it will not take, and should not be
    /// offered again until someone asks.</summary>
    /// <remarks>Every reason here is a fact this document remembered, and which an on-request refresh
    /// clears.</remarks>
    private static string HeldBackReason(
        string document,
        string stamp,
        IReadOnlyDictionary<string, LinkUploadRefusal> refused,
        IReadOnlySet<string> overTheCeiling,
        bool onRequest)
    {
        // An on-request refresh ignores every stored refusal and ceiling fact at once.
        if (onRequest)
        {
            return null;
        }

        // Kept per link document and keyed on the stamp it was kept under, so a refusal for a revision that has
        // since changed asks again instead of staying a fact about a model that is no longer there.
        if (stamp.Length > 0 && refused.TryGetValue(document, out var refusal) &&
            refusal.VersionStamp == stamp)
        {
            // This only ever matches a nonempty stamp, so an unversioned link, or one whose stamp
            // was over the bound, never carries a refusal forward.
            return refusal.Reason;
        }

        // The ceiling fact is not tied to a stamp, so unlike a refusal it outlasts a new revision.
        // Only an on-request refresh sets it aside.
        return overTheCeiling.Contains(document) ? OverTheCeilingReason : null;
    }

    /// <summary>How a link the upload plan did not take is reported, or no reason at all when it is loaded.</summary>
    /// <remarks>Loaded takes no reason: the server's constraint refuses one on a loaded entry, and a loaded entry
    /// says nothing about why a past export failed.</remarks>
    private static (LinkedContextEntryStatus, string) StatusOf(LinkInstanceFacts link, string heldBack)
    {
        // The checks run in a fixed order: not loaded, then nested, then the id and stamp bound,
        // then the transform, then held back. A link with several problems reports only the first
        // one.
        if (!link.IsLoaded)
        {
            return (LinkedContextEntryStatus.NotLoaded, NotLoadedReason);
        }

        if (link.IsNested)
        {
            return (LinkedContextEntryStatus.Nested, NestedReason);
        }

        // The server bound on ids and stamps comes before the shape of the transform: a link with a 600-character
        // id is not read at all, it is not exported and it is not reported as not rigid. The reason is a fixed
        // sentence, so its length does not depend on the id it is about.
        var impossible = OverBound(link);
        // An overlong id or stamp is reported before the transform is looked at, so such a link
        // never throws for a malformed transform.
        if (impossible != null)
        {
            return (LinkedContextEntryStatus.NotExported, impossible);
        }

        // Length before shape, so a malformed transform says which the plugin made it.
        if (link.TransformMeters.Count != TransformSize)
        {
            // This is reached only by a loaded, top-level, in-bound link. An unloaded or nested
            // link with a short transform is reported with the identity placeholder instead.
            throw new ArgumentException(
                $"Loaded link {link.InstanceUniqueId} has {link.TransformMeters.Count} transform values, not 16 numbers.",
                nameof(link));
        }

        // A NaN or infinity in an otherwise 16-value transform lands here as not conformal rather
        // than throwing.
        if (!IsRigidUpright(link.TransformMeters))
        {
            return (LinkedContextEntryStatus.NotConformal, NotConformalReason);
        }

        // A held-back reason only applies to a link that would otherwise be loaded. It turns
        // Loaded into NotExported, which also keeps the link from being uploaded.
        return heldBack != null
            ? (LinkedContextEntryStatus.NotExported, heldBack)
            : (LinkedContextEntryStatus.Loaded, null);
    }

    /// <summary>A loaded link the server already holds the model of: no upload, whatever it costs to look the
    /// model up again is on the server.</summary>
    private static bool IsStored(
        string document, string stamp, IReadOnlyDictionary<string, string> stored) =>
        stamp.Length > 0 && stored.TryGetValue(document, out var uploaded) && uploaded == stamp;

    /// <summary>The entry's place, which the plugin only reports for a link it could read a transform for.</summary>
    private static IReadOnlyList<double> WireTransform(LinkInstanceFacts link) =>
        link.TransformMeters.Count == TransformSize && link.TransformMeters.All(double.IsFinite)
            ? link.TransformMeters.ToArray()
            : IdentityTransform;

    /// <summary>The stamps the server reported storing this time, keyed by link document: what
    /// <see cref="Compute"/> keeps for next time.</summary>
    /// <remarks>
    /// Only loaded entries with a stamp are kept. A link the server reported not loaded, nested, not conformal or
    /// not exported is left to be asked about again.
    /// </remarks>
    public static IReadOnlyDictionary<string, string> StoredStamps(LinkedContextRegistry registry)
    {
        var stored = new Dictionary<string, string>();
        // A null registry gives an empty map. A later entry for the same document overwrites an
        // earlier one.
        foreach (var entry in registry?.Entries ?? [])
        {
            if (entry.Status == LinkedContextEntryStatus.Loaded && entry.VersionStamp.Length > 0)
            {
                stored[entry.LinkDocumentId] = entry.VersionStamp;
            }
        }

        return stored;
    }

    /// <summary>An ack for an upload the runner declined before it came to that workstation's answer, such as one that exports too few links.</summary>
    /// <remarks>The server stores nothing under this fact, so the link revisions the answer serves from the stored report stay not exported. The reason rides along instead of being dropped in the build,
    /// so the link says what happened rather than only that the model did not come back.</remarks>
    public static LinkedContextAck NotExported(string reason)
    {
        // An empty reason throws, and a long one is cut to 512 characters.
        ArgumentException.ThrowIfNullOrEmpty(reason);
        return new LinkedContextAck
        {
            Stored = false,
            Status = LinkedContextAckStatus.NotExported,
            Reason = Cut(reason, ReasonMaxLength)
        };
    }

    /// <summary>The registry to report, overlaid with what the server said back, by link document.</summary>
    /// <remarks>
    /// A declared link the server reported nothing for keeps what the plan said. Two declared links carrying the
    /// same link document (the same file placed twice) both take its outcome.
    /// </remarks>
    public static LinkedContextRegistry Registry(
        IReadOnlyList<LinkedContextStep> steps,
        IReadOnlyDictionary<string, LinkedContextAck> outcomeByDocument)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(outcomeByDocument);

        var entries = new List<LinkedContextEntry>(steps.Count);
        foreach (var step in steps)
        {
            var entry = step.Entry;
            // Only entries the plan reported as loaded take the server's outcome. A not-loaded,
            // nested, not-conformal or held-back entry keeps its own status even when its document
            // has an outcome.
            if (entry.Status == LinkedContextEntryStatus.Loaded &&
                outcomeByDocument.TryGetValue(entry.LinkDocumentId, out var outcome))
            {
                // The server's reason replaces the plan's, and a missing one clears it.
                entry = entry with
                {
                    Status = EntryStatus(outcome.Status),
                    Reason = outcome.Reason is { } reason ? Cut(reason, ReasonMaxLength) : null
                };
            }

            entries.Add(entry);
        }

        return new LinkedContextRegistry { Entries = entries };
    }

    /// <summary>
    /// An ack status with no mapping throws, so a new status needs a case here.
    /// </summary>
    private static LinkedContextEntryStatus EntryStatus(LinkedContextAckStatus status) => status switch
    {
        LinkedContextAckStatus.Loaded => LinkedContextEntryStatus.Loaded,
        LinkedContextAckStatus.NotLoaded => LinkedContextEntryStatus.NotLoaded,
        LinkedContextAckStatus.NotConformal => LinkedContextEntryStatus.NotConformal,
        LinkedContextAckStatus.Nested => LinkedContextEntryStatus.Nested,
        LinkedContextAckStatus.NotExported => LinkedContextEntryStatus.NotExported,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
    };
}

/// <summary>One loaded link, as Revit describes it once an add-in can; nothing is read here.</summary>
/// <param name="CreationGuid">Revit's guid for the link's document, shared by every copy of that document.</param>
/// <param name="TransformMeters">Revit's link transform in row-major order, in meters - exactly the 16 numbers the
/// wire carries. A non-finite value marks the link not conformal and is never sent.</param>
/// <param name="VersionStamp">The link's own version-control revision - the server's model version on a
/// server-shared document, the last exported stamp otherwise - or empty when Revit gives none.</param>
public sealed record LinkInstanceFacts(
    string InstanceUniqueId,
    string LinkTypeUniqueId,
    string ProjectInformationUniqueId,
    Guid CreationGuid,
    string DisplayName,
    bool IsLoaded,
    bool IsNested,
    IReadOnlyList<double> TransformMeters,
    string VersionStamp);
