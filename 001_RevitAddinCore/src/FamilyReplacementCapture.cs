/*
 * Pairs deleted elements with added ones that name the same source, and settles those pairs in
 * budgeted, resumable steps. The capture first reads each added id's source name, then runs Match
 * once, then passes each pair to accept. Accepted pairs are recorded as matches and rejected ones
 * as held. Its cursors let repeated Advance calls resume where the limit or an interruption
 * stopped them, and HoldRemaining ends early by holding everything unmatched.
 */
namespace RevitAddin.Core;

// A delete and an add that alone name the same source are one move.
public sealed record FamilyReplacement(long DeletedId, long AddedId, ElementBindingIdentity Identity)
{
    public static IReadOnlyList<FamilyReplacement> Match(
        IReadOnlyDictionary<long, ElementBindingIdentity> deleted,
        IEnumerable<(long Id, string Source)> added)
    {
        Dictionary<string, (long Id, ElementBindingIdentity Identity)[]> bySource = deleted
            .GroupBy(pair => pair.Value.SourceName, StringComparer.Ordinal)
            .ToDictionary(group => group.Key,
                group => group.Select(pair => (pair.Key, pair.Value)).ToArray(), StringComparer.Ordinal);
        var matches = new List<FamilyReplacement>();
        foreach (IGrouping<string, (long Id, string Source)> candidate
            in added.GroupBy(item => item.Source, StringComparer.Ordinal))
        {
            // Take(2) tells one add from several without counting the whole group. A source with
            // two deletes or two adds yields no pair, so two deleted doors from one source stay
            // unmatched.
            if (bySource.TryGetValue(candidate.Key, out (long, ElementBindingIdentity)[]? removed)
                && removed.Length == 1 && candidate.Take(2).ToArray() is [var placed])
            {
                matches.Add(new FamilyReplacement(removed[0].Item1, placed.Id, removed[0].Item2));
            }
        }

        return matches;
    }
}

// Reads the added ids and settles their matches in steps bounded by a limit, resuming where
// the previous step stopped.
public sealed class FamilyReplacementCapture(long[] addedIds, IReadOnlyDictionary<long, ElementBindingIdentity> deleted)
{
    private readonly List<(long Id, string Source)> _candidates = [];
    /// <summary>
    /// This stays null until every added id has been read. It is computed once, so later calls
    /// reuse the same pair list.
    /// </summary>
    private IReadOnlyList<FamilyReplacement>? _replacements;
    private int _nextAdded;
    private int _nextReplacement;

    public Dictionary<long, FamilyReplacement> Matches { get; } = new();
    public HashSet<long> ReplacedDeleted { get; } = [];
    public HashSet<long> HeldAdded { get; } = [];
    public HashSet<long> HeldDeleted { get; } = [];
    public bool Complete { get; private set; }

    // True once the answer is exact; false when the limit or an interruption stopped it first.
    public bool Advance(int limit, ref int processed, Func<bool> interrupted,
        Func<long, string> readSourceName, Func<FamilyReplacement, bool> accept,
        Action<FamilyReplacement, bool> settled)
    {
        if (Complete)
        {
            return true;
        }

        while (_nextAdded < addedIds.Length)
        {
            // The check runs before each read. With limit 3 and five added ids, the first call
            // reads three ids and returns false, and a later call resumes at index 3 once
            // processed is below the limit again.
            if (processed >= limit || interrupted())
            {
                return false;
            }

            ++processed;
            long id = addedIds[_nextAdded];
            string placed = readSourceName(id);
            // Ids whose source name reads as null or empty are dropped and can never be matched.
            if (!string.IsNullOrEmpty(placed))
            {
                _candidates.Add((id, placed));
            }

            ++_nextAdded;
        }

        if (_replacements is null)
        {
            // Match is not charged to processed, but it still waits for budget and for no
            // interruption.
            if (processed >= limit || interrupted())
            {
                return false;
            }

            _replacements = FamilyReplacement.Match(deleted, _candidates);
        }

        while (_nextReplacement < _replacements.Count)
        {
            if (processed >= limit || interrupted())
            {
                return false;
            }

            ++processed;
            FamilyReplacement replacement = _replacements[_nextReplacement];
            bool held = accept(replacement);
            if (held)
            {
                Matches[replacement.AddedId] = replacement;
                ReplacedDeleted.Add(replacement.DeletedId);
            }
            else
            {
                HeldAdded.Add(replacement.AddedId);
                HeldDeleted.Add(replacement.DeletedId);
            }

            // The cursor moves before settled runs, so a throw from settled does not revisit this
            // pair on the next Advance.
            ++_nextReplacement;
            settled(replacement, held);
        }

        Complete = true;
        return true;
    }

    // Holds every add and delete without an accepted match and ends the capture.
    public void HoldRemaining()
    {
        // Ids already held through a rejected pair are added again without effect, since these are
        // sets.
        HeldAdded.UnionWith(addedIds.Where(id => !Matches.ContainsKey(id)));
        HeldDeleted.UnionWith(deleted.Keys.Where(id => !ReplacedDeleted.Contains(id)));
        Complete = true;
    }
}
