// Stand-in for Revit's API (Autodesk.Revit.UI): a panel on a ribbon tab; its items are laid into the AdWindows panel.
using AdWindows = global::Autodesk.Windows;

namespace Autodesk.Revit.UI;

public partial class RibbonPanel
{
    private readonly List<RibbonItem> _items = [];
    private readonly AdWindows.RibbonPanel _native;
    private readonly string _tabName;

    internal RibbonPanel(string tabName, string name, AdWindows.RibbonPanel native)
    {
        _tabName = tabName;
        Name = name;
        _native = native;
    }

    public string Name { get; set; }

    public string Title
    {
        get => _native.Source.Title;
        set => _native.Source.Title = value;
    }

    public bool Enabled
    {
        get => _native.IsEnabled;
        set => _native.IsEnabled = value;
    }

    public bool Visible
    {
        get => _native.IsVisible;
        set => _native.IsVisible = value;
    }

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        var item = Create(itemData);
        _native.Source.Items.Add(item.Native);
        return item;
    }

    public IList<RibbonItem> AddStackedItems(RibbonItemData itemData1, RibbonItemData itemData2) =>
        AddStacked([itemData1, itemData2]);

    public IList<RibbonItem> AddStackedItems(RibbonItemData itemData1, RibbonItemData itemData2, RibbonItemData itemData3) =>
        AddStacked([itemData1, itemData2, itemData3]);

    public void AddSeparator() => _native.Source.Items.Add(new AdWindows.RibbonSeparator());

    /// <summary>Items added after this show in the panel's slide-out.</summary>
    public void AddSlideOut()
    {
        if (_native.Source.Items.Any(item => item is AdWindows.RibbonPanelBreak))
        {
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The panel already has a slide-out.");
        }
        _native.Source.Items.Add(new AdWindows.RibbonPanelBreak());
    }

    public IList<RibbonItem> GetItems() => [.. _items];

    private IList<RibbonItem> AddStacked(RibbonItemData[] data)
    {
        // Stacked items share one row panel, one item per row, as the host lays them out.
        var row = new AdWindows.RibbonRowPanel();
        var created = new List<RibbonItem>();
        foreach (var itemData in data)
        {
            if (created.Count > 0)
            {
                row.Items.Add(new AdWindows.RibbonRowBreak());
            }
            var item = Create(itemData);
            row.Items.Add(item.Native);
            created.Add(item);
        }
        _native.Source.Items.Add(row);
        return created;
    }

    private RibbonItem Create(RibbonItemData itemData)
    {
        ArgumentNullException.ThrowIfNull(itemData);
        if (_items.Any(item => item.Name == itemData.Name))
        {
            throw new Autodesk.Revit.Exceptions.ArgumentException(
                $"The panel '{Name}' already has an item named '{itemData.Name}'.");
        }
        // Only push-button, split-button, radio-group and combo-box data become items here.
        // Pulldown-button and text-box data throw ArgumentException in this stub, while Revit's
        // AddItem also accepts those two.
        RibbonItem item = itemData switch
        {
            PushButtonData push => new PushButton(push, new AdWindows.RibbonButton()),
            SplitButtonData split => new SplitButton(split),
            RadioButtonGroupData group => new RadioButtonGroup(group),
            ComboBoxData combo => new ComboBox(combo, new AdWindows.RibbonCombo()),
            _ => throw new Autodesk.Revit.Exceptions.ArgumentException(
                $"{itemData.GetType().Name} cannot be added to a panel."),
        };
        // The host's id for an add-in's item: tab, panel and item name.
        item.Native.Id = $"CustomCtrl_%CustomCtrl_%{_tabName}%{Name}%{itemData.Name}";
        _items.Add(item);
        return item;
    }
}
