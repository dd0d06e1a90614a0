using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Whether a railing's path can reach the design as its own (SPEC §12 Gap 2). The
/// body's profiles are drawn from the tubes' sketches, the axis from the tubes' chained curves —
/// two reads of one stated sketch — and this judges the product the IFC export <i>actually
/// wrote</i>, matched back to the railing by its identity: which exported products carry
/// IfcRailing, whether a class was set not to export, and whether the railing's identity is
/// shared with another element. The body's matching stays per railing
/// (<see cref="RailingProfileProjectionRules"/>): there one element leaves the export as every
/// tube's body, here it stays one thing with one path.
///
/// Facts in, answer out, pure: the caller reads the host's IFC Export Setup as a table
/// (<see cref="ExportedProductRule"/>).
/// </summary>
public static class RailingAxisProjectionRules
{
    private const string DontExport = "DontExport";

    /// <summary>
    /// Null means the railing's path reaches the design. The checks run in a fixed order and the
    /// first miss wins, so each railing carries exactly one reason.
    /// </summary>
    public static UnmappedRailing? Judge(RailingExportFacts railing, IReadOnlyCollection<string> exportedClasses)
    {
        // The class is the first condition the host checks, and the writer's own product filter
        // (IFCExportElementContext.ShouldSkipElement) asks nothing else before also applying the
        // instance's own setting: DontExport typed on the instance is the lever that takes one
        // tube apart from its siblings.
        if (IsDontExport(railing.ExportAsOnInstance))
            return new UnmappedRailing(railing.Id, RailingAxisMiss.SetNotToExport, "instance");
        // An instance left at None takes its type's say (IfcExportAs.GetExportId), so only the
        // type's own DontExport reads as a verdict on the railing.
        if (IsDontExport(railing.ExportAsOnType))
            return new UnmappedRailing(railing.Id, RailingAxisMiss.SetNotToExport, "type");
        // Checked before the tally, whose GUID read can only see one product: a shared identity
        // is two products, not one. The miss names itself — the railing exports, so “nothing
        // reads a path” would describe a design the export carries.
        if (railing.IdentityShared)
            return new UnmappedRailing(railing.Id, RailingAxisMiss.SharedIdentity);
        // This is read only once the railing is known to export under an identity of its own.
        switch (ExportedProductRule.Match(exportedClasses, "IfcRailing"))
        {
            case ExportedProductMatch.None:
                return new UnmappedRailing(railing.Id, RailingAxisMiss.NotWritten);
            case ExportedProductMatch.Several:
                return new UnmappedRailing(railing.Id, RailingAxisMiss.SeveralProducts);
            case ExportedProductMatch.OtherClass:
                // OtherClass is taken to mean exactly one class was written, and Single throws
                // otherwise. That class becomes the detail the reason quotes.
                return new UnmappedRailing(railing.Id, RailingAxisMiss.NotARailing, exportedClasses.Single());
        }
        // Path and offset are judged only for a railing exported as one IfcRailing.
        if (!railing.StatablePath)
            return new UnmappedRailing(railing.Id, RailingAxisMiss.UnstatablePath);
        if (!railing.BaseOffsetReadable)
            return new UnmappedRailing(railing.Id, RailingAxisMiss.NoBaseOffset);
        return null;
    }

    /// <summary>
    /// There is one failure per kind of miss, not per railing. Two railings set DontExport on the
    /// instance and one on the type give a single failure for 3 railings, with the detail
    /// "instance, type".
    /// </summary>
    public static IReadOnlyList<IfcExportFailure> Failures(IReadOnlyList<UnmappedRailing> railings) =>
        [.. railings
            .GroupBy(railing => railing.Miss)
            .Select(group =>
            {
                // Distinct so a railing listed twice is counted once.
                var ids = group.Select(railing => railing.Id).Distinct().ToArray();
                var details = string.Join(", ", group.Select(railing => railing.Detail).Distinct(StringComparer.Ordinal));
                // The id hashes the miss's enum name, so the same miss gets the same id on every
                // run.
                return new IfcExportFailure
                {
                    FailureId = new Guid(System.Security.Cryptography.MD5.HashData(
                        System.Text.Encoding.UTF8.GetBytes($"FennoRa:railing-axis:{group.Key}"))).ToString(),
                    Severity = "Kept",
                    Description = Describe(group.Key, ids.Length, details),
                    ElementIds = ids,
                };
            })];

    /// <summary>
    /// A null setting never matches. Spaces and case are ignored, so " dontexport" counts.
    /// </summary>
    private static bool IsDontExport(string? exportAs) =>
        string.Equals(exportAs?.Trim(), DontExport, StringComparison.OrdinalIgnoreCase);

    private static string Describe(RailingAxisMiss miss, int count, string details)
    {
        // A count of 1 reads "1 railing has … its", and 3 reads "3 railings have … their".
        var single = count == 1;
        var subject = single ? "1 railing" : $"{count} railings";
        var its = single ? "its" : "their";
        var it = single ? "it" : "them";
        // The default arm covers NoBaseOffset. Any member without its own arm gets the Base Offset
        // wording.
        return miss switch
        {
            RailingAxisMiss.SetNotToExport =>
                $"{subject} {(single ? "has" : "have")} Export to IFC As set to DontExport on {its} {details}, " +
                $"so the design lacks {it}.",
            RailingAxisMiss.NotWritten =>
                $"Revit's IFC export did not write {subject}, so the design lacks {it}.",
            RailingAxisMiss.SharedIdentity =>
                $"{subject} {(single ? "shares its" : "share their")} IfcGUID with another element, so " +
                $"Lanlafen AI cannot tell which exported product is {it} and the design reads {it} without {its} path.",
            RailingAxisMiss.NotARailing =>
                $"{subject} {(single ? "exports" : "export")} as {details}, not IfcRailing, so the design " +
                $"reads {it} without {its} path.",
            RailingAxisMiss.SeveralProducts =>
                $"Several exported products carry the IFC identity of {subject}, so the design reads {it} " +
                $"without {its} path.",
            RailingAxisMiss.UnstatablePath =>
                $"{subject} {(single ? "exports" : "export")} with {its} body but without {its} path: " +
                $"the IFC railing path states only connected straight segments or arcs of one circle.",
            _ =>
                $"{subject} {(single ? "has" : "have")} no readable Base Offset, so the design reads {it} " +
                $"without {its} path.",
        };
    }
}

/// <summary>
/// Everything the projection's reasons need from Revit (resolved names, never ids).
/// </summary>
/// <param name="IdentityShared">
/// Whether the railing's IfcGUID is also some other element's parameter — the point where
/// the tally's two reads can no longer be told apart: a product pair for this one
/// railing, or the identity's only reader is some other element's product.
/// </param>
public sealed record RailingExportFacts(
    long Id,
    bool IdentityShared,
    string? ExportAsOnInstance,
    string? ExportAsOnType,
    bool StatablePath,
    bool BaseOffsetReadable);

/// <summary>
/// Member names feed each failure's id, so renaming one changes the id its failures carry.
/// </summary>
public enum RailingAxisMiss
{
    SetNotToExport,
    NotWritten,
    SharedIdentity,
    NotARailing,
    SeveralProducts,
    UnstatablePath,
    NoBaseOffset,
}

/// <param name="Detail">
/// What the host disagreed with, by its own verbatim name, in the exported order — the instance's
/// writer type asks before the type's own class does, and that order is the reason's words.
/// </param>
public readonly record struct UnmappedRailing(long Id, RailingAxisMiss Miss, string Detail = "");
