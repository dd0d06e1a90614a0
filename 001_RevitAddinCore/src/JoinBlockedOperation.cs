namespace RevitAddin.Core;

public enum JoinBlockedOperation
{
    Create,
    StampIdentity,
    Update,
}
