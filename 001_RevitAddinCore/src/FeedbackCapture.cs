namespace RevitAddin.Core;

/// <summary>
/// A capture that never loses: every read this client could not complete becomes a named entry
/// in <c>captureErrors</c>, and the capture goes on.
/// </summary>
public sealed class FeedbackCapture
{
    private readonly List<string> _errors = new();

    public IReadOnlyList<string> Errors => _errors;

    /// <summary>Runs one client read; on throw, records it by name and yields the default.</summary>
    public T? Read<T>(string what, Func<T> read)
    {
        ArgumentException.ThrowIfNullOrEmpty(what);
        ArgumentNullException.ThrowIfNull(read);
        try
        {
            return read();
        }
        catch (Exception exception) // ALLOW-CATCH: a diagnostics read must not lose the capture
        {
            Fail(what, exception);
            // This is null for a reference type and zero for a value type.
            return default;
        }
    }

    /// <summary>Records a failure under its name; only the exception's type is kept, never its message.</summary>
    public void Fail(string what, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // For example, "process: Win32Exception". Repeated failures each add their own entry, in
        // order.
        _errors.Add(what + ": " + exception.GetType().Name);
    }
}
