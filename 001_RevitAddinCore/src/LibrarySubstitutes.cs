namespace RevitAddin.Core;

/// <summary>
/// The source names whose loads the host substituted with a library family — keyed by name, each to its substituted row.
/// </summary>
/// <remarks>
/// Every access goes through one lock, so callers on different threads see one consistent set.
/// </remarks>
public sealed class LibrarySubstitutes
{
    /// <summary>
    /// Ordinal keys mean source names differing only in case are tracked separately.
    /// </summary>
    private readonly Dictionary<string, LibraryRowKey> _rowKeyBySource = new(StringComparer.Ordinal);

    /// <summary>Records the row <paramref name="command"/>'s source was substituted with, or forgets the source when there is none.</summary>
    public void Record(IElementCommand command, InapplicableIntent substitutionRow)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_gate)
        {
            // Recording without a usable row key also removes any earlier row for that source, so
            // a stale substitution is not reported.
            if (substitutionRow is not null && LibraryFamilyLoading.RowKey(command) is { } key)
            {
                _rowKeyBySource[command.SourceName] = key;
            }
            else
            {
                // Nothing substituted, or no row key for it: nothing to track.
                _rowKeyBySource.Remove(command.SourceName);
            }
        }
    }

    /// <summary>Drops whatever was recorded for <paramref name="sourceName"/>.</summary>
    public void Forget(string sourceName)
    {
        lock (_gate)
        {
            // Removing an absent name is a no-op; a null name throws from the dictionary.
            _rowKeyBySource.Remove(sourceName);
        }
    }

    /// <summary>
    /// True when any recorded source substituted with <paramref name="rowKey"/> passes <paramref name="isPlaced"/>.
    /// The check runs outside the lock and stops at the first placed source.
    /// </summary>
    public bool AnyUnder(LibraryRowKey rowKey, Func<string, bool> isPlaced)
    {
        ArgumentNullException.ThrowIfNull(isPlaced);
        List<string> names;
        lock (_gate)
        {
            // The names are snapshotted under the lock. A source recorded or forgotten after this
            // point is not seen by this call.
            names = _rowKeyBySource.Where(entry => entry.Value == rowKey).Select(entry => entry.Key).ToList();
        }

        // isPlaced runs without the lock, so a slow or reentrant callback does not hold up other
        // callers.
        return names.Any(isPlaced);
    }

    private readonly object _gate = new();
}
