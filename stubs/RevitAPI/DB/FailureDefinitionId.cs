// Stand-in for Revit's API (Autodesk.Revit.DB): the id of a kind of failure.
namespace Autodesk.Revit.DB;

public partial class FailureDefinitionId : IEquatable<FailureDefinitionId>
{
    public FailureDefinitionId(Guid guid) => Guid = guid;
    public Guid Guid { get; }
    public bool Equals(FailureDefinitionId? other) => other is not null && other.Guid == Guid;
    public override bool Equals(object? obj) => obj is FailureDefinitionId other && Equals(other);
    public override int GetHashCode() => Guid.GetHashCode();
    public static bool operator ==(FailureDefinitionId? a, FailureDefinitionId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(FailureDefinitionId? a, FailureDefinitionId? b) => !(a == b);
    public override string ToString() => Guid.ToString("D");
}
