/*
 * Bit flags selecting level fields: Name, Elevation and StoryFlag combine, and None is the empty
 * set.
 */
namespace RevitAddin.Core;

[Flags]
public enum LevelField
{
    None = 0,
    Name = 1 << 0,
    Elevation = 1 << 1,
    StoryFlag = 1 << 2,
}
