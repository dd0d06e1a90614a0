// Stand-in for Revit's API (Autodesk.Revit.DB): a ceiling from a sketch of curve loops, at an offset above its level.
namespace Autodesk.Revit.DB;

public partial class Ceiling : HostObject
{
    protected Ceiling() { }

    internal override Type? TypeClass => typeof(CeilingType);

    public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
    {
        if (document.GetElement(ceilingTypeId) is not CeilingType type) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a ceiling type.");
        if (document.GetElement(levelId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        Floor.CheckProfile(profile);
        var ceiling = document.AddElement(new Ceiling(), BuiltInCategory.OST_Ceilings);
        ceiling.Data["TypeId"] = type.Id;
        ceiling.Data["Name"] = type.Name;
        ceiling.Data["LevelId"] = levelId;
        ceiling.DeclareInstanceBasics();
        ceiling.DeclareParameter(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, levelId);
        ceiling.DeclareParameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 8.0);
        Sketch.Make(document, ceiling, profile, XYZ.BasisZ, level.Elevation);
        return ceiling;
    }

    public ElementId SketchId => SketchIdOf;

    internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
    {
        double bottom = ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + ParameterValue<double>(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
        double thickness = Math.Max(TypeThickness, 0.01);
        return Floor.SlabGeometry((Document.GetElement(SketchId) as Sketch)?.Loops ?? new List<CurveLoop>(), bottom + thickness, thickness);
    }

    internal override IEnumerable<XYZ> ExtentPoints() => BuildGeometry(new Options()).OfType<Solid>().SelectMany(s => s.Vertices);
}
