using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>The built-in categories each reconcile rebound kind owns.</summary>
internal static partial class RevitOwnedCategories
{
    /// <summary>
    /// The categories whose elements a rebound kind's creator makes; a kind may share a category
    /// with another (coverings are finish walls and flooring floors).
    /// </summary>
    internal static IReadOnlyList<BuiltInCategory> ForReboundKind(ReconcileReboundKind kind) => kind switch
    {
        ReconcileReboundKind.Wall => [BuiltInCategory.OST_Walls],
        ReconcileReboundKind.Floor => [BuiltInCategory.OST_Floors],
        ReconcileReboundKind.Toposolid => [BuiltInCategory.OST_Toposolid],
        ReconcileReboundKind.Window => [BuiltInCategory.OST_Windows],
        ReconcileReboundKind.Door => [BuiltInCategory.OST_Doors],
        ReconcileReboundKind.Ceiling => [BuiltInCategory.OST_Ceilings],
        ReconcileReboundKind.Stair => [BuiltInCategory.OST_Stairs],
        ReconcileReboundKind.Railing => [BuiltInCategory.OST_StairsRailing],
        ReconcileReboundKind.Grid => [BuiltInCategory.OST_Grids],
        ReconcileReboundKind.RoomSeparator => [BuiltInCategory.OST_RoomSeparationLines],
        ReconcileReboundKind.Room => [BuiltInCategory.OST_Rooms],
        ReconcileReboundKind.Covering => [BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors],
        ReconcileReboundKind.Footing => [BuiltInCategory.OST_StructuralFoundation],
        ReconcileReboundKind.Roof => [BuiltInCategory.OST_Roofs],
        ReconcileReboundKind.Column => [BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns],
        ReconcileReboundKind.Beam => [BuiltInCategory.OST_StructuralFraming],
        ReconcileReboundKind.Member => [BuiltInCategory.OST_StructuralFraming],
        ReconcileReboundKind.Duct => [BuiltInCategory.OST_DuctCurves],
        ReconcileReboundKind.Pipe => [BuiltInCategory.OST_PipeCurves],
        ReconcileReboundKind.CableTray => [BuiltInCategory.OST_CableTray],
        ReconcileReboundKind.Conduit => [BuiltInCategory.OST_Conduit],
        _ => [],
    };
}
