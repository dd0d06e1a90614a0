namespace RevitAddin.Core;

/// <summary>
/// Reads an element's changes in the design's field vocabulary, the fields the binding tracks.
/// </summary>
public interface ITrackedFieldReader
{
    /// <summary>The tracked fields of the element as it stands now.</summary>
    IReadOnlyList<ChangedField> ReadChanges(long elementId);
}
