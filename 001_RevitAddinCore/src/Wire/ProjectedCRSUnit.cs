/*
 * Projected CRS units M, Ft and UsSurveyFt, serialized through their converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(ProjectedCRSUnitJsonConverter))]
public enum ProjectedCRSUnit {
    M,
    Ft,
    UsSurveyFt,
}
