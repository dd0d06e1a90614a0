/*
 * Bit flags for which ends of a framing member apply: Start and End combine, and Neither equals
 * None.
 */
namespace RevitAddin.Core;

[Flags]
public enum FramingEnds
{
    None = 0,
    Start = 1 << 0,
    End = 1 << 1,
    Neither = None,
}
