// Stand-in for Revit's API (Autodesk.Revit.UI): the id a dockable pane is registered under.
namespace Autodesk.Revit.UI;

public partial class DockablePaneId : IEquatable<DockablePaneId>
{
    public DockablePaneId(Guid value) => Guid = value;

    public Guid Guid { get; }

    public bool Equals(DockablePaneId? other) => other is not null && other.Guid == Guid;

    public override bool Equals(object? obj) => Equals(obj as DockablePaneId);

    public override int GetHashCode() => Guid.GetHashCode();
}
