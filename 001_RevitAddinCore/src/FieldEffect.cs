namespace RevitAddin.Core;

/// <summary>
/// What writing a field does to an element's placed line: whether a retype replaces the line,
/// whether the write drives the stored value, and whether the value sits at its bound.
/// </summary>
public sealed record FieldEffect(bool RetypeReplacesLine, bool DrivesStored, bool AtBound);
