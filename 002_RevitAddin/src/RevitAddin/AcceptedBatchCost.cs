using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The measured cost of forward passes that accepted a batch of native elements, per scope (the
/// document and whether the pace is verified): the fixed part of a pass (everything but the
/// element writes) and the time one element write takes. A new scope starts unmeasured.
/// </summary>
internal sealed class AcceptedBatchCost
{
    private const string WritePhase = "write";
    private (string? DocumentKey, bool Unverified)? _scope;
    private TimeSpan? _fixedCost;
    private TimeSpan? _perElement;

    /// <summary>Enters the scope of the coming pass and returns its last measured fixed cost.</summary>
    internal TimeSpan? ObserveScope(string? documentKey, bool unverified)
    {
        var scope = (documentKey, unverified);
        if (_scope != scope)
        {
            _scope = scope;
            _fixedCost = null;
            _perElement = null;
        }
        return _fixedCost;
    }

    /// <summary>
    /// The pace for the next batch: a verified pace writes no more elements than fit the share its
    /// measured fixed cost leaves; an unverified pace and an unmeasured scope keep the pace.
    /// </summary>
    internal UpdatePaceProfile LimitNextBatch(UpdatePaceProfile pace)
    {
        ArgumentNullException.ThrowIfNull(pace);
        if (pace.Unverified || _fixedCost is not { } fixedCost || _perElement is not { } perElement
            || perElement <= TimeSpan.Zero)
            return pace;
        long fits = pace.BatchWorkDuration(fixedCost).Ticks / perElement.Ticks;
        int limit = (int)Math.Clamp(fits, 1, pace.MaxWrites);
        return limit == pace.MaxWrites ? pace : pace with { MaxWrites = limit };
    }

    /// <summary>Records a completed pass that accepted <paramref name="nativeElements"/> elements.</summary>
    internal void Accepted(string? documentKey, bool unverified, PassPhaseTimes phases,
        TimeSpan preparationBeforeWriting, int nativeElements)
    {
        ArgumentNullException.ThrowIfNull(phases);
        if (nativeElements <= 0) return;
        ObserveScope(documentKey, unverified);
        TimeSpan writing = phases.Of(WritePhase);
        TimeSpan fixedCost = phases.Total - writing;
        _fixedCost = fixedCost > preparationBeforeWriting ? fixedCost : preparationBeforeWriting;
        _perElement = writing / nativeElements;
    }
}
