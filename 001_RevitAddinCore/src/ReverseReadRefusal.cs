namespace RevitAddin.Core;

/// <summary>One element's reverse read that was refused: the element, its key, the fields read, and why.</summary>
public sealed record ReverseReadRefusal(
    long ElementId,
    string ElementGuid,
    IReadOnlyList<string> Fields,
    ReverseReadRefusalReason Reason)
{
    /// <summary>The distinct field names of one element's read group, in read order.</summary>
    public static IReadOnlyList<string> FieldsOf(IEnumerable<ChangedField> group)
    {
        ArgumentNullException.ThrowIfNull(group);
        return group.Select(field => field.Field).Distinct(StringComparer.Ordinal).ToArray();
    }
}
