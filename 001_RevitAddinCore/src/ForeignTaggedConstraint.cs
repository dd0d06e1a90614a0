namespace RevitAddin.Core;

/// <summary>
/// The finding a foreign-tagged wall-pair constraint becomes: left untouched, read-only.
///
/// A locked dimension whose schemas carry another add-in's data is hands off and reported, because
/// deleting it would destroy data this add-in cannot restore.
/// </summary>
public static class ForeignTaggedConstraint
{
    /// <summary>The finding for a constraint whose schemas carry <paramref name="foreignSchemas"/>.</summary>
    public static InapplicableIntent Finding(
        long dimensionId,
        IReadOnlyList<string> sources,
        IReadOnlyList<string> foreignSchemas)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(foreignSchemas);
        // Both members are read by index below, as the subject and as the relation key.
        if (sources.Count != 2)
        {
            throw new ArgumentException("A wall-pair constraint has exactly two members.", nameof(sources));
        }

        // The schema names are joined into the message, so an empty list would leave its
        // parentheses empty.
        if (foreignSchemas.Count == 0)
        {
            throw new ArgumentException("A foreign-tagged constraint names its foreign schema.", nameof(foreignSchemas));
        }

        // The first member is the finding's subject. The relation key is built from the second
        // member.
        return new InapplicableIntent(
            sources[0],
            $"relation_constraint.{sources[1]}",
            "managed by Lanlafen AI",
            "kept as is",
            $"the locked dimension {dimensionId} Lanlafen AI placed between {sources[0]} and {sources[1]} carries another "
                + $"add-in's data ({string.Join(", ", foreignSchemas)}), which deleting it would destroy, so Lanlafen AI keeps it "
                + "and no longer changes or removes it; remove that data, or delete the dimension in Revit, to release them",
            "low",
            null,
            null,
            null);
    }
}
