namespace RevitAddin.Core;

/// <summary>
/// How a document's local design, the server's state, and the open model relate to its
/// Lanlafen AI project.
/// </summary>
public sealed record DocumentBinding
{
    /// <summary>
    /// A document that carries no project stamp.
    /// </summary>
    public static DocumentBinding Unstamped { get; } = new(DocumentBindingState.Unstamped, null, HostDocumentClaimVerdict.Held);

    /// <summary>
    /// A document the user disconnected from its project.
    /// </summary>
    public static DocumentBinding Unbound { get; } = new(DocumentBindingState.Unbound, null, HostDocumentClaimVerdict.Held);

    /// <param name="claim">
    /// <see cref="HostDocumentClaimVerdict.Held"/> unless this host's check against the
    /// claim record has refused or awaits this bound id.
    /// </param>
    private DocumentBinding(DocumentBindingState state, string? boundProjectId, HostDocumentClaimVerdict claim)
    {
        State = state;
        BoundProjectId = boundProjectId;
        Claim = claim;
    }

    public DocumentBindingState State { get; }

    public string? BoundProjectId { get; }

    public HostDocumentClaimVerdict Claim { get; }

    # region construction

    /// <summary>
    /// A blank or whitespace id gives Unstamped. A Bound binding therefore always carries a
    /// non-blank id.
    /// </summary>
    public static DocumentBinding BoundTo(string projectId) =>
        string.IsNullOrWhiteSpace(projectId)
            ? Unstamped
            : new DocumentBinding(DocumentBindingState.Bound, projectId, HostDocumentClaimVerdict.Held);

    /// <summary>The binding a document's stamp names.</summary>
    public static DocumentBinding Of(ProjectBindingData? stamp) => stamp switch
    {
        null => Unstamped,
        { State: ProjectBindingState.Unbound } => Unbound,
        _ => BoundTo(stamp.ProjectId),
    };
    # endregion

    /// <summary>
    /// Why the document's stored binding could not be read, or null when it could.
    /// </summary>
    public StoredProjectProblem? StoredProblem
    {
        get;
        // The setter is a private init, so only WithStoredProblem sets it. That guarantees a
        // problem whenever the state is StoredStateUnreadable, which is what the null-forgiving
        // read in SyncRefusal relies on.
        private init
        {
            field = value;
        }
    }

    /// <summary>
    /// Whether the document carries a stamp but sync to it is refused.
    /// </summary>
    public bool RefusesSync =>
        State != DocumentBindingState.Unstamped && State != DocumentBindingState.Bound;

    # region change vocabulary — one value flowing through the gate

    /// <summary>
    /// A null problem keeps this exact instance. Otherwise the state becomes StoredStateUnreadable,
    /// and the bound id and claim carry over.
    /// </summary>
    public DocumentBinding WithStoredProblem(StoredProjectProblem? problem) =>
        problem is null
            ? this
            : new DocumentBinding(DocumentBindingState.StoredStateUnreadable, BoundProjectId, Claim) { StoredProblem = problem };

    /// <summary>
    /// Apply this after WithStoredProblem, so that an unreadable state is the one kept. Every other
    /// state, Unstamped included, becomes ClaimNotHeld.
    /// </summary>
    public DocumentBinding WithClaim(HostDocumentClaimVerdict claim)
    {
        // Held changes nothing, so the same instance comes back.
        if (claim == HostDocumentClaimVerdict.Held) return this;
        return State switch
        {
            // Refusing a claim that was never made, or one already recorded as unreadable,
            // would replace a more informative state with a weaker one.
            DocumentBindingState.Unbound or DocumentBindingState.StoredStateUnreadable => this,
            _ => new DocumentBinding(DocumentBindingState.ClaimNotHeld, BoundProjectId, claim),
        };
    }

    /// <summary>
    /// After <see cref="WithClaim"/>, so a central model fails closed rather than being
    /// masked as a foreign claim.
    /// </summary>
    public DocumentBinding WithCentralConnection(bool connectedToCentral) =>
        connectedToCentral ? new DocumentBinding(DocumentBindingState.ConnectedToCentral, BoundProjectId, Claim) : this;

    # endregion

    # region sync gate

    /// <summary>
    /// The user-facing reason the gate refused, or null when the gate allows.
    /// </summary>
    public string? SyncRefusal => State switch
    {
        DocumentBindingState.Unbound => "the user disconnected it from its Lanlafen AI project; nothing is applied until a reconnect binds it again",
        DocumentBindingState.StoredStateUnreadable => StoredProblem!.Summary,
        DocumentBindingState.ConnectedToCentral =>
            "it is connected to its central model, so its changes would sync to the team; "
            + "Lanlafen AI works only on a copy opened with Detach from Central",
        DocumentBindingState.ClaimNotHeld => Claim switch
        {
            HostDocumentClaimVerdict.Awaited => "the server has not yet confirmed that this file holds its design",
            HostDocumentClaimVerdict.Refused =>
                "its design belongs to another file (this one is a copy); "
                + "nothing is applied until the person connects it to a new Lanlafen AI project",
            _ => "the server could not confirm that this file holds its design; the claim is retried",
        },
        _ => null,
    };
    # endregion
}
