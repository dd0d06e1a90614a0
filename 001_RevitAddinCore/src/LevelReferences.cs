namespace RevitAddin.Core;

/// <summary>One element's level references as the provider resolved them: the levels it rides (host for inserts, extent for floors, all its levelrefs) and its super-component - referenced levels are never stored in super-component level lists, so grouping must come from here, not Revit.</summary>
/// <param name="SuperComponentId">The element's parent component; the element rides its own levels without forming a group with them.</param>
public sealed record LevelReferences(
    long ElementId,
    IReadOnlyCollection<long> LevelIds,
    long? SuperComponentId = null);
