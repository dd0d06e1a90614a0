using System.Security.Cryptography;
using System.Text;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public static class ExportedProductRule
{
    /// <summary>
    /// Zero and several classes are settled before the class check, so requiredClass matters only
    /// for exactly one class, compared ignoring case.
    /// </summary>
    public static ExportedProductMatch Match(
        IReadOnlyCollection<string> exportedClasses,
        string? requiredClass = null) => exportedClasses.Count switch
    {
        0 => ExportedProductMatch.None,
        > 1 => ExportedProductMatch.Several,
        _ when requiredClass != null
            && !string.Equals(exportedClasses.Single(), requiredClass, StringComparison.OrdinalIgnoreCase)
            => ExportedProductMatch.OtherClass,
        _ => ExportedProductMatch.Unique,
    };

    /// <summary>Names the products that exist only because of this call — the ones it placed — so the
    /// error does not describe the user's own model as the cause. <c>null</c> when there are none.</summary>
    public static IfcExportFailure? OwnedMisses(
        string carrier,
        IReadOnlyList<ExportedProductMiss> misses)
    {
        // An element reported twice counts once, and its first entry's Match decides its group.
        var owned = misses.DistinctBy(miss => miss.Id).ToArray();
        if (owned.Length == 0) return null;

        var detail = string.Join(", and ", owned
            .GroupBy(miss => miss.Match)
            .Select(group => $"{Cause(group.Key)} the identity of {group.Count()}"));
        // For example, three misses read "3 elements … lack their".
        var subject = owned.Length == 1 ? "1 element Lanlafen AI created lacks its" : $"{owned.Length} elements Lanlafen AI created lack their";

        return new IfcExportFailure
        {
            FailureId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"FennoRa:owned-product:{carrier}"))).ToString(),
            Severity = "Error",
            Description = $"{subject} {carrier} in the IFC: {detail}.",
            ElementIds = [.. owned.Select(miss => miss.Id)],
        };
    }

    /// <summary>
    /// Any value other than None or Several gets the other-class wording.
    /// </summary>
    private static string Cause(ExportedProductMatch match) => match switch
    {
        ExportedProductMatch.None => "no exported product carries",
        ExportedProductMatch.Several => "several carry",
        _ => "a product of another class carries",
    };
}

/// <param name="Id">The Revit id.</param>
/// <param name="Match">Why the exported IFC does not carry the product's identity — and so who is to blame.</param>
public readonly record struct ExportedProductMiss(long Id, ExportedProductMatch Match);
