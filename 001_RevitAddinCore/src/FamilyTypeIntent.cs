namespace RevitAddin.Core;

/// <summary>
/// A family/type intent row.
/// </summary>
public sealed record FamilyTypeIntent(string Category, string IfcType, string Family, string TypeName);
