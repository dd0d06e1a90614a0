using System.Text.Json.Nodes;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Whether the evidence an accepted checkpoint recorded for a destructive element still stands for
/// the element as it reads now, once a person's edit that the managed program absorbed is set aside.
/// </summary>
internal static class AbsorbedEditEvidence
{
    /// <summary>
    /// A re-derived host is accepted only when the masked reading the checkpoint recorded equals the
    /// masked reading now; without a recorded destructive or masked reading nothing is accepted.
    /// </summary>
    internal static bool AcceptsReDerivedHost(string? acceptedDestructive, string? acceptedMasked, string? currentMasked)
        => acceptedDestructive is not null && acceptedMasked is not null && currentMasked is not null
            && NativeStateComparison.Same(acceptedMasked, currentMasked);

    /// <summary>
    /// An absorbed edit is accepted when the recorded reading and the current one agree on
    /// everything but the fields the edit was absorbed into.
    /// </summary>
    internal static bool AcceptsAbsorbedEdit(string? acceptedDestructive, string? acceptedEvidence, string? currentEvidence,
        IReadOnlyCollection<string> absorbedFields)
    {
        if (acceptedDestructive is null || acceptedEvidence is null || currentEvidence is null || absorbedFields.Count == 0)
            return false;
        return NativeStateComparison.Same(Without(acceptedEvidence, absorbedFields), Without(currentEvidence, absorbedFields));
    }

    private static string Without(string evidence, IReadOnlyCollection<string> fields)
    {
        if (JsonNode.Parse(evidence) is not JsonObject reading) return evidence;
        foreach (string field in fields) reading.Remove(field);
        return reading.ToJsonString();
    }
}
