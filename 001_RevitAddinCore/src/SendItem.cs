namespace RevitAddin.Core;

/// <summary>
/// Concrete work unit for an outbound message. Carries the bookkeeping needed
/// around a send (<see cref="Attempts"/>, <see cref="Ticket"/>,
/// <see cref="RecoveredByReconcileSweep"/>, <see cref="ElementKeys"/>,
/// <see cref="Resent"/>) plus the actual <see cref="SendAsync"/> callback,
/// which performs the I/O and reports a <see cref="SendResult"/>.
/// </summary>
public sealed record SendItem(
    SendPriority Priority,
    string Description,
    Func<CancellationToken, Task<SendResult>> SendAsync,
    int Attempts = 0,
    HumanEditTicket? Ticket = null,
    bool RecoveredByReconcileSweep = false,
    IReadOnlyList<string>? ElementKeys = null,
    bool Resent = false,
    Action<SendConclusion>? Concluded = null,
    Func<string?>? CurrentOperationId = null);
