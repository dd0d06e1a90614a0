namespace RevitAddin.Core;

/// <summary>One level use carried by a validated command.</summary>
/// <param name="ByElevationAlone">
/// Whether the elevation stands alone, because the level reference of its own role is empty. Set
/// by <see cref="InventedDatumDemand.UsesOf"/>.
/// </param>
public readonly record struct LevelUse(LevelRef? Reference, double? ElevationMeters, bool ByElevationAlone = false)
{
    /// <summary>Whether this use is satisfied by a provisioned level.</summary>
    public bool Resolves(LevelSpec spec)
    {
        LevelRef reference;
        // A named reference takes precedence, so its elevation, if any, is never compared.
        if (Reference is { } named)
        {
            reference = named;
        }
        else if (ElevationMeters is { } elevation)
        {
            // Compare the same rounded bin keys ViewProvisionPlan emits, rather than exact doubles.
            return ViewProvisionPlan.LevelProvisionKey(elevation) == ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters);
        }
        else
        {
            // A use that has neither a reference nor an elevation never resolves any spec.
            return false;
        }

        // A match needs both the spec's name and its uid.
        return reference.Equals(new LevelRef(spec.Name, spec.Uid));
    }
}
