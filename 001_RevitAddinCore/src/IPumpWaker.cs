namespace RevitAddin.Core;

/// <summary>
/// Optional continuation ordering for producer threads that are already known to admit completed
/// work before the pump's normal empty-queue retirement check. <para/>
/// A caller must prove that every submission and awaited operation it publishes before calling
/// <see cref="Wake(Action)"/> is visible to whichever pump turn may retire idle work. A pump with
/// active work, or an implementation that cannot provide that proof, must supply no continuation.
/// </summary>
public interface IPumpWaker
{
    /// <summary>Wakes the pump with no continuation waiter.</summary>
    void Wake();

    /// <summary>
    /// Wakes the pump with one waiter. The default implementation runs the continuation first,
    /// then wakes.
    /// </summary>
    public void Wake(Action continuation)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        // The continuation runs synchronously on the calling thread before the wake. If it throws,
        // Wake is never called.
        continuation();
        Wake();
    }
}
