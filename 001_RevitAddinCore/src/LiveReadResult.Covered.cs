namespace RevitAddin.Core;

// The one test of a live read that the forward update path calls and no piece held.
public sealed partial record LiveReadResult
{
    /// <summary>Whether the creator's driver covers the element at all: a read, a refusal or an
    /// unread outcome. <see cref="NotCovered"/> (both members null) is the only uncovered state.</summary>
    public bool IsCovered => Live is not null || NotRead is not null;
}
