/*
 * Two width actions; the default is Scale, so an unset value never reads as Unsupported.
 */
namespace RevitAddin.Core;

public enum WallWidthAction
{
    Scale,
    Unsupported,
}
