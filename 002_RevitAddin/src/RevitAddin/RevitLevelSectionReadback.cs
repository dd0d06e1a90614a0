/*
 * Finds the section views of an owned level whose datum visibility differs between its current
 * elevation and a target elevation, and fills a witness dictionary with readings of those views
 * taken at the height where the datum shows. Capture hands that dictionary to the preservation
 * observation and sorts the changed views into appearing and disappearing lists. ReadMissing later
 * runs one rolled-back trial for the plans that need it: it moves each level to its other height,
 * reads the views there, and then checks that every level is back where it stood.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Carries an owned level's section view witnesses across an elevation change. A section where the datum
/// is visible at only one of the two heights is read at that height by a rolled-back trial.
/// </summary>
internal sealed class RevitLevelSectionReadback
{
    /// <summary>
    /// Only Capture uses this element; every later step looks the level up again by _levelUid in
    /// the given document.
    /// </summary>
    private Level _level;
    private readonly string _levelUid;
    /// <summary>
    /// Both heights are held in project feet. For example, a target of 3 m becomes about 9.8425 ft,
    /// and RequireLevel checks heights to within 1e-9 ft.
    /// </summary>
    private readonly double _originalFeet;
    private readonly double _targetFeet;
    private readonly List<string> _appearing = new();
    private readonly List<string> _disappearing = new();
    /// <summary>
    /// Keyed by section UniqueId. The same instance is passed to CaptureLevelEditObservation and
    /// later filled by ReadViews, and Add throws if one view is read twice.
    /// </summary>
    private readonly Dictionary<string, string> _witnesses = new(StringComparer.Ordinal);

    public RevitLevelSectionReadback(Level level, double targetMeters)
    {
        _level = level;
        _levelUid = level.UniqueId;
        _originalFeet = RevitLevelElevation.ProjectFeet(_level);
        _targetFeet = RevitLengthUnits.ToFeet(targetMeters);
    }

    internal RevitNativePreservation.Observation Capture(
        RevitNativePreservation preservation,
        IReadOnlyCollection<long> riders,
        IReadOnlySet<long>? reshaped = null,
        IList<Element>? sketchedHosts = null,
        Func<long, bool>? owned = null)
    {
        RevitNativePreservation.Observation observation = preservation.CaptureLevelEditObservation(
            _level, LevelUpdateKind.Shift, riders, reshaped, sketchedHosts, _witnesses, owned);
        // Views are sorted only for owned levels; for any other level both lists stay empty, so
        // ReadMissing never picks the plan.
        if (FennoRaOwnedLevel.IsOwned(_level))
        {
            // First throws if the observation holds no original state for this level's UniqueId.
            RevitNativePreservation.ProtectedState original = observation.Original.First(state => state.Uid == _levelUid);
            foreach ((string uid, bool appearing) in NativeStateComparison.SectionVisibilityChanges(
                         original.State, _targetFeet))
                (appearing ? _appearing : _disappearing).Add(uid);
        }
        return observation;
    }

    /// <summary>
    /// Before the write, the appearing views are read at the target height; after it, the
    /// disappearing views are read at the original height.
    /// </summary>
    private List<string> Views(bool beforeWrite) =>
        beforeWrite ? _appearing : _disappearing;

    private double Feet(bool target) => target ? _targetFeet : _originalFeet;

    private Level RequireLevel(Document document, double feet)
    {
        Level? level = document.GetElement(_levelUid) as Level;
        // Fails when the level was deleted, is no longer owned, or stands more than 1e-9 ft from
        // the expected height.
        if (level is null || !FennoRaOwnedLevel.IsOwned(level) ||
            Math.Abs(RevitLevelElevation.ProjectFeet(level) - feet) > 1e-9)
            throw new InvalidOperationException("The owned level is unavailable at the required readback height.");
        return level;
    }

    private bool NeedsReadback(Document document, bool beforeWrite)
    {
        // Before the write, any appearing view needs a trial; after it, a trial is needed only
        // when some disappearing view can no longer show the level at the target height.
        if (beforeWrite) return _appearing.Count != 0;
        if (_disappearing.Count == 0) return false;
        Level current = RequireLevel(document, _targetFeet);
        return _disappearing.Any(uid => !current.CanBeVisibleInView(RequireSection(document, uid)));
    }

    private static ViewSection RequireSection(Document document, string uid) =>
        document.GetElement(uid) as ViewSection
            ?? throw new InvalidOperationException("The original section is unavailable for level readback.");

    internal static void ReadMissing(Document document, IEnumerable<RevitLevelSectionReadback> plans,
        bool beforeWrite)
    {
        RevitLevelSectionReadback[] needed = plans.Where(plan => plan.NeedsReadback(document, beforeWrite))
            .ToArray();
        if (needed.Length == 0) return;
        RevitDocumentWriteGuard.DemandQualified(document);
        // The trial moves each datum to the other height and reads its views there; the writes roll
        // back, and each level must then stand at its expected height again.
        RevitDocumentWriteGuard.ReadByRolledBackTrial(document,
            FennoRaTransactionName.For(TransactionOp.Analyze, "Rollback-only level section readback"), () =>
            {
                // Every level is moved before any view is read. For example, before the write a
                // level at 10 ft is required at 10 ft and set to 3 m, and its appearing views are
                // then read at about 9.8425 ft.
                foreach (RevitLevelSectionReadback plan in needed)
                    RevitLevelElevation.SetProjectMeters(
                        plan.RequireLevel(document, plan.Feet(!beforeWrite)),
                        RevitLengthUnits.ToMeters(plan.Feet(beforeWrite)));
                foreach (RevitLevelSectionReadback plan in needed)
                    plan.ReadViews(document, beforeWrite);
                return true;
            });
        // Once rolled back, each level must stand at the original height if this ran before the
        // write, or at the target height if it ran after.
        foreach (RevitLevelSectionReadback plan in needed)
            _ = plan.RequireLevel(document, plan.Feet(!beforeWrite));
    }

    private void ReadViews(Document document, bool beforeWrite)
    {
        double height = Feet(beforeWrite);
        Level level = RequireLevel(document, height);
        foreach (string uid in Views(beforeWrite))
        {
            ViewSection section = RequireSection(document, uid);
            if (!level.CanBeVisibleInView(section))
            {
                // Before the write, a view where the datum is still not visible has no witness to carry.
                if (beforeWrite) continue;
                // After the write, a disappearing view must show the datum at the original height,
                // otherwise no witness can be read and the whole readback fails.
                throw new InvalidOperationException(
                    "The datum cannot be read back at its original visible height.");
            }
            // Serializing as object writes the reading's runtime type, with its elevation
            // normalized against the level's current project feet.
            string json = JsonSerializer.Serialize<object>(
                RevitNativePreservation.ReadLevelView(level, section, normalizeElevation: true,
                    RevitLevelElevation.ProjectFeet(level)));
            _witnesses.Add(uid, json);
        }
    }
}
