using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// What counts as model content when deciding whether a model is empty.
/// </summary>
/// <remarks>
/// Elements are filtered by numeric category id rather than by name, so the rule does not
/// depend on the build's category names.
/// </remarks>
public static class DocumentContentRule
{
    /// <summary>
    /// A model-category element with a bounding box counts as content, unless its
    /// category is one Lanlafen AI never touches.
    /// </summary>
    public static bool CountsAsContent(
        bool isModelCategory, long builtInCategoryId, bool hasBoundingBox) =>
        isModelCategory && hasBoundingBox
        && !NonContentCategoryIds.Contains(builtInCategoryId);

    /// <summary>
    /// Categories whose elements never count as content.
    /// </summary>
    public static IReadOnlySet<long> NonContentCategoryIds { get; } =
        new HashSet<long>
        {
            -2000240,
            -2000220,
            -2000530,
            -2006000,
            -2001271,
            -2001272,
            -2003101,
            -2009609,
            -2009610,
            -2000278,
            -2000977,
            -2000500,
            -2000301,
            -2000193,
        };
}
