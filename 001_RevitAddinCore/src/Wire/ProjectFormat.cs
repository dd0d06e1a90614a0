using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A single unit-and-precision entry of <see cref="ProjectUnitsProfile"/>,
/// e.g. <c>{"accuracy": 0.5, "notation": null, "unit": "mm"}</c>.
/// </summary>
public sealed record ProjectFormat
{
    /// <summary>
    /// Accuracy and Notation are left out of the JSON when null; Unit is required and always
    /// written.
    /// </summary>
    [JsonPropertyName("accuracy"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Accuracy { get; init; }

    [JsonPropertyName("notation"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Notation { get; init; }

    [JsonPropertyName("unit")]
    public required string Unit { get; init; }
}
