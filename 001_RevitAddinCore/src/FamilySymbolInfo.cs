namespace RevitAddin.Core;

/// <summary>
/// A loaded family type's identity: its type name and its family's name.
/// </summary>
public sealed record FamilySymbolInfo(string Name, string FamilyName) : IFamilyIdentity;
