/*
 * Records a railing's observed state as one immutable value, handing the pin flag up to the shared
 * element base.
 */
using System;
using System.Collections.Generic;

namespace RevitAddin.Core
{
    /// <summary>
    /// Path segments and tolerance stay in feet while base offset is metres; Type defaults to
    /// Unobserved when omitted.
    /// </summary>
    public sealed record RailingLive(
        bool Pinned,
        IReadOnlyList<RailingSegment> PathSegmentsFeet,
        double   ShortCurveToleranceFeet,
        long?    LevelId,
        IReadOnlyList<LevelCandidate> Levels,
        double?  BaseOffsetMeters,
        FieldMatch Type = FieldMatch.Unobserved)
        : ElementLive(Pinned);
}
