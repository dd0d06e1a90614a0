using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>A Revit file's recovered survey frame — sufficient to transform
/// Revit-internal feet coordinates into project-CRS metres and back.
/// The ProjectedBasePoint's E/N/Elev in project-CRS metres, plus its
/// rotation against true North. Emitted once at the model header in
/// every wire document; <c>canonical-elements.md</c>'s
/// "Wire&nbsp;export&nbsp;format&nbsp;&mdash;&nbsp;coordinate&nbsp;framing"
/// section describes how each adapter recovers and applies it.
/// </summary>
public sealed record SurveyFrame
{
    /// <summary>Eastward offset of the ProjectedBasePoint in project-CRS metres —
    /// the declared (project-internal) CRS frame's E. Type is
    /// <c>double</c> per the "Project-internal CRS&nbsp;&mdash;&nbsp;no
    /// per-overload coordinate-system tags" tenet: project-internal CRS values
    /// are trusted declared metres, no
    /// <see cref="MeasuredValue"/> wrapping. Required
    /// (always-present).</summary>
    [JsonPropertyName("easting_m")]
    public required double EastingM { get; init; }

    /// <summary>Vertical offset of the ProjectedBasePoint in project-CRS
    /// metres. Project-internal CRS, bare <c>double</c>. Optional —
    /// a 2D plan export omits it (no z-coords); a 3D export populates
    /// it. <c>[JsonIgnore(WhenWritingNull)]</c> is load-bearing
    /// — discipline (a) of the "Wire&nbsp;format&nbsp;&mdash;&nbsp;absence is never
    /// null" framing in invariant&nbsp;9.</summary>
    [JsonPropertyName("elevation_m")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ElevationM { get; init; }

    /// <summary>Northward offset of the ProjectedBasePoint in project-CRS
    /// metres. Project-internal CRS, bare <c>double</c>. Required —
    /// the minimum SurveyFrame is enough for a 2D plan frame (E/N
    /// only).</summary>
    [JsonPropertyName("northing_m")]
    public required double NorthingM { get; init; }

    /// <summary>The project's authored CRS identifier (e.g.,
    /// <c>"DHDN_Zone4_EPSG_31468"</c>). Optional —
    /// Revit-internal frames may not carry one.
    /// <c>[JsonIgnore(WhenWritingNull)]</c> per discipline (a)
    /// of the "Wire&nbsp;format&nbsp;&mdash;&nbsp;absence is never null" framing.</summary>
    [JsonPropertyName("projected_crs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProjectedCRS? ProjectedCrs { get; init; }

    /// <summary>True-North rotation against the Revit project frame's
    /// internal axes, in radians. Project-internal CRS, bare
    /// <c>double</c>. Required (always-present) —
    /// adapters default the value to <c>0.0</c> when the project
    /// frame is already aligned with true world north.</summary>
    [JsonPropertyName("rotation_rad")]
    public required double RotationRad { get; init; }
}
