// Stand-in for Revit's API (Autodesk.Revit.DB): what one open transaction, sub-transaction or
// transaction group has changed, kept so a rollback puts it all back.
namespace Autodesk.Revit.DB;

internal sealed class ChangeFrame
{
    internal ChangeFrame(object owner, string name)
    {
        Owner = owner;
        Name = name;
    }

    internal object Owner { get; }
    internal string Name { get; }
    internal Dictionary<Element, Dictionary<string, object?>> Snapshots { get; } = new(ReferenceEqualityComparer.Instance);
    internal List<Element> Added { get; } = new();
    internal List<Element> Deleted { get; } = new();
    internal List<string> TransactionNames { get; } = new();

    internal void NoteModified(Element element)
    {
        if (Added.Contains(element) || Snapshots.ContainsKey(element)) return;
        Snapshots[element] = new Dictionary<string, object?>(element.Data, StringComparer.Ordinal);
    }

    internal void NoteAdded(Element element) => Added.Add(element);

    internal void NoteDeleted(Element element)
    {
        if (Added.Remove(element))
        {
            Snapshots.Remove(element);
            return;
        }
        Deleted.Add(element);
    }

    internal void MergeInto(ChangeFrame parent)
    {
        foreach (var (element, snapshot) in Snapshots)
        {
            if (!parent.Added.Contains(element) && !parent.Snapshots.ContainsKey(element))
                parent.Snapshots[element] = snapshot;
        }
        foreach (Element element in Added) parent.Added.Add(element);
        foreach (Element element in Deleted) parent.NoteDeleted(element);
        parent.TransactionNames.AddRange(TransactionNames);
    }

    internal ICollection<ElementId> AddedIds() => Added.Select(e => e.Id).ToList();
    internal ICollection<ElementId> DeletedIds() => Deleted.Select(e => e.Id).ToList();
    internal ICollection<ElementId> ModifiedIds()
        => Snapshots.Keys.Where(e => !Added.Contains(e) && !Deleted.Contains(e)).Select(e => e.Id).ToList();
    internal bool IsEmpty => Snapshots.Count == 0 && Added.Count == 0 && Deleted.Count == 0;
}
