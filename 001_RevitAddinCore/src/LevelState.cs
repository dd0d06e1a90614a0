namespace RevitAddin.Core;

/// <summary>A level's editable state, keyed by its exact <see cref="Name"/> at planning time.</summary>
/// <param name="Uid">The level's Revit Uid: durable provenance (CPD-0036) shown to the along-for-the-ride gate (CPD-0038). Empty on levels with no Revit counterpart (link imports) and on older callers; never identity.</param>
/// <param name="IsBuildingStory">Cross-discipline storey mark (CPD-0040): a design decision kept out of <see cref="Held"/> so the overwrite prompt never quotes it and the reconcile apply repair never reverts it. Defaults to true; pre-CPD-0040 callers keep compiling and keep reconcile's re-mark working.</param>
/// <param name="IsMonitoringLinkElement">Provenance only (CPD-0041): the level belongs to a linked model. Read at snapshot time into Explain's filter; never in <see cref="Held"/>, so never a quoted prompt or a revertable intent.</param>
public readonly record struct LevelState(
    string Name,
    double ElevationMeters,
    string Uid = "",
    bool IsBuildingStory = true,
    LevelField Held = LevelField.None,
    long ElementId = 0,
    bool IsMonitoringLinkElement = false);
