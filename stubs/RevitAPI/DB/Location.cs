// Stand-in for Revit's API (Autodesk.Revit.DB): where an element is; moved and rotated through its element.
namespace Autodesk.Revit.DB;

public partial class Location : IDisposable
{
    internal Location(Element element) => Element = element;

    internal Element Element { get; }
    public bool IsReadOnly => Element.Pinned;
    public bool IsValidObject => Element.IsValidObject;

    public virtual bool Move(XYZ translation) => false;
    public virtual bool Rotate(Line axis, double angle) => false;
    public void Dispose() { }
}
