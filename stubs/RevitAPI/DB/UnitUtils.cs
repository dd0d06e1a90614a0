// Stand-in for Revit's API (Autodesk.Revit.DB): conversion between Revit's internal units (feet,
// square feet, cubic feet, radians) and display units.
namespace Autodesk.Revit.DB;

public static partial class UnitUtils
{
    private static readonly Dictionary<ForgeTypeId, double> PerInternal = new()
    {
        [UnitTypeId.Feet] = 1.0,
        [UnitTypeId.Inches] = 12.0,
        [UnitTypeId.Meters] = 0.3048,
        [UnitTypeId.Centimeters] = 30.48,
        [UnitTypeId.Millimeters] = 304.8,
        [UnitTypeId.SquareFeet] = 1.0,
        [UnitTypeId.SquareMeters] = 0.09290304,
        [UnitTypeId.CubicFeet] = 1.0,
        [UnitTypeId.CubicMeters] = 0.028316846592,
        [UnitTypeId.Radians] = 1.0,
        [UnitTypeId.Degrees] = 180.0 / Math.PI,
        [UnitTypeId.General] = 1.0,
        [UnitTypeId.Custom] = 1.0,
    };

    private static readonly Dictionary<ForgeTypeId, ForgeTypeId[]> UnitsOfSpec = new()
    {
        [SpecTypeId.Length] = new[] { UnitTypeId.Feet, UnitTypeId.Inches, UnitTypeId.Meters, UnitTypeId.Centimeters, UnitTypeId.Millimeters },
        [SpecTypeId.Area] = new[] { UnitTypeId.SquareFeet, UnitTypeId.SquareMeters },
        [SpecTypeId.Volume] = new[] { UnitTypeId.CubicFeet, UnitTypeId.CubicMeters },
        [SpecTypeId.Angle] = new[] { UnitTypeId.Degrees, UnitTypeId.Radians },
        [SpecTypeId.Number] = new[] { UnitTypeId.General },
    };

    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);

    /// <summary>
    /// IsMeasurableSpec and GetValidUnits know only the specs listed in UnitsOfSpec, and Factor
    /// knows only the units in PerInternal; specs and units that Revit handles but these tables
    /// lack (such as slope or square inches) give false or throw here.
    /// </summary>
    public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => UnitsOfSpec.ContainsKey(specTypeId);

    public static IList<ForgeTypeId> GetValidUnits(ForgeTypeId specTypeId)
        => UnitsOfSpec.TryGetValue(specTypeId, out ForgeTypeId[]? units)
            ? units.ToList()
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The spec is not measurable.");

    private static double Factor(ForgeTypeId unit)
        => PerInternal.TryGetValue(unit, out double factor)
            ? factor
            : throw new Autodesk.Revit.Exceptions.ArgumentException($"'{unit.TypeId}' is not a unit this host converts.");
}
