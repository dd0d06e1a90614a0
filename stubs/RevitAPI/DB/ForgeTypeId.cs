// Stand-in for Revit's API (Autodesk.Revit.DB): the id of a unit, spec, group or parameter.
namespace Autodesk.Revit.DB;

public partial class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId() : this(string.Empty) { }
    public ForgeTypeId(string typeId) => TypeId = typeId ?? string.Empty;

    public string TypeId { get; }
    public bool Empty() => TypeId.Length == 0;

    /// <summary>Equal when the ids are equal, ignoring the version suffix ("-1.0.0").</summary>
    public bool Equals(ForgeTypeId? other) => other is not null && string.Equals(Bare(TypeId), Bare(other.TypeId), StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is ForgeTypeId other && Equals(other);
    public override int GetHashCode() => Bare(TypeId).GetHashCode();
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
    public override string ToString() => TypeId;

    private static string Bare(string id)
    {
        int dash = id.LastIndexOf('-');
        return dash > 0 && dash + 1 < id.Length && char.IsDigit(id[dash + 1]) ? id[..dash] : id;
    }
}
