// Stand-in for Revit's API (Autodesk.Revit.DB): the stored state of one parameter of an element
// (immutable, so a transaction's snapshot of an element keeps it as it was).
namespace Autodesk.Revit.DB;

internal sealed record ParameterSlot(
    string Key,
    string Name,
    StorageType StorageType,
    object? Value,
    bool ReadOnly,
    BuiltInParameter BuiltIn,
    Guid Guid,
    string? UnitTypeId = null)
{
    internal static string KeyOf(BuiltInParameter parameter) => "bip:" + parameter;
    internal static string KeyOf(Guid guid) => "guid:" + guid.ToString("D");
    internal static string KeyOfName(string name) => "name:" + name;
}
