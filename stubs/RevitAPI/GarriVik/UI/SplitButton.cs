// Stand-in for Revit's API (Autodesk.Revit.UI): a button with a drop-down of push buttons; the current one shows.
namespace Autodesk.Revit.UI;

public partial class SplitButton : RibbonItem
{
    private readonly List<PushButton> _buttons = new();

    internal SplitButton(SplitButtonData data)
        : base(data, new global::Autodesk.Windows.RibbonButton(), RibbonItemType.SplitButton) { }

    public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    public PushButton? CurrentButton { get; set; }

    public PushButton AddPushButton(PushButtonData data)
    {
        if (_buttons.Any(b => b.Name == data.Name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The split button already has a button named '{data.Name}'.");
        var button = new PushButton(data, new global::Autodesk.Windows.RibbonButton());
        _buttons.Add(button);
        CurrentButton ??= button;
        return button;
    }

    public IList<PushButton> GetItems() => _buttons.ToList();
}
