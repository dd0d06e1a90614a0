// Stand-in for Revit's API (Autodesk.Revit.DB.Electrical): a load classification, an element of the
// document's electrical standards.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Electrical;

public partial class ElectricalLoadClassification : Element
{
    protected ElectricalLoadClassification() { }
}
