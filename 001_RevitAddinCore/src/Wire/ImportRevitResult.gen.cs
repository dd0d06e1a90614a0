/*
 * Carries an import outcome as an immutable record: two dictionaries, a success flag and a warning
 * list. Each sits behind a required init property with a snake_case JSON key. Equality, hashing,
 * printing and the copy constructor work from the private fields, and EqualityContract takes part
 * in both equality and hashing.
 */
namespace RevitAddin.Core.Wire;

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Read-back of a legacy .rte for provenance.
/// </summary>
public sealed record ImportRevitResult
{
    /// <summary>
    /// Statistic name → count for the imported elements.
    /// </summary>
    [JsonPropertyName("counts")]
    public required IReadOnlyDictionary<string, long> Counts
    {
        get => _counts;
        init => _counts = value;
    }

    /// <summary>
    /// Source element-id → provenance tag written into the target.
    /// </summary>
    [JsonPropertyName("element_tags")]
    public required IReadOnlyDictionary<string, string> ElementTags
    {
        get => _elementTags;
        init => _elementTags = value;
    }

    /// <summary>
    /// True when the import succeeded for the foundational slice.
    /// </summary>
    [JsonPropertyName("imported")]
    public required bool Imported
    {
        get => _imported;
        init => _imported = value;
    }

    /// <summary>
    /// Human-readable warnings (porosity flags, lossy conversions).
    /// </summary>
    [JsonPropertyName("warnings")]
    public required IReadOnlyList<string> Warnings
    {
        get => _warnings;
        init => _warnings = value;
    }

    /// <summary>
    /// These fields are never reassigned after construction. The collections are held by reference,
    /// though, so their contents can still change if the source collections are mutable.
    /// </summary>
    private readonly IReadOnlyDictionary<string, long> _counts;
    private readonly IReadOnlyDictionary<string, string> _elementTags;
    private readonly bool _imported;
    private readonly IReadOnlyList<string> _warnings;

    private Type EqualityContract
    {
        get => typeof(ImportRevitResult);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("ImportRevitResult");
        stringBuilder.Append(" { ");
        // PrintMembers always returns true, so the text ends with "Warnings = ... }" and a space
        // before the brace.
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
        builder.Append("Counts = ");
        // The dictionaries and the list print through their own ToString. For Dictionary<,> and
        // List<> that is the type name, not the entries.
        builder.Append((object?)Counts);
        builder.Append(", ElementTags = ");
        builder.Append((object?)ElementTags);
        builder.Append(", Imported = ");
        // The flag prints as "True" or "False".
        builder.Append(Imported.ToString());
        builder.Append(", Warnings = ");
        builder.Append((object?)Warnings);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Each field's hash is added after the running total is multiplied by -1521134295. The
        // collections contribute their own GetHashCode, which for Dictionary<,> and List<> is
        // reference based.
        return (((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<IReadOnlyDictionary<string, long>>.Default.GetHashCode(_counts)) * -1521134295) + EqualityComparer<IReadOnlyDictionary<string, string>>.Default.GetHashCode(_elementTags)) * -1521134295) + EqualityComparer<bool>.Default.GetHashCode(_imported)) * -1521134295) + EqualityComparer<IReadOnlyList<string>>.Default.GetHashCode(_warnings);
    }

    /// <inheritdoc/>
    public bool Equals(ImportRevitResult? other)
    {
        // Collections compare with their own Equals, which is reference identity for Dictionary<,>
        // and List<>. Two results with equal counts held in separate dictionaries are therefore
        // unequal, while Imported compares by value.
        return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<IReadOnlyDictionary<string, long>>.Default.Equals(_counts, other._counts) && EqualityComparer<IReadOnlyDictionary<string, string>>.Default.Equals(_elementTags, other._elementTags) && EqualityComparer<bool>.Default.Equals(_imported, other._imported) && EqualityComparer<IReadOnlyList<string>>.Default.Equals(_warnings, other._warnings));
    }

    /// <summary>
    /// Used by with-expressions, and the copy shares the original's dictionaries and list rather
    /// than duplicating them.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private ImportRevitResult(ImportRevitResult original)
    {
        _counts = original._counts;
        _elementTags = original._elementTags;
        _imported = original._imported;
        _warnings = original._warnings;
    }

    /// <inheritdoc/>
    public ImportRevitResult()
    {
    }
}
