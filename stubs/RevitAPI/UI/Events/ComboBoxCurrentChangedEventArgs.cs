// Stand-in for Revit's API (Autodesk.Revit.UI.Events): a ribbon combo box's current member changed.
namespace Autodesk.Revit.UI.Events;

public partial class ComboBoxCurrentChangedEventArgs : EventArgs
{
    public ComboBoxCurrentChangedEventArgs(ComboBoxMember? oldValue, ComboBoxMember newValue)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }

    public ComboBoxMember? OldValue { get; }

    public ComboBoxMember NewValue { get; }
}
