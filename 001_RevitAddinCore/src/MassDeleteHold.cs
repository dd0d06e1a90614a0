namespace RevitAddin.Core;

/// <summary>
/// What the mass-delete breaker decided about the operation parked on one element.
/// </summary>
public enum MassDeleteAnswer
{
    /// <summary>Nobody has answered: the element stays pinned on its vanishing check and asked.</summary>
    WithheldForConfirmation,
    /// <summary>The person confirmed the delete: the operation goes through, and so does every delete
    /// it was parked with.</summary>
    Confirmed,
    /// <summary>The person declined: the operation is reported inapplicable instead, and becomes
    /// applicable again only once the design changes.</summary>
    Declined,
}

/// <summary>
/// What the breaker remembers about one operation: the markup it was asking about, the exact deletes
/// it is waiting on, and what the person said.
/// </summary>
/// <remarks>
/// The remembered names are what lets the breaker escalate without asking twice: when a refetch brings
/// a bigger delete set but the rejected one is still there, every delete it asked about — including the
/// ones the refetch has not produced yet — belongs to the same answer.
/// </remarks>
public sealed record MassDeleteHold(
    string BaseHash,
    IReadOnlyList<string> Names,
    int BoundCount,
    MassDeleteAnswer Answer,
    bool Asked = false)
{
    /// <summary>How much of the layering the deletes would remove: deleted elements over bound ones.</summary>
    public double Ratio => BoundCount == 0 ? 0d : (double)Names.Count / BoundCount;
}
