/*
 * Shared helpers for the wire JSON converters. They read values that must not be null, check token
 * and property kinds, pick a union member by the keys an object carries, and read and write enums
 * as integers naming a defined member. Read failures surface as JsonException naming the type or
 * union.
 */
using System.Globalization;
using System.Text.Json;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Helpers for the wire JSON converters, among them <see cref="ReadByKeys{T}"/>'s
/// object-reading mechanics for unions.
/// </summary>
internal static class WireJson
{
    /// <summary>
    /// A JSON null deserializes to null and is turned into a JsonException here.
    /// </summary>
    internal static T Read<T>(JsonElement element, JsonSerializerOptions? options = null)
        => JsonSerializer.Deserialize<T>(element, options)
            ?? throw new JsonException(typeof(T).Name + " cannot be null");

    internal static string ReadString(ref Utf8JsonReader reader, string typeName)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"{typeName} expects a JSON string, not {reader.TokenType}");
        }

        return reader.GetString()!;
    }

    /// <summary>
    /// Returns null in three cases: the element is not an object, the property is missing, or its
    /// value is not a string.
    /// </summary>
    internal static string? StringProperty(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    internal static bool HasAnyProperty(JsonElement element, string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out _))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks every member rather than stopping at the first match, so an object carrying keys of
    /// two members is rejected. Example with members A ["a"] and B ["b"]: {"a":1} reads as A, and
    /// {"a":1,"b":2} throws. {} or any non-object goes to the fallback, or throws when no fallback
    /// is given.
    /// </summary>
    internal static T ReadByKeys<T>(
        JsonElement element,
        JsonSerializerOptions options,
        string unionName,
        (string[] Keys, Func<JsonElement, JsonSerializerOptions, T> Read)[] members,
        Func<JsonElement, JsonSerializerOptions, T>? fallback = null)
    {
        (string[] Keys, Func<JsonElement, JsonSerializerOptions, T> Read)? chosen = null;
        foreach (var member in members)
        {
            if (!HasAnyProperty(element, member.Keys))
            {
                continue;
            }

            if (chosen is not null)
            {
                throw new JsonException(unionName + ": keys of more than one member are present");
            }

            chosen = member;
        }

        // The key array of the chosen tuple is discarded, so the fallback gets a null one.
        var (_, read) = chosen
            ?? (fallback is { } known
                ? (null!, known)
                : throw new JsonException(unionName + ": the keys of no member are present"));
        return read(element, options);
    }

    /// <summary>
    /// Accepts only integer tokens within Int32 range that name a defined member. For example, 2.5
    /// fails TryGetInt64, 3000000000 fails the range check, and a combination of flag values fails
    /// IsDefined.
    /// </summary>
    internal static TEnum ReadDefinedInteger<TEnum>(ref Utf8JsonReader reader)
        where TEnum : struct, Enum
    {
        if (reader.TokenType != JsonTokenType.Number
            || !reader.TryGetInt64(out var raw)
            || raw is < int.MinValue or > int.MaxValue)
        {
            throw new JsonException($"{typeof(TEnum).Name} expects a JSON integer, not {reader.TokenType}");
        }

        var value = (TEnum)Enum.ToObject(typeof(TEnum), raw);
        return Enum.IsDefined(value)
            ? value
            : throw NoMember(typeof(TEnum).Name, raw.ToString(CultureInfo.InvariantCulture));
    }

    internal static void WriteDefinedInteger<TEnum>(
        Utf8JsonWriter writer, TEnum value)
        where TEnum : struct, Enum
    {
        // Writing an undefined value throws ArgumentOutOfRangeException, not JsonException;
        // defined values are written as Int64.
        if (!Enum.IsDefined(value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(value), value, typeof(TEnum).Name + " has no such member");
        }

        writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
    }

    internal static JsonException NoMember(string typeName, string? value)
        => new(value is null
            ? typeName + " has no member for a missing tag"
            : typeName + " has no member for \"" + value + "\"");
}
