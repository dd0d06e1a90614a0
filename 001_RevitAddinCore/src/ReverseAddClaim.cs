namespace RevitAddin.Core;

/// <summary>
/// One writer claim from a reverse-add batch, remembered so a degraded or
/// cancelled answer is not trusted as a per-claim verdict.
///
/// One record rather than parallel lists that a later filter could let drift
/// apart. <see cref="IsDrawnLevel"/> marks a drawn level, whose claim is
/// settled against the level ledger rather than the element ledger.
/// </summary>
public sealed record ReverseAddClaim(int Index, string Name, long ElementId, bool IsDrawnLevel = false);
