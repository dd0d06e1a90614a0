/*
 * Two kinds of inferred connection edge: Host and Derivation.
 */
namespace RevitAddin.Core;

public enum InferredConnectionsEdgeKind
{
    Host,
    Derivation,
}
