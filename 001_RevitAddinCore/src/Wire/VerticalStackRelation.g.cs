#pragma warning disable 1591

using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>VerticalStackRelation (producer → C#).</summary>
public sealed record VerticalStackRelation : WireEntityData
{
    /// <summary>kind: const string (producer → C#).</summary>
    [JsonPropertyName(@"kind")]
    public required string Kind { get; init; }

    /// <summary>members: array of string (producer → C#).</summary>
    [JsonPropertyName(@"members")]
    public required IReadOnlyList< string > Members { get; init; }

    /// <summary>name: string (producer → C#). Optional — write null (omit) when unset.</summary>
    [JsonPropertyName(@"name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    /// <summary>stack: StackGroup (producer → C#). Optional — write null (omit) when unset.</summary>
    [JsonPropertyName(@"stack"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StackGroup? Stack { get; init; }
}
