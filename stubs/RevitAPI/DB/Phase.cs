// Stand-in for Revit's API (Autodesk.Revit.DB): a phase of the project (ordered by its sequence number).
namespace Autodesk.Revit.DB;

public partial class Phase : Element
{
    protected Phase() { }

    internal static Phase Make(Document document, string name)
    {
        var phase = document.AddElement(new Phase());
        phase.Data["Name"] = name;
        phase.Data["Sequence"] = document.AllElements.OfType<Phase>().Count();
        return phase;
    }

    internal int Sequence => Get<int>("Sequence");
}

public partial class PhaseArray : IEnumerable<Phase>
{
    private readonly List<Phase> _items;
    internal PhaseArray(IEnumerable<Phase> phases) => _items = phases.ToList();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public Phase this[int index] => _items[index];
    public IEnumerator<Phase> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
