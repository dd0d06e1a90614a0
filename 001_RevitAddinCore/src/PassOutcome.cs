namespace RevitAddin.Core;

/// <summary>
/// How the last forward pass ended: the elements it applied, whether anything changed, the run of
/// passes in a row that changed nothing, and how long it took.
/// </summary>
public sealed record PassOutcome(int AppliedCount, bool Changed, int NoNetChangePasses, TimeSpan Elapsed)
{
    public double ElapsedMilliseconds => Elapsed.TotalMilliseconds;

    /// <summary>A pass that applied nothing and changed nothing: the document has settled on the design.</summary>
    public bool Quiescent => AppliedCount == 0 && !Changed;
}
