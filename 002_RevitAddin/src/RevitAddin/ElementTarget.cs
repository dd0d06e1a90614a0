using System.Collections;
using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// One element taken as the element set a metadata capture observes, so a single element and a
/// batch go through the same capture.
/// </summary>
internal sealed class ElementTarget<T> : IEnumerable<T> where T : Element
{
    private readonly T _element;

    public ElementTarget(T element) => _element = element ?? throw new ArgumentNullException(nameof(element));

    public IEnumerator<T> GetEnumerator()
    {
        yield return _element;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
