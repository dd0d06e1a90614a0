/*
 * Feeds the host's log events into a shared recent-items store and later converts them into
 * feedback log records. Wrap builds the teeing logger whose sink calls Emit. RingOf snapshots the
 * store and runs each event through Capture, which flattens properties into raw and text forms for
 * the scrubber.
 */
using System.Globalization;
using RevitAddin.Core;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace RevitAddin;

// Keeps the host logger's recent events so the feedback flow can capture
// them; the scrubber turns them into Core's bundle only when a report is built.
internal sealed class FeedbackLogSink : ILogEventSink
{
    private readonly RecentItems<LogEvent> _recent;

    public FeedbackLogSink(RecentItems<LogEvent> recent)
    {
        _recent = recent;
    }

    // Wraps the host logger at its own minimum level and tees every event
    // into the recent-items store.
    public static Logger Wrap(ILogger host, RecentItems<LogEvent> recent)
    {
        // Levels are enumerated from Verbose upward, so this picks the lowest enabled level: a
        // host enabled from Information gives Information, and one with nothing enabled falls back
        // to Fatal.
        var floor = Enum.GetValues<LogEventLevel>().FirstOrDefault(host.IsEnabled, LogEventLevel.Fatal);
        return new LoggerConfiguration()
            .MinimumLevel.Is(floor)
            .WriteTo.Logger(host)
            .WriteTo.Sink(new FeedbackLogSink(recent), floor)
            .CreateLogger();
    }

    public void Emit(LogEvent logEvent) => _recent.Add(logEvent);

    public static FeedbackLogRing RingOf(RecentItems<LogEvent> recent)
    {
        // A fresh ring is built on each call, filled in snapshot order.
        var ring = new FeedbackLogRing(200, 65536);
        foreach (var logEvent in recent.Snapshot()) ring.Add(Capture(logEvent));
        return ring;
    }

    private static FeedbackLogEvent Capture(LogEvent logEvent)
    {
        // The source context is kept only when it is a plain string scalar; anything else becomes
        // null.
        var context = logEvent.Properties.TryGetValue(Constants.SourceContextPropertyName, out var value)
            && value is ScalarValue { Value: string str}
            ? str
            : null;
        return FeedbackLogScrubber.Capture(
            logEvent.Timestamp,
            logEvent.Level.ToString(),
            context,
            logEvent.MessageTemplate.Text,
            logEvent.Properties.Select(property => new FeedbackLogProperty(property.Key, Raw(property.Value), Text(property.Value))),
            logEvent.Exception);
    }

    private static string Text(LogEventPropertyValue value) =>
        value is ScalarValue { Value: string str} ? str : value.ToString(null, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unwraps to the underlying scalar or collection; any other value kind is passed through as
    /// itself.
    /// </summary>
    private static object? Raw(LogEventPropertyValue value) => value switch
    {
        ScalarValue { Value: var scalar } => scalar,
        SequenceValue { Elements: var elements } => elements,
        StructureValue { Properties: var properties } => properties,
        DictionaryValue { Elements: var elements } => elements,
        _ => value,
    };
}
