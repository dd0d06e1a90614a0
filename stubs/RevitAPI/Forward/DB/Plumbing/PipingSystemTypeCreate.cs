// Stand-in for Revit's API (Autodesk.Revit.DB.Plumbing): a new piping system type.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing;

public partial class PipingSystemType
{
    public static PipingSystemType Create(Document document, MEPSystemClassification systemClassification, string name)
    {
        // Other non-piping classifications pass here; Revit rejects them.
        if (systemClassification is MEPSystemClassification.SupplyAir or MEPSystemClassification.ReturnAir or MEPSystemClassification.ExhaustAir
            or MEPSystemClassification.UndefinedSystemClassification)
            throw new Autodesk.Revit.Exceptions.ArgumentException("A piping system type needs a piping classification.");
        return MEPSystemTypes.Make<PipingSystemType>(document, "Piping System", name, BuiltInCategory.OST_PipingSystem, systemClassification);
    }
}
