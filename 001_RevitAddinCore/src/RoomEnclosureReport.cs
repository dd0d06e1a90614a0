namespace RevitAddin.Core;

/// <summary>
/// Shared null-sink adapter for DSL-side Room-enclosure truth, keeping the Rhino transform
/// facade and RevitAddin.Core creator adapter honest without making sink identities runtime authority.
/// </summary>
public static class RoomEnclosureReport
{
    /// <summary>Null sinks no-op.</summary>
    public static void Report(
        IInapplicableIntentSink? sink,
        CreateRoomCommand command,
        double? areaSqMeters,
        InapplicableIntent? creatorFinding = null)
    {
        // Without a sink, nothing is computed or reported.
        if (sink is null) return;
        // The DSL-side finding wins; the creator's finding is used only when that returns null.
        var finding = ForwardTranslator.RoomBoundaryInapplicableIntent(command) ?? creatorFinding;
        // Area is checked only when there is no finding. A null area does not match the pattern
        // and is reported clean.
        if (finding is not null)
            sink.Report(finding);
        else if (areaSqMeters is <= 0)
            // Post-placement enclosure is observable: Area == 0 is genuine unenclosed
            // evidence when DSL-side proof does not already own the diagnosis.
            sink.Report(WarningIntentPolicy.RoomNotEnclosed.For(
                command.SourceName,
                "placed but UNENCLOSED (Area == 0) — an open edge has no wall or separator"));
        else
            sink.ReportClean(command.SourceName, WarningIntentPolicy.RoomNotEnclosed.Field);
    }
}
