// Stand-in for Revit's API (Autodesk.Revit.UI): the kind of a ribbon item.
namespace Autodesk.Revit.UI;

public enum RibbonItemType
{
    PushButton,
    PulldownButton,
    SplitButton,
    ToggleButton,
    RadioButtonGroup,
    ComboBoxMember,
    ComboBox,
    TextBox,
}
