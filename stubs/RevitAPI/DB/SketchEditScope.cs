// Stand-in for Revit's API (Autodesk.Revit.DB): editing a sketch: on Start the sketch's profile becomes
// sketch lines (model curves on its plane) that transactions in the scope may delete or add to; Commit
// chains the lines back into the sketch's loops.
namespace Autodesk.Revit.DB;

public partial class SketchEditScope : EditScope
{
    private ElementId _sketchId = ElementId.InvalidElementId;

    public SketchEditScope(Document document, string transactionName) : base(document, transactionName) { }

    public bool IsSketchEditingSupported(ElementId sketchId) => Document.GetElement(sketchId) is Sketch && !IsActive;

    public void Start(ElementId sketchId)
    {
        if (Document.GetElement(sketchId) is not Sketch sketch) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a sketch.");
        BeginScope();
        _sketchId = sketchId;
        using var transaction = new Transaction(Document, Name);
        transaction.Start();
        foreach (CurveLoop loop in sketch.Loops)
            foreach (Curve curve in loop)
            {
                ModelCurve line = ModelCurve.Make(Document, curve, sketch.SketchPlane);
                line.Set("Category", (long)BuiltInCategory.OST_SketchLines);
                line.Set("SketchId", sketchId);
            }
        sketch.Set("Editing", true);
        transaction.Commit();
    }

    /// <summary>
    /// The failures preprocessor is never called here, unlike Revit, which hands it the scope's
    /// failures; lines that do not close into loops throw instead, after the scope is cancelled.
    /// </summary>
    public override TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor)
    {
        if (!IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope is not active.");
        var sketch = (Sketch)Document.GetElement(_sketchId)!;
        List<ModelCurve> lines = Document.AllElements.OfType<ModelCurve>()
            .Where(c => c.Get<ElementId>("SketchId") == _sketchId || c.Get<ElementId>("SketchPlaneId") == sketch.SketchPlane.Id).ToList();
        List<CurveLoop> loops = Chain(lines.Select(l => l.GeometryCurve).ToList());
        using (var transaction = new Transaction(Document, Name))
        {
            transaction.Start();
            if (loops.Count == 0 || loops.Any(l => l.IsOpen()))
            {
                transaction.RollBack();
                Cancel();
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sketch lines do not make closed loops.");
            }
            sketch.SetLoops(loops);
            sketch.Set("Editing", false);
            Document.Delete(lines.Select(l => l.Id).ToList());
            transaction.Commit();
        }
        return CommitScope();
    }

    /// <summary>Chains curves end to start (reversing where needed) into loops.</summary>
    private static List<CurveLoop> Chain(List<Curve> curves)
    {
        var loops = new List<CurveLoop>();
        var left = new List<Curve>(curves);
        while (left.Count > 0)
        {
            var loop = new CurveLoop();
            Curve current = left[0];
            left.RemoveAt(0);
            loop.Append(current);
            XYZ start = current.GetEndPoint(0), end = current.GetEndPoint(1);
            while (!end.IsAlmostEqualTo(start, CurveLoop.JoinTolerance))
            {
                int next = left.FindIndex(c => c.GetEndPoint(0).IsAlmostEqualTo(end, CurveLoop.JoinTolerance) || c.GetEndPoint(1).IsAlmostEqualTo(end, CurveLoop.JoinTolerance));
                if (next < 0) break;
                Curve c = left[next];
                left.RemoveAt(next);
                if (!c.GetEndPoint(0).IsAlmostEqualTo(end, CurveLoop.JoinTolerance)) c = c.CreateReversed();
                loop.Append(c);
                end = c.GetEndPoint(1);
            }
            loops.Add(loop);
        }
        return loops;
    }
}
