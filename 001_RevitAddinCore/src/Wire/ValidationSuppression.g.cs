#pragma warning disable 1591

using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>ValidationSuppression (producer → C#).</summary>
public sealed record ValidationSuppression
{
    /// <summary>code: string (producer → C#).</summary>
    [JsonPropertyName(@"code")]
    public required string Code { get; init; }

    /// <summary>reason: string (producer → C#). Optional — write null (omit) when unset.</summary>
    [JsonPropertyName(@"reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
}
