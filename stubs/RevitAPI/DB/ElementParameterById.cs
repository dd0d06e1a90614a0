// Stand-in for Revit's API (Autodesk.Revit.DB): parameters looked up by their ForgeTypeId.
namespace Autodesk.Revit.DB;

public partial class Element
{
    /// <summary>The parameter with this id (parameters named by ForgeTypeId are declared by their families).</summary>
    public Parameter? GetParameter(ForgeTypeId parameterTypeId)
        => FindSlot("ptid:" + parameterTypeId.TypeId) is { } slot ? new Parameter(this, slot.Key) : null;

    internal void DeclareParameter(ForgeTypeId parameterTypeId, string name, StorageType storageType, object? value)
    {
        string key = "ptid:" + parameterTypeId.TypeId;
        Set("p:" + key, new ParameterSlot(key, name, storageType, value, false, BuiltInParameter.INVALID, Guid.Empty));
    }
}
