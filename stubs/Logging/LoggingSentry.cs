// Stand-in for the product's logging library (Logging): error reporting. Reports are kept in memory and written
// to standard error (no network).
namespace Logging;

public static class LoggingSentry
{
    private static readonly List<string> s_reports = new();
    private static readonly HashSet<string> s_onceKeys = new();

    public static IReadOnlyList<string> Reports
    {
        get { lock (s_reports) return s_reports.ToList(); }
    }

    private static void Add(string report)
    {
        lock (s_reports) s_reports.Add(report);
        Console.Error.WriteLine("[LoggingSentry] " + report);
    }

    public static void CaptureException(Exception exception) => Add(exception.ToString());

    public static void CaptureExceptionAndMessage(Exception exception) => Add(exception.Message + "\n" + exception);

    /// <summary>Reports the exception only the first time the key is seen.</summary>
    public static void CaptureExceptionAndMessageOnce(Exception exception, string key)
    {
        lock (s_onceKeys)
            if (!s_onceKeys.Add(key)) return;
        CaptureExceptionAndMessage(exception);
    }

    public static void Write(string source, string category, string message) => Add($"{source} [{category}] {message}");

    public static void FlushBackground() => Console.Error.Flush();
}
