// Stand-in for Revit's API (Autodesk.Revit.UI): toggle buttons of which one is current.
namespace Autodesk.Revit.UI;

public partial class RadioButtonGroup : RibbonItem
{
    private readonly List<ToggleButton> _buttons = new();
    private ToggleButton? _current;

    internal RadioButtonGroup(RadioButtonGroupData data)
        : base(data, new global::Autodesk.Windows.RibbonButton(), RibbonItemType.RadioButtonGroup) { }

    public ToggleButton AddItem(ToggleButtonData data)
    {
        if (_buttons.Any(b => b.Name == data.Name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The group already has a button named '{data.Name}'.");
        var button = new ToggleButton(data);
        _buttons.Add(button);
        _current ??= button;
        return button;
    }

    public IList<ToggleButton> GetItems() => _buttons.ToList();

    public ToggleButton? Current
    {
        get => _current;
        set
        {
            if (value != null && !_buttons.Contains(value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The button is not in this group.");
            _current = value;
        }
    }
}
