namespace RevitAddin.Core;

public enum FireRatingState
{
    Absent,
    Cleared,
    Hours,
    Unreadable,
    Readable,
    /// <summary>No carrier value: the same state as <see cref="Absent"/>, under the name the migration reads.</summary>
    Missing = Absent,
    /// <summary>No rating to carry: the same state as <see cref="Absent"/>, under the name the IFC export reads.</summary>
    None = Absent,
    /// <summary>A recorded clear: the same state as <see cref="Cleared"/>, under the name the IFC export reads.</summary>
    NotSpecified = Cleared,
}
