// Stand-in for Revit's API (Autodesk.Revit.UI): what the host hands a command when a button is pressed.
namespace Autodesk.Revit.UI;

public partial class ExternalCommandData
{
    public ExternalCommandData(UIApplication application) => Application = application;

    public UIApplication Application { get; set; }

    public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
}
