namespace RevitAddin.Core;

public enum NativeReferenceHold
{
    Refused,
    Identity,
    Geometry,
    TargetPlacement,
    None,
    File,
}
