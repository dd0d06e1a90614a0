#pragma warning disable 1591

using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>Vector (producer → C#).</summary>
public sealed record Vector
{
    /// <summary>x: double (producer → C#).</summary>
    [JsonPropertyName(@"x")]
    public required double X { get; init; }

    /// <summary>y: double (producer → C#).</summary>
    [JsonPropertyName(@"y")]
    public required double Y { get; init; }

    /// <summary>z: double (producer → C#). Optional — write null (omit) when unset.</summary>
    [JsonPropertyName(@"z"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Z { get; init; }
}
