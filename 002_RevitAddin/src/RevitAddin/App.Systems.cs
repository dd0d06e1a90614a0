using Autodesk.Revit.DB;

namespace RevitAddin;

public sealed partial class App
{
    /// <summary>
    /// Where the native import reports an issue to the user (document, session id, message, whether
    /// the user can check it); the pane sets it when it opens, and until then issues are only logged.
    /// </summary>
    internal static Action<Document, string, string, bool>? ReportNativeImportIssue { get; set; }
}
