/*
 * Runs one native write step inside a transaction group watched by an effect audit, and turns its
 * outcome into a StepAttempt without rethrowing. Before the write, Attempt snapshots every tracked
 * collection into a Savepoint and nests a fresh StepEffects under any outer step. At commit it
 * checks the declared effects against the audit; on success it folds this step's effects into the
 * outer step, and otherwise it rolls the group back and Restore returns the collections to the
 * snapshot. The remaining methods serialize sun settings, types, compound structures, unit
 * formats, tags and dimensions into JSON strings, so before and after states compare as plain
 * string equality.
 */
namespace RevitAddin;

using Autodesk.Revit.DB;
using RevitAddin.Core;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Restores a delivery separately from every native step that composed it.</summary>
internal sealed partial class RevitNativePreservation
{
    /// <summary>Covers a transaction, retaining native evidence before ordering or commit can hide it.</summary>
    private StepAttempt<T> Attempt<T>(string transactionName, Func<T> write, Func<T, bool> landed,
        RetryEvidence? retry = null)
    {
        // Stays None unless commit validation fails without retry evidence, so any failure raised
        // before commit reports no unobserved effects.
        UnobservedEffects unobservedBeforeFailure = UnobservedEffects.None;
        // Runs before the snapshot, so whatever it changes becomes part of the state a rollback
        // returns to.
        ForgetDeletedViews();
        // Every value captured here is handed back by Restore when the step does not commit; a new
        // piece of tracked state must be added both here and in Restore or a failed step will leak
        // it.
        Savepoint saved = new(_latest.Capture(), _scope.Capture(), _added.Capture(), _modified.Capture(),
            _deleted.Capture(), _created.Capture(), _qualificationFailure, _destructiveFreshness.Capture(),
            _destructiveSettled.Capture(), _activated.Capture(), _layerWrites.Capture(), _viewUids);
        // The outer step is kept so nested Attempt calls stack: this step records into its own
        // fresh set, and the innermost finally always puts the outer one back.
        StepEffects? outerStep = _step;
        StepEffects stepEffects = _step = new StepEffects();
        // These scopes are disposed only after the try/finally below completes, so the rollback
        // and Restore still read a live audit and group.
        using var audit = new RevitNativeEffectAudit(_document, this);
        using var group = RevitDocumentWriteGuard.NewTransactionGroup(_document, transactionName);
        using var identity = RevitOperationCommit.Watch(_document, group);
        using WarningCaptureScope warnings = RevitCreatorSupport.Warnings.BeginScope();
        // Set only after Complete returns; every earlier exit, including a write that did not
        // land, is rolled back in finally.
        bool committed = false;
        try
        {
            // The failure is returned rather than thrown; finally still runs Restore even though
            // there is no started group to roll back.
            if (group.Start() != TransactionStatus.Started)
                return new StepAttempt<T>(default!, new InvalidOperationException("The native step did not start."),
                    UnobservedEffects.None, NoIds, NoIds);
            T result = write();
            // A result that did not land is returned without an exception, but committed stays
            // false, so its writes are rolled back and the caller only inspects the value.
            if (!landed(result))
                return new StepAttempt<T>(result, null, UnobservedEffects.None, NoIds, NoIds);
            // Retry neighbors are enlisted only once the write has landed.
            if (retry is not null)
                foreach (Observation neighbor in retry.Neighbors)
                    Enlist(neighbor);
            // A preexisting deletion is recorded only if the element is really gone and the
            // deletion is accounted for: listed as bookkeeping by the retry, a recorded
            // bookkeeping deletion per the added, created and latest native facts, or Revit's own
            // deletion, a test that needs both entry snapshots.
            RecordDeleted(audit.DeletedPreexisting.Where(id =>
                _document.GetElement(new ElementId(id)) is null
                && (retry?.BookkeepingDeleted.Contains(id) == true
                    || NativeEffectDisposition.IsRecordedBookkeepingDeletion(_added.Contains(id), _created.ContainsKey(id),
                        _latest.GetValueOrDefault(id)?.NativeFacts)
                    || TypesAtEntry is { } types && InstancesAtEntry is { } instances
                        && NativeEffectDisposition.IsRevitsOwnDeletion(types.Contains(id) || instances.Contains(id),
                            _added.Contains(id), BareRecordsAtEntry?.GetValueOrDefault(id)))).ToArray());
            // Modified ids are widened with earlier steps' additions and frozen elements that
            // still exist; the predicate reads the savepoint, so only state from before this step
            // counts. The verifier returns null on success or VerifyChanged's failure text.
            var contract = new RevitNativeEffectContract("current writer",
                stepEffects.Added, ModifiedWithEarlierSteps(stepEffects.Modified,
                    id => saved.Added.Contains(id) || saved.Latest.ContainsKey(id)), stepEffects.Deleted,
                () => VerifyChanged(out string failure) ? null : failure);
            RevitOperationCommit.Complete(_document, group, () => { }, () =>
            {
                // When validation fails, unexplained effects are measured against the unwidened
                // modified set before the failure text is returned; with retry evidence they stay
                // None.
                if (audit.Validate([contract], out string failure)) return null;
                unobservedBeforeFailure = retry is null
                    ? audit.Unexplained([contract with { Modified = stepEffects.Modified }])
                    : UnobservedEffects.None;
                return failure;
            });
            committed = true;
            // Effects reach the outer step only after this step commits, so a rolled-back nested
            // step leaves the outer record unchanged.
            outerStep?.Added.UnionWith(stepEffects.Added);
            outerStep?.Modified.UnionWith(stepEffects.Modified);
            outerStep?.Deleted.UnionWith(stepEffects.Deleted);
            return new StepAttempt<T>(result, null, UnobservedEffects.None, NoIds, NoIds);
        }
        catch (Exception exception)
        {
            // Specific refused effects take priority, then a protected-state refusal; otherwise
            // the original exception is passed through.
            Exception refusal = audit.RefusedEffects.Count == 0
                ? audit.RefusedProtectedState
                    ? new NativeProtectedStateRefusedException(exception.Message, exception) : exception
                : new NativeEffectsRefusedException(exception.Message, audit.RefusedEffects, exception);
            // The failed attempt carries the audit's preexisting deletions and the union of this
            // step's added and modified ids.
            return new StepAttempt<T>(default!, refusal, unobservedBeforeFailure, audit.DeletedPreexisting.ToHashSet(),
                stepEffects.Added.Union(stepEffects.Modified).ToHashSet());
        }
        finally
        {
            try
            {
                if (!committed)
                {
                    // The group is rolled back only while still started; Restore and BeginPass run
                    // whether or not it ever started.
                    if (group.GetStatus() == TransactionStatus.Started)
                        RevitOperationCommit.RollBack(_document, group);
                    Restore(saved, audit.ObservedIds);
                    RevitCreatorSupport.BeginPass();
                }
            }
            catch
            {
                // If rollback or Restore throws, the document is marked as holding uncertain
                // evidence before the exception is rethrown.
                RevitDocumentWriteGuard.RefuseUncertainEvidence(_document);
                throw;
            }
            finally
            {
                // The nested finally resets _step even when completing the warning scope throws.
                try { warnings.Complete(committed); } finally { _step = outerStep; }
            }
        }
    }

    /// <summary>Includes creations by earlier delivery steps and excludes another native writer.</summary>
    private HashSet<long> ModifiedWithEarlierSteps(IReadOnlySet<long> modified,
        Func<long, bool> addedOrFrozenBeforeThisStep)
    {
        // Precondition: an audit must be active on the document, otherwise this throws.
        var audit = RevitDocumentWriteGuard.CurrentAudit(_document)
            ?? throw new InvalidOperationException("Earlier creations require complete native effect evidence.");
        // Starts from this step's own modified ids, then adds audit-wide modified ids that the
        // predicate accepts and that still exist. Example: id 7, added by an earlier step and
        // still present, is included; id 9, deleted since, is left out.
        var result = new HashSet<long>();
        foreach (long id in modified) result.Add(id);
        // The existence lookup runs only for ids the predicate accepts.
        foreach (long id in audit.ModifiedIds.Where(id => addedOrFrozenBeforeThisStep(id)
            && EarlierCreationStillExists(id))) result.Add(id);
        return result;
    }

    /// <summary>
    /// Counts every existence lookup, so a test can confirm the predicate filters first.
    /// </summary>
    private bool EarlierCreationStillExists(long id)
    {
        EarlierCreationLookupCount++;
        return _document.GetElement(new ElementId(id)) is not null;
    }

    /// <summary>
    /// stepChanges is the audit's observed id set passed in by Attempt's finally block.
    /// </summary>
    private void Restore(Savepoint saved, IReadOnlyCollection<long> stepChanges)
    {
        // A rolled-back step's writes never landed: retire their verifier registrations.
        _verification.RolledBack(stepChanges);
        _viewUids = saved.Views;
        // A null saved view list leaves _views null; a saved view missing after rollback throws
        // instead of being dropped.
        _views = saved.Views?.Select(uid => _document.GetElement(uid) as View
            ?? throw new InvalidOperationException("A protected view could not be recovered after native rollback.")).ToArray();
        _latest.Restore(saved.Latest);
        _created.Restore(saved.Created);
        _scope.Restore(saved.Scope);
        _added.Restore(saved.Added);
        _modified.Restore(saved.Modified);
        _deleted.Restore(saved.Deleted);
        _qualificationFailure = saved.QualificationFailure;
        _destructiveFreshness.Restore(saved.DestructiveFreshness);
        _destructiveSettled.Restore(saved.DestructiveSettled);
        _activated.Restore(saved.Activated);
        _layerWrites.Restore(saved.LayerWrites);
    }

    /// <summary>Census of the suns whose ground plane stands on a deleted level:
    /// reported, declared by the delete, verified against this capture.</summary>
    internal Observation? CaptureSunGroundPlanesOn(IReadOnlyCollection<Level> levels,
        IReadOnlySet<long> going, Action<string> reportFailure)
    {
        // Counted on every call, including censuses that find nothing.
        SunGroundPlaneCensusCount++;
        var deletedLevels = levels.Select(level => level.Id.Value).ToHashSet();
        // Suns whose owner view is itself being deleted are excluded; only suns whose ground plane
        // level is among the deleted levels remain.
        var suns = new FilteredElementCollector(_document).OfClass(typeof(SunAndShadowSettings))
            .Cast<SunAndShadowSettings>()
            .Where(sun => !going.Contains(sun.OwnerViewId.Value)
                && SunGroundPlaneRelease.StandsOnADeletedLevel(sun.GroundPlaneLevelId.Value, deletedLevels)).ToArray();
        // Null means the delete needs no sun declaration.
        if (suns.Length == 0) return null;
        // Each sun's ground plane, so the re-check can tell the deleted level's departure
        // from any other change to the element.
        Dictionary<long, long> groundBefore = suns.ToDictionary(sun => sun.Id.Value, sun => sun.GroundPlaneLevelId.Value);
        var protectedBefore = new List<ProtectedState>();
        // Suns are frozen without their ground plane level, so its expected change does not break
        // the comparison; owners that are not views are dropped by OfType.
        protectedBefore.AddRange(suns.Select(sun => Freeze(sun, current => SunState(current, false))));
        protectedBefore.AddRange(suns.Select(sun => _document.GetElement(sun.OwnerViewId)).OfType<View>()
            .Select(view => Freeze(view, ViewState)));
        var before = protectedBefore.ToArray();
        Serilog.Log.Information("[level-delete] {Suns} sun setting(s) stand their ground plane on the deleted level(s); "
            + "the delete declares them and {Views} view(s), releasing only that ground plane",
            suns.Length, before.Length - suns.Length);
        // The verifier uses All, so it stops and reports at the first element that fails; a sun
        // must also show its ground plane cleared by the deletion relative to its recorded level.
        return new Observation(before.Select(state => state.Id).ToHashSet(), () =>
            before.All(state =>
            {
                var current = _document.GetElement(new ElementId(state.Id));
                bool verified = current is not null && current.UniqueId == state.Uid
                    && state.Read(current) == state.State
                    && (current is not SunAndShadowSettings sun
                        || SunGroundPlaneRelease.ClearedByTheDeletion(groundBefore[state.Id], sun.GroundPlaneLevelId.Value, deletedLevels));
                if (!verified) reportFailure($"The level deletion changed {current?.GetType().Name ?? "element"} {state.Id}"
                    + $"{(current is null ? "" : " '" + current.Name + "'")} beyond its sun's ground plane.");
                return verified;
            }), () => protectedBefore.Select(state =>
                _document.GetElement(new ElementId(state.Id)) is SunAndShadowSettings sun
                    ? Freeze(sun, current => SunState(current, true))
                    : Freeze(_document.GetElement(new ElementId(state.Id)), state.Read)).ToArray(), before);
    }

    /// <summary>
    /// Shared base for sun states: pinned flag, type UniqueId, parameters and storage, with no
    /// fields or schemas treated as writable.
    /// </summary>
    private string SettingsState(Element element)
    {
        // Counts each settings read, including those made through SunState.
        SunGroundPlaneReadCount++;
        return JsonSerializer.Serialize(new
        {
            pinned = element.Pinned, type = _document.GetElement(element.GetTypeId())?.UniqueId,
            parameters = ParameterStates(element, Array.Empty<ElementField>(), null, null, false),
            storage = RevitNativeMetadataState.ReadStorage(element,
                WritableIntegrationSchemas(element, Array.Empty<ElementField>()), false),
        });
    }

    /// <summary>Counts the ground plane censuses and the sun settings reads.</summary>
    internal static long SunGroundPlaneCensusCount { get; private set; }
    internal static long SunGroundPlaneReadCount { get; private set; }

    /// <summary>The sun's settings; its ground plane level only when asked for.</summary>
    private string SunState(Element element, bool withGroundPlane)
    {
        // The cast throws for any element that is not a sun; the sun properties are added as a
        // nested "sun" object on the settings JSON.
        var sun = (SunAndShadowSettings)element;
        var node = JsonNode.Parse(SettingsState(sun))!.AsObject();
        node["sun"] = JsonSerializer.SerializeToNode(new
        {
            type = sun.SunAndShadowType.ToString(), start = sun.StartDateAndTime, end = sun.EndDateAndTime,
            interval = sun.TimeInterval.ToString(), frame = sun.ActiveFrame, sunrise = sun.SunriseToSunset,
            daylight = sun.UsesDST, relative = sun.RelativeToView, altitude = sun.Altitude, azimuth = sun.Azimuth,
            groundPlane = sun.UsesGroundPlane, shared = sun.SharesSettings,
            groundLevel = withGroundPlane ? sun.GroundPlaneLevelId.Value : null as long?,
        });
        return node.ToJsonString();
    }

    /// <summary>
    /// Static, so the count is shared by all instances; TypeStateCached only adds to it on cache
    /// misses.
    /// </summary>
    internal static long NativeTypeReadCount { get; private set; }

    /// <summary>Preserves the type and Revit-owned subelements a label displays.</summary>
    internal static string TypeState(ElementType type,
        IReadOnlySet<Guid>? writableSchemas = null, bool compoundWritable = false,
        IReadOnlySet<long>? writableParameters = null)
    {
        NativeTypeReadCount++;
        // Parameters are ordered by id so the JSON is stable across reads; a parameter is flagged
        // writable only when its id is in writableParameters.
        var parameters = ((Element)type).Parameters.Cast<Parameter>().OrderBy(parameter => parameter.Id.Value)
            .Where(HoldsAuthoredState)
            .Select(parameter => ParameterState(parameter, writableParameters?.Contains(parameter.Id.Value) ?? false)).ToArray();
        // Compound structure is captured only when it is not writable and the type hosts one.
        var compound = !compoundWritable && type is HostObjAttributes structured ? CompoundState(structured) : null;
        return JsonSerializer.Serialize(new
        {
            type = type.GetType().FullName, name = ((Element)type).Name, family = (type as FamilySymbol)?.Family.UniqueId,
            parameters, compound, dimensions = (type as DimensionType) is { } dimension
                ? new { units = FormatState(dimension.GetUnitsFormatOptions()),
                    alternateUnits = FormatState(dimension.GetAlternateUnitsFormatOptions()) } : null,
            storage = RevitNativeMetadataState.ReadStorage(type, writableSchemas ?? new HashSet<Guid>(), false),
        });
    }

    private string TypeStateCached(ElementType type)
    {
        // Cached per element id under the default "full" signature.
        return CachedRead(((Element)type).Id.Value, _acceptanceReadsFresh, () => TypeState(type));
    }

    /// <summary>Reads an immutable state only when its destination will receive no write: one
    /// read serves the whole audit, while a destination that the step rewrites after this one
    /// stays live so the restore reads the bytes the step actually landed.</summary>
    private string CachedRead(long id, bool fresh, Func<string> read, string signature = "full")
    {
        // Without an active audit every call reads directly; otherwise the cache is told whether
        // the document is currently unmodifiable and whether a fresh read is required.
        NativeStateReadCache? cache = RevitDocumentWriteGuard.CurrentAudit(_document)?.ReadCache;
        return cache is null ? read()
            : cache.Read(id, signature, read, !_document.IsModifiable, fresh);
    }

    private static object? CompoundState(HostObjAttributes type)
    {
        using CompoundStructure? structure = type.GetCompoundStructure();
        // Types without a compound structure record null rather than failing.
        if (structure is null) return null;
        // A structural deck and the vertical regions are typed objects of their own that no compound
        // geometry reports; wall Sweeps and Reveals are general element children outside this type.
        if (!structure.IsVerticallyHomogeneous() || structure.HasStructuralDeck
            || type is WallType && (structure.GetWallSweepsInfo(WallSweepType.Sweep).Count != 0
            || structure.GetWallSweepsInfo(WallSweepType.Reveal).Count != 0))
            throw new InvalidOperationException("The compound type has an unqualified vertical or structural deck definition.");
        return new
        {
            vertical = structure.IsVerticallyCompound,
            deck = structure.HasStructuralDeck, structural = structure.StructuralMaterialIndex,
            verticalCompound = structure.IsVerticallyCompound ? CompoundVerticalState(structure) : null,
            variable = structure.VariableLayerIndex, layers = structure.LayerCount, end = structure.EndCap.ToString(),
            wrap = structure.OpeningWrapping.ToString(), internalShell = structure.GetNumberOfShellLayers(ShellLayerType.Interior),
            externalShell = structure.GetNumberOfShellLayers(ShellLayerType.Exterior),
            value = structure.GetLayers().Select(layer => new
            {
                id = layer.LayerId, cap = layer.LayerCapFlag, width = layer.Width,
                priority = RevitCompoundLayerPriority.Read(layer), material = layer.MaterialId.Value,
                function = layer.Function.ToString(), deck = layer.DeckProfileId.Value,
                deckSide = layer.DeckEmbeddingType.ToString(),
            }).ToArray(),
        };
    }

    /// <summary>
    /// Region and extendable ids are sorted, so the state does not depend on the order the API
    /// returns them.
    /// </summary>
    private static object CompoundVerticalState(CompoundStructure structure) => new
    {
        sample = structure.SampleHeight,
        cutoff = structure.CutoffHeight,
        extendableBelow = structure.GetExtendableRegionIds(true).Order().ToArray(),
        extendableAbove = structure.GetExtendableRegionIds(false).Order().ToArray(),
        regions = structure.GetRegionIds().Order().Select(id =>
        {
            // Only rectangular regions are recorded, as their UV envelope; any other shape throws.
            if (!structure.IsRectangularRegion(id))
                throw new InvalidOperationException("The compound type has an unqualified nonrectangular region.");
            using var bounds = structure.GetRegionEnvelope(id);
            return new { id, layer = structure.GetLayerAssociatedToRegion(id), minimum = new[] { bounds.Min.U, bounds.Min.V },
                maximum = new[] { bounds.Max.U, bounds.Max.V } };
        }).ToArray(),
    };

    /// <summary>Preserves every property of a format so the fallback markers are unnecessary.</summary>
    private static object FormatState(FormatOptions options)
    {
        // A format that uses the defaults records only that flag; the options object is disposed
        // after reading.
        using (options) return options.UseDefault ? (object)new { options.UseDefault } : new
        {
            options.UseDefault, options.Accuracy, options.UseDigitGrouping, options.UsePlusPrefix,
            options.SuppressSpaces, options.SuppressLeadingZeros, options.SuppressTrailingZeros,
            rounding = options.RoundingMethod.ToString(),
            unit = options.GetUnitTypeId().TypeId, symbol = options.GetSymbolTypeId().TypeId,
        };
    }

    private object? TagState(Element element, IReadOnlyCollection<ElementField> fields)
    {
        // Non-tags return null; an orphaned tag throws instead of producing a state.
        if (element is not IndependentTag tag) return null;
        if (tag.IsOrphaned)
            throw new InvalidOperationException("An orphaned tag has no qualified reference preservation profile.");
        // .NET enumeration order is not a Revit state: sort by the serialized stable form before pairing.
        bool follows = NativeStateReleases.PlanPosition(fields);
        // Elbow and free end are recorded per reference, only when the tag has a leader.
        var references = tag.GetTaggedReferences()
            .Select(reference => new
            {
                stable = reference.ConvertToStableRepresentation(_document),
                value = follows ? ReferenceIdentity(reference) : ReferenceState(reference),
                elbow = !follows && tag.HasLeader && tag.HasLeaderElbow(reference) ? Point(tag.GetLeaderElbow(reference)) : null,
                end = !follows && tag.HasLeader && tag.LeaderEndCondition == LeaderEndCondition.Free
                    ? Point(tag.GetLeaderEnd(reference)) : null,
            }).OrderBy(reference => reference.stable).ToArray();
        return new
        {
            orphaned = tag.IsOrphaned, references, head = follows ? null : Point(tag.TagHeadPosition),
            leader = tag.HasLeader, orientation = tag.TagOrientation.ToString(),
            end = tag.HasLeader ? tag.LeaderEndCondition.ToString() : null,
        };
    }

    private static object? DimensionState(Element element, bool measurementFollows)
    {
        // SpotDimension is tested first because it is also a Dimension and would otherwise take
        // the general path.
        if (element is SpotDimension spot) return SpotState(spot);
        if (element is not Dimension dimension) return null;
        // Throws only when the measurement must be kept and the references are both unavailable
        // and empty.
        if (!measurementFollows && !dimension.AreReferencesAvailable && dimension.References.Size == 0)
            throw new InvalidOperationException("The dimension's native references cannot currently be resolved.");
        return ReadDimensionProperties(dimension, measurementFollows);
    }

    /// <summary>
    /// The leader end needs a leader; the shoulder needs both a leader and a shoulder.
    /// </summary>
    private static object SpotState(SpotDimension spot) => new
    {
        origin = Point(spot.Origin), text = Point(spot.TextPosition),
        leader = spot.HasLeader, end = spot.HasLeader ? Point(spot.LeaderEndPosition) : null,
        shoulder = spot.HasLeader && spot.LeaderHasShoulder ? Point(spot.LeaderShoulderPosition) : null,
    };
}
