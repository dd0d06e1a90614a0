// Stand-in for Revit's API (Autodesk.Revit.DB): an element that hosts others (walls, floors, roofs, ceilings).
namespace Autodesk.Revit.DB;

public partial class HostObject : Element
{
    protected HostObject() { }

    internal override Type? TypeClass => typeof(HostObjAttributes);

    /// <summary>The elements hosted by this one (inserts: doors, windows, openings).</summary>
    public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
        => Document.AllElements.Where(e => e.Get<ElementId>("HostId") == Id && (addRectOpenings || e is not Opening))
            .Select(e => e.Id).ToList();

    /// <summary>
    /// The reference is ignored in this stub, which returns the first planar face of the element's
    /// solids, whereas Revit returns the geometry object the reference actually points to.
    /// </summary>
    public GeometryObject? GetGeometryObjectFromReference(Reference reference)
        => get_Geometry(new Options())?.OfType<Solid>().SelectMany(s => s.PlanarFaces).FirstOrDefault();

    internal ElementId SketchIdOf => Document.AllElements.OfType<Sketch>().FirstOrDefault(s => s.OwnerId == Id)?.Id ?? ElementId.InvalidElementId;

    /// <summary>The thickness of the host type's layers.</summary>
    internal double TypeThickness => (Document.GetElement(GetTypeId()) as HostObjAttributes)?.GetCompoundStructure()?.GetWidth() ?? 0.0;

    /// <summary>Declares the parameters every model instance has (mark, comments, phases, IFC).</summary>
    internal void DeclareInstanceBasics() => DeclareModelInstanceBasics(this);

    internal static void DeclareModelInstanceBasics(Element element)
    {
        element.DeclareParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, null);
        element.DeclareParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, null);
        ElementId phase = element.Document.AllElements.OfType<Phase>().OrderBy(p => p.Sequence).LastOrDefault()?.Id ?? ElementId.InvalidElementId;
        element.DeclareParameter(BuiltInParameter.PHASE_CREATED, StorageType.ElementId, phase);
        element.DeclareParameter(BuiltInParameter.PHASE_DEMOLISHED, StorageType.ElementId, ElementId.InvalidElementId);
        element.DeclareParameter(BuiltInParameter.IFC_GUID, StorageType.String, null);
        element.DeclareParameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS, StorageType.String, null);
        element.DeclareParameter(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE, StorageType.String, null);
    }
}
