// Stand-in for Revit's API (Autodesk.Revit.DB): the id of an element in a document.
namespace Autodesk.Revit.DB;

public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public static ElementId InvalidElementId { get; } = new(-1L);

    public ElementId(long id) => Value = id;
    public ElementId(int id) : this((long)id) { }
    public ElementId(BuiltInCategory category) : this((long)category) { }
    public ElementId(BuiltInParameter parameter) : this((long)parameter) { }

    public long Value { get; }
    public int IntegerValue => (int)Value;

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => obj is ElementId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId? other) => other is null ? 1 : Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
    public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
}
