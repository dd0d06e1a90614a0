namespace RevitAddin.Core;

/// <summary>
/// Event captures which have fired but no refresh ran for yet: they wait behind
/// ModelPulse.InTransaction while a tool writes into its own transaction, and
/// ModelPulse.Settled then runs the refresh that turns each into a checkpoint.
/// Split out of ModelPulse so this holding area - and the order of the application's
/// own document events inside it - can be unit-tested without Revit: every type
/// ModelPulse touches (UIApplication, IFailuresPreprocessor, TransactionStatus) is
/// unloadable, so a test cannot go through ModelPulse itself. Enqueue is the handler's
/// entire job between the Revit API callback and the queue - no transaction, no zone,
/// no Revit type involved - so an unregistration which races a fire (the exact
/// situation ModelPulse's kill test drives) can only ever drop the Enqueue it did not
/// catch, never half of one.
/// </summary>
public sealed class CaptureQueue<T>
{
    /// <summary>
    /// A linked list lets PutBack insert at the head and TryDequeue remove from it without shifting
    /// items.
    /// </summary>
    private readonly LinkedList<T> _captures = new();
    /// <summary>
    /// Every member takes this one lock, because Enqueue runs from event handlers while Settled
    /// drains on the main thread.
    /// </summary>
    private readonly object _gate = new();

    public int Count { get { lock (_gate) { return _captures.Count; } } }

    /// <summary>
    /// Only a momentary answer: an Enqueue may land right after, so it cannot promise what
    /// TryDequeue will return.
    /// </summary>
    public bool IsEmpty => Count == 0;

    /// <summary>An application's own document event, in registration state.
    /// Can run inside a tool's zone - ModelPulse.InTransaction covers exactly that -
    /// so this never touches a document, a checkpoint slot, or the main thread. It
    /// returns the instant one more capture is waiting, ready for Settled to answer.</summary>
    public void Enqueue(T capture)
    {
        lock (_gate)
        {
            _captures.AddLast(capture);
        }
    }

    /// <summary>Next waiting capture, in firing order, or false when there is none.
    /// Called only by ModelPulse.Settled, on the host's main thread.</summary>
    public bool TryDequeue(out T capture)
    {
        lock (_gate)
        {
            var first = _captures.First;
            if (first == null) { capture = default!; return false; }
            _captures.RemoveFirst();
            capture = first.Value;
            return true;
        }
    }

    /// <summary>
    /// Put back captures a Settled call dequeued but which no refresh candidate
    /// reached - its document went invalid, or its fixed examination budget ran
    /// out - so a LATER Settled answers for them instead of their answer dying
    /// with the read that would not come. Losing one here would mean every
    /// dispatch after it read contradicting the screen, and nothing left queued
    /// to make the model known again. Put back at the FRONT, in the captures'
    /// own order: everything enqueued since is newer than all of them, so any
    /// capture the queue still held from before is already gone - dequeuing
    /// always drains in order, so what is waiting now starts no earlier.
    /// </summary>
    public void PutBack(IReadOnlyList<T> unread)
    {
        // An empty list leaves the queue unchanged.
        ArgumentNullException.ThrowIfNull(unread);
        // The whole put-back runs under one lock, so no Enqueue can land between the returned
        // captures.
        lock (_gate)
        {
            // Walking backwards and adding each at the front keeps their order: queue [d] with [a,
            // b, c] put back becomes [a, b, c, d].
            for (var index = unread.Count - 1; index >= 0; index--)
            {
                _captures.AddFirst(unread[index]);
            }
        }
    }

    /// <summary>Removes and returns every queued capture, in firing order. Only
    /// Shutdown - the one place nobody is left to settle what firing produced -
    /// takes them all at once.</summary>
    public IReadOnlyList<T> TakeAll()
    {
        lock (_gate)
        {
            // Copy and clear happen under one lock, so a capture enqueued meanwhile is neither
            // lost nor returned twice.
            var taken = _captures.ToArray();
            _captures.Clear();
            return taken;
        }
    }
}
