namespace RevitAddin.Core;

// A settled join can report the join's own centreline as the wall's: the family
// places the panel along the exact line it was computing, minus rounding. When
// that reported line explains the panel the preview drew — parallel to it, and
// covering both of its ends — the drawn frame was the better answer, and the
// line the host actually has is the one the panel sits centered on. Any other
// mismatch stays a mismatch.
public static class WallPatchJoinedHostFrame
{
    private const double ToleranceMeters = 1e-6;

    public static WallPatchHostFrame Settle(
        WallPatchHostFrame? written,
        WallPatchHostFrame native,
        bool startJoined,
        bool endJoined)
    {
        ArgumentNullException.ThrowIfNull(native);
        if (written == null || !IsStraight(written) || !IsStraight(native))
            return native;

        double dx = written.EndXMeters - written.StartXMeters;
        double dy = written.EndYMeters - written.StartYMeters;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length written line has no direction, and dividing by its length would give NaN.
        if (length <= ToleranceMeters)
            return native;
        double ux = dx / length, uy = dy / length;

        (double gAlong, double gAcross) = Offset(written, ux, uy,
            native.StartXMeters, native.StartYMeters);
        (double hAlong, double hAcross) = Offset(written, ux, uy,
            native.EndXMeters, native.EndYMeters);

        // Requiring hAlong above gAlong also demands the same direction, so a reversed native line
        // stays native.
        bool parallel = Math.Abs(gAcross) <= ToleranceMeters &&
                        Math.Abs(hAcross) <= ToleranceMeters &&
                        hAlong - gAlong > ToleranceMeters;
        // An end counts when it meets the written end within 1e-6 m, or when it is joined and lies
        // at or beyond that end, however far.
        bool startInside = Math.Abs(gAlong) <= ToleranceMeters || (startJoined && gAlong <= ToleranceMeters);
        bool endInside = Math.Abs(hAlong - length) <= ToleranceMeters || (endJoined && hAlong >= length - ToleranceMeters);

        // Only the four endpoints come from the written frame; every other native field stays.
        return parallel && startInside && endInside
            ? native with
            {
                StartXMeters = written.StartXMeters,
                StartYMeters = written.StartYMeters,
                EndXMeters = written.EndXMeters,
                EndYMeters = written.EndYMeters
            }
            : native;
    }

    private static bool IsStraight(WallPatchHostFrame frame) =>
        frame is { PointOnArcMeters: null, EllipseMeters: null, IsColumnFace: false };

    private static (double Along, double Across) Offset(
        WallPatchHostFrame written, double ux, double uy, double x, double y)
    {
        double tx = x - written.StartXMeters, ty = y - written.StartYMeters;
        // Written (0,0)→(2,0) and point (1,0.5) give along 1 and across 0.5; across is positive to
        // the left.
        return (tx * ux + ty * uy, tx * -uy + ty * ux);
    }
}
