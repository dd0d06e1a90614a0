namespace RevitAddin.Core;

/// <summary>
/// A relocated owner presented for a revision-level decision before any
/// Submit may rely on its identity.
/// </summary>
public sealed record DiscoveredModelChange(
    ModelIdentity Authority,
    ModelIntakeStatus Input);
