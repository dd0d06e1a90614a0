// RevitFoundationKind.cs — foundation kinds read from the IFC type text set on an
// instance and on its family type.

using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Reads IFC predefined-type text off a foundation instance and its family type and hands both to
/// FoundationKinds, which decides pile, point-footing kind and predefined type.
/// </summary>
internal static class RevitFoundationKind
{
    /// <summary>
    /// The instance's own text and its type's text are both passed on; FoundationKinds settles
    /// which one wins.
    /// </summary>
    internal static bool IsPile(FamilyInstance instance) =>
        FoundationKinds.IsPile(
            RevitFamilyParams.IfcPredefinedTypeText(
                instance, (BuiltInParameter)(-1019014)),
            RevitFamilyParams.IfcPredefinedTypeText(
                instance.Symbol, (BuiltInParameter)(-1019015)));

    internal static string? PointFootingKindOf(FamilyInstance instance) =>
        FoundationKinds.PointFootingKindOf(
            RevitFamilyParams.IfcPredefinedTypeText(
                instance, (BuiltInParameter)(-1019016)),
            RevitFamilyParams.IfcPredefinedTypeText(
                instance.Symbol, (BuiltInParameter)(-1019017)));

    /// <summary>
    /// Only the type's text is read here; the footing kind comes from the caller, for example a
    /// PointFootingKindOf result.
    /// </summary>
    internal static string? PredefinedTypeFor(FamilyInstance instance, string? footingKind) =>
        FoundationKinds.PointFootingPredefinedType(
            footingKind,
            RevitFamilyParams.IfcPredefinedTypeText(
                instance.Symbol, (BuiltInParameter)(-1019017)));
}
