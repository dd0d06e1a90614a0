// Stand-in for Revit's API (Autodesk.Revit.DB): a line of a curtain grid.
namespace Autodesk.Revit.DB;

public partial class CurtainGridLine : CurveElement
{
    protected CurtainGridLine() { }

    internal static CurtainGridLine Make(Document document, Element host, Curve curve, bool isU)
    {
        var line = document.AddElement(new CurtainGridLine(), BuiltInCategory.OST_CurtainWallMullions);
        line.Data["Category"] = (long)BuiltInCategory.OST_GenericModel;
        line.Data["Name"] = "Curtain Grid";
        line.Data["HostId"] = host.Id;
        line.Data["IsU"] = isU;
        line.Data[LocationCurve.CurveKey] = curve.Clone();
        return line;
    }

    public bool IsUGridLine => Get<bool>("IsU");
    public Curve FullCurve => GeometryCurve;
    public bool Lock { get => Get<bool>("Lock"); set => Set("Lock", value); }
    /// <summary>
    /// Revit splits a grid line into segments where other grid lines cross it; here every line has
    /// a single segment, which is its full curve.
    /// </summary>
    public CurveArray AllSegmentCurves { get { var a = new CurveArray(); a.Append(FullCurve); return a; } }
    public CurveArray ExistingSegmentCurves => AllSegmentCurves;
}
