using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Hosted guard rails: the rails a stair declares are hosted on the stair itself rather than
/// built as standalone railings. These helpers decide whether a stair carries its own rails,
/// share the rails among the chains of a split stair, and build or refuse a rail's hosted path.
/// </summary>
public static class StairDerivedRails
{
    /// <summary>Whether the stair carries its own guard rails: true for any stair with at
    /// least one flight.</summary>
    public static bool BuildsItsOwnRails(IReadOnlyList<StairFlightData> flights, int derivedRailCount)
    {
        ArgumentNullException.ThrowIfNull(flights);
        return flights.Count > 0;
    }

    /// <summary>
    /// Splits the stair's hosted rails between the chains of a multi-flight stair
    /// (<see cref="StairChains"/>): each rail goes to the chain holding its mid elevation.
    /// Chains that do not receive derived rails get none.
    /// </summary>
    public static IReadOnlyList<CreateStairCommand> AssignToChains(
        CreateStairCommand stair,
        IReadOnlyList<CreateStairCommand> chains)
    {
        ArgumentNullException.ThrowIfNull(stair);
        ArgumentNullException.ThrowIfNull(chains);

        // Without derived rails no chain receives any, and every unit is marked not deriving.
        IReadOnlyList<CreateRailingCommand> allRails = stair.RailsDerived
            ? stair.HostedRails
            : Array.Empty<CreateRailingCommand>();

        var shares = chains.Select(_ => new List<CreateRailingCommand>()).ToArray();
        foreach (var rail in allRails)
        {
            // With no chains there is no share to index, so nothing is assigned.
            if (chains.Count == 0) break;
            var owner = ChainHolding(chains, MidElevationMeters(rail));
            shares[owner].Add(rail);
        }

        return chains
            .Select((chain, i) =>
            {
                // A chain with flights but an empty share still gets RailsDerived true with an
                // empty rail list.
                if (!stair.RailsDerived || !BuildsItsOwnRails(chain.Flights, shares[i].Count))
                    return chain with { RailsDerived = false, HostedRails = Array.Empty<CreateRailingCommand>() };
                return chain with
                {
                    RailsDerived = true,
                    HostedRails = shares[i]
                };
            })
            .ToList();
    }

    /// <summary>Why <paramref name="rail"/> cannot be hosted on <paramref name="stair"/>, or null
    /// when hostable. Only stairs whose flights are all straight host, and only when the rail
    /// would not drape onto a lower flight.</summary>
    public static string? HostingFailure(CreateStairCommand stair, CreateRailingCommand rail)
    {
        // One non-straight flight is enough to refuse hosting.
        if (stair.Flights.All(f => f.IsStraight))
        {
            return HostedRailDrape.LandsBelowItsLine(rail, StairChains.Spans(stair))
                ? "the derived guard would drape onto a lower flight instead of its authored walking line"
                : null;
        }

        return "hosted drape over a curved flight is unmeasured";
    }

    /// <summary>
    /// The hosted path for a rail placed in its lane over the given flights, or the reason it
    /// cannot be hosted.
    /// </summary>
    public static (IReadOnlyList<PointXYZ>? Path, string? Failure) HostedPath(
        CreateStairCommand stair,
        CreateRailingCommand rail,
        IReadOnlyList<FlightSpan> flights,
        double shortCurveToleranceFeet)
    {
        var failure = HostingFailure(stair, rail);
        if (failure is not null)
            return (null, failure);
        var line = RailSidePlan.IntoItsLane(rail, flights);
        var path = RailingPath.BuildFlatPolyline(line, 0d, shortCurveToleranceFeet);
        return path is not null
            ? (path, null)
            : (null, "Revit cannot host the degenerate railing path");
    }

    /// <summary>
    /// The finding reported for a hosted rail that was left unbuilt.
    /// </summary>
    public static InapplicableIntent UnbuiltFinding(string stairName, CreateRailingCommand rail, string? reason) =>
        new(
            Element: rail.SourceName,
            Field: "stair_hosting",
            Requested: $"DSL rail hosted on stair {stairName}",
            Actual: "rail not built; no standalone sketch or auto-rail substitution",
            Reason: reason,
            Severity: "high");

    /// <summary>
    /// The chain holding an elevation: the first whose span contains it, otherwise the
    /// chain with the nearest base or top elevation.
    /// </summary>
    private static int ChainHolding(IReadOnlyList<CreateStairCommand> chains, double zMeters)
    {
        const double tolerance = StairChains.JunctionToleranceMeters;
        for (var c = 0; c < chains.Count; c++)
        {
            // Same test as the landing windows: the base is exclusive beyond tolerance and the top
            // inclusive. At a junction elevation the lower chain wins because the first match
            // returns.
            if (zMeters > chains[c].BaseLevelElevationMeters + tolerance
                && zMeters <= chains[c].TopLevelElevationMeters + tolerance)
                return c;
        }
        // Stable ordering sends ties to the earlier chain. First() has a chain to return because
        // the caller assigns nothing when the list is empty.
        return Enumerable.Range(0, chains.Count)
            .OrderBy(i => Math.Min(
                Math.Abs(zMeters - chains[i].BaseLevelElevationMeters),
                Math.Abs(zMeters - chains[i].TopLevelElevationMeters)))
            .First();
    }

    private static double MidElevationMeters(CreateRailingCommand rail)
    {
        var walking = HostedRailDrape.Of(rail);
        // Midpoint of the walking line, e.g. base 0 m and top 3.0 m give 1.5 m.
        return (walking.BaseMeters + walking.TopMeters) / 2d;
    }
}
