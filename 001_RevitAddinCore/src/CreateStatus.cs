namespace RevitAddin.Core;

public enum CreateStatus
{
    Created,
    Deferred,
    Failed,
    Applied,
    Success,
}
