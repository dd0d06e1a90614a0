// Stand-in for Revit's API (Autodesk.Revit.UI): one choice of a ribbon combo box.
namespace Autodesk.Revit.UI;

public partial class ComboBoxMember : RibbonItem
{
    internal ComboBoxMember(ComboBoxMemberData data, global::Autodesk.Windows.RibbonButton native)
        : base(data, native, RibbonItemType.ComboBoxMember)
    {
        native.Id = data.Name;
        native.Image = data.Image;
        GroupName = data.GroupName;
    }

    public string? GroupName { get; }
}
