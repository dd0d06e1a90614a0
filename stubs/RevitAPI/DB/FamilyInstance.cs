// Stand-in for Revit's API (Autodesk.Revit.DB): a placed family symbol (door, window, column, beam,
// furniture...): its host, level, orientation, flips and structural role.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB;

public partial class FamilyInstance : Instance
{
    protected FamilyInstance() { }

    internal override Type? TypeClass => typeof(FamilySymbol);

    internal override bool TypeFits(ElementType type)
        => type is FamilySymbol symbol && Document.GetElement(GetTypeId()) is FamilySymbol current
           && symbol.Family.FamilyCategoryId == current.Family.FamilyCategoryId;

    internal static FamilyInstance Place(Document document, FamilySymbol symbol, StructuralType structuralType, Element? host, Level? level)
    {
        if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.", "symbol");
        BuiltInCategory category = (BuiltInCategory)symbol.Family.FamilyCategoryId.Value;
        var instance = document.AddElement(new FamilyInstance(), category);
        instance.Data["TypeId"] = symbol.Id;
        instance.Data["Name"] = symbol.Name;
        instance.Data["StructuralType"] = structuralType;
        instance.Data["HandOrientation"] = XYZ.BasisX;
        instance.Data["FacingOrientation"] = XYZ.BasisY;
        if (host is not null) instance.Data["HostId"] = host.Id;
        ElementId levelId = level?.Id ?? host?.LevelId ?? ElementId.InvalidElementId;
        instance.Data["LevelId"] = levelId;
        HostObject.DeclareModelInstanceBasics(instance);
        instance.DeclareParameter(BuiltInParameter.FAMILY_LEVEL_PARAM, StorageType.ElementId, levelId);
        instance.DeclareParameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM, StorageType.Double, 0.0);
        instance.DeclareParameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM, StorageType.ElementId, levelId, readOnly: true);
        // Sill height starts at a fixed 3 ft for windows and 0 for doors here; in Revit it comes
        // from the family type.
        if (category is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows)
            instance.DeclareParameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, StorageType.Double, category == BuiltInCategory.OST_Windows ? 3.0 : 0.0);
        if (structuralType == StructuralType.Column || category is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_Columns)
        {
            instance.DeclareParameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId, levelId);
            instance.DeclareParameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0);
            ElementId top = document.AllElements.OfType<Level>().Where(l => level is null || l.Elevation > level.Elevation)
                .OrderBy(l => l.Elevation).FirstOrDefault()?.Id ?? levelId;
            instance.DeclareParameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, top);
            instance.DeclareParameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, top == levelId ? symbol.Size("Height", 10.0) : 0.0);
        }
        if (structuralType is StructuralType.Beam or StructuralType.Brace)
        {
            instance.DeclareParameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, StorageType.ElementId, levelId);
            instance.DeclareParameter(BuiltInParameter.Z_JUSTIFICATION, StorageType.Integer, 0);
            instance.DeclareParameter(BuiltInParameter.YZ_JUSTIFICATION, StorageType.Integer, 0);
            instance.DeclareParameter(BuiltInParameter.START_Z_OFFSET_VALUE, StorageType.Double, 0.0);
            instance.DeclareParameter(BuiltInParameter.END_Z_OFFSET_VALUE, StorageType.Double, 0.0);
            instance.DeclareParameter(BuiltInParameter.Z_OFFSET_VALUE, StorageType.Double, 0.0);
            instance.DeclareParameter(BuiltInParameter.INSTANCE_STRUCT_USAGE_PARAM, StorageType.Integer,
                (int)(structuralType == StructuralType.Brace ? StructuralInstanceUsage.Brace : StructuralInstanceUsage.Girder));
        }
        if (structuralType != StructuralType.NonStructural)
            instance.DeclareParameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
        return instance;
    }

    public FamilySymbol Symbol
    {
        get => (FamilySymbol)Document.GetElement(GetTypeId())!;
        set => ChangeTypeId(value.Id);
    }

    public Element? Host => Document.GetElement(Get<ElementId>("HostId") ?? ElementId.InvalidElementId);
    /// <summary>The host's face, for an instance placed on a face; a wall-hosted door or window has none.</summary>
    public Reference? HostFace => Get<bool>("OnHostFace") && Host is { } host ? new Reference(host.Id, host.UniqueId, ElementReferenceType.REFERENCE_TYPE_SURFACE) : null;
    public StructuralType StructuralType => Get<StructuralType?>("StructuralType") ?? StructuralType.NonStructural;

    public StructuralInstanceUsage StructuralUsage
    {
        get => (StructuralInstanceUsage)(ParameterValue<int?>(BuiltInParameter.INSTANCE_STRUCT_USAGE_PARAM) ?? (int)StructuralInstanceUsage.Undefined);
        set => SetParameterValue(BuiltInParameter.INSTANCE_STRUCT_USAGE_PARAM, StorageType.Integer, (int)value);
    }

    public XYZ HandOrientation => (Get<XYZ>("HandOrientation") ?? XYZ.BasisX) * (HandFlipped ? -1 : 1);
    public XYZ FacingOrientation => (Get<XYZ>("FacingOrientation") ?? XYZ.BasisY) * (FacingFlipped ? -1 : 1);
    public bool HandFlipped => Get<bool>("HandFlipped");
    public bool FacingFlipped => Get<bool>("FacingFlipped");
    public bool Mirrored => HandFlipped != FacingFlipped;

    /// <summary>Doors and windows flip; other families have no flip controls.</summary>
    public bool CanFlipHand => Category?.BuiltInCategory is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows;
    public bool CanFlipFacing => CanFlipHand;
    public bool CanRotate => Get<XYZ>(LocationPoint.PointKey) is not null;

    public bool flipHand()
    {
        if (!CanFlipHand) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The instance cannot be flipped.");
        Set("HandFlipped", !HandFlipped);
        return true;
    }

    public bool flipFacing()
    {
        if (!CanFlipFacing) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The instance cannot be flipped.");
        Set("FacingFlipped", !FacingFlipped);
        return true;
    }

    public Element? SuperComponent => Document.GetElement(Get<ElementId>("SuperComponentId") ?? ElementId.InvalidElementId);

    public ICollection<ElementId> GetSubComponentIds()
        => Document.AllElements.Where(e => e.Get<ElementId>("SuperComponentId") == Id).Select(e => e.Id).ToList();

    public MEPModel? MEPModel => Category?.BuiltInCategory is BuiltInCategory.OST_PipeFitting or BuiltInCategory.OST_DuctFitting or BuiltInCategory.OST_MechanicalEquipment or BuiltInCategory.OST_PlumbingFixtures or BuiltInCategory.OST_ElectricalEquipment or BuiltInCategory.OST_DuctTerminal or BuiltInCategory.OST_PipeAccessory or BuiltInCategory.OST_DuctAccessory ? new MEPModel(this) : null;

    /// <summary>
    /// Always an empty list here; Revit gives the family's references of the asked kind.
    /// </summary>
    public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) => new List<Reference>();
    public IList<FamilyPointPlacementReference> GetFamilyPointPlacementReferences() =>
        Get<List<FamilyPointPlacementReference>>("PointPlacementReferences") ?? new List<FamilyPointPlacementReference>();

    public override ElementId LevelId => ParameterValue<ElementId>(BuiltInParameter.FAMILY_LEVEL_PARAM)
        ?? ParameterValue<ElementId>(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM) ?? base.LevelId;

    /// <summary>
    /// Geometry here is a box sized from the type's Width, Depth and Height (falling back to 3, 1
    /// and 7), or for a curve-located instance a box along the curve's length hanging below it;
    /// Revit returns the family's modeled geometry.
    /// </summary>
    internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
    {
        FamilySymbol symbol = Symbol;
        double width = symbol.Size("Width", 3.0), depth = symbol.Size("Depth", 1.0), height = symbol.Size("Height", 7.0);
        if (Get<Curve>(LocationCurve.CurveKey) is { } curve)
        {
            double length = curve.Length;
            var box = new GeometryElement(new[] { Solid.Box(new XYZ(0, -width / 2, -depth), new XYZ(length, width / 2, 0)) });
            yield return new GeometryInstance(box, GetTransform());
            yield break;
        }
        var symbolGeometry = new GeometryElement(new[] { Solid.Box(new XYZ(-width / 2, -depth / 2, 0), new XYZ(width / 2, depth / 2, height)) });
        yield return new GeometryInstance(symbolGeometry, GetTransform());
    }

    internal override IEnumerable<XYZ> ExtentPoints()
    {
        foreach (GeometryInstance instance in BuildGeometry(new Options()).OfType<GeometryInstance>())
            foreach (Solid solid in instance.GetInstanceGeometry().OfType<Solid>())
                foreach (XYZ p in solid.Vertices) yield return p;
    }

    internal override void OnTypeChanged() => Set("Name", Symbol.Name);
}

