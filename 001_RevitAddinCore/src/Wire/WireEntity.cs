/*
 * Holds one entity as a string type tag, an optional name and an undecoded JSON payload, so a
 * reader can look at Type before deciding how to decode Data. Type and Data are required; Name is
 * left out of written JSON when null. Equality, hashing and printing cover all three properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One entity on the wire: its type tag, an optional name, and its data as raw JSON.
/// </summary>
public sealed record WireEntity
{
    /// <summary>
    /// The entity's data, kept as raw JSON; its shape depends on <see cref="Type"/>.
    /// </summary>
    [JsonPropertyName("data")]
    public required JsonElement Data { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(@"WireEntity");
        builder.Append(@" { ");
        if (PrintMembers(builder))
        {
            builder.Append(@" ");
        }
        builder.Append('}');
        return builder.ToString();
    }
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // printing deeply nested records. Data prints through JsonElement.ToString, which gives
        // the raw JSON text for objects and arrays.
        global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(@"Data = ");
        builder.Append(Data.ToString());
        builder.Append(@", Name = ");
        builder.Append((object?)Name);
        builder.Append(@", Type = ");
        builder.Append((object)Type);
        return true;
    }
    /// <summary>
    /// Starts from the hash of EqualityContract, matching the type check in Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return ((EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<JsonElement>.Default.GetHashCode(Data)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Type);
    }
    /// <summary>
    /// Requires the same runtime type via EqualityContract before comparing properties. JsonElement
    /// does not override Equals, so Data matches by the element's fields rather than by its JSON
    /// text. Two separately parsed copies of the same JSON therefore compare unequal.
    /// </summary>
    public bool Equals(WireEntity? other)
    {
        return ((object)this == other || (other is not null
            && EqualityContract == other.EqualityContract
            && global::System.Collections.Generic.EqualityComparer<global::System.Text.Json.JsonElement>.Default.Equals(Data, other.Data)
            && global::System.Collections.Generic.EqualityComparer<string?>.Default.Equals(Name, other.Name)
            && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(Type, other.Type)));
    }
    /// <summary>
    /// Plain assignment copy used by with expressions; the copied Data still refers to the same
    /// underlying JSON document.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private WireEntity(WireEntity original)
    {
        Data = original.Data;
        Name = original.Name;
        Type = original.Type;
    }
    public WireEntity()
    {
    }
}
