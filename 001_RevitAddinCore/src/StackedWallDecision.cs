/*
 * Diverge is zero and Refused equals it; Resolved equals Place.
 */
namespace RevitAddin.Core;

public enum StackedWallDecision
{
    Diverge,
    Place,
    Refused = Diverge,
    Resolved = Place,
}
