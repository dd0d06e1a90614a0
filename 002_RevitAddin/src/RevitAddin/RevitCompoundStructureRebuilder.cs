using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Applies a DSL layer stack and its core boundary to a Revit host type's
/// compound structure. The boundary decision itself lives in
/// <c>Core.CoreBoundaryApplication</c>.
/// </summary>
internal static class RevitCompoundStructureRebuilder
{
    // Revit's internal length unit is the foot.
    private const double FeetPerMeter = RevitLengthUnits.FeetPerMeter;

    /// <summary>
    /// Forward-apply a DSL layer stack onto a Revit host type.
    ///
    /// The compound structure is rebuilt to mirror the planned layers one-for-one:
    /// each layer receives its material, function and width. The core boundary is
    /// then set, kept or declined as <c>Core.CoreBoundaryApplication</c> decides,
    /// and a declined boundary is logged and reported to the sink.
    /// </summary>
    /// <returns>false when the per-layer plan is not buildable or Revit rejected the
    /// structure — the caller falls back to proportional scaling.</returns>
    public static bool TryRebuild(
        HostObjAttributes type,
        IReadOnlyList<MaterialLayerSpec> dslLayers,
        ILogger log,
        string sourceName,
        IInapplicableIntentSink? sink = null,
        StatedShellCounts stated = default)
    {
        // A null plan means some non-membrane layer has zero or negative width. This is reported
        // before any Revit call, and the caller falls back to proportional scaling.
        IReadOnlyList<CompoundLayerPlan>? plan = CompoundStructurePlan.Build(dslLayers);
        if (plan is null)
        {
            ReportFlattened(sink, type, dslLayers.Count, sourceName,
                "a non-membrane layer has non-positive width, so the per-layer plan is not buildable");
            return false;
        }

        try
        {
            Document document = type.Document;
            var layers = new List<CompoundStructureLayer>(plan.Count);
            foreach (CompoundLayerPlan layer in plan)
            {
                ElementId materialId = RevitMaterialResolver.ResolveOrCreate(
                    document, layer.MaterialName, layer.Appearance);
                // Widths are converted from metres to Revit's internal feet, so 0.2 m becomes
                // about 0.656 ft. The function value is cast straight to Revit's enum, so its
                // numbers must match MaterialFunctionAssignment.
                layers.Add(new CompoundStructureLayer(
                    layer.WidthMeters * FeetPerMeter, (MaterialFunctionAssignment)layer.FunctionAssignment, materialId));
            }

            var revitStructure = CompoundStructure.CreateSimpleCompoundStructure(layers);

            // Wall types keep their own end-cap condition.
            if (type is not WallType)
                revitStructure.EndCap = (EndCapCondition)3;

            // The application's version number is parsed as a year for the boundary limits; when
            // it cannot be parsed the year is null.
            int? savedYear = CoreBoundaryYearLimits.TryParseYear(
                type.Document.Application.VersionNumber);
            CoreBoundaryDecision decision = CoreBoundaryApplication.Decide(dslLayers, stated, savedYear);
            switch (decision.Outcome)
            {
                // Apply with a null plan does not match here and falls through to the default
                // case.
                case CoreBoundaryOutcome.Apply when decision.Plan is { } applicable:
                    revitStructure.SetNumberOfShellLayers(
                        ShellLayerType.Exterior, applicable.ExteriorShellLayers);
                    revitStructure.SetNumberOfShellLayers(
                        ShellLayerType.Interior, applicable.InteriorShellLayers);
                    break;
                case CoreBoundaryOutcome.Keep:
                    log.Debug(
                        "forward apply: {Count}-layer assembly for {Source} keeps every layer in the core: {Detail}",
                        dslLayers.Count, sourceName, decision.Detail);
                    break;
                case CoreBoundaryOutcome.Decline:
                    log.Warning(
                        "forward apply: {Count}-layer assembly for {Source} keeps every layer, but its core boundary was declined: {Detail}",
                        dslLayers.Count, sourceName, decision.Detail);
                    sink?.Report(CompoundStructureRebuildFinding.CoreBoundaryNotApplied(
                        sourceName, dslLayers.Count, decision.Detail,
                        decision.DroppedStatedBoundary, decision.Cure));
                    break;
                default:
                    log.Warning(
                        "forward apply: {Count}-layer assembly for {Source} got decision {Outcome} with no applicable plan or reason — the boundary was skipped",
                        dslLayers.Count, sourceName, decision.Outcome);
                    break;
            }

            // Keep, Decline and the default case still write the structure with no shell counts
            // set, so every layer stays in the core, as their log messages state.
            type.SetCompoundStructure(revitStructure);
            return true;
        }
        catch (Exception exception)
        {
            // Any failure in the rebuild, including Revit rejecting the structure, ends here and
            // returns false, so the caller scales proportionally instead.
            log.Warning(
                exception,
                "forward apply: per-layer compound-structure rebuild rejected for type {Type}; falling back to proportional scaling ({Source})",
                type.Name, sourceName);
            // The built count is read from the type as it stands after the failed attempt.
            ReportFlattened(sink, type, dslLayers.Count, sourceName, exception.Message);
            return false;
        }
    }

    /// <summary>
    /// The exterior and interior shell-layer counts recorded on the structure.
    /// </summary>
    internal static CoreBoundaryPlan ShellCounts(CompoundStructure structure)
        => new(
            structure.GetNumberOfShellLayers(ShellLayerType.Exterior),
            structure.GetNumberOfShellLayers(ShellLayerType.Interior));

    /// <summary>
    /// The core boundary recorded on the host's own live compound structure —
    /// present ONLY when the live structure carries this element-set's layer
    /// stack (<see cref="NamedHostTypeAdoption.HoldsLayers"/>). A type holding a
    /// different stack returns null.
    /// </summary>
    internal static CoreBoundaryPlan? OwnedLiveBoundary(
        HostObjAttributes type, IReadOnlyList<MaterialLayerSpec> dslLayers)
    {
        // An empty layer stack never reads the structure and yields no boundary.
        CompoundStructure? structure = dslLayers.Count == 0
            ? null
            : RevitHostTypeMinter.TryGetStructure(type);
        if (structure is null)
        {
            return null;
        }

        // Compared by width and function; material names are not read back.
        var readBack = structure.GetLayers().Select(layer => ReadMaterialLayer.FromHost(
            string.Empty,
            layer.Width / FeetPerMeter,
            (int)layer.Function)).ToList();

        // Shell counts are returned only when the live layers match the stack by width and
        // function.
        return NamedHostTypeAdoption.HoldsLayers(dslLayers, readBack, false)
            ? ShellCounts(structure)
            : null;
    }

    /// <summary>
    /// <see cref="OwnedLiveBoundary(HostObjAttributes,IReadOnlyList{MaterialLayerSpec})"/> through
    /// the type of the given element, or — when no element is given — of the
    /// element the update context records as replaced.
    /// </summary>
    internal static CoreBoundaryPlan? OwnedLiveBoundaryOfTypeOf(
        Document doc, UpdateContext context, HostObject? element,
        IReadOnlyList<MaterialLayerSpec> dslLayers)
    {
        HostObject? target = element;
        // An explicit element takes precedence over the replaced element. A replaced element that
        // is missing or not a HostObject leaves target null.
        if (target is null && context.ReplacedElementId is { } replacedId)
        {
            target = doc.GetElement(new ElementId(replacedId)) as HostObject;
        }

        return OwnedLiveBoundaryOfTypeOf(target, dslLayers);
    }

    internal static CoreBoundaryPlan? OwnedLiveBoundaryOfTypeOf(
        HostObject? element, IReadOnlyList<MaterialLayerSpec> dslLayers)
    {
        // No element, or its type is gone: no structure stands.
        if (element?.Document.GetElement(element.GetTypeId()) is not HostObjAttributes hostType)
        {
            return null;
        }

        return OwnedLiveBoundary(hostType, dslLayers);
    }

    /// <summary>
    /// Reports the core boundary of a reused type. When the live boundary
    /// settles the decision the structure is reported clean; otherwise the
    /// reuse decision chooses between a not-moved and a held-in-Revit finding.
    /// </summary>
    internal static void ReportReusedBoundary(
        HostObjAttributes type, string? sourceName,
        IReadOnlyList<MaterialLayerSpec> dslLayers, StatedShellCounts stated,
        CoreBoundaryPlan? lastWritten, IInapplicableIntentSink? sink)
    {
        // With no sink there is nothing to report. Without an owned live boundary, no finding is
        // made either.
        if (sink is null || OwnedLiveBoundary(type, dslLayers) is not { } liveBoundary)
        {
            return;
        }

        CoreBoundaryDecision decision = CoreBoundaryApplication.Decide(
            dslLayers, stated, CoreBoundaryYearLimits.TryParseYear(type.Document.Application.VersionNumber));
        // When the live boundary already satisfies the decision, the structure is reported clean
        // and no reuse finding is made.
        if (CoreBoundaryApplication.Settles(decision, liveBoundary))
        {
            sink.ReportClean(sourceName, "structure");
            return;
        }

        // A decision without a plan (Keep or Decline) counts as wanting no shell layers, (0, 0),
        // meaning every layer sits in the core.
        CoreBoundaryPlan wanted = decision.Plan ?? new CoreBoundaryPlan(0, 0);
        // Any other reuse outcome reports nothing.
        switch (CoreBoundaryApplication.DecideReuse(liveBoundary, wanted, lastWritten))
        {
            case CoreBoundaryReuse.PickOverridden:
                sink.Report(CompoundStructureRebuildFinding.CoreBoundaryNotMoved(
                    sourceName, liveBoundary, wanted, stated.StatesBoundary));
                break;
            case CoreBoundaryReuse.YieldToLaterWriter:
                sink.Report(CompoundStructureRebuildFinding.CoreBoundaryHeldInRevit(
                    sourceName, liveBoundary, wanted, lastWritten));
                break;
        }
    }

    /// <summary>
    /// Repair a core boundary Revit moved off its wanted value on a type whose
    /// live layers match the design: when the reuse decision says the boundary
    /// was overridden, the wanted counts are written back in place.
    /// </summary>
    internal static bool RepairOwnedBoundary(
        HostObjAttributes type, ILayeredHostCommand design,
        CoreBoundaryPlan? lastWritten, ILogger log)
    {
        if (OwnedLiveBoundary(type, design.Layers) is not { } liveBoundary)
        {
            return false;
        }

        // Here the wanted boundary comes from the design's stated core, not from the sink-facing
        // decision used in ReportReusedBoundary.
        CoreBoundaryPlan wanted = CoreBoundaryApplication.AsBuilt(
            design.Layers, design.StatedCore,
            CoreBoundaryYearLimits.TryParseYear(type.Document.Application.VersionNumber));
        // The && short-circuits, so the boundary is written only when the reuse decision says it
        // was overridden; otherwise nothing is written and false is returned.
        return CoreBoundaryApplication.DecideReuse(liveBoundary, wanted, lastWritten)
                   == CoreBoundaryReuse.PickOverridden
               && ApplyCoreBoundary(type, wanted, design, log);
    }

    /// <summary>
    /// Writes <paramref name="wanted"/> onto the type's core boundary in place,
    /// through <see cref="RevitHostTypeProvenance.WriteInPlace"/>.
    /// </summary>
    internal static bool ApplyCoreBoundary(
        HostObjAttributes type, CoreBoundaryPlan wanted,
        ILayeredHostCommand design, ILogger log)
        => RevitHostTypeProvenance.WriteInPlace(
               type, design,
               () => MoveCoreBoundary(type, wanted, log, design.SourceName));

    private static bool MoveCoreBoundary(
        HostObjAttributes type, CoreBoundaryPlan wanted, ILogger log, string? sourceName)
    {
        // The structure is read afresh from the type; a type with none cannot have its boundary
        // moved.
        CompoundStructure? structure = type.GetCompoundStructure();
        if (structure is null)
        {
            return false;
        }

        try
        {
            structure.SetNumberOfShellLayers(ShellLayerType.Exterior, wanted.ExteriorShellLayers);
            structure.SetNumberOfShellLayers(ShellLayerType.Interior, wanted.InteriorShellLayers);
            // Changes to the structure reach the type only through this call.
            type.SetCompoundStructure(structure);
        }
        catch (Exception exception)
        {
            log.Warning(
                exception,
                "forward apply: Revit refused moving the core boundary of reused type {Type} to ({Ext}, {Int}); keeping its current boundary ({Source})",
                type.Name, wanted.ExteriorShellLayers, wanted.InteriorShellLayers, sourceName);
            return false;
        }

        log.Debug(
            "forward apply: repaired core boundary of reused type {Type} to ({Ext}, {Int}) in place ({Source})",
            type.Name, wanted.ExteriorShellLayers, wanted.InteriorShellLayers, sourceName);
        return true;
    }

    /// <summary>
    /// Layer-parity finding for a declined rebuild: the DSL layer count against
    /// the layer count the type actually carries. No sink means nothing to report.
    /// </summary>
    private static void ReportFlattened(
        IInapplicableIntentSink? sink, HostObjAttributes type,
        int dslLayerCount, string? sourceName, string reason)
    {
        if (sink is null)
        {
            return;
        }

        // A type carrying no compound structure counts as zero layers.
        int builtCount = type.GetCompoundStructure()?.LayerCount ?? 0;
        sink.Report(CompoundStructureRebuildFinding.LayerParity(
            sourceName, dslLayerCount, builtCount, reason));
    }
}
