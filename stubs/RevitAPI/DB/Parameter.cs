// Stand-in for Revit's API (Autodesk.Revit.DB): a parameter of an element, read and written
// through the element's state (so transactions snapshot and undo it).
namespace Autodesk.Revit.DB;

public partial class Parameter : IDisposable
{
    private readonly string _key;

    internal Parameter(Element element, string key)
    {
        Element = element;
        _key = key;
    }

    public Element Element { get; }

    private ParameterSlot Slot => Element.FindSlot(_key)
        ?? throw new Autodesk.Revit.Exceptions.InvalidObjectException("The parameter is no longer on its element.");

    public bool IsValidObject => Element.IsValidObject && Element.FindSlot(_key) is not null;
    public StorageType StorageType => Slot.StorageType;
    public bool IsReadOnly => Slot.ReadOnly;
    public bool HasValue => Slot.Value is not null;
    public bool IsShared => Slot.Guid != Guid.Empty;
    public Guid GUID => Slot.Guid != Guid.Empty ? Slot.Guid
        : throw new InvalidOperationException("The parameter is not a shared parameter.");
    public ElementId Id => Slot.BuiltIn != BuiltInParameter.INVALID ? new ElementId(Slot.BuiltIn) : new ElementId(Math.Abs((long)_key.GetHashCode()));

    public Definition Definition
    {
        get
        {
            ParameterSlot slot = Slot;
            return new InternalDefinition(slot.Name, slot.BuiltIn, slot.StorageType)
            {
                DataTypeId = new ForgeTypeId(slot.UnitTypeId ?? string.Empty),
                ParameterElementId = slot.Guid != Guid.Empty ? SharedParameterElement.Lookup(Element.Document, slot.Guid)?.Id ?? ElementId.InvalidElementId : ElementId.InvalidElementId,
            };
        }
    }

    public string? AsString() => Slot.StorageType == StorageType.String ? (string?)Slot.Value : null;
    public int AsInteger() => Slot.StorageType == StorageType.Integer && Slot.Value is not null ? Convert.ToInt32(Slot.Value) : 0;
    public double AsDouble() => Slot.StorageType == StorageType.Double && Slot.Value is not null ? Convert.ToDouble(Slot.Value) : 0.0;
    public ElementId AsElementId() => Slot.StorageType == StorageType.ElementId && Slot.Value is ElementId id ? id : ElementId.InvalidElementId;

    public string? AsValueString()
    {
        ParameterSlot slot = Slot;
        // Doubles come out as the raw stored number rounded to three decimals with no unit
        // (0.98425 gives "0.984"), unlike Revit, which formats them in the document's display
        // units.
        return slot.StorageType switch
        {
            StorageType.String => (string?)slot.Value,
            StorageType.Integer => slot.Value is null ? null : Convert.ToInt64(slot.Value).ToString(System.Globalization.CultureInfo.InvariantCulture),
            StorageType.Double => slot.Value is null ? null : Convert.ToDouble(slot.Value).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            StorageType.ElementId => slot.Value is ElementId id
                ? (Element.Document?.GetElement(id)?.Name is { Length: > 0 } name ? name : id.ToString())
                : null,
            _ => null,
        };
    }

    public bool Set(string value) => Write(StorageType.String, value);
    public bool Set(int value) => Write(StorageType.Integer, value);
    public bool Set(double value) => Write(StorageType.Double, value);
    public bool Set(ElementId value) => Write(StorageType.ElementId, value);

    public bool SetValueString(string value)
    {
        ParameterSlot slot = Slot;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // Text is parsed as a plain invariant number with no unit symbol, unlike Revit, which
        // reads it in the document's display units.
        return slot.StorageType switch
        {
            StorageType.String => Set(value),
            StorageType.Integer when int.TryParse(value, System.Globalization.NumberStyles.Integer, culture, out int i) => Set(i),
            StorageType.Double when double.TryParse(value, System.Globalization.NumberStyles.Float, culture, out double d) => Set(d),
            _ => false,
        };
    }

    /// <summary>Clears the value; true once it holds none.</summary>
    public bool ClearValue()
    {
        Element.WriteSlot(Slot with { Value = null });
        return true;
    }

    private bool Write(StorageType storageType, object? value)
    {
        ParameterSlot slot = Slot;
        if (slot.ReadOnly) throw new InvalidOperationException($"The parameter '{slot.Name}' is read-only.");
        object? stored = (slot.StorageType, storageType) switch
        {
            (StorageType.Double, StorageType.Integer) => Convert.ToDouble(value),
            _ when slot.StorageType == storageType => value,
            _ => (object?)WrongType.Value,
        };
        if (stored is WrongType) return false;
        Element.WriteSlot(slot with { Value = stored });
        return true;
    }

    private sealed class WrongType { internal static readonly WrongType Value = new(); }

    public void Dispose() { }
}
