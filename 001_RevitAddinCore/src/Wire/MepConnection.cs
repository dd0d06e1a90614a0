using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Directed link between two MEP connectors, <see cref="A"/> and <see cref="B"/>.
/// </summary>
public sealed record MepConnection : WireEntityData
{
    /// <summary>
    /// Both ends are required at construction. Record equality compares A then B, so swapping them
    /// gives an unequal record.
    /// </summary>
    [JsonPropertyName("a")]
    public required ConnectorRef A { get; init; }

    [JsonPropertyName("b")]
    public required ConnectorRef B { get; init; }
}
