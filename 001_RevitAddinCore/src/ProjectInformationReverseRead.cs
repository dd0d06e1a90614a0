using System.Globalization;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Reads Revit's Project Information carriers back as changed fields on the
/// model root, the reverse of what <c>ProjectInformationApply</c> writes.
/// </summary>
public static class ProjectInformationReverseRead
{
    /// <summary>
    /// One changed field per carrier that holds or remembers a value. A value
    /// nobody remembers writing is left out when it is a native carrier's
    /// empty read, or when it is the file's own first-sight value and not an
    /// established survey frame. A field not yet accepted that still holds
    /// what this sidecar wrote is left out too.
    /// </summary>
    public static IReadOnlyList<ChangedField> Fields(IEnumerable<ProjectCarrier> carriers, IReadOnlyDictionary<string, string> live, IReadOnlyDictionary<string, string>? stamp, long elementId, ProjectInformationFirstSight? firstSight = null, Func<string, bool>? hasAcceptedField = null)

    {
        ArgumentNullException.ThrowIfNull(carriers);
        ArgumentNullException.ThrowIfNull(live);
        var fields = new List<ChangedField>();
        foreach (var carrier in carriers)
        {
            var held = live.GetValueOrDefault(carrier.Field);
            var remembered = stamp is not null ? stamp.GetValueOrDefault(carrier.Field) : null;
            // A carrier that is neither held nor remembered has nothing to report.
            if (held is null && remembered is null)
            {
                continue;
            }

            // A value this sidecar never wrote is not reported when a native
            // carrier reads back empty, or when it is the file's own value
            // from the first sight and not an established survey frame.
            if (remembered is null
                && ((carrier.Native && string.IsNullOrEmpty(held))
                    || (firstSight?.Holds(carrier, held) == true && !carrier.HasEstablishedSurveyFrame(held))))
            {
                continue;
            }

            if (remembered is not null)
            {
                // A field not yet accepted that still holds what this
                // sidecar wrote is its own installation, not an observation.
                if (hasAcceptedField is not null && !hasAcceptedField(carrier.Field) && ProjectInformationCarriers.Same(carrier, held, remembered))
                {
                    continue;
                }
            }

            // A remembered carrier that Revit no longer holds is reported with empty text, which
            // reads back as null.
            fields.Add(new ChangedField(ProjectInformationCarriers.RootElement, carrier.Field, Value(carrier, held ?? string.Empty), elementId));
        }

        return fields;
    }

    private static object Value(ProjectCarrier carrier, string held)
    {
        if (held.Length == 0)
        {
            // An empty carrier reads back as JSON null, not as an empty string.
            return ReverseTranslator.WireNull;
        }

        // An integer or angle whose text does not parse throws FormatException here. A compliance
        // profile without the json: prefix is returned as its raw text.
        return carrier.Kind switch
        {
            ProjectCarrierKind.SurveyFrame => SurveyFrameCarrier.Parse(held),
            ProjectCarrierKind.YesNo => ProjectInformationCarriers.ParseBool(held),
            ProjectCarrierKind.Integer => int.Parse(held, NumberStyles.Integer, CultureInfo.InvariantCulture),
            ProjectCarrierKind.Angle => double.Parse(held, CultureInfo.InvariantCulture),
            // compliance_profile reads back as the JSON it carries.
            _ when carrier.Field == ProjectInformationCarriers.ComplianceProfileField
                && held.StartsWith("json:", StringComparison.Ordinal)
                => JsonParameterText.Decode(held),
            _ => held
        };
    }
}
