namespace RevitAddin.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Domain command to create one door or window instance in an existing host. All coordinates are in meters.
/// It lives in the domain vocabulary so other front ends can lower into it without depending on the DSL layer.
/// </summary>
/// <param name="LevelElevationMeters">Elevation of the reference level below this opening, meters. Null only for callers that
/// do not know the level.</param>
public sealed record CreateOpeningCommand(
    string SourceName,
    bool IsWindow,
    double OriginXMeters,
    double OriginYMeters,
    double OriginZMeters,
    double WidthMeters,
    double HeightMeters,
    double SillHeightMeters,
    string HostId,
    string ExitRole = "none",
    string Operation = "",
    string FallProtection = "",
    double FireRatingHours = double.NaN,
    bool HandFlipped = false,
    bool FacingFlipped = false,
    RevitName Family = default,
    RevitName TypeName = default,
    double? LevelElevationMeters = null,
    LevelRef LevelName = default,
    int PanelCount = 1,
    string WindowPartitioning = "",
    string Mark = "",
    string DslTypeName = "",
    string DslCategory = "",
    string DoorKind = "door",
    TypeAuthority Authority = TypeAuthority.Stated,
    [property: JsonIgnore] string HostKind = "wall",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] double RotationRadians = 0
) : IElementCommand
{
    /// <summary>Separator between the entries of a <c>WindowPartitioning</c> string.</summary>
    public const string WindowPanelSeparator = ";";

    /// <summary>Hard bound on declared panels per instance (<c>panel_count &lt;= 3</c>).</summary>
    public const int MaxWindowPanels = 3;

    /// <summary>True for a window hosted by a roof.</summary>
    [JsonIgnore]
    public bool IsRoofHosted => IsWindow && HostKind == "roof";

    /// <summary>Closed opening category.</summary>
    public string Kind => IsWindow ? "window" : "door";

    /// <summary>
    /// The host is referenced by its source name, so this returns HostId unchanged. Anything that
    /// rewrites HostId also changes the host name that other commands resolve against.
    /// </summary>
    public string HostSourceName => HostId;

    /// <summary>The instance pick point for an opening: its own origin coordinate.</summary>
    public PointXY? PrimaryAnchor => new(OriginXMeters, OriginYMeters);

    /// <summary>Rigid translation in plan: shifts the origin; every other field is unchanged.</summary>
    public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
        this with
        {
            OriginXMeters = OriginXMeters + dxMeters,
            OriginYMeters = OriginYMeters + dyMeters,
        };
}
