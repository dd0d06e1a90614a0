// Stand-in for Revit's API (Autodesk.Revit.DB): a routing preference's junction kind, the document's
// area and volume settings, and the disposable option/position objects the system creators use.
namespace Autodesk.Revit.DB;

public partial class RoutingPreferenceManager
{
    /// <summary>The junction a branch gets; a new pipe or duct type joins branches with tees.</summary>
    public PreferredJunctionType PreferredJunctionType
    {
        get => _type.Get<PreferredJunctionType?>("PreferredJunctionType") ?? PreferredJunctionType.Tee;
        set => _type.Set("PreferredJunctionType", value);
    }
}

public partial class AreaVolumeSettings
{
    private readonly Document _document;
    private AreaVolumeSettings(Document document) => _document = document;

    /// <summary>The document's area and volume settings (kept on the document itself).</summary>
    public static AreaVolumeSettings GetAreaVolumeSettings(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new AreaVolumeSettings(document);
    }

    public bool ComputeVolumes
    {
        get => _document.AreaVolumeValues.TryGetValue("ComputeVolumes", out object? value) && value is true;
        set => _document.AreaVolumeValues["ComputeVolumes"] = value;
    }

    public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType type)
        => _document.AreaVolumeValues.TryGetValue("BoundaryLocation:" + type, out object? value) && value is SpatialElementBoundaryLocation location
            ? location
            : SpatialElementBoundaryLocation.Finish;

    public void SetSpatialElementBoundaryLocation(SpatialElementBoundaryLocation location, SpatialElementType type)
        => _document.AreaVolumeValues["BoundaryLocation:" + type] = location;
}

public partial class SpatialElementBoundaryOptions : IDisposable
{
    public void Dispose() { }
}

public partial class ProjectPosition : IDisposable
{
    public void Dispose() { }
}

public partial class Document
{
    /// <summary>The area and volume settings of this document.</summary>
    internal Dictionary<string, object?> AreaVolumeValues { get; } = new(StringComparer.Ordinal);
}
