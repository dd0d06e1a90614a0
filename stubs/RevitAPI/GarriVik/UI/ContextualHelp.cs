// Stand-in for Revit's API (Autodesk.Revit.UI): the help a ribbon item opens on F1.
namespace Autodesk.Revit.UI;

public partial class ContextualHelp
{
    public ContextualHelp(ContextualHelpType helpType, string helpPath)
    {
        HelpType = helpType;
        HelpPath = helpPath;
    }

    public ContextualHelpType HelpType { get; }
    public string HelpPath { get; set; }
}
