namespace RevitAddin.Core;

public enum SeparatorCurveShape
{
    Other,
    Line,
    Arc,
    Unsupported = Other,
}
