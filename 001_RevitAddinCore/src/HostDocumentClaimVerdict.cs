namespace RevitAddin.Core;

public enum HostDocumentClaimVerdict
{
    Awaited,
    Held,
    Refused,
    Undecided,
    Unclaimed,

    /// <summary>The attacher's name for a claim the service granted: this file holds the project, as <see cref="Held"/>.</summary>
    Accepted = Held,
}
