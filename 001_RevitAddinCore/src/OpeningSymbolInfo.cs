namespace RevitAddin.Core;

/// <summary>The facts about a loaded door or window symbol that opening placement and the
/// substitution findings read.</summary>
public sealed record OpeningSymbolInfo(
    string Name,
    string FamilyName,
    double? WidthMeters,
    double? HeightMeters,
    bool MintedByFennoRa = false,
    string Operation = "",
    ISectionDimensions? ISection = null,
    int? PanelCount = null,
    string HostKind = "",
    string Kind = "",
    double? DepthMeters = null) : IFamilyIdentity;
