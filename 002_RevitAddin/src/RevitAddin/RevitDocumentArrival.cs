using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// Boundary adapters for the two live paths where a Revit document
/// first arrives in observable form. Production wires these directly
/// to <c>Application.DocumentCreated</c> and
/// <c>Application.DocumentOpened</c>, so arrival-time guard and
/// project-information registration cannot disappear behind a shared
/// lifecycle helper.
/// </summary>
internal static class RevitDocumentArrival
{
    internal static void Created(Document document)
    {
        // A null or already invalid document reaches neither the write guard nor
        // project-information registration.
        if (document == null || !document.IsValidObject) return;
        RevitDocumentWriteGuard.ObserveCreated(document);
        // A created document records template defaults, and an opened one records its opened
        // values.
        RevitProjectInformation.RememberTemplateDefaults(document);
    }

    internal static void Opened(Document document)
    {
        if (document == null || !document.IsValidObject) return;
        RevitDocumentWriteGuard.ObserveOpened(document);
        RevitProjectInformation.RememberOpenedValues(document);
    }
}
