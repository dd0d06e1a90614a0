/*
 * Holds one required double, written under the JSON key value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>One vertical position value.</summary>
public sealed record Elevation
{
    public Elevation() { }

    /// <summary>
    /// Copy constructor for with-expressions; marked as setting required Value.
    /// </summary>
    [SetsRequiredMembers]
    private Elevation(Elevation original) => Value = original.Value;

    [JsonPropertyName("value")]
    public required double Value { get; init; }
}
