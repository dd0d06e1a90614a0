using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Reads whether a document is in a central-model workflow and, if so, where its central model
/// lives and which durable names a release request should use to reach it.
/// </summary>
internal static class RevitCentralConnection
{
    /// <summary>
    /// Whether <paramref name="document"/> is connected to a central model: never for a missing or family
    /// document; otherwise as <see cref="DocumentWritePolicy.ConnectedToCentral"/> judges its workshared and
    /// detached state.
    /// </summary>
    internal static bool IsConnected(Document document) =>
        document is not null && !document.IsFamilyDocument
        && DocumentWritePolicy.ConnectedToCentral(document.IsWorkshared, document.IsDetached);

    /// <summary>
    /// Every durable name recorded evidence could reach this document by in a later session (see
    /// <see cref="HostDocumentRelease.For"/>): its central model path when workshared, its current path and the
    /// originally requested path — this document's saved file name may differ from the path recorded earlier.
    /// </summary>
    internal static IReadOnlyList<HostDocumentRelease> ReleasesFor(
        Document document, string service, string? originalPath, bool savedFromAnUnsavedFile, ILogger log) =>
        HostDocumentRelease.For(service, ProjectBinding.Read(document)?.ProjectId,
            RevitDocumentKeys.SaveInvariantKeyFor(document, log), savedFromAnUnsavedFile,
            new[] { CentralModelPath(document, log), document.PathName, originalPath });

    /// <summary>The document's central model path, or null if it isn't a central model (or can't be read).</summary>
    internal static string? CentralModelPath(Document document, ILogger log)
    {
        // A non-workshared document has no central model, and the API is not queried.
        if (!document.IsWorkshared)
            return null;

        try
        {
            // Only the two Revit exception types caught below are treated as "no readable path";
            // any other exception reaches the caller.
            var central = document.GetWorksharingCentralModelPath();
            // A null model path also reads as no central model. Otherwise the path is returned in
            // its user-visible form.
            return central is not null ? ModelPathUtils.ConvertModelPathToUserVisiblePath(central) : null;
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InvalidOperationException
            or Autodesk.Revit.Exceptions.ArgumentException)
        {
            log.Warning(ex, "central-model: '{Title}' has no readable central model path", document.Title);
            return null;
        }
    }
}
