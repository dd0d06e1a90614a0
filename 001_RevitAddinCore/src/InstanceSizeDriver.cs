using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Works out which instance parameter drives an instance's width or height, from trials that
/// change one parameter at a time, and decides how a requested size is written through them.
/// </summary>
public static class InstanceSizeDriver
{
    /// <summary>The change applied for each dimension check, in meters.</summary>
    public const double NudgeMeters = 0.0508;

    /// <summary>
    /// Tight enough to reject any shift a parameter would produce against the 50.8mm nudge, while
    /// absorbing host unit conversion noise in the readback.
    /// </summary>
    public const double ToleranceMeters = 0.001;

    /// <summary>The most trials recorded for one definition.</summary>
    public const int MaxTrials = 12;

    /// <summary>Gap field used when a type-sized intent has no matching instance driver.</summary>
    public const string HeldFindingField = "family_type_size_driver";

    /// <summary>
    /// Splits each dimension between the parameters that drive it. Width and height are solved
    /// independently from their own builtin shifts. A trial's parameter only explains the
    /// dimension that actually moved, and never both at once. When more than one trial carries the
    /// same parameter name, that parameter is ambiguous and contributes nothing.
    /// </summary>
    public static SizeDrivers Decide(SpanShift builtins, IEnumerable<SizeDriverTrial> trials)
    {
        // Materialized once because both dimension solves below enumerate the trials, and a lazy
        // source would otherwise run twice.
        IReadOnlyList<SizeDriverTrial> trialList = trials.ToList();
        // The height solve swaps the shift pair so that Item2 is always the dimension being solved
        // and Item3 the other one.
        return new(
            Driver(builtins.WidthMeters, trialList.Select(trial => (trial.Parameter, trial.Shift.WidthMeters, trial.Shift.HeightMeters))),
            Driver(builtins.HeightMeters, trialList.Select(trial => (trial.Parameter, trial.Shift.HeightMeters, trial.Shift.WidthMeters))));
    }

    /// <summary>
    /// Builtin role cannot split a width parameter from a height parameter on its own, because size
    /// parameters conventionally exist as both a Width and a Height, and the builtins measure exterior
    /// extents, so both can move for one dimension's request. A dimension carried only by a builtin shift
    /// is ambiguous unless the instance nudge demonstrates both at once.
    /// </summary>
    public static bool BuiltinsDrawBoth(SpanShift builtins) =>
        Moved(builtins.WidthMeters) && Moved(builtins.HeightMeters);

    /// <summary>
    /// Whether the decision can be relied on: either every trial was made, or each dimension has a
    /// driver parameter or a builtin shift.
    /// </summary>
    public static bool Conclusive(SizeDrivers drivers, SpanShift builtins, bool allTried) =>
        allTried || ((drivers.Width.Length > 0 || Moved(builtins.WidthMeters))
            && (drivers.Height.Length > 0 || Moved(builtins.HeightMeters)));

    /// <summary>
    /// Which driver to write for one request rather than every request sharing a type, and which
    /// driver's dimension has to be routed instead. A request the shared type already satisfies is
    /// not dirtied, and a held driver on one dimension does not stop this request being corrected
    /// on its other one.
    /// </summary>
    /// <remarks>
    /// On a protected type a dimension whose reading already matches the request is left alone; any
    /// other dimension routes. A type this run created takes its driver's write directly.
    /// </remarks>
    public static (SizeDrivers Write, SizeDrivers Route) ToWrite(
        SizeDrivers drivers,
        double widthMeters,
        double heightMeters,
        (double? Width, double? Height)? sizeBefore,
        (double? Width, double? Height) current,
        SizeDrivers protectedTypeDrivers = null,
        SizeDrivers createdTypeDrivers = null)
    {
        (string width, string reservedWidth) = Split(drivers.Width, sizeBefore?.Width, widthMeters, current.Width, sizeBefore is null || createdTypeDrivers?.Width.Length > 0, protectedTypeDrivers?.Width.Length > 0);
        (string height, string reservedHeight) = Split(drivers.Height, sizeBefore?.Height, heightMeters, current.Height, sizeBefore is null || createdTypeDrivers?.Height.Length > 0, protectedTypeDrivers?.Height.Length > 0);
        // Write and Route are kept apart per dimension, so one dimension can be written while the
        // other is routed.
        return (new(width, height), new(reservedWidth, reservedHeight));
    }

    private static (string Write, string Route) Split(
        string driver,
        double? before,
        double requested,
        double? current,
        bool creating,
        bool protectedType)
    {
        // An empty driver or a request of zero or less means the dimension was not asked for, so
        // it is neither written nor routed.
        if (driver.Length == 0 || requested <= 0)
        {
            return (string.Empty, string.Empty);
        }

        // A protected type is never written. It routes unless a current reading exists and already
        // matches the request, so a missing reading always routes.
        if (protectedType)
        {
            string route = driver;
            if (current.HasValue && SymbolParamPlan.MatchesWrittenValue(current.Value, requested))
            {
                route = string.Empty;
            }
            return (string.Empty, route);
        }

        // Creating is true when there is no before snapshot at all or this run created the type,
        // and either way the driver's write goes straight through.
        if (creating)
        {
            return (driver, string.Empty);
        }

        // A side whose earlier reading already matches the request is left untouched.
        if (before is double b && SymbolParamPlan.MatchesWrittenValue(b, requested))
        {
            return (string.Empty, string.Empty);
        }

        // Unless the shared type's reading has moved since before the size write, the write stands
        // for this request.
        if (!(before is double a && current is double now && !SymbolParamPlan.MatchesWrittenValue(a, now)))
        {
            // When either reading is missing the pattern fails and the write stands, so an
            // unreadable before or current value never routes here.
            return (driver, string.Empty);
        }

        // Another request already changed the shared type, so this request's dimension routes.
        return (string.Empty, driver);
    }

    /// <summary>
    /// Item2 is the shift on the dimension being solved and Item3 the shift on the other dimension,
    /// as arranged by Decide.
    /// </summary>
    private static string Driver(double builtinShift, IEnumerable<(string Parameter, double WidthShift, double HeightShift)> trials)
    {
        // Builtin shift already decides this request dimension, so no parameter belongs to it.
        if (Moved(builtinShift))
        {
            return string.Empty;
        }

        IReadOnlyList<(string Parameter, double WidthShift, double HeightShift)> all = trials.ToList();
        // A parameter seen in more than one trial is dropped from every match, even if one of its
        // trials would fit on its own.
        HashSet<string> shared = all
            .GroupBy(trial => trial.Parameter, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);

        // The shift that counts is the one on this dimension, and the other dimension must not
        // move: a parameter that moves both readbacks would drive the other dimension as well.
        string[] matches = all
            .Where(trial => !shared.Contains(trial.Parameter))
            .Where(trial => Math.Abs(trial.Item2 - NudgeMeters) <= ToleranceMeters && !Moved(trial.Item3))
            .Select(trial => trial.Parameter)
            .ToArray();
        // More than one parameter answering the same dimension's nudge is not a driver of this
        // dimension: both could be true at once, and the write would drive whichever one is
        // checked first.
        return matches.Length == 1 ? matches[0] : string.Empty;
    }

    /// <summary>
    /// The comparison is strict, so a shift of exactly 0.001 m does not count as moved. A matching
    /// nudge must read between 0.0498 and 0.0518 m.
    /// </summary>
    public static bool Moved(double shiftMeters) => Math.Abs(shiftMeters) > ToleranceMeters;

    /// <summary>
    /// The finding for a request whose size could not be applied because its driver was held.
    /// A held dimension counts when its reading does not match the requested size or cannot be
    /// read; when no dimension counts there is no finding.
    /// </summary>
    public static InapplicableIntent HeldFinding(
        string element,
        SizeDrivers held,
        double widthMeters,
        double heightMeters,
        (double? Width, double? Height) current)
    {
        // A held dimension counts when its reading is absent or differs from the request, and a
        // request of zero or less never counts.
        bool heldWidth = held.Width.Length > 0 && widthMeters > 0
            && (current.Item1 is not double width || !SymbolParamPlan.MatchesWrittenValue(width, widthMeters));
        bool heldHeight = held.Height.Length > 0 && heightMeters > 0
            && (current.Item2 is not double height || !SymbolParamPlan.MatchesWrittenValue(height, heightMeters));
        if (!heldWidth && !heldHeight)
        {
            return null;
        }

        // A dimension that is not held is passed as 0, so only held dimensions appear in the
        // authored text.
        string authored = DimensionText.Authored(heldWidth ? widthMeters : 0, heldHeight ? heightMeters : 0);
        // With width held alone, a width reading of zero or less is reported as unreadable. With
        // height held alone, any reading is reported.
        string measured = heldWidth && heldHeight ? DimensionText.Measured(current.Item1, current.Item2)
            : heldWidth && current.Item1 is double readWidth && readWidth > 0 ? DimensionText.Authored(current.Item1.Value, 0)
            : heldWidth ? "width could not be read"
            : current.Item2 is double readHeight ? DimensionText.High(readHeight)
            : "height could not be read";
        // Empty names are filtered out, so a single held dimension yields one name with no stray
        // separator.
        string param = string.Join(", ", new[] { heldWidth ? held.Width : string.Empty, heldHeight ? held.Height : string.Empty }.Where(name => name.Length > 0));
        return new InapplicableIntent(element, HeldFindingField, authored, measured,
            $"The requested size was not applied because the family's sizing parameter(s) '{param}' were preserved. Changing an existing instance value or a reused type could overwrite a person's edit or resize other instances. Choose a matching family type or adjust the requested size to the retained value.",
            "high");
    }
}
