/*
 * Holds one IFC export failure as an immutable record whose four required properties map to
 * snake_case JSON keys. Each property fronts a private readonly field. Equality, hashing, printing
 * and copying read those fields directly, and EqualityContract takes part in both the equality and
 * hash checks.
 */
namespace RevitAddin.Core.Wire;

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One failure from the IFC export's own status/diagnostics.
/// </summary>
public sealed record IfcExportFailure
{
    /// <summary>
    /// Human-readable failure description.
    /// </summary>
    [JsonPropertyName("description")]
    public required string Description
    {
        get => _description;
        init => _description = value;
    }

    /// <summary>
    /// Revit element ids involved, for traceability back into the source model.
    /// </summary>
    [JsonPropertyName("element_ids")]
    public required IReadOnlyList<long> ElementIds
    {
        get => _elementIds;
        init => _elementIds = value;
    }

    /// <summary>
    /// Stable failure-kind identifier.
    /// </summary>
    [JsonPropertyName("failure_id")]
    public required string FailureId
    {
        get => _failureId;
        init => _failureId = value;
    }

    /// <summary>
    /// Failure severity: 'error' or 'warning'.
    /// </summary>
    [JsonPropertyName("severity")]
    public required string Severity
    {
        get => _severity;
        init => _severity = value;
    }

    private readonly string _description;
    private readonly IReadOnlyList<long> _elementIds;
    private readonly string _failureId;
    private readonly string _severity;

    /// <summary>
    /// Fixed to this sealed type, so it adds the same term to every hash and always matches in
    /// Equals.
    /// </summary>
    private Type EqualityContract
    {
        get => typeof(IfcExportFailure);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("IfcExportFailure");
        stringBuilder.Append(" { ");
        // PrintMembers always returns true, which gives "IfcExportFailure { Description = ...,
        // Severity = ... }" with a space before the closing brace.
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Description = ");
        builder.Append((object?)Description);
        builder.Append(", ElementIds = ");
        // A list prints through its own ToString, which for List<long> or long[] is a type name,
        // not the ids.
        builder.Append((object?)ElementIds);
        builder.Append(", FailureId = ");
        builder.Append((object?)FailureId);
        builder.Append(", Severity = ");
        builder.Append((object?)Severity);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Seeds with the contract's hash, then for each field multiplies by -1521134295 and adds
        // that field's hash. The products leave int range and wrap in the default unchecked
        // context.
        return (((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_description)) * -1521134295) + EqualityComparer<IReadOnlyList<long>>.Default.GetHashCode(_elementIds)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_failureId)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_severity);
    }

    /// <inheritdoc/>
    public bool Equals(IfcExportFailure? other)
    {
        // Comparison stops at the first differing field. ElementIds uses the list's own Equals,
        // which for List<long> and arrays is reference identity, so equal ids held in separate
        // lists compare unequal.
        return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(_description, other._description) && EqualityComparer<IReadOnlyList<long>>.Default.Equals(_elementIds, other._elementIds) && EqualityComparer<string>.Default.Equals(_failureId, other._failureId) && EqualityComparer<string>.Default.Equals(_severity, other._severity));
    }

    /// <summary>
    /// Copies the fields for with-expressions, and the copy shares the same ElementIds list.
    /// SetsRequiredMembers lets it run without setting the required properties again.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private IfcExportFailure(IfcExportFailure original)
    {
        _description = original._description;
        _elementIds = original._elementIds;
        _failureId = original._failureId;
        _severity = original._severity;
    }

    /// <inheritdoc/>
    public IfcExportFailure()
    {
    }
}
