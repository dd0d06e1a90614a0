namespace RevitAddin.Core;

public enum UidCarriage
{
    Unknown,
    NeverCarried,
    Write,
    NoWritableCarrier,
    /// <summary>The identity stamp's name for <see cref="NeverCarried"/>: skipped without a write.</summary>
    ClearedCopy = NeverCarried,
    /// <summary>The identity stamp's name for <see cref="NoWritableCarrier"/>: refused without a write.</summary>
    CleanClaimRefused = NoWritableCarrier,
    /// <summary>The creator's name for <see cref="Unknown"/>: the pass's design snapshot holds no uid.</summary>
    NotWrittenNoSnapshot = Unknown,
}
