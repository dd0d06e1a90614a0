/*
 * Converts the failure messages Revit posts during a transaction into wire-format IfcExportFailure
 * records and decides whether that transaction continues or rolls back. Each call to
 * PreprocessFailures appends to one list, so Failures holds everything recorded across every call
 * on the same instance.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core.Wire;

namespace RevitAddin;

internal sealed class RevitIfcExportFailureRecorder : IFailuresPreprocessor
{
    private readonly List<IfcExportFailure> _failures = [];

    public IReadOnlyList<IfcExportFailure> Failures => _failures;

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        _failures.AddRange(failuresAccessor.GetFailureMessages().Select(failure => new IfcExportFailure
        {
            FailureId = failure.GetFailureDefinitionId().Guid.ToString(),
            Severity = failure.GetSeverity().ToString(),
            Description = failure.GetDescriptionText(),
            ElementIds = [.. failure.GetFailingElementIds().Select(id => id.Value)],
        }));
        // Warnings are deleted only after they have been copied into the list above, so they are
        // still reported even though the transaction no longer carries them.
        failuresAccessor.DeleteAllWarnings();
        // The rollback decision rests on the accessor's overall severity, passed as text to the
        // shared core rule.
        return RevitAddin.Core.IfcExportFailureReport.RequiresRollback(failuresAccessor.GetSeverity().ToString())
            ? FailureProcessingResult.ProceedWithRollBack
            : FailureProcessingResult.Continue;
    }
}
