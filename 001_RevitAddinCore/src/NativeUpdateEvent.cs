/*
 * Five native update events; Begin is zero, the default value.
 */
namespace RevitAddin.Core;

public enum NativeUpdateEvent
{
    Begin,
    Completed,
    Reset,
    PassLeftWork,
    PassLeftOnlyBlocked,
}
