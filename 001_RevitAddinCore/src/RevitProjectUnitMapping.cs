/*
 * Turns a Revit unit type id and a display accuracy into the ProjectFormat the wire carries, for
 * length, area and volume. Each Map method first strips a trailing version suffix from the id with
 * StableId, then matches the bare id against the constants below. A match builds the format
 * through Format, which checks the accuracy; any other id throws NotSupportedException naming the
 * quantity and the id as given. MintsInInches tells whether a length id is one of the inch-based
 * units.
 */
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public static class RevitProjectUnitMapping
{
    private const string Meters = "autodesk.unit.unit:meters";
    private const string Millimeters = "autodesk.unit.unit:millimeters";
    private const string Centimeters = "autodesk.unit.unit:centimeters";
    private const string Feet = "autodesk.unit.unit:feet";
    private const string FeetFractionalInches = "autodesk.unit.unit:feetFractionalInches";
    private const string Inches = "autodesk.unit.unit:inches";
    private const string FractionalInches = "autodesk.unit.unit:fractionalInches";
    private const string SquareMeters = "autodesk.unit.unit:squareMeters";
    private const string SquareFeet = "autodesk.unit.unit:squareFeet";
    private const string SquareMillimeters = "autodesk.unit.unit:squareMillimeters";
    private const string SquareCentimeters = "autodesk.unit.unit:squareCentimeters";
    private const string SquareInches = "autodesk.unit.unit:squareInches";
    private const string CubicMeters = "autodesk.unit.unit:cubicMeters";
    private const string CubicFeet = "autodesk.unit.unit:cubicFeet";
    private const string CubicMillimeters = "autodesk.unit.unit:cubicMillimeters";
    private const string CubicCentimeters = "autodesk.unit.unit:cubicCentimeters";
    private const string CubicInches = "autodesk.unit.unit:cubicInches";

    /// <summary>
    /// Only the matching arm calls Format, so an unsupported id throws NotSupportedException before
    /// the accuracy is checked. Feet and feet-fractional-inches share the unit "ft" and differ only
    /// in notation.
    /// </summary>
    public static ProjectFormat MapLength(string forgeTypeId, double accuracy) => StableId(forgeTypeId) switch
    {
        Meters => Format("m", accuracy, "decimal"),
        Millimeters => Format("mm", accuracy, "decimal"),
        Centimeters => Format("cm", accuracy, "decimal"),
        Feet => Format("ft", accuracy, "decimal"),
        FeetFractionalInches => Format("ft", accuracy, "feet_inches"),
        Inches => Format("in", accuracy, "decimal"),
        FractionalInches => Format("in", accuracy, "fractional"),
        _ => throw Unsupported("length", forgeTypeId),
    };

    /// <summary>
    /// Null yields false here instead of reaching StableId. Only the three inch-based ids answer
    /// true; plain feet does not.
    /// </summary>
    public static bool MintsInInches(string forgeTypeId) =>
        forgeTypeId is not null &&
        StableId(forgeTypeId) is FeetFractionalInches or FractionalInches or Inches;

    public static ProjectFormat MapArea(string forgeTypeId, double accuracy) => StableId(forgeTypeId) switch
    {
        SquareMeters => Format("m2", accuracy, "decimal"),
        SquareFeet => Format("ft2", accuracy, "decimal"),
        SquareMillimeters => Format("mm2", accuracy, "decimal"),
        SquareCentimeters => Format("cm2", accuracy, "decimal"),
        SquareInches => Format("in2", accuracy, "decimal"),
        _ => throw Unsupported("area", forgeTypeId),
    };

    public static ProjectFormat MapVolume(string forgeTypeId, double accuracy) => StableId(forgeTypeId) switch
    {
        CubicMeters => Format("m3", accuracy, "decimal"),
        CubicFeet => Format("ft3", accuracy, "decimal"),
        CubicMillimeters => Format("mm3", accuracy, "decimal"),
        CubicCentimeters => Format("cm3", accuracy, "decimal"),
        CubicInches => Format("in3", accuracy, "decimal"),
        _ => throw Unsupported("volume", forgeTypeId),
    };

    /// <summary>
    /// The text after the last '-' is removed only when that dash comes after the last ':' and the
    /// rest parses as a Version. For example, "autodesk.unit.unit:meters-1.0.1" becomes
    /// "autodesk.unit.unit:meters", while an id with no dash, or with a tail that is not a version,
    /// comes back unchanged.
    /// </summary>
    private static string StableId(string forgeTypeId)
    {
        var version = forgeTypeId.LastIndexOf('-');
        return version > forgeTypeId.LastIndexOf(':') &&
               Version.TryParse(forgeTypeId[(version + 1)..], out _)
            ? forgeTypeId[..version]
            : forgeTypeId;
    }

    private static ProjectFormat Format(string unit, double accuracy, string notation)
    {
        // NaN, infinities, zero and negatives are all rejected, so every ProjectFormat built here
        // carries a positive, finite accuracy.
        if (!double.IsFinite(accuracy) || accuracy <= 0)
            throw new ArgumentOutOfRangeException(nameof(accuracy), accuracy,
                                                  "Accuracy must be finite and positive.");
        return new ProjectFormat { Unit = unit, Accuracy = accuracy, Notation = notation };
    }

    /// <summary>
    /// Returned rather than thrown, so the switch arms can use it in a throw expression.
    /// </summary>
    private static NotSupportedException Unsupported(string quantity, string forgeTypeId) =>
        new($"Unsupported Revit {quantity} unit: {forgeTypeId}");
}
