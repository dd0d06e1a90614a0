namespace RevitAddin.Core;

public enum SeparatorProjectionScope
{
    OutsideExport,
    UnstatableCurve,
    Projected,
    Unprojected = OutsideExport,
    Unstatable = UnstatableCurve,
}
