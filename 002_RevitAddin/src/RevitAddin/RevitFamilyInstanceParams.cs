using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Exceptions = Autodesk.Revit.Exceptions;

namespace RevitAddin;

/// <summary>
/// Family-type and placed-occurrence writers for instance-owned parameters.
/// </summary>
internal static class RevitFamilyInstanceParams
{
    /// <summary>
    /// A toggle counts as geometric only when some bound coordinate moves by more than this; an
    /// equal or smaller change is treated as no effect.
    /// </summary>
    private const double MinBoundsDeltaMeters = 1e-3;
    /// <summary>
    /// Caps the enumeration at 2^6 = 64 states, each of which costs a regeneration.
    /// </summary>
    private const int MaxVisibilityToggles = 6;
    /// <summary>
    /// Caps accepted facts, not attempts: candidates are probed until 12 facts are accepted.
    /// </summary>
    private const int MaxLengthParams = 12;

    /// <summary>
    /// One whole intended state's write confirmation: what went in the model
    /// and what each declared field carries.
    /// </summary>
    internal readonly record struct ApplyOutcome(
        IReadOnlyList<InapplicableIntent> Findings,
        IReadOnlyList<string> CleanFields);

    internal static ApplyOutcome Apply(
        FamilyInstance instance,
        EquatableArray<InstanceParameterIntent>? parameters,
        string sourceName)
    {
        // Null and empty both give an empty outcome, so the sink receives nothing.
        if (parameters is null || parameters.Value.Count == 0)
        {
            return new ApplyOutcome(Array.Empty<InapplicableIntent>(), Array.Empty<string>());
        }

        var findings = new List<InapplicableIntent>();
        var clean = new List<string>();
        foreach (InstanceParameterIntent intent in parameters.Value)
        {
            string field = "instance_parameters." + intent.Name;
            Parameter? param = instance.LookupParameter(intent.Name);
            if (param is null || param.IsReadOnly || !RevitParameterDefinition.CanRead(param))
            {
                // Missing, read-only, and unreadable parameters collapse to
                // one surface: the field did not carry.
                findings.Add(new InapplicableIntent(
                    sourceName,
                    field,
                    intent.Name,
                    param is null ? "missing on placed instance" : "read-only on placed instance",
                    "Requested Revit instance parameter could not be written."));
                continue;
            }

            // Also false when the intent kind does not match the storage type, not only when Set
            // rejects the value.
            if (!TryWriteParameter(param, intent))
            {
                findings.Add(new InapplicableIntent(
                    sourceName,
                    field,
                    intent.Kind,
                    $"incompatible storage type {param.StorageType}",
                    "Requested Revit instance parameter value was rejected."));
                continue;
            }

            clean.Add(field);
        }
        return new ApplyOutcome(findings, clean);
    }

    internal static void ReportOutcome(
        IInapplicableIntentSink? collector,
        string sourceName,
        ApplyOutcome outcome)
    {
        if (collector is null)
        {
            return;
        }
        // Findings are reported before clean fields.
        foreach (InapplicableIntent finding in outcome.Findings)
        {
            collector.Report(finding);
        }
        foreach (string field in outcome.CleanFields)
        {
            collector.ReportClean(sourceName, field);
        }
    }

    /// <summary>
    /// Reads back only the parameters named by the target overlay or by the
    /// last written state; the target wins where both name the same parameter.
    /// Ordinary Revit parameters are deliberately not scanned.
    /// </summary>
    internal static EquatableArray<InstanceParameterIntent>? ReadLive(
        FamilyInstance instance,
        EquatableArray<InstanceParameterIntent>? target,
        EquatableArray<InstanceParameterIntent>? lastWritten)
    {
        Dictionary<string, InstanceParameterIntent> requested = new(StringComparer.Ordinal);
        if (lastWritten is not null && lastWritten.Value.Count > 0)
        {
            foreach (InstanceParameterIntent intent in lastWritten.Value)
            {
                // lastWritten goes in first so that the target loop below overwrites shared names.
                // Matching is ordinal, so names that differ only in case stay separate.
                requested[intent.Name] = intent;
            }
        }
        if (target is not null && target.Value.Count > 0)
        {
            foreach (InstanceParameterIntent intent in target.Value)
            {
                requested[intent.Name] = intent;
            }
        }
        if (requested.Count == 0)
        {
            return null;
        }
        var values = new List<InstanceParameterIntent>();
        // Name order keeps the result deterministic whatever order the inputs had.
        foreach (InstanceParameterIntent intent in requested.Values
            .OrderBy(static i => i.Name, StringComparer.Ordinal))
        {
            Parameter? param = instance.LookupParameter(intent.Name);
            // Unlike Apply, read-only parameters are still read back.
            if (param is null
                || !RevitParameterDefinition.CanRead(param))
            {
                continue;
            }
            // A kind that does not match the storage type yields null, and the name is dropped
            // without a finding.
            InstanceParameterIntent? fact = TryReadParameter(param, intent);
            if (fact is not null)
            {
                values.Add(fact);
            }
        }
        // Null rather than an empty array when nothing could be read.
        return values.Count > 0 ? new EquatableArray<InstanceParameterIntent>(values) : null;
    }

    /// <summary>
    /// Finds the writable YesNo parameters of the trial instance whose toggle
    /// moves its bounds, then records the bounds of every combination of them.
    /// The trial's original values are restored afterwards.
    /// </summary>
    internal static JsonArray? ProbeVisibilityStates(
        Document document,
        FamilyInstance trial,
        double[] defaultBounds)
    {
        List<(string Name, int Current)> candidates = CollectYesNoCandidates(trial);
        if (candidates.Count == 0)
        {
            return null;
        }
        List<(string Name, int Current, double BoundsDelta)> geometric = MeasureGeometricToggles(
            document, trial, defaultBounds, candidates);
        if (geometric.Count == 0)
        {
            return null;
        }
        return EnumerateVisibilityStates(document, trial, geometric);
    }

    /// <summary>
    /// Probe storage-backed length parameters to learn whether the parameter
    /// drives any model geometry and by how much per metre of delta. This
    /// runtime function only records the Revit geometry facts.
    ///
    /// Each parameter is first stepped by +0.1 m from its initial value and,
    /// if that step does not yield a fact, by −0.1 m. A step that throws or
    /// leaves the <see cref="Autodesk.Revit.DB.FamilyInstance"/> without
    /// bounds yields no fact.
    /// </summary>
    internal static JsonArray? ProbeLengthParams(
        Document document,
        FamilyInstance trial,
        double[] defaultBounds)
    {
        List<(string Name, double Value)> candidates = CollectLengthCandidates(trial);
        if (candidates.Count == 0)
        {
            return null;
        }
        var accepted = new JsonArray();
        // The same step is kept in feet for Set and in metres for Classify.
        double stepFeet = RevitLengthUnits.ToFeet(InstanceLengthParamPlan.ProbeStepMeters);
        foreach ((string name, double initialFeet) in candidates)
        {
            if (accepted.Count >= MaxLengthParams)
            {
                break;
            }
            double initialMeters = RevitLengthUnits.ToMeters(initialFeet);
            (InstanceLengthParamFact? fact, bool tryReverse) = ProbeSingleLengthParam(
                document, trial, name, initialFeet, initialMeters,
                stepFeet, InstanceLengthParamPlan.ProbeStepMeters, defaultBounds);
            // A forward step that was rejected, corrected or unmeasurable gets
            // one try in the opposite direction when the value leaves room.
            if (fact is null && tryReverse
                && initialMeters > InstanceLengthParamPlan.ProbeStepMeters * 1.5)
            {
                // Reached only when the initial value exceeds 1.5 × DeltaMeters. With a 0.1 m
                // delta, the value must exceed 0.15 m, so the reversed value stays above 0.05 m.
                fact = ProbeSingleLengthParam(
                    document, trial, name, initialFeet, initialMeters,
                    -stepFeet, -InstanceLengthParamPlan.ProbeStepMeters, defaultBounds)
                    .Fact;
            }
            if (fact is not null)
            {
                accepted.Add(new JsonObject
                {
                    ["name"] = fact.Name,
                    ["default_m"] = fact.DefaultMeters,
                    ["axis"] = fact.Axis,
                    ["span_gain"] = fact.SpanGain,
                    ["delta_bounds_per_m"] = JsonSerializer.SerializeToNode(
                        fact.DeltaBoundsPerMeter),
                });
            }
        }
        return accepted.Count > 0 ? accepted : null;
    }

    /// <summary>
    /// Length values arrive in metres and are converted to feet. Numbers bound for integer storage
    /// use Math.Round's default half-to-even rounding: 2.5 becomes 2 and 3.5 becomes 4. A null
    /// string is written as "".
    /// </summary>
    private static bool TryWriteParameter(Parameter param, InstanceParameterIntent intent) => intent.Kind switch
    {
        "bool" when param.StorageType == StorageType.Integer => param.Set(intent.BoolValue ? 1 : 0),
        "number" when param.StorageType == StorageType.Double => param.Set(
            param.Definition.GetDataType() == SpecTypeId.Length
                ? RevitLengthUnits.ToFeet(intent.NumberValue)
                : intent.NumberValue),
        "number" when param.StorageType == StorageType.Integer => param.Set((int)Math.Round(intent.NumberValue)),
        "string" when param.StorageType == StorageType.String => param.Set(intent.StringValue ?? ""),
        _ => false,
    };

    /// <summary>
    /// Mirrors TryWriteParameter: length doubles come back in metres, any nonzero integer reads as
    /// true, and a null string reads as "".
    /// </summary>
    private static InstanceParameterIntent? TryReadParameter(Parameter param, InstanceParameterIntent intent) => intent.Kind switch
    {
        "bool" when param.StorageType == StorageType.Integer => new InstanceParameterIntent(
            intent.Name, "bool", param.AsInteger() != 0, 0, null),
        "number" when param.StorageType == StorageType.Double => new InstanceParameterIntent(
            intent.Name,
            "number",
            false,
            param.Definition.GetDataType() == SpecTypeId.Length
                ? RevitLengthUnits.ToMeters(param.AsDouble())
                : param.AsDouble(),
            null),
        "number" when param.StorageType == StorageType.Integer => new InstanceParameterIntent(
            intent.Name, "number", false, param.AsInteger(), null),
        "string" when param.StorageType == StorageType.String => new InstanceParameterIntent(
            intent.Name, "string", false, 0.0, param.AsString() ?? ""),
        _ => null,
    };

    private static List<(string Name, int Current)> CollectYesNoCandidates(FamilyInstance trial)
    {
        var candidates = new List<(string Name, int Current)>();
        foreach (Parameter param in trial.Parameters)
        {
            if (param.IsReadOnly || !RevitParameterDefinition.CanRead(param)) continue;
            // Only family-defined parameters (not built-ins) with integer storage and the YesNo
            // data type are candidates.
            if (param.Definition is not InternalDefinition internalDef
                || internalDef.BuiltInParameter != BuiltInParameter.INVALID
                || param.StorageType != StorageType.Integer
                || param.Definition.GetDataType() != SpecTypeId.Boolean.YesNo)
            {
                continue;
            }
            string name = param.Definition.Name;
            if (string.IsNullOrWhiteSpace(name) || name.StartsWith("FennoRa_", StringComparison.Ordinal))
            {
                continue;
            }
            candidates.Add((name, param.AsInteger()));
        }
        return candidates;
    }

    /// <summary>
    /// Toggle each candidate parameter to its opposite value, regenerate, and
    /// measure whether the bounds moved. Originals are always restored. Returns
    /// the parameters whose toggle made a measurable bounds delta.
    /// </summary>
    private static List<(string Name, int Current, double BoundsDelta)> MeasureGeometricToggles(
        Document document,
        FamilyInstance trial,
        double[] defaultBounds,
        List<(string Name, int Current)> candidates)
    {
        var geometric = new List<(string Name, int Current, double BoundsDelta)>();
        foreach ((string name, int current) in candidates)
        {
            Parameter? toggled = trial.LookupParameter(name);
            if (toggled is not null)
            {
                try
                {
                    // The continue still runs the finally block, so a failed Set is followed by a
                    // restore and a regeneration.
                    if (!toggled.Set(current == 0 ? 1 : 0))
                    {
                        continue;
                    }
                    document.Regenerate();

                    double[]? bounds = TryBounds(trial);
                    // A toggle that leaves no bounds counts as an infinite delta. It therefore
                    // always qualifies and sorts first when the list is capped.
                    double delta = bounds is null
                        ? double.PositiveInfinity
                        : MaxBoundsDelta(defaultBounds, bounds);
                    if (delta > MinBoundsDeltaMeters)
                    {
                        geometric.Add((name, current, delta));
                    }
                }
                finally
                {
                    // Restoring and regenerating before the next candidate keeps each measurement
                    // a single toggle away from defaultBounds.
                    trial.LookupParameter(name)?.Set(current);
                    document.Regenerate();
                }
            }
        }
        // The combinatorial state space is 2^N. Keep the largest measurable
        // deltas so the cap is deterministic.
        return geometric
            .OrderByDescending(static item => item.BoundsDelta)
            .ThenBy(static item => item.Name, StringComparer.Ordinal)
            .Take(MaxVisibilityToggles)
            .ToList();
    }

    /// <summary>
    /// Enumerate every combination of the measured-geometric parameters and
    /// record the resulting bounds, skipping combinations without bounds.
    /// </summary>
    private static JsonArray? EnumerateVisibilityStates(
        Document document,
        FamilyInstance trial,
        List<(string Name, int Current, double BoundsDelta)> geometric)
    {
        var results = new JsonArray();
        // Bit i of stateIndex drives geometric[i]. For example, stateIndex 5 (binary 101) turns
        // parameters 0 and 2 on and parameter 1 off. State 0, with everything off, is included.
        int stateCount = 1 << geometric.Count;
        try
        {
            for (int stateIndex = 0; stateIndex < stateCount; stateIndex++)
            {
                var stateParams = new JsonObject();
                for (int i = 0; i < geometric.Count; i++)
                {
                    bool on = (stateIndex & (1 << i)) != 0;
                    // The Set result is ignored; stateParams records the intended value either
                    // way.
                    trial.LookupParameter(geometric[i].Name)?.Set(on ? 1 : 0);
                    stateParams[geometric[i].Name] = on;
                }
                document.Regenerate();

                double[]? bounds = TryBounds(trial);
                if (bounds is null)
                {
                    // Skipping leaves this state applied. That is harmless because the next
                    // iteration sets every parameter again.
                    continue;
                }
                results.Add(new JsonObject
                {
                    ["params"] = stateParams,
                    ["body_bounds"] = JsonSerializer.SerializeToNode(bounds),
                });
            }
        }
        finally
        {
            // Restores the original values even when the loop throws.
            foreach ((string name, int current, _) in geometric)
            {
                trial.LookupParameter(name)?.Set(current);
            }
            document.Regenerate();
        }
        // Fewer than two measured states give nothing to compare, so the result is null.
        return results.Count > 1 ? results : null;
    }

    private static List<(string Name, double Value)> CollectLengthCandidates(FamilyInstance trial)
    {
        var candidates = new List<(string Name, double Feet)>();
        // Only the first parameter with a given name is kept, since later lookups by name would
        // only reach one of them anyway.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Parameter param in trial.Parameters)
        {
            if (param.IsReadOnly || !RevitParameterDefinition.CanRead(param)) continue;
            if (param.Definition is not InternalDefinition internalDef
                || internalDef.BuiltInParameter != BuiltInParameter.INVALID
                || param.StorageType != StorageType.Double
                || param.Definition.GetDataType() != SpecTypeId.Length)
            {
                continue;
            }
            string name = param.Definition.Name;
            if (string.IsNullOrWhiteSpace(name)
                || name.StartsWith("FennoRa_", StringComparison.Ordinal)
                || !seen.Add(name))
            {
                continue;
            }
            // Stored in Revit internal units (feet); callers convert to metres.
            candidates.Add((name, param.AsDouble()));
        }
        // Ordinal name order makes the MaxLengthParams cap pick the same parameters on every run.
        return candidates.OrderBy(static item => item.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Single-step length probe. The second value says whether a step in the
    /// opposite direction is worth trying: it is true when Revit rejected the
    /// step, corrected the value it read back, or left nothing measurable, and
    /// false when the parameter is missing or the step was taken as given.
    /// </summary>
    private static (InstanceLengthParamFact? Fact, bool TryReverse) ProbeSingleLengthParam(
        Document document,
        FamilyInstance trial,
        string name,
        double initialFeet,
        double defaultMeters,
        double stepFeet,
        double stepMeters,
        double[] defaultBounds)
    {
        Parameter? param = trial.LookupParameter(name);
        if (param is null)
        {
            return (null, false);
        }
        // Revit surfaces some legitimate constraints as exceptions rather than
        // a false Set; both mean the step is not representable and get the
        // same answer.
        bool setOk;
        // The early returns below happen before the try/finally. No restore runs there, because no
        // new value was taken.
        try
        {
            setOk = param.Set(initialFeet + stepFeet);
        }
        catch (Exceptions.ApplicationException)
        {
            return (null, true);
        }
        if (!setOk)
        {
            return (null, true);
        }
        try
        {
            document.Regenerate();
            // Revit may clamp or snap the value it stores. A difference over 1e-6 feet means the
            // read-back value is not the requested one.
            bool corrected = Math.Abs(param.AsDouble() - (initialFeet + stepFeet)) > 1e-6;

            double[]? bounds = TryBounds(trial);
            if (bounds is null)
            {
                return (null, true);
            }
            // A fact from a corrected step is still returned. The corrected flag only matters when
            // Classify yields null, since the caller tries the reverse step only then.
            return (InstanceLengthParamPlan.Classify(name, defaultMeters, stepMeters, defaultBounds, bounds), corrected);
        }
        catch (Exceptions.ApplicationException)
        {
            return (null, true);
        }
        finally
        {
            // Runs on every return after a successful Set, including the no-bounds and exception
            // paths.
            try
            {
                trial.LookupParameter(name)?.Set(initialFeet);
                document.Regenerate();
            }
            catch (Exceptions.ApplicationException)
            {
                // Restoring the original value is best effort.
            }
        }
    }

    /// <summary>
    /// Both exception types map to null. Callers treat null differently: an infinite delta for
    /// toggles, a skipped state during enumeration, and a reverse attempt for length steps.
    /// </summary>
    private static double[]? TryBounds(FamilyInstance trial)
    {
        try
        {
            return RevitFamilyBodyMeasurement.BoundsAtLocation(trial, observePoint: null);
        }
        catch (Exceptions.ApplicationException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Largest absolute difference across the six bound coordinates. For [0,0,0,1,1,1] against
    /// [0,0,0,1,1.2,1] the result is 0.2. Both arrays need at least six entries.
    /// </summary>
    private static double MaxBoundsDelta(double[] left, double[] right)
    {
        double max = 0.0;
        for (int i = 0; i < 6; i++)
        {
            double delta = Math.Abs(left[i] - right[i]);
            if (delta > max)
            {
                max = delta;
            }
        }
        return max;
    }
}
