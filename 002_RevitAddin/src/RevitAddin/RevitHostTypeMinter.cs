using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Gets the element onto the type the design names, as exactly as Revit will admit.
/// </summary>
/// <remarks>
/// Three steps, and the order is why there are three.
/// First, re-use a type the design <i>names</i>, if one is standing: re-duplicating it
/// every push mints a row per push, and names change with every value on a design that
/// animates, so the project's type list fills with one-use rows.
/// Second, re-use a type of the design's own whose core boundary a person set.
/// Third, mint one, named by <see cref="MintedHostTypeName"/>, as twin of the type the
/// element stands on, with the design's layers rebuilt onto it (see
/// <see cref="RevitCompoundStructureRebuilder"/>) or its width scaled to the design's.
/// When even the duplicate cannot be made, the element keeps its type and
/// <see cref="HostTypeChoice.MintFailed"/> is set: a fall-back to the base type is not
/// a minted type, and calling it one would be a lie.
/// </remarks>
internal static class RevitHostTypeMinter
{
    /// <summary>
    /// How close a type's width must be to the target for it to count as already
    /// matching.
    /// </summary>
    public const double ThicknessToleranceMeters = 0.001; // 1mm

    /// <summary>
    /// Chooses the element's type for the design's layers and thickness — re-using a
    /// standing match, else minting one and leaving the outcome named, else keeping it.
    /// </summary>
    /// <remarks>
    /// Called from inside the write transaction.
    /// </remarks>
    public static HostTypeChoice ResolveForThickness<TType>(
        Document doc, TType baseType, string elementNoun, string nameDiscriminator,
        ILayeredHostCommand design, CoreBoundaryPlan? lastWrittenBoundary, ILogger log,
        IInapplicableIntentSink sink, HostTypesByName? types = null)
        where TType : HostObjAttributes
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(baseType);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(log);

        // Layer count decides the path throughout: with layers, the build-up is compared and
        // rebuilt; without, only the width is.
        var layers = design.Layers;
        var thicknessMeters = design.ThicknessMeters;
        var hasLayers = layers.Count > 0;

        // Step 0, adoption, runs before everything below, including the keep-as-is exit: a
        // design that names a type resolves on it or says why it could not — never on
        // whatever the element happened to stand on.
        //
        // And before step 1's reuse, which picks by name and so could match a second type
        // that happens to share a bare name. The adopted type is already exactly what the
        // design asks for.
        if (AdoptableNamedType(doc, typeof(TType), design, types) is TType adopted)
        {
            log.Debug("forward apply: {Source} lands on the {Noun} type the design names, {Type}, as it is",
                design.SourceName, elementNoun.ToLowerInvariant(), adopted.Name);
            return HostTypeChoice.Adopted(adopted.Id);
        }

        // Nothing to act on and no orientation; keep the existing type untouched.
        if (thicknessMeters <= 0 && !hasLayers)
        {
            return HostTypeChoice.Kept(baseType.Id);
        }

        // The base type already satisfies the design's thickness — nothing to do.
        if (!hasLayers && ThicknessMatches(baseType, thicknessMeters))
        {
            return HostTypeChoice.Kept(baseType.Id);
        }

        // The design's stated core is part of the candidate names, so designs that differ only in
        // core placement do not share a minted type.
        var pick = PickMinted<TType>(doc, elementNoun, nameDiscriminator, design, design.StatedCore, types);
        var mintName = pick.Mint;

        // First, a type the design names that is already standing. Re-writing its
        // boundary is a no-op when the boundary already matches.
        var reusableNamed = pick.Reuse is { } reuseName ? FindByName<TType>(doc, reuseName, types) : null;
        if (reusableNamed is not null)
        {
            // Only a design with layers has a boundary to repair; a thickness-only design reuses
            // the named type as it stands.
            if (hasLayers)
            {
                RevitCompoundStructureRebuilder.RepairOwnedBoundary(
                    reusableNamed, design, lastWrittenBoundary, log);
            }
            return HostTypeChoice.Kept(reusableNamed.Id);
        }

        // Second, a type of the design's own whose CORE BOUNDARY a person set. Its layer
        // WIDTHS are somebody else's choice and are left alone.
        if (ReuseCoreFree<TType>(
                doc, elementNoun, nameDiscriminator, design, lastWrittenBoundary, log,
                types) is { } shared)
        {
            return HostTypeChoice.Kept(shared.Id);
        }

        // Third, mint it.
        var typeId = Duplicate(baseType, mintName, elementNoun, design, log, sink, out var structureRebuilt);
        // The failure has already been logged and reported by the duplicate step. Falling back
        // marks the choice as a failed mint, not a new type.
        if (typeId is null)
        {
            return HostTypeChoice.FellBack(baseType.Id);
        }
        // The mint is stamped before it is returned, while the transaction that created it is
        // still open.
        RevitHostTypeProvenance.StampDuplicate(typeId, design);
        // Registering the mint lets later lookups through the same index find it by name without
        // re-indexing the project.
        types?.Register(typeof(TType), typeId);
        // The rebuilt flag tells the boundary report that the structure is the design's own, so
        // there is nothing left to report.
        return new HostTypeChoice(typeId.Id, structureRebuilt, IsAdopted: false);
    }

    /// <summary>
    /// Re-types a standing element in place for the design's layers and thickness,
    /// when it does not already satisfy them, and does nothing when it does.
    /// </summary>
    /// <remarks>
    /// A re-used type keeps its ID; a minted one
    /// (<see cref="ResolveForThickness"/>) is assigned by swapping the element's type,
    /// which Revit permits for compatible families and which preserves the element.
    /// </remarks>
    /// <returns>
    /// <see cref="UpdateOutcome.Updated"/> when it re-typed, <see cref="UpdateOutcome.Unchanged"/>
    /// when the type it stands on already fits,
    /// <see cref="UpdateOutcome.UpdatedLoosingEquality"/> when it needed a re-type but could not take one.
    /// </returns>
    public static UpdateOutcome RetypeInPlace<TType>(
        HostObject element, string elementNoun, string nameDiscriminator,
        ILayeredHostCommand target, CoreBoundaryPlan? lastWritten, ILogger log,
        IInapplicableIntentSink sink, Action<ElementId>? retype = null,
        TType structureBase = default!)
        where TType : HostObjAttributes
    {
        var doc = element.Document;
        // An element whose type is not of the expected class is left alone and reported Unchanged,
        // not as a lost update.
        if (doc.GetElement(element.GetTypeId()) is not TType current)
        {
            log.Warning("forward apply: {Noun} ElementId={Id} ({Source}) has no {Class} to re-type; left as it is",
                elementNoun.ToLowerInvariant(), element.Id.Value, target.SourceName, typeof(TType).Name);
            return UpdateOutcome.Unchanged;
        }

        // Indexed once, shared by the checks and the resolution below.
        var types = new HostTypesByName(doc);

        // A type that already produces what the design asks for is the answer instead
        // of a throwaway; a re-used type keeps its thickness (this is the same
        // predicate ResolveForThickness re-uses by).
        if (Satisfies(current, target, lastWritten, types))
        {
            var adopted = Adopts(current, target);

            // An adopted named type is judged against the design only. The last-written boundary
            // applies to types this code derived.
            ReportReusedBoundary(current, target, adopted ? null : lastWritten, sink);
            if (adopted)
            {
                ReportKeptNamedTypeMaterials(current, target, sink);
            }
            return UpdateOutcome.Unchanged;
        }

        using var t = RevitDocumentWriteGuard.NewTransaction(doc,
            FennoRaTransactionName.For(TransactionOp.Update, elementNoun, target.SourceName));
        t.Start();
        var failureOptions = t.GetFailureHandlingOptions();
        // Apply failures are handled by the preprocessor rather than raised as dialogs. Clearing
        // after rollback keeps failures from a rolled-back attempt from surfacing later.
        failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
        failureOptions.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(failureOptions);
        // When the element's own type has no compound structure, the caller's structure base is
        // used as the duplicate's source instead, so the mint has layers to scale or rebuild.
        // Without a base passed in, the current type is always the source.
        var rebuildBase = structureBase is not null
                          && RevitHostTypeMinter.TryGetStructure(current) is null
            ? structureBase
            : current;
        var choice = ResolveForThickness(
            doc, rebuildBase, elementNoun, nameDiscriminator, target, lastWritten, log, sink, types);

        if (choice.MintFailed)
        {
            // Rolling back discards anything this attempt wrote before the mint failed, so the
            // element is left exactly as it stood.
            t.RollBack();
            log.Warning("forward apply: {Noun} ElementId={Id} ({Source}) needs a re-type but no satisfying type could be minted; keeping its current type",
                elementNoun.ToLowerInvariant(), element.Id.Value, target.SourceName);
            return UpdateOutcome.UpdatedLoosingEquality;
        }

        // A resolution that comes back as the type already standing is only an update
        // when that type now satisfies the design; otherwise reporting Updated would
        // claim a value that did not land.
        if (choice.TypeId == current.Id)
        {
            // The resolver can return the element's own type when a reused name is the one it
            // already carries, possibly after its boundary was rewritten. The satisfaction check
            // is repeated so a rewrite that did not converge rolls back instead of reporting
            // Updated.
            if (!Satisfies(current, target, lastWritten, types))
            {
                t.RollBack();
                log.Warning(
                    "forward apply: {Noun} ElementId={Id} ({Source}) needs a re-type for its layers/thickness but no satisfying type could be placed; keeping its current type",
                    elementNoun.ToLowerInvariant(), element.Id.Value, target.SourceName);
                return UpdateOutcome.UpdatedLoosingEquality;
            }

            // A failed commit discards the repair, so no boundary is reported and the update
            // counts as lost.
            if (t.Commit() != TransactionStatus.Committed)
            {
                return UpdateOutcome.UpdatedLoosingEquality;
            }
            ReportReusedBoundary(current, target, lastWritten, sink);
            return UpdateOutcome.Updated;
        }

        (retype ?? (id => element.ChangeTypeId(id)))(choice.TypeId);
        // The type is read back because the swap can leave the element on its old type without
        // throwing. The rollback then removes the newly minted type too.
        if (element.GetTypeId() != choice.TypeId)
        {
            t.RollBack();
            log.Warning("forward apply: {Noun} ElementId={Id} ({Source}) did not take type {TypeId}; keeping its current type",
                elementNoun.ToLowerInvariant(), element.Id.Value, target.SourceName,
                choice.TypeId.Value);
            return UpdateOutcome.UpdatedLoosingEquality;
        }
        RevitHostTypeProvenance.StampAssignment(element, target);
        log.Debug("forward apply: re-typed {Noun} ElementId={Id} ({Source}) to type {TypeId} in place",
            elementNoun.ToLowerInvariant(), element.Id.Value, target.SourceName, choice.TypeId.Value);
        if (t.Commit() != TransactionStatus.Committed)
        {
            return UpdateOutcome.UpdatedLoosingEquality;
        }
        // The placed type is new or reused, not the one last written, so its boundary is reported
        // against the design alone.
        ReportPlacedStructure(doc, choice, target, lastWritten: null, sink);
        return UpdateOutcome.Updated;
    }

    /// <summary>
    /// Reports what standing on a minted type means for the boundary, once that type is
    /// placed — its rebuild, or the structure the type brought with it.
    /// </summary>
    public static void ReportPlacedStructure(
        Document doc, HostTypeChoice choice, ILayeredHostCommand target,
        CoreBoundaryPlan? lastWritten, IInapplicableIntentSink? sink)
    {
        if (choice.StructureRebuilt)
        {
            // A rebuilt structure is the design's own layers, so the structure is reported with no
            // finding.
            sink?.ReportClean(target.SourceName, "structure");
            return;
        }

        if (doc.GetElement(choice.TypeId) is HostObjAttributes type)
        {
            // An adopted type is reported against the design alone, and a derived one also against
            // the last written boundary.
            ReportReusedBoundary(type, target, choice.IsAdopted ? null : lastWritten, sink);
            if (choice.IsAdopted)
            {
                ReportKeptNamedTypeMaterials(type, target, sink);
            }
        }
    }

    /// <summary>
    /// States the fall-back a kept named type forces on the design's own
    /// <c>family_type.material</c>, through the one finding rubric both sides share.
    /// </summary>
    public static void ReportKeptNamedTypeMaterials(
        HostObjAttributes adopted, ILayeredHostCommand target, IInapplicableIntentSink? sink)
    {
        // The named type's layers are read as they stand; a type with no readable structure passes
        // null to the shared finding.
        var finding = NamedHostTypeAdoption.MaterialsFinding(
            target, adopted.Name, RevitHostTypeStructureReader.ReadType(adopted)?.Layers);
        if (finding is not null)
        {
            sink?.Report(finding);
        }
        else
        {
            sink?.ReportClean(target.SourceName, "family_type");
        }
    }

    /// <summary>
    /// Reports a layer structure the type already carried, against the design's layers,
    /// stated core and the boundary last written.
    /// </summary>
    private static void ReportReusedBoundary(
        HostObjAttributes type, ILayeredHostCommand target, CoreBoundaryPlan? lastWritten,
        IInapplicableIntentSink? sink)
        => RevitCompoundStructureRebuilder.ReportReusedBoundary(
            type, target.SourceName, target.Layers, target.StatedCore, lastWritten, sink);

    /// <summary>
    /// Whether a type name the design states is the type the element stands on — the
    /// name alone for a thin surface type (no structure to verify), and name <i>plus</i>
    /// satisfied (<see cref="NamedHostTypeAdoption.HoldsBuildUp"/>) for a layered host,
    /// so a design that changes the build-up under the same name falls back to a derived
    /// type rather than mutating a type other elements share.
    /// </summary>
    /// <remarks>
    /// The decision itself is <see cref="NamedHostTypeAdoption.Adopts"/>'s.
    /// </remarks>
    public static bool Adopts(HostObjAttributes type, ILayeredHostCommand design)
        => NamedHostTypeAdoption.Adopts(
            design.TypeName, type.Name,
            NamedHostTypeAdoption.HoldsBuildUp(
                design,
                RevitHostTypeStructureReader.ReadType(type)?.Layers,
                ThicknessSatisfied(type, design.ThicknessMeters)));

    /// <summary>
    /// Whether the type already satisfies the thickness the design asks for: a type
    /// that carries no measurable structure is not re-minted <i>for</i> the thickness.
    /// </summary>
    public static bool ThicknessSatisfied(HostObjAttributes type, double thicknessMeters)
        => thicknessMeters <= 0
           || !HasMeasurableThickness(type)
           || ThicknessMatches(type, thicknessMeters);

    /// <summary>
    /// The shared, core-free type a wall <i>moved</i> onto, when one exists and its
    /// core boundary was something a person set.
    /// </summary>
    /// <remarks>
    /// Placement: <paramref name="design"/>'s stated core against the <i>live</i>
    /// boundary of the type, as Revit would have drawn the design's layers.
    /// </remarks>
    private static TType? ReuseCoreFree<TType>(
        Document doc, string elementNoun, string nameDiscriminator,
        ILayeredHostCommand design, CoreBoundaryPlan? lastWrittenCore, ILogger log,
        HostTypesByName types)
        where TType : HostObjAttributes
    {
        // This pick passes default stated counts where the resolver passes the design's stated
        // core. The name it returns is the core-free type, minted without a stated core, which
        // other designs can share.
        if (design.Layers.Count == 0
            || !design.StatedCore.StatesBoundary
            || PickMinted<TType>(
                   doc, elementNoun, nameDiscriminator, design,
                   default, types).Reuse is not { } sharedName
            || FindByName<TType>(doc, sharedName, types) is not { } shared)
        {
            return null;
        }

        // Placement is the person's only while the design is silent on it. A design
        // that MOVED the core asked for its own line, and the shared core-free type
        // cannot answer it.
        if (RevitCompoundStructureRebuilder.OwnedLiveBoundary(shared, design.Layers) is not { } live)
        {
            return null;
        }

        // Core boundary placement is computed against the running Revit, read from its version
        // number.
        var yearMax = CoreBoundaryYearLimits.TryParseYear(doc.Application.VersionNumber);
        // Two as-built plans are built, one with the design's stated core and one with none. The
        // shared type is reused only when its live boundary, both plans and the last write pass
        // the check.
        var past = CoreBoundaryApplication.AsBuilt(
            design.Layers, design.StatedCore, yearMax);
        if (!CoreBoundaryApplication.ReusesCoreFreeMint(
                live, past, lastWrittenCore,
                CoreBoundaryApplication.AsBuilt(design.Layers, default, yearMax)))
        {
            return null;
        }

        log.Debug(
            "forward apply: {Source} reuses {Noun} type {Type}, whose core boundary a person set",
            design.SourceName, elementNoun.ToLowerInvariant(), shared.Name);
        // The shared type is returned as found. Its layer widths are left as they stand, and only
        // its boundary was compared.
        return shared;
    }

    /// <summary>Whether the type carries a compound structure we can read a width from.</summary>
    public static bool HasMeasurableThickness(HostObjAttributes type)
        => TryGetStructure(type) is not null;

    /// <summary>
    /// Whether the type's compound structure is as wide as the design asks. A type with
    /// no measurable structure is not "matching" — the caller must mint or fall back.
    /// </summary>
    public static bool ThicknessMatches(HostObjAttributes type, double thicknessMeters)
        => TryGetStructure(type) is { } structure
           && Math.Abs(RevitCreatorSupport.Meters(structure.GetWidth()) - thicknessMeters) <= ThicknessToleranceMeters;

    /// <summary>
    /// Whether a standing element needs no work for this design — already its named
    /// type's own, or on <i>a</i> type that reproduces what the design asks for at that
    /// type's own identity.
    /// </summary>
    /// <remarks>
    /// A type the design names that is adoptable elsewhere means the element does not
    /// stand on the type the design asks for, so only the name-less comparison is
    /// trusted when no such type exists.
    /// Layered hosts carry the build-up as well, and derived type names omit layers, so
    /// the structure is checked too — a design that changed thickness alone must not
    /// look converged against a type named for the values it replaced.
    /// </remarks>
    public static bool Satisfies(
        HostObjAttributes current, ILayeredHostCommand design,
        CoreBoundaryPlan? lastWritten, HostTypesByName? types = null)
        => Adopts(current, design)
           || (AdoptableNamedType(
                   current.Document, current.GetType(), design, types) is null
               && CompoundStructurePlan.LayerSignatureSatisfied(
                   current.Name, design.Layers,
                   RevitCompoundStructureRebuilder.OwnedLiveBoundary(
                       current, design.Layers),
                   design.StatedCore,
                   CoreBoundaryYearLimits.TryParseYear(current.Document.Application.VersionNumber),
                   lastWritten)
               && (design.Layers.Count > 0 || ThicknessSatisfied(current, design.ThicknessMeters)));

    /// <summary>
    /// How well a standing element satisfies what the design asks of it, read from the
    /// one <see cref="Satisfies"/> — the verdict and the comparison this reports on are
    /// the same thing.
    /// </summary>
    public static FieldMatch TypeMatch(
        HostObject element, ILayeredHostCommand target, UpdateContext context,
        HostTypesByName types)
    {
        var doc = element.Document;
        // An element whose type is not a layered host type cannot be compared, and this throws
        // rather than reporting a match.
        var current = doc.GetElement(element.GetTypeId()) as HostObjAttributes
                      ?? throw new InvalidOperationException(
                          $"element {element.Id.Value} stands on no layered type");

        // The last written boundary is looked up against this element's own type, so the
        // comparison uses the core this code last wrote there.
        var lastWritten = LastWrittenBoundary(element, target, context);
        if (Satisfies(current, target, lastWritten, types))
        {
            return FieldMatch.Satisfied;
        }

        // What was last pushed onto the element counts too: either Revit already shows
        // that write, or the standing type still satisfies the previous design.
        return context.RevitShowsLastWrite
               || SatisfiesLastWrite(element, current, target, context, types)
            ? FieldMatch.SatisfiedByLastWrite
            : FieldMatch.NotVerifiable;
    }

    /// <summary>
    /// The core boundary last written for this element's own type, as
    /// <see cref="CoreBoundaryApplication"/>'s record holds it.
    /// </summary>
    public static CoreBoundaryPlan? LastWrittenBoundary(
        HostObject element, ILayeredHostCommand design, UpdateContext context)
        => CoreBoundaryApplication.LastWrittenBoundary(
            design, context,
            CoreBoundaryYearLimits.TryParseYear(element.Document.Application.VersionNumber),
            RevitCompoundStructureRebuilder.OwnedLiveBoundaryOfTypeOf(element, design.Layers));

    /// <summary>
    /// Whether the standing element satisfies what was last pushed onto it, at
    /// the same standard as the design itself (<see cref="TypeMatch"/> is the
    /// only caller).
    /// </summary>
    private static bool SatisfiesLastWrite(
        HostObject element, HostObjAttributes current, ILayeredHostCommand target,
        UpdateContext context, HostTypesByName types)
        => context.LastWritten is ILayeredHostCommand previous
           && previous.GetType() == target.GetType()
           && Satisfies(current, previous, LastWrittenBoundary(element, previous, context), types);

    /// <summary>
    /// The named type the DESIGN's <c>family_type.type_name</c> picks, when one exists
    /// and already satisfies the design.
    /// </summary>
    /// <remarks>
    /// Unsatisfying standing types of the same name do not win: a named type that does
    /// not say the same thing as <b>this</b> design is a non-match, so the minter falls
    /// back to deriving rather than mutating a type other elements depend on.
    /// </remarks>
    internal static HostObjAttributes? AdoptableNamedType(
        Document doc, Type typeClass, ILayeredHostCommand design,
        HostTypesByName? types = null)
    {
        // A design with no type name has nothing to adopt, which lets the derived reuse and
        // minting steps run.
        if (design.TypeName.IsEmpty)
        {
            return null;
        }
        // Several types can share a name; the first one that the design adopts wins, and a name
        // with none adoptable yields null.
        return (types ?? new HostTypesByName(doc)).Named(typeClass, design.TypeName)
            .FirstOrDefault(type => Adopts(type, design));
    }

    /// <summary>
    /// Whether <paramref name="current"/> carries a name the design asks for <i>other</i>
    /// than the one it carries, and a type of that name is adoptable.
    /// </summary>
    internal static bool AdoptsAnotherType(
        HostObjAttributes current, ILayeredHostCommand design, HostTypesByName types)
        => !design.TypeName.IsEmpty
           && !RevitName.FromDsl(current.Name).Equals(design.TypeName)
           && AdoptableNamedType(current.Document, current.GetType(), design, types) is not null;

    /// <summary>
    /// Duplicates <paramref name="source"/> under a new name, synthesizing a
    /// single-material layer when the source type carries no compound structure to
    /// widen. Returns <c>null</c> when the duplicate cannot be made.
    /// </summary>
    private static TType? Duplicate<TType>(
        TType source, string name, string elementNoun, ILayeredHostCommand design,
        ILogger log, IInapplicableIntentSink? sink, out bool structureRebuilt)
        where TType : HostObjAttributes
    {
        structureRebuilt = false;
        var thicknessMeters = design.ThicknessMeters;
        var sourceName = design.SourceName;
        var layers = design.Layers;
        var stated = design.StatedCore;

        try
        {
            // Any throw here, such as a name already in use, lands in the catch below. The
            // family_type is reported as inapplicable, and the caller falls back to the base type.
            var typeId = (TType)source.Duplicate(name);

            // The design's own layers before a thickness shortcut: a design that says
            // what is built is not described by its WIDTH alone.
            if (layers.Count > 0
                && RevitCompoundStructureRebuilder.TryRebuild(typeId, layers, log, sourceName, sink, stated))
            {
                // A successful rebuild returns here and skips the width scaling, which would undo
                // the design's own layer widths.
                structureRebuilt = true;
                log.Debug("forward apply: rebuilt {Count}-layer compound structure on {Noun} type {Type} for {Source}",
                    layers.Count, elementNoun.ToLowerInvariant(), name, sourceName);
                return typeId;
            }

            // Otherwise the source's existing layers are scaled to the target width,
            // or a single layer is synthesized when the source has none to scale.
            var widthMeters = CompoundStructurePlan.BuildableWidthMeters(layers, thicknessMeters);
            var structure = TryGetStructure(typeId);
            var structureWidth = structure?.GetWidth() ?? 0.0;
            // The 1e-9 floor keeps the ratio from dividing by zero. A structure that reads zero
            // wide is handled like a missing one, and a single layer is synthesized instead.
            if (structure is not null && structureWidth > 1e-9)
            {
                // Revit reports widths in feet, so the target is converted before dividing. For
                // example, a 0.2 m structure widened to 0.3 m gives a ratio of 1.5, and a 0.1 m
                // layer becomes 0.15 m. Zero-width layers are skipped and stay zero, so the scaled
                // total lands on the target.
                var ratio = RevitCreatorSupport.Feet(widthMeters) / structureWidth;
                for (var i = 0; i < structure.LayerCount; i++)
                {
                    var lw = structure.GetLayerWidth(i);
                    if (lw > 0)
                    {
                        structure.SetLayerWidth(i, lw * ratio);
                    }
                }

                // The layer widths were edited on the structure object read above. The type only
                // holds them once the structure is set back.
                typeId.SetCompoundStructure(structure);
            }
            else if (!TrySynthesizeSingleLayer(typeId, widthMeters, elementNoun, sourceName, log))
            {
                // An element type with no compound structure only accepts a thickness
                // once one has been synthesized; when that fails the miss is reported,
                // not silent.
                log.Warning("forward apply: {Noun} type {Type} has no measurable layer structure and would not accept a synthesized one; thickness {Thickness}m NOT applied ({Source})",
                    elementNoun.ToLowerInvariant(), name, thicknessMeters, sourceName);
                // The duplicate is still returned and placed at the source's width; only the
                // thickness miss is reported.
                sink?.Report(new InapplicableIntent(
                    sourceName, "thickness", $"{thicknessMeters} m", "(type has no measurable structure)",
                    $"{elementNoun.ToLowerInvariant()} type carries no compound structure — thickness not applied",
                    "high"));
            }

            log.Debug("forward apply: duplicated {Noun} type {Base} -> {Duplicate} (thickness={Thickness}m) for {Source}",
                elementNoun.ToLowerInvariant(), source.Name, name, thicknessMeters, sourceName);
            return typeId;
        }
        catch (Exception ex)
        {
            // The warning carries the attempted name and the base type, and the element stays on
            // the base type.
            log.Warning(ex, "forward apply: could not duplicate {Noun} type {Base} as {Name} ({Source}); keeping type as-is",
                elementNoun.ToLowerInvariant(), source.Name, name, sourceName);
            sink?.Report(new InapplicableIntent(
                sourceName, "family_type", name, source.Name,
                $"could not duplicate {elementNoun.ToLowerInvariant()} type: {ex.Message}", "high"));
            return null;
        }
    }

    /// <summary>
    /// Gives a structure-less type a single structural layer <paramref name="targetMeters"/>
    /// wide, so the duplicate carries the requested thickness. Returns <c>false</c> when
    /// the type refuses a structure or does not read it back.
    /// </summary>
    private static bool TrySynthesizeSingleLayer(
        HostObjAttributes type, double targetMeters, string elementNoun,
        string sourceName, ILogger log)
    {
        // A zero or negative target gets no synthesized layer, and the caller reports the
        // thickness as not applied.
        if (targetMeters <= 0)
        {
            return false;
        }

        try
        {
            var structure = CompoundStructure.CreateSimpleCompoundStructure(
                new[] { new CompoundStructureLayer(
                    RevitCreatorSupport.Feet(targetMeters),
                    MaterialFunctionAssignment.Structure,
                    ElementId.InvalidElementId) });
            // Only wall types keep the default end-cap condition; every other type is given none.
            if (type is not WallType)
            {
                structure.EndCap = EndCapCondition.NoEndCap;
            }
            type.SetCompoundStructure(structure);
            // The write raises nothing, so read back what Revit stored rather than
            // reporting the structure applied, compared with the mint's own tolerance.
            if (!ThicknessMatches(type, targetMeters))
            {
                log.Warning("forward apply: synthesized structure on {Noun} type {Type} did not read back at {Target}m ({Source})",
                    elementNoun.ToLowerInvariant(), type.Name, targetMeters, sourceName);
                return false;
            }
            // Reaching this line means the stored structure read back within the 1 mm tolerance.
            log.Debug("forward apply: synthesized a single {Target}m structural layer on {Noun} type {Type} (the base type carried none) for {Source}",
                targetMeters, elementNoun.ToLowerInvariant(), type.Name, sourceName);
            return true;
        }
        catch (Exception ex)
        {
            log.Warning(ex, "forward apply: {Noun} type {Type} refused a synthesized single-layer structure ({Source})",
                elementNoun.ToLowerInvariant(), type.Name, sourceName);
            return false;
        }
    }

    /// <summary>
    /// Decides what <see cref="ResolveForThickness"/> re-uses and mints, from the
    /// design alone (<see cref="MintedHostTypeName.Candidates"/>), with a reader
    /// that reports the width each standing candidate type carries.
    /// </summary>
    private static HostTypePick PickMinted<TType>(
        Document doc, string elementNoun, string nameDiscriminator, ILayeredHostCommand design,
        StatedShellCounts stated, HostTypesByName? types)
        where TType : HostObjAttributes
        => MintedHostTypeName.Pick(
            MintedHostTypeName.Candidates(
                elementNoun, nameDiscriminator, design.Layers, design.ThicknessMeters, stated,
                RevitProjectUnitsReader.MintsInInches(doc)),
            name => FindByName<TType>(doc, name, types) is { } standing
                ? new HostTypeWidth(TryGetStructure(standing) is { } structure
                    ? RevitCreatorSupport.Meters(structure.GetWidth())
                    : null)
                : null,
            CompoundStructurePlan.BuildableWidthMeters(design.Layers, design.ThicknessMeters),
            ThicknessToleranceMeters);

    /// <summary>
    /// Finds a project type of the given class by exact name. With a
    /// <paramref name="types"/> index this reads the cached name band instead of walking
    /// the collector per lookup.
    /// </summary>
    private static TType? FindByName<TType>(
        Document doc, string name, HostTypesByName? types = null)
        where TType : HostObjAttributes
        => types is null
            ? new FilteredElementCollector(doc).OfClass(typeof(TType)).Cast<TType>()
                .FirstOrDefault(t => t.Name == name)
            : types.Named(typeof(TType), RevitName.FromDsl(name)).OfType<TType>()
                .FirstOrDefault(t => t.Name == name);

    /// <summary>
    /// Reads an element type's compound structure, or <c>null</c> when the type
    /// carries none — the case Revit answers by throwing rather than by returning null.
    /// </summary>
    internal static CompoundStructure? TryGetStructure(HostObjAttributes type)
    {
        // Only Revit's application exception is read as "no structure"; any other exception
        // propagates to the caller.
        try
        {
            return type.GetCompoundStructure();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }
}
