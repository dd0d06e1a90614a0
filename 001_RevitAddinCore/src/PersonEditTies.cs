using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// The fingerprint roles that name an element's native relations: the host a hosted insert went
/// into, a curtain wall's grid lines and their places, a wall's attachments and a stair's runs
/// and landings.
/// </summary>
public static class PersonEditTies
{
    /// <summary>A door's or window's host wall.</summary>
    public const string InsertHost = "insert-host";

    /// <summary>
    /// Both direction prefixes begin with this one, so Of classifies every role under it, place
    /// roles included, as a curtain layout part.
    /// </summary>
    private const string CurtainLinePrefix = "curtain-line-";
    private const string VerticalCurtainLinePrefix = "curtain-line-v:";
    private const string HorizontalCurtainLinePrefix = "curtain-line-u:";
    private const string AttachmentTopPrefix = "attachment-top:";
    private const string AttachmentBasePrefix = "attachment-base:";

    /// <summary>
    /// The prefixes of a stair's run and landing roles, followed by the part's ordinal.
    /// </summary>
    private const string StairRunPrefix = "stair-run:";
    private const string StairLandingPrefix = "stair-landing:";

    /// <summary>
    /// The suffix follows the ordinal, so a place role keeps its line's prefix and ordinal, and
    /// PartNumberOf reads the same number from both.
    /// </summary>
    private const string PlaceSuffix = ":place";

    /// <summary>The fingerprint role for a curtain grid line, vertical or horizontal, at zero-based <paramref name="ordinal"/>.</summary>
    public static string CurtainLine(bool vertical, int ordinal) =>
        (vertical ? VerticalCurtainLinePrefix : HorizontalCurtainLinePrefix) + Ordinal(ordinal);

    /// <summary>The place role for the same line.</summary>
    public static string CurtainLinePlace(bool vertical, int ordinal) => CurtainLine(vertical, ordinal) + PlaceSuffix;

    /// <summary>The role for one end of a held attachment: the top (<paramref name="top"/>) or the base of wall <paramref name="ordinal"/>.</summary>
    public static string Attachment(bool top, int ordinal) =>
        (top ? AttachmentTopPrefix : AttachmentBasePrefix) + Ordinal(ordinal);

    /// <summary>The role for one of a stair's runs (<paramref name="run"/>) or one of its landings at zero-based <paramref name="ordinal"/>.</summary>
    public static string StairPart(bool run, int ordinal) =>
        (run ? StairRunPrefix : StairLandingPrefix) + Ordinal(ordinal);

    /// <summary>
    /// The value text of a place role: the two coordinates as canonical numbers, separated by a space.
    /// </summary>
    public static string PlaceValue(double alongFeet, double upFeet) =>
        CanonicalNumber.Of(alongFeet) + " " + CanonicalNumber.Of(upFeet);

    /// <summary>
    /// Matching is ordinal and case-sensitive. The insert host must match exactly, the other
    /// relations by prefix, and any other role gives null.
    /// </summary>
    public static NativeRelation? Of(string role)
    {
        ArgumentNullException.ThrowIfNull(role);
        if (role == InsertHost)
            return NativeRelation.HostedInsert;
        if (role.StartsWith(CurtainLinePrefix, StringComparison.Ordinal))
            return NativeRelation.CurtainLayoutPart;
        if (role.StartsWith(StairRunPrefix, StringComparison.Ordinal) ||
            role.StartsWith(StairLandingPrefix, StringComparison.Ordinal))
            return NativeRelation.StairPart;
        return role.StartsWith(AttachmentTopPrefix, StringComparison.Ordinal) ||
            role.StartsWith(AttachmentBasePrefix, StringComparison.Ordinal)
            ? NativeRelation.WallAttachment
            : null;
    }

    /// <summary>
    /// Every relation a role can name.
    /// </summary>
    public static IReadOnlyList<NativeRelation> Read { get; } =
    [
        NativeRelation.HostedInsert,
        NativeRelation.CurtainLayoutPart,
        NativeRelation.WallAttachment,
        NativeRelation.StairPart,
    ];

    /// <summary>
    /// Whether a changed role of this relation holds the element until the person reverts the change.
    /// </summary>
    public static bool HoldsUntilReverted(NativeRelation tie) => tie is
        NativeRelation.CurtainLayoutPart or NativeRelation.StairPart or NativeRelation.WallAttachment;

    /// <summary>
    /// The roles whose relation holds until reverted, by <see cref="HoldsUntilReverted"/>.
    /// </summary>
    /// <param name="roles">Fingerprint roles mapped to stable identities.</param>
    /// <returns>The holding roles, or null when there are none.</returns>
    public static IReadOnlyDictionary<string, string>? HeldUntilRevertedRolesOf(
        IReadOnlyDictionary<string, string> roles)
    {
        ArgumentNullException.ThrowIfNull(roles);
        var held = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (role, value) in roles)
        {
            // HostedInsert roles pass Of but are dropped here, because that relation does not hold
            // until reverted.
            if (Of(role) is { } tie && HoldsUntilReverted(tie))
                held[role] = value;
        }
        // With no holding role the result is null, not an empty map.
        return held.Count > 0 ? held : null;
    }

    /// <summary>
    /// The holding ties whose identity differs between two role-identity maps, sorted by role.
    /// A role missing from either side also differs.
    /// </summary>
    public static IReadOnlyList<ChangedTie> Changed(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> now)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(now);
        // A role on only one side compares a missing value with a present one and so counts as
        // changed. For example, before {"attachment-top:0": "a"} and an empty now give one
        // WallAttachment change. Roles of relations that do not hold never appear.
        return before.Keys.Union(now.Keys, StringComparer.Ordinal)
            .Select(role => (Role: role, Tie: Of(role)))
            .Where(row => row.Tie is { } tie && HoldsUntilReverted(tie) &&
                !string.Equals(
                    before.GetValueOrDefault(row.Role),
                    now.GetValueOrDefault(row.Role),
                    StringComparison.Ordinal))
            .Select(row => new ChangedTie(row.Tie!.Value, row.Role))
            .OrderBy(changed => changed.Role, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A role's part number: the ordinal after its first ':' plus one.
    /// </summary>
    /// <param name="role">A role such as a <c>PersonEditTies.CurtainLine</c> value.</param>
    /// <returns>The number, or null when the role carries no ordinal.</returns>
    public static int? PartNumberOf(string role)
    {
        ArgumentNullException.ThrowIfNull(role);
        // Only the text between the first and second ':' is read. NumberStyles.None refuses signs
        // and spaces, and numbers too large for int fail to parse, so both give null.
        // "stair-run:4" gives 5, "curtain-line-v:0:place" gives 1 and "insert-host" gives null.
        var parts = role.Split(':');
        return parts.Length >= 2 &&
            int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var index) &&
            0 <= index
                ? index + 1
                : null;
    }

    /// <summary>Whether the role is the wall's top attachment.</summary>
    public static bool IsTopAttachment(string role) =>
        role.StartsWith(AttachmentTopPrefix, StringComparison.Ordinal);

    /// <summary>Whether the role is a vertical grid line's.</summary>
    public static bool IsVerticalCurtainLine(string role) =>
        role.StartsWith(VerticalCurtainLinePrefix, StringComparison.Ordinal);

    /// <summary>The ordinal as invariant text.</summary>
    private static string Ordinal(int ordinal) => ordinal.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Element phases and the project's phase order: judging them against the design, the writes
/// that carry them and the read-back that returns them.
/// </summary>
public static class PhasePlan
{
    /// <summary>The design's name for an element's two phase names.</summary>
    public const string Field = "phases";

    /// <summary>The design's name for the project's phase order.</summary>
    public const string ListField = "project_phases";

    /// <summary>The wire change that makes a document's phase order the design's own.</summary>
    public static ChangedField PhaseListField(
        string rootKey,
        IReadOnlyList<string> documentPhases,
        long elementId) =>
        new(rootKey, ListField, documentPhases.ToArray(), elementId);

    /// <summary>
    /// The phase-list change to post for this root: the document's phase order when the document
    /// has phases and either another root's list request is still in flight or the design's list
    /// differs; otherwise nothing.
    /// </summary>
    /// <param name="rootKey">The document's project root.</param>
    /// <param name="design">The design's own phase list, or null when the design names none.</param>
    /// <param name="documentPhases">The live document's phases, earliest created first.</param>
    /// <param name="elementId">The document's project information element.</param>
    /// <param name="listInFlight">Whether the document still carries another root's list request.</param>
    public static IReadOnlyList<ChangedField> PhaseListFieldsToPost(
        string rootKey,
        IReadOnlyList<string>? design,
        IReadOnlyList<string> documentPhases,
        long elementId,
        bool listInFlight) =>
        documentPhases.Count != 0 && (listInFlight || !ListMatches(design, documentPhases))
            ? [PhaseListField(rootKey, documentPhases, elementId)]
            : [];

    /// <summary>Whether a stated order is the document's (or the document has no phases).</summary>
    public static bool ListMatches(IReadOnlyList<string>? design, IReadOnlyList<string> documentPhases) =>
        documentPhases.Count == 0 || (design is not null && design.SequenceEqual(
            documentPhases, StringComparer.Ordinal));

    /// <summary>
    /// One document's phase list as identity text: <c>json:</c> followed by the list as JSON.
    /// </summary>
    public static string PhaseListText(IReadOnlyList<string> documentPhases) =>
        "json:" + System.Text.Json.JsonSerializer.Serialize(documentPhases);

    /// <summary>
    /// The exported element ids grouped by their read-back phase pair, one group per distinct
    /// pair. A pair that reads back as unstated groups nothing.
    /// </summary>
    public static IReadOnlyDictionary<PhaseNames, IReadOnlyList<string>> CarrierGroups(
        IEnumerable<(string ExportedId, PhaseNames Elements)> exported,
        IReadOnlyList<string> documentPhases)
    {
        ArgumentNullException.ThrowIfNull(exported);
        var groups = new Dictionary<PhaseNames, List<string>>();
        foreach (var (exportedId, phases) in exported)
        {
            // A pair created in the latest phase and never demolished reads back as unstated and
            // joins no group. With phases [Existing, New], (New, none) is skipped while (Existing,
            // none) gets a group.
            var elements = ReadBack(phases, documentPhases);
            if (elements.IsUnstated) continue;
            // Ids keep their input order within a group, and groups are keyed by PhaseNames
            // equality.
            if (!groups.TryGetValue(elements, out var ids)) groups[elements] = ids = [];
            ids.Add(exportedId);
        }

        return groups.ToDictionary(pair => pair.Key, pair => pair.Value as IReadOnlyList<string>);
    }

    /// <summary>
    /// The pair the write path and every verdict take: the design's created phase or, when the
    /// design states none, the document's latest phase; the demolished phase as the design states it.
    /// </summary>
    public static PhaseNames Resolve(PhaseNames design, IReadOnlyList<string> documentPhases)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(documentPhases);
        // An empty phase list leaves an unstated created phase null. With phases [Existing, New],
        // design (none, none) resolves to (New, none), which ReadBack turns back into unstated, so
        // the two round-trip.
        var latest = documentPhases.Count > 0 ? documentPhases[^1] : null;
        return new(design.Created ?? latest, design.Demolished);
    }

    /// <summary>
    /// The live pair as read back into the design: created in the document's latest phase and
    /// never demolished reads as unstated, so a document-assigned name never becomes design
    /// truth; any other pair stays as it is.
    /// </summary>
    public static PhaseNames ReadBack(PhaseNames live, IReadOnlyList<string> documentPhases)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(documentPhases);
        return documentPhases.Count > 0 && live.Created == documentPhases[^1] &&
            live.Demolished is null
            ? PhaseNames.Unstated
            : live;
    }

    /// <summary>
    /// The verdict on a phase pair: refused when the design names a phase the document lacks or
    /// demolishes before it creates; otherwise the resolved design pair against the live pair,
    /// same or differs.
    /// </summary>
    public static PhaseVerdict Judge(PhaseSync sync)
    {
        ArgumentNullException.ThrowIfNull(sync);
        // Only the design's own names are checked here. The latest phase that Resolve fills in
        // always exists in the document.
        if (MissingPhase(sync.Design, sync.DocumentPhases) is not null) return PhaseVerdict.Refused;
        var design = Resolve(sync.Design, sync.DocumentPhases);
        // Both names exist by now, so the index comparison never sees -1.
        if (!InOrder(design, sync.DocumentPhases)) return PhaseVerdict.Refused;
        // The resolved design is compared with the live pair as read, not with its read-back.
        return design != sync.Live
            ? PhaseVerdict.Differs
            : PhaseVerdict.Same;
    }

    /// <summary>Whether the live pair moved away from the last synced pair, or no pair was synced yet.</summary>
    public static bool RevitMoved(PhaseSync sync)
    {
        ArgumentNullException.ThrowIfNull(sync);
        // Before any sync, every pair counts as moved, so the forward write is held.
        return sync.Synced is null || sync.Synced != sync.Live;
    }

    /// <summary>How the write path treats a forward phase verdict.</summary>
    /// <remarks>An element Lanlafen AI does not own is never written; a pair that moved in Revit is
    /// held for the person; an element Revit does not let change is refused.</remarks>
    public static PhaseWriteBlock ForwardBlock(PhaseSync sync, bool owned, bool modifiable)
    {
        ArgumentNullException.ThrowIfNull(sync);
        // Ownership is checked first, so an unowned element reports NotOwned even when its pair
        // moved. A moved pair is held before modifiability is asked.
        if (!owned) return PhaseWriteBlock.NotOwned;
        return RevitMoved(sync)
            ? PhaseWriteBlock.HeldForPerson
            : modifiable
            ? PhaseWriteBlock.None
            : PhaseWriteBlock.RevitRefuses;
    }

    /// <summary>
    /// The finding for a pair the design asks for but Revit cannot take: a refused verdict, or a
    /// differing one whose write is blocked for a stated reason. A pair held for the person stays quiet.
    /// </summary>
    /// <returns><c>null</c> when nothing is infeasible — no finding.</returns>
    public static InapplicableIntent? IntentFor(
        string sourceName,
        PhaseSync sync,
        PhaseWriteBlock block)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceName);
        var verdict = Judge(sync);
        // BlockReason gives no text for HeldForPerson, so a differing verdict held for the person
        // raises no finding.
        if (verdict == PhaseVerdict.Same ||
            (verdict == PhaseVerdict.Differs && block == PhaseWriteBlock.None))
            return null;
        // RefusalReason always returns text, so a refused verdict always raises a finding.
        var reason = verdict == PhaseVerdict.Refused
            ? RefusalReason(sync.Design, sync.DocumentPhases)
            : BlockReason(block);
        return reason is null
            ? null
            : new(sourceName, Field, Describe(sync.Design), Describe(sync.Live), reason,
                "high");
    }

    /// <summary>
    /// The wire changes that carry a pair moved in Revit back into the design: the read-back
    /// created and demolished phases, each the wire null when unstated.
    /// </summary>
    /// <remarks>Empty when the design names a missing phase, when the verdict is same, or when
    /// the pair did not move in Revit.</remarks>
    public static IReadOnlyList<ChangedField> ReverseFields(string key, PhaseSync sync)
    {
        ArgumentNullException.ThrowIfNull(sync);
        // Nothing is written back while the design names a phase the document lacks, when the pair
        // matches, or when Revit left the pair where it was last synced.
        if (MissingPhase(sync.Design, sync.DocumentPhases) is not null ||
            Judge(sync) == PhaseVerdict.Same || !RevitMoved(sync)) return [];
        // The read-back pair is written, not the live one, so a pair created in the latest phase
        // and never demolished writes the wire null for both fields. Both changes carry element id
        // 0.
        var live = ReadBack(sync.Live, sync.DocumentPhases);
        return
        [
            new(key, "phase_created", live.Created is { } created ? ReverseTranslator.ToWireValue(created) : ReverseTranslator.WireNull, 0),
            new(key, "phase_demolished", live.Demolished is { } demolished ? ReverseTranslator.ToWireValue(demolished) : ReverseTranslator.WireNull, 0),
        ];
    }

    /// <summary>
    /// Revit refuses demolishing before creating, so the demolition is written first when the
    /// target's created phase comes later than the live demolished phase.
    /// </summary>
    public static bool DemolishedFirst(PhaseNames live, PhaseNames target, IReadOnlyList<string> documentPhases)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(target);
        // With phases [Existing, Stage2, New], live (Existing, Stage2) and target (New, none), New
        // at index 2 comes after Stage2 at index 1, so the demolition goes first. Writing New
        // while Stage2 stands would demolish before creating. A name not in the list has index -1
        // and is never later.
        return live.Demolished is not null && target.Created is not null &&
            IndexOf(documentPhases, target.Created) > IndexOf(documentPhases, live.Demolished);
    }

    /// <summary>Demolishing no earlier than creating — Revit's one rule and the only rule the document adds.</summary>
    private static bool InOrder(PhaseNames pair, IReadOnlyList<string> documentPhases) =>
        pair.Created is null || pair.Demolished is null ||
        IndexOf(documentPhases, pair.Created) <= IndexOf(documentPhases, pair.Demolished);

    private static string? RefusalReason(PhaseNames design, IReadOnlyList<string> documentPhases)
    {
        // This is called only for refused verdicts, so with no missing phase the refusal must come
        // from the order rule. MissingPhase tests created before demolished, so when both are
        // missing the created one is named.
        var missing = MissingPhase(design, documentPhases);
        if (missing is null)
            return "The design demolishes the element in a phase before the one it is created in, " +
                "which Revit refuses. Set phase_demolished to the phase it is created in or a later " +
                "one, or clear it";
        return $"The design names phase '{missing}', which this Revit project does not have. " +
            $"Revit cannot create a phase for Lanlafen AI, so the element keeps its phases. " +
            $"Add phase '{missing}' in Revit (Manage > Phases), or name one " +
            "of this project's phases";
    }

    /// <summary>The reason a write block gives, or null when it gives none.</summary>
    private static string? BlockReason(PhaseWriteBlock block) => block switch
    {
        PhaseWriteBlock.NotOwned =>
            "The design changes the phases of an element Lanlafen AI did not create, so Revit " +
            "keeps the person's phases. Set its Phase Created and Phase Demolished in Revit; " +
            "the change reads back into the design",
        PhaseWriteBlock.RevitRefuses =>
            "Revit does not let this element's phases change, so it keeps its phases. " +
            "Check the element's Phase Created and Phase Demolished in Revit",
        _ => null,
    };

    /// <summary>A phase pair as text.</summary>
    private static string Describe(PhaseNames phases) =>
        "created " + (phases.Created ?? "(not stated)") + ", demolished " + (phases.Demolished ?? "(not stated)");

    /// <summary>The design's phase name when this Revit project lacks it, else null.</summary>
    private static string? MissingPhase(PhaseNames design, IReadOnlyList<string> documentPhases) =>
        new[] { design.Created, design.Demolished }
            .FirstOrDefault(name => name is not null && !documentPhases.Contains(name));

    private static int IndexOf(IReadOnlyList<string> phases, string name)
    {
        // Names match ordinally, the first of repeated names wins, and an absent name gives -1.
        for (var index = 0; index < phases.Count; index++)
            if (phases[index] == name) return index;
        return -1;
    }

    /// <summary>The design field names that carry phase truth: an element's created and demolished phases and the project's phase order.</summary>
    public static IReadOnlySet<string> ReverseFieldNames { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "phase_created",
            "phase_demolished",
            PhasePlan.ListField,
        };
}
