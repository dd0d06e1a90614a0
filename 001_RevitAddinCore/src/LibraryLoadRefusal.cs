namespace RevitAddin.Core;

/// <summary>A command whose named type no catalog row of its library family could serve, and why.</summary>
public sealed record LibraryLoadRefusal(IElementCommand Command, string Reason);
