namespace RevitAddin.Core;

/// <summary>
/// One captured allowlisted-warning occurrence: the stable failure-definition id, the Revit
/// description, and the warning's failing element ids with no title and no other document data.
/// </summary>
public sealed record CapturedWarning(Guid FailureId, string Description, IReadOnlyList<long> FailingElementIds);
