/*
 * Five distinct reuse cases with no aliases; an unset value reads as Satisfied.
 */
namespace RevitAddin.Core;

public enum CoreBoundaryReuse
{
    Satisfied,
    Repair,
    HumanHeld,
    PickOverridden,
    YieldToLaterWriter,
}
