using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The elevators and building stories a snapshot names, available before adoption.
///
/// The snapshot's ElevatorInstance catalogue is what holds the elevators. This is
/// what lets the forward transform repair a family that is plainly meant but does
/// not resolve, and say what it is repairing it to rather than to nothing.
/// </summary>
public sealed record ElevatorDesignFacts(
    IReadOnlyList<DesignElevator> Elevators,
    IReadOnlyList<DesignStory> Stories)
{
    /// <summary>Nothing, when there is no snapshot to ask.</summary>
    public static ElevatorDesignFacts Empty { get; } = new([], []);

    /// <summary>What a transform needs to know before deciding a kind.</summary>
    public static ElevatorDesignFacts From(ModelSnapshot? snapshot)
    {
        // With no snapshot, callers share the one Empty instance.
        if (snapshot is null)
            return Empty;

        // Only building stories are kept, and the first level under each DSL name wins, so a
        // repeated name yields one story rather than two heights to check against.
        var stories = ForwardTranslator.LevelsToProvision(snapshot)
            .Where(level => level.IsBuildingStory)
            .DistinctBy(level => level.DslName, StringComparer.Ordinal)
            .Select(level => new DesignStory(level.DslName, level.ElevationMeters))
            .ToList();

        // Materialised once, so the record holds a fixed list rather than a lazy query that would
        // walk the snapshot again on every lookup.
        IReadOnlyList<DesignElevator> elevators = [.. ReadElevators(snapshot)];

        return new ElevatorDesignFacts(elevators, stories);
    }

    /// <summary>
    /// The ElevatorInstance catalogue entries a snapshot names.
    /// </summary>
    public static IEnumerable<DesignElevator> ReadElevators(ModelSnapshot? snapshot)
    {
        // This is an iterator, so the null check runs on first enumeration, and a null snapshot
        // yields an empty sequence.
        if (snapshot is null)
            yield break;

        foreach (WireEntity entity in snapshot.Entities)
        {
            // The type match is exact and case-sensitive.
            if (entity.Type != "ElevatorInstance")
                continue;

            // An entity whose data does not read as an ElevatorInstance is skipped rather than
            // failing the whole read.
            if (ForwardTranslator.ReadEntityData(entity).Data is not ElevatorInstance elevator)
                continue;

            DesignElevator? named = Read(elevator);
            if (named is not null)
                yield return named;
        }
    }

    /// <summary>Is there a catalogue entry for this family at all?</summary>
    public bool NamesFamily(string family) => Elevators.Any(elevator => elevator.Family == family);

    /// <summary>
    /// The catalogue entry for a family. Given the type name Revit reported, that
    /// entry rather than whichever comes first; otherwise any entry of the family.
    /// </summary>
    public DesignElevator? SameFamily(string family, string typeName)
        => Elevators.FirstOrDefault(elevator => elevator.Family == family && elevator.RevitTypeName == typeName)
            ?? Elevators.FirstOrDefault(elevator => elevator.Family == family);

    private static DesignElevator? Read(ElevatorInstance elevator)
    {
        var family = elevator.FamilyType.Family;
        // An entry with no family is dropped, so an empty family never matches in NamesFamily or
        // SameFamily.
        if (string.IsNullOrEmpty(family))
            return null;

        // The catalogue holds the design's own spelling; Family and
        // RevitTypeName carry Revit's.
        return new DesignElevator(
            Family: RevitName.FromDsl(family).Value,
            RevitTypeName: RevitName.FromDsl(elevator.FamilyType.TypeName).Value,
            // The design's own spelling, for the forward transform to compare against.
            DslFamily: family,
            DslTypeName: elevator.FamilyType.TypeName,
            TypeName: elevator.FamilyType.Name,
            TopLevel: elevator.TopLevel.Name,
            TopLevelElevationMeters: elevator.TopLevel.Elevation.Value,
            CabWidthMeters: elevator.CabWidth?.Value,
            CabDepthMeters: elevator.CabDepth?.Value,
            CapacityKg: elevator.CapacityKg,
            ElevatorKind: elevator.ElevatorKind is { } kind
                ? ForwardTranslator.WireName(kind)
                : null);
    }
}

/// <param name="RevitTypeName">The catalogue entry's type name in Revit's spelling.</param>
/// <param name="TypeName">The catalogue entry's own type name.</param>
/// <param name="ElevatorKind">Null when the catalogue entry leaves it out, so the
/// transform says nothing rather than inventing a kind.</param>
public sealed record DesignElevator(
    string Family,
    string RevitTypeName,
    string DslFamily,
    string DslTypeName,
    string TypeName,
    string TopLevel,
    double TopLevelElevationMeters,
    double? CabWidthMeters = null,
    double? CabDepthMeters = null,
    long? CapacityKg = null,
    string? ElevatorKind = null);

/// <summary>A Level the design places, with its DSL name and height. Just
/// enough for the forward transform to check an elevator's top stop against.</summary>
public readonly record struct DesignStory(string Name, double ElevationMeters);
