namespace RevitAddin.Core;

/// <summary>
/// Authored family identity for a rectangular structural member — a column or a
/// framing member — of one material class, named by its two member dimensions
/// in metric or imperial form.
/// </summary>
public sealed record RectangularFramingFamily(
    StructuralMaterialClass Class,
    double WidthMeters,
    double DepthMeters,
    StructuralMember Member = StructuralMember.Framing,
    bool Inches = false,
    bool RequiresNativeRectangle = false)
{
    /// <summary>
    /// Family template file names for the member, metric template first, then
    /// the imperial one.
    /// </summary>
    public static IReadOnlyList<string> TemplateFileNames(StructuralMember member) =>
        member is StructuralMember.Column
            ? ["Metric Structural Column.rft", "Structural Column.rft"]
            :
            [
                "Metric Structural Framing - Beams and Braces.rft",
                "Structural Framing - Beams and Braces.rft",
            ];

    /// <summary>Family name in the member's own unit system.</summary>
    public string FamilyName => FamilyNameIn(Inches);

    /// <summary>Current profile-language identity plus the retired metric/imperial
    /// identities whose unused rows can be collected if Revit exposes them.</summary>
    public IReadOnlyList<string> FamilyNames => new[] { FamilyNameIn(Inches), FamilyNameIn(!Inches) };

    /// <summary>Type name: the member size in its own unit system.</summary>
    public string TypeName => Size(Inches);

    /// <summary>
    /// The name embeds the enum names of Class and Member, so renaming an enum member changes every
    /// authored family name. Inches picks which unit the size is written in.
    /// </summary>
    string FamilyNameIn(bool inches) =>
        $"Lanlafen AI {Class} Rectangular {Member} {Size(inches)}";

    /// <summary>
    /// Member size as "W x D" in inches or "WxDmm" in millimetres.
    /// </summary>
    string Size(bool inches) => inches
        ? $"{MintedTypeName.Inches(WidthMeters)} x {MintedTypeName.Inches(DepthMeters)}"
        : $"{MintedTypeName.Millimeters(WidthMeters)}x{MintedTypeName.Millimeters(DepthMeters)}mm";

    /// <summary>
    /// Null unless the material has a class and both dimensions are real, and
    /// for steel unless a native rectangle is required for a framing member.
    /// </summary>
    public static RectangularFramingFamily? For(
        FramingMaterial? material,
        double widthMeters,
        double depthMeters,
        StructuralMember member = StructuralMember.Framing,
        bool inches = false,
        bool requiresNativeRectangle = false)
    {
        // && binds tighter than ||, so steel is rejected unless it is a native-rectangle framing
        // member; a steel column is always null. NaN fails the > 0 tests, infinity fails IsFinite,
        // and a zero or negative dimension also gives null.
        if (material?.Class is not { } materialClass
            || materialClass is StructuralMaterialClass.Steel
               && !(requiresNativeRectangle
                    && member is StructuralMember.Framing)
            || !(widthMeters > 0
                 && depthMeters > 0
                 && double.IsFinite(widthMeters)
                 && double.IsFinite(depthMeters)))
        {
            return null;
        }

        // The dimensions are kept in metres, unrounded; rounding and unit conversion happen only
        // when Size formats the names.
        return new(
            materialClass,
            widthMeters,
            depthMeters,
            member,
            inches,
            requiresNativeRectangle);
    }
}
