using Autodesk.Revit.DB;
using RevitAddin.Core;
using Line = Autodesk.Revit.DB.Line;

namespace RevitAddin;

public sealed partial class RevitMepCurveCreator
{
    /// <summary>
    /// The in-place write of a held run's ends: when the plan writes its location, the run's line is
    /// set to the command's start and end. False when the element is not a run on a line.
    /// </summary>
    internal static bool WriteEndpoints(Document doc, Element element, CreateMepCurveCommand command, IReadOnlyCollection<ElementField> fields)
    {
        if (element is not MEPCurve { Location: LocationCurve location })
            return false;
        if (fields.Contains(ElementField.Location))
            location.Curve = Line.CreateBound(
                RevitMepJoints.Feet(command.StartMeters),
                RevitMepJoints.Feet(command.EndMeters));
        // Regeneration settles the edit before the caller's verification reads it.
        doc.Regenerate();
        return true;
    }
}
