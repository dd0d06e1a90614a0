namespace RevitAddin.Core;

/// <summary>
/// Answers questions about a <see cref="Wire.ModelSnapshot"/> that more than one coordinator
/// needs, so that each does not carry its own copy of the same reasoning.
/// </summary>
public static class ModelSnapshotExtensions
{
    /// <summary>
    /// Whether any entity in this snapshot has a non-blank name; without one the
    /// connection cannot match anything in the model against it.
    /// </summary>
    public static bool HasNamedEntities(this Wire.ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Whitespace-only names count as unnamed, and a snapshot with no entities yields false.
        return snapshot.Entities.Any(entity => !string.IsNullOrWhiteSpace(entity.Name));
    }
}
