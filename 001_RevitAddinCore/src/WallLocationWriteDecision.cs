/*
 * Four wall location write outcomes; Write is member zero, so an unset value reads as Write.
 */
namespace RevitAddin.Core;

public enum WallLocationWriteDecision
{
    Write,
    HostOwnsIt,
    NotComparable,
    HostOwnsProfile,
}
