namespace RevitAddin.Core;

public enum NativeReferenceTarget
{
    ModelSurface,
    Grid,
    ReferencePlane,
    Wall,
    Instance,
    // The target reader's name for any target other than a grid, reference plane, wall or instance.
    Qualified = ModelSurface,
}
