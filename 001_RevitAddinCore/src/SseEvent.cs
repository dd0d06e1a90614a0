/*
 * Assembles Server-Sent Events from lines fed one at a time. The pending id, event name and data
 * lines persist across Feed calls until a blank line emits them as an SseEvent and resets the
 * state. IsModelChange then classifies the emitted events.
 */
namespace RevitAddin.Core;

public sealed class SseEventParser
{
    private string? _id;
    private string? _event;
    private readonly List<string> _data = new();

    public const string ModelUpdatedEvent = "model_updated";

    public SseEvent? Feed(string line)
    {
        if (line.Length == 0) {
            // A blank line with nothing pending yields null, so consecutive blank lines produce no
            // empty events.
            if (_id is null && _event is null && _data.Count == 0) return null;
            // The event name defaults to "message", and data lines are joined with newlines:
            // "data: a" then "data: b" give "a\nb".
            var ev = new SseEvent(_id, _event ?? "message", string.Join("\n", _data));
            _id = null;
            _event = null;
            _data.Clear();
            return ev;
        }
        // A line starting with ':' is a comment and is ignored.
        if (line[0] == ':') return null;
        var sep = line.IndexOf(':');
        // A line with no colon becomes a field with an empty value, so a bare "data" adds an empty
        // data line.
        var field = sep < 0 ? line : line.Substring(0, sep);
        var value = sep < 0 ? string.Empty : line.Substring(sep + 1);
        // Only one leading space is removed: "data:  x" yields " x".
        if (value.Length > 0 && value[0] == ' ') value = value.Substring(1);
        // Unknown fields are ignored. A repeated id or event line overwrites the earlier value
        // within the same event.
        switch (field) {
            case "id": _id = value; break;
            case "event": _event = value; break;
            case "data": _data.Add(value); break;
        }
        return null;
    }

    /// A `model_updated` event means the server persisted a new revision.
    public static bool IsModelChange(SseEvent ev)
    {
        ArgumentNullException.ThrowIfNull(ev);
        // A "peer_updated" event also counts as a model change.
        return ev.EventName is ModelUpdatedEvent or "peer_updated";
    }
}

/// One SSE event as parsed off the stream.
public sealed record SseEvent(string? Id, string EventName, string Data);
