// Stand-in for the product's logging library (Logging): usage analytics. Events are kept in memory (no network);
// they are sent nowhere here.
using PostHog.Model;

namespace Logging;

public class EventTracker
{
    public enum Product
    {
        Revit,
    }

    public static EventTracker Inst { get; } = new();

    private readonly List<(string Name, Properties? Properties)> _events = new();

    public Product? CurrentProduct { get; private set; }
    public string? ApplicationName { get; private set; }
    public bool Initialized { get; private set; }

    public IReadOnlyList<(string Name, Properties? Properties)> Events
    {
        get { lock (_events) return _events.ToList(); }
    }

    public void Init(Product product, string? applicationName)
    {
        CurrentProduct = product;
        ApplicationName = applicationName;
        Initialized = true;
    }

    public void Capture(string eventName, Properties? properties)
    {
        if (string.IsNullOrEmpty(eventName)) throw new ArgumentException("event name required", nameof(eventName));
        lock (_events) _events.Add((eventName, properties));
    }

    public void Deinit()
    {
        Initialized = false;
    }
}
