namespace RevitAddin.Core;

public enum DeleteStatus
{
    Applied,
    Deferred,
    Failed,
    Deleted,
}
