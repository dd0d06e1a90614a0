/*
 * Five inferred-connections feedback states, with None as the zero default.
 */
namespace RevitAddin.Core;

public enum InferredConnectionsFeedback
{
    None,
    NoSelection,
    NotTracked,
    NoEdges,
    FullReach,
}
