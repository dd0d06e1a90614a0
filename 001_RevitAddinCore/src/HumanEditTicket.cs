namespace RevitAddin.Core;

/// <summary>
/// The snapshot a user-edit pass paired its human edits with: the document state id, the pass id and the keys of the edited
/// elements.
/// </summary>
public sealed record HumanEditTicket(long DocumentStateId, long Id, IReadOnlyList<string> ElementKeys);
