// Stand-in for Revit's API (Autodesk.Revit.DB): small members the project reads on several types.
namespace Autodesk.Revit.DB;

public partial class Document
{
    public Element? GetElement(Reference reference) => reference is null ? null : GetElement(reference.ElementId);
}

public partial class Options : IDisposable
{
    /// <summary>
    /// Dispose does nothing in this stub, unlike Revit, where disposing Options releases the native
    /// object behind it.
    /// </summary>
    public void Dispose() { }
}

public partial class Element
{
    /// <summary>Elements of documents are never transient here (Revit's temporary preview elements are).</summary>
    public bool IsTransient => false;
}

public partial class Parameter
{
    public bool CanBeAssociatedWithGlobalParameters() => !IsReadOnly && Slot.StorageType != StorageType.String;
    public ElementId GetAssociatedGlobalParameter()
        => Element.Get<ElementId>("gp:" + _key) ?? ElementId.InvalidElementId;
}

public partial class PlanarFace
{
    /// <summary>
    /// Gives only one loop, built from the face's single polygon, and drops edges no longer than
    /// Line.ShortCurveTolerance. Revit gives one loop for each boundary of the face, holes
    /// included.
    /// </summary>
    public IList<CurveLoop> GetEdgesAsCurveLoops()
    {
        var loop = new CurveLoop();
        for (int i = 0; i < Polygon.Count; i++)
        {
            XYZ a = Polygon[i], b = Polygon[(i + 1) % Polygon.Count];
            if (a.DistanceTo(b) > Line.ShortCurveTolerance) loop.Append(Line.CreateBound(a, b));
        }
        return new List<CurveLoop> { loop };
    }
}

public partial class Face
{
    /// <summary>
    /// Always false here, and GetRegions always gives an empty list. In Revit, a face split into
    /// regions reports them.
    /// </summary>
    public bool HasRegions => false;
    public IList<Face> GetRegions() => new List<Face>();
}

public partial class PlanViewRange
{
    public static ElementId LevelAbove { get; } = new(-3L);
    public static ElementId LevelBelow { get; } = new(-4L);
    public static ElementId Unlimited { get; } = new(-2L);
    public static ElementId Current { get; } = new(-1L);
}

public partial class ViewSheet
{
    public bool IsPlaceholder => Get<bool>("IsPlaceholder");
    /// <summary>
    /// The outline is a fixed 841 by 594 mm in feet, whatever title block the sheet has. Revit
    /// reports the sheet's actual outline.
    /// </summary>
    public BoundingBoxUV Outline => new(0, 0, 841 / 304.8, 594 / 304.8);
}

public partial class MEPModel
{
    private readonly FamilyInstance? _owner;
    internal MEPModel(FamilyInstance owner) => _owner = owner;
    public MEPModel() { }
    /// <summary>
    /// There are always two end connectors, indexed 0 and 1, whatever the family defines. Revit
    /// lists the connectors of the family.
    /// </summary>
    public ConnectorManager? ConnectorManager => _owner is null ? null : new ConnectorManager(_owner, new[] { (0, ConnectorType.End), (1, ConnectorType.End) });
}

public partial class CompoundStructure
{
    public void SetLayerFunction(int layerIndex, MaterialFunctionAssignment function) => Layer(layerIndex).Function = function;
}

public partial class DimensionType
{
    public DimensionStyleType StyleType => Get<DimensionStyleType?>("StyleType") ?? DimensionStyleType.Linear;
    /// <summary>
    /// The formats are fixed here: millimetres for the main units and feet for the alternate units.
    /// Revit gives the settings stored on the dimension type.
    /// </summary>
    public FormatOptions GetUnitsFormatOptions() => new(UnitTypeId.Millimeters);
    public FormatOptions GetAlternateUnitsFormatOptions() => new(UnitTypeId.Feet);
}

public partial class FormatOptions
{
    public RoundingMethod RoundingMethod { get; set; } = RoundingMethod.Nearest;
    public bool SuppressLeadingZeros { get; set; }
    public bool SuppressTrailingZeros { get; set; }
    public bool SuppressSpaces { get; set; }
    public bool UseDigitGrouping { get; set; }
    public bool UsePlusPrefix { get; set; }
    public ForgeTypeId GetSymbolTypeId() => new(string.Empty);
}

public partial class InsulationLiningBase
{
    public double Thickness { get => Get<double>("Thickness"); set => Set("Thickness", value); }
    public ElementId HostElementId => Get<ElementId>("HostId") ?? ElementId.InvalidElementId;

    public static ICollection<ElementId> GetInsulationIds(Document document, ElementId elementId)
        => document.AllElements.OfType<InsulationLiningBase>().Where(e => e.HostElementId == elementId && !e.Get<bool>("IsLining")).Select(e => e.Id).ToList();

    public static ICollection<ElementId> GetLiningIds(Document document, ElementId elementId)
        => document.AllElements.OfType<InsulationLiningBase>().Where(e => e.HostElementId == elementId && e.Get<bool>("IsLining")).Select(e => e.Id).ToList();
}

public partial class RevitLinkInstance
{
    /// <summary>The linked document when its link type has it loaded.</summary>
    public Document? GetLinkDocument() => (Document.GetElement(GetTypeId()) as RevitLinkType)?.LinkedDocument is { IsValidObject: true } linked ? linked : null;
}
