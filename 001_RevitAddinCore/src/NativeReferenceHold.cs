namespace RevitAddin.Core;

public enum NativeReferenceHold
{
    Refused,
    Identity,
    Geometry,
    TargetPlacement,
    // The reference resolver's names: a verdict that holds nothing, one held by its target's placement.
    None = Refused,
    File = TargetPlacement,
}
