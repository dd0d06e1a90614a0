namespace RevitAddin.Core;

/// <summary>
/// The driver dimensions a type retained through one opening pass must RE-WRITE on
/// the next.
///
/// A dimension a request did NOT name is skipped, so on a pass naming neither the
/// width nor the height, a retained type's dimensions stay exactly as an earlier
/// pass left them. So carry the EDITED driver forward: a dimension left blank is
/// written at the value the type kept from the pass that stated it. Only what the
/// last pass left standing is carried — a type with no edited value still writes
/// nothing.
/// </summary>
public sealed record TypeSizeDriverCarry(
    SizeDrivers Drivers,
    double? WidthMeters,
    double? HeightMeters)
{
    /// <summary>
    /// What a pass leaves standing for the next to carry — only a value that
    /// differs from the one the type was built with, so a type never written is
    /// left untouched.
    ///
    /// A dimension is carried only when the pass left it driving a DIFFERENT value
    /// than its built-in one. A pass that left the size AS BUILT stated nothing
    /// about it.
    /// </summary>
    public static TypeSizeDriverCarry Capture(
        SizeDrivers typeDrivers,
        (double? Width, double? Height) builtins,
        (double? Width, double? Height) current)
    {
        // A dimension counts as edited only when it has a driver name, both its built-in and
        // current values are readable, and they differ by more than MatchesWrittenValue allows.
        var width = Edited(typeDrivers.Width, builtins.Width, current.Width);
        var height = Edited(typeDrivers.Height, builtins.Height, current.Height);
        // An unedited dimension carries an empty driver name and no value. CanPreserve reads the
        // empty name as "not carried".
        return new TypeSizeDriverCarry(
            new SizeDrivers(width ? typeDrivers.Width : string.Empty, height ? typeDrivers.Height : string.Empty),
            width ? current.Width : null,
            height ? current.Height : null);
    }

    /// <summary>
    /// Whether this carry may be preserved onto the pending write. A carry with no
    /// drivers has nothing to carry and always may; otherwise the family must be the
    /// same, each carried driver must be the target's, and the type must be newly
    /// created or still hold the carried values.
    /// </summary>
    public bool CanPreserve(bool sameFamily, bool createdType, SizeDrivers targetDrivers, (double? Width, double? Height) current)
        => Drivers == SizeDrivers.None
            || (sameFamily
                && (Drivers.Width.Length == 0 || Drivers.Width == targetDrivers.Width)
                && (Drivers.Height.Length == 0 || Drivers.Height == targetDrivers.Height)
                && (createdType || Matches(current)));

    /// <summary>
    /// Both dimensions must match. A dimension that is not carried matches anything.
    /// </summary>
    public bool Matches((double? Width, double? Height) current) => Matches(WidthMeters, current.Width) && Matches(HeightMeters, current.Height);

    /// <summary>Nothing carried always matches; an unreadable current value (no driver bound this pass) cannot match a carried one.</summary>
    private static bool Matches(double? expected, double? current) => expected is not { } e || (current is { } c && SymbolParamPlan.MatchesWrittenValue(e, c));

    /// <summary>
    /// A missing built-in value means nothing to compare against, so that dimension is never
    /// carried.
    /// </summary>
    private static bool Edited(string driver, double? builtin, double? current)
        => driver.Length > 0 && builtin is { } b && current is { } c && !SymbolParamPlan.MatchesWrittenValue(b, c);
}
