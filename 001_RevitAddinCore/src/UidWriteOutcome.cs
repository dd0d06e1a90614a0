namespace RevitAddin.Core;

public enum UidWriteOutcome
{
    RolledBack,
    Committed,
    DocumentRefused,
    /// <summary>The Revit writer's name for <see cref="RolledBack"/>: its transaction did not commit.</summary>
    NotCommitted = RolledBack,
    /// <summary>The native uid step's name for <see cref="RolledBack"/>: one refresh refused, the whole batch undone.</summary>
    Refused = RolledBack,
    /// <summary>The native uid step's name for <see cref="Committed"/>: the Revit writer's transaction committed.</summary>
    Written = Committed,
}
