/*
 * Represents one room-placement request as an immutable value: a boundary polygon in metres, level
 * reference and elevation, identity text and finish strings, reported as kind "room" with stated
 * authority. Equality is hand-written so the boundary is compared by its points rather than by
 * reference, and translation yields a new command with only the boundary moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// A room placed on a level from its boundary polygon, with its identity and finish parameters.
/// </summary>
public sealed record CreateRoomCommand : IElementCommand
{
    public TypeAuthority Authority => TypeAuthority.Stated;

    public CreateRoomCommand(
        string sourceName,
        IReadOnlyList<PointXY> boundaryMeters,
        double levelElevationMeters,
        string name,
        string number,
        string department,
        double heightMeters,
        string floorFinish = "",
        string ceilingFinish = "",
        string wallFinish = "",
        string baseFinish = "",
        string occupancy = "",
        string dwellingUnitAccessibility = "",
        LevelRef levelName = default)
    {
        SourceName = sourceName;
        BoundaryMeters = boundaryMeters;
        LevelElevationMeters = levelElevationMeters;
        Name = name;
        Number = number;
        Department = department;
        HeightMeters = heightMeters;
        FloorFinish = floorFinish;
        CeilingFinish = ceilingFinish;
        WallFinish = wallFinish;
        BaseFinish = baseFinish;
        Occupancy = occupancy;
        DwellingUnitAccessibility = dwellingUnitAccessibility;
        LevelName = levelName;
    }

    public string SourceName { get; }

    public IReadOnlyList<PointXY> BoundaryMeters { get; }

    public double LevelElevationMeters { get; }

    public LevelRef LevelName { get; }

    public string Name { get; }

    /// <summary>
    /// Number is the only init-settable property, so a `with` expression can renumber a room while
    /// every other value stays as constructed.
    /// </summary>
    public string Number { get; init; }

    public string Department { get; }

    public string Occupancy { get; }

    public string DwellingUnitAccessibility { get; }

    public double HeightMeters { get; }

    public string FloorFinish { get; }

    public string CeilingFinish { get; }

    public string WallFinish { get; }

    public string BaseFinish { get; }

    /// <inheritdoc />
    public string Kind => "room";


    public bool Equals(CreateRoomCommand? other)
    {
        // Scalar fields are checked first, so the point-by-point boundary comparison runs only
        // once everything else already matches.
        if (other is null
            || SourceName != other.SourceName
            || !LevelElevationMeters.Equals(other.LevelElevationMeters)
            || !LevelName.Equals(other.LevelName)
            || Name != other.Name
            || Number != other.Number
            || Department != other.Department
            || Occupancy != other.Occupancy
            || DwellingUnitAccessibility != other.DwellingUnitAccessibility
            || !HeightMeters.Equals(other.HeightMeters)
            || FloorFinish != other.FloorFinish
            || CeilingFinish != other.CeilingFinish
            || WallFinish != other.WallFinish
            || BaseFinish != other.BaseFinish)
        {
            return false;
        }

        // Two null boundaries are equal, and a null boundary never equals a non-null one.
        // Otherwise points are compared in order, so the same polygon started at another vertex
        // counts as different.
        return (BoundaryMeters is null && other.BoundaryMeters is null)
            || (BoundaryMeters is not null
                && other.BoundaryMeters is not null
                && BoundaryMeters.SequenceEqual(other.BoundaryMeters));
    }

    public override int GetHashCode()
    {
        // A single HashCode.Combine call accepts at most eight values, hence the nesting. The
        // boundary adds only its point count, or zero when null. Equal boundaries always share a
        // count, so the hash stays consistent with Equals, while same-sized polygons simply
        // collide.
        return HashCode.Combine(
            HashCode.Combine(SourceName, LevelElevationMeters, LevelName, Name, Number, Department, HeightMeters),
            HashCode.Combine(
                FloorFinish,
                CeilingFinish,
                WallFinish,
                BaseFinish,
                Occupancy,
                DwellingUnitAccessibility,
                BoundaryMeters?.Count ?? 0));
    }


    /// <summary>
    /// Null when the boundary is null or empty; otherwise the first vertex, e.g. a boundary
    /// starting at (4, 2) anchors at (4, 2).
    /// </summary>
    public PointXY? PrimaryAnchor =>
        BoundaryMeters is { Count: > 0 } boundary ? boundary[0] : null;


    /// <summary>
    /// Only the plan boundary moves; elevation, level, identity and finishes pass through
    /// unchanged. A null boundary stays null instead of being handed to the shift helper.
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        new CreateRoomCommand(
            SourceName,
            BoundaryMeters is null ? null! : RigidTranslationGeometry.Shift(BoundaryMeters, dxMeters, dyMeters),
            LevelElevationMeters, Name, Number, Department, HeightMeters,
            FloorFinish, CeilingFinish, WallFinish, BaseFinish,
            Occupancy, DwellingUnitAccessibility, LevelName);
}
