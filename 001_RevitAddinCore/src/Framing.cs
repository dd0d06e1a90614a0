using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Finds the beam ends that meet another beam — at that beam's end, or anywhere along a
/// straight beam — so those ends are held as authored.
/// </summary>
public static class FramingEndJoins
{
    /// <summary>
    /// This is one millimetre, measured as a 3D distance, so ends that coincide in plan but differ
    /// in height do not meet.
    /// </summary>
    public const double MeetingToleranceMeters = 0.001;

    /// <summary>
    /// Cells only narrow the candidates. The exact distance tests decide, so the cell size affects
    /// speed, not results.
    /// </summary>
    private const double CellMeters = 1.0;

    /// <summary>
    /// The ends a command must hold: both ends for a first element whose section is given
    /// with no family or type named, otherwise the beam's own held ends.
    /// </summary>
    public static FramingEnds RequiredEnds(IElementCommand command, bool hasPreviousElement)
    {
        bool sectionOnly = command switch
        {
            CreateBeamCommand beam => beam.ISection is not null && beam.Family.IsEmpty && beam.TypeName.IsEmpty,
            CreateMemberCommand member => member.RequiresRectangularSection && member.Family.IsEmpty && member.TypeName.IsEmpty,
            _ => false,
        };

        // Only the first element, given by section alone, holds both ends. Later section-only
        // elements fall through.
        if (!hasPreviousElement && sectionOnly)
            return FramingEnds.Start | FramingEnds.End;

        // Members never hold ends here. Beams keep whatever HeldEnds they already carry.
        return command is CreateBeamCommand held ? held.HeldEnds : FramingEnds.None;
    }

    /// <summary>Marks every beam end that meets another beam as held; other commands pass through unchanged.</summary>
    public static List<IElementCommand> HoldBeamMeetings(List<IElementCommand> commands)
    {
        ArgumentNullException.ThrowIfNull(commands);

        CreateBeamCommand[] beams = commands.OfType<CreateBeamCommand>().ToArray();
        // With fewer than two beams nothing can meet, and the caller gets the same list instance
        // back.
        if (beams.Length < 2)
            return commands;

        Dictionary<(long X, long Y), List<int>> cells = Index(beams);
        // Records compare by value, so two identical beam commands would share one entry.
        // Reference equality keeps each command's ends separate.
        var held = new Dictionary<CreateBeamCommand, FramingEnds>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < beams.Length; i++)
        {
            FramingEnds ends = FramingEnds.None;
            if (Meets(i, Start(beams[i]), beams, cells))
                ends |= FramingEnds.Start;
            if (Meets(i, End(beams[i]), beams, cells))
                ends |= FramingEnds.End;

            if (ends != FramingEnds.None)
                held[beams[i]] = ends;
        }

        // When no ends meet, the original list instance is returned unchanged.
        if (held.Count == 0)
            return commands;

        // Order is kept. A found beam's HeldEnds are replaced by the new set, not combined with
        // what it had.
        return commands
            .Select(command => command is CreateBeamCommand beam && held.TryGetValue(beam, out FramingEnds ends)
                ? beam with { HeldEnds = ends }
                : command)
            .ToList();
    }

    /// <summary>
    /// The level elevation is added so beams on different levels compare at absolute height.
    /// </summary>
    private static PointXYZ Start(CreateBeamCommand beam) =>
        new PointXYZ(beam.StartXMeters, beam.StartYMeters, beam.LevelElevationMeters + beam.StartZMeters);

    private static PointXYZ End(CreateBeamCommand beam) =>
        new PointXYZ(beam.EndXMeters, beam.EndYMeters, beam.LevelElevationMeters + beam.EndZMeters);

    /// <summary>
    /// Arc and ellipse beams are tested only at their endpoints, since the straight segment between
    /// them is not their path.
    /// </summary>
    private static bool IsStraight(CreateBeamCommand beam) =>
        beam.PointOnArcMeters is null && beam.EllipseMeters is null;

    /// <summary>Buckets each beam into every grid cell its tolerance-widened plan extent touches.</summary>
    private static Dictionary<(long X, long Y), List<int>> Index(CreateBeamCommand[] beams)
    {
        var cells = new Dictionary<(long X, long Y), List<int>>();
        for (int i = 0; i < beams.Length; i++)
        {
            PointXYZ start = Start(beams[i]);
            PointXYZ end = End(beams[i]);
            // Widening by the tolerance lets a point just across a cell line still find the beam.
            // For example, X from 0.9995 to 2.3 gives cells 0 to 2.
            for (long x = Cell(Math.Min(start.X, end.X) - MeetingToleranceMeters);
                 x <= Cell(Math.Max(start.X, end.X) + MeetingToleranceMeters);
                 x++)
            {
                for (long y = Cell(Math.Min(start.Y, end.Y) - MeetingToleranceMeters);
                     y <= Cell(Math.Max(start.Y, end.Y) + MeetingToleranceMeters);
                     y++)
                {
                    if (!cells.TryGetValue((x, y), out List<int>? members))
                        cells[(x, y)] = members = [];
                    members.Add(i);
                }
            }
        }

        return cells;
    }

    /// <summary>
    /// Floor sends negatives to the lower cell (-0.2 goes to -1), where truncation would give 0 and
    /// merge two cells.
    /// </summary>
    private static long Cell(double meters) => (long)Math.Floor(meters / CellMeters);

    private static bool Meets(
        int self,
        PointXYZ point,
        CreateBeamCommand[] beams,
        Dictionary<(long X, long Y), List<int>> cells)
    {
        // Looking up only the point's own cell is enough, because each beam sits in every cell its
        // widened extent touches.
        if (!cells.TryGetValue((Cell(point.X), Cell(point.Y)), out List<int>? candidates))
            return false;

        foreach (int other in candidates)
        {
            // This skips the beam itself, whose own ends would always match.
            if (other == self)
                continue;

            CreateBeamCommand beam = beams[other];
            if (Distance(point, Start(beam)) <= MeetingToleranceMeters
                || Distance(point, End(beam)) <= MeetingToleranceMeters
                || (IsStraight(beam) && DistanceToSegment(point, Start(beam), End(beam)) <= MeetingToleranceMeters))
                return true;
        }

        return false;
    }

    private static double Distance(PointXYZ a, PointXYZ b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    private static double DistanceToSegment(PointXYZ p, PointXYZ a, PointXYZ b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double dz = b.Z - a.Z;
        double lengthSquared = dx * dx + dy * dy + dz * dz;
        // For a zero-length beam t is 0, so the distance is to its start.
        double t = lengthSquared == 0.0
            ? 0.0
            : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy + (p.Z - a.Z) * dz) / lengthSquared, 0.0, 1.0);
        return Distance(p, new PointXYZ(a.X + t * dx, a.Y + t * dy, a.Z + t * dz));
    }
}

/// <summary>
/// A structural framing member's material as the producer recorded it: its name, its
/// structural class, and an optional display appearance.
/// </summary>
public sealed record FramingMaterial(
    string Name,
    StructuralMaterialClass? Class,
    MaterialAppearance? Appearance = null)
{
    /// <summary>The material name to use in Revit: the appearance's resolved name, else <see cref="Name"/>.</summary>
    public string RevitMaterialName() => Appearance?.ResolveName(Name) ?? Name;

    /// <summary>The framing material of a wire material with a name, or <c>null</c> for anything else.</summary>
    public static FramingMaterial? From(Wire.IMaterialOrMaterialLayerSet material) =>
        material is Wire.Material wireMaterial && !string.IsNullOrWhiteSpace(wireMaterial.Name)
            ? new FramingMaterial(wireMaterial.Name.Trim(), ClassOf(wireMaterial.Category), MaterialAppearance.From(wireMaterial))
            : null;

    /// <summary>The structural class a wire material category names, or <c>null</c> when it names none.</summary>
    public static StructuralMaterialClass? ClassOf(string? category) =>
        category?.Trim().ToLowerInvariant() switch
        {
            "wood" or "timber" => StructuralMaterialClass.Wood,
            "steel" => StructuralMaterialClass.Steel,
            "concrete" => StructuralMaterialClass.Concrete,
            _ => null,
        };

    /// <summary>The structural class a Revit structural material type names, or <c>null</c> when it names none.</summary>
    public static StructuralMaterialClass? ClassOfRevitType(string? structuralMaterialType) =>
        structuralMaterialType switch
        {
            "Wood" => StructuralMaterialClass.Wood,
            "Steel" => StructuralMaterialClass.Steel,
            "Concrete" or "PrecastConcrete" => StructuralMaterialClass.Concrete,
            _ => null,
        };
}
