/*
 * Names and plans round column families without Revit or the web API. RoundColumnFamily derives
 * family and type names from material class and diameter, written in millimetres or inches.
 * RoundColumnPlan is a closed choice between placing, minting from, or creating a type.
 * RoundColumnCandidate carries scanned facts for making that choice.
 */
namespace RevitAddin.Core;

/// <summary>
/// 設計が使えと述べた柱の丸断面のファミリの規約。Revit・Web API に触れない。
/// </summary>
public sealed record RoundColumnFamily(StructuralMaterialClass Class, double DiameterMeters, bool Inches = false)
{
    public double RadiusMeters => DiameterMeters / 2.0;

    /// <summary>
    /// 設計が材質と径から述べた丸断面の柱の、ファミリ名。
    /// </summary>
    public string FamilyName => FamilyNameIn(Inches);

    /// <summary>照応できるファミリ名の全て（設計の単位のものを先に）。</summary>
    public IReadOnlyList<string> FamilyNames => [FamilyNameIn(Inches), FamilyNameIn(!Inches)];

    /// <summary>
    /// Only the size text, which is also the suffix of FamilyName.
    /// </summary>
    public string TypeName => Size(Inches);

    /// <summary>
    /// The Inches flag chooses only the size format, so FamilyNames yields the design-unit name
    /// first and then the other unit's name.
    /// </summary>
    private string FamilyNameIn(bool inches) => $"Lanlafen AI {Class} Round Column {Size(inches)}";

    /// <summary>
    /// Only the millimetre form gets the "mm" suffix appended here.
    /// </summary>
    private string Size(bool inches) =>
        inches ? MintedTypeName.Inches(DiameterMeters) : $"{MintedTypeName.Millimeters(DiameterMeters)}mm";

    /// <summary>設計が述べた材質と径から作る。径が正の有限値でなければ null、材質が無ければコンクリート。</summary>
    public static RoundColumnFamily? For(
        FramingMaterial? material, double diameterMeters, bool inches = false) =>
        diameterMeters > 0 && double.IsFinite(diameterMeters)
            ? new RoundColumnFamily(material?.Class ?? StructuralMaterialClass.Concrete, diameterMeters, inches)
            : null;
}

/// <summary>
/// 柱の丸断面のファミリを満たす手順。
/// </summary>
public abstract record RoundColumnPlan
{
    /// <summary>
    /// The private constructor lets only the three nested records derive, so every plan is exactly
    /// one of them.
    /// </summary>
    private RoundColumnPlan()
    {
    }

    /// <summary>既存の種を作らずそのまま置く。</summary>
    public sealed record PlaceExact(FramingFamilyFacts Type) : RoundColumnPlan;

    /// <summary>既存の種から作る。</summary>
    public sealed record MintFrom(FramingFamilyFacts Type) : RoundColumnPlan;

    /// <summary>ファミリを新たに作る。</summary>
    public sealed record Create(RoundColumnFamily Family) : RoundColumnPlan;
}

/// <summary>
/// 丸断面のファミリの候補として走査した種の事実。
/// </summary>
public sealed record RoundColumnCandidate(
    FramingFamilyFacts Facts,
    bool IsCircularSection,
    double? DiameterMeters,
    bool DiameterWritable);
