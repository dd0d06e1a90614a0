namespace RevitAddin;

/// <summary>
/// What <c>RevitNativePreservation.CollectReference</c> works on: the concrete element ids referenced so far.
/// </summary>
internal struct ReferenceScan
{
    internal HashSet<long> references;
}
