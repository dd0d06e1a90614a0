// Stand-in for Revit's API (Autodesk.Revit.DB): a point cloud type, served by a registered point cloud engine
// under an identifier. Creating it asks the engine for the cloud's access object, as the host does.
using Autodesk.Revit.DB.PointClouds;

namespace Autodesk.Revit.DB;

public partial class PointCloudType : ElementType
{
    protected PointCloudType() { }

    public string EngineIdentifier => Get<string>("EngineIdentifier") ?? string.Empty;

    public static PointCloudType Create(Document document, string engineIdentifier, string typeIdentifier)
    {
        if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        if (string.IsNullOrEmpty(typeIdentifier)) throw new Autodesk.Revit.Exceptions.ArgumentException("A point cloud type needs an identifier.");
        var engine = PointCloudEngineRegistry.GetEngine(engineIdentifier)
                     ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"No point cloud engine '{engineIdentifier}' is registered.");
        engine.CreatePointCloudAccess(typeIdentifier);
        var type = document.AddElement(new PointCloudType());
        type.Set("Name", typeIdentifier);
        type.Set("EngineIdentifier", engineIdentifier);
        return type;
    }

    /// <summary>The access object the type's engine serves for it.</summary>
    public IPointCloudAccess? GetAccess() => PointCloudEngineRegistry.GetEngine(EngineIdentifier)?.CreatePointCloudAccess(Name);
}
