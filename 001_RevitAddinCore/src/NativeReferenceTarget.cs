namespace RevitAddin.Core;

public enum NativeReferenceTarget
{
    ModelSurface,
}
