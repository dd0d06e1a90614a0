/*
 * The direction inferred connections are followed in: precedents or dependents.
 */
namespace RevitAddin.Core;

public enum InferredConnectionsDirection
{
    Precedents,
    Dependents,
}
