using System.Text.Json;

using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>Decides whether Lanlafen AI may author a system's <see cref="MepSystem.PropertySets"/>, read from the <c>FennoRa_Ownership</c> claim:
/// a system with no claim, or one whose claim names Lanlafen AI as its owner, may be authored; a claim that cannot be read counts as foreign.</summary>
public static class MepSystemOwnership
{
    /// <summary>
    /// The claim is read from this property set; the set's absence counts as no claim.
    /// </summary>
    private const string OwnershipPset = "FennoRa_Ownership";
    /// <summary>
    /// Owner names are matched after trimming and lower-casing, so " Lanlafen-AI " matches; a blank
    /// owner passes this set but fails the global-id check.
    /// </summary>
    private static readonly HashSet<string> FennoRaOwnerNames = new(["", "lanlafen ai", "fennora", "lanlafen-ai"], StringComparer.Ordinal);

    /// <summary>True when Lanlafen AI may author <paramref name="system"/>'s property sets. A system without an IFC global id needs no claim;
    /// one with a global id needs a claim that names Lanlafen AI as its owner.</summary>
    public static bool MayBeAuthored(MepSystem system)
    {
        ArgumentNullException.ThrowIfNull(system);
        var claim = system.PropertySets?.GetValueOrDefault(OwnershipPset);
        // With a global id, a missing claim or a claim whose Owner is absent or blank yields
        // false, since Owner then gives "".
        return string.IsNullOrEmpty(system.IfcGlobalId) ? ClaimAllows(claim) : ClaimAllows(claim) && Owner(claim) != "";
    }

    private static bool ClaimAllows(IReadOnlyDictionary<string, JsonElement>? claim)
        => claim is null || claim.GetValueOrDefault("Owned").ValueKind != JsonValueKind.False && Owner(claim) is { } owner && FennoRaOwnerNames.Contains(owner.ToLowerInvariant());

    /// <summary>
    /// Null claim or no "Owner" key gives ""; a non-string Owner gives null; a string gives its
    /// trimmed text.
    /// </summary>
    private static string? Owner(IReadOnlyDictionary<string, JsonElement>? claim)
        => claim is not null && claim.TryGetValue("Owner", out var owner) ? owner.ValueKind == JsonValueKind.String ? owner.GetString()!.Trim() : null : "";
}
