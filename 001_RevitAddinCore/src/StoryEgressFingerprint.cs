using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace RevitAddin.Core;

/// <summary>
/// Deterministic content fingerprint for a story's drawn egress, so a stale base-plate
/// can be detected and rejected before it is drawn.
///
/// Canonical form: portals, rooms and walls by id, in id-ordinal order, with each
/// room's boundary vertices; each wall contributes its centerline, thickness and
/// optional arc state. The "egress2" scheme prefixes the closed egress bodies.
/// Numbers are round-half-even at 0.001, -0.0 normalised to 0.0, and arc angles carry
/// six decimal places; strings are UTF-8 with the JSON short escapes.
/// </summary>
public static class StoryEgressFingerprint
{
    // Numbers are normalized to three decimal places.
    private const int Ndigits = 3;

    // Arc angles are radians, and the sweep is the one field scaling with the arc
    // length. Radians carry six decimal places so that drift cannot pass as equal.
    // Same round-half-even rule.
    private const int AngleNdigits = 6;

    /// <summary>
    /// Stable identity for an entity: the global id, else the name, else the fallback.
    /// </summary>
    public static string StableId(string? globalId, string? name, string fallback)
    {
        // An empty string counts as absent, the same as null, so an empty global id falls through
        // to the name and then to the fallback.
        return string.IsNullOrEmpty(globalId) ? (string.IsNullOrEmpty(name) ? fallback : name) : globalId;
    }

    /// <summary>A closed polygon as its vertex ring.</summary>
    public readonly record struct Room(string Id, IReadOnlyList<(double X, double Y)> Vertices);

    /// <summary>Traced geometry of a curved wall; the centerline endpoints describe a chord.</summary>
    public readonly record struct ArcState(
        double CenterX, double CenterY, double CenterZ, double Radius, double SweepAngle);

    /// <summary>
    /// A wall by its straight centerline span and thickness. Arc is present only for
    /// curved walls, where it determines geometry that the endpoint span cannot.
    /// </summary>
    public readonly record struct Wall(
        string Id,
        double StartX,
        double StartY,
        double EndX,
        double EndY,
        double Width,
        ArcState? Arc = null);

    /// <summary>
    /// An opening by its origin point, its cut width and whether it is an exit.
    /// </summary>
    public readonly record struct Portal(
        string Id,
        double OriginX,
        double OriginY,
        double Width,
        bool IsExit);

    /// <summary>
    /// A closed egress body given by its edges.
    /// </summary>
    public readonly record struct Body(string Id, IReadOnlyList<StoryEgressBodyGeometry.Edge> Edges);

    /// <summary>
    /// Legacy geometry fingerprint. Equal value means rooms, walls, and openings are
    /// all unchanged.
    /// </summary>
    public static string Compute(
        IEnumerable<Room> rooms, IEnumerable<Wall> walls, IEnumerable<Portal> portals)
    {
        var bytes = Encoding.UTF8.GetBytes(CanonicalPayload(rooms, walls, portals));
        // The result is 64 lowercase hex characters from SHA-256 over the UTF-8 payload.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Explicit "egress2" body scheme. The prefix tells old and new fingerprints apart.
    /// </summary>
    public static string Compute(
        IEnumerable<Room> rooms,
        IEnumerable<Wall> walls,
        IEnumerable<Portal> portals,
        IEnumerable<Body> bodies)
    {
        var bytes = Encoding.UTF8.GetBytes(CanonicalPayload(rooms, walls, portals, bodies));
        // The legacy overload returns bare hex, so the prefix keeps the two schemes from ever
        // comparing equal.
        return "egress2:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// The extensible payload: sorted body identities, edge kind, canonicalized
    /// endpoints, and optional arc middle, followed by the legacy payload.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Style",
        "IDE0057:Use range operator",
        Justification = "Span slicing is kept explicit"
    )]
    public static string CanonicalPayload(
        IEnumerable<Room> rooms,
        IEnumerable<Wall> walls,
        IEnumerable<Portal> portals,
        IEnumerable<Body> bodies)
    {
        var sb = new StringBuilder("{\"bodies\":[");
        var first = true;
        // Ordinal ordering keeps the result independent of culture. OrderBy is stable, so entries
        // sharing an id keep their input order, and reordering them changes the fingerprint.
        foreach (var body in bodies.OrderBy(b => b.Id, StringComparer.Ordinal))
        {
            if (!first) sb.Append(',');
            first = false;
            AppendBody(sb, body);
        }

        sb.Append("],");

        // Append the legacy payload without its opening brace.
        sb.Append(CanonicalPayload(rooms, walls, portals).AsSpan(1));
        return sb.ToString();
    }

    private static void AppendBody(StringBuilder sb, Body body)
    {
        sb.Append('[');
        AppendString(sb, body.Id);
        sb.Append(",[");
        var firstEdge = true;
        // Edges are handed the 0.001 rounding so canonical ordering is decided on the same values
        // that are written.
        foreach (var edge in StoryEgressBodyGeometry.Canonicalize(
            body.Edges,
            value => RoundToEvenExact(value, Ndigits)))
        {
            if (!firstEdge) sb.Append(',');
            firstEdge = false;
            // The tag separates a line from an arc, whose third point would otherwise be the only
            // difference.
            sb.Append(edge.Middle is null ? "[\"L\"," : "[\"A\",");
            AppendPoint(sb, edge.Start);
            sb.Append(',');
            AppendPoint(sb, edge.End);
            if (edge.Middle is { } middle)
            {
                sb.Append(',');
                AppendPoint(sb, middle);
            }

            sb.Append(']');
        }

        sb.Append("]]");
    }

    private static void AppendPoint(StringBuilder sb, PointXYZ point)
    {
        sb.Append('[');
        AppendNumber(sb, point.X);
        sb.Append(',');
        AppendNumber(sb, point.Y);
        sb.Append(',');
        AppendNumber(sb, point.Z);
        sb.Append(']');
    }

    public static string CanonicalPayload(
        IEnumerable<Room> rooms, IEnumerable<Wall> walls, IEnumerable<Portal> portals)
    {
        var roomList = rooms.OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
        var wallList = walls.OrderBy(w => w.Id, StringComparer.Ordinal).ToList();
        var portalList = portals.OrderBy(p => p.Id, StringComparer.Ordinal).ToList();

        var sb = new StringBuilder();
        sb.Append("{\"portals\":[");
        for (var i = 0; i < portalList.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var p = portalList[i];
            sb.Append('[');
            AppendString(sb, p.Id);
            sb.Append(",[");
            AppendNumber(sb, p.OriginX);
            sb.Append(',');
            AppendNumber(sb, p.OriginY);
            sb.Append("],");
            AppendNumber(sb, p.Width);
            sb.Append(',');
            sb.Append(p.IsExit ? "true" : "false");
            sb.Append(']');
        }

        sb.Append("],\"rooms\":[");
        for (var i = 0; i < roomList.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var r = roomList[i];
            sb.Append('[');
            AppendString(sb, r.Id);
            sb.Append(",[");
            // Vertices are written in the given order, so the same ring starting at another
            // vertex, or wound the other way, hashes differently.
            for (var v = 0; v < r.Vertices.Count; v++)
            {
                if (v > 0) sb.Append(',');
                sb.Append('[');
                AppendNumber(sb, r.Vertices[v].X);
                sb.Append(',');
                AppendNumber(sb, r.Vertices[v].Y);
                sb.Append(']');
            }

            sb.Append("]]");
        }

        sb.Append("],\"walls\":[");
        for (var i = 0; i < wallList.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var w = wallList[i];
            sb.Append('[');
            AppendString(sb, w.Id);
            sb.Append(",[");
            AppendNumber(sb, w.StartX);
            sb.Append(',');
            AppendNumber(sb, w.StartY);
            sb.Append(',');
            AppendNumber(sb, w.EndX);
            sb.Append(',');
            AppendNumber(sb, w.EndY);
            sb.Append("],");
            AppendNumber(sb, w.Width);
            AppendArcState(sb, w.Arc);
            sb.Append(']');
        }

        sb.Append("]}");
        return sb.ToString();
    }

    private static void AppendArcState(StringBuilder sb, ArcState? state)
    {
        // A straight wall writes no arc entry, so its array has three elements and a curved wall's
        // has four.
        if (state is not { } arc) return;
        sb.Append(",[");
        AppendNumber(sb, arc.CenterX);
        sb.Append(',');
        AppendNumber(sb, arc.CenterY);
        sb.Append(',');
        AppendNumber(sb, arc.CenterZ);
        sb.Append(',');
        AppendNumber(sb, arc.Radius);
        sb.Append(',');
        AppendAngle(sb, arc.SweepAngle);
        sb.Append(']');
    }

    private static void AppendNumber(StringBuilder sb, double value)
    {
        AppendRounded(sb, value, Ndigits);
    }

    private static void AppendAngle(StringBuilder sb, double value)
    {
        AppendRounded(sb, value, AngleNdigits);
    }

    private static void AppendRounded(StringBuilder sb, double value, int ndigits)
    {
        var rounded = RoundToEvenExact(value, ndigits);
        // Drops the sign of -0.0, so that -0.0004 and 0.0004 both write as 0.0.
        if (rounded == 0.0) rounded = 0.0; // -0.0 == 0.0 under IEEE, so this drops the sign.

        // "R" with the invariant culture gives a round-trippable text independent of the machine
        // locale. The exponent marker is lowercased.
        var repr = rounded.ToString("R", CultureInfo.InvariantCulture).Replace("E", "e");
        // Integral values such as 5 print as "5.0", so every number keeps a decimal point unless
        // it is in exponent form.
        if (!repr.Contains('.') && !repr.Contains("e")) repr += ".0";
        sb.Append(repr);
    }

    /// <summary>
    /// Round to <paramref name="ndigits"/> decimals, ties to even, judged on the exact
    /// value of the IEEE double. This is deliberately not AwayFromZero.
    /// </summary>
    private static double RoundToEvenExact(double value, int ndigits)
    {
        // NaN and the infinities have no mantissa to round and are returned unchanged.
        if (!double.IsFinite(value)) return value;

        // A double is m * 2^k with integral m and k, so m * 10^n / 2^-k is an exact
        // integer division: BigInteger shift plus an exact remainder compare. No reliance
        // on decimal formatting or on double arithmetic being correctly rounded.
        var bits = BitConverter.DoubleToInt64Bits(value);
        var negative = bits < 0;
        var expBits = (int)((bits >> 52) & 0x7FF);
        var mantissaBits = bits & 0xF_FFFF_FFFF_FFFF;

        if (expBits == 0)
        {
            // Subnormals share the smallest normal exponent (1 - 1075 = -1074) but have no
            // implicit leading bit.
            expBits = 1; // subnormal
        }
        else
        {
            mantissaBits |= 0x10_0000_0000_0000; // restore the implicit leading bit
        }

        // 1075 is the exponent bias 1023 plus the 52 stored mantissa bits, so value ==
        // mantissaBits * 2^exp exactly.
        var exp = expBits - 1075; // m below is an integer by construction

        // Scaling by 10^ndigits first makes the integer quotient equal to value * 10^ndigits
        // truncated toward zero.
        var numer = (BigInteger)mantissaBits * BigInteger.Pow(10, ndigits);
        var denom = BigInteger.One;
        if (exp >= 0)
        {
            numer <<= exp;
        }
        else
        {
            denom <<= -exp;
        }

        var quotient = BigInteger.DivRem(numer, denom, out var remainder);
        var twice = remainder << 1;
        // Twice the remainder against the divisor tells below, above or exactly half. An exact
        // half goes to the even neighbour. For example, 0.0625 (exactly 1/16) gives 62.5, which
        // becomes 0.062, and 0.1875 gives 187.5, which becomes 0.188.
        if (twice > denom || (twice == denom && !quotient.IsEven))
        {
            quotient += BigInteger.One;
        }

        var magnitude = (double)quotient / (double)BigInteger.Pow(10, ndigits);
        // The sign is applied after rounding the magnitude, so ties are symmetric about zero. A
        // small negative such as -0.0004 comes back as -0.0.
        return negative ? -magnitude : magnitude;
    }

    /// <summary>
    /// Writes a JSON string with the short escapes, backspace (U+0008) and form feed
    /// (U+000C) included; other control characters become \u escapes.
    /// </summary>
    private static void AppendString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }

                    break;
            }
        }

        sb.Append('"');
    }
}
