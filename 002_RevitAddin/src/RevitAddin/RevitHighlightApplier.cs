using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using Serilog;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Applies the content highlight on the Revit main thread. It asks the shared <see cref="HighlightController"/> which elements the requester wants highlighted, resolved against the managed element set, draws a highlight mark over each of them and selects them. The model-group outlines, the who-what-where findings marks and the source-fidelity runs are redrawn in the same pass. It never reports anything to the backend.
/// </summary>
public sealed class RevitHighlightApplier : IExternalEventHandler
{
    /// <summary>
    /// The applier reads the requester's current set from here on every render; mode changes and
    /// chat input are forwarded to it.
    /// </summary>
    private readonly HighlightController _controller;
    private readonly BindingLedger _ledger;
    private readonly ILogger _log;
    private readonly RevitModelGroupApplier _modelGroupApplier;
    private readonly ExternalEvent _event;
    private readonly RevitOverlay _overlay;

    // How far above its anchor point a highlight mark is drawn, in feet.
    private const double GlyphFloat = 1.64;

    /// <summary>
    /// Raised after the request is resolved and applied, with the current mode and how many elements ended up highlighted.
    /// </summary>
    public Action<HighlightMode, int>? StatePushed { get; set; }

    /// <summary>
    /// The surface that draws the highlight marks and the overlays.
    /// </summary>
    internal RevitOverlay Overlay => _overlay;

    /// <summary>
    /// How many highlight marks the last render drew. It is 0 when nothing was requested or the render failed.
    /// </summary>
    public int LastHighlightedCount { get; private set; }

    /// <summary>
    /// Whether the model-group grouping was on when it was last applied.
    /// </summary>
    public bool ModelGroupsOn { get; private set; }

    /// <summary>
    /// How many model groups the last applied grouping covered.
    /// </summary>
    public int LastModelGroupCount { get; private set; }

    /// <summary>
    /// How many outline marks the last applied grouping drew.
    /// </summary>
    public int LastModelGroupMemberCount { get; private set; }

    /// <summary>
    /// Raised after every render with the grouping state, the group total and the drawn-mark total. The menu subscribes to this to refresh its label, badge and tooltip.
    /// </summary>
    public Action<bool, int, int>? ModelGroupsStatePushed { get; set; }

    /// <summary>
    /// Whether the who-what-where findings overlay was on when it was last applied. The latest request is kept and re-applied on every render, so the overlay stays until the menu item is picked again.
    /// </summary>
    public bool ImportFindingsOn { get; private set; }

    /// <summary>
    /// How many findings could be seated on a level of the active document and so had a mark drawn.
    /// </summary>
    public int LastImportFindingsShown { get; private set; }

    /// <summary>
    /// How many findings had no level in the active document to seat on and so were not drawn.
    /// </summary>
    public int LastImportFindingsUnplaceable { get; private set; }

    /// <summary>
    /// Raised after every render with the who-what-where overlay state, the shown-mark total and the unplaceable total. The menu subscribes to this to refresh its label, badges and tooltip.
    /// </summary>
    public Action<bool, int, int>? ImportFindingsStatePushed { get; set; }

    /// <summary>
    /// Whether the source-fidelity overlay was on when it was last applied. The latest request is kept and re-applied on every render, so the overlay stays until the menu item is picked again.
    /// </summary>
    public bool SourceFidelityOverlayOn { get; private set; }

    /// <summary>
    /// How many strokes the last applied source-fidelity overlay drew as missing.
    /// </summary>
    public int LastSourceFidelityMissing { get; private set; }

    /// <summary>
    /// How many strokes the last applied source-fidelity overlay drew as extra.
    /// </summary>
    public int LastSourceFidelityExtra { get; private set; }

    /// <summary>
    /// Raised after every render with the source-fidelity overlay state, the missing-stroke total and the extra-stroke total. The menu subscribes to this to refresh its label, badges and tooltip.
    /// </summary>
    public Action<bool, int, int>? SourceFidelityOverlayStatePushed { get; set; }

    /// <summary>
    /// Written by the menu request methods and read by Execute. The request is swapped as one
    /// immutable record, so a render never pairs On from one request with Points from another.
    /// </summary>
    private volatile ImportFindingsWant _importFindings = new(false, Array.Empty<ImportFindingPoint>());

    /// <summary>
    /// When On is false, Points is always the empty array, so an off request never holds on to the
    /// points it was given.
    /// </summary>
    private sealed record ImportFindingsWant(bool On, IReadOnlyList<ImportFindingPoint> Points);

    /// <summary>
    /// The submitted source-fidelity overlay request, kept the same way as the who-what-where request above. Its strokes are empty when the overlay is off; <see cref="ApplySourceFidelityOverlay"/> draws them on the active document.
    /// </summary>
    private volatile SourceFidelityOverlayWant _sourceFidelityOverlay = new(false, Array.Empty<SourceFidelityStroke>());

    private sealed record SourceFidelityOverlayWant(bool On, IReadOnlyList<SourceFidelityStroke> Strokes);

    // The model-group toggle's submitted state, applied on every render.
    private volatile bool _modelGroupsWanted;

    /// <summary>
    /// Records the per-page who-what-where findings request and kicks the main-thread render so the overlay draws without waiting for the next highlight click. The menu subscribes to <see cref="ImportFindingsStatePushed"/> for the resulting shown/unplaceable counts.
    /// </summary>
    public void RequestImportFindings(bool on, IReadOnlyList<ImportFindingPoint> points)
    {
        // Checked before caching, so a null list can never be stored and hit later by a queued
        // render.
        ArgumentNullException.ThrowIfNull(points);
        WantImportFindings(on, points);
        _log.Information("import findings: menu -> {State} points={Points}", on ? "on" : "off", points.Count);
        Refresh();
    }

    // Caches the latest request so every render re-applies it.
    private void WantImportFindings(bool on, IReadOnlyList<ImportFindingPoint> points) =>
        _importFindings = new ImportFindingsWant(on, on ? points : Array.Empty<ImportFindingPoint>());

    /// <summary>
    /// Records the per-page source-fidelity overlay request and kicks the main-thread render so the overlay draws without waiting for the next highlight click. The menu subscribes to <see cref="SourceFidelityOverlayStatePushed"/> for the resulting missing/extra counts.
    /// </summary>
    public void RequestSourceFidelityOverlay(bool on, IReadOnlyList<SourceFidelityStroke> strokes)
    {
        ArgumentNullException.ThrowIfNull(strokes);
        // The request is recorded before the log and Refresh, so the queued render re-applies this
        // request.
        WantSourceFidelityOverlay(on, strokes);
        _log.Information("source fidelity overlay: menu -> {State} strokes={Strokes}", on ? "on" : "off", strokes.Count);
        Refresh();
    }

    /// <summary>
    /// Records the per-page source-fidelity overlay request, the source-fidelity twin of <see cref="WantImportFindings"/>, so every render re-applies it.
    /// </summary>
    private void WantSourceFidelityOverlay(bool on, IReadOnlyList<SourceFidelityStroke> strokes) =>
        _sourceFidelityOverlay = new SourceFidelityOverlayWant(on, on ? strokes : Array.Empty<SourceFidelityStroke>());

    /// <summary>
    /// Records the per-page source-fidelity overlay request and applies it to the active document at once, then redraws every open view so the glyphs show without waiting for a document event. Call on the Revit main thread.
    /// </summary>
    public (int Missing, int Extra) ApplySourceFidelityOverlayNow(Document document, bool on, IReadOnlyList<SourceFidelityStroke> strokes)
    {
        // Recorded first, so the next regular render repeats this same state instead of reverting
        // to an older request.
        ArgumentNullException.ThrowIfNull(strokes);
        WantSourceFidelityOverlay(on, strokes);
        var counts = ApplySourceFidelityOverlay(document, on, strokes);
        try
        {
            // A failed view update is only logged. The overlay is already set and the counts are
            // still returned.
            new UIDocument(document).UpdateAllOpenViews();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "source fidelity overlay: UpdateAllOpenViews failed");
        }
        return counts;
    }

    /// <summary>
    /// Records the per-page findings request and applies it to the given document at once. Call on the Revit main thread.
    /// </summary>
    public (int Shown, int Unplaceable) ApplyImportFindingsNow(Document document, bool on, IReadOnlyList<ImportFindingPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        WantImportFindings(on, points);
        // The request is recorded but no views are redrawn here. The marks show at the next view
        // update or render.
        return ApplyImportFindings(document, on, points);
    }

    private (int Shown, int Unplaceable) ApplyImportFindings(Document document, bool on, IReadOnlyList<ImportFindingPoint> points)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(points);
        // Off clears the drawn marks and zeroes both counts, whatever points were passed.
        if (!on)
        {
            _overlay.ClearImportFindings();
            (ImportFindingsOn, LastImportFindingsShown, LastImportFindingsUnplaceable) = (false, 0, 0);
            return (0, 0);
        }
        // The active document may have changed since the request was submitted, so the cached levels are rebuilt here rather than trusted as-is.
        RevitCreatorSupport.InvalidateLevels();
        // Points are split into those that found a level in this document and those that did not.
        // Only the seated ones are drawn.
        var (seated, unplaceable) = ImportFindingPoint.Seat(points, RevitCreatorSupport.LevelCandidatesOf(document));
        var glyphs = new List<RevitOverlay.HighlightGlyph>(seated.Count);
        foreach (var entry in seated)
        {
            // X and Y are converted to feet. The seated level elevation is used as Z unchanged.
            // With an elevation of 10 ft, the mark sits at 10 + 1.64 = 11.64 ft.
            var level = new XYZ(RevitLengthUnits.ToFeet(entry.Point.X), RevitLengthUnits.ToFeet(entry.Point.Y), entry.LevelElevation);
            glyphs.Add(new RevitOverlay.HighlightGlyph(
                new XYZ(level.X, level.Y, level.Z + GlyphFloat), level, level.Z, null, null, null));
        }
        _overlay.SetImportFindingGlyphs(document, glyphs);
        // The shown count equals the seated count, because every seated point gets exactly one
        // mark.
        _ = (ImportFindingsOn, LastImportFindingsShown, LastImportFindingsUnplaceable) = (true, glyphs.Count, unplaceable.Count);
        // The ids of the unplaceable findings are logged only when at least one had no level.
        if (unplaceable.Count > 0)
        {
            _log.Warning("import findings: {Unplaceable} of {Total} have no level in this document to seat on and are not drawn: {Ids}",
                unplaceable.Count, points.Count, unplaceable.Select(p => p.Id));
        }
        return (glyphs.Count, unplaceable.Count);
    }

    /// <summary>
    /// Paints (when on) or clears the per-page source-fidelity overlay for the active model. Each stroke is drawn between its two end points at its elevation, either as missing or as extra, and the two totals are counted from the strokes.
    /// </summary>
    private (int Missing, int Extra) ApplySourceFidelityOverlay(Document document, bool on, IReadOnlyList<SourceFidelityStroke> strokes)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(strokes);
        if (!on)
        {
            _overlay.ClearSourceFidelity();
            (SourceFidelityOverlayOn, LastSourceFidelityMissing, LastSourceFidelityExtra) = (false, 0, 0);
            return (0, 0);
        }
        var glyphs = new List<RevitOverlay.SourceFidelityStrokeGlyph>(strokes.Count);
        var missingCount = 0;
        var extraCount = 0;
        foreach (var stroke in strokes)
        {
            // Both end points share one elevation, so every stroke is drawn flat at that height.
            var elevationFeet = RevitLengthUnits.ToFeet(stroke.ElevationMeters);
            var p1 = new XYZ(RevitLengthUnits.ToFeet(stroke.X1), RevitLengthUnits.ToFeet(stroke.Y1), elevationFeet);
            var p2 = new XYZ(RevitLengthUnits.ToFeet(stroke.X2), RevitLengthUnits.ToFeet(stroke.Y2), elevationFeet);
            // Any kind other than Missing is counted and drawn as extra.
            var isMissing = stroke.Kind == SourceFidelityStrokeKind.Missing;
            if (isMissing)
            {
                missingCount++;
            }
            else
            {
                extraCount++;
            }
            glyphs.Add(new RevitOverlay.SourceFidelityStrokeGlyph(p1, p2, elevationFeet, isMissing));
        }
        _overlay.SetSourceFidelityStrokes(document, glyphs);
        _ = (SourceFidelityOverlayOn, LastSourceFidelityMissing, LastSourceFidelityExtra) = (true, missingCount, extraCount);
        return (missingCount, extraCount);
    }

    /// <summary>
    /// Records the menu's model-group grouping choice and applies it: on it asks the model-group applier to read the outlines from the latest model groups, off it clears them. Unlike content highlighting this does not select and does not depend on Revit's selection, so the grouping stays whatever the menu last chose no matter what the user clicks afterwards.
    /// </summary>
    public void RequestModelGroups(bool on)
    {
        // Only the flag is stored here. Execute reads it on every render, so the grouping survives
        // later selection changes.
        _modelGroupsWanted = on;
        _log.Information("model groups: menu -> {State}", on ? "on" : "off");
        Refresh();
    }

    /// <summary>
    /// Draws (when on) or clears (when off) the model-group grouping for the active document, from the latest model groups the app holds. Returns the group total and the drawn-outline total.
    /// </summary>
    public (int Groups, int Members) ApplyModelGroups(Document document, bool on)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!on)
        {
            _overlay.ClearModelGroups();
            (ModelGroupsOn, LastModelGroupCount, LastModelGroupMemberCount) = (false, 0, 0);
            return (0, 0);
        }

        // Read at render time, so a newer model-group set from the app shows on the next render
        // without a new menu request.
        var groups = App.LatestModelGroups.Groups;
        var glyphs = _modelGroupApplier.ReadGlyphs(document, groups);
        _overlay.SetModelGroupGlyphs(document, glyphs.Elements, glyphs.Leaders);
        var groupCount = groups.Count;
        // The member total reported is the number of leader outlines drawn, not the number of
        // elements in the groups.
        var outlines = glyphs.Leaders.Count;
        (ModelGroupsOn, LastModelGroupCount, LastModelGroupMemberCount) = (true, groupCount, outlines);
        return (groups.Count, glyphs.Leaders.Count);
    }

    public RevitHighlightApplier(
        HighlightController controller,
        BindingLedger ledger,
        ILogger log,
        PayloadResources resources,
        ModelGroupStampMemo<Document>? modelGroupStampMemo = null)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        ArgumentNullException.ThrowIfNull(resources);
        // The model-group applier only reads the outlines; they are drawn on this class's RevitOverlay.
        _modelGroupApplier = new RevitModelGroupApplier(
            _ledger,
            _log,
            modelGroupStampMemo);
        _overlay = new RevitOverlay(_log);
        resources.Add(_overlay);
        // Revit only calls Execute through this event. ExternalEvent.Create must run in a valid
        // API context, such as add-in startup.
        _event = ExternalEvent.Create(this);
        resources.Add(_event);
    }

    public string GetName() => "Lanlafen AI highlight glyphs";

    /// <summary>Re-renders the highlight and the overlays. Call from a selection or document event.</summary>
    public void Refresh()
    {
        // While a raise is still pending, another raise does not queue a second render. The
        // pending one reads the latest requests anyway.
        _event.Raise();
        // The event only runs on the API thread while Revit is idle, so wake its message loop
        // rather than wait for the user to move the mouse.
        App.WakeRevitMessageLoop();
    }

    /// <summary>Sets the requester's mode and re-renders.</summary>
    public void RequestMode(HighlightMode requested)
    {
        // The logged mode is the one SetMode returned, which may differ from the requested one.
        var mode = _controller.SetMode(requested);
        _log.Information("highlight: mode -> {Mode}", mode);
        Refresh();
    }

    /// <summary>Clears what the controller holds when the user types in the chat, and re-renders when the highlight follows the selection.</summary>
    public void OnUserChatInput()
    {
        _controller.ClearOnUserInput();
        // In other modes nothing is redrawn now. The cleared state shows at the next render.
        if (_controller.Mode == HighlightMode.Selected)
        {
            Refresh();
        }
    }

    public void Execute(UIApplication app)
    {
        // Declared outside the try, so the finally block reports 0 when the render fails or stops
        // before Highlight.
        int highlightedForReport = 0;
        try
        {
            // Start from no highlight marks; the shapes below are redrawn on every render.
            ClearHighlightGlyphs();
            var document = App.ResolveActiveDocument(app);
            if (document is null)
            {
                // With no active document the highlight marks are already cleared. The overlays
                // keep their last state, and the finally block still pushes every state.
                return;
            }
            // The managed-id sweep is passed as a callback, which leaves it to the controller when
            // to run the document-wide sweep.
            var requested = _controller.CurrentSet(() => ManagedElementIds(document));
            // An empty set skips Highlight entirely, so the marks stay cleared from the start of
            // this render.
            highlightedForReport = requested.Count == 0 ? 0 : Highlight(document, requested);

            // The model-group grouping is its own toggle, applied right after the selection highlight so the groups stay on no matter what is selected.
            ApplyModelGroups(document, _modelGroupsWanted);

            // The per-page overlays are re-applied from their last submitted requests on every render.
            var importFindings = _importFindings;
            ApplyImportFindings(document, importFindings.On, importFindings.Points);
            // Each request is read once into a local, so On and its list come from the same record
            // even if the menu replaces it mid-render.
            var sourceFidelity = _sourceFidelityOverlay;
            ApplySourceFidelityOverlay(document, sourceFidelity.On, sourceFidelity.Strokes);

            // Repaint the open views before selecting, or the marks would sit unseen until the next view redraw.
            UIDocument? uiDocument = null;
            try
            {
                uiDocument = new UIDocument(document);
                uiDocument.UpdateAllOpenViews();
            }
            catch (Exception ex)
            {
                // Fall back to refreshing the active view only.
                _log.Warning(ex, "highlight: UpdateAllOpenViews failed; falling back to active-view refresh");
                // If there is no active UI document, no view is refreshed at all.
                app.ActiveUIDocument?.RefreshActiveView();
            }
            // uiDocument is null only when its construction threw. If just the view update failed,
            // the selection is still set.
            if (uiDocument is not null)
            {
                // The whole requested set is selected, including elements that got no mark.
                SelectHighlighted(uiDocument, requested);
            }
            _log.Debug("highlight: rendered mode={Mode} requested={Requested} highlighted={Highlighted}", _controller.Mode, requested.Count, highlightedForReport);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "highlight: render failed");
        }
        finally
        {
            // Runs on success, on failure and on the early no-document return, so every subscriber
            // hears after each render.
            LastHighlightedCount = highlightedForReport;
            StatePushed?.Invoke(_controller.Mode, highlightedForReport);
            ModelGroupsStatePushed?.Invoke(ModelGroupsOn, LastModelGroupCount, LastModelGroupMemberCount);
            ImportFindingsStatePushed?.Invoke(ImportFindingsOn, LastImportFindingsShown, LastImportFindingsUnplaceable);
            SourceFidelityOverlayStatePushed?.Invoke(SourceFidelityOverlayOn, LastSourceFidelityMissing, LastSourceFidelityExtra);
        }
    }

    private int Highlight(Document document, IReadOnlyCollection<long> ids)
    {
        // One mark per element: over the centre of its bounding box, lifted above its top, carrying the tessellated location curve when the element has one.
        var drawn = new List<RevitOverlay.HighlightGlyph>(ids.Count);
        foreach (var id in ids)
        {
            // A failure on one element is logged and skipped, so the other elements still get
            // their marks.
            try
            {
                var element = document.GetElement(new ElementId(id));
                if (element is null)
                {
                    // Ids that no longer resolve in this document are skipped without a log entry.
                    continue;
                }
                IReadOnlyList<XYZ>? centreline = element.Location is LocationCurve curveLocation
                    ? [.. curveLocation.Curve.Tessellate()]
                    : null;
                // Passing null asks for the model extents rather than a view-specific box.
                var box = element.get_BoundingBox(null);
                if (box is not null)
                {
                    // Example: Min (0,0,0) and Max (10,4,9) give plan (5,2,4.5). The mark is drawn
                    // at (5,2,10.64) and anchored at plan.
                    var plan = (box.Min + box.Max) / 2;
                    drawn.Add(new RevitOverlay.HighlightGlyph(
                        new XYZ(plan.X, plan.Y, box.Max.Z + GlyphFloat), plan, box.Max.Z, box.Min, box.Max, centreline));
                }
                else
                {
                    // Without a bounding box, fall back to the location point or the midpoint of the location curve.
                    var click = (element.Location as LocationPoint)?.Point
                        ?? (element.Location as LocationCurve)?.Curve.Evaluate(0.5, true);
                    // An element with neither a box nor a location gets no mark, but it is still
                    // selected.
                    if (click is null)
                    {
                        continue;
                    }
                    drawn.Add(new RevitOverlay.HighlightGlyph(
                        new XYZ(click.X, click.Y, click.Z + GlyphFloat), click, click.Z, null, null, centreline));
                }
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "highlight: skipped element {Id} while highlighting", id);
            }
        }
        _overlay.SetHighlightGlyphs(document, drawn);
        return drawn.Count;
    }

    private void ClearHighlightGlyphs() => _overlay.ClearHighlight();

    private void SelectHighlighted(UIDocument uiDocument, IReadOnlyCollection<long> ids)
    {
        // An empty set leaves the user's current Revit selection untouched.
        if (ids.Count == 0)
        {
            return;
        }
        try
        {
            var elementIds = new List<ElementId>();
            elementIds.AddRange(ids.Select(id => new ElementId(id)));
            RevitSelectByKeysApplier.SelectAndReveal(uiDocument, elementIds, _log, "highlight");
        }
        catch (Exception ex)
        {
            // The glyph marks are still drawn; only the selection is lost.
            _log.Warning(ex, "highlight: glyphs drawn but the selection could not be set");
        }
    }

    /// <summary>Every element of the managed set: the ledger's owned ids plus every other element whose IfcGuid the ledger tracks.</summary>
    private List<long> ManagedElementIds(Document document)
    {
        // Starts from a copy of the owned ids. The sweep below only adds tracked elements that are
        // not owned.
        var ids = new List<long>(_ledger.OwnedElementIds());
        // Element types are excluded. Every instance in the document is visited, so the cost grows
        // with model size.
        foreach (var element in new FilteredElementCollector(document).WhereElementIsNotElementType())
        {
            var id = element.Id.Value;
            // Owned elements are already in the list, and elements without a category are skipped.
            if (element.Category is null || _ledger.IsOwned(id))
            {
                continue;
            }
            try
            {
                // The element's export GUID is converted to the IFC form used by the ledger's
                // tracked set. Elements whose id cannot be read this way are skipped.
                var ifcGuid = IfcGuidEncoder.ToIfcGuid(ExportUtils.GetExportId(document, element.Id));
                if (_ledger.Tracked.Contains(ifcGuid))
                {
                    ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "highlight: skipped element {Id} while sweeping managed set", id);
            }
        }
        return ids;
    }
}
