// Stand-in for Revit's API (Autodesk.Revit.DB): a wall type (basic, curtain or stacked).
namespace Autodesk.Revit.DB;

public partial class WallType : HostObjAttributes
{
    protected WallType() { }

    public WallKind Kind => Get<WallKind?>("Kind") ?? WallKind.Basic;

    public WallFunction Function
    {
        get => Get<WallFunction?>("Function") ?? WallFunction.Exterior;
        set => Set("Function", value);
    }

    /// <summary>The total thickness of its layers (0 for curtain walls).</summary>
    public double Width => GetCompoundStructure()?.GetWidth() ?? 0.0;
}
