/*
 * Describes one floor to be created as an immutable value: a boundary polygon in metres, its
 * level, thickness, base offset, structural role, material layers, stated core, type name, and an
 * optional fire rating and covering frame. Most values come through the constructor, but the
 * covering frame can only be set with an initializer. Equality compares the boundary and layer
 * lists point by point. OnLevel and TranslatedBy return moved copies and must carry the covering
 * frame across themselves.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

public readonly record struct MaterialLayerSpec(
    RevitName MaterialName,
    double ThicknessMeters,
    string Function,
    MaterialAppearance? Appearance = null);

public sealed record CreateFloorCommand : ILayeredHostCommand, IFireRatedInstanceCommand
{
    private readonly string? _sourceName;
    private readonly double? _fireRatingHours;
    private readonly IReadOnlyList<PointXY> _boundaryMeters;

    // Present only when a covered room stated a covering extent; set through
    // the initializer rather than the constructor.
    private readonly FlooringCoveringFrame? _coveringFrame;
    private readonly double _levelElevationMeters;
    private readonly LevelRef _levelName;
    private readonly double _thicknessMeters;
    private readonly double _baseOffsetMeters;
    private readonly string _structuralRole;
    private readonly IReadOnlyList<MaterialLayerSpec> _layers;
    private readonly StatedShellCounts _statedCore;

    private readonly RevitName _typeName;

    // A floor's type is always stated.
    public TypeAuthority Authority => TypeAuthority.Stated;

    /// <summary>
    /// Optional arguments fall back to an empty structural role, no layers, a zero base offset,
    /// default level, core and type values, and no fire rating.
    /// </summary>
    public CreateFloorCommand(
        string sourceName,
        IReadOnlyList<PointXY> boundaryMeters,
        double levelElevationMeters,
        double thicknessMeters,
        string structuralRole = "",
        IReadOnlyList<MaterialLayerSpec>? layers = null,
        LevelRef levelName = default,
        double baseOffsetMeters = 0,
        StatedShellCounts statedCore = default,
        RevitName typeName = default,
        double? fireRatingHours = null)
    {
        _sourceName = sourceName;
        _boundaryMeters = boundaryMeters;
        _levelElevationMeters = levelElevationMeters;
        _thicknessMeters = thicknessMeters;
        _structuralRole = structuralRole;
        // A null layer list becomes an empty array, so Layers.SequenceEqual and Layers.Count in
        // equality and hashing never meet null.
        _layers = layers ?? Array.Empty<MaterialLayerSpec>();
        _levelName = levelName;
        _baseOffsetMeters = baseOffsetMeters;
        _statedCore = statedCore;
        _typeName = typeName;
        // The fire rating is set through its init accessor, so the constructor and an object
        // initializer fill the same field.
        FireRatingHours = fireRatingHours;
    }

    public string? SourceName => _sourceName;

    // Null unless a rating was stated explicitly.
    public double? FireRatingHours
    {
        get => _fireRatingHours;
        init => _fireRatingHours = value;
    }

    public IReadOnlyList<PointXY> BoundaryMeters => _boundaryMeters;

    /// <summary>
    /// When no covering frame is set, serialized output leaves the property out instead of writing
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlooringCoveringFrame? CoveringFrame
    {
        get => _coveringFrame;
        init => _coveringFrame = value;
    }

    public double LevelElevationMeters => _levelElevationMeters;
    public LevelRef LevelName => _levelName;
    public double ThicknessMeters => _thicknessMeters;
    public double BaseOffsetMeters => _baseOffsetMeters;

    public string StructuralRole => _structuralRole;

    public IReadOnlyList<MaterialLayerSpec> Layers => _layers;

    public StatedShellCounts StatedCore => _statedCore;
    public RevitName TypeName => _typeName;
    public string Kind => "floor";

    // Boundary and layers are compared element by element rather than by
    // list reference.
    public bool Equals(CreateFloorCommand? other) =>
        other is not null
        && SourceName == other.SourceName
        && Nullable.Equals(FireRatingHours, other.FireRatingHours)
        // CoveringFrame takes part in equality and the hash: adding or
        // withdrawing a covering frame must not compare as unchanged.
        && Nullable.Equals(CoveringFrame, other.CoveringFrame)
        && LevelElevationMeters.Equals(other.LevelElevationMeters)
        && LevelName.Equals(other.LevelName)
        && ThicknessMeters.Equals(other.ThicknessMeters)
        && BaseOffsetMeters.Equals(other.BaseOffsetMeters)
        && StructuralRole == other.StructuralRole
        && StatedCore.Equals(other.StatedCore)
        && TypeName.Equals(other.TypeName)
        && BoundaryMeters.SequenceEqual(other.BoundaryMeters)
        && Layers.SequenceEqual(other.Layers);

    /// <summary>
    /// Only the list counts go into the hash, which keeps it consistent with the element-by-element
    /// equality: equal lists always have equal counts. Two floors whose boundaries differ only in
    /// one vertex share a hash but still compare unequal. The values are combined in two steps
    /// because HashCode.Combine accepts at most eight arguments.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        SourceName, LevelElevationMeters, LevelName, ThicknessMeters,
        BaseOffsetMeters, StructuralRole, TypeName,
        HashCode.Combine(BoundaryMeters.Count, Layers.Count, FireRatingHours, CoveringFrame));

    /// First boundary point, or null when the floor has no boundary.
    public PointXY? PrimaryAnchor => _boundaryMeters.Count > 0 ? _boundaryMeters[0] : null;

    /// <summary>
    /// Only the level name and elevation change. The covering frame must be copied in the
    /// initializer because the constructor has no parameter for it, and leaving that out would drop
    /// the frame.
    /// </summary>
    public CreateFloorCommand OnLevel(LevelRef levelName, double levelElevationMeters) =>
        new(SourceName, BoundaryMeters, levelElevationMeters, ThicknessMeters, StructuralRole, Layers,
            levelName, BaseOffsetMeters, StatedCore, TypeName, FireRatingHours)
        {
            CoveringFrame = CoveringFrame,
        };

    /// <summary>
    /// The boundary and the covering frame are shifted by the same dx and dy, while the level,
    /// elevation and other values stay the same. A null frame stays null.
    /// </summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        new CreateFloorCommand(
            SourceName,
            RigidTranslationGeometry.Shift(BoundaryMeters, dxMeters, dyMeters),
            LevelElevationMeters, ThicknessMeters, StructuralRole, Layers,
            LevelName, BaseOffsetMeters, StatedCore, TypeName, FireRatingHours)
        {
            CoveringFrame = CoveringFrame?.TranslatedBy(dxMeters, dyMeters),
        };
}
