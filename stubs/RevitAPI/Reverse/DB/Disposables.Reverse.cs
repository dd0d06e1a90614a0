// Stand-in for Revit's API (Autodesk.Revit.DB): API objects that Revit makes disposable (the add-in reads
// them in using statements); they hold nothing to release here.
namespace Autodesk.Revit.DB;

public partial class BoundingBoxUV : IDisposable
{
    public void Dispose() { }
}

public partial class CompoundStructure : IDisposable
{
    public void Dispose() { }
}

public partial class FormatOptions : IDisposable
{
    public void Dispose() { }
}

public partial class OverrideGraphicSettings : IDisposable
{
    public void Dispose() { }
}

public partial class ViewCropRegionShapeManager : IDisposable
{
    public void Dispose() { }
}
