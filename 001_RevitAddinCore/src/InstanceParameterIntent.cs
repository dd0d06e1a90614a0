using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// A family parameter the design pins on a placed instance (`ParameterSet`), applied by name. Exactly one payload
/// field is set, by <see cref="Kind"/>.
/// </summary>
public sealed record InstanceParameterIntent(
    string Name,
    string Kind,
    bool BoolValue = false,
    double NumberValue = 0,
    string? StringValue = null)
{
    /// <summary>
    /// A raw `ParameterSet` object into typed intents, in ordinal name order — or null when nothing in it is
    /// usable. Each value's JSON kind selects the shape (`bool`, `number`, `string`); a blank name, a
    /// non-finite number or any other value is omitted so peer values still drive the instance.
    /// </summary>
    public static EquatableArray<InstanceParameterIntent>? Parse(
        IReadOnlyDictionary<string, JsonElement>? raw)
    {
        if (raw is null || raw.Count == 0)
        {
            return null;
        }

        var items = new List<InstanceParameterIntent>();
        // Ordinal ordering makes the result independent of the dictionary's own order.
        foreach ((string name, JsonElement value) in raw.OrderBy(
            pair => pair.Key, StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // Null, object and array values match no case and are dropped.
            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                case JsonValueKind.False:
                    items.Add(new InstanceParameterIntent(
                        name, "bool", BoolValue: value.GetBoolean(), NumberValue: 0));
                    break;
                case JsonValueKind.Number:
                    if (!value.TryGetDouble(out double number) || !double.IsFinite(number))
                    {
                        // This continue moves on to the next pair, so an unusable number adds
                        // nothing.
                        continue;
                    }

                    items.Add(new InstanceParameterIntent(
                        name, "number", NumberValue: number));
                    break;
                case JsonValueKind.String:
                    items.Add(new InstanceParameterIntent(
                        name, "string", StringValue: value.GetString() ?? ""));
                    break;
            }
        }

        // This returns null rather than an empty array when no entry survived, the same result as
        // empty input.
        return items.Count == 0 ? null : new EquatableArray<InstanceParameterIntent>(items);
    }
}
