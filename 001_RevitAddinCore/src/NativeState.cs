using System.Globalization;
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>The first difference between two native element states, found field by field and row by row, with every reported
/// value bounded and serialization-escaped.</summary>
public sealed record NativeStateDifference(string Path, string Before, string After, string? Delta) {
    private const int ScalarTextLimit = 64;
    private const int PathLimit = 256;
    private const string Truncation = "[truncated]";

    /// <summary>Names the deviation for the notice: its bounded, serialization-escaped path, the values before and after, the
    /// numeric delta when there is one, the source name and whether the element was created in this operation.</summary>
    public string Describe(string? sourceName, bool createdInOperation) {
        // Escaping runs over one bounded prefix of the deviation's path: length is bounded first, the named difference is never a
        // replacement for escaping.
        string escaped = JsonSerializer.Serialize(Bound(Path, PathLimit));
        // Serializing wraps the text in quotes, which the slice strips; escaping can lengthen the
        // text past the limit, so it is bounded a second time.
        var path = Bound(escaped[1..^1], PathLimit);
        // A null or empty source name reads as "<unavailable>".
        var source = string.IsNullOrEmpty(sourceName) ? "<unavailable>" : Quote(sourceName);
        return $"{path} (before={Before}, after={After}" + (Delta is null ? "" : ", delta=" + Delta)
            + $"; source={source}; created_in_operation={(createdInOperation ? "true" : "false")})";
    }

    /// <summary>The stored native class and category of one state: a null field reads as "none", and an absent field or a state
    /// that is no object as "unknown".</summary>
    public static (string Mechanism, string Category) KindBefore(string state)
    {
        // Input that is not valid JSON throws JsonException.
        using var document = JsonDocument.Parse(state);
        var root = document.RootElement;
        string Field(string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.Null ? "none" : value.ToString()
            : "unknown";
        return (Field("nativeClass"), Field("category"));
    }

    public static NativeStateDifference? Between(string before, string after, IReadOnlyDictionary<string, string>? sectionWitnesses = null,
        bool withinRoundOff = false)
    {
        if (sectionWitnesses is not null)
        {
            (before, after) = NativeStateComparison.ReElevatedLevelReadings(before, after, sectionWitnesses);
        }
        // With section witnesses, the rewritten readings must match as exact text.
        if (withinRoundOff ? NativeStateComparison.SameWithinRoundOff(before, after) : sectionWitnesses is not null ? before == after : NativeStateComparison.Same(before, after))
        {
            return null;
        }

        using var left = JsonDocument.Parse(before);
        using var right = JsonDocument.Parse(after);
        return First(left.RootElement, right.RootElement, "state", withinRoundOff);
    }

    public static NativeStateDifference First(JsonElement before, JsonElement after, string path = "state") =>
        First(before, after, path, false);

    private static NativeStateDifference First(JsonElement before, JsonElement after, string path, bool withinRoundOff)
    {
        if (before.ValueKind != after.ValueKind)
        {
            return At(path, before, after);
        }

        if (before.ValueKind == JsonValueKind.Object)
        {
            // The difference found first follows the field order of the before state; a field
            // missing afterwards reads as "<missing>" because a default element is Undefined.
            foreach (var field in before.EnumerateObject())
            {
                var childPath = path + "." + field.Name;
                if (!after.TryGetProperty(field.Name, out var otherField))
                {
                    return At(childPath, field.Value, default);
                }

                // Only the descent into a field named withinRoundOff gains tolerance; the
                // comparison on the next line still uses the caller's flag.
                var fieldWithinRoundOff = withinRoundOff || field.Name == "withinRoundOff";
                if (!NativeStateComparison.SameProperty(field.Name, field.Value, otherField, withinRoundOff))
                {
                    if (field.Name == "rowsOnBothSides" &&
                        NativeStateComparison.RowsShownOnBothSides(field.Value, otherField) is { } rows)
                    {
                        var (label, previousRow, currentRow) = rows.First(row =>
                            !NativeStateComparison.Same(row.Before, row.After, withinRoundOff));
                        return First(previousRow, currentRow, $"{childPath}[{label}]", withinRoundOff);
                    }

                    return First(field.Value, otherField, childPath, fieldWithinRoundOff);
                }
            }

            // Fields present only afterwards are reported only after every shared field matched.
            foreach (var field in after.EnumerateObject())
            {
                if (!before.TryGetProperty(field.Name, out _))
                {
                    return At(path + "." + field.Name, default, field.Value);
                }
            }
        }
        else if (before.ValueKind == JsonValueKind.Array && before.GetArrayLength() == after.GetArrayLength() &&
                 ItemLabels(before).Order().SequenceEqual(ItemLabels(after).Order()))
        {
            // Same length and the same row labels: the first row that differs at its index names the difference, labelled when
            // it carries a label.
            for (var index = 0; index < before.GetArrayLength(); index++)
            {
                if (!NativeStateComparison.Same(before[index], after[index], withinRoundOff))
                {
                    var label = NativeStateComparison.RowLabel(before[index]);
                    var itemPath = label is null ? $"{path}[{index}]" : $"{path}[{index}:{label}]";
                    return First(before[index], after[index], itemPath, withinRoundOff);
                }
            }
        }
        else if (before.ValueKind == JsonValueKind.Array)
        {
            // Unequal lengths or label sets: the first added label is reported, then the first
            // removed one, and the whole array otherwise. Labels [A,B] against [A,C] give "[+C]".
            var priorLabels = ItemLabels(before);
            var currentLabels = ItemLabels(after);
            if (currentLabels.Except(priorLabels).FirstOrDefault() is { } added)
            {
                return At(path + "[+" + added + "]", before, after);
            }

            return priorLabels.Except(currentLabels).FirstOrDefault() is { } removed
                ? At(path + "[-" + removed + "]", before, after)
                : At(path, before, after);
        }

        return At(path, before, after);
    }

    private static NativeStateDifference At(string path, JsonElement before, JsonElement after)
    {
        string? delta = null;
        if (before.ValueKind == JsonValueKind.Number && after.ValueKind == JsonValueKind.Number &&
            before.TryGetDouble(out var beforeNumber) && after.TryGetDouble(out var afterNumber))
        {
            var value = afterNumber - beforeNumber;
            // G17 round-trips a double. A difference of finite values can overflow: 1e308 minus
            // -1e308 is infinite and reads as "unrepresentable".
            delta = double.IsFinite(value) ? value.ToString("G17", CultureInfo.InvariantCulture) : "unrepresentable";
        }

        return new(path, Scalar(before), Scalar(after), delta);
    }

    /// <summary>
    /// Strings are bounded, then escaped; other scalars keep their raw JSON text, bounded.
    /// </summary>
    private static string Scalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined => "<missing>",
        JsonValueKind.String => Quote(value.GetString()!),
        JsonValueKind.Object => "<object>",
        JsonValueKind.Array => $"<array length={value.GetArrayLength()}>",
        _ => Bound(value.GetRawText(), ScalarTextLimit),
    };

    // Escaping runs over a bounded prefix: the bound must precede the escaping, since escaping can otherwise expand
    // an attacker-chosen value without limit.
    private static string Quote(string text) => JsonSerializer.Serialize(Bound(text, ScalarTextLimit));

    /// <summary>
    /// The marker (11 characters) counts toward the limit, so the result is never longer than the
    /// limit: 64 gives 53 kept characters plus the marker. Every limit passed here must exceed the
    /// marker's length, or the slice end goes negative.
    /// </summary>
    private static string Bound(string text, int limit) =>
        text.Length > limit ? text[..(limit - Truncation.Length)] + Truncation : text;

    /// <summary>
    /// An unlabelled item stands in as its kind name, so unlabelled rows match by kind and count.
    /// </summary>
    private static string[] ItemLabels(JsonElement array) => array.EnumerateArray()
        .Select(item => NativeStateComparison.RowLabel(item) ?? item.ValueKind.ToString()).ToArray();
}

/// <summary>Answers repeated reads of one native element's state under one signature from memory. Observed changes evict the
/// states they reach and a rollback clears everything. The kept states are capped by their count and BY THEIR CHARACTERS: a
/// state larger than the remaining space is returned but not kept.</summary>
public sealed class NativeStateReadCache
{
    public const string FullState = "full";
    /// <summary>
    /// The cap counts UTF-16 characters, not bytes: 8388608 is 2^23.
    /// </summary>
    public const int MaximumKeptCharacters = 8388608;
    private const int MaximumKeptReads = 20000;

    private readonly Dictionary<(long Element, string Signature), string> _states = new();
    /// <summary>
    /// Reverse index from element to the signatures kept for it, so Evict drops every state of one
    /// id; it must name exactly the keys in _states.
    /// </summary>
    private readonly Dictionary<long, List<string>> _signatures = new();
    private readonly HashSet<long> _addedInScope = new();
    private long _revision;
    private bool _evidenceLost;
    /// <summary>
    /// Sum of the lengths of the kept states; it never exceeds MaximumKeptCharacters.
    /// </summary>
    private int _keptCharacters;

    /// <summary>How many reads the cache did not answer: each one paid a native read.</summary>
    public int NativeReads { get; private set; }

    /// <summary>How many of the native reads were reads of the full element state.</summary>
    public int WholeStateNativeReads { get; private set; }

    /// <summary>How many reads were answered from the cache without paying a native read.</summary>
    public int Hits { get; private set; }

    /// <summary>Off once the cache lost evidence it was required to keep: a connection that could not prove what it observed
    /// does not memoise on trust.</summary>
    public bool Enabled => !_evidenceLost;

    /// <summary>Why the cache was cleared, counted by reason.</summary>
    private readonly Dictionary<string, int> _clearReasons = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, int> ClearReasons => _clearReasons;

    /// <summary>The reads kept while a span was open; inside a forced-fresh span only these answer from the cache.</summary>
    private readonly HashSet<(long Element, string Signature)> _readInSpan = new();
    private int _openSpans;
    private int _forceFreshSpans;

    /// <summary>Starts a native operation: no read span may cross it, and the elements added in the scope and the span reads are
    /// forgotten.</summary>
    public void BeginOperation()
    {
        if (_openSpans > 0)
        {
            throw new InvalidOperationException("A read span cannot cross native operations.");
        }
        _addedInScope.Clear();
        _readInSpan.Clear();
        _revision++;
    }

    /// <summary>Withdraws memoised state for deleted ids: a new element may reuse a deleted id, and a state recorded for the OLD
    /// element would otherwise answer that read for the unrelated new one.</summary>
    public void DropReads(IEnumerable<long> ids)
    {
        // A read for a reused id that began before this drop is not kept.
        _revision++;
        _readInSpan.Clear();
        foreach (var id in ids)
        {
            Evict(id);
        }
    }

    /// <summary>The states currently kept, with the element and the signature each was read under.</summary>
    public IReadOnlyCollection<(long Element, string Signature, string State)> Kept
    {
        get
        {
            // A copy, so later changes to the cache leave the returned collection unchanged.
            var observations = new List<(long Element, string Signature, string State)>();
            observations.AddRange(_states.Select(kept => (kept.Key.Element, kept.Key.Signature, kept.Value)));
            return observations.AsReadOnly();
        }
    }

    /// <summary>The state of an element under a signature, answered from the cache when it may be and read natively otherwise.
    /// A read that is not <paramref name="cacheable"/> is neither kept nor reused; a <paramref name="fresh"/> read, and any read
    /// inside a forced-fresh span, is answered from the cache only when it was kept inside the open span.</summary>
    public string Read(long id, string signature, Func<string> read, bool cacheable = true, bool fresh = false)
    {
        ArgumentNullException.ThrowIfNull(read);
        var memoise = Enabled && cacheable;
        // Read as: memoise, and either a normal read outside forced-fresh spans or a key kept
        // inside the open span, and the key is present.
        if (memoise && (!fresh && _forceFreshSpans <= 0 || _readInSpan.Contains((id, signature))) &&
            _states.TryGetValue((id, signature), out var state))
        {
            Hits++;
            return state;
        }

        // A read during which a change was observed is returned to the caller but not kept: it may belong to a different
        // native state than the one the cache now stands for.
        var revisionBeforeRead = _revision;
        NativeReads++;
        if (signature == FullState)
        {
            WholeStateNativeReads++;
        }

        var observed = read();
        // Enabled is checked again because the read callback may have switched memoisation off;
        // the revision check drops reads that overlapped any change, clear or operation.
        if (memoise && revisionBeforeRead == _revision && Enabled)
        {
            Keep(id, signature, observed);
            if (_openSpans > 0)
            {
                _readInSpan.Add((id, signature));
            }
        }

        return observed;
    }

    /// <summary>Marks a span of direct reads; disposing the last open span forgets which reads were kept inside spans.</summary>
    public IDisposable BeginFreshSpan(bool forceFresh = false)
    {
        if (forceFresh)
        {
            // Reads kept EARLIER may not answer inside a forced-fresh span.
            _readInSpan.Clear();
            _forceFreshSpans++;
        }

        _openSpans++;
        return new FreshSpan(this, forceFresh);
    }

    private sealed class FreshSpan(NativeStateReadCache cache, bool forced) : IDisposable
    {
        private bool _ended;
        public void Dispose()
        {
            // A second Dispose returns early, so the span counters fall only once per span.
            if (_ended)
            {
                return;
            }

            _ended = true;
            if (forced)
            {
                cache._forceFreshSpans--;
            }

            // Spans nest; the span record is forgotten only when the outermost one ends.
            if (--cache._openSpans == 0)
            {
                cache._readInSpan.Clear();
            }
        }
    }

    /// <summary>Observes what a native operation changed BEFORE anything else reads it. An uncommitted operation forgets its added
    /// elements and clears the cache; a deletion of an element that existed before the scope clears the cache; otherwise the
    /// states of the deleted elements and of everything the added and modified elements reach are evicted, and a change whose
    /// reach is unknown clears the cache.</summary>
    public void ObserveChanges(IReadOnlyCollection<long> added, IReadOnlyCollection<long> modified,
        IReadOnlyCollection<long> deleted, Func<long, bool, IReadOnlyCollection<long>?> readsReached, bool committed = true)
    {
        ArgumentNullException.ThrowIfNull(added);
        ArgumentNullException.ThrowIfNull(modified);
        ArgumentNullException.ThrowIfNull(deleted);
        ArgumentNullException.ThrowIfNull(readsReached);
        if (!committed)
        {
            // An uncommitted operation leaves its added elements nonexistent, so they no longer
            // count as created in the scope.
            _addedInScope.ExceptWith(added);
            Clear("undo, redo or rollback");
            return;
        }

        // The revision moves even when the early return below is taken, so a read in flight across
        // this change is not kept.
        _revision++;

        _readInSpan.Clear();
        // Added ids are recorded before the deletion check, so an element both added and deleted
        // in this batch counts as created in the scope.
        _addedInScope.UnionWith(added);

        // Nothing kept, nothing to derive dependencies for: an empty cache observes only to keep the added-element record.
        if (_states.Count == 0)
        {
            return;
        }

        // An element created in this scope carries no observation from before it; any other deleted element may have reached
        // kept states through edges the deletion removed.
        if (deleted.Any(id => !_addedInScope.Contains(id)))
        {
            Clear("deleted an element that existed before");
            return;
        }

        // Every deleted id here was created in the scope, since the check above cleared otherwise.
        var affected = new HashSet<long>();
        foreach (var id in deleted)
        {
            affected.Add(id);
        }

        foreach (var (id, isAdded) in added.Select(id => (id, true)).Concat(modified.Select(id => (id, false))))
        {
            var reached = readsReached(id, isAdded);
            // One change of unknown reach clears everything and stops; the evictions gathered so
            // far are not applied.
            if (reached is null)
            {
                Clear("shared or unknown change");
                return;
            }

            affected.UnionWith(reached);
        }

        foreach (var id in affected)
        {
            Evict(id);
        }
    }

    public void Clear(string reason)
    {
        _revision++;

        // A clear of an already-empty cache forgets nothing and is not counted.
        _readInSpan.Clear();
        // The revision and span record move even when the cache is empty.
        if (_states.Count == 0)
        {
            return;
        }

        _states.Clear();
        _signatures.Clear();
        _keptCharacters = 0;
        _clearReasons[reason] = _clearReasons.GetValueOrDefault(reason) + 1;
    }

    /// <summary>The cache lost evidence an observation depended on: every state is cleared and memoisation switches off for good
    /// (see <see cref="Enabled"/>).</summary>
    public void LoseEvidence(string reason)
    {
        Clear(reason);

        // Clear counts the reason first; nothing sets _evidenceLost back, so memoisation stays
        // off.
        _evidenceLost = true;
    }

    /// <summary>Keeps one state unless the count or the character cap forbids it; an existing entry for the same key that no
    /// longer fits is dropped.</summary>
    private void Keep(long id, string signature, string state)
    {
        // An existing entry's length is credited back before the cap check: with 8388000
        // characters kept, 500 of them under this key, a 1000-character state fits because 1000 <=
        // 8388608 - 8388000 + 500.
        var retained = _states.TryGetValue((id, signature), out var old) ? old.Length : 0;

        // A same-key entry is replaced WITHOUT changing the count, so the count cap applies only to new keys.
        if ((!_states.ContainsKey((id, signature)) && _states.Count >= MaximumKeptReads) ||
            state.Length > MaximumKeptCharacters - _keptCharacters + retained)
        {
            // A rejected state also removes the old entry under its key, so a value older than the
            // one just returned to the caller is never served.
            if (_states.Remove((id, signature)))
            {
                _keptCharacters -= retained;
                _signatures[id].Remove(signature);
                if (_signatures[id].Count == 0)
                {
                    _signatures.Remove(id);
                }
            }

            return;
        }

        // The character count is adjusted before the insert, crediting back any replaced entry.
        _keptCharacters += state.Length - retained;
        if (_states.TryAdd((id, signature), state))
        {
            if (!_signatures.TryGetValue(id, out var signatures))
            {
                _signatures[id] = signatures = [];
            }

            signatures.Add(signature);
        }
        else
        {
            // A replacement keeps its signature, which is already listed for the element.
            _states[(id, signature)] = state;
        }
    }

    private void Evict(long id)
    {
        if (!_signatures.Remove(id, out var signatures))
        {
            return;
        }

        foreach (var signature in signatures)
        {
            if (_states.Remove((id, signature), out var dropped))
            {
                _keptCharacters -= dropped.Length;
            }
        }
    }
}

/// <summary>How far a native change to one element reaches the kept states, decided from the element's class.</summary>
public static class NativeStateReadReach
{
    /// <summary>The MEP run and system classes.</summary>
    public static readonly IReadOnlySet<string> RunClasses = new HashSet<string>(StringComparer.Ordinal) { "Pipe", "Duct", "FlexPipe", "FlexDuct", "CableTray", "Conduit", "PipingSystem", "MechanicalSystem" };

    /// <summary>Classes whose added elements reach only themselves.</summary>
    public static readonly IReadOnlySet<string> KeptWhenAddedClasses = new HashSet<string>(StringComparer.Ordinal) { "AppearanceAssetElement" };

    /// <summary>The reach of a change to one element:
    /// <list type="bullet">
    /// <item>a sketch host reaches itself and its sketch owner when the checkpoint model accepts it, and everything otherwise;</item>
    /// <item>an element the checkpoint model accepts, a run class, an element carrying MEP bookkeeping, and an added element that
    /// is a new type or part of one or of a kept-when-added class reach only themselves;</item>
    /// <item>anything else reaches everything.</item></list></summary>
    public static ReadReach Of(string revitClassName, bool added,
        (string OwnerClass, bool OwnerExposure)? sketchOwner = null, bool revitsBookkeeping = false,
        bool newTypeOrPartOfOne = false, bool revitsMepBookkeeping = false)
    {
        // A sketch host is decided by the checkpoint model alone, and the bookkeeping flags play
        // no part.
        if (sketchOwner is not null)
        {
            return CheckpointTouches.StaysWithinWhatItReaches(revitClassName, added, sketchOwner)
                ? ReadReach.ItselfAndItsSketchOwner : ReadReach.Every;
        }

        var checkpointTouch = CheckpointTouches.StaysWithinWhatItReaches(revitClassName, added, sketchOwner, revitsBookkeeping);

        // An element the checkpoint model accepts, a run class or MEP bookkeeping reaches only
        // itself. Otherwise a modified element reaches everything, and an added one reaches only
        // itself when it is a new type or part of one, or of a kept-when-added class.
        if (!(checkpointTouch || RunClasses.Contains(revitClassName) || revitsMepBookkeeping))
        {
            if (!added || !newTypeOrPartOfOne && !KeptWhenAddedClasses.Contains(revitClassName))
            {
                return ReadReach.Every;
            }
        }

        return ReadReach.Itself;
    }
}
