using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// Consults Revit's reference-layer precedence. The
/// CompoundStructureLayer.LayerPriority member is present only in newer Revit
/// APIs; absence means the attached API does not support that precedence input.
/// </summary>
internal static class RevitCompoundLayerPriority
{
    /// <summary>
    /// Checked once by reflection, so the same build loads against APIs that lack the member.
    /// </summary>
    private readonly static bool RunningRevitHasIt =
        typeof(CompoundStructureLayer).GetProperty(
            nameof(CompoundStructureLayer.LayerPriority)) is not null;

    /// <summary>
    /// Null means the running API lacks the member, not a priority value.
    /// </summary>
    internal static int? Read(CompoundStructureLayer layer)
    {
        return RunningRevitHasIt ? ReadPresent(layer) : null;
    }

    /// <summary>
    /// NoInlining keeps the LayerPriority reference out of Read, so that reference is bound only
    /// when the member exists.
    /// </summary>
    [NewerRevitApi]
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int? ReadPresent(CompoundStructureLayer layer)
    {
        return layer.LayerPriority;
    }
}
