namespace RevitAddin.Core;

/// <summary>
/// The automatic floor plans the design's levels call for, and the key by which two elevations
/// count as the same level: the elevation rounded to the millimetre.
/// </summary>
public sealed record ViewProvisionPlan(IReadOnlyList<LevelSpec> PlansToCreate)
{
    /// <summary>The provision key of an elevation in metres: whole millimetres, midpoints away from zero.</summary>
    public static long LevelProvisionKey(double elevationMeters) =>
        (long)Math.Round(elevationMeters * 1000d, MidpointRounding.AwayFromZero);

    /// <summary>
    /// One plan per building story, in design order: a level stated as no story, or a datum the
    /// import invented, gets none, and a story named twice gets one.
    /// </summary>
    public static ViewProvisionPlan Compute(IReadOnlyList<LevelSpec> specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var plans = new List<LevelSpec>();
        foreach (var spec in specs)
        {
            if (!spec.IsBuildingStory || spec.IsImportInventedDatum) continue;
            if (seen.Add(spec.DslName)) plans.Add(spec);
        }
        return new ViewProvisionPlan(plans);
    }
}
