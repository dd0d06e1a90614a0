// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a stair between a base and a top level,
// made of runs and landings, with its associated railings.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class Stairs : Element
{
    protected Stairs() { }

    internal override Type? TypeClass => typeof(StairsType);

    internal static Stairs Make(Document document, ElementId baseLevelId, ElementId topLevelId)
    {
        if (document.GetElement(baseLevelId) is not Level baseLevel || document.GetElement(topLevelId) is not Level topLevel)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The ids are not levels.");
        if (topLevel.Elevation <= baseLevel.Elevation) throw new Autodesk.Revit.Exceptions.ArgumentException("The top level must be above the base level.");
        ElementId typeId = document.GetDefaultElementTypeId(ElementTypeGroup.StairsType);
        var stairs = document.AddElement(new Stairs(), BuiltInCategory.OST_Stairs);
        stairs.Data["TypeId"] = typeId;
        stairs.Data["Name"] = document.GetElement(typeId)?.Name ?? "Stair";
        stairs.Data["LevelId"] = baseLevelId;
        HostObject.DeclareModelInstanceBasics(stairs);
        stairs.DeclareParameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, StorageType.ElementId, baseLevelId);
        stairs.DeclareParameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM, StorageType.ElementId, topLevelId);
        return stairs;
    }

    private Level? BaseLevel => Document.GetElement(ParameterValue<ElementId>(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM) ?? ElementId.InvalidElementId) as Level;
    private Level? TopLevel => Document.GetElement(ParameterValue<ElementId>(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM) ?? ElementId.InvalidElementId) as Level;

    public double BaseElevation => BaseLevel?.Elevation ?? 0.0;
    public double TopElevation => TopLevel?.Elevation ?? BaseElevation;
    public double Height => TopElevation - BaseElevation;

    public int DesiredRisersNumber
    {
        get => Get<int?>("DesiredRisers") ?? Math.Max(1, (int)Math.Ceiling(Height / MaxRiser - 1e-9));
        set
        {
            if (value < 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(value), "A stair needs at least one riser.");
            Set("DesiredRisers", value);
        }
    }

    private double MaxRiser => (Document.GetElement(GetTypeId()) as StairsType)?.MaxRiserHeight ?? 0.6;

    public int ActualRisersNumber => Runs.Sum(r => r.ActualRisersNumber);
    public int ActualTreadsNumber => Runs.Sum(r => r.ActualTreadsNumber);
    public double ActualRiserHeight => Height / Math.Max(1, DesiredRisersNumber);
    public double ActualTreadDepth => (Document.GetElement(GetTypeId()) as StairsType)?.MinTreadDepth ?? 0.9;

    private IEnumerable<StairsRun> Runs => Document.AllElements.OfType<StairsRun>().Where(r => r.StairsId == Id);

    public ICollection<ElementId> GetStairsRuns() => Runs.Select(r => r.Id).ToList();
    public ICollection<ElementId> GetStairsLandings() => Document.AllElements.OfType<StairsLanding>().Where(l => l.StairsId == Id).Select(l => l.Id).ToList();
    /// <summary>
    /// Always empty in this stub; Revit returns the ids of the stair's supports, such as stringers.
    /// </summary>
    public ICollection<ElementId> GetStairsSupports() => new List<ElementId>();
    public ICollection<ElementId> GetAssociatedRailings() => Document.AllElements.OfType<Railing>().Where(r => r.HostId == Id).Select(r => r.Id).ToList();

    internal override IEnumerable<XYZ> ExtentPoints()
        => Runs.SelectMany(r => r.ExtentPointsOfRun()).Concat(Document.AllElements.OfType<StairsLanding>().Where(l => l.StairsId == Id).SelectMany(l => l.ExtentPointsOfLanding()));
}

public partial class StairsType : ElementType
{
    protected StairsType() { }

    public double MaxRiserHeight { get => Get<double?>("MaxRiserHeight") ?? 0.59; set => Set("MaxRiserHeight", value); }
    public double MinTreadDepth { get => Get<double?>("MinTreadDepth") ?? 0.92; set => Set("MinTreadDepth", value); }
    public double MinRunWidth { get => Get<double?>("MinRunWidth") ?? 3.28; set => Set("MinRunWidth", value); }
    public ElementId RunType { get => Get<ElementId>("RunType") ?? ElementId.InvalidElementId; set => Set("RunType", value); }
    public ElementId LandingType { get => Get<ElementId>("LandingType") ?? ElementId.InvalidElementId; set => Set("LandingType", value); }
    public StairsConstructionMethod ConstructionMethod => Get<StairsConstructionMethod?>("ConstructionMethod") ?? StairsConstructionMethod.Assembled;
}

public partial class StairsRunType : ElementType
{
    protected StairsRunType() { }
}

public partial class StairsLandingType : ElementType
{
    protected StairsLandingType() { }

    public double Thickness { get => Get<double?>("Thickness") ?? 1.0; set => Set("Thickness", value); }
    public bool IsMonolithic => Get<bool>("IsMonolithic");
}
