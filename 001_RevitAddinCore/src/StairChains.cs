using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Splits a multi-flight stair into landing-bounded chains when its flights do not form one
/// continuous run. Flights are walked bottom-first; a flight continues the current chain only
/// when its base meets the chain's top at a landing level, its riser matches the chain's last
/// flight, and it does not stand over the chain. Each chain becomes its own stair unit.
/// </summary>
public static class StairChains
{
    /// <summary>Level-height agreement tolerance for the stack/junction tests, in metres.</summary>
    public const double JunctionToleranceMeters = 0.05;

    /// <summary>Maximum riser difference, in metres, between flights of one chain.</summary>
    public const double RiserUniformityToleranceMeters = 0.009525;

    /// <summary>
    /// The layout units for <paramref name="stair"/>: a single unit (the whole stair, untouched) when no
    /// split is warranted, otherwise one unit per landing-bounded chain, bottom-first, each keyed
    /// by a fan-out of the stair's source name.
    /// </summary>
    public static IReadOnlyList<CreateStairCommand> Split(CreateStairCommand stair)
    {
        ArgumentNullException.ThrowIfNull(stair);

        // Zero or one flight leaves nothing to split.
        if (stair.Flights.Count <= 1)
            return new[] { stair };

        var outerRise = stair.TopLevelElevationMeters - stair.BaseLevelElevationMeters;
        var totalRisers = stair.Flights.Sum(f => Math.Max(f.RiserCount, 0));
        // With no risers or no positive rise the uniform riser is undefined, so the stair stays
        // whole.
        if (totalRisers <= 0 || outerRise <= 0d)
            return new[] { stair };

        var spans = Spans(stair);

        // A flight continues the current chain when its base meets the chain's top at a
        // landing level, its riser matches the chain's last flight and it does not stand over
        // the chain; otherwise a new chain starts.
        var chains = new List<List<FlightSpan>>();
        var chain = new List<FlightSpan>();
        // Read only once the chain has a flight; the Count check above guards it.
        double chainTop = double.NaN;

        foreach (var entry in spans)
        {
            var continuesChain = chain.Count > 0
                && Math.Abs(entry.BaseZ - chainTop) <= JunctionToleranceMeters
                && stair.Landings.Any(l => Math.Abs(l.LevelElevationMeters - entry.BaseZ) <= JunctionToleranceMeters)
                // Riser-matched continuation; a departing flight has its own riser.
                && Math.Abs(RiserMeters(chain[^1])
                          - RiserMeters(entry)) <= RiserUniformityToleranceMeters
                && !StandsOverChain(entry, chain, stair.Landings);

            if (chain.Count > 0 && !continuesChain)
            {
                chains.Add(chain);
                chain = new List<FlightSpan>();
            }

            chain.Add(entry);
            // chainTop is the highest top reached so far, e.g. flights 0–1.5 m and 1.5–3.0 m leave
            // it at 3.0 m.
            chainTop = Math.Max(chain.Count == 1 ? entry.TopZ : chainTop, entry.TopZ);
        }
        if (chain.Count > 0)
            chains.Add(chain);

        // When every flight joined one chain the original command is returned unchanged, not
        // re-keyed.
        if (chains.Count <= 1)
            return new[] { stair };

        // Each landing joins at most one chain; see AssignLandings.
        var ownerOfLanding = AssignLandings(stair, chains);

        var units = new List<CreateStairCommand>();
        for (var c = 0; c < chains.Count; c++)
        {
            var flightsOfChain = chains[c];
            // Unit base and top come from the flight spans, not from the stair's levels.
            var baseZ = flightsOfChain.Min(span => span.BaseZ);
            var topZ = flightsOfChain.Max(span => span.TopZ);
            var chainIndex = c;
            // A landing outside every chain window belongs to no unit's own landings; it stays
            // only in WholeStairLandings.
            var chainLandings = stair.Landings
                .Where((_, index) => ownerOfLanding.TryGetValue(index, out var owner) && owner == chainIndex)
                .ToList();
            // A chain keeps the stair's base/top level only when it actually starts/ends there.
            var unitStair = new CreateStairCommand(
                FanOutKey.Of(stair.SourceName, $"chain{c}"),
                baseZ,
                topZ,
                flightsOfChain.Select(f => f.Flight).ToList(),
                chainLandings,
                Math.Abs(baseZ - stair.BaseLevelElevationMeters) <= JunctionToleranceMeters
                    ? stair.BaseLevelName : default,
                Math.Abs(topZ - stair.TopLevelElevationMeters) <= JunctionToleranceMeters
                    ? stair.TopLevelName : default)
            {
                // Every unit carries the whole stair's flights and landings; AssignToChains
                // shares the stair's rails among the units.
                RailsDerived = stair.RailsDerived,
                WholeStairFlights = stair.Flights,
                WholeStairLandings = stair.Landings
            };
            units.Add(unitStair);
        }

        return units;
    }

    /// <summary>
    /// The per-flight vertical spans of <paramref name="stair"/>, ordered by base elevation.
    /// </summary>
    public static IReadOnlyList<FlightSpan> Spans(CreateStairCommand stair)
    {
        ArgumentNullException.ThrowIfNull(stair);
        var outerRise = stair.TopLevelElevationMeters - stair.BaseLevelElevationMeters;
        var totalRisers = stair.Flights.Sum(f => Math.Max(f.RiserCount, 0));
        // Uniform riser is outer rise ÷ total risers, e.g. 3.0 m over 18 risers gives about 0.167
        // m. Negative riser counts count as zero. When undefined it is 0, so a flight without its
        // own top level gets zero height.
        var riserMeters = totalRisers > 0 && outerRise > 0d ? outerRise / totalRisers : 0d;
        return stair.Flights
            .Select(f =>
            {
                var baseZ = f.BaseLevelElevationMeters + f.OriginZMeters;
                // A flight's own top level wins over the riser-count estimate.
                var topZ = (f.TopLevelElevationMeters is { } flightTopLevelElevationMeters
                    ? flightTopLevelElevationMeters + f.OriginZMeters
                    : baseZ + (f.RiserCount * riserMeters));
                return new FlightSpan(f, baseZ, topZ);
            })
            .OrderBy(span => span.BaseZ)
            .ToList();
    }

    /// <summary>
    /// Whether <paramref name="entry"/> stands over the chain: its footprint stacks over one of
    /// the chain's flights, or it stands over a buildable landing lying between the chain base
    /// and the entry's base.
    /// </summary>
    private static bool StandsOverChain(
        FlightSpan entry,
        List<FlightSpan> chain,
        IReadOnlyList<StairLandingData> landings)
    {
        var chainBase = chain.Min(part => part.BaseZ);
        return chain.Any(part => StairPlanFootprint.Stack(entry.Flight, part.Flight))
            || landings.Any(l =>
                l.LevelElevationMeters > chainBase + JunctionToleranceMeters
                && l.LevelElevationMeters < entry.BaseZ - JunctionToleranceMeters
                && l.HasBuildableBoundary
                && StairPlanFootprint.StandsOver(entry.Flight, l.BoundaryMeters));
    }

    /// <summary>The flight's riser height (span rise ÷ riser count).</summary>
    private static double RiserMeters(FlightSpan entry) =>
        (entry.TopZ - entry.BaseZ) / Math.Max(entry.Flight.RiserCount, 1);

    private static Dictionary<int, int> AssignLandings(
        CreateStairCommand stair,
        List<List<FlightSpan>> chains)
    {
        var windows = chains
            .Select(chain => (baseZ: chain.Min(c => c.BaseZ), topZ: chain.Max(c => c.TopZ)))
            .ToList();
        var owners = new Dictionary<int, int>();
        for (var l = 0; l < stair.Landings.Count; l++)
        {
            var elevation = stair.Landings[l].LevelElevationMeters;
            var chosen = -1;
            var best = double.MaxValue;
            for (var c = 0; c < windows.Count; c++)
            {
                var (baseZ, topZ) = windows[c];
                // The window excludes the chain base and includes its top. With chains 0–1.5 m and
                // 1.5–3.0 m, a landing at 1.5 m falls only in the lower chain's window.
                if (elevation <= baseZ + JunctionToleranceMeters
                    || elevation > topZ + JunctionToleranceMeters)
                    continue;
                var distance = PlanDistanceToChain(chains[c], stair.Landings[l], elevation);
                // Strict less-than keeps the earlier chain on ties. The first fitting chain is
                // taken even at MaxValue distance.
                if (chosen < 0 || distance < best)
                {
                    chosen = c;
                    best = distance;
                }
            }
            if (chosen >= 0)
                owners[l] = chosen;
        }
        return owners;
    }

    /// <summary>Plan distance from a landing's boundary centroid to the chain's flight ends at the landing's
    /// own level — smallest wins, ties to the earlier (lower) chain.</summary>
    private static double PlanDistanceToChain(
        List<FlightSpan> chain,
        StairLandingData landing,
        double elevation)
    {
        // Unbuildable landings score MaxValue in every chain, so the lowest fitting chain takes
        // them.
        if (!landing.HasBuildableBoundary)
            return double.MaxValue;
        double cx = 0, cy = 0;
        foreach (var p in landing.BoundaryMeters) { cx += p.X; cy += p.Y; }
        // Vertex average rather than the area centroid.
        cx /= landing.BoundaryMeters.Count;
        cy /= landing.BoundaryMeters.Count;
        var best = double.MaxValue;
        foreach (var (flight, baseZ, topZ) in chain)
        {
            // Run is tread depth × (risers − 1), at least one tread, e.g. 10 risers at 0.28 m give
            // 2.52 m.
            var run = flight.TreadDepthMeters * Math.Max(flight.RiserCount - 1, 1);
            foreach (var (x, y, z) in new[]
            {
                (flight.OriginXMeters, flight.OriginYMeters, baseZ),
                (flight.OriginXMeters + (flight.DirectionX * run), flight.OriginYMeters + (flight.DirectionY * run), topZ)
            })
            {
                // Only flight ends at the landing's level count; with none the distance stays
                // MaxValue.
                if (Math.Abs(z - elevation) > JunctionToleranceMeters)
                    continue;
                var distance = Math.Sqrt(((x - cx) * (x - cx)) + ((y - cy) * (y - cy)));
                best = Math.Min(best, distance);
            }
        }
        return best;
    }
}

/// <summary>One flight of a stair with its vertical span: BaseZ is the flight's base level
/// elevation plus its origin Z; TopZ is the flight's top level (plus origin Z) when present, else
/// its riser count times the stair's uniform riser above BaseZ.</summary>
public readonly record struct FlightSpan(StairFlightData Flight, double BaseZ, double TopZ);
