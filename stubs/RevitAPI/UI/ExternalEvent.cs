// Stand-in for Revit's API (Autodesk.Revit.UI): an external event; Raise queues it and the host runs it on its next idle.
namespace Autodesk.Revit.UI;

public partial class ExternalEvent : IDisposable
{
    private static readonly object Gate = new();
    private static readonly Queue<ExternalEvent> Raised = new();

    private readonly IExternalEventHandler _handler;
    private bool _pending;
    private bool _disposed;

    private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

    public static ExternalEvent Create(IExternalEventHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        return new ExternalEvent(handler);
    }

    public bool IsPending
    {
        get { lock (Gate) { return _pending; } }
    }

    /// <summary>Queues the handler for the host's next idle; a raise while one is queued answers Pending.</summary>
    public ExternalEventRequest Raise()
    {
        lock (Gate)
        {
            if (_disposed)
            {
                return ExternalEventRequest.Denied;
            }
            if (_pending)
            {
                return ExternalEventRequest.Pending;
            }
            _pending = true;
            Raised.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }
    }

    public void Dispose()
    {
        lock (Gate)
        {
            _disposed = true;
            _pending = false;
        }
    }

    /// <summary>
    /// The host's side: runs every event raised before this call, in the order raised, and answers
    /// the names of the handlers it ran. A handler's exception is handed to <paramref name="failed"/>
    /// and the rest still run, as the host does.
    /// </summary>
    internal static IReadOnlyList<string> RunPending(UIApplication app, Action<string, Exception> failed)
    {
        List<ExternalEvent> due;
        lock (Gate)
        {
            due = [.. Raised];
            Raised.Clear();
        }
        var ran = new List<string>();
        foreach (var raised in due)
        {
            lock (Gate)
            {
                // A disposed event's queued raise is dropped.
                if (raised._disposed || !raised._pending)
                {
                    continue;
                }
                raised._pending = false;
            }
            var name = raised._handler.GetName();
            try
            {
                raised._handler.Execute(app);
            }
            catch (Exception ex)
            {
                failed(name, ex);
            }
            ran.Add(name);
        }
        return ran;
    }
}
