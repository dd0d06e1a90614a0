namespace RevitAddin.Core;

/// <summary>
/// One edge of an <see cref="OperationGuard"/>: the run state after it, and whether it was a
/// global Resume or a reconnect (grants received again after a lost connection).
/// </summary>
public sealed record OperationGuardTransition(AddinRunState State, bool IsResume, bool IsReconnect);
