namespace RevitAddin.Core;

/// <summary>
/// What this control did to one element during an Apply.
/// </summary>
public sealed record AppliedElement(string SourceName, long ElementId, string Kind,
    ApplyOp Op = ApplyOp.Created, long? PreviousElementId = null, string? Geometry = null,
    bool WillRecreate = false, string? RecreateReason = null, string? HandedTo = null,
    string? HeldOutCause = null);
