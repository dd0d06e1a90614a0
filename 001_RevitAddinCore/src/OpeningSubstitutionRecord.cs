namespace RevitAddin.Core;

/// <summary>An opening that was placed with another family and type than the authored ones.</summary>
public sealed record OpeningSubstitutionRecord(
    string SourceName,
    string AuthoredFamily,
    string AuthoredType,
    string PlacedFamily,
    string PlacedType,
    string RequestedOperation = "");
