namespace RevitAddin.Core;

public enum CreateStatus
{
    Created,
    Deferred,
    Failed,
    /// <summary>The creators' name for <see cref="Created"/>: one status, so the coordinator reads it as written.</summary>
    Applied = Created,
    /// <summary>The wall batch receipts' name for <see cref="Created"/>.</summary>
    Success = Created,
}
