namespace RevitAddin.Core;

public enum HostDocumentClaimVerdict
{
    Awaited,
    Held,
    Refused,
    Accepted,
    Undecided,
    Unclaimed,
}
