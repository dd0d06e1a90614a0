// Stand-in for Revit's API (Autodesk.Revit.DB): failure handling at commit: failures posted during the
// transaction plus those the stand-in finds itself (overlapping walls, duplicate instances) go through
// the transaction's preprocessor and FailuresProcessing; unresolved errors roll the transaction back.
namespace Autodesk.Revit.DB;

public partial class Document
{
    private readonly List<FailureMessage> _posted = new();

    public FailureMessageKey PostFailure(FailureMessage message)
    {
        if (!IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failures are posted inside a transaction.");
        _posted.Add(message);
        return new FailureMessageKey(_posted.Count);
    }

    internal List<FailureMessage> TakeFailures(ChangeFrame frame)
    {
        var failures = new List<FailureMessage>(_posted);
        _posted.Clear();
        failures.AddRange(FindFailures(frame));
        return failures;
    }

    /// <summary>
    /// Only overlapping straight walls and same-type instances at one point are found here, whereas
    /// Revit's regeneration reports many other kinds of failure.
    /// </summary>
    private IEnumerable<FailureMessage> FindFailures(ChangeFrame frame)
    {
        var touched = frame.Added.Concat(frame.Snapshots.Keys).Where(Holds).Distinct().ToList();
        foreach (Wall wall in touched.OfType<Wall>())
        {
            if (wall.Get<Curve>(LocationCurve.CurveKey) is not Line line) continue;
            foreach (Wall other in AllElements.OfType<Wall>())
            {
                if (ReferenceEquals(other, wall) || other.Id.Value < wall.Id.Value && touched.Contains(other)) continue;
                if (other.Get<Curve>(LocationCurve.CurveKey) is not Line otherLine) continue;
                if (Overlap(line, otherLine))
                    yield return new FailureMessage(BuiltInFailures.OverlapFailures.WallsOverlap, FailureSeverity.Warning,
                        "Highlighted walls overlap. One of them may be ignored when Revit finds room boundaries.", new[] { wall.Id, other.Id });
            }
        }
        foreach (FamilyInstance instance in touched.OfType<FamilyInstance>())
        {
            if (instance.Get<XYZ>(LocationPoint.PointKey) is not { } point) continue;
            FamilyInstance? twin = AllElements.OfType<FamilyInstance>().FirstOrDefault(o => !ReferenceEquals(o, instance)
                && o.Id.Value < instance.Id.Value && o.GetTypeId() == instance.GetTypeId()
                && o.Get<XYZ>(LocationPoint.PointKey) is { } p && p.IsAlmostEqualTo(point, 1e-6));
            if (twin is not null)
                yield return new FailureMessage(BuiltInFailures.OverlapFailures.DuplicateInstances, FailureSeverity.Warning,
                    "There are identical instances in the same place. This will result in double counting in schedules.", new[] { instance.Id, twin.Id });
        }
    }

    /// <summary>Two straight walls overlap when they are collinear at one height and share a stretch.</summary>
    private static bool Overlap(Line a, Line b)
    {
        if (Math.Abs(a.Origin.Z - b.Origin.Z) > 1e-6) return false;
        if (a.Direction.CrossProduct(b.Direction).GetLength() > 1e-6) return false;
        if (a.Project(b.GetEndPoint(0)).Distance > 1e-6 && a.Direction.CrossProduct(b.GetEndPoint(0) - a.Origin).GetLength() > 1e-6) return false;
        double a0 = 0, a1 = a.Length;
        double b0 = (b.GetEndPoint(0) - a.Origin).DotProduct(a.Direction), b1 = (b.GetEndPoint(1) - a.Origin).DotProduct(a.Direction);
        return Math.Min(a1, Math.Max(b0, b1)) - Math.Max(a0, Math.Min(b0, b1)) > 1e-6;
    }

    private partial bool ProcessFailures(Transaction transaction)
    {
        UpdaterRegistry.Run(this, _frames[^1]);
        List<FailureMessage> failures = TakeFailures(_frames[^1]);
        if (failures.Count == 0) return true;
        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
        var accessor = new FailuresAccessor(this, transaction.GetName(), failures, options);
        FailureProcessingResult result = FailureProcessingResult.Continue;
        if (options.Preprocessor is { } preprocessor) result = preprocessor.PreprocessFailures(accessor);
        if (result == FailureProcessingResult.ProceedWithRollBack) return false;
        if (accessor.Remaining.Count > 0)
        {
            result = Application.RaiseFailuresProcessing(accessor);
            if (result == FailureProcessingResult.ProceedWithRollBack) return false;
        }
        foreach (FailureMessage warning in accessor.Remaining.Where(m => m.Severity == FailureSeverity.Warning))
            Application.ReportWarning(this, warning);
        // With no one to answer, an unresolved error rolls the transaction back (as Revit's dialog's Cancel).
        return accessor.Remaining.All(m => m.Severity == FailureSeverity.Warning);
    }
}

public partial class FailureMessageKey
{
    internal FailureMessageKey(int value) => Value = value;
    internal int Value { get; }
}
