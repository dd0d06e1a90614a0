namespace RevitAddin.Core;

/// <summary>
/// How an opening that was never committed still gets into the exported IFC.
/// </summary>
public static class OpeningIfcExport
{
    /// <summary>
    /// True for a host whose cut is baked into its exported body rather than exported as a void. Only a
    /// roof is such a host.
    /// </summary>
    public static bool HostBakesTheCut(OpeningHostKind host) => host == OpeningHostKind.Roof;

    /// <summary>True when an uncommitted opening is carried by an exported host with no void of its own,
    /// so the host's body is the opening.</summary>
    /// <remarks>
    /// Besides a host that bakes its cut, a host whose body is a mesh (<c>Tessellation</c>, <c>Brep</c>,
    /// <c>AdvancedBrep</c>) and that voids nothing counts as well.
    /// </remarks>
    public static bool IsBakedIntoItsHost(
        OpeningHostKind host,
        int exportedOpenings,
        bool hostExported,
        string? hostBodyType = null,
        bool hostVoidsAnything = false)
        => exportedOpenings == 0
           && hostExported
           && (HostBakesTheCut(host)
               || (hostBodyType is not null
                   && MeshBodies.Contains(hostBodyType)
                   && !hostVoidsAnything));

    /// <summary>
    /// Matched ordinally, so case must agree exactly. A non-roof host with any other body type, or
    /// none, is never baked, and an opening that exported a void of its own never is either.
    /// </summary>
    private static readonly HashSet<string> MeshBodies = new(StringComparer.Ordinal)
    {
        "Tessellation", "Brep", "AdvancedBrep",
    };
}
