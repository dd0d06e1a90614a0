using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// The authored identity of one reconciled room's design fields — its data members and its
/// element name — with the judgment that asks whether a live reading still holds them.
/// </summary>
public sealed record RoomDesignFields(string Name, JsonElement Data = default)
{
    /// <summary>
    /// Whether <paramref name="field"/> still holds what was authored: the name is compared
    /// directly, any other field against its string or number member in <see cref="Data"/>.
    /// A reading that cannot be canonicalized never matches.
    /// </summary>
    internal bool Matches(ChangedField field, out JsonElement current)
    {
        // Runs before the name check, so an unreadable name also fails. The out value is set even
        // when the method goes on to return false.
        if (!ReverseReadValue.TryCanonical(field.Value, out current))
            return false;
        // The name is compared by exact string equality and never goes through the field
        // equivalence rule.
        if (field.Field == "name")
            return field.Value is string name && name == Name;
        // A default Data is not an object, so a record built without data matches only its name.
        // Authored booleans, nulls, arrays and objects never match.
        if (Data.ValueKind == JsonValueKind.Object
            && Data.TryGetProperty(field.Field, out var authored)
            && authored.ValueKind is JsonValueKind.String or JsonValueKind.Number)
            return ReverseReadValue.Equivalent(field.Field, authored, current);
        return false;
    }
}
