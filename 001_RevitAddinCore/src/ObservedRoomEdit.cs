namespace RevitAddin.Core;

/// <summary>
/// A room edit observed live as the person committed it: the room's unique id and key, and the name
/// and number it changed to (null when that part did not change).
/// </summary>
public sealed record ObservedRoomEdit(string UniqueId, string Key, string? Name, string? Number)
{
    /// <summary>Whether a read field of the room is this edit's name or number, with the edited value.</summary>
    public bool Matches(ChangedField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        if (!string.Equals(field.ElementGuid, Key, StringComparison.Ordinal)) return false;
        return field.Field switch
        {
            "name" => Name is not null && string.Equals(field.Value as string, Name, StringComparison.Ordinal),
            "number" => Number is not null && string.Equals(field.Value as string, Number, StringComparison.Ordinal),
            _ => false,
        };
    }

    /// <summary>
    /// An earlier and a later edit of one room as one: the later edit's values win, and a part the
    /// later edit did not change keeps the earlier value. Either may be null.
    /// </summary>
    public static ObservedRoomEdit? Combine(ObservedRoomEdit? earlier, ObservedRoomEdit? later)
    {
        if (earlier is null) return later;
        if (later is null) return earlier;
        return later with { Name = later.Name ?? earlier.Name, Number = later.Number ?? earlier.Number };
    }
}
