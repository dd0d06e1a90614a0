/*
 * Wall profile action choices; None is zero, so an unassigned value reads as None.
 */
namespace RevitAddin.Core;

public enum WallProfileAction
{
    None,
    Rewrite,
    PreserveHostProfile,
}
