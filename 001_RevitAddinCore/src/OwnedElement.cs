namespace RevitAddin.Core;

/// <summary>
/// A fabrication element this console owns: the source name that drove it, the element id, and
/// the command for that element.
/// </summary>
public sealed record OwnedElement(string SourceName, long ElementId, IElementCommand Command);
