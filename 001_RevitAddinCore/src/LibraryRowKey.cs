namespace RevitAddin.Core;

/// <summary>
/// One source row Lanlafen AI could not deliver as asked, named by its family category and the
/// type name it asked for.
/// </summary>
public readonly record struct LibraryRowKey(string Category, string TypeName);
