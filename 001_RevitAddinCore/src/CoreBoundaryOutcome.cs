/*
 * Four outcomes; the default is DeclinedWithFinding (also named Decline), and Keep equals
 * SkippedNoCore.
 */
namespace RevitAddin.Core;

public enum CoreBoundaryOutcome
{
    DeclinedWithFinding,
    Apply,
    SkippedNoReason,
    SkippedNoCore,
    Keep = SkippedNoCore,
    Decline = DeclinedWithFinding,
}
