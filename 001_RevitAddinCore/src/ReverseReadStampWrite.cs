namespace RevitAddin.Core;

/// <summary>One per-element read-stamp outcome: the element, its stamp, and <see cref="Generation"/>, the document generation the
/// stamp was written for.</summary>
public sealed record ReverseReadStampWrite(long ElementId, string Stamp, long Generation);
