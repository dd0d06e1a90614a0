using Autodesk.Revit.DB;

using RevitAddin.Core;

using Serilog;

namespace RevitAddin;

/// <summary>
/// Provisions FennoRa owned Revit levels for DSL stories.
///
/// This class is intentionally focused on one correctness concern:
/// it must never adopt, relabel, or otherwise mutate arbitrary user/template
/// levels while attempting to forward apply a DSL story with:
///
///   elevation = X
///
/// A story id may create FennoRa owned levels with different elevations from
/// preexisting template/user levels. A colliding elevation gets
/// a derived inert name instead of adopting the colliding level.
///
/// Dependencies are injected through the constructor. The level planning and
/// naming logic lives in <see cref="LevelProvisionPlan" /> and
/// <see cref="RevitAddin.Core.LevelNaming" />.
/// </summary>
internal sealed class RevitLevelProvisioner
{
    private readonly ILogger _log;
    private readonly Func<RevitNativePreservation>? _preservation;
    private readonly LevelIdentityLedger _identities;

    /// <summary>
    /// Tracks which stories the provision and update passes left without
    /// their level.
    /// </summary>
    internal LevelApplyCompletion Completion { get; } = new();

    /// <summary>
    /// Designed levels that stand at the requested height under a name this
    /// provisioner will not rename — the standing half of every name
    /// collision and every held candidate. Remembered across applies so a
    /// conflict that keeps standing is warned about once.
    /// <para>
    /// The ledger speaks about the designed declaration, not the Revit
    /// level's name: two stories can declare one height and edits swap the
    /// names among levels, so the level's ElementId cannot key it.
    /// </para>
    /// </summary>
    private readonly Dictionary<string, StandingCollision> _standingCollisions = new(StringComparer.Ordinal);

    /// <summary>
    /// What a standing collision was reported as, so a finding whose
    /// condition passes is cleared instead of left raised against a design
    /// that no longer has it.
    /// </summary>
    private readonly Dictionary<string, (string Element, string Field)> _reportedCollisions = new(StringComparer.Ordinal);

    /// <summary>
    /// The stories reported as sharing a level, remembered so the finding is
    /// cleared once they no longer do.
    /// </summary>
    private readonly HashSet<string> _reportedSharedLevels = new(StringComparer.Ordinal);

    /// <summary>
    /// The stories a two-stories-on-one-level finding was reported for,
    /// remembered so one that no longer holds is cleared instead of left
    /// raised against a design that has it no longer.
    /// </summary>
    private readonly HashSet<string> _reportedBoundStoryFlags = new(StringComparer.Ordinal);

    /// <summary>
    /// The level fields a human's edit of an absorbed level is holding away
    /// from the design, per level, remembered so the console says once when
    /// an edit is taken and once when the design catches up — not on every
    /// apply.
    /// </summary>
    private readonly Dictionary<long, LevelField> _saidHolds = new();

    /// <summary>Findings whose held deletion has already been announced, per document.</summary>
    private readonly Dictionary<string, HashSet<string>> _reportedDeleteHolds = new(StringComparer.Ordinal);

    /// <summary>
    /// The level moves Revit refused, keyed by the level's element id, kept
    /// while the design still asks for the move.
    /// </summary>
    private readonly Dictionary<long, RefusedLevelMove> _refusedByRevit = new();

    internal RevitLevelProvisioner(
        ILogger log,
        LevelIdentityLedger? identities = null,
        Func<RevitNativePreservation>? preservation = null)
    {
        // Without a preservation factory, each pass builds its own preservation for the document
        // it works on.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Without a ledger supplied, the identities live only as long as this provisioner.
        _identities = identities ?? new LevelIdentityLedger();
        _preservation = preservation;
    }

    /// <summary>
    /// Ensures the Revit document has owned levels for every story in
    /// <paramref name="specs" /> and returns the number of levels created.
    /// </summary>
    internal int EnsureLevels(
        Document document, IReadOnlyList<LevelSpec> specs,
        IInapplicableIntentSink? intents = null,
        string? snapshotBranchId = null, long? snapshotRevision = null,
        IReadOnlyList<HeldOutLevel>? heldOut = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(specs);
        Completion.UseDocument(RevitDocumentKeys.KeyFor(document, _log));
        Completion.StartProvision();

        if (specs.Count == 0)
        {
            // With no specs, the only stories left without a level are the held-out ones.
            Completion.ObserveProvision((heldOut ?? Array.Empty<HeldOutLevel>()).Select(level => level.DslName));
            return 0;
        }

        // What the design has already asked to happen: a level a human
        // deleted stays deleted while the delete is on its way to the design.
        var deletedStories = _identities.DeletedStories.Held(snapshotBranchId, snapshotRevision);

        var levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().ToList();
        var preservation = _preservation?.Invoke() ?? new RevitNativePreservation(document);
        // Copied stamps are cleared before the identity plan reads the levels. The level list was
        // collected first, and the clearing changes stamps, not names or heights.
        RefreshIdentities(document, levels, specs, preservation);

        // The identities settle first, standing or not: a level whose
        // stories all give it back is swapped onto its right name and its
        // height before the conflicts below are read, so the rename is not
        // raised as a conflict the swap was about to clear.
        var identityPlan = LevelIdentityPlanner.Plan(LiveLevelsOf(levels), specs);
        ApplyIdentityPlan(document, levels, identityPlan, preservation);
        SettleSharedLevels(intents, identityPlan.Shared);
        SettleBoundStoryFlags(intents, identityPlan.BoundFlagConflicts);

        // Existing levels indexed by name so the planner's decisions map back
        // onto live levels.
        var levelsByName = new Dictionary<string, Level>(StringComparer.Ordinal);
        var existing = new List<ExistingLevel>();
        // Maintenance and monitoring are read live, after the identity plan's writes, so a level
        // the plan just adopted already counts as maintained.
        foreach (Level level in levels)
        {
            levelsByName[level.Name] = level;
            existing.Add(new ExistingLevel(
                level.Name,
                RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
                FennoRaAdoptedLevel.IsMaintained(level),
                RevitMonitoredElements.IsMonitoring(level)));
        }

        // Stories the identities already placed are left out of the plan.
        var decidedByIdentity = new HashSet<string>(identityPlan.ResolvedByUid, StringComparer.Ordinal);
        // A story that shares another story's level is settled by the identity plan and must not
        // also be planned for a level of its own.
        decidedByIdentity.UnionWith(identityPlan.Shared.Select(shared => shared.Other.Uid));

        var undecided = specs.Where(spec => !decidedByIdentity.Contains(spec.Uid)).ToList();
        var plan = LevelProvisionPlan.Compute(existing, undecided);

        var standingNow = new HashSet<string>(StringComparer.Ordinal);
        foreach (var held in plan.NameCollisions)
        {
            standingNow.Add(NoteNameCollision(intents, held.Spec, held.Holder));
        }
        foreach (var held in plan.ElevationHeld)
        {
            standingNow.Add(NoteElevationHeld(intents, held));
        }
        foreach (var held in identityPlan.MonitoredDisagreements.Concat(plan.MonitoredDisagreements))
        {
            standingNow.Add(NoteMonitoredDisagreement(intents, held));
        }
        foreach (var name in plan.ToUseAsDatum)
        {
            _log.Debug(
                "[level-identity] level '{Level}' monitors a linked model: used as a datum, never adopted",
                name);
        }
        foreach (var held in plan.NamesDerived)
        {
            var derived = LevelNaming.Derived(held.Spec.Name.Value);
            _log.Warning(
                "forward apply: DSL story '{Name}' gets its own level '{Derived}' at {Elevation}m: the level '{Holder}' at {HolderElevation}m holds its name and FennoRa does not own it",
                held.Spec.Name.Value, derived, held.Spec.ElevationMeters, held.Holder.Name, held.Holder.ElevationMeters);
            var derivedFinding = LevelUpdateFindings.NameDerived(
                held.Spec.DslName, held.Spec.ElevationMeters, derived, held.Holder.ElevationMeters);
            Report(intents, derivedFinding);
            standingNow.Add(derivedFinding.Key);
        }

        // While levels are held out, the conflicts already standing are kept
        // rather than cleared.
        if (heldOut is { Count: > 0 })
        {
            standingNow.UnionWith(_standingCollisions.Keys);
            standingNow.UnionWith(_reportedCollisions.Keys);
        }
        SettleClearedCollisions(intents, standingNow);

        // When two undecided specs share a name, the first one is the one adopted.
        var openByName = new Dictionary<string, LevelSpec>(StringComparer.Ordinal);
        foreach (var spec in undecided)
        {
            openByName.TryAdd(spec.Name.Value, spec);
        }
        AdoptAgreedLevels(
            document,
            plan.ToAdopt.Select(name => (Level: levelsByName[name], Spec: openByName[name])).ToList(),
            preservation);

        // A level whose deletion is on its way to the design is not put back.
        var missing = plan.ToCreate
            .Where(spec => !DeleteOnItsWay(spec, deletedStories))
            .ToList();

        // No transaction is opened when nothing is missing.
        var offered = missing.Count == 0 ? 0 : CreateMissingLevels(document, missing, preservation);

        // The stories left without a level of their own.
        var refused = new HashSet<string>(
            plan.NameCollisions.Where(held => !held.Holder.IsMaintained).Select(held => held.Spec.DslName),
            StringComparer.Ordinal);
        refused.UnionWith(identityPlan.Shared.Where(pair => pair.BothStories).Select(pair => pair.Other.DslName));
        refused.UnionWith(identityPlan.BoundFlagConflicts.Select(conflict => conflict.Story.DslName));
        refused.UnionWith((heldOut ?? Array.Empty<HeldOutLevel>()).Select(level => level.DslName));
        // Stories held back by a pending delete are in ToCreate but not in missing, so they stay
        // refused even when every creation succeeds.
        refused.UnionWith(plan.ToCreate.Select(spec => spec.DslName));
        // A partial creation leaves every story from ToCreate refused, including the ones whose
        // level was made.
        if (offered == missing.Count)
        {
            // Every level the provisioner meant to put up is there.
            refused.ExceptWith(missing.Select(spec => spec.DslName));
        }

        Completion.ObserveProvision(refused);

        return offered;
    }

    /// <summary>Whether a level's deletion is on its way to the design: a human
    /// deleted it and the document's story list says so.</summary>
    private bool DeleteOnItsWay(LevelSpec spec, IReadOnlyCollection<string> deletedStories)
    {
        if (!LevelIdentityLedger.IsDeleteHeld(spec, deletedStories))
        {
            return false;
        }
        _log.Information(
            "[level-identity] not re-creating the level of story '{Story}': a human deleted it and the delete is on its way to the design",
            spec.DslName);
        return true;
    }

    /// <summary>Creates the missing levels; returns how many were created.</summary>
    private int CreateMissingLevels(
        Document document, List<LevelSpec> missing, RevitNativePreservation preservation)
    {
        var created = new List<(Level Level, LevelSpec Spec, bool? IsBuildingStory)>();
        // The baseline, the owned stamp, and the UID stamp live in their
        // own FennoRa schemas.
        int createdCount = preservation.Execute(FennoRaTransactionName.For(TransactionOp.Provision, "Levels"), () =>
        {
            using var transaction = RevitDocumentWriteGuard.NewTransaction(document, FennoRaTransactionName.For(TransactionOp.Provision, "Levels"));
            if (transaction.Start() != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The level creation transaction did not start.");
            }
            RevitInPlaceWrite.Suppress(transaction);
            foreach (var spec in missing)
            {
                // The level is created in feet from the spec's meters, then named before the flag
                // and stamps are written.
                var level = Level.Create(document, RevitLengthUnits.ToFeet(spec.ElevationMeters));
                level.Name = spec.Name.Value;
                if (!RevitLevelStoryFlag.TryWrite(level, spec.IsBuildingStory))
                {
                    throw new InvalidOperationException(
                        "The new level cannot represent the requested building-story flag.");
                }
                // The flag is read back after the write, and this read value is what the identity
                // records. The check below insists that it equals the spec's flag.
                var createdFlag = RevitLevelStoryFlag.Read(level);
                FennoRaOwnedLevel.StampOwned(level);
                FennoRaLevelBaseline.Write(level);
                // A spec without an identity gets no identity stamp but still gets the UID stamp.
                if (spec.Uid.Length > 0)
                {
                    FennoRaLevelIdentity.Write(level, spec.Uid, createdFlag);
                }
                RevitElementIdentityStamp.WriteUid(level, spec.Uid, spec.DslName, _log);
                created.Add((level, spec, createdFlag));
            }
            if (transaction.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException("The level creation transaction did not commit.");
            }
            foreach (var (level, spec, intendedFlag) in created)
            {
                // Checked after the commit, against the native values. The created level must
                // carry the spec's name and its owned stamp, sit within 1e-8 m of the spec's
                // height and keep the flag that was written.
                bool matches = level.Name == spec.Name.Value
                    && FennoRaOwnedLevel.IsOwned(level)
                    && Math.Abs(RevitLevelElevation.ProjectMeters(level) - spec.ElevationMeters) < 0.00000001
                    && RevitLevelStoryFlag.Read(level) == intendedFlag
                    && intendedFlag == spec.IsBuildingStory
                    && FennoRaLevelBaseline.Read(level) is { } baseline
                    && baseline.Name == level.Name
                    && baseline.ElevationMeters == RevitLevelElevation.ProjectMeters(level)
                    && (spec.Uid.Length == 0
                        || (FennoRaLevelIdentity.Read(level) is { } identity
                            && identity.Uid == spec.Uid
                            && identity.WrittenIsBuildingStory == intendedFlag));
                // Any level that fails its readback fails the whole provisioning call through the
                // preservation, not just that level.
                preservation.Require(() => matches);
                preservation.RecordCreatedLevel(level);
            }
            return created.Count;
        }, result => result == missing.Count, reason => throw new InvalidOperationException(reason));

        // Only after the stamps settled does the ledger record the new levels.
        foreach (var (level, spec, _) in created)
        {
            if (spec.Uid.Length > 0)
            {
                _identities.Record(level.Id.Value, spec.Uid, level.Name);
            }
        }
        RevitCreatorSupport.InvalidateLevels();
        return createdCount;
    }

    /// <summary>
    /// Clears the identity, baseline, adoption and ownership stamps from the
    /// levels the ledger rebuild reports as copied, leaving levels that
    /// monitor a linked model alone.
    /// </summary>
    private void RefreshIdentities(
        Document document, List<Level> levels, IReadOnlyList<LevelSpec> specs,
        RevitNativePreservation preservation)
    {
        var moved = RebuildIdentities(levels, specs);
        if (moved.Count == 0)
        {
            return;
        }
        // Keyed by element id; every id the rebuild reports as copied must be one of these levels.
        var byId = levels.ToDictionary(level => level.Id.Value);
        // Levels that monitor a linked model keep whatever stamps they carry.
        var targets = moved
            .Where(id => !RevitMonitoredElements.IsMonitoring(byId[id]))
            .Select(id => ReadLevelMetadataTarget(byId[id])
                with { Identity = null, Baseline = null, Adopted = false, Owned = false, WriteAdoption = true, WriteOwnership = true })
            .ToArray();
        if (targets.Length == 0)
        {
            return;
        }
        ApplyLevelMetadata(document, targets, "Clear Copied Levels", preservation);
    }

    internal void RebuildIdentities(Document document, IReadOnlyList<LevelSpec> specs)
    {
        // Rebuilding the ledger alone keeps the binding for the design walk
        // without touching anything in the document.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(specs);

        RebuildIdentities(
            new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().ToList(),
            specs);
    }

    private IReadOnlyList<long> RebuildIdentities(List<Level> levels, IReadOnlyList<LevelSpec> specs)
    {
        var stamped = new List<StampedLevel>();
        foreach (var level in levels)
        {
            // Only levels carrying an identity stamp take part in the rebuild; unstamped levels
            // are invisible to the ledger.
            if (FennoRaLevelIdentity.Read(level) is { } identity)
            {
                stamped.Add(new StampedLevel(
                    level.Id.Value, identity.Uid, level.Name,
                    RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
                    RevitMonitoredElements.IsMonitoring(level)));
            }
        }
        var moved = _identities.Rebuild(stamped, specs);
        // The design identities are set after the rebuild, from every spec, including those with
        // an empty identity.
        _identities.SetDesignUids(specs.Select(spec => spec.Uid));
        return moved;
    }

    /// <summary>
    /// A level whose story flag cannot be read counts as a building story.
    /// </summary>
    private static List<LiveLevel> LiveLevelsOf(List<Level> levels)
        => levels.Select(level => new LiveLevel(
            level.Id.Value, level.Name,
            RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
            FennoRaAdoptedLevel.IsMaintained(level),
            FennoRaLevelIdentity.Read(level)?.Uid ?? string.Empty,
            RevitLevelStoryFlag.Read(level) ?? true,
            FennoRaLevelBaseline.Read(level),
            FennoRaLevelIdentity.Read(level)?.WrittenIsBuildingStory,
            FennoRaStamp.InheritedLevel.IsMarked(level),
            RevitMonitoredElements.IsMonitoring(level))).ToList();

    private void ApplyIdentityPlan(
        Document document, List<Level> levels, LevelIdentityPlan plan,
        RevitNativePreservation preservation)
    {
        // When the plan writes no stamps, the ledger is not touched either.
        if (!plan.WritesStamps)
        {
            return;
        }

        var byId = levels.ToDictionary(level => level.Id.Value);
        var targets = new Dictionary<long, LevelMetadataTarget>();

        foreach (var id in plan.Unbinds.Select(unbind => unbind.ElementId)
                     .Concat(plan.ReleasedBinds.Select(release => release.ElementId)))
        {
            // An unbound or released level loses its identity and baseline. Adoption and ownership
            // are not written, so they stay as they were.
            targets[id] = ReadLevelMetadataTarget(byId[id])
                with { Identity = null, Baseline = null };
        }
        // A restamped level keeps the flag its old identity recorded and falls back to the live
        // flag only when it had none. An existing baseline is kept.
        foreach (var change in plan.Stamps)
        {
            var current = ReadLevelMetadataTarget(byId[change.ElementId]);
            targets[change.ElementId] = current with
            {
                Identity = new LevelIdentityStamp(
                    change.Story.Uid,
                    current.Identity?.WrittenIsBuildingStory is { } flag
                        ? flag : RevitLevelStoryFlag.Read(current.Level)),
                Baseline = current.Baseline ?? LiveLevelBaseline(current.Level),
            };
        }
        // A rebaseline takes both the flag and the baseline from the level as it stands now.
        foreach (var change in plan.RebaselineBinds)
        {
            var current = ReadLevelMetadataTarget(byId[change.ElementId]);
            targets[change.ElementId] = current with
            {
                Identity = new LevelIdentityStamp(
                    change.Story.Uid, RevitLevelStoryFlag.Read(current.Level)),
                Baseline = LiveLevelBaseline(current.Level),
            };
        }
        // Reused across iterations: TryResolve refills it for each bind.
        LevelIdentityEntry held = default;
        foreach (var change in plan.Binds)
        {
            var current = ReadLevelMetadataTarget(byId[change.ElementId]);
            // When the ledger knows this level under an empty identity, the bound baseline takes
            // the name the ledger held; otherwise it takes the live name.
            var liveName = _identities.TryResolve(change.ElementId, out held) && held.Uid.Length == 0
                ? held.Name : current.Level.Name;
            targets[change.ElementId] = current with
            {
                Identity = new LevelIdentityStamp(
                    change.Story.Uid, RevitLevelStoryFlag.Read(current.Level)),
                Baseline = new LevelState(
                    liveName, RevitLevelElevation.ProjectMeters(current.Level),
                    string.Empty, true, LevelField.None, 0, false),
            };
        }
        // An adoption is merged onto any target already planned for the same level, so a stamp or
        // bind planned above is not lost; later loops otherwise replace earlier ones.
        foreach (var change in plan.AdoptBinds)
        {
            var current = targets.TryGetValue(change.ElementId, out var existing)
                ? existing : ReadLevelMetadataTarget(byId[change.ElementId]);
            targets[change.ElementId] = current with
            {
                Adopted = true,
                WriteAdoption = true,
                Identity = current.Identity ?? new LevelIdentityStamp(
                    change.Story.Uid, RevitLevelStoryFlag.Read(current.Level)),
                Baseline = current.Baseline ?? LiveLevelBaseline(current.Level),
            };
        }

        // The ledger is updated only after the metadata transaction committed and read back; a
        // failure throws before RecordIdentityPlan runs.
        ApplyLevelMetadata(document, targets.Values.ToArray(), "Level Identity", preservation);
        RecordIdentityPlan(plan);
    }

    private void RecordIdentityPlan(LevelIdentityPlan plan)
    {
        foreach (var unbind in plan.Unbinds)
        {
            _identities.Forget(unbind.ElementId);
            _log.Information(
                "[level-identity] unbound level '{Level}' from story '{Story}' — the design moved the story to {Elevation}m and FennoRa does not move a level it does not own; the story gets a level of its own",
                unbind.LevelName, unbind.Story.DslName, unbind.Story.ElevationMeters);
        }
        foreach (var release in plan.ReleasedBinds)
        {
            _identities.Forget(release.ElementId);
            _log.Information(
                "[level-identity] released level '{Level}' — the design no longer has the story it was bound to ({Uid}); name and elevation left alone",
                release.LevelName, release.Uid);
        }
        foreach (var change in plan.Stamps.Concat(plan.Binds))
        {
            _identities.Record(change.ElementId, change.Story.Uid, change.LevelName);
            if (change.PreviousUid.Length > 0)
            {
                _log.Warning(
                    "[level-identity] the design re-minted the identity of story '{Story}' ({Old} -> {New}) — restamped level '{Level}'",
                    change.Story.DslName, change.PreviousUid, change.Story.Uid, change.LevelName);
            }
        }
        foreach (var change in plan.Stamps.Where(change => change.PreviousUid.Length == 0))
        {
            _log.Information(
                "[level-identity] stamped level '{Level}' with the identity of story '{Story}'",
                change.LevelName, change.Story.DslName);
        }
        // Levels that were also adopted are left out here, because the adoption message below
        // covers them.
        var adopted = plan.AdoptBinds.Select(adopt => adopt.ElementId).ToHashSet();
        foreach (var change in plan.Binds.Where(change => change.PreviousUid.Length == 0 && !adopted.Contains(change.ElementId)))
        {
            _log.Information(
                "[level-identity] bound level '{Level}' to story '{Story}' — name and elevation left alone",
                change.LevelName, change.Story.DslName);
        }
        foreach (var change in plan.AdoptBinds)
        {
            _log.Information(
                "[level-identity] adopted template level '{Level}' for story '{Story}' — it still carries its stock template name, so the update pass renames it to the story",
                change.LevelName, change.Story.DslName);
        }
    }

    /// <summary>
    /// Deletes owned levels whose story the design declared removed.
    /// </summary>
    internal int DeleteOwnedLevelsAbsentFromDsl(
        Document document,
        IReadOnlyList<LevelSpec> specs,
        IReadOnlyList<HeldOutLevel> heldOut,
        IReadOnlySet<string> declaredRemovals,
        IInapplicableIntentSink? intents = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(specs);
        // The reported set is per document, so a finding raised against one document is never
        // cleared by a pass over another.
        var findings = FindingsFor(document, intents);
        // Retire runs before returning, so every earlier delete finding is cleared when nothing
        // asks for a delete.
        if (declaredRemovals.Count == 0)
        {
            // Nothing asked for a delete, but the findings that asked BEFORE
            // must learn that nothing is asking now.
            findings.Retire();
            return 0;
        }

        RevitLevelReferenceCensus? references = null;
        var pending = new List<Level>();

        foreach (var level in new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>())
        {
            if (!FennoRaOwnedLevel.IsOwned(level))
            {
                continue;
            }

            var baseline = FennoRaLevelBaseline.Read(level);
            // A level matches a declared removal by its live name or by its baseline name, so a
            // level a human renamed still matches through the name FennoRa last wrote.
            if (!declaredRemovals.Contains(level.Name)
                && (baseline is not { } baselineState || !declaredRemovals.Contains(baselineState.Name)))
            {
                continue;
            }

            // A level the design still declares, as a spec or as a held-out level, is never
            // deleted, even when its name is among the removals.
            if (LevelIdentity.DeclaredInDsl(StateOf(level), specs, heldOut))
            {
                continue;
            }

            var hold = MonitoredLevels.DeleteHold(level.Name, RevitMonitoredElements.IsMonitoring(level));
            if (hold is not null)
            {
                findings.Report(hold);
                continue;
            }

            // The census is taken lazily, once per pass, and only when a level reaches this point.
            // Every level added to pending passed through here, so references is non-null whenever
            // pending is non-empty.
            references ??= RevitLevelReferenceCensus.Capture(document);
            var constraint = references.Refusal(level);
            // A refusal that is exactly the reference reason holds only this level: it is reported
            // and the pass goes on. Any other refusal is reported and then aborts the whole pass
            // by throwing.
            if (constraint is not null && constraint == references.Referenced(level)) { ReportDeleteRefusal(findings, level.Name, constraint); continue; }
            if (constraint is not null) { ReportDeleteRefusal(findings, level.Name, constraint); throw new InvalidOperationException("Required level deletion is held: " + constraint); }
            // A deletion goes ahead only for a level with a non-empty identity, whose name and
            // height still match its baseline and whose story flag is still the one FennoRa
            // wrote. Anything else is reported and aborts the pass.
            if (FennoRaLevelIdentity.Read(level) is { } identity
                && identity.Uid.Length > 0
                && !LevelDrift.HumanMoved(level.Name, RevitLevelElevation.ProjectMeters(level), baseline)
                && identity.WrittenIsBuildingStory == RevitLevelStoryFlag.Read(level))
            {
                pending.Add(level);
                continue;
            }
            var reason = "The level's live identity or native fields differ from its accepted baseline.";
            ReportDeleteRefusal(findings, level.Name, reason);
            throw new InvalidOperationException("Required level deletion is held: " + reason);
        }

        // The census can only be null here when pending is empty, and that case never reaches
        // DeleteOrHold.
        var outcome = pending.Count == 0
            ? LevelDeletes.None
            : DeleteOrHold(
                document, references!,
                pending.Select(level => new DeleteTarget(level.Id.Value, level.Name)).ToArray(),
                specs, heldOut, findings);

        foreach (var held in outcome.Held)
        {
            findings.Report(held);
        }
        foreach (var name in outcome.Landed)
        {
            findings.Landed(name);
        }
        // What this pass no longer has anything to say about.
        findings.Retire();
        return outcome.Landed.Count;
    }

    /// <summary>
    /// Deletes the levels in one transaction, or — when that is refused for a
    /// reason any of them could cause — one at a time, each in its own. The
    /// levels that can go are deleted and every one that cannot stands with
    /// its finding, so a document with one unreferenced level and one
    /// referenced one deletes the first.
    /// </summary>
    private LevelDeletes DeleteOrHold(
        Document document, RevitLevelReferenceCensus references,
        DeleteTarget[] targets, IReadOnlyList<LevelSpec>? specs,
        IReadOnlyList<HeldOutLevel>? heldOut, DeleteFindings findings)
    {
        // Captured once for the whole call, even when the work is split into
        // sub-transactions.
        var preservation = _preservation?.Invoke() ?? new RevitNativePreservation(document);
        var landed = new List<string>();
        var held = new List<InapplicableIntent>();
        try
        {
            var stop = TryDelete(document, preservation, references, targets);
            if (stop is null)
            {
                landed.AddRange(targets.Select(target => target.Name));
                return new LevelDeletes(landed, held);
            }

            // One level, or a failure that is not about any one level: one
            // finding for the whole transaction.
            if (stop.Cause == LevelDeleteRefusalCause.Other || targets.Length == 1)
            {
                held.Add(HoldOrPause(
                    document,
                    targets[0],
                    stop,
                    targets.Length == 1 ? specs : null,
                    heldOut,
                    findings,
                    targets.Select(target => target.Name).ToList()));
                return new LevelDeletes(landed, held);
            }

            // Several levels, and the failure is something any of them could
            // cause: delete each one alone.
            foreach (var target in targets)
            {
                // Every single attempt reuses the preservation and the census captured before the
                // first, all-together attempt.
                var outcome = TryDelete(document, preservation, references, new[] { target });
                if (outcome is null)
                {
                    landed.Add(target.Name);
                    continue;
                }
                held.Add(HoldOrPause(
                    document,
                    target,
                    outcome,
                    specs,
                    heldOut,
                    findings,
                    new List<string> { target.Name }));
            }

            _log.Warning(
                "Level deletion: {Deleted} deleted, {Held} held alone",
                landed.Count, held.Count);
            return new LevelDeletes(landed, held);
        }
        finally
        {
            // Even on a throw: levels deleted before it are gone.
            if (landed.Count > 0)
            {
                RevitCreatorSupport.InvalidateLevels();
            }
        }
    }

    /// <summary>
    /// The held finding a DSL level's refusal becomes — or the pause it
    /// does not become. <paramref name="specs"/> is null when the refusal
    /// covered several levels at once, which is a pause every time.
    /// </summary>
    private InapplicableIntent HoldOrPause(
        Document document,
        DeleteTarget target,
        LevelDeleteStop stop,
        IReadOnlyList<LevelSpec>? specs,
        IReadOnlyList<HeldOutLevel>? heldOut,
        DeleteFindings findings,
        IReadOnlyList<string> reportTargets)
    {
        // Resolve re-reads the level after the refused transaction rolled back and throws if it is
        // gone. A level the design no longer declares falls through to the report-and-throw path.
        if (specs is not null
            && LevelDeleteRefusal.Holds(
                stop.Cause, StateOf(Resolve(document, target.Id)), specs, heldOut))
        {
            _log.Warning(
                "Level '{Name}' deletion is held, the rest of the pass continues ({Cause}): {Reason}",
                target.Name, stop.Cause, stop.Reason);
            return LevelDeleteRefusal.Finding(target.Name, stop.Effects);
        }

        foreach (var name in reportTargets)
        {
            ReportDeleteRefusal(findings, name, stop.Reason);
        }
        // Every refusal that is not held stops the caller's whole pass; the finding for each name
        // is raised before the throw.
        throw new InvalidOperationException(stop.Reason);
    }

    /// <summary>
    /// One transaction deleting the levels and everything whose validity
    /// they carry. Returns what held them, or null when the deletion landed.
    /// </summary>
    private static LevelDeleteStop? TryDelete(
        Document document,
        RevitNativePreservation preservation,
        RevitLevelReferenceCensus references,
        IReadOnlyList<DeleteTarget> targets)
    {
        var ids = targets.Select(target => target.Id).ToArray();
        var levels = ids.Select(id => Resolve(document, id)).ToArray();
        var transactionName = FennoRaTransactionName.For(TransactionOp.Delete, "Levels");
        // Stays empty unless the dependent check below trips. A Constraint stop from anywhere else
        // therefore carries no effects.
        var unqualified = Array.Empty<long>();
        var outcome = preservation.ExecuteKeepingRefusal(
            transactionName,
            () =>
            {
                string? changed = null;
                // Precondition: a designer's own sketch left on a level's
                // plane is not one of the dependents the deletion removes.
                var precondition = RevitNativePreservation.Combine(
                    RevitLevelReferenceCensus.SketchesLeftOnLevelPlanes(document, levels)
                        .Select(left => preservation.Capture(
                            left.Owner,
                            Array.Empty<ElementField>(),
                            reason => changed ??= reason))
                        .ToList());
                // The levels and their own plans are what the deletion may remove.
                var supported = new HashSet<long>(ids);
                foreach (var id in references.OwnPlansGoingWith(levels))
                {
                    supported.Add(id);
                }
                var sunGround = preservation.CaptureSunGroundPlanesOn(
                    levels, supported, reason => changed ??= reason);

                using var transaction = RevitDocumentWriteGuard.NewTransaction(document, transactionName);
                if (transaction.Start() != TransactionStatus.Started)
                {
                    return Refusal("The level deletion transaction did not start.");
                }
                RevitInPlaceWrite.Suppress(transaction);
                var ordered = new HashSet<long>();
                foreach (var id in document.Delete(ids.Select(id => new ElementId(id)).ToArray())
                             .Select(id => id.Value))
                {
                    ordered.Add(id);
                }
                var deleted = ordered;

                // A level whose own identifier Revit did not report was not
                // deleted.
                if (!ids.All(deleted.Contains))
                {
                    return Refusal("Revit did not delete every requested level.");
                }
                // Any element Revit removed along with the levels that is neither a requested
                // level nor one of their own plans makes the deletion a Constraint refusal.
                // Returning before Commit leaves the transaction uncommitted, so disposing it
                // rolls the delete back.
                if (!deleted.IsSubsetOf(supported))
                {
                    unqualified = deleted.Except(supported).ToArray();
                    return LevelDeleteStop.Of(
                        LevelDeleteRefusalCause.NativeEffectAudit,
                        "The level deletion would remove an unqualified dependent.");
                }

                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    return Refusal("Revit refused the level deletion.");
                }
                // Re-checked after commit, because the commit status alone does not prove that
                // each requested level is gone.
                if (ids.Any(id => document.GetElement(new ElementId(id)) is not null))
                {
                    return Refusal("A requested level survived deletion.");
                }
                if (precondition is not null)
                {
                    if (!precondition.Verify())
                    {
                        return Changed(document, precondition, changed ?? "The level deletion changed an element sketched on its plane.");
                    }
                    preservation.Enlist(precondition);
                }
                if (sunGround is not null)
                {
                    if (!sunGround.Verify())
                    {
                        return Changed(document, sunGround, changed ?? "The level deletion changed a view's sun settings beyond their ground plane.");
                    }
                    preservation.Enlist(sunGround);
                }
                preservation.RecordDeleted(deleted);
                // Own plans that were allowed to go but are still in the document after the commit
                // are recorded as changed support, not as deleted.
                preservation.RecordSupportChanged(supported.Except(deleted)
                    .Where(id => document.GetElement(new ElementId(id)) is not null));
                return null;
            },
            stop => stop is null,
            LevelDeleteRefusal.StopOf);
        // Only Constraint refusals are given effects; every other outcome, null included, is
        // returned as it is.
        if (outcome is null || outcome.Cause != LevelDeleteRefusalCause.NativeEffectAudit)
        {
            return outcome;
        }

        // The dependents the deletion would have removed without
        // qualification are what the refusal reports.
        var effects = new List<NativeEffectFact>();
        effects.AddRange(unqualified.Select(id => FactOf(document, id, NativeEffectChange.Removed)));
        return outcome with { Effects = effects };
    }

    private static LevelDeleteStop Refusal(string reason)
        => LevelDeleteStop.Of(LevelDeleteRefusalCause.Other, reason);

    private static LevelDeleteStop Changed(
        Document document,
        RevitNativePreservation.Observation observation,
        string reason)
    {
        var effects = new List<NativeEffectFact>();
        effects.AddRange(observation.Original
            .Where(state => !StillHolds(document, state))
            .Select(state => FactOf(document, state.Id, NativeEffectChange.Changed)));
        return new LevelDeleteStop(LevelDeleteRefusalCause.ProtectedStateChanged, reason, effects);
    }

    /// <summary>
    /// Any failure while reading the protected state counts as a change.
    /// </summary>
    private static bool StillHolds(Document document, RevitNativePreservation.ProtectedState state)
    {
        try
        {
            var element = document.GetElement(new ElementId(state.Id));
            return element is not null && element.UniqueId == state.Uid && state.Read(element) == state.State;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// What one native element is, carried to where the thrown refusal is
    /// rendered for the wire and the console — its class, whether it is a
    /// type, its category and what it is called.
    /// </summary>
    private static NativeEffectFact FactOf(Document document, long id, NativeEffectChange change)
    {
        // An element that is gone or cannot be read is still reported, with an empty class name.
        try
        {
            var element = document.GetElement(new ElementId(id));
            if (element is null)
            {
                return new NativeEffectFact(change, "", false, "", "");
            }
            return new NativeEffectFact(
                change, element.GetType().Name, element is ElementType, element.Category?.Name, element.Name);
        }
        catch (Exception)
        {
            return new NativeEffectFact(change, "", false, "", "");
        }
    }

    private static Level Resolve(Document document, long id)
        => document.GetElement(new ElementId(id)) as Level
            ?? throw new InvalidOperationException(
                $"Level {id} is not available after its refused deletion rolled back.");

    private static LevelState StateOf(Level level)
        => new(
            level.Name,
            RevitLevelElevation.ProjectMeters(level),
            FennoRaLevelIdentity.Read(level)?.Uid ?? string.Empty,
            true,
            LevelField.None,
            0,
            false);

    private void ReportDeleteRefusal(DeleteFindings findings, string name, string reason)
    {
        _log.Warning("Level '{Name}' deletion is held: {Reason}", name, reason);
        findings.Report(new InapplicableIntent(
            name, "existence", "deleted", "preserved", reason, "high"));
    }

    private DeleteFindings FindingsFor(Document document, IInapplicableIntentSink? intents)
    {
        // A document without a key shares the findings set kept under the empty-string key.
        var document_ = RevitDocumentKeys.KeyFor(document, _log) ?? string.Empty;
        if (!_reportedDeleteHolds.TryGetValue(document_, out var reported))
        {
            reported = new HashSet<string>(StringComparer.Ordinal);
            _reportedDeleteHolds[document_] = reported;
        }
        return new DeleteFindings(intents, reported);
    }

    /// <summary>
    /// The level moves Revit refused, as a snapshot.
    /// </summary>
    internal IReadOnlyCollection<RefusedLevelMove> RefusedByRevit
        => _refusedByRevit.Values.ToArray();

    /// <summary>
    /// Moves the levels together and, when that is refused, one at a time,
    /// saying for each one that stays where it was held and whether Revit
    /// refused it.
    /// </summary>
    private ReElevation ReElevateTogether(
        Document document, IReadOnlyList<(LevelUpdate Update, Level Level)> moves,
        IReadOnlyDictionary<long, LevelField> heldById, RevitNativePreservation preservation,
        RevitLevelReferenceCensus references, Func<long, bool> owned,
        IInapplicableIntentSink? intents,
        HashSet<long> unownedJoinIds, HashSet<LevelUpdate> unmetUpdates)
    {
        if (moves.Count == 0)
        {
            return new ReElevation(0, Array.Empty<(LevelUpdate Update, Level Level)>(), false);
        }

        // The sketched hosts are collected once and shared by the all-together attempt and every
        // single-move retry.
        using var filter = new ElementMulticlassFilter(RevitNativePreservation.SketchedHostClasses);
        var sketchedHosts = new FilteredElementCollector(document).WherePasses(filter).ToElements();
        var refused = MoveTogether(
            document, moves, heldById, preservation, references, owned, sketchedHosts, unownedJoinIds);
        if (refused is null)
        {
            Settle(moves, intents, unmetUpdates);
            return new ReElevation(moves.Count, Array.Empty<(LevelUpdate Update, Level Level)>(), false);
        }

        // The moves that could not go together are tried one at a time.
        int applied = 0;
        var byRevit = new List<(LevelUpdate Update, Level Level)>();
        bool unexpected = false;
        foreach (var move in moves)
        {
            // With a single move, the all-together attempt already was the single attempt, so its
            // refusal is reused rather than tried again.
            var outcome = moves.Count == 1
                ? refused
                : MoveTogether(
                    document, new[] { move }, heldById, preservation, references, owned, sketchedHosts,
                    unownedJoinIds);
            if (outcome is null)
            {
                Settle(new[] { move }, intents, unmetUpdates);
                applied++;
                continue;
            }
            // Every refused move is reported. Only Revit's own refusals are kept for tracking; any
            // other refusal marks the pass as unexpected.
            ReportRefused(move, outcome.Reason, intents);
            if (outcome.ByRevit)
            {
                byRevit.Add(move);
            }
            else
            {
                unexpected = true;
            }
        }
        return new ReElevation(applied, byRevit, unexpected);
    }

    private void ReportRefused(
        (LevelUpdate Update, Level Level) move, string failure, IInapplicableIntentSink? intents)
    {
        _log.Warning(
            "[level-reconcile] ReElevate of owned level '{Name}' rolled back: {Reason}",
            move.Update.CurrentName, failure);
        ReportUpdateFailure(
            intents, move.Update, LevelUpdateFindings.FieldOf(LevelUpdateKind.ReElevate),
            RevitLevelElevation.ProjectMeters(move.Level), failure);
    }

    private void Settle(
        IReadOnlyList<(LevelUpdate Update, Level Level)> moves, IInapplicableIntentSink? intents,
        HashSet<LevelUpdate> unmetUpdates)
    {
        foreach (var (update, level) in moves)
        {
            // A move that landed is no longer unmet, its elevation finding is cleared and its
            // posted elevation write is forgotten.
            unmetUpdates.Remove(update);
            intents?.ReportClean(update.CurrentName, LevelUpdateFindings.FieldOf(LevelUpdateKind.ReElevate));
            _identities.ForgetPosted(level.Id.Value, WrittenField(LevelUpdateKind.ReElevate));
        }
    }

    /// <summary>
    /// Keeps the record of Revit's refused moves current: a level no longer
    /// asked to move, or one whose move was just tried again, is forgotten,
    /// and the moves Revit refused this time are recorded at their target
    /// height.
    /// </summary>
    private void TrackRevitRefusals(
        IReadOnlySet<long> stillMoving,
        IReadOnlyList<(LevelUpdate Update, Level Level)> attempted,
        IReadOnlyList<(LevelUpdate Update, Level Level)> refused)
    {
        // Order matters: levels no longer asked to move are dropped first, then every level just
        // attempted, and only then are this pass's Revit refusals written back. A move tried again
        // and refused stays recorded, while one that succeeded is gone.
        foreach (var id in _refusedByRevit.Keys.Where(id => !stillMoving.Contains(id)).ToArray())
        {
            _refusedByRevit.Remove(id);
        }
        foreach (var (update, _) in attempted)
        {
            _refusedByRevit.Remove(update.ElementId);
        }
        foreach (var (update, level) in refused)
        {
            _refusedByRevit[update.ElementId] = new RefusedLevelMove(
                level.Id.Value, level.Name, RevitLengthUnits.ToFeet(update.NewElevationMeters!.Value));
        }
    }

    /// <summary>
    /// Moves the levels in one transaction — heights, and the stamps that
    /// record each new height — and says what, if anything, the transaction
    /// could not settle.
    /// </summary>
    private static LevelMoveRefusal? MoveTogether(
        Document document, IReadOnlyList<(LevelUpdate Update, Level Level)> moves,
        IReadOnlyDictionary<long, LevelField> heldById, RevitNativePreservation preservation,
        RevitLevelReferenceCensus references, Func<long, bool> owned,
        IList<Element> sketchedHosts, HashSet<long> unownedJoinIds)
    {
        // Heights are read before any write, so the deltas and the reshape plan describe the move
        // from the pre-move state.
        var elevationsBefore = moves.Select(move => RevitLevelElevation.ProjectMeters(move.Level)).ToArray();
        // The delta is keyed by level id, so each level may appear in moves once; ToDictionary
        // throws on a repeated id. Example: a level at 3.0 m moved to 3.5 m gives a delta of 0.5.
        var deltaById = moves
            .Select((move, i) => (move.Level.Id.Value, move.Update.NewElevationMeters!.Value - elevationsBefore[i]))
            .ToDictionary(pair => pair.Value, pair => pair.Item2);
        var levelSet = new FilteredElementCollector(document)
            .OfClass(typeof(Level)).Select(level => (Id: level.Id.Value, References: references.ReferencesOf((Level)level)))
            .ToDictionary(pair => pair.Id, pair => (IReadOnlyCollection<long>)pair.References);
        var reshaped = LevelMoveShape.Reshaped(deltaById, levelSet);

        // Errors Revit raises while moving the levels are collected, so a
        // refused commit can say the refusal was Revit's own.
        var revitErrors = new List<string>();
        // Every failure that is not a warning is kept as a Revit error, whether or not the
        // preprocessor resolves it. A refused commit with any such error is attributed to Revit.
        var preprocessor = RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(
            owned, failure =>
            {
                if (failure.Severity != "Warning")
                {
                    revitErrors.Add(failure.Description);
                }
            },
            false);

        var outcome = preservation.Execute(FennoRaTransactionName.For(TransactionOp.Set, "Level"), () =>
        {
            var sections = moves.Select(move => new RevitLevelSectionReadback(
                move.Level, move.Update.NewElevationMeters!.Value)).ToArray();
            var changes = RevitNativePreservation.Combine(moves.Select((move, i) =>
                sections[i].Capture(
                    preservation,
                    references.RidersOf(move.Level, owned),
                    reshaped,
                    sketchedHosts,
                    owned)).ToList());
            RevitLevelSectionReadback.ReadMissing(
                document, sections, beforeWrite: true);

            // The checks capture the expected end state before the loop writes anything. Built
            // afterwards, they would expect the values already written.
            var checks = moves
                .Select(move => VerifyLevelChange(
                    move.Level, move.Update, heldById[move.Update.ElementId]))
                .ToArray();

            // The baselines are read before the loop, so each BaselineAfterWrite works from the
            // stamp as it was before this transaction.
            var levelStates = moves
                .Select(move => FennoRaLevelBaseline.Read(move.Level))
                .ToArray();

            using var transaction = RevitDocumentWriteGuard.NewTransaction(document, FennoRaTransactionName.For(TransactionOp.Set, "Levels"));
            if (transaction.Start() != TransactionStatus.Started)
            {
                return new LevelMoveRefusal("The level update transaction did not start.", false);
            }
            var options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(preprocessor);
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);

            for (int i = 0; i < moves.Count; i++)
            {
                var (update, level) = moves[i];
                RevitLevelElevation.SetProjectMeters(level, update.NewElevationMeters!.Value);
                FennoRaLevelBaseline.Write(
                    level,
                    LevelDrift.BaselineAfterWrite(LiveStateOf(level), levelStates[i], heldById[update.ElementId]));
            }
            if (transaction.Commit() != TransactionStatus.Committed)
            {
                // Errors Revit raised make the refusal Revit's own.
                return revitErrors.Count > 0
                    ? new LevelMoveRefusal("Revit refused to move the level: "
                        + string.Join("; ", revitErrors.Distinct()), ByRevit: true)
                    : new LevelMoveRefusal("Revit refused the level update.", false);
            }
            RevitLevelSectionReadback.ReadMissing(
                document, sections, beforeWrite: false);

            // Only the first failing check is reported; the checks after it are still evaluated
            // but their results are dropped.
            string? failure = checks.Select(verify => verify()).OfType<string>().FirstOrDefault();
            if (failure is not null)
            {
                return new LevelMoveRefusal(failure, false);
            }
            // Observations are enlisted only after the writes passed their checks, so a refused
            // attempt leaves nothing enlisted.
            preservation.Enlist(changes);
            return null;
        }, result => result is null, reason => new LevelMoveRefusal(reason, false));

        // The unowned joins are collected only from a failed attempt, so a successful move adds
        // nothing to the outcome's list.
        if (outcome is not null)
        {
            unownedJoinIds.UnionWith(preprocessor.LastUnownedJoinElementIds);
        }
        return outcome;
    }

    private void SettleSharedLevels(
        IInapplicableIntentSink? intents, IReadOnlyList<SharedLevel> shared)
    {
        var sharingNow = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in shared)
        {
            // A shared level whose other side is a datum is only logged: it is not refused, raises
            // no finding and is not kept for clearing.
            if (!pair.BothStories)
            {
                _log.Information(
                    "[level-identity] datum '{Other}' stands at the height of story '{Holder}'; both resolve to level '{Level}'",
                    pair.Other.DslName, pair.Holder.DslName, pair.LevelName);
                continue;
            }

            sharingNow.Add(pair.Other.DslName);
            // The finding is raised once per story, for as long as the sharing lasts; without a
            // sink nothing is remembered.
            if (intents is not null && _reportedSharedLevels.Add(pair.Other.DslName))
            {
                _log.Warning(
                    "[level-identity] stories '{Holder}' and '{Other}' both stand at {Elevation}m on level '{Level}', which realizes '{Holder}' — raising a HIGH finding",
                    pair.Holder.DslName, pair.Other.DslName, pair.Other.ElevationMeters, pair.LevelName);
                intents.Report(LevelUpdateFindings.ElevationShared(
                    pair.Holder.DslName, pair.Other.DslName, pair.LevelName, pair.Other.ElevationMeters));
            }
        }

        if (intents is null)
        {
            return;
        }
        // Clears the "level" finding of each story that no longer shares a level. Without a sink,
        // earlier reports are kept until a call with one.
        foreach (var story in _reportedSharedLevels.Where(story => !sharingNow.Contains(story)).ToList())
        {
            _reportedSharedLevels.Remove(story);
            intents.ReportClean(story, "level");
        }
    }

    private void SettleBoundStoryFlags(
        IInapplicableIntentSink? intents, IReadOnlyList<LevelStampChange> conflicts)
    {
        var conflictingNow = new HashSet<string>(StringComparer.Ordinal);
        foreach (var conflict in conflicts)
        {
            conflictingNow.Add(conflict.Story.DslName);
            // Reported once per story, while the conflict keeps standing.
            if (intents is not null && _reportedBoundStoryFlags.Add(conflict.Story.DslName))
            {
                _log.Warning(
                    "[level-identity] story '{Story}' is {Wanted} but its level '{Level}' belongs to the template and is not — FennoRa does not change a level it does not own; raising a HIGH finding",
                    conflict.Story.DslName,
                    conflict.Story.IsBuildingStory ? "a building story" : "a datum",
                    conflict.LevelName);
                intents.Report(LevelUpdateFindings.BoundStoryFlag(
                    conflict.Story.DslName, conflict.LevelName, conflict.Story.IsBuildingStory));
            }
        }

        if (intents is null)
        {
            return;
        }
        // Cleared under the "is_building_story" field, the field it was raised for.
        foreach (var story in _reportedBoundStoryFlags.Where(story => !conflictingNow.Contains(story)).ToList())
        {
            _reportedBoundStoryFlags.Remove(story);
            intents.ReportClean(story, "is_building_story");
        }
    }

    private static string StampUidOf(Level level) => FennoRaLevelIdentity.Read(level)?.Uid ?? string.Empty;

    private static LevelState LiveStateOf(Level level)
        => new(
            level.Name,
            RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level)),
            StampUidOf(level),
            RevitLevelStoryFlag.Read(level) ?? true,
            LevelField.None,
            0,
            false);

    private string NoteNameCollision(IInapplicableIntentSink? intents, LevelSpec spec, ExistingLevel holder)
    {
        var key = FindingKey(spec, "elevation");
        var collision = new StandingCollision(
            holder.Name,
            ViewProvisionPlan.LevelProvisionKey(holder.ElevationMeters),
            ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters));
        if (!BeginsStanding(key, collision))
        {
            return key;
        }

        _log.Warning(
            "forward apply: DSL story '{Name}' asks for elevation={Requested}m but a level of that name already stands at {Existing}m — the name wins, so this story's elements will resolve {Delta}m from where the DSL puts them until the level is re-elevated",
            spec.Name.Value, spec.ElevationMeters, holder.ElevationMeters,
            Math.Abs(holder.ElevationMeters - spec.ElevationMeters));
        // The warning is always logged, but only an unowned holder raises a finding; a maintained
        // holder is renamed by the update pass.
        if (!holder.IsMaintained)
        {
            Report(intents, LevelUpdateFindings.NameCollision(
                spec.DslName, spec.ElevationMeters, holder.ElevationMeters));
        }

        return key;
    }

    private string NoteElevationHeld(IInapplicableIntentSink? intents, HeldLevel held)
    {
        var key = FindingKey(held.Spec, "elevation_held");
        // Both keys come from the spec's height, so this collision changes only when the story's
        // height or the holder's name changes.
        var collision = new StandingCollision(
            held.Holder.Name,
            ViewProvisionPlan.LevelProvisionKey(held.Spec.ElevationMeters),
            ViewProvisionPlan.LevelProvisionKey(held.Spec.ElevationMeters));
        if (!BeginsStanding(key, collision))
        {
            return key;
        }

        _log.Warning(
            "forward apply: DSL story '{Name}' at elevation={Elevation}m gets no Revit level — the level '{Holder}' already stands there and FennoRa does not own it, so it is neither renamed nor deleted, and this story's elements resolve onto it",
            held.Spec.Name.Value, held.Spec.ElevationMeters, held.Holder.Name);
        Report(intents, LevelUpdateFindings.ElevationHeld(
            held.Spec.DslName, held.Spec.ElevationMeters, held.Holder.Name));

        return key;
    }

    private string NoteMonitoredDisagreement(IInapplicableIntentSink? intents, HeldLevel held)
    {
        var finding = MonitoredLevels.Disagreement(held);
        var collision = new StandingCollision(
            held.Holder.Name,
            ViewProvisionPlan.LevelProvisionKey(held.Holder.ElevationMeters),
            ViewProvisionPlan.LevelProvisionKey(held.Spec.ElevationMeters),
            Monitored: true);
        if (!BeginsStanding(finding.Key, collision))
        {
            return finding.Key;
        }

        _log.Warning(
            "forward apply: DSL story '{Name}' at {Requested}m is built on level '{Holder}' at {Existing}m — that level monitors a linked model, so FennoRa does not rename, move or stamp it",
            held.Spec.Name.Value, held.Spec.ElevationMeters, held.Holder.Name, held.Holder.ElevationMeters);
        Report(intents, finding);

        return finding.Key;
    }

    /// <summary>
    /// Example: a story whose DslName is "L2" gets the key "L2.elevation".
    /// </summary>
    private static string FindingKey(LevelSpec spec, string field) => spec.DslName + "." + field;

    /// <summary>
    /// True when the conflict is one this provisioner has not seen before —
    /// a new elevation is a new complaint and deserves its warning.
    /// </summary>
    private bool BeginsStanding(string key, StandingCollision collision)
    {
        // StandingCollision compares by value, so the same holder at the same heights stays
        // silent. A change in either height is a new collision and is warned about again.
        if (_standingCollisions.TryGetValue(key, out var previous) && previous == collision)
        {
            return false;
        }
        _standingCollisions[key] = collision;
        return true;
    }

    /// <summary>
    /// Raises a finding and remembers where it was reported, so clearing it
    /// later is addressed the way it was raised.
    /// </summary>
    private void Report(IInapplicableIntentSink? intents, InapplicableIntent finding)
    {
        if (intents is null)
        {
            return;
        }
        intents.Report(finding);
        // Remembered only when a sink took the finding, so without a sink nothing is left to clear
        // later.
        _reportedCollisions[finding.Key] = (finding.Element, finding.Field);
    }

    /// <summary>
    /// Forgets — and, when a sink is given, clears the finding of — every
    /// collision this session no longer sees, so a story the designer fixed
    /// takes its finding with it.
    /// </summary>
    private void SettleClearedCollisions(
        IInapplicableIntentSink? intents, HashSet<string> collidingNow)
    {
        // Standing collisions are forgotten even without a sink, but reported ones are cleared
        // only through one. Without a sink a reported finding stays remembered until a later call
        // that has one.
        foreach (var key in _standingCollisions.Keys.Where(key => !collidingNow.Contains(key)).ToList())
        {
            _standingCollisions.Remove(key);
        }

        if (intents is null)
        {
            return;
        }

        foreach (var cleared in _reportedCollisions.Where(reported => !collidingNow.Contains(reported.Key)).ToList())
        {
            _reportedCollisions.Remove(cleared.Key);
            _log.Information(
                "forward apply: level collision '{Key}' is gone — clearing its finding",
                cleared.Key);
            intents.ReportClean(cleared.Value.Element, cleared.Value.Field);
        }
    }

    /// <summary>
    /// Forgets the standing collisions, so what was standing is reported
    /// again.
    /// </summary>
    /// <remarks>
    /// Called when an external disk reset rolls the design back.
    /// </remarks>
    internal void ForgetStandingCollisions() => _standingCollisions.Clear();

    /// <summary>
    /// Stamps adoptions the plan agreed — the adoption, a baseline and the
    /// story's identity, with the name, elevation and ownership deliberately
    /// untouched.
    /// </summary>
    private void AdoptAgreedLevels(
        Document document,
        IReadOnlyList<(Level Level, LevelSpec Spec)> toAdopt,
        RevitNativePreservation preservation)
    {
        if (toAdopt.Count == 0)
        {
            return;
        }

        var targets = toAdopt
            .Select(pair =>
            {
                var target = ReadLevelMetadataTarget(pair.Level);
                return target with
                {
                    Adopted = true,
                    WriteAdoption = true,
                    Baseline = LiveLevelBaseline(pair.Level),
                    Identity = pair.Spec.Uid.Length > 0
                        ? new LevelIdentityStamp(pair.Spec.Uid, RevitLevelStoryFlag.Read(pair.Level))
                        : target.Identity,
                };
            })
            .ToArray();
        // Ownership is not written, and name and elevation are untouched; the ledger records only
        // levels whose spec has an identity.
        ApplyLevelMetadata(document, targets, "Adopt Levels", preservation);

        foreach (var (level, spec) in toAdopt.Where(adopted => adopted.Spec.Uid.Length > 0))
        {
            _identities.Record(level.Id.Value, spec.Uid, level.Name);
        }
    }

    private static LevelState LiveLevelBaseline(Level level)
        => new(
            level.Name, RevitLevelElevation.ProjectMeters(level),
            string.Empty, true, LevelField.None, 0, false);

    /// <summary>
    /// Reads every stamp the write will replace, so a target only changes the fields it names.
    /// </summary>
    private static LevelMetadataTarget ReadLevelMetadataTarget(Level level)
    {
        var identity = FennoRaLevelIdentity.Read(level);
        var baseline = FennoRaLevelBaseline.Read(level);
        var schemas = level.GetEntitySchemaGuids();
        bool adopted = FennoRaAdoptedLevel.IsAdopted(level);
        bool owned = FennoRaOwnedLevel.IsOwned(level);
        // A schema is attached but its reader returned nothing. Writing would replace or clear
        // data that could not be read, so the metadata write stops here.
        if ((identity is null && schemas.Contains(FennoRaLevelIdentity.SchemaGuid))
            || (baseline is null && schemas.Contains(FennoRaLevelBaseline.SchemaGuid))
            || (!adopted && schemas.Contains(FennoRaStamp.AdoptedLevel.SchemaGuid))
            || (!owned && schemas.Contains(FennoRaStamp.OwnedLevel.SchemaGuid)))
        {
            throw new InvalidOperationException(
                "The level's existing metadata cannot be read completely.");
        }
        return new LevelMetadataTarget(level, identity, baseline, adopted, owned);
    }

    /// <summary>
    /// Applies FennoRa's level metadata in its own Revit transaction. The
    /// changed observation includes the level's own element record, parameters
    /// and feature membership, excluding only the metadata being created or
    /// removed here. An unrelated same-session change to another schema aborts
    /// the transaction and is not reported as authority to repair it.
    /// </summary>
    private static void ApplyLevelMetadata(
        Document document,
        IReadOnlyList<LevelMetadataTarget> targets,
        string subject,
        RevitNativePreservation preservation)
    {
        var failure = preservation.Execute(FennoRaTransactionName.For(TransactionOp.Set, subject), () =>
        {
            var observations = targets.Select(target =>
            {
                // The schemas about to be written are left out of the observation, so the writes
                // made here do not count as an outside change.
                var schemas = new HashSet<Guid>
                {
                    FennoRaLevelIdentity.SchemaGuid,
                    FennoRaLevelBaseline.SchemaGuid,
                };
                if (target.WriteAdoption)
                {
                    schemas.Add(FennoRaStamp.AdoptedLevel.SchemaGuid);
                }
                if (target.WriteOwnership)
                {
                    schemas.Add(FennoRaStamp.OwnedLevel.SchemaGuid);
                }
                return preservation.CaptureMetadataObservation(new Element[] { target.Level }, schemas);
            }).ToArray();
            using var transaction = RevitDocumentWriteGuard.NewTransaction(document, FennoRaTransactionName.For(TransactionOp.Set, subject));
            if (transaction.Start() != TransactionStatus.Started)
            {
                return "The level metadata transaction did not start.";
            }
            RevitInPlaceWrite.Suppress(transaction);

            foreach (var target in targets)
            {
                if (target.Identity is { } identity)
                {
                    FennoRaLevelIdentity.Write(target.Level, identity.Uid, identity.WrittenIsBuildingStory);
                }
                else
                {
                    FennoRaLevelIdentity.Clear(target.Level);
                }
                if (target.Baseline is { } state)
                {
                    FennoRaLevelBaseline.Write(target.Level, state);
                }
                else
                {
                    FennoRaLevelBaseline.Clear(target.Level);
                }
                if (target.WriteAdoption)
                {
                    if (target.Adopted)
                    {
                        FennoRaAdoptedLevel.StampAdopted(target.Level);
                    }
                    else
                    {
                        FennoRaAdoptedLevel.Release(target.Level);
                    }
                }
                if (target.WriteOwnership)
                {
                    if (target.Owned)
                    {
                        FennoRaOwnedLevel.StampOwned(target.Level);
                    }
                    else
                    {
                        FennoRaStamp.OwnedLevel.Clear(target.Level);
                    }
                }
            }

            if (transaction.Commit() != TransactionStatus.Committed)
            {
                return "Revit refused the level metadata transaction.";
            }
            // The commit alone is not enough: every target must read back with exactly the
            // identity, baseline, adoption and ownership that were intended.
            if (!targets.All(LevelMetadataMatches))
            {
                return "The intended level identity or baseline failed native readback.";
            }
            foreach (var observation in observations)
            {
                preservation.Enlist(observation);
            }
            return null;
        }, result => result is null, reason => reason);
        // Any failure reason, including a failed readback, is thrown, so the callers' ledger
        // records after this call only happen on success.
        if (failure is not null)
        {
            throw new InvalidOperationException(failure);
        }
    }

    private static bool LevelMetadataMatches(LevelMetadataTarget target)
    {
        // The baseline is compared only on name and elevation, and elevation exactly, since it was
        // written from the same number.
        var stateMatches = FennoRaLevelBaseline.Read(target.Level) is { } state
            ? target.Baseline is { } intended
                && state.Name == intended.Name
                && state.ElevationMeters == intended.ElevationMeters
            : target.Baseline is null;
        return FennoRaLevelIdentity.Read(target.Level) == target.Identity
            && stateMatches
            && FennoRaAdoptedLevel.IsAdopted(target.Level) == target.Adopted
            && FennoRaOwnedLevel.IsOwned(target.Level) == target.Owned;
    }

    /// <summary>
    /// Brings the names, heights and story flags of the levels FennoRa
    /// maintains in line with the design and says what was updated.
    /// </summary>
    internal RevitAddin.Core.LevelUpdateOutcome UpdateOwnedLevels(
        Document document, IReadOnlyList<LevelSpec> specs, IReadOnlyList<HeldOutLevel> heldOut,
        IInapplicableIntentSink? intents = null, Func<long, bool>? isOwned = null,
        bool applyUpdates = true)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(specs);
        Completion.UseDocument(RevitDocumentKeys.KeyFor(document, _log));
        Completion.StartUpdates();

        // With no specs, every remembered refusal is dropped and only the held-out stories count
        // as refused.
        if (specs.Count == 0)
        {
            // No designed level stands in Revit, so there is nothing for Revit to
            // refuse any more.
            _refusedByRevit.Clear();
            Completion.ObserveUpdates(heldOut.Select(level => level.DslName));
            return NothingToDo;
        }

        var byElementId = new Dictionary<long, Level>();
        var observedState = new List<LevelState>();
        var absorbed = new List<(Level Level, LevelField Removals)>();
        var designedNames = new HashSet<string>(
            specs.Select(spec => spec.Name.Value), StringComparer.Ordinal);
        var designedUids = new HashSet<string>(
            specs.Where(spec => spec.Uid.Length > 0).Select(spec => spec.Uid), StringComparer.Ordinal);
        var refused = new HashSet<string>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var unmaintained = new HashSet<string>(StringComparer.Ordinal);

        // Every level's name counts for the sibling guard; only the levels
        // FennoRa maintains are read for the reconcile.
        foreach (var level in new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>())
        {
            names.Add(level.Name);
            if (!FennoRaAdoptedLevel.IsMaintained(level))
            {
                unmaintained.Add(level.Name);
                continue;
            }
            // A maintained level without a readable baseline is not reconciled at all; it is
            // refused with a high finding. A level that monitors a linked model is let through
            // without one.
            if (FennoRaLevelBaseline.Read(level) is null
                && !RevitMonitoredElements.IsMonitoring(level))
            {
                refused.Add(level.Name);
                intents?.Report(new InapplicableIntent(
                    level.Name, "elevation", "design level", "preserved",
                    "The accepted native level baseline is unavailable.", "high"));
                continue;
            }

            byElementId[level.Id.Value] = level;
            var state = HeldStateOf(level, specs, absorbed);
            observedState.Add(state);
            // A level holding a human's edit against a story the design still
            // has keeps that story refused until the design catches up.
            if (state.Held != LevelField.None
                && (designedUids.Contains(state.Uid) || designedNames.Contains(state.Name)
                    || (FennoRaLevelBaseline.Read(level) is { } read && designedNames.Contains(read.Name))))
            {
                refused.Add(state.Name);
            }
        }

        var preservation = _preservation?.Invoke() ?? new RevitNativePreservation(document);
        // In a dry run nothing is rebaselined, so the drift is decided again on the next pass.
        if (applyUpdates)
        {
            ReBaselineAbsorbedLevels(document, absorbed, preservation);
        }

        var updates = LevelReconcile.ComputeUpdates(observedState, specs, heldOut, unmaintained);
        var split = MonitoredLevels.Split(updates, observedState);
        foreach (var finding in split.Refused)
        {
            intents?.Report(finding);
        }
        foreach (var (story, field) in split.Settled)
        {
            intents?.ReportClean(story, field);
        }
        updates = split.ToApply;

        refused.UnionWith(heldOut.Select(level => level.DslName));
        var movedRows = new HashSet<long>(
            updates.Where(update => update.Kind == LevelUpdateKind.ReElevate).Select(update => update.ElementId));
        // Called with nothing attempted, this only prunes refusals for levels the design no longer
        // asks to move, so they drop out even when the pass returns early below.
        TrackRevitRefusals(movedRows, Array.Empty<(LevelUpdate Update, Level Level)>(), Array.Empty<(LevelUpdate Update, Level Level)>());
        if (updates.Count == 0)
        {
            Completion.ObserveUpdates(refused);
            return NothingToDo;
        }

        var unmetUpdates = new HashSet<LevelUpdate>(updates);
        // In a dry run every pending update counts as refused, and the outcome is the Unavailable
        // one, not Updated.
        if (!applyUpdates)
        {
            refused.UnionWith(updates.Select(update => update.CurrentName));
            Completion.ObserveUpdates(refused);
            return NothingToDo;
        }

        // Captured before the pass writes anything.
        var heldById = observedState.ToDictionary(state => state.ElementId, state => state.Held);
        int updated = 0;
        bool incomplete = false;
        var unownedJoins = new HashSet<long>();
        // The sketches on every level, censused once.
        var references = RevitLevelReferenceCensus.Capture(document);
        // Without an ownership test no join counts as owned.
        Func<long, bool> owned = isOwned ?? (_ => false);
        var reElevations = new List<(LevelUpdate Update, Level Level)>();

        // Deliberately NOT stop-at-first-failure: one bad level shouldn't
        // veto unrelated work. Elevations are collected and moved together
        // after the other updates.
        foreach (var update in updates)
        {
            // An update for a level outside byElementId, because it is not maintained or was
            // refused above, is skipped. It stays in unmetUpdates and so ends up refused.
            if (!byElementId.TryGetValue(update.ElementId, out var level))
            {
                continue;
            }
            if (update.Kind == LevelUpdateKind.ReElevate)
            {
                var moveRefusal = references.RefusalToMove(level, owned);
                // A move the census refuses is reported but does not make the pass incomplete; its
                // update stays unmet and its story refused.
                if (moveRefusal is not null)
                {
                    _log.Warning("Level '{Name}' elevation is held: {Reason}", level.Name, moveRefusal);
                    ReportUpdateFailure(
                        intents, update, LevelUpdateFindings.FieldOf(update.Kind),
                        RevitLevelElevation.ProjectMeters(level), moveRefusal);
                    continue;
                }
                reElevations.Add((update, level));
                continue;
            }

            // Revit refuses the Name= assignment on a name a sibling
            // already bears, so the rename is refused up front instead.
            if (update.Kind == LevelUpdateKind.SetName)
            {
                // Names holds every level in the document, the unmaintained ones included, and is
                // updated after each rename. Two renames in one pass therefore see each other.
                var refusal = names.Contains(update.NewName)
                    ? $"another level already has the name '{update.NewName}', and Revit allows one level of a name"
                    : references.RefusalToRename();
                if (refusal is not null)
                {
                    _log.Warning("Level '{Name}' keeps its name: {Reason}", level.Name, refusal);
                    ReportUpdateFailure(
                        intents, update, LevelUpdateFindings.FieldOf(update.Kind),
                        RevitLevelElevation.ProjectMeters(level), refusal);
                    continue;
                }
            }

            string updateField = LevelUpdateFindings.FieldOf(update.Kind);
            double currentElev = RevitLevelElevation.ProjectMeters(level);
            var preprocessor = RevitCreatorSupport.SuppressApplyFailures.UnjoinOwnedJoins(
                owned, null, false);
            var outcome = preservation.Execute(FennoRaTransactionName.For(TransactionOp.Set, "Level"), () =>
            {
                // Only a rename has references to observe; the other kinds pass an empty list.
                IReadOnlyList<long> levelReferences = update.Kind != LevelUpdateKind.SetName
                    ? Array.Empty<long>()
                    : references.ReferencesOf(level);
                var changes = preservation.CaptureLevelEditObservation(
                    level, update.Kind, levelReferences);
                var precondition = VerifyLevelChange(
                    level, update, heldById[update.ElementId]);
                var levelState = FennoRaLevelBaseline.Read(level);
                using var transaction = RevitDocumentWriteGuard.NewTransaction(document, FennoRaTransactionName.For(TransactionOp.Set, "Levels"));
                if (transaction.Start() != TransactionStatus.Started)
                {
                    return "The level update transaction did not start.";
                }
                var options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(preprocessor);
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);
                // A ReElevate never gets here, because moves are batched above. A kind the switch
                // does not name writes only the baseline.
                switch (update.Kind)
                {
                    case LevelUpdateKind.SetName:
                        level.Name = update.NewName;
                        break;
                    case LevelUpdateKind.SetIsBuildingStory:
                        if (SetStoryFlag(level, update) is { } flagFailure)
                        {
                            return flagFailure;
                        }
                        break;
                }
                FennoRaLevelBaseline.Write(
                    level,
                    LevelDrift.BaselineAfterWrite(
                        LiveStateOf(level), levelState, heldById[update.ElementId]));
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    return "Revit refused the level update.";
                }
                var refusal = precondition();
                if (refusal is not null)
                {
                    return refusal;
                }
                preservation.Enlist(changes);
                return null;
            }, result => result is null, reason => reason);
            if (outcome is not null)
            {
                _log.Warning(
                    "[level-reconcile] {Kind} of owned level '{Name}' rolled back: {Reason}",
                    update.Kind, update.CurrentName, outcome);
                // A rolled-back single update makes the pass both incomplete and unexpected,
                // because unexpected starts from incomplete.
                incomplete = true;
                unownedJoins.UnionWith(preprocessor.LastUnownedJoinElementIds);
                ReportUpdateFailure(
                    intents, update, updateField, currentElev, outcome);
            }
            else
            {
                updated++;
                if (update.Kind == LevelUpdateKind.SetName)
                {
                    // The level answers to the new name now.
                    names.Remove(update.CurrentName);
                    names.Add(update.NewName);
                }
                unmetUpdates.Remove(update);
                intents?.ReportClean(update.CurrentName, updateField);
                // A rename from the derived name back to the story's own name
                // clears the story's name finding.
                if (update.Kind == LevelUpdateKind.SetName
                    && update.CurrentName == LevelNaming.Derived(update.NewName)
                    && specs.FirstOrDefault(spec => spec.Name.Value == update.NewName) is { Uid.Length: > 0 } restored)
                {
                    intents?.ReportClean(restored.DslName, "name");
                }
                _identities.ForgetPosted(level.Id.Value, WrittenField(update.Kind));
            }
        }

        // Unexpected starts from the single-update failures, and the move pass can only add to it.
        bool unexpected = incomplete;
        var reElevation = ReElevateTogether(
            document,
            reElevations,
            heldById, preservation, references, owned, intents, unownedJoins, unmetUpdates);
        TrackRevitRefusals(movedRows, reElevations, reElevation.RefusedByRevit);
        updated += reElevation.Applied;
        // Any move not applied leaves the pass incomplete, whether Revit or something else refused
        // it.
        incomplete |= reElevation.Applied < reElevations.Count;
        unexpected |= reElevation.Unexpected;

        // Cached level data is read again after any level was written.
        if (updated > 0)
        {
            RevitCreatorSupport.InvalidateLevels();
        }

        refused.UnionWith(unmetUpdates.Select(update => update.CurrentName));
        Completion.ObserveUpdates(refused);
        if (!incomplete)
        {
            return new LevelUpdateOutcome(
                updated, LevelUpdateStatus.Updated, Array.Empty<long>(), false);
        }
        // The last flag is true only when every failure in the pass was a move Revit itself
        // refused.
        return new LevelUpdateOutcome(
            updated, LevelUpdateStatus.Failed, unownedJoins.OrderBy(id => id).ToList(), !unexpected);
    }

    private static readonly RevitAddin.Core.LevelUpdateOutcome NothingToDo =
        new(0, LevelUpdateStatus.Unavailable, Array.Empty<long>(), false);

    /// <summary>
    /// The native condition a level change leaves behind. Identity and
    /// inherit-and-differ state are checked with the requested value, never
    /// with Revit agreement alone.
    /// </summary>
    private static Func<string?> VerifyLevelChange(
        Level level, LevelUpdate update, LevelField held)
    {
        var document = level.Document;
        long id = level.Id.Value;
        string uid = level.UniqueId;
        // The expected values are the requested ones for the field being changed and the live ones
        // for the rest. The check then holds Revit to the request and not to whatever it kept.
        string name = update.Kind == LevelUpdateKind.SetName
            ? update.NewName
            : level.Name;
        double elevation = update.Kind == LevelUpdateKind.ReElevate
            ? update.NewElevationMeters!.Value
            : RevitLevelElevation.ProjectMeters(level);
        var type = level.GetTypeId();
        bool pinned = level.Pinned;
        bool? story = update.Kind == LevelUpdateKind.SetIsBuildingStory
            ? update.NewIsBuildingStory
            : RevitLevelStoryFlag.Read(level);
        var identity = FennoRaLevelIdentity.Read(level);
        // A story-flag change expects the identity stamp to carry the new flag, matching the
        // rewrite SetStoryFlag makes in the same transaction.
        if (update.Kind == LevelUpdateKind.SetIsBuildingStory && identity is { } existing)
        {
            identity = existing with { WrittenIsBuildingStory = story };
        }
        var expectedState = LiveStateOf(level) with
        {
            Name = name,
            ElevationMeters = elevation,
        };
        var baseline = LevelDrift.BaselineAfterWrite(
            expectedState, FennoRaLevelBaseline.Read(level), held);
        return () =>
        {
            // The level is looked up again by its UniqueId and must still have the same ElementId,
            // type and pinned state it had before the write.
            if (document.GetElement(uid) is not Level current
                || current.Id.Value != id
                || current.Name != name
                || current.Pinned != pinned
                || current.GetTypeId() != type
                || Math.Abs(RevitLevelElevation.ProjectMeters(current) - elevation) >= 0.00000001
                || RevitLevelStoryFlag.Read(current) != story
                || FennoRaLevelIdentity.Read(current) != identity
                || FennoRaLevelBaseline.Read(current) is not { } observed
                || observed.Name != baseline.Name
                || observed.ElevationMeters != (held.HasFlag(LevelField.Elevation)
                    ? baseline.ElevationMeters
                    : RevitLevelElevation.ProjectMeters(current)))
            {
                return "The native level no longer matches the requested state.";
            }
            return null;
        };
    }

    private static LevelField WrittenField(LevelUpdateKind kind) => kind switch
    {
        LevelUpdateKind.SetName => LevelField.Name,
        LevelUpdateKind.SetIsBuildingStory => LevelField.StoryFlag,
        _ => LevelField.Elevation,
    };

    /// <summary>
    /// Switches one level's 'Building Story' flag and records the written
    /// flag in the level's identity stamp.
    /// </summary>
    private string? SetStoryFlag(Level level, LevelUpdate update)
    {
        // Only called for SetIsBuildingStory updates, whose NewIsBuildingStory is expected to be
        // set.
        bool flag = update.NewIsBuildingStory!.Value;
        if (!RevitLevelStoryFlag.TryWrite(level, flag))
        {
            return "the level's 'Building Story' parameter is missing or read-only on this template";
        }
        // Runs inside the caller's transaction, so the flag and the identity's record of it commit
        // or roll back together.
        if (FennoRaLevelIdentity.Read(level) is { } identity)
        {
            FennoRaLevelIdentity.Write(level, identity.Uid, flag);
        }
        _log.Information(
            "[level-reconcile] set building story of owned level '{Name}' to {Flag} (ElementId={Id})",
            update.CurrentName, flag, level.Id.Value);
        return null;
    }

    /// <summary>
    /// Reads the level as it stands and decides which of its fields a human's
    /// edit holds away from the design; a drift to absorb is collected in
    /// <paramref name="absorbed"/> for the rebaseline pass.
    /// </summary>
    private LevelState HeldStateOf(
        Level level, IReadOnlyList<LevelSpec> specs, List<(Level Level, LevelField Removals)> absorbed)
    {
        var observed = LiveStateOf(level);
        bool monitored = RevitMonitoredElements.IsMonitoring(level);
        // The drift decision is made against the baseline and the flag FennoRa last wrote. A
        // level that monitors a linked model gets the hold MonitoredLevels assigns it.
        LevelHold hold = MonitoredLevels.HoldOf(LevelDrift.Hold(
            observed,
            FennoRaLevelBaseline.Read(level),
            FennoRaLevelIdentity.Read(level) is { } identity ? identity.WrittenIsBuildingStory : null,
            specs), monitored);
        if (hold.Rebaseline)
        {
            absorbed.Add((level, hold.Held));
        }
        NoteHold(level, hold.Held);
        return observed with
        {
            Held = hold.Held,
            ElementId = level.Id.Value,
            IsMonitoringLinkElement = monitored,
        };
    }

    /// <summary>
    /// Logs each level's drift once, when FennoRa begins holding it against
    /// the design; a repeat for the same resolution is silence.
    /// </summary>
    private void NoteHold(Level level, LevelField held)
    {
        long id = level.Id.Value;
        if (held == LevelField.None)
        {
            _saidHolds.Remove(id);
            return;
        }
        // The warning repeats only when the set of held fields changes; once nothing is held the
        // record is dropped, so a later hold is warned about again.
        if (_saidHolds.TryGetValue(id, out var said) && said == held)
        {
            return;
        }
        _saidHolds[id] = held;
        _log.Warning(
            "[level-reconcile] a human changed the {Fields} of level '{Name}' (ElementId={Id}) and the design still has the value FennoRa wrote — FennoRa holds the human's value until the design has it; the edit reaches the design through the reverse channel",
            held, level.Name, id);
    }

    /// <summary>
    /// Clears the record of what each drifting level's drift hold last
    /// said: the next apply's state is what speaks for each level.
    /// </summary>
    internal void ForgetSaidHolds() => _saidHolds.Clear();

    /// <summary>
    /// Restamps the levels whose drift was accepted, so the hold does not
    /// return. Without this the baseline keeps the written value and every
    /// apply decides again.
    /// </summary>
    private void ReBaselineAbsorbedLevels(
        Document document,
        List<(Level Level, LevelField Removals)> absorbed, RevitNativePreservation preservation)
    {
        if (absorbed.Count == 0)
        {
            return;
        }

        // Each absorbed level's new baseline is computed from its live state, keeping the written
        // value only for the fields still held.
        var targets = absorbed.Select(pair =>
        {
            var target = ReadLevelMetadataTarget(pair.Level);
            // Unless the story flag is among the held fields, the identity
            // records the flag the level now carries.
            var identity = target.Identity;
            // When the story flag is held, the identity keeps the flag FennoRa wrote, so the
            // human's flag stays recognised as drift.
            if (!pair.Removals.HasFlag(LevelField.StoryFlag) && identity is not null)
            {
                identity = identity.Value with
                {
                    WrittenIsBuildingStory = RevitLevelStoryFlag.Read(pair.Level),
                };
            }
            return target with
            {
                Identity = identity,
                Baseline = LevelDrift.BaselineAfterWrite(
                    LiveStateOf(pair.Level), target.Baseline, pair.Removals),
            };
        }).ToArray();
        ApplyLevelMetadata(document, targets, "Rebaseline Levels", preservation);
        foreach (var (level, removals) in absorbed)
        {
            _identities.ForgetPosted(
                level.Id.Value, (LevelField)(~removals & (LevelField.Name | LevelField.StoryFlag)));
        }
    }

    /// <summary>
    /// Raises a finding for a reconcile update that was refused or whose
    /// native apply rolled back, so a level edit the design keeps asking for
    /// never vanishes without an answer.
    /// </summary>
    private static void ReportUpdateFailure(
        IInapplicableIntentSink? intents, LevelUpdate update, string field,
        double currentElevMeters, string reason)
    {
        if (intents is null)
        {
            return;
        }
        // A story-flag failure is always reported as a read-only flag finding, whatever the reason
        // says.
        if (update.Kind == LevelUpdateKind.SetIsBuildingStory)
        {
            intents.Report(LevelUpdateFindings.StoryFlagReadOnly(
                update.CurrentName, update.NewIsBuildingStory!.Value, reason));
            return;
        }
        bool rename = update.Kind == LevelUpdateKind.SetName;
        // A missing target elevation is shown as "0m". Both strings use the current culture's
        // number format.
        string desired = rename ? update.NewName ?? string.Empty : $"{update.NewElevationMeters.GetValueOrDefault()}m";
        string current = rename ? update.CurrentName : $"{currentElevMeters}m";
        intents.Report(new InapplicableIntent(
            update.CurrentName, field, desired, current, reason, "high",
            rename ? null : currentElevMeters));
    }

    private readonly record struct DeleteTarget(long Id, string Name);

    private sealed record LevelDeletes(IReadOnlyList<string> Landed, IReadOnlyList<InapplicableIntent> Held)
    {
        internal static readonly LevelDeletes None =
            new(Array.Empty<string>(), Array.Empty<InapplicableIntent>());
    }

    /// <summary>
    /// The held-deletion findings of one pass, remembered per document so a
    /// finding nothing raises any more is cleared.
    /// </summary>
    private sealed class DeleteFindings
    {
        private readonly IInapplicableIntentSink? _intents;
        private readonly HashSet<string> _reported;
        private readonly HashSet<string> _now = new(StringComparer.Ordinal);

        internal DeleteFindings(IInapplicableIntentSink? intents, HashSet<string> reported)
        {
            _intents = intents;
            _reported = reported;
        }

        /// <summary>
        /// Without a sink nothing is reported or remembered, so Retire and Landed have nothing to
        /// clear either.
        /// </summary>
        internal void Report(InapplicableIntent finding)
        {
            if (_intents is null)
            {
                return;
            }
            _intents.Report(finding);
            _now.Add(finding.Element);
            _reported.Add(finding.Element);
        }

        internal void Landed(string name)
        {
            if (_intents is null)
            {
                return;
            }
            _intents.ReportClean(name, "existence");
            _reported.Remove(name);
        }

        internal void Retire()
        {
            if (_intents is null)
            {
                return;
            }
            // Only names reported in an earlier pass and not raised again in this one are cleared;
            // a name raised in this pass stays.
            foreach (var name in _reported.Where(name => !_now.Contains(name)).ToList())
            {
                _reported.Remove(name);
                _intents.ReportClean(name, "existence");
            }
        }
    }

    private sealed record LevelMoveRefusal(string Reason, bool ByRevit);

    private sealed record ReElevation(
        int Applied, IReadOnlyList<(LevelUpdate Update, Level Level)> RefusedByRevit, bool Unexpected);

    private readonly record struct StandingCollision(
        string HolderName, long HolderKey, long RequestedKey, bool Monitored = false);

    private sealed record LevelMetadataTarget(
        Level Level,
        LevelIdentityStamp? Identity,
        LevelState? Baseline,
        bool Adopted,
        bool Owned,
        bool WriteAdoption = false,
        bool WriteOwnership = false);
}
