// Stand-in for Revit's API (Autodesk.Revit.DB.IFC): an IFC attribute value (simple, typed, enumeration,
// instance or aggregate).
using System.Globalization;

namespace Autodesk.Revit.DB.IFC;

public partial class IFCData
{
    private readonly IFCFile? _file;

    internal IFCData(IFCFile? file, object? raw)
    {
        _file = file;
        Raw = raw;
    }

    internal object? Raw { get; }

    private object? Inner => Raw is StepTyped typed ? typed.Value : Raw;

    public static IFCData CreateString(string value) => new(null, value);
    public static IFCData CreateStringOfType(string value, string typeName) => new(null, new StepTyped(typeName, value));
    public static IFCData CreateDouble(double value) => new(null, value);
    public static IFCData CreateDoubleOfType(double value, string typeName) => new(null, new StepTyped(typeName, value));
    public static IFCData CreateInteger(int value) => new(null, (long)value);
    public static IFCData CreateIntegerOfType(int value, string typeName) => new(null, new StepTyped(typeName, (long)value));
    public static IFCData CreateBoolean(bool value) => new(null, value);
    public static IFCData CreateBooleanOfType(bool value, string typeName) => new(null, new StepTyped(typeName, value));
    public static IFCData CreateLogical(IFCLogical value) => new(null, value switch { IFCLogical.True => true, IFCLogical.False => false, _ => new StepEnum("U") });
    public static IFCData CreateLogicalOfType(IFCLogical value, string typeName) => new(null, new StepTyped(typeName, CreateLogical(value).Raw));
    public static IFCData CreateEnumeration(string value) => new(null, new StepEnum(value.Trim('.')));
    public static IFCData CreateIFCAnyHandle(IFCAnyHandle value) => new(value.File, new StepRef(value.StepId));

    public bool HasValue => Raw is not null && Raw is not StepDerived;

    public IFCDataPrimitiveType PrimitiveType => Inner switch
    {
        string => IFCDataPrimitiveType.String,
        StepRef => IFCDataPrimitiveType.Instance,
        long => IFCDataPrimitiveType.Integer,
        double => IFCDataPrimitiveType.Double,
        bool => IFCDataPrimitiveType.Boolean,
        StepEnum { Value: "U" } => IFCDataPrimitiveType.Logical,
        StepEnum => IFCDataPrimitiveType.Enumeration,
        List<object?> => IFCDataPrimitiveType.Aggregate,
        _ => IFCDataPrimitiveType.Unknown,
    };

    public string? GetSimpleType() => Raw is StepTyped typed ? typed.Type : null;

    public string AsString() => Inner switch
    {
        string s => s,
        StepEnum e => e.Value,
        _ => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The value is not a string."),
    };

    public double AsDouble() => Inner switch
    {
        double d => d,
        long l => l,
        _ => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The value is not a number."),
    };

    public int AsInteger() => Inner switch
    {
        long l => (int)l,
        _ => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The value is not an integer."),
    };

    public bool AsBoolean() => Inner is bool b ? b : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The value is not a boolean.");

    public IFCLogical AsLogical() => Inner switch
    {
        true => IFCLogical.True,
        false => IFCLogical.False,
        StepEnum { Value: "U" } => IFCLogical.Unknown,
        _ => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The value is not a logical."),
    };

    public IFCAnyHandle AsInstance()
        => Inner is StepRef r && _file is not null ? new IFCAnyHandle(_file, r.Id)
            : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The value is not an instance.");

    public IFCAggregate AsAggregate()
        => Inner is List<object?> list ? new IFCAggregate(list.Select(v => new IFCData(_file, v)).ToList())
            : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The value is not an aggregate.");

    public override string ToString() => Convert.ToString(Inner, CultureInfo.InvariantCulture) ?? "$";
}

public partial class IFCAggregate : IEnumerable<IFCData>
{
    private readonly List<IFCData> _items;
    internal IFCAggregate(List<IFCData> items) => _items = items;
    public int Count => _items.Count;
    public IEnumerator<IFCData> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Changes to an IFC file kept or undone together.</summary>
public partial class IFCTransaction : IDisposable
{
    private readonly IFCFile _file;
    private Dictionary<int, (string Type, object?[] Values)>? _snapshot;

    public IFCTransaction(IFCFile file) => _file = file;

    public IFCTransactionStatus Start()
    {
        _snapshot = _file.Instances.ToDictionary(p => p.Key, p => (p.Value.Type, (object?[])p.Value.Values.Clone()));
        return IFCTransactionStatus.Started;
    }

    public IFCTransactionStatus Commit()
    {
        _snapshot = null;
        return IFCTransactionStatus.Committed;
    }

    public IFCTransactionStatus RollBack()
    {
        if (_snapshot is null) return IFCTransactionStatus.RolledBack;
        _file.Instances.Clear();
        foreach (var (id, (type, values)) in _snapshot) _file.Instances[id] = new IFCFile.Instance(id, type, values);
        _snapshot = null;
        return IFCTransactionStatus.RolledBack;
    }

    public bool HasStarted() => _snapshot is not null;
    public void Dispose() => RollBack();
}
