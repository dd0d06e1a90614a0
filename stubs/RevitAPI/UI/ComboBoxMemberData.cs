// Stand-in for Revit's API (Autodesk.Revit.UI): what a member of a ribbon combo box is created from.
namespace Autodesk.Revit.UI;

public partial class ComboBoxMemberData : ButtonData
{
    public ComboBoxMemberData(string name, string text) : base(name, text)
    {
    }

    public string? GroupName { get; set; }
}
