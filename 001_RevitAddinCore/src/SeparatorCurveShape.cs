namespace RevitAddin.Core;

public enum SeparatorCurveShape
{
    Other,
}
