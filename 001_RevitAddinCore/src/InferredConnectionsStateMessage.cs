using System;
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// The inferred-connections state object the panel renders back. Both
/// directions' states travel in one shape, so neither direction's click
/// overwrites the other, plus an optional <c>feedback</c> key.
/// </summary>
public static class InferredConnectionsStateMessage
{
    /// <summary>The click feedback's wire key, or <c>null</c> when there is no feedback.</summary>
    public static string? FeedbackWire(InferredConnectionsFeedback feedback, InferredConnectionsDirection clickedDirection) => feedback switch
    {
        InferredConnectionsFeedback.NoSelection => "no_selection",
        InferredConnectionsFeedback.NotTracked => "not_tracked",
        InferredConnectionsFeedback.NoEdges => clickedDirection == InferredConnectionsDirection.Precedents
            ? "no_edges_precedents"
            : "no_edges_dependents",
        InferredConnectionsFeedback.FullReach => "full_reach",
        _ => null,
    };

    /// <summary>Serialise both direction states plus an optional feedback.</summary>
    public static string Build(
        InferredConnectionsDirectionState precedents,
        InferredConnectionsDirectionState dependents,
        string? feedback)
    {
        ArgumentNullException.ThrowIfNull(precedents);
        ArgumentNullException.ThrowIfNull(dependents);
        // With default serializer options the property names are written as spelled here. A null
        // feedback is written as "feedback": null rather than omitted.
        return JsonSerializer.Serialize(new
        {
            type = "inferred_connections_state",
            precedents = new { on = precedents.On, depth = precedents.Depth },
            dependents = new { on = dependents.On, depth = dependents.Depth },
            feedback,
        });
    }
}
