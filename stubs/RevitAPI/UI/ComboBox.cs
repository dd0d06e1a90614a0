// Stand-in for Revit's API (Autodesk.Revit.UI): a ribbon combo box; setting Current raises CurrentChanged.
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public partial class ComboBox : RibbonItem
{
    private readonly List<ComboBoxMember> _members = [];
    private ComboBoxMember? _current;

    internal ComboBox(ComboBoxData data, global::Autodesk.Windows.RibbonCombo native)
        : base(data, native, RibbonItemType.ComboBox)
    {
    }

    private global::Autodesk.Windows.RibbonCombo Combo => (global::Autodesk.Windows.RibbonCombo)Native;

    public event EventHandler<ComboBoxCurrentChangedEventArgs>? CurrentChanged;

    public ComboBoxMember AddItem(ComboBoxMemberData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (_members.Any(member => member.Name == data.Name))
        {
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The combo box already has a member named '{data.Name}'.");
        }
        var member = new ComboBoxMember(data, new global::Autodesk.Windows.RibbonButton());
        _members.Add(member);
        Combo.Items.Add(member.Native);
        // The first member becomes current, as the host shows it.
        if (_current is null)
        {
            _current = member;
            Combo.Current = member.Native;
        }
        return member;
    }

    public IList<ComboBoxMember> GetItems() => [.. _members];

    public ComboBoxMember Current
    {
        get => _current ?? throw new InvalidOperationException("The combo box has no members.");
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (!_members.Contains(value))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The member does not belong to this combo box.");
            }
            if (ReferenceEquals(_current, value))
            {
                return;
            }
            var old = _current;
            _current = value;
            Combo.Current = value.Native;
            CurrentChanged?.Invoke(this, new ComboBoxCurrentChangedEventArgs(old, value));
        }
    }
}
