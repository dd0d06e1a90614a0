// Stand-in for Revit's API (Autodesk.Revit.DB.Plumbing): pipes, pipe types, piping systems and their types.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing;

public partial class Pipe : MEPCurve
{
    protected Pipe() { }

    public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
    {
        if (document.GetElement(pipeTypeId) is not Autodesk.Revit.DB.Plumbing.PipeType) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a pipe type.");
        if (document.GetElement(systemTypeId) is not PipingSystemType) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a piping system type.");
        Pipe pipe = Make<Pipe>(document, BuiltInCategory.OST_PipeCurves, Domain.DomainPiping, pipeTypeId, systemTypeId, levelId, startPoint, endPoint);
        // Both diameters start at 50 mm (50 / 304.8, about 0.164 ft) whatever the pipe type,
        // whereas Revit sizes a new pipe from its type.
        pipe.DeclareParameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double, 50 / 304.8);
        pipe.DeclareParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, StorageType.Double, 50 / 304.8);
        pipe.DeclareParameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, StorageType.ElementId, systemTypeId);
        return pipe;
    }

    public PipeType PipeType => (PipeType)Document.GetElement(GetTypeId())!;
}

public partial class PipeType : MEPCurveType
{
    protected PipeType() { }
}

public partial class PipingSystem : MEPSystem
{
    internal PipingSystem() { }
    public ElementSet PipingNetwork => Elements;
}

public partial class PipingSystemType : MEPSystemType
{
    protected PipingSystemType() { }
}
