// Stand-in for Revit's API (Autodesk.Revit.DB): the 3D path element a continuous rail follows: its curve loops.
namespace Autodesk.Revit.DB;

public partial class Path3d : Element
{
    protected Path3d() { }

    private LoopValue[] Loops => Get<LoopValue[]>("Loops") ?? Array.Empty<LoopValue>();

    public int NumCurveLoops => Loops.Length;

    public CurveArrArray AllCurveLoops
    {
        get
        {
            var loops = new CurveArrArray();
            foreach (LoopValue loop in Loops)
            {
                var array = new CurveArray();
                foreach (Curve curve in loop.Curves) array.Append(curve.Clone());
                loops.Append(array);
            }
            return loops;
        }
    }
}
