using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Whole-stair create command. <see cref="SourceName"/> is the whole-stair owner unit:
/// multiple same-<see cref="SourceName"/> commands from one DSL-side run merge into
/// one stair element (flights + landings). Level bounds use official Revit plan-name
/// refs, preferring DSL-owned identity over discovered source identity; elevations stay
/// as owner-boundary evidence because level-name/elevation conflicts block associated
/// upgrades anyway. During DSL forwarding,
/// <see cref="WholeStairFlights"/> and <see cref="WholeStairLandings"/> carry the full
/// normalized owner geometry for brightness evidence while <see cref="Flights"/> and
/// <see cref="Landings"/> remain the owned partition. RAPIS clients executing this command
/// directly must not treat those whole-run fields as additional geometry, or the merged stair
/// can double. Command value semantics ignore these evidence-only whole-run fields on both sides.
/// </summary>
public sealed record CreateStairCommand : IElementCommand, IResolvesOnlyItsOwnLevels
{
    /// <summary>
    /// Null means the whole-stair field was never set; its getter then falls back to the owned
    /// partition.
    /// </summary>
    private readonly IReadOnlyList<StairFlightData>? _wholeStairFlights;
    private readonly IReadOnlyList<StairLandingData>? _wholeStairLandings;
    private readonly IReadOnlyList<CreateRailingCommand>? _wholeStairHostedRails;

    public CreateStairCommand(
        string sourceName,
        double baseLevelElevationMeters,
        double topLevelElevationMeters,
        IReadOnlyList<StairFlightData> flights,
        IReadOnlyList<StairLandingData>? landings = null,
        LevelRef baseLevelName = default,
        LevelRef topLevelName = default)
    {
        SourceName = sourceName;
        BaseLevelElevationMeters = baseLevelElevationMeters;
        TopLevelElevationMeters = topLevelElevationMeters;
        Flights = flights;
        // A null landing list becomes empty, so equality, hashing and Count never meet null.
        Landings = landings ?? Array.Empty<StairLandingData>();
        BaseLevelName = baseLevelName;
        TopLevelName = topLevelName;
    }

    public TypeAuthority Authority => TypeAuthority.Stated;

    public string SourceName { get; }

    public double BaseLevelElevationMeters { get; }

    public double TopLevelElevationMeters { get; }

    public LevelRef BaseLevelName { get; }

    public LevelRef TopLevelName { get; }

    public IReadOnlyList<StairFlightData> Flights { get; }

    public IReadOnlyList<StairLandingData> Landings { get; }

    /// <summary>
    /// Hosted <see cref="CreateRailingCommand"/>s — today <c>CreateStair</c> carries only
    /// compatibility railings when <see cref="RailsDerived"/> is false. <c>WarningHandling</c>
    /// spawns these as <see cref="CreateRailingCommand"/> rows (parent ← stair) and matches
    /// observations via <see cref="ElementBindingIdentity"/> in evidence. When
    /// <see cref="RailsDerived"/> is true, keep compatibility rails as whole-stair evidence only
    /// and forward native stair-rail instructions separately.
    /// </summary>
    public IReadOnlyList<CreateRailingCommand> HostedRails { get; init; } = Array.Empty<CreateRailingCommand>();

    /// <summary>
    /// 2026 native Revit stairs derive visible main-stair rails when railings were not directly
    /// stated. True means derivation was coherent at this level: forwarders must emit native
    /// stair-rail instructions and must not synthesize the legacy <see cref="HostedRails"/>.
    /// </summary>
    public bool RailsDerived { get; init; }

    /// <summary>
    /// Complete owner-unit geometry for warning evidence when an SDK event gives only one bound
    /// member; falls back to <see cref="Flights"/>. Client receivers must not create additional
    /// stair geometry from these rows.
    /// </summary>
    public IReadOnlyList<StairFlightData> WholeStairFlights
    {
        // Until this is set, the whole-stair view equals the owned flights, so a single-piece
        // stair needs no separate evidence.
        get => _wholeStairFlights ?? Flights;
        init => _wholeStairFlights = value;
    }

    /// <summary>Whole-stair landing evidence paired with <see cref="WholeStairFlights"/>.</summary>
    public IReadOnlyList<StairLandingData> WholeStairLandings
    {
        get => _wholeStairLandings ?? Landings;
        init => _wholeStairLandings = value;
    }

    /// <summary>
    /// Redundant whole-stair evidence copied onto each owned-piece command after the stair ruleset
    /// earns it. One piece can observe one child rail while warning brightness needs the enclosing
    /// stair's complete compatibility-rail set. RAPIS clients must not create these, and DSL command
    /// identity intentionally stays in <see cref="HostedRails"/>.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<CreateRailingCommand> WholeStairHostedRails
    {
        // This is not serialized, so a deserialized command always reads this as HostedRails.
        get => _wholeStairHostedRails ?? HostedRails;
        init => _wholeStairHostedRails = value;
    }

    public string Kind => "stair";

    /// <summary>
    /// Whole-stair command identity. Per-flight edit identity is intentionally
    /// omitted from the public RAPIS contract because flight edits mutate the
    /// shared stair, not the child flight objects rebound by that shared edit.
    /// Flight bindings remain available as execution/failed-element evidence.
    /// </summary>
    public bool Equals(CreateStairCommand? other) =>
        HasSameGeometry(other) &&
        Flights.Select(flight => flight.Identity).SequenceEqual(other!.Flights.Select(flight => flight.Identity));

    /// <summary>Whole-stair geometry/boundary comparison without per-flight edit bindings.</summary>
    public bool HasSameGeometry(CreateStairCommand? other) =>
        other is not null && SourceName == other.SourceName &&
        BaseLevelElevationMeters.Equals(other.BaseLevelElevationMeters) &&
        TopLevelElevationMeters.Equals(other.TopLevelElevationMeters) &&
        BaseLevelName.Equals(other.BaseLevelName) &&
        TopLevelName.Equals(other.TopLevelName) &&
        Flights.Select(Stripped).SequenceEqual(other.Flights.Select(Stripped)) &&
        Landings.SequenceEqual(other.Landings) &&
        RailsDerived == other.RailsDerived &&
        (!RailsDerived || HostedRails.SequenceEqual(other.HostedRails));

    /// <summary>
    /// Clears Identity so flights compare on geometry alone; Equals adds the identity sequence
    /// back.
    /// </summary>
    private static StairFlightData Stripped(StairFlightData flight)
    {
        return flight with { Identity = null };
    }

    /// <summary>
    /// Hashes list counts, not contents. Equal commands always have equal counts, so this stays
    /// consistent with Equals. The HostedRails count is included only when RailsDerived, matching
    /// the comparison. Whole-stair evidence fields never take part.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        HashCode.Combine(
            SourceName,
            BaseLevelElevationMeters,
            TopLevelElevationMeters,
            BaseLevelName,
            TopLevelName),
        Flights.Count,
        Landings.Count,
        RailsDerived,
        RailsDerived ? HostedRails.Count : 0);

    /// <summary>
    /// Per-flight bindings keyed by source name, used after the forwarder grouped
    /// shifted flights by source. A duplicate IFC GUID or complete edit-session
    /// <see cref="ElementBindingIdentity.Uid"/> is treated as ambiguous and omitted.
    /// </summary>
    public IReadOnlyDictionary<string, StairFlightIdentity> UniqueFlightIdentities()
    {
        // Flights with no Identity are skipped and never appear in the result.
        var bound = Flights.Select(flight => flight.Identity)
            .OfType<StairFlightIdentity>()
            .ToArray();
        // Any GUID held by two or more bound flights disqualifies every holder. For example, A and
        // B sharing g1 both drop, while C with g2 stays.
        var duplicateGuids = bound
            .GroupBy(identity => identity.Binding.IfcGlobalId)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        // Empty Uids are left out, so flights without an edit-session Uid are not counted as
        // colliding with each other.
        var duplicateUids = bound
            .Where(identity => identity.Uid.Length > 0)
            .GroupBy(identity => identity.Uid)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        // A source name bound more than once drops out entirely rather than keeping one. Survivors
        // must also be absent from both duplicate sets. Keys compare ordinally.
        return bound
            .GroupBy(identity => identity.Binding.SourceName)
            .Where(group => group.Count() == 1)
            .Select(group => group.Single())
            .Where(identity => !duplicateGuids.Contains(identity.Binding.IfcGlobalId) && !duplicateUids.Contains(identity.Uid))
            .ToDictionary(identity => identity.Binding.SourceName, StringComparer.Ordinal);
    }

    // First flight's anchor is the one the CopilotPanel overlay draws.
    public PointXY? PrimaryAnchor => Flights.Count > 0
        ? new PointXY(Flights[0].OriginXMeters, Flights[0].OriginYMeters)
        : null;

    /// <summary>
    /// Every init-only rail and evidence value is copied across, because the constructor alone
    /// would drop them.
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) => new CreateStairCommand(
        SourceName,
        BaseLevelElevationMeters,
        TopLevelElevationMeters,
        Flights.Select(f => f.ShiftedBy(dxMeters, dyMeters)).ToList(),
        Landings.Select(l => l.ShiftedBy(dxMeters, dyMeters)).ToList(),
        BaseLevelName,
        TopLevelName)
    {
        // Evidence lists shift by the same offset as the owned pieces, so both stay aligned. After
        // this they are always set explicitly, even where the source only fell back to Flights,
        // Landings or HostedRails.
        HostedRails = HostedRails.Select(r => (CreateRailingCommand)r.TranslatedBy(dxMeters, dyMeters)).ToList(),
        RailsDerived = RailsDerived,
        WholeStairFlights = WholeStairFlights.Select(f => f.ShiftedBy(dxMeters, dyMeters)).ToList(),
        WholeStairLandings = WholeStairLandings.Select(l => l.ShiftedBy(dxMeters, dyMeters)).ToList(),
        WholeStairHostedRails = WholeStairHostedRails.Select(r => (CreateRailingCommand)r.TranslatedBy(dxMeters, dyMeters)).ToList(),
    };
}
