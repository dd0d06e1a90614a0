/*
 * Each factory sets either the height in meters or the refusal reason, leaving the other null.
 */
namespace RevitAddin.Core;

public sealed record FramingCentroidOffset(double? CentroidAboveCurveMeters, string? Unsupported)
{
    public static FramingCentroidOffset Above(double meters) => new(meters, null);

    public static FramingCentroidOffset Refused(string reason) => new(null, reason);
}
