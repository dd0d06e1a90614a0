namespace RevitAddin.Core;

public enum CurveReadOutcome
{
    Straight,
    Curved,
    Elliptical,
    NotCurveLocated,
    UnboundCurve,
    UnsupportedKind,
    Exact,
    Unsupported,
    Missing,
    Unbounded,
    Unrepresentable,
    Line,
    Arc,
}
