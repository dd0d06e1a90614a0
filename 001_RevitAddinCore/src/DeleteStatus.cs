namespace RevitAddin.Core;

public enum DeleteStatus
{
    Applied,
    Deferred,
    Failed,
    /// <summary>The creator's name for <see cref="Applied"/>: DeleteOutcome reports a landed delete as Applied.</summary>
    Deleted = Applied,
}
