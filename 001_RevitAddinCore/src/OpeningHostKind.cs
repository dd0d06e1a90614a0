/*
 * Five opening host kinds, including Unsupported; Roof is zero, the default value.
 */
namespace RevitAddin.Core;

public enum OpeningHostKind
{
    Roof,
    Wall,
    Floor,
    Ceiling,
    Unsupported,
}
