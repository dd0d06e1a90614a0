// Stand-in for Revit's API (Autodesk.Revit.UI): what a contextual help link opens.
namespace Autodesk.Revit.UI;

public enum ContextualHelpType
{
    None,
    Url,
    ChmFile,
    ContextId,
}
