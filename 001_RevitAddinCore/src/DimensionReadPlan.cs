namespace RevitAddin.Core;

/// <summary>
/// The decision the Dimensions pass makes for each dimension: which of its
/// component reads - value, leader, text, and the segments' text and leader -
/// are still needed. Kept apart from the reads so it can be tested off the
/// machine where Revit does not load.
///
/// A segmented dimension is answered by its segments, so the whole dimension's
/// leader and text are read only for the single-span answer; drawn text and
/// leaders are read only for a view-owned dimension whose measurement does not
/// follow.
/// </summary>
public readonly record struct DimensionReadPlan(bool Segmented, bool Drawn, bool DrawnLeader, bool MeasurementFollows)
{
    /// <summary>
    /// Only a linear dimension with two or more segments counts as segmented. For a view-owned
    /// linear one with three segments, a leader and a measurement that does not follow, Value,
    /// SegmentText and SegmentLeader are true, and Leader and Text are false.
    /// </summary>
    public static DimensionReadPlan For(bool linear, int segmentCount, bool ownedByView, bool hasLeader, bool measurementFollows) =>
        new(linear && segmentCount > 1, ownedByView, ownedByView & hasLeader, measurementFollows);

    /// <summary>
    /// The whole dimension's measurement, read only where it does not follow.
    /// </summary>
    public bool Value => !MeasurementFollows;

    /// <summary>The whole dimension's leader, for the single-span answer.</summary>
    public bool Leader => !Segmented && SegmentLeader;

    /// <summary>The whole dimension's drawn text, for the single-span answer.</summary>
    public bool Text => !Segmented && SegmentText;

    /// <summary>Every segment's drawn text.</summary>
    public bool SegmentText => Drawn && !MeasurementFollows;

    /// <summary>Every segment's leader, read only for a drawn dimension that has one.</summary>
    public bool SegmentLeader => DrawnLeader && !MeasurementFollows;
}
