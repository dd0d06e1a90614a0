#nullable enable

namespace RevitAddin.Core;

// The one member of the grid request's direction that its callers read and no piece held.
public sealed partial record CurtainGridTypeRequest
{
    private sealed partial record Direction
    {
        /// <summary>Whether the direction states anything at all: a layout, a spacing or a
        /// mullion adjustment. An unstated direction asks nothing of the type.</summary>
        public bool IsStated => Layout is not null || SpacingMeters is not null || AdjustForMullionSize is not null;
    }
}
