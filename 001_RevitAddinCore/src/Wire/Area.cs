using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// An area value.
/// </summary>
public sealed record Area
{
    /// <inheritdoc cref="Area"/>
    [JsonPropertyName("value")]
    public required double Value { get; init; }
}
