namespace RevitAddin.Core;

// One captured parameter value.
public sealed record CarryOverValue(
    int? BuiltInParameter,
    string? Name,
    Guid? SharedGuid,
    string? Text,
    long? ElementIdValue,
    int? IntegerValue,
    double? DoubleValue)
{
    // The project parameter that owns the name, if any.
    public long? ProjectParameterId { get; init; }

    // Whether a value was captured at all, since a captured value can legitimately be null.
    public bool HasValue { get; init; } = true;

    // The storage type Revit reported for the value.
    public string? Storage { get; init; }
}

/// <summary>
/// IsEmpty only counts entries. A list holding only entries with HasValue false is still not empty.
/// </summary>
public sealed record CarryOverParams(IReadOnlyList<CarryOverValue> Values)
{
    public bool IsEmpty => Values.Count == 0;
}
