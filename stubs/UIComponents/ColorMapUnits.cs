// Stand-in for the product UI library (UIComponents): the length unit of a colour map's values (Revit = feet).
namespace UIComponents;

public enum ColorMapUnits
{
    Millimeters,
    Centimeters,
    Meters,
    Inches,
    Feet,
    Revit,
}
