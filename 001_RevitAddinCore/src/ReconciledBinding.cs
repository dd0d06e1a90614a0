namespace RevitAddin.Core;

/// <summary>One mapping row bound to an element: the source that drives it, the live
/// element, and the command for that element.</summary>
public sealed record ReconciledBinding(string SourceName, long ElementId, IElementCommand Command);
