using System;

namespace RevitAddin.Core;

/// <summary>
/// The inferred-connections panel's direction click. It applies the click,
/// classifies the feedback, and builds the resulting render and state JSON.
/// </summary>
public static class InferredConnectionsRequests
{
    /// <summary>Handle one direction click.</summary>
    public static InferredConnectionsClickOutcome Click(
        InferredConnectionsController controller,
        InferredConnectionsDirection direction)
    {
        ArgumentNullException.ThrowIfNull(controller);
        var feedback = controller.HandleClick(direction);
        // The render is taken after the click, so it already shows the click's new depth or off
        // state.
        var render = controller.Current();
        var wire = InferredConnectionsStateMessage.FeedbackWire(feedback, direction);
        return new InferredConnectionsClickOutcome(
            render,
            wire,
            InferredConnectionsStateMessage.Build(render.Precedents, render.Dependents, wire));
    }
}

/// <summary>
/// One click's full outcome: the render the host draws and the state JSON
/// the panel renders back.
/// </summary>
public sealed record InferredConnectionsClickOutcome(
    InferredConnectionsRender Render,
    string? FeedbackWire,
    string InferredConnectionsStateJson);
