/*
 * Four native update states; Working is zero, the default value.
 */
namespace RevitAddin.Core;

public enum NativeUpdateState
{
    Working,
    Idle,
    Attention,
    BlockedPattern,
}
