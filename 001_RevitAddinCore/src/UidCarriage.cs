namespace RevitAddin.Core;

public enum UidCarriage
{
    Unknown,
    NeverCarried,
    Write,
    NoWritableCarrier,
    ClearedCopy,
    CleanClaimRefused,
    NotWrittenNoSnapshot,
}
