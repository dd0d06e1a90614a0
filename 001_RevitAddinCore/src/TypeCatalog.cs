namespace RevitAddin.Core;

/// <summary>
/// The catalogue's size rule: how far a loaded type's width and height may be from the design's
/// (summed) and still count as the exact size. It is the tolerance
/// <see cref="OpeningSymbolSelection.IsExactSize"/> applies by default, so a finding quotes the
/// tolerance the selection used.
/// </summary>
public static class TypeCatalog
{
    public const double DimensionToleranceMeters = 0.0001;
}
