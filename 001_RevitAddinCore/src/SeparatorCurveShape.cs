namespace RevitAddin.Core;

public enum SeparatorCurveShape
{
    Other,
    Unsupported,
    Line,
    Arc,
}
