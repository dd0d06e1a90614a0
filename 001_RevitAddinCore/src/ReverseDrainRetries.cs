namespace RevitAddin.Core;

/// <summary>
/// A modified element whose translation failed is retried by the next drain: this counts its failed passes per element and drops
/// it once the count reaches <see cref="FailedPassLimit"/>. No timer is needed; the count is cleared by <see cref="Clear"/>.
/// </summary>
public sealed class ReverseDrainRetries
{
    public const int FailedPassLimit = 3;
    private readonly Dictionary<long, int> _failedPasses = [];

    /// <summary>Whether to retry <paramref name="elementId"/> once more (true), or has it reached the cap and been dropped (false).</summary>
    public bool Failed(long elementId)
    {
        // An element with no entry counts as zero, so its first failure makes the count 1.
        var count = _failedPasses.GetValueOrDefault(elementId) + 1;
        // With a limit of 3, the first two failures return true and the third returns false.
        // Removing the entry means any later failure starts a fresh count.
        if (count >= FailedPassLimit) { _failedPasses.Remove(elementId); return false; }
        _failedPasses[elementId] = count;
        return true;
    }

    /// <summary>
    /// A translation that succeeds ends the count, so an earlier transient failure does not carry over to later failures.
    /// </summary>
    public void Succeeded(long elementId) => _failedPasses.Remove(elementId);

    public void Clear() => _failedPasses.Clear();
}
