/*
 * Four vertical justifications for framing; an unset value reads as Center.
 */
namespace RevitAddin.Core;

public enum FramingZJustification
{
    Center,
    Top,
    Bottom,
    Origin,
}
