namespace RevitAddin.Core;

/// <summary>
/// A value computed on first use for the current pass and discarded by
/// <see cref="Invalidate"/> at every boundary that may change it.
///
/// Several readers within one pass can ask the same questions of the document.
/// Answer every one from a single read, computed the first time any of them
/// asks and discarded when the document can have changed.
/// </summary>
public sealed class PerPassMemo<T> where T : class
{
    private readonly Func<T> _read;
    private T? _value;

    public PerPassMemo(Func<T> read) => _read = read ?? throw new ArgumentNullException(nameof(read));

    /// <summary>
    /// If the read throws, nothing is stored and the next reader tries again.
    /// </summary>
    public T Value => _value ??= _read();

    /// <summary>The value, or null when nothing asked this pass — for logging only.</summary>
    public T? BuiltOrNull => _value;

    /// <summary>Discards the value so the next reader computes it again.</summary>
    public void Invalidate() => _value = null;
}
