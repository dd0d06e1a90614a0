using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// A document's linked model instances: its levels-picker inventory rows, and
/// one instance's live facts after an export.
/// </summary>
internal static class RevitLinkInstanceReader
{
    /// <summary>Every link instance the document holds, nested or not, loaded or not.</summary>
    internal static IReadOnlyList<LinkInstanceFacts> Read(Document host)
    {
        ArgumentNullException.ThrowIfNull(host);
        using var collector = new FilteredElementCollector(host);
        var links = new List<LinkInstanceFacts>();
        // Materialised inside AddRange, before the collector is disposed.
        links.AddRange(collector
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .Select(instance => Facts(host, instance)));
        return links.AsReadOnly();
    }

    private static LinkInstanceFacts Facts(Document host, RevitLinkInstance instance)
    {
        // Null when the type id does not resolve to a link type; the name then falls back to the
        // instance's.
        RevitLinkType type = host.GetElement(instance.GetTypeId()) as RevitLinkType;
        // The link document is only asked for when the type reports Loaded; otherwise the
        // link-derived facts stay unset and no version is read.
        Document link = type is not null
                           && type.GetLinkedFileStatus() == LinkedFileStatus.Loaded
            ? instance.GetLinkDocument()
            : null;

        Transform total = instance.GetTotalTransform();
        var placement = LinkInstanceReading.RowMajorMeters(
            Point(total.Origin), Point(total.BasisX), Point(total.BasisY), Point(total.BasisZ));

        // DocumentVersion is "valid only when the link is loaded", which a
        // non-null link already requires.
        return new LinkInstanceFacts(
            instance.UniqueId,
            type?.UniqueId,
            link?.ProjectInformation?.UniqueId,
            link?.CreationGUID ?? Guid.Empty,
            type?.Name ?? instance.Name,
            link is not null,
            type?.IsNestedLink == true,
            placement,
            link is null ? null : VersionStamp(link));
    }

    private static string VersionStamp(Document link)
    {
        // May be null, and the stamp is then null too.
        DocumentVersion version = Document.GetDocumentVersion(link);
        return version is null
            ? null
            : LinkInstanceReading.VersionStamp(version.VersionGUID, version.NumberOfSaves);
    }

    private static PointXYZ Point(XYZ value) => new(value.X, value.Y, value.Z);
}
