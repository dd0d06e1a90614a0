/*
 * Collects one pass of Revit warnings in a root buffer, optionally through nested operation scopes
 * that are child buffers. A transaction gathers pattern tallies, resolutions and allowlisted
 * divergences, then merges them into the scope that was innermost when it began. Closing a scope
 * merges its contents into its parent, either committed or discarded. Description caching and
 * capacity checks always go through the root. Drain reports and clears the root, and the
 * generation bump in Clear turns still-open scopes and transactions into no-ops.
 */
namespace RevitAddin.Core;

/// <summary>
/// A bounded capture of the Revit warnings seen during a pass: allowlisted occurrences kept per element set
/// for later handling, plus per-pattern tallies with capped review samples.
/// One instance per scoped owner; not concurrent-safe.
/// </summary>
public sealed class WarningCaptureBuffer
{
    /// <summary>
    /// Caps divergences per buffer and per transaction, and distinct resolution keys per
    /// transaction.
    /// </summary>
    public const int Limit = 500;
    /// <summary>
    /// Caps distinct failure ids per pass; past 128 cached descriptions, new ids are only counted
    /// as omitted.
    /// </summary>
    public const int PatternLimit = 128;
    public const int ExampleLimit = 5;
    public const int ElementsPerExample = 16;
    private readonly Dictionary<Guid, string> _descriptions = [];
    private readonly Dictionary<Guid, WarningPatternCapture> _patterns = [];
    private readonly List<CapturedWarning> _divergences = [];
    private readonly HashSet<string> _divergenceKeys = new(StringComparer.Ordinal);
    private readonly WarningCaptureBuffer? _root;
    private readonly WarningCaptureBuffer? _parent;
    /// <summary>
    /// Copied from the root when a scope or transaction begins; merges carrying an older value than
    /// the root's are ignored.
    /// </summary>
    private int _generation;
    private int _dropped;
    private int _omitted;
    private WarningCaptureBuffer? _activeScope;

    public WarningCaptureBuffer() { }

    private WarningCaptureBuffer(WarningCaptureBuffer root, WarningCaptureBuffer parent)
    {
        _root = root;
        _parent = parent;
        _generation = root._generation;
    }

    /// <summary>
    /// The root tracks the innermost open scope; the new one nests under it, or under the root, and
    /// becomes innermost.
    /// </summary>
    public WarningCaptureScope BeginScope()
    {
        var root = Root;
        var scope = new WarningCaptureBuffer(root, root._activeScope ?? root);
        root._activeScope = scope;
        return new WarningCaptureScope(scope.CompleteScope);
    }

    /// <summary>
    /// Targets the innermost open scope, otherwise this buffer, fixed at begin time.
    /// </summary>
    public WarningCaptureTransaction BeginTransaction()
    {
        var root = Root;
        return new WarningCaptureTransaction(root._activeScope ?? this, root._generation);
    }

    private bool _scopeCompleted;

    private void CompleteScope(bool committed)
    {
        // A Clear since this scope began makes closing it a no-op.
        if (_generation != Root._generation)
        {
            return;
        }
        if (!ReferenceEquals(Root._activeScope, this) || _parent is null)
        {
            throw new InvalidOperationException("Warning operation scopes must close in their nested order.");
        }
        // Pops before merging so later transactions target the parent; the root as parent means no
        // scope stays open.
        Root._activeScope = ReferenceEquals(_parent, Root) ? null : _parent;
        _parent.Accept(_generation, _patterns.Values, _divergences, _dropped, _omitted, committed);
        // A transaction begun in this scope that completes later now throws in Accept instead of
        // merging into a closed buffer.
        _scopeCompleted = true;
    }

    /// <summary>The stable, non-secret description for this failure definition.</summary>
    /// <param name="read">Runs once per failure definition not yet cached in this pass.</param>
    public string Description(Guid id, Func<string> read)
    {
        if (_root is not null)
        {
            return _root.Description(id, read);
        }
        if (_descriptions.TryGetValue(id, out var cached))
        {
            return cached;
        }
        // The fallback text is returned but not cached, so the cache never exceeds the limit.
        if (_descriptions.Count >= PatternLimit)
        {
            return "Warning description omitted after the per-pass pattern limit.";
        }
        string value;
        // Reader exceptions yield a message naming only the exception type; e.g. a 5000-character
        // description is stored as its first 4050 characters plus the shortened marker.
        try { value = read(); } catch (Exception ex) { value = $"Revit could not provide the warning description ({ex.GetType().Name})."; }
        _descriptions[id] = value.Length <= 4096 ? value : value[..4050] + " … (description shortened)";
        return _descriptions[id];
    }

    /// <summary>
    /// True for an already cached id or while room remains; the following Description call then
    /// takes the slot.
    /// </summary>
    internal bool CanCapture(Guid id) => Root._descriptions.ContainsKey(id) || Root._descriptions.Count < PatternLimit;

    /// <summary>
    /// Ignores order and duplicates: ids [5, 3, 5] and [3, 5] both give "{id}:3,5".
    /// </summary>
    internal static string DivergenceKey(Guid id, IReadOnlyList<long> ids) =>
        $"{id}:{string.Join(',', ids.Distinct().Order())}";

    /// <summary>
    /// Checks parent scopes up to the root, so an already accepted divergence is not captured
    /// twice.
    /// </summary>
    internal bool HasAcceptedDivergence(string key) => _divergenceKeys.Contains(key) || (_parent?.HasAcceptedDivergence(key) ?? false);

    /// <summary>
    /// Merges a transaction's or child scope's captures. Discarded input still adds counts and
    /// examples, as rolled back and uncommitted, but contributes no divergences or dropped count.
    /// </summary>
    internal void Accept(int generation, IReadOnlyCollection<WarningPatternCapture> patterns,
        IReadOnlyList<CapturedWarning> divergences, int dropped, int omitted, bool committed)
    {
        if (generation != Root._generation)
        {
            return;
        }
        if (_scopeCompleted)
        {
            throw new InvalidOperationException("A warning transaction completed after its operation scope closed.");
        }
        _omitted += omitted;
        foreach (var source in patterns)
        {
            if (!_patterns.TryGetValue(source.FailureId, out var target))
            {
                target = new WarningPatternCapture(source.FailureId, source.Description);
                _patterns.Add(source.FailureId, target);
            }
            // Example: a discarded source with Count 3 adds 3 to Count and RolledBackCount and
            // nothing to ResolvedCount; a committed source passes on its own resolved and
            // rolled-back counts.
            target.Count += source.Count;
            target.ResolvedCount += committed ? source.ResolvedCount : 0;
            target.RolledBackCount += committed ? source.RolledBackCount : source.Count;
            target.UnnamedCount += source.UnnamedCount;
            target.DetailReadFailed |= source.DetailReadFailed;
            target.MultipleProcessingRounds |= source.MultipleProcessingRounds;
            foreach (var sample in source.Examples)
            {
                AddSample(target.Examples, sample with { Committed = committed && sample.Committed });
            }
            foreach (var sample in source.PendingExamples)
            {
                AddSample(target.PendingExamples, sample with { Committed = committed && sample.Committed });
            }
        }
        if (!committed)
        {
            return;
        }
        // Divergences new to this buffer are kept up to Limit; later ones and the source's dropped
        // count add to _dropped.
        foreach (var warning in divergences)
        {
            var key = DivergenceKey(warning.FailureId, warning.FailingElementIds);
            if (!_divergenceKeys.Contains(key))
            {
                if (_divergences.Count >= Limit)
                {
                    _dropped++;
                }
                else
                {
                    _divergenceKeys.Add(key);
                    _divergences.Add(warning);
                }
            }
        }
        _dropped += dropped;
    }

    public CapturedWarningBatch Drain()
    {
        if (_activeScope is not null)
        {
            throw new InvalidOperationException("Warning operation scopes must close before the pass report.");
        }
        // The tally maps each failure id to its total occurrence count; with no patterns and no
        // omissions the shared Empty batch is returned.
        var result = _patterns.Count > 0 || _omitted > 0
            ? new CapturedWarningBatch([.. _divergences], _patterns.ToDictionary(entry => entry.Key, entry => entry.Value.Count),
                _dropped, [.. _patterns.Values], _omitted)
            : CapturedWarningBatch.Empty;
        Clear();
        return result;
    }

    public void Clear()
    {
        // Also resets the scope stack, so earlier scope handles and transactions find a stale
        // generation and do nothing.
        _activeScope = null;
        _patterns.Clear();
        _descriptions.Clear(); _divergences.Clear(); _divergenceKeys.Clear(); _dropped = 0; _omitted = 0; _generation++;
    }

    private WarningCaptureBuffer Root => _root ?? this;

    /// <summary>
    /// Skips an example matching an existing one in committed flag and element ids, in any order.
    /// When ExampleLimit is reached, a committed example replaces the first uncommitted one;
    /// otherwise it is dropped.
    /// </summary>
    private static void AddSample(List<WarningReviewExample> samples, WarningReviewExample example)
    {
        if (samples.Any(existing => existing.Committed == example.Committed &&
            existing.ElementIds.Order().SequenceEqual(example.ElementIds.Order())))
        {
            return;
        }
        if (samples.Count < ExampleLimit)
        {
            samples.Add(example);
            return;
        }
        var candidate = example.Committed ? samples.FindIndex(existing => !existing.Committed) : -1;
        if (candidate >= 0)
        {
            samples[candidate] = example;
        }
    }
}

/// <summary>Closes an operation warning scope exactly once, committing or discarding captures.</summary>
public sealed class WarningCaptureScope : IDisposable
{
    private readonly Action<bool> _complete;
    private bool _completed;
    internal WarningCaptureScope(Action<bool> complete) => _complete = complete;
    /// <summary>
    /// Runs the close callback once; later calls, including the one from Dispose, do nothing, so
    /// Dispose alone discards.
    /// </summary>
    public void Complete(bool committed)
    {
        if (_completed)
        {
            return;
        }
        _complete(committed);
        _completed = true;
    }
    public void Dispose() => Complete(false);
}

/// <summary>Collects one provisional transaction's warning captures.</summary>
public sealed class WarningCaptureTransaction
{
    private readonly WarningCaptureBuffer _buffer;
    private readonly int _generation;
    private readonly Dictionary<Guid, WarningPatternCapture> _warnings = [];
    private readonly Dictionary<Guid, WarningPatternCapture> _resolutions = [];
    private readonly List<CapturedWarning> _divergences = [];
    private readonly HashSet<string> _resolutionKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _divergenceKeys = new(StringComparer.Ordinal);
    private int _processingRound;
    private int _dropped;
    private int _omitted;
    private int _resolutionOmitted;
    private bool _completed;

    public WarningCaptureTransaction(WarningCaptureBuffer buffer, int generation)
    {
        _buffer = buffer;
        _generation = generation;
    }

    /// <summary>
    /// Starts a new processing round; one id observed in two rounds sets MultipleProcessingRounds.
    /// </summary>
    public void BeginCallback() => _processingRound++;

    public void Observe(Guid id, bool onAllowList, Func<string> readDescription,
        Func<IReadOnlyList<long>> readIds, Func<long, string?> resolveName, Func<long, string>? uniqueId = null)
    {
        if (!_buffer.CanCapture(id))
        {
            _omitted++;
            return;
        }
        var pattern = Pattern(_warnings, id, readDescription);
        // Count starts at 0, so a first sighting never sets the flag.
        pattern.MultipleProcessingRounds |= pattern.Count > 0 && pattern.LastProcessingRound != _processingRound;
        pattern.LastProcessingRound = _processingRound;
        pattern.Count++;
        // Element ids are read only while example slots remain or for allowlisted warnings.
        var needsExample = pattern.Examples.Count < WarningCaptureBuffer.ExampleLimit;
        if (needsExample || onAllowList)
        {
            try
            {
                var ids = readIds();
                if (onAllowList)
                {
                    CaptureDivergence(id, pattern.Description, ids);
                }
                if (needsExample)
                {
                    CaptureExample(pattern, ids, resolveName, uniqueId);
                }
            }
            catch (Exception)
            {
                // A failing id reader marks the pattern and, for an allowlisted warning, counts
                // its divergence as dropped.
                pattern.DetailReadFailed = true;
                if (onAllowList)
                {
                    _dropped++;
                }
            }
        }
    }

    /// <summary>
    /// Records a resolution once per key per transaction, up to Limit keys; each new key adds one
    /// to Count and ResolvedCount.
    /// </summary>
    public void Resolve(Guid id, Func<string> readDescription, IReadOnlyList<long> elementIds,
        Func<long, string?>? resolveName = null, Func<long, string>? uniqueId = null)
    {
        if (!_buffer.CanCapture(id))
        {
            _resolutionOmitted++;
            return;
        }
        // Keeps the 16 lowest ids, with duplicates: ids [9, 2, 2] give "{id}:2,2,9".
        var key = $"{id}:{string.Join(',', elementIds.Order().Take(WarningCaptureBuffer.ElementsPerExample))}";
        if (_resolutionKeys.Contains(key))
        {
            return;
        }
        if (_resolutionKeys.Count >= WarningCaptureBuffer.Limit)
        {
            _resolutionOmitted++;
            return;
        }
        _resolutionKeys.Add(key);
        var pattern = Pattern(_resolutions, id, readDescription);
        pattern.Count++;
        pattern.ResolvedCount++;
        // Past five examples, resolutions are only counted.
        if (pattern.Examples.Count >= WarningCaptureBuffer.ExampleLimit)
        {
            return;
        }
        var examples = elementIds.Take(WarningCaptureBuffer.ElementsPerExample).ToList();
        try
        {
            pattern.Examples.Add(new WarningReviewExample(examples,
                examples.Select(resolveName ?? (_ => null)).OfType<string>().Distinct(StringComparer.Ordinal).ToList())
            {
                UniqueIds = uniqueId is null ? [] : examples.Distinct().ToDictionary(elementId => elementId, uniqueId)
            });
        }
        catch (Exception)
        {
            pattern.DetailReadFailed = true;
        }
    }

    /// <summary>
    /// The flag is set before merging, so a throw from Accept cannot lead to a second merge.
    /// </summary>
    public void Complete(bool committed)
    {
        if (_completed)
        {
            return;
        }
        _completed = true;
        _buffer.Accept(_generation, _warnings.Values, _divergences, _dropped, _omitted, committed);
        // Resolutions merge in a separate call with no divergences, adding into the same buffer
        // pattern as observed warnings of that id.
        _buffer.Accept(_generation, _resolutions.Values, [], 0, _resolutionOmitted, committed);
    }

    private void CaptureDivergence(Guid id, string description, IReadOnlyList<long> ids)
    {
        var key = WarningCaptureBuffer.DivergenceKey(id, ids);
        if (_buffer.HasAcceptedDivergence(key) || _divergenceKeys.Contains(key))
        {
            return;
        }
        if (_divergences.Count >= WarningCaptureBuffer.Limit)
        {
            _dropped++;
            return;
        }
        _divergenceKeys.Add(key);
        _divergences.Add(new CapturedWarning(id, description, ids.ToList()));
    }

    private static void CaptureExample(WarningPatternCapture pattern, IReadOnlyList<long> ids,
        Func<long, string?> resolveName, Func<long, string>? uniqueId)
    {
        try
        {
            pattern.Sample(ids, resolveName, uniqueId);
        }
        catch (Exception)
        {
            pattern.DetailReadFailed = true;
        }
    }

    /// <summary>
    /// Descriptions come from the root cache, so the reader runs at most once per id per pass.
    /// </summary>
    private WarningPatternCapture Pattern(Dictionary<Guid, WarningPatternCapture> patterns, Guid id, Func<string> read)
    {
        if (!patterns.TryGetValue(id, out var pattern))
        {
            pattern = new WarningPatternCapture(id, _buffer.Description(id, read));
            patterns.Add(id, pattern);
        }
        return pattern;
    }
}
