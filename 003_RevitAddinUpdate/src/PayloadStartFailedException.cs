namespace RevitAddin.Update;

/// <summary>Raised when a payload could not be started; always carries the underlying cause.</summary>
public sealed class PayloadStartFailedException : Exception
{
    /// <summary>
    /// A null cause throws before the base constructor runs, so InnerException is never null.
    /// </summary>
    public PayloadStartFailedException(string message, Exception cause)
        : base(message, cause ?? throw new ArgumentNullException(nameof(cause)))
    {
    }
}
