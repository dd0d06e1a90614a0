/*
 * Reasons a wall stamp may be skipped; None is zero and the default value.
 */
namespace RevitAddin.Core;

public enum WallStampSkip
{
    None,
    StackedWallMember,
    InModelGroup,
    ParameterMissing,
    ParameterNotWritable,
}
