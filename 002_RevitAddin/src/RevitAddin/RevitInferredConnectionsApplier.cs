using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RevitAddin;

/// <summary>Inferred Connections draws its signal on the design instead of in the window. It
/// draws a straight colored arrow along every link whose ends resolve to elements in the model,
/// and a highlight on every element it reaches. Raised on the Revit thread, the only place that
/// may resolve elements and draw the overlay.</summary>
internal sealed class RevitInferredConnectionsApplier : IExternalEventHandler
{
    private readonly InferredConnectionsController _controller;
    private readonly BindingLedger _ledger;
    private readonly RevitGlobalIdIndex _globalIdIndex;
    private readonly RevitOverlay _overlay;
    private readonly ILogger _log;
    private readonly ExternalEvent _event;

    /// <summary>Receives the precedent and dependent direction states after every apply, whether
    /// or not anything was drawn.</summary>
    public Action<InferredConnectionsDirectionState, InferredConnectionsDirectionState>? StatePushed { get; set; }

    public RevitInferredConnectionsApplier(InferredConnectionsController controller,
        BindingLedger ledger,
        RevitGlobalIdIndex globalIdIndex,
        RevitOverlay overlay,
        ILogger log,
        PayloadResources resources)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _globalIdIndex = globalIdIndex ?? throw new ArgumentNullException(nameof(globalIdIndex));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        ArgumentNullException.ThrowIfNull(resources);
        // One event per applier; every Refresh raises this same event, and resources takes it so
        // it is kept with the other payload resources.
        _event = ExternalEvent.Create(this);
        resources.Add(_event);
    }

    public string GetName() => "Lanlafen AI inferred connections overlay";

    public void Refresh()
    {
        // Raise only queues the request: Execute runs later on the Revit thread, so nothing has
        // been drawn yet when Refresh returns.
        _event.Raise();
        App.WakeRevitMessageLoop();
    }

    /// <summary>A different model behind the still-open surface: forget the selection and the
    /// toggles (their node keys name the OLD model's elements), then wipe and redraw.</summary>
    public void OnDocumentSwitched()
    {
        // The controller is cleared first so the Execute queued by Refresh reads the new, empty
        // state.
        _controller.OnDocumentSwitched();
        Refresh();
    }

    public void Execute(UIApplication app)
    {
        var apply = RevitCreatorSupport.OpeningOutcomes.Verbose ? System.Diagnostics.Stopwatch.StartNew() : null;
        if (apply != null) _log.Information("[apply] inferred-connections begin pid={ProcessId}", Environment.ProcessId);
        // Read before the try so the finally block can push these states on every path, including
        // the early return when no document is active.
        var render = _controller.Current();
        var redrawn = false;
        double? redrawMs = null;
        try
        {
            // Cleared before the document is resolved, so with no active document the old model's
            // arrows do not stay on screen.
            _overlay.ClearInferredConnections();
            var document = App.ResolveActiveDocument(app);
            // Returning here still runs the finally block: the states are pushed and redrawn stays
            // false.
            if (document is null) return;
            var (elements, arrows) = Draw(document, render);
            redrawn = true;
            // Only the clock around the redraw below, not a second refresh.
            var redraw = apply != null ? System.Diagnostics.Stopwatch.StartNew() : null;
            if (redraw != null) _log.Information("[apply] inferred-connections redraw begin pid={ProcessId}", Environment.ProcessId);
            try
            {
                try
                {
                    new UIDocument(document).UpdateAllOpenViews();
                }
                catch (Exception failure)
                {
                    _log.Warning(failure, "inferred-connections: UpdateAllOpenViews failed; falling back to active-view refresh");
                    app.ActiveUIDocument?.RefreshActiveView();
                }
            }
            finally
            {
                // Taken in finally so the redraw time is logged even when the fallback refresh
                // throws.
                redrawMs = redraw?.Elapsed.TotalMilliseconds;
                if (redraw != null) _log.Information("[apply] inferred-connections redraw end pid={ProcessId} elapsedMs={ElapsedMs}", Environment.ProcessId, redrawMs);
            }
            _log.Debug("inferred-connections: rendered precedents={Precedents} dependents={Dependents} elements={Elements} arrows={Arrows}",
                render.Precedents, render.Dependents, elements, arrows);
        }
        catch (Exception failure)
        {
            // Swallowed so a failed render never escapes the handler; the states are still pushed
            // below.
            _log.Error(failure, "inferred-connections: render failed");
        }
        finally
        {
            try
            {
                // The buttons' state follows the model, not the main thread's response time.
                StatePushed?.Invoke(render.Precedents, render.Dependents);
            }
            finally
            {
                // Nested finally so the end line is logged even when a StatePushed handler throws;
                // that exception still leaves Execute.
                if (apply != null) _log.Information("[apply] inferred-connections end pid={ProcessId} elapsedMs={ElapsedMs} redrawn={Redrawn} redrawMs={RedrawMs}",
                    Environment.ProcessId, apply.Elapsed.TotalMilliseconds, redrawn, redrawMs);
            }
        }
    }

    private (int Elements, int Arrows) Draw(Document document, InferredConnectionsRender render)
    {
        // Nothing is drawn and the glyphs are not replaced, but the overlay was already cleared in
        // Execute, so the view ends up empty.
        if (render.Roots.Count == 0 || (!render.Precedents.On && !render.Dependents.On))
            return (0, 0);

        // One resolve and one anchor per key, however many arrows touch it.
        var anchors = new Dictionary<string, Anchor?>(StringComparer.Ordinal);
        var elementGlyphs = new List<RevitOverlay.InferredConnectionsElementGlyph>();
        foreach (var root in render.Roots)
        {
            // An element reached from several roots gets one glyph per root, each in that root's
            // color; the cache only spares the resolve.
            if (TryAnchor(document, root.Key, anchors, out var rootAnchor))
                elementGlyphs.Add(new RevitOverlay.InferredConnectionsElementGlyph(
                    rootAnchor.Center, rootAnchor.BoxMin, rootAnchor.BoxMax, rootAnchor.TopZ, root.ColorIndex, IsRoot: true));
            foreach (var hop in root.Precedents.Concat(root.Dependents))
            {
                if (!TryAnchor(document, hop.ElementKey, anchors, out var hopAnchor)) continue;
                elementGlyphs.Add(new RevitOverlay.InferredConnectionsElementGlyph(
                    hopAnchor.Center, hopAnchor.BoxMin, hopAnchor.BoxMax, hopAnchor.TopZ, root.ColorIndex, IsRoot: false));
            }
        }

        var arrowGlyphs = new List<RevitOverlay.InferredConnectionsArrowGlyph>();
        foreach (var arrow in render.Arrows)
        {
            var hasSource = TryAnchor(document, arrow.SourceKey, anchors, out var source);
            var hasTarget = TryAnchor(document, arrow.TargetKey, anchors, out var target);
            // A link end that meets no element but names a level is a DATUM: its arrow runs
            // straight from the real end to the point above or below it at that level.
            if (!hasSource && hasTarget && TryDatumElevation(document, arrow.SourceKey, out var sourceElevation))
            {
                source = DatumAnchor(target.Center, sourceElevation);
                hasSource = true;
            }
            else if (!hasTarget && hasSource && TryDatumElevation(document, arrow.TargetKey, out var targetElevation))
            {
                target = DatumAnchor(source.Center, targetElevation);
                hasTarget = true;
            }
            // An arrow with an end that is neither an element nor a level is dropped without a
            // log.
            if (!hasSource || !hasTarget) continue;
            arrowGlyphs.Add(new RevitOverlay.InferredConnectionsArrowGlyph(source.Center, target.Center, arrow.RootColorIndex));
        }

        _overlay.SetInferredConnectionsGlyphs(document, elementGlyphs, arrowGlyphs);
        return (elementGlyphs.Count, arrowGlyphs.Count);
    }

    /// <summary>A datum end of an arrow: the real end's plan position at the level's elevation,
    /// with no box.</summary>
    private static Anchor DatumAnchor(XYZ over, double z)
        => new(Center: new XYZ(over.X, over.Y, z), BoxMin: null, BoxMax: null, TopZ: z);

    /// <summary>The elevation of the level named by the key, if the model has one.</summary>
    private static bool TryDatumElevation(Document document, string key, out double elevation)
    {
        // Scans every level on each call; datum results are not cached. The first level whose name
        // matches exactly, case-sensitive, wins.
        elevation = 0;
        using var levels = new FilteredElementCollector(document);
        foreach (var element in levels.OfClass(typeof(Level)))
        {
            if (element is not Level level || !string.Equals(level.Name, key, StringComparison.Ordinal))
                continue;
            elevation = RevitLevelElevation.ProjectFeet(level);
            return true;
        }
        return false;
    }

    internal bool TryResolveElementId(Document document, string key, out ElementId elementId)
        => RevitKeyResolver.TryResolve(document, _ledger, _globalIdIndex, key, out elementId);

    private bool TryAnchor(
        Document document,
        string key,
        Dictionary<string, Anchor?> anchors,
        out Anchor anchor)
    {
        if (anchors.TryGetValue(key, out var cached))
        {
            // A cached null yields false with a default anchor that must not be read.
            anchor = cached.GetValueOrDefault();
            return cached.HasValue;
        }
        Anchor? resolved = null;
        try
        {
            Element? element = null;
            if (TryResolveElementId(document, key, out var elementId))
                element = document.GetElement(elementId);
            if (element is not null)
            {
                // The arrow reaches the element's bounding-box centre, or its location where it
                // has no box.
                var box = element.get_BoundingBox(null);
                if (box is not null)
                {
                    // Box (0, 0, 0) to (4, 2, 3) gives the centre (2, 1, 1.5); the top used for
                    // the highlight is Z = 3.
                    var centre = (box.Min + box.Max) / 2.0;
                    resolved = new Anchor(centre, box.Min, box.Max, box.Max.Z);
                }
                else if (element.Location is LocationPoint point)
                {
                    resolved = new Anchor(point.Point, null, null, point.Point.Z);
                }
                else if (element.Location is LocationCurve curve)
                {
                    // The point halfway along the curve's normalized parameter.
                    var middle = curve.Curve.Evaluate(0.5, normalized: true);
                    resolved = new Anchor(middle, null, null, middle.Z);
                }
            }
        }
        catch (Exception failure)
        {
            // The failed key is cached as null below, so it is not retried or logged again in this
            // draw.
            _log.Warning(failure, "inferred-connections: skipped key {Key} while resolving anchors", key);
        }
        anchors[key] = resolved;
        anchor = resolved ?? default;
        return resolved.HasValue;
    }

    private readonly record struct Anchor(XYZ Center, XYZ? BoxMin, XYZ? BoxMax, double TopZ);

}
