namespace RevitAddin.Core;

public enum NativeReferenceTarget
{
    ModelSurface,
    Grid,
    ReferencePlane,
    Wall,
    Instance,
    Qualified,
}
