namespace RevitAddin.Core;

/// <summary>
/// A snapshot of the model's phase state: the Design, Live and Synced phase pairs, each as it
/// was last adopted, plus the document's phase order.
/// </summary>
/// <param name="Design">The Design pair: Created=DSL <c>phases.design</c>, Demolished=<c>.existing</c>.</param>
/// <param name="Live">The Live pair: Created=DSL <c>phases.new_construction</c>,
/// Demolished=<c>.demolished</c>.</param>
/// <param name="Synced">The Synced pair: Created=DSL <c>phases.synced</c>,
/// Demolished=<c>.synced_out</c>.</param>
/// <param name="DocumentPhases">The live document phase order.</param>
public sealed record PhaseSync(
    PhaseNames Design,
    PhaseNames Live,
    PhaseNames Synced,
    IReadOnlyList<string> DocumentPhases);
