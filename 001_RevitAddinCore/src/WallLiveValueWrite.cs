/*
 * Three live-value write choices; NothingToWrite is member zero and the default.
 */
namespace RevitAddin.Core;

public enum WallLiveValueWrite
{
    NothingToWrite,
    Write,
    HumanHeld,
}
