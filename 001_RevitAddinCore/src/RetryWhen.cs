namespace RevitAddin.Core;

public enum RetryWhen
{
    NextPass,
    NewSnapshot,
    FamilyLoadOrNewSnapshot,
}
