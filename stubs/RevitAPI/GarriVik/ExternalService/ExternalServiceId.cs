// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService): the id of an external service.
namespace Autodesk.Revit.DB.ExternalService;

public partial class ExternalServiceId : IEquatable<ExternalServiceId>
{
    public ExternalServiceId(Guid guid) { Guid = guid; }

    public Guid Guid { get; }

    public bool Equals(ExternalServiceId? other) => other is not null && other.Guid == Guid;
    public override bool Equals(object? obj) => obj is ExternalServiceId other && Equals(other);
    public override int GetHashCode() => Guid.GetHashCode();
}
