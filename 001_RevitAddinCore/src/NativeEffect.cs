/*
 * Five native effects, numbered 0 to 4 in declared order; OperationSupport is the default.
 */
namespace RevitAddin.Core;

public enum NativeEffect
{
    OperationSupport,
    RequiresContract,
    DerivedBookkeeping,
    Replace,
    OutstandingEffect,
}
