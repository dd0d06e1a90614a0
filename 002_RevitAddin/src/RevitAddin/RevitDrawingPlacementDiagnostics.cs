/*
 * Builds a failure message comparing where a placed viewport or schedule instance actually landed
 * with the sheet, view and centre that the NativeDrawingSpec requested. For any other element
 * type, or a spec without a point, only the element's type name is reported.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Describes what a native placement actually produced, for failure messages.
/// </summary>
internal static class RevitDrawingPlacementDiagnostics
{
    internal static string Describe(Element target, NativeDrawingSpec drawing)
    {
        var point = drawing.Point;
        if (point is null || target is not (Viewport or ScheduleSheetInstance))
        {
            return "Native kind: " + target.GetType().Name + ".";
        }

        var document = target.Document;
        // The requested point is converted with ToFeet and given Z 0, so both centres are compared
        // in feet.
        var expected = new XYZ(
            RevitLengthUnits.ToFeet(point.X),
            RevitLengthUnits.ToFeet(point.Y),
            0);

        // A viewport's centre comes from its box centre and a schedule instance's from its Point.
        // The schedule's sheet is its owner view.
        var actual = target is Viewport viewport ? viewport.GetBoxCenter() : ((ScheduleSheetInstance)target).Point;
        var actualSheetId = target is Viewport v ? v.SheetId : target.OwnerViewId;
        var actualViewId = target is Viewport v2 ? v2.ViewId : ((ScheduleSheetInstance)target).ScheduleId;
        // The invariant culture and the "R" format keep the full digits. A spec ID that is not
        // found prints an empty expected value.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Sheet actual={actualSheetId.Value}, expected={document.GetElement(drawing.SheetUniqueId)?.Id.Value}; " +
            $"view actual={actualViewId.Value}, expected={document.GetElement(drawing.ViewUniqueId)?.Id.Value};\n" +
            $"center feet actual=({actual.X:R},{actual.Y:R},{actual.Z:R}), expected=({expected.X:R},{expected.Y:R},{expected.Z:R}), " +
            $"delta=({actual.X - expected.X:R},{actual.Y - expected.Y:R},{actual.Z - expected.Z:R}).");
    }
}
