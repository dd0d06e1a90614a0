using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// Finds which of an instance's own length parameters drive its size, by nudging them and
/// measuring the span again, and writes requested sizes through the ones found.
internal static class RevitInstanceSizeDriver
{
    /// Drivers found during this session, by document and family id, so that one family is not
    /// probed again within the same open document.
    private static readonly Dictionary<(Document Document, long FamilyId), SizeDrivers> Known = [];

    /// <summary>
    /// Counts calls to Probe; Reset leaves it untouched.
    /// </summary>
    internal static int Probes { get; private set; }

    /// Forget what the open document knew, where an add-in outlives a document.
    internal static void Reset() => Known.Clear();

    /// The drivers known for this family, else the first stamped on one of its types in id order.
    internal static SizeDrivers? Remembered(Autodesk.Revit.DB.Family family)
    {
        // The document is part of the key, so equal family ids in two open documents stay apart.
        var key = (family.Document, family.Id.Value);
        if (Known.TryGetValue(key, out var remembered))
        {
            return remembered;
        }

        // Without the registered stamp, only this session's cache answers.
        if (!RevitSizeDriverStamp.IsRegistered)
        {
            return null;
        }

        // Id order makes the pick repeatable when several types carry a stamp.
        var found = family.GetFamilySymbolIds()
            .OrderBy(id => id.Value)
            .Select(family.Document.GetElement)
            .OfType<FamilySymbol>()
            .Select(RevitSizeDriverStamp.TryRead)
            .FirstOrDefault(drivers => drivers is not null);
        // Only hits are cached; a miss is read from the types again next time.
        if (found is not null)
        {
            Known[key] = found;
        }

        return found;
    }

    internal static void Learn(Autodesk.Revit.DB.Family family, SizeDrivers drivers) =>
        Known[(family.Document, family.Id.Value)] = drivers;

    /// Which own lengths size this instance, found by nudging them; where the probe cannot read
    /// the span, none, conclusively.
    internal static (SizeDrivers Drivers, bool Conclusive) Probe(FamilyInstance instance)
    {
        Probes++;
        return ProbeNudges(instance) ?? (SizeDrivers.None, true);
    }

    /// Whether the regenerated span misses the size asked for.
    internal static bool MissesItsSize(
        FamilyInstance instance, double widthMeters, double heightMeters)
    {
        instance.Document.Regenerate();
        var (width, height) = RevitInstanceGeometrySize.Span(instance);
        return InstanceGeometrySize.Misses(widthMeters, heightMeters, width, height).Count > 0;
    }

    /// Measures the span as a baseline, then nudges the built-in size carriers together; where
    /// those already draw both dimensions no own length is needed. Otherwise each own length, in
    /// name order and at most twelve, is nudged in turn and the core decides from the shifts.
    /// Null where the span could not be read or moved.
    private static (SizeDrivers Drivers, bool Conclusive)? ProbeNudges(FamilyInstance instance)
    {
        // Regenerating first makes the baseline reflect any pending change.
        instance.Document.Regenerate();
        if (Span(instance) is not { } before)
        {
            return null;
        }

        // A missing carrier is dropped by Shift, which keeps only non-null parameters.
        var carriers = new[]
        {
            RevitFamilyParams.SizeCarrier(instance, SymbolDimension.Width),
            RevitFamilyParams.SizeCarrier(instance, SymbolDimension.Height),
        };
        if (Shift(instance, before, carriers) is not { } builtin)
        {
            return null;
        }

        if (InstanceSizeDriver.BuiltinsDrawBoth(builtin))
        {
            return (SizeDrivers.None, true);
        }

        // Ordinal name order keeps the same twelve tried on every run.
        var owned = RevitInstanceGeometrySize.OwnLengths(instance)
            .OrderBy(parameter => parameter.Definition.Name, StringComparer.Ordinal)
            .ToArray();
        var trials = new List<SizeDriverTrial>();
        foreach (var parameter in owned.Take(InstanceSizeDriver.MaxTrials))
        {
            // One failed nudge abandons the whole probe rather than deciding from partial trials.
            if (Shift(instance, before, [parameter]) is not { } moved)
            {
                return null;
            }

            trials.Add(new(parameter.Definition.Name, moved));
        }

        var found = InstanceSizeDriver.Decide(builtin, trials);
        // The conclusive flag records whether every own length got a trial.
        return (found, InstanceSizeDriver.Conclusive(found, builtin, owned.Length <= InstanceSizeDriver.MaxTrials));
    }

    /// Writes each named driver's size, returning the names whose write did not take.
    internal static IReadOnlyList<string> Write(
        FamilyInstance instance,
        SizeDrivers drivers,
        double widthMeters,
        double heightMeters)
    {
        var unwritten = new List<string>();
        var halves = new[] { (drivers.Width, widthMeters), (drivers.Height, heightMeters) };
        foreach (var (name, meters) in halves)
        {
            // An empty name or a size of zero or less is skipped and not reported as unwritten.
            if (name.Length > 0 && meters > 0
                && !TrySet(RevitInstanceGeometrySize.OwnLength(instance, name), meters))
            {
                unwritten.Add(name);
            }
        }

        return unwritten;
    }

    /// The ids of the instance parameters named by the written drivers.
    internal static IReadOnlySet<long> ParameterIds(FamilyInstance instance, SizeDrivers written)
    {
        var names = new[] { written.Width, written.Height };
        return names
            .Where(name => name.Length > 0)
            .Select(instance.LookupParameter)
            .OfType<Parameter>()
            .Select(parameter => parameter.Id.Value)
            .ToHashSet();
    }

    /// What the two named drivers read now, in meters.
    internal static (double? Width, double? Height) Readings(FamilyInstance instance, SizeDrivers drivers) =>
        (Reading(instance, drivers.Width), Reading(instance, drivers.Height));

    /// Whichever of the two drivers lives on the type rather than on the instance; the other is
    /// left empty.
    internal static SizeDrivers TypeDrivers(FamilyInstance instance, SizeDrivers drivers) => new(
        Width: drivers.Width.Length > 0
            && RevitInstanceGeometrySize.OwnLength(instance, drivers.Width)?.Element is ElementType
                ? drivers.Width : string.Empty,
        Height: drivers.Height.Length > 0
            && RevitInstanceGeometrySize.OwnLength(instance, drivers.Height)?.Element is ElementType
                ? drivers.Height : string.Empty);

    /// The named own length's value in meters, or null where it has none or reading it throws.
    private static double? Reading(FamilyInstance instance, string name)
    {
        try
        {
            return name.Length > 0
                && RevitInstanceGeometrySize.OwnLength(instance, name) is { HasValue: true } parameter
                && parameter.StorageType == StorageType.Double
                    ? RevitLengthUnits.ToMeters(parameter.AsDouble())
                    : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// The instance's built-in opening width and height, in meters.
    internal static (double? Width, double? Height) BuiltinSize(FamilyInstance instance) => (
        RevitFamilyParams.OpeningDimensionMeters(instance, SymbolDimension.Width),
        RevitFamilyParams.OpeningDimensionMeters(instance, SymbolDimension.Height));

    private static bool TrySet(Parameter? parameter, double meters)
    {
        try
        {
            return parameter is { IsReadOnly: false, StorageType: StorageType.Double }
                && parameter.Set(RevitLengthUnits.ToFeet(meters))
                // The parameter's own reading confirms that the written value took.
                && SymbolParamPlan.MatchesWrittenValue(
                    RevitLengthUnits.ToMeters(parameter.AsDouble()), meters);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// Nudges every parameter one step, regenerates and measures how the span moved, restoring
    /// every value set before returning whatever it found.
    /// Null where the span can neither be opened, moved nor measured.
    private static SpanShift? Shift(
        FamilyInstance instance,
        (double Width, double Height) before,
        IReadOnlyList<Parameter> parameters)
    {
        var saved = new List<(Parameter Parameter, double Before)>();
        try
        {
            foreach (var parameter in parameters.OfType<Parameter>())
            {
                var previous = parameter.AsDouble();
                // The nudge is 0.0508 m, about 0.1667 ft, added to the current value.
                if (!parameter.Set(previous + RevitLengthUnits.ToFeet(InstanceSizeDriver.NudgeMeters)))
                {
                    return null;
                }

                // Saved only after a successful Set, so the restore touches just what changed.
                saved.Add((parameter, previous));
            }

            // One regeneration for all parameters, so carriers nudged together shift the span
            // jointly.
            instance.Document.Regenerate();
            return Span(instance) is { } after
                ? new SpanShift(after.Width - before.Width, after.Height - before.Height)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Restores on every exit, including null and thrown paths; without a regeneration
            // here, the next measurement's own regeneration picks up the restored values.
            foreach (var (parameter, previous) in saved)
            {
                parameter.Set(previous);
            }
        }
    }

    /// <summary>
    /// A span counts only when both width and height were measured.
    /// </summary>
    private static (double Width, double Height)? Span(FamilyInstance instance) =>
        RevitInstanceGeometrySize.Span(instance) is ({ } width, { } height)
            ? (width, height)
            : null;
}
