/*
 * Declares helper types for the translator: a cached lookup of enum wire names, a linear member's
 * endpoints, elevation and section size with optional arc or ellipse data, and a parsed location
 * curve built through three factories.
 */
using System.Text.Json;

namespace RevitAddin.Core;

public static partial class ForwardTranslator
{
    private static class WireNames<TEnum> where TEnum : struct, Enum
    {
        /// <summary>
        /// Built once per enum type on first use, from the names JsonSerializer produces for each
        /// member.
        /// </summary>
        internal static readonly IReadOnlyDictionary<TEnum, string> ByMember =
            Enum.GetValues<TEnum>().ToDictionary(
                member => member,
                member => JsonSerializer.SerializeToElement(member).GetString()
                          ?? string.Empty);
    }

    private readonly record struct LinearMemberData(
        string Name, double StartX, double StartY, double StartZ,
        double EndX, double EndY, double EndZ,
        double LevelElevation, double Width, double Depth,
        PointXYZ? PointOnArc, EllipseAxis? Ellipse) : IEquatable<LinearMemberData>;

    internal readonly partial record struct ParsedLocationCurve(
        PointXYZ StartMeters, PointXYZ EndMeters,
        PointXYZ? PointOnArcMeters, EllipseAxis? EllipseMeters)
    {
        /// <summary>
        /// Leaves both the arc point and the ellipse unset, which marks the curve as straight.
        /// </summary>
        public static ParsedLocationCurve Straight(PointXYZ start, PointXYZ end)
            => new(start, end, default, default);

        public static ParsedLocationCurve Arc(PointXYZ start, PointXYZ end, PointXYZ pointOnArc)
            => new(start, end, pointOnArc, default);

        /// <summary>
        /// Takes both endpoints from the ellipse so they always agree with it.
        /// </summary>
        public static ParsedLocationCurve Elliptical(EllipseAxis ellipse)
            => new(ellipse.StartPoint, ellipse.EndPoint, default, ellipse);
    }

    private readonly record struct CurveRefusalWords(
        string AbsentNoun, string TailNoun, string HostCause);
}
