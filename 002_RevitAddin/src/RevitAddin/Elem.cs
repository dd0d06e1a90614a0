using System.Collections;

namespace RevitAddin;

/// <summary>One item as a sequence, for calls that take elements in bulk but are given a single one.</summary>
internal sealed class Elem<T>(T item) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
