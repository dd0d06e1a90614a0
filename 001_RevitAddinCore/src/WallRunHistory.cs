namespace RevitAddin.Core;

// Every wall the add-in has handed back a transaction for. Recorded per
// sourceName, not per element id: a wall re-copied from its check borrows the
// copy's id but keeps the sourceName.
public sealed class WallRunHistory
{
    /// <summary>
    /// The comparison is ordinal, so names differing only in case are different walls.
    /// </summary>
    private readonly HashSet<string> _handedBack = new(StringComparer.Ordinal);

    // How many the newest written run held, or null before any has landed.
    public int? LastRun { get; private set; }

    public bool HandedBack(string sourceName) => _handedBack.Contains(sourceName);

    public void RunHandedBack(IEnumerable<CreateWallCommand> run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Names are only ever added, so a wall stays handed back for the life of this history.
        _handedBack.UnionWith(run.Select(wall => wall.SourceName));
    }

    // Records the size of the newest run that landed.
    public void RunLanded(int size) =>
        LastRun = size;
}
