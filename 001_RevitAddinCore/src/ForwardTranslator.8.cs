using System.Text.Json;

namespace RevitAddin.Core;

public static partial class ForwardTranslator
{
    private readonly partial struct FlightPlacement : IEquatable<FlightPlacement>
    {
        /// <summary>
        /// EqualityComparer&lt;double&gt;.Default compares like double.Equals, so two placements
        /// whose matching fields are both NaN count as equal, which == on doubles would not do.
        /// </summary>
        public bool Equals(FlightPlacement other)
            => EqualityComparer<double>.Default.Equals(lfi, other.lfi)
            && EqualityComparer<double>.Default.Equals(lfj, other.lfj)
            && EqualityComparer<double>.Default.Equals(lfk, other.lfk)
            && EqualityComparer<double>.Default.Equals(lfl, other.lfl)
            && EqualityComparer<double>.Default.Equals(lfm, other.lfm)
            && EqualityComparer<double>.Default.Equals(lfn, other.lfn)
            && EqualityComparer<double>.Default.Equals(lfo, other.lfo)
            && EqualityComparer<double>.Default.Equals(lfp, other.lfp)
            && EqualityComparer<double>.Default.Equals(lfq, other.lfq)
            && EqualityComparer<double>.Default.Equals(lfr, other.lfr);

        /// <summary>
        /// The out parameters follow the field order of the primary constructor, so positional
        /// deconstruction lines up with it.
        /// </summary>
        public void Deconstruct(
            out double OriginXMeters, out double OriginYMeters, out double OriginZMeters,
            out double DirectionX, out double DirectionY,
            out double CenterXMeters, out double CenterYMeters,
            out double InnerRadiusMeters, out double StartAngleRadians, out double SweepAngleRadians)
        {
            OriginXMeters = this.OriginXMeters;
            OriginYMeters = this.OriginYMeters;
            OriginZMeters = this.OriginZMeters;
            DirectionX = this.DirectionX;
            DirectionY = this.DirectionY;
            CenterXMeters = this.CenterXMeters;
            CenterYMeters = this.CenterYMeters;
            InnerRadiusMeters = this.InnerRadiusMeters;
            StartAngleRadians = this.StartAngleRadians;
            SweepAngleRadians = this.SweepAngleRadians;
        }
    }

    private static class WireNames<TEnum> where TEnum : struct, Enum
    {
        /// <summary>
        /// Filled once for each TEnum on first use, keyed by every value Enum.GetValues returns. A
        /// member whose JSON form gives a null string maps to an empty string.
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
        /// Both optional parts stay null, which marks the curve as straight.
        /// </summary>
        public static ParsedLocationCurve Straight(PointXYZ start, PointXYZ end)
            => new(start, end, default, default);

        public static ParsedLocationCurve Arc(PointXYZ start, PointXYZ end, PointXYZ pointOnArc)
            => new(start, end, pointOnArc, default);

        /// <summary>
        /// The endpoints come from the ellipse itself, so StartMeters and EndMeters always agree
        /// with EllipseMeters.
        /// </summary>
        public static ParsedLocationCurve Elliptical(EllipseAxis ellipse)
            => new(ellipse.StartPoint, ellipse.EndPoint, default, ellipse);
    }

    private readonly record struct CurveRefusalWords(
        string AbsentNoun, string TailNoun, string HostCause);
}
