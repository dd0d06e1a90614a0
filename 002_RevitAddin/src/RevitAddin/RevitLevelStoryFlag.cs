using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Reads and writes a level's "building story" flag, a built-in level parameter stored in the model.
/// </summary>
internal static class RevitLevelStoryFlag
{
    public static bool? Read(Level level)
    {
        ArgumentNullException.ThrowIfNull(level);
        Parameter? parameter = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
        // Null when the level has no such parameter or it holds no value.
        return parameter is { HasValue: true }
            ? RevitBooleanEncoding.FromParameterInteger(parameter.AsInteger())
            : null;
    }

    public static bool TryWrite(Level level, bool isBuildingStory)
    {
        ArgumentNullException.ThrowIfNull(level);
        Parameter? parameter = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
        // False when the parameter is missing, read-only, or Set refuses; Revit only accepts Set
        // inside an open transaction.
        return parameter is { IsReadOnly: false } && parameter.Set(RevitBooleanEncoding.ToParameterInteger(isBuildingStory));
    }
}
