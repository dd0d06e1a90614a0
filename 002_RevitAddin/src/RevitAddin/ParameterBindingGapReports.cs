namespace RevitAddin;

/// <summary>
/// Which missing parameter bindings have been reported: each document, parameter and category
/// triple is reported once. Shared across threads, so it locks.
/// </summary>
internal sealed class ParameterBindingGapReports
{
    private readonly HashSet<(string Document, string Parameter, string Category)> _reported = [];

    /// <summary>True the first time this triple is seen, false on every later call.</summary>
    public bool IsFirst(string documentKey, string parameterName, string category)
    {
        lock (_reported) return _reported.Add((documentKey, parameterName, category));
    }
}
