// Stand-in for Revit's API (Autodesk.Revit.DB.Plumbing): insulation placed on a pipe.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing;

public partial class PipeInsulation : InsulationLiningBase
{
    protected PipeInsulation() { }

    public static PipeInsulation Create(Document document, ElementId pipeOrFittingId, ElementId insulationTypeId, double thickness)
        => InsulationLinings.Make<PipeInsulation, Pipe, PipeInsulationType>(document, pipeOrFittingId, insulationTypeId, thickness, lining: false);
}
