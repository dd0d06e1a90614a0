/*
 * Three phase statuses, with None at zero, the value an unset field holds.
 */
namespace RevitAddin.Core;

public enum ElementPhaseStatus
{
    None,
    Existing,
    New,
}
