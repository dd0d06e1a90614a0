/*
 * One reading of a document's project units: a document id with units on success, a possibly
 * document-bound error on failure, or nothing.
 */
namespace RevitAddin.Core;

using RevitAddin.Core.Wire;

public sealed record ProjectUnitsCapture(
    string? DocumentId,
    ProjectUnitsProfile? Units,
    string? Error)
{
    public static ProjectUnitsCapture Empty() => new(null, null, null);
    public static ProjectUnitsCapture Success(string documentId, ProjectUnitsProfile units) => new(documentId, units, null);
    public static ProjectUnitsCapture Failure(string? documentId, string error) => new(documentId, null, error);
}
