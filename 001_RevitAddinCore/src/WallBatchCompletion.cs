/*
 * Names how a wall batch ended; an unset value reads as Complete, member zero.
 */
namespace RevitAddin.Core;

public enum WallBatchCompletion
{
    Complete,
    BudgetYield,
}
