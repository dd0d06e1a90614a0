using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// Validated parameters for exactly one native drawing element.
/// </summary>
public sealed record NativeDrawingSpec(string SourceId, string Purpose, string Kind)
{
    /// <summary>
    /// Gets the stable identity of the owning drawing element.
    /// </summary>
    public string SourceId { get; init; } = SourceId;

    /// <summary>
    /// Gets the semantic purpose of the element.
    /// </summary>
    public string Purpose { get; init; } = Purpose;

    /// <summary>
    /// Gets the validated drawing element kind.
    /// </summary>
    public string Kind { get; init; } = Kind;

    /// <summary>
    /// Gets an optional view, sheet, approved type, or revision set name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets the required level identity for a floor plan.
    /// </summary>
    public string? LevelUniqueId { get; init; }

    /// <summary>
    /// Gets the required view family identity for a floor plan.
    /// </summary>
    public string? ViewTypeUniqueId { get; init; }

    /// <summary>
    /// Gets the optional view template identity for a floor plan.
    /// </summary>
    public string? TemplateUniqueId { get; init; }

    /// <summary>
    /// Gets whether a floor plan template may be responsible for view cleanup.
    /// </summary>
    public bool? ApplyTemplateOnce { get; init; }

    /// <summary>
    /// Gets the required containing plan identity for a crop region.
    /// </summary>
    public string? HostPlanUniqueId { get; init; }

    /// <summary>
    /// Gets the required detail marker identity.
    /// </summary>
    public string? MarkerUniqueId { get; init; }

    /// <summary>
    /// Gets the required marker slot.
    /// </summary>
    public int? MarkerSlot { get; init; }

    /// <summary>
    /// Gets the required view identity.
    /// </summary>
    public string? ViewUniqueId { get; init; }

    /// <summary>
    /// Gets the required sheet identity.
    /// </summary>
    public string? SheetUniqueId { get; init; }

    /// <summary>
    /// Gets the optional title block family type identity.
    /// </summary>
    public string? TitleBlockTypeUniqueId { get; init; }

    /// <summary>
    /// Gets the optional drafting text type identity.
    /// </summary>
    public string? TextTypeUniqueId { get; init; }

    /// <summary>
    /// Gets the optional tag type identity.
    /// </summary>
    public string? TagTypeUniqueId { get; init; }

    /// <summary>
    /// Gets the required tag target identity.
    /// </summary>
    public string? TargetUniqueId { get; init; }

    /// <summary>
    /// Gets whether a tag leader is requested.
    /// </summary>
    public bool? Leader { get; init; }

    /// <summary>
    /// Gets the optional dimension type identity.
    /// </summary>
    public string? DimensionTypeUniqueId { get; init; }

    /// <summary>
    /// Gets the reference identities in order.
    /// </summary>
    public IReadOnlyList<string>? ReferenceUniqueIds { get; init; }

    /// <summary>
    /// Gets the second point of a drafting line or detail line.
    /// </summary>
    public DrawingPoint3? LineEnd { get; init; }

    /// <summary>
    /// Gets the exact text content.
    /// </summary>
    public string? Text { get; init; }

    /// <summary>
    /// Gets the sheet number.
    /// </summary>
    public string? SheetNumber { get; init; }

    /// <summary>
    /// Gets the plan view scale denominator.
    /// </summary>
    public int? Scale { get; init; }

    /// <summary>
    /// Gets the origin or reference point.
    /// </summary>
    public DrawingPoint3? Origin { get; init; }

    /// <summary>
    /// Gets the isometric view eye position.
    /// </summary>
    public DrawingPoint3? Eye { get; init; }

    /// <summary>
    /// Gets the isometric view direction.
    /// </summary>
    public DrawingPoint3? Direction { get; init; }

    /// <summary>
    /// Gets the section or elevation crop rectangle.
    /// </summary>
    public DrawingCrop? Crop { get; init; }

    /// <summary>
    /// Gets the section or elevation model extents.
    /// </summary>
    public DrawingBox3? SectionBox { get; init; }

    /// <summary>
    /// Gets the plan view range.
    /// </summary>
    public DrawingViewRange? ViewRange { get; init; }

    /// <summary>
    /// Gets the sheet viewport or schedule sheet position.
    /// </summary>
    public DrawingPoint2? Point { get; init; }
}

/// <summary>
/// Represents a three-dimensional drawing coordinate.
/// </summary>
public sealed record DrawingPoint3(double X, double Y, double Z);

/// <summary>
/// Represents a two-dimensional drawing coordinate.
/// </summary>
public sealed record DrawingPoint2(double X, double Y);
