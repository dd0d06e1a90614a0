using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The arrival-time content read behind
/// <see cref="DocumentContentRule"/>: a collector of view-independent,
/// non-type, non-view elements excludes the non-content categories
/// declared there, and the document is empty when no remaining element
/// counts as content.
/// </summary>
internal static class RevitDocumentContentProbe
{
    /// <summary>
    /// Resolved once, when the type is first used; the rule's ids are cast to BuiltInCategory
    /// without any check.
    /// </summary>
    private static readonly BuiltInCategory[] NonContentCategories = RevitAddin.Core.DocumentContentRule
        .NonContentCategoryIds
        .Select(id => (BuiltInCategory)id)
        .ToArray();

    public static bool IsEmpty(Document document)
    {
        using var collector = ContentCandidates(document);
        // Any stops at the first content element, so a model with content is not scanned in full.
        return !collector.Any(CountsAsContent);
    }

    internal static FilteredElementCollector ContentCandidates(Document document) =>
        new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .WhereElementIsViewIndependent()
            .WherePasses(new ElementClassFilter(typeof(View), inverted: true))
            .WherePasses(new ElementMulticategoryFilter(NonContentCategories, inverted: true));

    internal static bool CountsAsContent(Element element)
    {
        var category = element.Category;
        // An element with no category, or with a non-model category, never counts; a missing
        // model-extent bounding box is passed on as idPreserves false.
        return category != null
               && category.CategoryType == CategoryType.Model
               && DocumentContentRule.CountsAsContent(
                   isModelCategory: true,
                   builtInCategoryId: (long)category.BuiltInCategory,
                   hasBoundingBox: element.get_BoundingBox(null) != null);
    }
}
