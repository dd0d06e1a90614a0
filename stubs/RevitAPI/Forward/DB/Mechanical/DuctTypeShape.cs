// Stand-in for Revit's API (Autodesk.Revit.DB.Mechanical): a duct type's profile shape.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical;

public partial class DuctType
{
    /// <summary>The shape the type was given, else the one its family names (round, oval, rectangular).</summary>
    public ConnectorProfileType Shape
    {
        get
        {
            if (Get<ConnectorProfileType?>("Shape") is { } shape) return shape;
            string family = FamilyName + " " + Name;
            if (family.Contains("Round", StringComparison.OrdinalIgnoreCase)) return ConnectorProfileType.Round;
            if (family.Contains("Oval", StringComparison.OrdinalIgnoreCase)) return ConnectorProfileType.Oval;
            return ConnectorProfileType.Rectangular;
        }
    }
}
