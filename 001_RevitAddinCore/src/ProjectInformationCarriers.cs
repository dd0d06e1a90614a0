using System.Globalization;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Maps the design's project_context, level of detail and compliance profile
/// onto Revit's Project Information carriers, and decides per carrier
/// whether to write the design's value, keep it, or report the value Revit
/// already holds.
///
/// <para>lod is carried as its integer value, not as its enum member's
/// name.</para>
/// </summary>
public static class ProjectInformationCarriers
{
    /// <summary>
    /// Every finding and changed field for Project Information is reported against this one
    /// element.
    /// </summary>
    public const string RootElement = "Model[root]";
    public const string ProjectNameSlot = "PROJECT_NAME";
    public const string LatitudeSlot = "SiteLocation.Latitude";
    public const string LongitudeSlot = "SiteLocation.Longitude";
    public const string CountryParameter = "FennoRa_Country";
    public const string RegionParameter = "FennoRa_Region";
    public const string CityParameter = "FennoRa_City";
    public const string PostalCodeParameter = "FennoRa_PostalCode";
    public const string BuildingTypeParameter = "FennoRa_BuildingType";
    public const string OccupancyTypeParameter = "FennoRa_OccupancyType";
    public const string ConstructionTypeParameter = "FennoRa_ConstructionType";
    public const string SprinkleredParameter = "FennoRa_Sprinklered";
    public const string ProjectStatusParameter = "FennoRa_ProjectStatus";
    public const string LodParameter = "FennoRa_Lod";
    public const string ComplianceProfileParameter = "FennoRa_ComplianceProfile";

    /// <summary>
    /// The parameter that carried the construction type before
    /// <see cref="ConstructionTypeParameter"/> (see
    /// <see cref="MayReadLegacyConstructionType"/>).
    /// </summary>
    public const string LegacyConstructionTypeParameter = "ConstructionType";

    /// <summary>
    /// The Carriers list repeats most of these field names as literals, so a renamed constant must
    /// be changed there as well.
    /// </summary>
    public const string ProjectNameField = "project_context.project_name";
    public const string LatitudeField = "project_context.latitude";
    public const string LongitudeField = "project_context.longitude";

    public const string CountryField = "project_context.country";
    public const string RegionField = "project_context.region";
    public const string CityField = "project_context.city";
    public const string PostalCodeField = "project_context.postal_code";
    public const string BuildingTypeField = "project_context.building_type";
    public const string OccupancyClassField = "project_context.occupancy_class";
    public const string ConstructionTypeField = "project_context.construction_type";
    public const string SprinkleredField = "project_context.sprinklered";
    public const string ProjectStatusField = "project_context.project_status";

    public const string LodField = "lod";

    public const string ComplianceProfileField = "compliance_profile";

    /// <summary>
    /// Every Project Information carrier: the field it carries, the Revit
    /// slot or parameter that holds it, its storage kind, and whether it is
    /// native to Revit's Project Information.
    /// </summary>
    public static IReadOnlyList<ProjectCarrier> Carriers { get; } =
    [
        new("project_context.project_name", ProjectNameSlot, ProjectCarrierKind.Text, Native: true),
        new("project_context.latitude", LatitudeSlot, ProjectCarrierKind.Angle, Native: true),
        new("project_context.longitude", LongitudeSlot, ProjectCarrierKind.Angle, Native: true),
        new("project_context.survey_frame", "ProjectLocation", ProjectCarrierKind.SurveyFrame, Native: true),
        new("project_context.country", CountryParameter, ProjectCarrierKind.Text, Native: false),
        new("project_context.region", RegionParameter, ProjectCarrierKind.Text, Native: false),
        new("project_context.city", CityParameter, ProjectCarrierKind.Text, Native: false),
        new("project_context.postal_code", PostalCodeParameter, ProjectCarrierKind.Text, Native: false),
        new("project_context.building_type", BuildingTypeParameter, ProjectCarrierKind.Text, Native: false),
        new("project_context.occupancy_class", OccupancyTypeParameter, ProjectCarrierKind.Text, Native: false),
        new("project_context.construction_type", ConstructionTypeParameter, ProjectCarrierKind.Text, Native: false),
        new("project_context.sprinklered", SprinkleredParameter, ProjectCarrierKind.YesNo, Native: false),
        new("project_context.project_status", ProjectStatusParameter, ProjectCarrierKind.Text, Native: false),
        new("lod", LodParameter, ProjectCarrierKind.Integer, Native: false),
        new(ComplianceProfileField, ComplianceProfileParameter, ProjectCarrierKind.Text, Native: false)
    ];

    /// <summary>
    /// The design's value for each carrier field, as the text the carrier
    /// holds. A field the design does not state is simply absent, never
    /// blanked.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FromSnapshot(ModelSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var ctx = snapshot.ProjectContext;
        // Without a project context only lod and the compliance profile can be carried.
        if (ctx is not null)
        {
            Put(values, ProjectNameField, ctx.ProjectName);
            Put(values, LatitudeField, ctx.Latitude is { } lat ? FormatAngle(lat) : null);
            Put(values, LongitudeField, ctx.Longitude is { } lon ? FormatAngle(lon) : null);
            if (ctx.SurveyFrame is { } surveyFrame)
            {
                values["project_context.survey_frame"] = SurveyFrameCarrier.Text(surveyFrame with
                {
                    // The authored CRS names no project parameter, so writeback cannot carry it.
                    ProjectedCrs = null
                });
            }
            Put(values, CountryField, ctx.Country);
            Put(values, RegionField, ctx.Region);
            Put(values, CityField, ctx.City);
            Put(values, PostalCodeField, ctx.PostalCode);
            Put(values, BuildingTypeField, ctx.BuildingType is { } buildingType ? WireEnumText(buildingType) : null);
            Put(values, OccupancyClassField, ctx.OccupancyClass);
            Put(values, ConstructionTypeField, ctx.ConstructionType is { } constructionType ? WireEnumText(constructionType) : null);
            Put(values, SprinkleredField, ctx.Sprinklered is { } sprinklered ? FormatBool(sprinklered) : null);
            Put(values, ProjectStatusField, ctx.ProjectStatus is { } status ? WireEnumText(status) : null);
        }
        Put(values, LodField, snapshot.Lod is { } lod ? ((int)lod).ToString(CultureInfo.InvariantCulture) : null);
        // An empty profile counts as unstated, and it is carried even when there is no project
        // context.
        Put(values, ComplianceProfileField, snapshot.ComplianceProfileJson is { Length: > 0 } profile
            ? JsonParameterText.Encode(profile)
            : null);
        return values;
    }

    public static ProjectCarrierWriteDecision Decide(ProjectCarrier carrier, string? live, string? target, string? lastWritten)
    {
        ArgumentNullException.ThrowIfNull(carrier);
        // A survey frame the design does not state and this sidecar never wrote is left alone with
        // no finding, even when Revit holds one.
        if (carrier.Kind == ProjectCarrierKind.SurveyFrame && target is null && lastWritten is null)
        {
            return ProjectCarrierWriteDecision.NothingToDo;
        }

        // Revit holding no value, or a native carrier reading back empty
        // where nothing was ever written, counts as nothing held.
        var absorb = live is null || (carrier.Native && live.Length == 0 && lastWritten is null);
        if (target is null)
        {
            if (string.IsNullOrEmpty(live))
            {
                return ProjectCarrierWriteDecision.NothingToDo;
            }

            // A carrier that cannot be cleared keeps the value this sidecar
            // wrote there.
            if (!carrier.ClearsWhenUnset && lastWritten is not null && Same(carrier, live, lastWritten))
            {
                return ProjectCarrierWriteDecision.CannotClear;
            }

            // Clearing goes ahead only for a carrier that clears when unset and whose live value
            // still equals what this sidecar wrote. Any other held value is left to the host.
            if (!carrier.ClearsWhenUnset || lastWritten is null || !Same(carrier, live, lastWritten))
            {
                return ProjectCarrierWriteDecision.HostOwnsIt;
            }

            return ProjectCarrierWriteDecision.Write;
        }

        // A profile held as bare JSON that encodes to the target is rewritten
        // in its encoded form.
        if (carrier.Field == ComplianceProfileField && live is not null && live.Length > 0)
        {
            var bare = live;
            if (!bare.StartsWith("json:", StringComparison.Ordinal) &&
                target == JsonParameterText.Encode(bare))
            {
                return ProjectCarrierWriteDecision.Write;
            }
        }

        // When absorb is true the carrier counts as empty, so it is never reported Unchanged, even
        // against an empty target.
        if (!absorb && Same(carrier, live, target))
        {
            return ProjectCarrierWriteDecision.Unchanged;
        }

        // A value that was absent, or that this sidecar wrote itself, is
        // replaced. A native value nobody remembers writing is absorbed;
        // anything else belongs to the host.
        if (absorb || (lastWritten is not null && Same(carrier, live, lastWritten)))
        {
            return ProjectCarrierWriteDecision.Write;
        }

        return carrier.Native && lastWritten is null
            ? ProjectCarrierWriteDecision.Absorb
            : ProjectCarrierWriteDecision.HostOwnsIt;
    }

    public static ProjectInformationPlan Plan(IReadOnlyDictionary<string, string> target, IReadOnlyDictionary<string, string> live, IReadOnlyDictionary<string, string>? lastWritten, IInapplicableIntentSink? findings, ProjectInformationFirstSight? firstSight = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(live);
        var writes = new List<ProjectCarrierWrite>();
        var unchanged = new List<ProjectCarrierWrite>();
        var agreed = new List<ProjectCarrier>();
        foreach (var carrier in Carriers)
        {
            var want = target.GetValueOrDefault(carrier.Field);
            // Revit's values are keyed by design field, not by parameter name.
            var held = live.GetValueOrDefault(carrier.Field);
            var remembered = lastWritten?.GetValueOrDefault(carrier.Field);

            // A value the file already held when it was first seen, and that
            // this sidecar never wrote, is kept when it is an established
            // survey frame or one the first sight keeps as the file's own.
            var keepFirstSight = remembered is null && firstSight?.Holds(carrier, held) == true;
            var heldEstablishedFrame = carrier.HasEstablishedSurveyFrame(held);
            var keepsFilesValue = heldEstablishedFrame || firstSight?.KeepsTheFilesValue(carrier, held) == true;

            // A kept file value that matches the design goes on to Decide like any other carrier.
            // Only a disagreement or an unstated design value stops here.
            if (keepFirstSight && keepsFilesValue)
            {
                if (want is null || !Same(carrier, held, want))
                {
                    if (want is null)
                    {
                        findings?.ReportClean(RootElement, carrier.Field);
                    }
                    else
                    {
                        findings?.Report(FilesOwnValueFinding(carrier, want, held));
                        // Only an established survey frame is added to agreed and so enters the
                        // sidecar's memory. Any other kept value stays unremembered and is judged
                        // again as a first-sight value on the next pass.
                        if (!heldEstablishedFrame)
                        {
                            continue;
                        }

                        agreed.Add(carrier);
                    }

                    continue;
                }
            }

            // Passing null as the held value for an externally taken-in first sight makes Decide
            // treat the carrier as empty. The design's value is then written over it, or nothing
            // happens when the design states none. The ! holds because keepFirstSight is only true
            // when firstSight is not null.
            var decision = Decide(carrier, keepFirstSight && firstSight!.Origin == ProjectInformationOrigin.TemplateDefault ? null : held, want, remembered);
            switch (decision)
            {
                case ProjectCarrierWriteDecision.Write:
                    // A Write with no design value comes from the clearing path, so the carrier is
                    // written as empty text.
                    writes.Add(new ProjectCarrierWrite(carrier, want ?? string.Empty));
                    break;
                case ProjectCarrierWriteDecision.Unchanged:
                    unchanged.Add(new ProjectCarrierWrite(carrier, want));
                    findings?.ReportClean(RootElement, carrier.Field);
                    break;
                case ProjectCarrierWriteDecision.Absorb:
                    agreed.Add(carrier);
                    findings?.ReportClean(RootElement, carrier.Field);
                    break;
                case ProjectCarrierWriteDecision.CannotClear:
                    findings?.Report(new InapplicableIntent(
                        RootElement,
                        carrier.Field,
                        "(not stated)",
                        held,
                        $"Revit's native {carrier.Parameter} cannot represent unknown; the previous value was preserved. The design's clear remains unapplied.",
                        Severity: "high",
                        Missing: null));
                    break;
                // Like Absorb, this puts the carrier in agreed; unlike Absorb, it also raises a
                // finding for the designer.
                case ProjectCarrierWriteDecision.HostOwnsIt:
                    agreed.Add(carrier);
                    findings?.Report(HostOwnsItFinding(carrier, want, held));
                    break;
            }
        }

        return new ProjectInformationPlan(writes, unchanged, agreed);
    }

    /// <summary>
    /// The finding for a value the file already held when it was first
    /// opened and that was kept rather than overwritten.
    /// </summary>
    public static InapplicableIntent FilesOwnValueFinding(ProjectCarrier carrier, string target, string live)
    {
        ArgumentNullException.ThrowIfNull(carrier);
        return new InapplicableIntent(
            RootElement,
            carrier.Field,
            $"\"{target}\"",
            $"\"{live}\"",
            $"Revit's Project Information {carrier.Parameter} holds this file's own value, as it was when Lanlafen AI first opened the model; Lanlafen AI kept it rather than overwrite it. Edit it in Revit's Project Information, or change the design, so the two agree",
            Severity: "medium",
            Missing: null);
    }

    /// <summary>
    /// The finding for a value Revit holds that this sidecar did not write,
    /// worded for a designer editing Project Information in Revit.
    /// </summary>
    public static InapplicableIntent HostOwnsItFinding(ProjectCarrier carrier, string? target, string live)
    {
        ArgumentNullException.ThrowIfNull(carrier);
        return new InapplicableIntent(
            RootElement,
            carrier.Field,
            target is null ? "(not stated)" : $"\"{target}\"",
            $"\"{live}\"",
            $"Revit's Project Information {carrier.Parameter} holds a value Lanlafen AI did not write, a person's edit Lanlafen AI has not incorporated into the design yet; Lanlafen AI kept it rather than overwrite it. Edit it in Revit's Project Information, or change the design, so the two agree",
            Severity: "medium",
            Missing: null);
    }

    /// <summary>
    /// Whether two carrier texts agree: survey frames by their own rule,
    /// angles within <see cref="AngleToleranceDegrees"/>, everything else by
    /// ordinal text.
    /// </summary>
    public static bool Same(ProjectCarrier carrier, string? a, string? b)
    {
        ArgumentNullException.ThrowIfNull(carrier);
        if (carrier.Kind == ProjectCarrierKind.SurveyFrame)
        {
            return SurveyFrameCarrier.Same(a, b);
        }

        // Angles agree within the tolerance when both parse as decimal
        // degrees; otherwise they fall through to ordinal comparison.
        if (carrier.Kind == ProjectCarrierKind.Angle
            && TryParseAngle(a, out var angleA) && TryParseAngle(b, out var angleB))
        {
            // Example: 51.5 and 51.5000000000005 differ by 5e-13 and agree; 51.5 and 51.50000001
            // differ by 1e-8 and do not.
            return Math.Abs(angleA - angleB) <= AngleToleranceDegrees;
        }

        // Null and empty compare equal here, so an unset carrier agrees with an empty one.
        return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// The values the sidecar records once the transaction commits: the
    /// agreed slots followed by the emitted writes. When a survey frame is
    /// written into a document with a geographic coordinate system, the
    /// agreed angles are left out.
    /// </summary>
    public static IEnumerable<ProjectCarrierWrite> RecordedWrites(ProjectInformationPlan plan, bool hasGeoCoordinateSystem)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The angles held before are left out because a frame written under a geographic
        // coordinate system moves them.
        IEnumerable<ProjectCarrierWrite> agreed = hasGeoCoordinateSystem && plan.Writes.Any(write => write.Carrier.Kind == ProjectCarrierKind.SurveyFrame)
            ? plan.Agreed.Where(slot => slot.Carrier.Kind != ProjectCarrierKind.Angle)
            : plan.Agreed;
        return agreed.Concat(plan.Writes);
    }

    /// <summary>
    /// The carriers whose read-back value differs from what the plan left
    /// there. An angle the plan did not write is not reported when a survey
    /// frame was written into a document with a geographic coordinate
    /// system, because Revit derives it from the frame.
    /// </summary>
    public static IReadOnlyList<string> UnexpectedReadBackMismatches(
        ProjectInformationPlan plan,
        IReadOnlyDictionary<string, string> liveBefore,
        IReadOnlyDictionary<string, string> actualAfter,
        bool hasGeoCoordinateSystem)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(liveBefore);
        ArgumentNullException.ThrowIfNull(actualAfter);
        var geoCoordinateFrameBuild = hasGeoCoordinateSystem && plan.Writes.Any(write => write.Carrier.Kind == ProjectCarrierKind.SurveyFrame);
        var workerWrittenSlots = plan.Writes.Select(write => write.Carrier.Field).ToHashSet(StringComparer.Ordinal);
        // Expected values start from what was live before, so every carrier this pass did not
        // write must read back as it was. A carrier absent both before and after compares null to
        // null and agrees.
        var expectedAfter = new Dictionary<string, string?>(liveBefore, StringComparer.Ordinal);
        foreach (var write in plan.Writes)
        {
            expectedAfter[write.Carrier.Field] = write.Text;
        }

        var mismatches = new List<string>();
        foreach (var carrier in Carriers)
        {
            var actual = actualAfter.GetValueOrDefault(carrier.Field);
            var expected = expectedAfter.GetValueOrDefault(carrier.Field);
            if (!Same(carrier, actual, expected))
            {
                // With a geographic coordinate system, Revit sets latitude and longitude from the
                // written frame, so a changed but finite angle this pass did not write is
                // expected. Text that is not a number, or that parses as infinite or NaN, is still
                // reported.
                var unexpectedModelDerivedFrameAngle =
                    geoCoordinateFrameBuild &&
                    carrier.Kind == ProjectCarrierKind.Angle &&
                    !workerWrittenSlots.Contains(carrier.Field) &&
                    TryParseAngle(actual, out var modelDerivedFrameAngle) &&
                    double.IsFinite(modelDerivedFrameAngle);
                if (!unexpectedModelDerivedFrameAngle)
                {
                    mismatches.Add($"{carrier.Field} (expected={expected ?? "<null>"}, actual={actual ?? "<null>"})");
                }
            }
        }

        return mismatches;
    }

    /// <summary>
    /// The sidecar's memory after a pass: the previous stamp with every
    /// recorded write's text laid over it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Landed(IReadOnlyDictionary<string, string>? stamp, IEnumerable<ProjectCarrierWrite> recorded)
    {
        ArgumentNullException.ThrowIfNull(recorded);
        var landed = stamp is null ? new Dictionary<string, string>(StringComparer.Ordinal) : new Dictionary<string, string>(stamp, StringComparer.Ordinal);
        foreach (var write in recorded)
        {
            // Later writes win per field. Keys already in the stamp are never removed, and a clear
            // is remembered as empty text rather than dropped.
            landed[write.Carrier.Field] = write.Text;
        }

        return landed;
    }

    /// <summary>
    /// Reports each landed write as a clean field.
    /// </summary>
    public static void ReportLanded(IEnumerable<ProjectCarrierWrite> landed, IInapplicableIntentSink? findings)
    {
        ArgumentNullException.ThrowIfNull(landed);
        foreach (var write in landed)
        {
            findings?.ReportClean(RootElement, write.Carrier.Field);
        }
    }

    /// <summary>
    /// Coordinates round-trip exactly ("R") and read back as decimal degrees.
    /// </summary>
    public static string FormatAngle(double degrees)
    {
        // Example: 51.5 formats as "51.5" and -0.1278 as "-0.1278" under every current culture.
        return degrees.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads an angle as decimal degrees in the invariant culture.
    /// </summary>
    public static bool TryParseAngle(string? text, out double degrees)
    {
        // Float accepts a sign, surrounding white space and an exponent such as 5.15e1, but no
        // thousands separator.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out degrees);
    }

    /// <summary>
    /// The tolerance, in degrees, within which two angle carriers agree.
    /// </summary>
    private const double AngleToleranceDegrees = 1e-9;

    /// <summary>
    /// "true" or "false", the spelling <see cref="ParseBool"/> reads back.
    /// </summary>
    public static string FormatBool(bool value) => value ? "true" : "false";

    /// <summary>
    /// The legacy construction-type parameter may only be read when the
    /// current carrier holds nothing and nothing was ever written to it.
    /// </summary>
    public static bool MayReadLegacyConstructionType(string? current, string? lastWritten)
        => current is null && lastWritten is null;

    public static bool ParseBool(string text)
    {
        // Only the exact text "true" reads as true.
        return string.Equals(text, "true", StringComparison.Ordinal);
    }

    /// <summary>
    /// The sidecar's own "last written" memory, as JSON with its keys in
    /// ordinal order.
    /// </summary>
    public static string SerializeStamp(
        IReadOnlyDictionary<string, string> stamp)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        // Ordinal sorting makes the same stamp serialize to the same text whatever order its
        // entries were added in.
        return JsonSerializer.Serialize(new SortedDictionary<string, string>(
            stamp.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal),
            StringComparer.Ordinal));
    }

    /// <summary>
    /// Unreadable remembered state is treated as empty.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? DeserializeStamp(string? json)
    {
        // Null means there is no memory at all. A malformed stamp, or the JSON literal null,
        // yields an empty memory instead.
        if (json is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// A DSL enum's own JSON spelling, never its .NET member name.
    /// </summary>
    public static string WireEnumText<T>(T value) where T : struct, Enum =>
        JsonSerializer.SerializeToElement(value).GetString()
        ?? throw new InvalidOperationException($"{typeof(T).Name}.{value} has no wire spelling");

    private static void Put(Dictionary<string, string> values, string field, string? value)
    {
        // Empty text counts as unstated, so the field is left out rather than carried as blank.
        if (!string.IsNullOrEmpty(value))
        {
            values[field] = value;
        }
    }
}
