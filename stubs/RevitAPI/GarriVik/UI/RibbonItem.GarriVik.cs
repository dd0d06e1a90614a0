// Stand-in for Revit's API (Autodesk.Revit.UI): the contextual help of a ribbon item.
namespace Autodesk.Revit.UI;

public abstract partial class RibbonItem
{
    private ContextualHelp? _contextualHelp;

    public void SetContextualHelp(ContextualHelp contextualHelp) => _contextualHelp = contextualHelp;
    public ContextualHelp? GetContextualHelp() => _contextualHelp;
}
