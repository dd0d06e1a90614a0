// Stand-in for Revit's API (Autodesk.Revit.DB): the id of a workset (documents here are not workshared).
namespace Autodesk.Revit.DB;

public partial class WorksetId : IEquatable<WorksetId>
{
    public static WorksetId InvalidWorksetId { get; } = new(-1);
    public WorksetId(int id) => IntegerValue = id;
    public int IntegerValue { get; }
    public bool Equals(WorksetId? other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object? obj) => obj is WorksetId other && Equals(other);
    public override int GetHashCode() => IntegerValue;
    public override string ToString() => IntegerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
