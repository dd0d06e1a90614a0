using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// <see cref="Autodesk.Revit.DB.Ceiling"/>'s height relative to its associated Level, in meters —
/// <see cref="RevitCreatorSupport.Meters"/>-converted from <see cref="BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM"/>'s
/// internal feet.
/// </summary>
internal static class RevitCeilingHeightOffsetReader
{
    internal static double? ReadMeters(Autodesk.Revit.DB.Ceiling ceiling)
    {
        // This returns null, not zero, when the parameter is missing or not a double, so callers
        // can tell an unreadable offset from a zero one.
        var parameter = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
        return parameter is not null && parameter.StorageType == StorageType.Double
            ? RevitCreatorSupport.Meters(parameter.AsDouble())
            : null;
    }
}
