// Stand-in for Revit's API (Autodesk.Revit.DB): the ids of built-in failures (those the project names,
// and those this stand-in posts itself).
namespace Autodesk.Revit.DB;

public static partial class BuiltInFailures
{
    public static partial class RoomFailures
    {
        public static FailureDefinitionId RoomNotEnclosed { get; } = new(new Guid("a7b0e6a2-8e5b-4d3a-9d0f-2f1e1c0b6a01"));
        public static FailureDefinitionId RoomNotEnclosedRooms { get; } = new(new Guid("a7b0e6a2-8e5b-4d3a-9d0f-2f1e1c0b6a02"));
    }

    public static partial class OpeningFailures
    {
        public static FailureDefinitionId OpeningDoesnotCutHost { get; } = new(new Guid("a7b0e6a2-8e5b-4d3a-9d0f-2f1e1c0b6a11"));
        public static FailureDefinitionId OpeningPartiallyCutsHost { get; } = new(new Guid("a7b0e6a2-8e5b-4d3a-9d0f-2f1e1c0b6a12"));
        public static FailureDefinitionId OpeningRectDoesnotCutHost { get; } = new(new Guid("a7b0e6a2-8e5b-4d3a-9d0f-2f1e1c0b6a13"));
    }

    public static partial class JoinElementsFailures
    {
        public static FailureDefinitionId CannotJoinElementsError { get; } = new(new Guid("a7b0e6a2-8e5b-4d3a-9d0f-2f1e1c0b6a21"));
    }

    public static partial class OverlapFailures
    {
        public static FailureDefinitionId WallsOverlap { get; } = new(new Guid("a7b0e6a2-8e5b-4d3a-9d0f-2f1e1c0b6a31"));
        public static FailureDefinitionId DuplicateInstances { get; } = new(new Guid("a7b0e6a2-8e5b-4d3a-9d0f-2f1e1c0b6a32"));
    }
}
