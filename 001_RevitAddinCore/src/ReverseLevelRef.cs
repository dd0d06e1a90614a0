namespace RevitAddin.Core;

// Where a reverse level_ref came from.
public enum ReverseLevelSource
{
    /// <summary>
    /// Declaration order fixes the values. BuiltIn is zero and is the default.
    /// </summary>
    BuiltIn,
    HostOffset,
    Face,
    HostLevel,
    BaseLevelParam,
    TopLevelParam,
    ReferenceLevelThenInstance,
    InstanceLevel,
}

// The producer's material_components[i].level_ref, with the source that drove it.
public readonly record struct ReverseLevelRef(string Field, ReverseLevelSource Source);
