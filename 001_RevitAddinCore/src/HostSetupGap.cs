namespace RevitAddin.Core;

/// <summary>
/// Names of host setup gaps: missing types, routing preferences and loadable families the host needs
/// before a placement can succeed.
/// </summary>
public static class HostSetupGap
{
    public const string Kind = "host_setup";
    /// <summary>
    /// These are fixed gap names. The helpers below build the per-item names; for example, run kind
    /// "flex duct" gives "flex_duct_type".
    /// </summary>
    public const string InsulationType = "insulation_type";
    public const string DuctLiningType = "duct_lining_type";
    public const string PipingSystemType = "piping_system_type";
    public const string MechanicalSystemType = "mechanical_system_type";
    public const string SlopedGlazingRoofType = "sloped_glazing_roof_type";

    /// <summary>The gap name for a run kind's curve type, spaces replaced by underscores.</summary>
    public static string CurveType(string runKind) => runKind.Replace(' ', '_') + "_type";

    /// <summary>The gap name for a missing routing preference of one fitting.</summary>
    public static string RoutingPreference(string fitting) => "routing_preference_" + fitting;

    /// <summary>The gap name for a missing loadable family of one category.</summary>
    public static string LoadableFamily(string category) => "loadable_family:" + category;
}
