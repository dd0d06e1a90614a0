/*
 * Seven distinct outcomes; the names after Unrepresentable alias them, so Exact and Line both
 * equal Straight.
 */
namespace RevitAddin.Core;

public enum CurveReadOutcome
{
    Straight,
    Curved,
    Elliptical,
    NotCurveLocated,
    UnboundCurve,
    UnsupportedKind,
    Unrepresentable,
    Exact = Straight,
    Line = Straight,
    Arc = Curved,
    Missing = NotCurveLocated,
    Unbounded = UnboundCurve,
    Unsupported = UnsupportedKind,
}
