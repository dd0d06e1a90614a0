namespace RevitAddin.Core;

/// <summary>
/// Stated ceiling create, DSL <c>ceiling</c>. A non-empty layered assembly describes the type; an empty assembly uses the named type when supplied and otherwise the source default.
/// One canonical <c>TypeName</c> is compared and echoed. The stated core is carried as <see cref="RevitAddin.Core.StatedShellCounts"/>.
/// </summary>
public sealed record CreateCeilingCommand : ILayeredHostCommand, IElementCommand, IFireRatedInstanceCommand
{
    /// <summary>
    /// Every ceiling is a stated create, so this is fixed and is not a constructor argument.
    /// </summary>
    public TypeAuthority Authority => TypeAuthority.Stated;

    public CreateCeilingCommand(
        string sourceName,
        IReadOnlyList<PointXY> boundaryMeters,
        double levelElevationMeters,
        double thicknessMeters = 0d,
        double heightOffsetMeters = 0d,
        IReadOnlyList<MaterialLayerSpec>? layers = null,
        LevelRef levelName = default,
        StatedShellCounts statedCore = default,
        RevitName typeName = default,
        double? fireRatingHours = null)
    {
        SourceName = sourceName;
        BoundaryMeters = boundaryMeters;
        LevelElevationMeters = levelElevationMeters;
        ThicknessMeters = thicknessMeters;
        HeightOffsetMeters = heightOffsetMeters;
        // A null layer list becomes an empty one so that Layers is never null. Equality and
        // hashing read Layers.Count without a null check.
        Layers = layers ?? Array.Empty<MaterialLayerSpec>();
        LevelName = levelName;
        StatedCore = statedCore;
        TypeName = typeName;
        FireRatingHours = fireRatingHours;
    }

    /// <summary>Diagnostic instance label only; never a type name.</summary>
    public string SourceName { get; }

    /// <summary>
    /// Null means no rating was given. Equality treats two nulls as equal.
    /// </summary>
    public double? FireRatingHours { get; }

    /// <summary>Closed polygon boundary, vertex order preserved as authored.</summary>
    public IReadOnlyList<PointXY> BoundaryMeters { get; }

    /// <summary>Elevation of the reference level in meters.</summary>
    public double LevelElevationMeters { get; }

    public LevelRef LevelName { get; }

    /// <summary>Empty assembly thickness; ignored for layered ceilings.</summary>
    public double ThicknessMeters { get; }

    /// <summary>Ceiling height offset from level, can be 0 or negative for below-level ceilings.</summary>
    public double HeightOffsetMeters { get; }

    public IReadOnlyList<MaterialLayerSpec> Layers { get; }

    public StatedShellCounts StatedCore { get; }

    public RevitName TypeName { get; }

    public string Kind => "ceiling";

    /// <summary>
    /// The boundary is compared vertex by vertex in authored order. The same outline starting at a
    /// different vertex is not equal. The type-defining fields are judged only through
    /// LayeredHostType.Same.
    /// </summary>
    public bool Equals(CreateCeilingCommand? other) =>
        other is not null
        && SourceName == other.SourceName
        && Nullable.Equals(FireRatingHours, other.FireRatingHours)
        && LevelElevationMeters.Equals(other.LevelElevationMeters)
        && LevelName.Equals(other.LevelName)
        && HeightOffsetMeters.Equals(other.HeightOffsetMeters)
        && BoundaryMeters.SequenceEqual(other.BoundaryMeters)
        && LayeredHostType.Same(this, other);
    /// <summary>
    /// Hashing uses only the counts of the boundary and layer lists, so equal contents always give
    /// equal hashes. HashCode.Combine takes at most eight values, so the last two are nested.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SourceName, LevelElevationMeters, LevelName, ThicknessMeters, HeightOffsetMeters, TypeName, BoundaryMeters.Count, HashCode.Combine(Layers.Count, FireRatingHours));

    /// <summary>
    /// The anchor is the first authored vertex, and null for an empty boundary.
    /// </summary>
    public PointXY? PrimaryAnchor => BoundaryMeters.Count > 0 ? BoundaryMeters[0] : null;

    /// <summary>Rigid translation in plan. Every boundary vertex maps through <see cref="RigidTranslationGeometry.Shift"/>;
    /// <see cref="LevelElevationMeters"/> is a scalar, not a coordinate, and is unchanged.</summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        new CreateCeilingCommand(SourceName, RigidTranslationGeometry.Shift(BoundaryMeters, dxMeters, dyMeters), LevelElevationMeters, ThicknessMeters, HeightOffsetMeters, Layers, LevelName, StatedCore, TypeName, FireRatingHours);
}
