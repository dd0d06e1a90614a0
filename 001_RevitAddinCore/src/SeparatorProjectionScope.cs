namespace RevitAddin.Core;

public enum SeparatorProjectionScope
{
    OutsideExport,
    UnstatableCurve,
    Projected,
    Unprojected,
    Unstatable,
}
