/*
 * Operation names for a blocked join, with Create as the zero default.
 */
namespace RevitAddin.Core;

public enum JoinBlockedOperation
{
    Create,
    StampIdentity,
    Update,
    Cut,
    Unjoin,
    Creating,
}
