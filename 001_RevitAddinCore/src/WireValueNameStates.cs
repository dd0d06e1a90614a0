namespace RevitAddin.Core;

/// <summary>The actor a holding is recorded under, carried on the wire as a bare string.</summary>
public static class Actor
{
    /// <summary>
    /// The wire carries these exact lowercase strings, so renaming a constant's value changes what
    /// is sent.
    /// </summary>
    public const string User = "user";
    public const string Agent = "agent";
    public const string Tool = "tool";
    public const string Automation = "automation";
}

/// <summary>The three axis kinds.</summary>
public enum AxisKind
{
    Straight,
    Arc,
    Elliptical,
}

/// <summary>The message kinds of the bridge's closed vocabulary.</summary>
public static class BridgeKind
{
    /// <summary>
    /// These snake_case strings are the wire values of the vocabulary, so changing one changes the
    /// vocabulary itself.
    /// </summary>
    public const string HostQuery = "host_query";
    public const string PickRequest = "pick_request";
    public const string PickClosed = "pick_closed";
    public const string HostResult = "host_result";
}

/// <summary>The ordered carry-over classification.</summary>
public enum CarryOverBuiltIn
{
    /// <summary>
    /// NotBuiltIn is 0 and each later member is one higher. Since the classification is ordered,
    /// moving a member changes its rank as well as its number.
    /// </summary>
    NotBuiltIn,
    Other,
    Comments,
    Mark,
    PhaseCreated,
    PhaseDemolished,
    Workset,
}

/// <summary>The operation vocabulary of the apply phase.</summary>
public enum ApplyOp
{
    /// <summary>
    /// Created is 0, so a default ApplyOp reads as Created.
    /// </summary>
    Created,
    Updated,
    Recreated,
    Deleted,
    Unchanged,
    HeldOut,
    HandedOver,
    UnboundMissing,
    WrongElementType,
    Relinquished,
    PendingDeletion,
}
