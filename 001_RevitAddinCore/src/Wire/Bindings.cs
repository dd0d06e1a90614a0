/*
 * Groups three string-keyed maps of unparsed JsonElement values as an immutable record;
 * field_owner_map and last_known are required, and inapplicable_intents is omitted from output
 * when null. ToString, GetHashCode and Equals walk the three maps in one fixed order, starting
 * from EqualityContract because the record has no base record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// The JsonElement values stay unparsed, so each reader of these maps interprets the entries
/// itself.
/// </summary>
public sealed record Bindings
{
    /// <summary>
    /// JSON property name: <c>field_owner_map</c>
    /// </summary>
    [JsonPropertyName("field_owner_map")]
    public required IReadOnlyDictionary<string, JsonElement> FieldOwnerMap { get; init; }
    /// <summary>
    /// JSON property name: <c>inapplicable_intents</c>
    /// </summary>
    [JsonPropertyName("inapplicable_intents")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, JsonElement>? InapplicableIntents { get; init; }
    /// <summary>
    /// JSON property name: <c>last_known</c>
    /// </summary>
    [JsonPropertyName("last_known")]
    public required IReadOnlyDictionary<string, JsonElement> LastKnown { get; init; }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("Bindings");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly used up, so deeply
        // nested ToString calls stop with that exception rather than overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("FieldOwnerMap = ");
        builder.Append(FieldOwnerMap);
        builder.Append(", InapplicableIntents = ");
        builder.Append(InapplicableIntents);
        builder.Append(", LastKnown = ");
        builder.Append(LastKnown);
        return true;
    }

    public override int GetHashCode()
    {
        // Seeds the hash with EqualityContract, always typeof(Bindings) for this sealed record,
        // then folds in each map's own GetHashCode, using 0 for a null InapplicableIntents.
        return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<IReadOnlyDictionary<string, JsonElement>>.Default.GetHashCode(FieldOwnerMap)) * -1521134295 + EqualityComparer<IReadOnlyDictionary<string, JsonElement>?>.Default.GetHashCode(InapplicableIntents)) * -1521134295 + EqualityComparer<IReadOnlyDictionary<string, JsonElement>>.Default.GetHashCode(LastKnown);
    }

    public bool Equals(Bindings? other)
    {
        // Checks null and EqualityContract before reading other's maps, which are compared through
        // their own Equals; this method does not walk their entries.
        return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<IReadOnlyDictionary<string, JsonElement>>.Default.Equals(FieldOwnerMap, other.FieldOwnerMap) && EqualityComparer<IReadOnlyDictionary<string, JsonElement>?>.Default.Equals(InapplicableIntents, other.InapplicableIntents) && EqualityComparer<IReadOnlyDictionary<string, JsonElement>>.Default.Equals(LastKnown, other.LastKnown));
    }

    /// <summary>
    /// Backs with-expressions; the three map references are copied, so the copy shares the same
    /// dictionaries.
    /// </summary>
    [SetsRequiredMembers]
    private Bindings(Bindings original)
    {
        FieldOwnerMap = original.FieldOwnerMap;
        InapplicableIntents = original.InapplicableIntents;
        LastKnown = original.LastKnown;
    }

    public Bindings()
    {
    }
}
