namespace RevitAddin.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Snapshot of project information values against which live model values are compared. Origin
/// decides whether a matching value counts as the file's own.
/// </summary>
public sealed record ProjectInformationFirstSight(
    ProjectInformationOrigin Origin,
    IReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// True when the model's live value is already what the hub would write: a
    /// number carrier holds within float32 round-trip, a length carrier by
    /// the UNF rule, anything else by ordinal text equality.
    /// </summary>
    public bool Holds(ProjectCarrier carrier, string? live)
    {
        ArgumentNullException.ThrowIfNull(carrier);
        // Holds only when a live value exists and a value was published for the carrier's field. A
        // field absent from Values never holds.
        return live is not null &&
            Values.GetValueOrDefault(carrier.Field) is { } published &&
            ProjectInformationCarriers.Same(carrier, live, published);
    }

    /// <summary>
    /// Only a model that was opened can keep its file's value. Any other origin returns false even
    /// when the value holds.
    /// </summary>
    public bool KeepsTheFilesValue(ProjectCarrier carrier, string? live) =>
        Origin == ProjectInformationOrigin.Opened && Holds(carrier, live);

    /// <summary>
    /// Reprojection's angles bypass the write: they are rewritten through
    /// Revit's own angle formatting after the engine returned, so the actual
    /// line names a text that was never offered. An angle field that no write
    /// constrained, that holds in the actual line, and that this action never
    /// stamped is adopted as first sight; the stamp tells an actual value
    /// this action wrote apart from one a user later chose.
    /// </summary>
    public ProjectInformationFirstSight WithGisReprojectedAngles(
        IReadOnlyDictionary<string, string> actualAfter,
        IReadOnlySet<string> writtenFields,
        IReadOnlyDictionary<string, string>? stamp)
    {
        ArgumentNullException.ThrowIfNull(actualAfter);
        ArgumentNullException.ThrowIfNull(writtenFields);

        Dictionary<string, string>? adopted = null;
        foreach (var carrier in ProjectInformationCarriers.Carriers)
        {
            // Only angle carriers that no write constrained are candidates, because a written
            // field already has its value decided by the write.
            if (carrier.Kind != ProjectCarrierKind.Angle ||
                writtenFields.Contains(carrier.Field))
            {
                continue;
            }

            // A stamped field carries a value this action wrote, so it is never adopted, even when
            // its text differs from Values.
            if (stamp is not null && stamp.ContainsKey(carrier.Field))
            {
                continue;
            }

            var actual = actualAfter.GetValueOrDefault(carrier.Field);
            // Skips missing or unparsable texts, non-finite angles (NaN or infinity) and values
            // that already hold, which need no adoption.
            if (actual is null ||
                !ProjectInformationCarriers.TryParseAngle(actual, out var degrees) ||
                !double.IsFinite(degrees) ||
                Holds(carrier, actual))
            {
                continue;
            }

            // Values are copied on the first adoption only, with ordinal keys, so the original
            // dictionary is never mutated.
            adopted ??= new Dictionary<string, string>(
                Values, StringComparer.Ordinal);
            adopted[carrier.Field] = actual;
        }

        // With nothing adopted, the same instance is returned rather than an equal copy.
        return adopted is null ? this : this with { Values = adopted };
    }
}
