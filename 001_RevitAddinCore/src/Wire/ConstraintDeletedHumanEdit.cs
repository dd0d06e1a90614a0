/*
 * Records a human edit that deleted a constraint, giving its kind and member strings, with a type
 * tag that defaults to "constraint_deleted".
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record ConstraintDeletedHumanEdit : IHumanEdit
{
    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("members")]
    public required IReadOnlyList<string> Members { get; init; }

    [JsonPropertyName("type")]
    public string Type { get; init; } = "constraint_deleted";

    [SetsRequiredMembers]
    private ConstraintDeletedHumanEdit(ConstraintDeletedHumanEdit original)
    {
        Kind = original.Kind;
        // Copies the list reference, so a `with` copy shares the same Members instance as the
        // original.
        Members = original.Members;
        Type = original.Type;
    }

    public ConstraintDeletedHumanEdit()
    {
    }
}
