using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using RevitAddin.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin;

/// <summary>
/// Live scene glyphs for the Model Highlight, the inference and model-group
/// connections, the import findings and the source fidelity diff. Draws the
/// shared glyph geometry with DirectContext3D, per view, without writing to
/// the document.
/// </summary>
internal sealed class RevitOverlay : IDirectContext3DServer, IExternalServer, IDisposable
{
    /// <summary>
    /// Registration, activation and removal all go by this id, so it must stay the same while the
    /// server is registered.
    /// </summary>
    private static readonly Guid ServerGuid = new("7A1FBA63-2C1A-4C0E-9E5A-52A1B08F31D2");

    private readonly ILogger _log;
    /// <summary>
    /// Set only once the service has taken the server; it stays false when the service is missing,
    /// so the next Set call tries again.
    /// </summary>
    private bool _registered;

    // Accent purple #9B45F1 — the Highlight mark's own color.
    private static readonly ColorWithTransparency Accent = new(0x9B, 0x45, 0xF1, 0);
    /// <summary>
    /// A fixed literal, not derived from Accent through Faint, so it does not follow changes to
    /// Accent. The last argument is transparency, and 0 means opaque, as in every colour of this
    /// class.
    /// </summary>
    private static readonly ColorWithTransparency AccentFaint = new(0x6E, 0x50, 0x96, 0);

    // Finding amber — the core's pause-anchor colour.
    private static readonly ColorWithTransparency FindingAmber = new(
        OperationSignalColors.PauseAnchor.R,
        OperationSignalColors.PauseAnchor.G,
        OperationSignalColors.PauseAnchor.B, 0);
    private static readonly ColorWithTransparency FindingAmberFaint = new(
        Faint(OperationSignalColors.PauseAnchor.R),
        Faint(OperationSignalColors.PauseAnchor.G),
        Faint(OperationSignalColors.PauseAnchor.B), 0);

    /// <summary>
    /// Blends a channel halfway toward grey 120 in int arithmetic before the cast, so the largest
    /// input 255 gives 187 and always fits a byte; 0xF1 (241) becomes 180.
    /// </summary>
    private static byte Faint(byte channel) => (byte)((channel + 120) / 2);

    // Ring: radius 1.0 with inner 0.82, 24 segments; flat strokes 0.08 half-width.
    private const int RingSegments = 24;
    private const double RingOuterRadius = 1.0;
    private const double RingInnerRadius = 0.82;
    private const double StrokeHalfWidth = 0.08;

    private IReadOnlyList<HighlightGlyph> _highlightGlyphs = [];
    private Document? _document;

    // Inference overlay — its own state so it coexists with the Highlight
    // overlay (the server paints both, independently filtered).
    private IReadOnlyList<InferredConnectionsElementGlyph> _inferredConnectionsElements = [];
    private IReadOnlyList<InferredConnectionsArrowGlyph> _inferredConnectionsArrows = [];
    private Document? _inferredConnectionsDocument;
    private const double InferredConnectionsArrowLift = 1.64; // 0.5 m up in feet — "tallish arc"
    private const int InferredConnectionsArcSegments = 12;
    private const double InferredConnectionsRibbonHalfWidth = 0.08;
    private const double InferredConnectionsHeadBaseRadius = 0.48;
    private const double InferredConnectionsHeadLength = 0.96;
    private const int InferredConnectionsHeadSegments = 8;
    // Model groups share the same glyph shapes but keep their own state.
    private IReadOnlyList<InferredConnectionsElementGlyph> _modelGroupElements = [];
    private IReadOnlyList<InferredConnectionsArrowGlyph> _modelGroupArrows = [];
    private Document? _modelGroupDocument;

    // Highlight-an-import-finding overlay: its own state so the Model Highlight
    // mark and the finding marks coexist (the server paints both, independently
    // filtered to their own document).
    private IReadOnlyList<HighlightGlyph> _importFindingGlyphs = [];
    private Document? _importFindingDocument;

    // Source fidelity diff overlay: source lines missing from Revit and Revit
    // geometry that no source line supports. Like every glyph in this server,
    // it only draws in its document, and in plan views only near the level band.
    internal readonly record struct SourceFidelityStrokeGlyph(
        XYZ Start, XYZ End, double ElevationFeet, bool IsMissing);

    private Document? _sourceFidelityDocument;
    private IReadOnlyList<SourceFidelityStrokeGlyph> _sourceFidelityStrokes = [];

    // Coarse tolerance around the plan's elevation band, so strokes right at
    // the band's edge still draw.
    private const double SourceFidelityPlanToleranceFeet = 1.0;

    // Each drawable quad writes 4 vertices and 6 indices (two triangles). Keep
    // that below Revit's ushort draw limit with room for the active chunk.
    private const int SourceFidelityMaxQuadsPerChunk = 16000;

    // Unlit overlay lines take two vertices each.
    private const int SourceFidelityMaxLinesPerChunk = 32000;

    // Opaque, saturated colors so the diff lines read clearly.
    private static readonly ColorWithTransparency SourceFidelityMissingRed =
        new(0xDC, 0x26, 0x26, 0); // red-600: source line absent from Revit
    private static readonly ColorWithTransparency SourceFidelityExtraCyan =
        new(0x0E, 0xA5, 0xE9, 0); // sky-500: Revit geometry without a source line

    // The per-root palette from the renderer-independent core — nothing here
    // has a shade of its own.
    private static readonly ColorWithTransparency[] InferredConnectionsColors =
        InferredConnectionsController.RootPalette
            .Select(c => new ColorWithTransparency(c.R, c.G, c.B, 0))
            .ToArray();

    // A faint variant (each channel blended halfway toward grey) for a nested
    // child's box.
    private static readonly ColorWithTransparency[] InferredConnectionsColorsFaint =
        InferredConnectionsController.RootPalette
            .Select(c => new ColorWithTransparency(Faint(c.R), Faint(c.G), Faint(c.B), 0))
            .ToArray();

    /// <summary>
    /// Model Highlight glyph: a ring with a stem between <see cref="Tip"/> and
    /// <see cref="LeaderEnd"/>. When the element has a bounding box, the
    /// renderer also draws its wireframe (or, in plan, its footprint).
    /// </summary>
    internal readonly record struct HighlightGlyph(
        XYZ Tip,
        XYZ LeaderEnd,
        double ElementTopZ,
        XYZ? BoxMin,
        XYZ? BoxMax,
        IReadOnlyList<XYZ>? CurvePoints);

    /// <summary>
    /// One inference / model-group scene element: a root draws the shared
    /// Highlight ring at its anchor; a nested child with a box draws a faint
    /// wireframe (in plan, a faint footprint rectangle).
    /// </summary>
    internal readonly record struct InferredConnectionsElementGlyph(
        XYZ Anchor,
        XYZ? BoxMin,
        XYZ? BoxMax,
        double ElementTopZ,
        int ColorIndex,
        bool IsRoot);

    /// <summary>One connection action: a lifted arc from the moved element's
    /// anchor to the neighbor it lands against, with an oriented cone at the
    /// arc's head.</summary>
    internal readonly record struct InferredConnectionsArrowGlyph(
        XYZ Start,
        XYZ End,
        int ColorIndex);

    public RevitOverlay(ILogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Show the Highlight mark for <paramref name="document"/>.</summary>
    public void SetHighlightGlyphs(Document document, IReadOnlyList<HighlightGlyph> glyphs)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(glyphs);
        // Registration runs before the state is stored; when the service is missing the glyphs are
        // still kept but nothing draws them.
        EnsureRegistered();
        // Each overlay holds one document at a time: a call for another document replaces the
        // previous one's glyphs.
        _document = document;
        _highlightGlyphs = glyphs;
    }

    /// <summary>Clear the Highlight mark.</summary>
    public void ClearHighlight()
    {
        // Clearing leaves the server registered; CanExecute simply stops returning true for this
        // overlay.
        _document = null;
        _highlightGlyphs = [];
    }

    /// <summary>Show the inference glyphs for <paramref name="document"/> — the element glyphs plus the connection arrows, colored by the policy index.</summary>
    public void SetInferredConnectionsGlyphs(
        Document document,
        IReadOnlyList<InferredConnectionsElementGlyph> elements,
        IReadOnlyList<InferredConnectionsArrowGlyph> arrows)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(arrows);
        EnsureRegistered();
        // Both lists are replaced together; passing two empty lists stops drawing just as
        // ClearInferredConnections does.
        _inferredConnectionsDocument = document;
        _inferredConnectionsElements = elements;
        _inferredConnectionsArrows = arrows;
    }

    /// <summary>Clear the inference overlay.</summary>
    public void ClearInferredConnections()
    {
        _inferredConnectionsDocument = null;
        _inferredConnectionsElements = [];
        _inferredConnectionsArrows = [];
    }

    /// <summary>Show the model-group glyphs for <paramref name="document"/>.</summary>
    public void SetModelGroupGlyphs(
        Document document,
        IReadOnlyList<InferredConnectionsElementGlyph> elements,
        IReadOnlyList<InferredConnectionsArrowGlyph> arrows)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(arrows);
        EnsureRegistered();
        _modelGroupDocument = document;
        _modelGroupElements = elements;
        _modelGroupArrows = arrows;
    }

    /// <summary>Clear the model-group render state.</summary>
    public void ClearModelGroups()
    {
        _modelGroupDocument = null;
        _modelGroupElements = [];
        _modelGroupArrows = [];
    }

    /// <summary>Show the source fidelity diff: source lines absent from Revit
    /// paint red, Revit geometry without a source counterpart paints cyan.
    /// </summary>
    public void SetSourceFidelityStrokes(Document document, IReadOnlyList<SourceFidelityStrokeGlyph> strokes)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(strokes);
        EnsureRegistered();
        _sourceFidelityDocument = document;
        _sourceFidelityStrokes = strokes;
    }

    /// <summary>Clear the source fidelity diff overlay.</summary>
    public void ClearSourceFidelity()
    {
        _sourceFidelityDocument = null;
        _sourceFidelityStrokes = [];
    }

    /// <summary>
    /// Like the other Applies checks, it needs a non-empty list and the view must belong to the
    /// same document.
    /// </summary>
    private bool SourceFidelityApplies(View view) =>
        _sourceFidelityStrokes.Count > 0
        && _sourceFidelityDocument is not null
        && view.Document.Equals(_sourceFidelityDocument);

    /// <summary>Show the import-finding marks for <paramref name="document"/>.</summary>
    public void SetImportFindingGlyphs(Document document, IReadOnlyList<HighlightGlyph> glyphs)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(glyphs);
        EnsureRegistered();
        _importFindingDocument = document;
        _importFindingGlyphs = glyphs;
    }

    /// <summary>Clear the imported finding glyphs.</summary>
    public void ClearImportFindings()
    {
        _importFindingDocument = null;
        _importFindingGlyphs = [];
    }

    private void EnsureRegistered()
    {
        if (_registered) return;
        // Looked up on every call; a null result, or a service that is not a MultiServerService,
        // leaves the overlay unregistered.
        var service = DirectContext3DService();
        if (service is null)
        {
            _log.Warning("overlay: DirectContext3D service unavailable; live glyphs disabled");
            return;
        }
        service.AddServer(this);
        // Merge into the active set so other servers stay active.
        var active = service.GetActiveServerIds();
        if (!active.Contains(ServerGuid)) active.Add(ServerGuid);
        service.SetActiveServers(active);
        _registered = true;
        _log.Information("overlay: DirectContext3D server registered");
    }

    public void Dispose()
    {
        if (!_registered) return;
        // A no-op when registration never succeeded; otherwise a missing service throws instead of
        // silently dropping the registration.
        var service = DirectContext3DService()
            ?? throw new InvalidOperationException(
                "The DirectContext3D service is gone; the overlay is still registered with it.");
        service.RemoveServer(ServerGuid);
        _registered = false;
        _log.Information("overlay: DirectContext3D server unregistered");
    }

    private static MultiServerService? DirectContext3DService() =>
        ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService)
            as MultiServerService;

    #region IDirectContext3DServer / IExternalServer
    public Guid GetServerId() => ServerGuid;
    public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;
    public string GetName() => "Lanlafen AI overlay";
    public string GetVendorId() => "FennoRa";
    public string GetDescription() => "Draws Lanlafen AI's Highlight in Revit glyphs without modifying the document.";
    public string GetApplicationId() => string.Empty;
    public string GetSourceId() => string.Empty;
    public bool UsesHandles() => false;

    /// <summary>
    /// Revit draws in a view only when at least one overlay has content for that view's document.
    /// </summary>
    public bool CanExecute(View view) =>
        HighlightApplies(view) || InferredConnectionsApplies(view) || ModelGroupsApply(view)
        || ImportFindingsApply(view) || SourceFidelityApplies(view);

    private bool HighlightApplies(View view) =>
        _highlightGlyphs.Count > 0
        && _document is not null
        && view.Document.Equals(_document);

    private bool InferredConnectionsApplies(View view) =>
        (_inferredConnectionsElements.Count > 0 || _inferredConnectionsArrows.Count > 0)
        && _inferredConnectionsDocument is not null
        && view.Document.Equals(_inferredConnectionsDocument);

    private bool ModelGroupsApply(View view) =>
        (_modelGroupElements.Count > 0 || _modelGroupArrows.Count > 0)
        && _modelGroupDocument is not null
        && view.Document.Equals(_modelGroupDocument);

    private bool ImportFindingsApply(View view) =>
        _importFindingGlyphs.Count > 0
        && _importFindingDocument is not null
        && view.Document.Equals(_importFindingDocument);

    /// <summary>
    /// Every colour here has transparency 0, so everything goes in the opaque pass.
    /// </summary>
    public bool UseInTransparentPass(View view) => false;
    #endregion

    public Outline GetBoundingBox(View view)
    {
        XYZ? min = null, max = null;
        // Pad by the ring radius or the arrow lift plus its head, whichever is
        // larger — coarse culling only.
        var pad = Math.Max(RingOuterRadius, InferredConnectionsArrowLift + InferredConnectionsHeadLength);
        void Grow(XYZ r)
        {
            min = min is null ? new XYZ(r.X - pad, r.Y - pad, r.Z - pad)
                : new XYZ(Math.Min(min.X, r.X - pad), Math.Min(min.Y, r.Y - pad), Math.Min(min.Z, r.Z - pad));
            max = max is null ? new XYZ(r.X + pad, r.Y + pad, r.Z + pad)
                : new XYZ(Math.Max(max.X, r.X + pad), Math.Max(max.Y, r.Y + pad), Math.Max(max.Z, r.Z + pad));
        }
        void GrowHighlights(IReadOnlyList<HighlightGlyph> glyphs)
        {
            foreach (var glyph in glyphs)
            {
                Grow(glyph.Tip);
                Grow(glyph.LeaderEnd);
            }
        }
        if (HighlightApplies(view))
            GrowHighlights(_highlightGlyphs);
        if (ImportFindingsApply(view))
            GrowHighlights(_importFindingGlyphs);
        if (InferredConnectionsApplies(view))
        {
            foreach (var element in _inferredConnectionsElements)
            {
                Grow(element.Anchor);
                if (element.BoxMin is { } emin && element.BoxMax is { } emax)
                {
                    Grow(emin);
                    Grow(emax);
                }
            }
            foreach (var arrow in _inferredConnectionsArrows)
            {
                Grow(arrow.Start);
                Grow(arrow.End);
            }
        }
        if (ModelGroupsApply(view))
        {
            foreach (var element in _modelGroupElements)
            {
                Grow(element.Anchor);
                if (element.BoxMin is { } emin && element.BoxMax is { } emax)
                {
                    Grow(emin);
                    Grow(emax);
                }
            }
            foreach (var arrow in _modelGroupArrows)
            {
                Grow(arrow.Start);
                Grow(arrow.End);
            }
        }
        if (SourceFidelityApplies(view))
        {
            foreach (var stroke in _sourceFidelityStrokes)
            {
                Grow(stroke.Start);
                Grow(stroke.End);
            }
        }
        // Returns null when no applicable overlay contributed a point.
        return min is null || max is null ? null! : new Outline(min, max);
    }

    public void RenderScene(View view, DisplayStyle displayStyle)
    {
        // Any throw is logged and swallowed; the overlays after the failing one are skipped for
        // that pass.
        try
        {
            // Plan views draw flat glyphs just below the view range's cut plane,
            // culled to its band; every other view draws the 3D glyphs.
            if (view is ViewPlan plan)
            {
                if (HighlightApplies(view))
                    RenderPlanGlyphs(plan, _highlightGlyphs, Accent, AccentFaint);
                if (ImportFindingsApply(view))
                    RenderPlanGlyphs(plan, _importFindingGlyphs, FindingAmber, FindingAmberFaint);
                if (InferredConnectionsApplies(view))
                    RenderPlanGlyphSet(plan, _inferredConnectionsElements, _inferredConnectionsArrows);
                if (ModelGroupsApply(view))
                    RenderPlanGlyphSet(plan, _modelGroupElements, _modelGroupArrows);
                if (SourceFidelityApplies(view))
                    RenderPlanSourceFidelity(plan);
                // Plan views stop here, so none of the 3D glyphs draw in them.
                return;
            }

            if (HighlightApplies(view))
                RenderBillboardGlyphs(view, _highlightGlyphs, Accent, AccentFaint);
            if (ImportFindingsApply(view))
                RenderBillboardGlyphs(view, _importFindingGlyphs, FindingAmber, FindingAmberFaint);
            if (InferredConnectionsApplies(view))
                RenderBillboardGlyphSet(view, _inferredConnectionsElements, _inferredConnectionsArrows);
            if (ModelGroupsApply(view))
                RenderBillboardGlyphSet(view, _modelGroupElements, _modelGroupArrows);
            if (SourceFidelityApplies(view))
                Render3DSourceFidelity();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "overlay: RenderScene failed");
        }
    }

    private static IEnumerable<(XYZ A, XYZ B)> BoxEdges(XYZ lo, XYZ hi)
    {
        // Corners 0–3 are the bottom face and 4–7 the top, in the same order around, so corner k +
        // 4 sits straight above corner k.
        var c = new[]
        {
            new XYZ(lo.X, lo.Y, lo.Z), new XYZ(hi.X, lo.Y, lo.Z),
            new XYZ(hi.X, hi.Y, lo.Z), new XYZ(lo.X, hi.Y, lo.Z),
            new XYZ(lo.X, lo.Y, hi.Z), new XYZ(hi.X, lo.Y, hi.Z),
            new XYZ(hi.X, hi.Y, hi.Z), new XYZ(lo.X, hi.Y, hi.Z),
        };
        var e = new[]
        {
            0, 1, 1, 2, 2, 3, 3, 0, // bottom face
            4, 5, 5, 6, 6, 7, 7, 4, // top face
            0, 4, 1, 5, 2, 6, 3, 7, // verticals
        };
        for (var i = 0; i < e.Length; i += 2)
            yield return (c[e[i]], c[e[i + 1]]);
    }

    private static void RenderBillboardGlyphs(
        View view,
        IReadOnlyList<HighlightGlyph> glyphs,
        ColorWithTransparency ink,
        ColorWithTransparency faint)
    {
        // Rings lie in the view plane so they face the camera; in 3D each ring centres on Tip,
        // while the plan renderer centres it on LeaderEnd.
        var right = view.RightDirection;
        var up = view.UpDirection;

        // Rings: one filled annulus per glyph (quads as two triangles).
        var ringVertexCount = glyphs.Count * RingSegments * 2;
        var ringIndexCount = glyphs.Count * RingSegments * 2;
        var format = new VertexFormat(VertexFormatBits.PositionColored);
        var effect = new EffectInstance(VertexFormatBits.PositionColored);

        var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * ringVertexCount);
        vb.Map(VertexPositionColored.GetSizeInFloats() * ringVertexCount);
        var stream = vb.GetVertexStreamPositionColored();
        foreach (var glyph in glyphs)
            EmitRing(stream, glyph.Tip, right, up, ink);
        vb.Unmap();

        var ib = BuildRingIndices(glyphs.Count, out var ringTriCount);
        DrawContext.FlushBuffer(vb, ringVertexCount, ib, ringTriCount, format, effect, PrimitiveType.TriangleList, 0, ringIndexCount);

        // Wireframes: unlit lines (one stem per glyph + a box's 12 edges).
        var wireBoxes = 0;
        foreach (var g in glyphs)
            if (g.BoxMin is not null && g.BoxMax is not null) wireBoxes++;
        // One stem per glyph plus 12 edges per box with both corners; 3 glyphs, 2 with boxes, give
        // 27 lines and 54 vertices. The emission below follows the same order: all stems first,
        // then the boxes.
        var wireLines = glyphs.Count + wireBoxes * 12;
        var lineVertexCount = wireLines * 2;
        var lvb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * lineVertexCount);
        lvb.Map(VertexPositionColored.GetSizeInFloats() * lineVertexCount);
        var s = lvb.GetVertexStreamPositionColored();
        foreach (var g in glyphs)
        {
            s.AddVertex(new VertexPositionColored(g.Tip, ink));
            s.AddVertex(new VertexPositionColored(g.LeaderEnd, ink));
        }
        foreach (var g in glyphs)
        {
            if (g.BoxMin is null || g.BoxMax is null) continue;
            foreach (var (p, q) in BoxEdges(g.BoxMin, g.BoxMax))
            {
                s.AddVertex(new VertexPositionColored(p, faint));
                s.AddVertex(new VertexPositionColored(q, faint));
            }
        }
        lvb.Unmap();

        var lib = new IndexBuffer(IndexLine.GetSizeInShortInts() * wireLines);
        lib.Map(IndexLine.GetSizeInShortInts() * wireLines);
        var ls = lib.GetIndexStreamLine();
        // Each line joins a consecutive vertex pair, in the order the vertices were written.
        for (var i = 0; i < wireLines; i++)
            ls.AddLine(new IndexLine(i * 2, i * 2 + 1));
        lib.Unmap();

        DrawContext.FlushBuffer(
            lvb, lineVertexCount, lib,
            wireLines * IndexLine.GetSizeInShortInts(), format, effect, PrimitiveType.LineList, 0, wireLines);
    }

    /// <summary>Filled annulus around <paramref name="center"/> in a view plane
    /// spanned by <paramref name="right"/>/<paramref name="up"/> (unit, orthogonal).</summary>
    private static void EmitRing(
        VertexStreamPositionColored stream,
        XYZ center,
        XYZ right,
        XYZ up,
        ColorWithTransparency color)
    {
        for (var i = 0; i < RingSegments; i++)
        {
            var a = 2 * Math.PI * i / RingSegments;
            var dir = right * Math.Cos(a) + up * Math.Sin(a);
            stream.AddVertex(new VertexPositionColored(center + dir * RingOuterRadius, color));
            stream.AddVertex(new VertexPositionColored(center + dir * RingInnerRadius, color));
        }
    }

    private static IndexBuffer BuildRingIndices(int ringCount, out int indexCount)
    {
        var totalVerts = ringCount * RingSegments * 2;
        // Two vertices and two triangles per segment make the triangle count equal the vertex
        // count, so the index size is vertices × 3 shorts: one ring gives 48 triangles and 144
        // shorts. The out value is that short count, not a triangle count.
        indexCount = totalVerts * IndexTriangle.GetSizeInShortInts();
        var ib = new IndexBuffer(indexCount);
        ib.Map(indexCount);
        var t = ib.GetIndexStreamTriangle();
        for (var ring = 0; ring < ringCount; ring++)
        {
            var baseIdx = ring * RingSegments * 2;
            for (var i = 0; i < RingSegments; i++)
            {
                var o0 = baseIdx + i * 2;
                var i0 = o0 + 1;
                // The next segment wraps back onto this ring's vertex 0/1.
                var o1 = baseIdx + ((i + 1) % RingSegments) * 2;
                var i1 = o1 + 1;
                t.AddTriangle(new IndexTriangle(o0, o1, i1));
                t.AddTriangle(new IndexTriangle(o0, i1, i0));
            }
        }
        ib.Unmap();
        return ib;
    }

    /// <summary>Plan glyph: a ring viewed plan-on at the leader end's X, Y plus
    /// the element's footprint (curve pieces, else its box's floor rectangle),
    /// all 0.10 ft below the view's cut plane and culled to the view range.</summary>
    private void RenderPlanGlyphs(
        ViewPlan plan,
        IReadOnlyList<HighlightGlyph> glyphs,
        ColorWithTransparency ink,
        ColorWithTransparency faint)
    {
        // When the view range can't be read, nothing draws in this view, rings included.
        if (!TryGetPlanBand(plan, out var cutZ, out var bottomZ)) return;
        // Draw just below the cut plane so the glyphs stay inside the view range.
        var glyphZ = cutZ - 0.10;

        var visible = new List<HighlightGlyph>();
        foreach (var g in glyphs)
        {
            var top = g.ElementTopZ;
            // The test value mirrors the element's top about the leader end: with top 10 ft and
            // leader end 12 ft it is 14 ft, so a cut plane at 13 ft drops the glyph even though
            // the leader end sits below it.
            if (2.0 * g.LeaderEnd.Z - top > cutZ) continue; // ring above the clip
            if (top < bottomZ) continue;                    // element below the clip
            visible.Add(g);
        }
        // When nothing survives the cull, no buffer is allocated at all.
        if (visible.Count == 0) return;

        var format = new VertexFormat(VertexFormatBits.PositionColored);
        var effect = new EffectInstance(VertexFormatBits.PositionColored);

        // Rings, viewed plan-on (centered on the leader end's X, Y).
        var ringVertexCount = visible.Count * RingSegments * 2;
        var ringIndexCount = visible.Count * RingSegments * 2;
        var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * ringVertexCount);
        vb.Map(VertexPositionColored.GetSizeInFloats() * ringVertexCount);
        var stream = vb.GetVertexStreamPositionColored();
        foreach (var g in visible)
            EmitRing(
                stream,
                new XYZ(g.LeaderEnd.X, g.LeaderEnd.Y, glyphZ),
                XYZ.BasisX, XYZ.BasisY,
                ink);
        vb.Unmap();

        var ib = BuildRingIndices(visible.Count, out var ringTriCount);
        DrawContext.FlushBuffer(vb, ringVertexCount, ib, ringTriCount, format, effect, PrimitiveType.TriangleList, 0, ringIndexCount);

        // Footprints: each curve sample piece, else the box's floor rectangle.
        var segCount = 0;
        foreach (var g in visible)
        {
            // A curve with at least two points takes precedence over the box; a single-point curve
            // falls back to the box.
            if (g.CurvePoints is { Count: > 1 } cw)
                segCount += cw.Count - 1;
            else if (g.BoxMin is not null && g.BoxMax is not null)
                segCount += 4;
        }
        // Rings are already drawn by now; only the footprint step is skipped.
        if (segCount == 0) return;

        // triCount holds vertices here (four per footprint quad) and indexCount holds triangles
        // (two per quad); FlushBuffer takes the latter as its primitive count. Example: 3 curve
        // pieces plus one box give 7 quads, 28 vertices, 14 triangles and 42 index shorts.
        var triCount = segCount * 4;
        var indexCount = segCount * 2;
        var wb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * triCount);
        wb.Map(VertexPositionColored.GetSizeInFloats() * triCount);
        var ws = wb.GetVertexStreamPositionColored();
        foreach (var g in visible)
        {
            if (g.CurvePoints is { Count: > 1 } cw)
            {
                for (var i = 0; i < cw.Count - 1; i++)
                    EmitFlatSegment(ws, cw[i], cw[i + 1], glyphZ, ink);
            }
            else if (g.BoxMin is { } lo && g.BoxMax is { } hiB)
            {
                // Box footprint at glyphZ.
                var p0 = new XYZ(lo.X, lo.Y, glyphZ);
                var p1 = new XYZ(hiB.X, lo.Y, glyphZ);
                var p2 = new XYZ(hiB.X, hiB.Y, glyphZ);
                var p3 = new XYZ(lo.X, hiB.Y, glyphZ);
                var rect = new[] { p0, p1, p2, p3 };
                for (var e = 0; e < 4; e++)
                {
                    var a = rect[e];
                    var b = rect[(e + 1) % 4];
                    EmitFlatSegment(ws, a, b, glyphZ, faint);
                }
            }
        }
        wb.Unmap();

        var ibx = new IndexBuffer(IndexTriangle.GetSizeInShortInts() * indexCount);
        ibx.Map(IndexTriangle.GetSizeInShortInts() * indexCount);
        var ts = ibx.GetIndexStreamTriangle();
        for (var i = 0; i < segCount; i++)
        {
            var b = i * 4;
            ts.AddTriangle(new IndexTriangle(b, b + 1, b + 2));
            ts.AddTriangle(new IndexTriangle(b, b + 2, b + 3));
        }
        ibx.Unmap();

        DrawContext.FlushBuffer(
            wb, triCount, ibx,
            indexCount * IndexTriangle.GetSizeInShortInts(), format, effect, PrimitiveType.TriangleList, 0, indexCount);
    }

    /// <summary>A flat strip <see cref="StrokeHalfWidth"/> either side of
    /// <paramref name="a"/>→<paramref name="b"/> at height <paramref name="z"/>
    /// (one quad, 4 vertices).</summary>
    private static void EmitFlatSegment(
        VertexStreamPositionColored stream,
        XYZ a,
        XYZ b,
        double z,
        ColorWithTransparency color)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length segment keeps len at 1e-9 so the division is defined; px and py then come
        // out 0 and the quad collapses to a point.
        if (len < 1e-9) len = 1e-9;
        // Perpendicular offset in plan: for a → b along +X, (px, py) is (0, 0.08), so the strip is
        // 0.16 ft wide. Only X and Y of a and b are used; every vertex takes z from the parameter.
        var px = -dy / len * StrokeHalfWidth;
        var py = dx / len * StrokeHalfWidth;
        stream.AddVertex(new VertexPositionColored(new XYZ(a.X + px, a.Y + py, z), color));
        stream.AddVertex(new VertexPositionColored(new XYZ(b.X + px, b.Y + py, z), color));
        stream.AddVertex(new VertexPositionColored(new XYZ(b.X - px, b.Y - py, z), color));
        stream.AddVertex(new VertexPositionColored(new XYZ(a.X - px, a.Y - py, z), color));
    }

    /// <summary>Resolve the plan's cut and bottom-clip elevations (swapped if
    /// inverted); false when the view range can't be read.</summary>
    private bool TryGetPlanBand(ViewPlan plan, out double cutZ, out double bottomZ)
    {
        cutZ = 0;
        bottomZ = 0;
        try
        {
            var range = plan.GetViewRange();
            // Each plane resolves its own level; an id that doesn't resolve to a Level falls back
            // to the view's GenLevel, and with no level at all the elevation is 0 plus the offset.
            double Resolve(PlanViewPlane planePlane)
            {
                var offset = range.GetOffset(planePlane);
                var level = plan.Document.GetElement(range.GetLevelId(planePlane)) as Level
                    ?? plan.GenLevel;
                return (level is null ? 0.0 : RevitLevelElevation.ProjectFeet(level)) + offset;
            }

            cutZ = Resolve(PlanViewPlane.CutPlane);
            bottomZ = Resolve(PlanViewPlane.BottomClipPlane);
            // Swapped so cutZ is always the higher of the two; the culling in every plan renderer
            // relies on bottomZ <= cutZ.
            if (bottomZ > cutZ) (cutZ, bottomZ) = (bottomZ, cutZ);
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "overlay: could not resolve plan view range for {View} — no glyphs drawn in it",
                plan.Name);
            return false;
        }
    }

    /// <summary>The palette colour for a policy index (wrapping around the
    /// palette).</summary>
    private static ColorWithTransparency InferredConnectionsColor(int index) =>
        InferredConnectionsColors[index % InferredConnectionsColors.Length];

    /// <summary>
    /// The faint palette is built from the same RootPalette in the same order, so index k has
    /// matching full and faint shades. Indices wrap: with n colours, index n + 2 picks colour 2,
    /// and the index is expected to be non-negative.
    /// </summary>
    private static ColorWithTransparency InferredConnectionsFaintColor(int index) =>
        InferredConnectionsColorsFaint[index % InferredConnectionsColorsFaint.Length];

    private static Vec3 ToVec3(XYZ p) => new(p.X, p.Y, p.Z);
    private static XYZ ToXYZ(Vec3 p) => new(p.X, p.Y, p.Z);

    /// <summary>
    /// 3D inference / model-group glyphs for a non-plan view: a billboard ring
    /// per root element, a faint wireframe per nested child with a box, then
    /// the connection arrows. Flat vertex colors throughout.
    /// </summary>
    private static void RenderBillboardGlyphSet(
        View view,
        IReadOnlyList<InferredConnectionsElementGlyph> elements,
        IReadOnlyList<InferredConnectionsArrowGlyph> arrows)
    {
        var right = view.RightDirection;
        var up = view.UpDirection;
        var format = new VertexFormat(VertexFormatBits.PositionColored);
        var effect = new EffectInstance(VertexFormatBits.PositionColored);

        // Rings (root elements only), all in one draw first.
        var visibleRingCount = 0;
        var visibleWireCount = 0;
        // Roots get a ring and never a box, even when they carry one; children without both box
        // corners draw nothing.
        foreach (var element in elements)
        {
            if (element.IsRoot)
            {
                visibleRingCount++;
                continue;
            }
            if (element.BoxMin is not null && element.BoxMax is not null)
                visibleWireCount++;
        }
        if (visibleRingCount > 0)
        {
            var ringVertexCount = visibleRingCount * RingSegments * 2;
            var ringIndexCount = visibleRingCount * RingSegments * 2;
            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * ringVertexCount);
            vb.Map(VertexPositionColored.GetSizeInFloats() * ringVertexCount);
            var stream = vb.GetVertexStreamPositionColored();
            // Same root filter and order as the count above, so the ring buffer fills exactly.
            foreach (var element in elements.Where(e => e.IsRoot))
                EmitRing(stream, element.Anchor, right, up, InferredConnectionsColor(element.ColorIndex));
            vb.Unmap();
            var ib = BuildRingIndices(visibleRingCount, out var ringTriCount);
            DrawContext.FlushBuffer(vb, ringVertexCount, ib, ringTriCount, format, effect, PrimitiveType.TriangleList, 0, ringIndexCount);
        }

        // The 3D box: nested children keep the faint wireframe.
        if (visibleWireCount > 0)
        {
            // 12 edges × 2 vertices = 24 vertices per box.
            var wireVertexCount = visibleWireCount * 24;
            var wireLines = visibleWireCount * 12;
            var wvb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * wireVertexCount);
            wvb.Map(VertexPositionColored.GetSizeInFloats() * wireVertexCount);
            var ws = wvb.GetVertexStreamPositionColored();
            foreach (var element in elements.Where(e => !e.IsRoot))
            {
                if (element.BoxMin is null || element.BoxMax is null) continue;
                var faint = InferredConnectionsFaintColor(element.ColorIndex);
                foreach (var (p, q) in BoxEdges(element.BoxMin, element.BoxMax))
                {
                    ws.AddVertex(new VertexPositionColored(p, faint));
                    ws.AddVertex(new VertexPositionColored(q, faint));
                }
            }
            wvb.Unmap();
            var lib = new IndexBuffer(IndexLine.GetSizeInShortInts() * wireLines);
            lib.Map(IndexLine.GetSizeInShortInts() * wireLines);
            var ls = lib.GetIndexStreamLine();
            for (var i = 0; i < wireLines; i++) ls.AddLine(new IndexLine(i * 2, i * 2 + 1));
            lib.Unmap();
            DrawContext.FlushBuffer(wvb, wireVertexCount, lib,
                wireLines * IndexLine.GetSizeInShortInts(), format, effect, PrimitiveType.LineList, 0, wireLines);
        }

        // The connection arrows last: lifted arc ribbons with a cone at each head.
        if (arrows.Count > 0)
            RenderArrowGlyphs(view, format, effect, arrows);
    }

    /// <summary>
    /// The connection arrows: a sampled arc per action lifted 0.5 m (a ribbon
    /// facing the view, half-width 0.08) and an 8-segment oriented cone (base
    /// radius 0.48, length 0.96) at the arc's last sample. One vertex buffer
    /// with flat colors fills every arc and cone, drawn in one call.
    /// </summary>
    private static void RenderArrowGlyphs(
        View view,
        VertexFormat format,
        EffectInstance effect,
        IReadOnlyList<InferredConnectionsArrowGlyph> arrows)
    {
        var viewDirection = ToVec3(view.ViewDirection);
        var arcs = new List<IReadOnlyList<Vec3>>(arrows.Count);
        foreach (var arrow in arrows)
            arcs.Add(InferredConnectionsArrowGeometry.SampleArc(
                ToVec3(arrow.Start), ToVec3(arrow.End),
                InferredConnectionsArrowLift, InferredConnectionsArcSegments));

        // Ribbon quads (4 vertices, 2 triangles each), then per cone its two
        // hub vertices and rim (2 triangles per rim segment).
        var quadCount = arrows.Count * InferredConnectionsArcSegments;
        var coneVertexCount = 2 + InferredConnectionsHeadSegments;
        // Each arrow takes 12 ribbon quads (48 vertices) plus 10 cone vertices, 58 in all, and 24
        // + 16 = 40 triangles; all arrows share this one buffer and one draw call.
        var vertexCount = quadCount * 4 + arrows.Count * coneVertexCount;
        var triCount = quadCount * 2 + arrows.Count * InferredConnectionsHeadSegments * 2;

        var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * vertexCount);
        vb.Map(VertexPositionColored.GetSizeInFloats() * vertexCount);
        var stream = vb.GetVertexStreamPositionColored();
        for (var ai = 0; ai < arrows.Count; ai++)
        {
            var color = InferredConnectionsColor(arrows[ai].ColorIndex);
            var arc = arcs[ai];
            // Reads arc[i + 1] up to i = 12, so SampleArc must return at least 13 points; the cone
            // below also needs the last two.
            for (var i = 0; i < InferredConnectionsArcSegments; i++)
            {
                var p0 = arc[i];
                var p1 = arc[i + 1];
                var half = InferredConnectionsArrowGeometry.RibbonHalfWidthVector(
                    p1.Minus(p0).Normalized(), viewDirection, InferredConnectionsRibbonHalfWidth);
                stream.AddVertex(new VertexPositionColored(ToXYZ(p0.Plus(half)), color));
                stream.AddVertex(new VertexPositionColored(ToXYZ(p1.Plus(half)), color));
                stream.AddVertex(new VertexPositionColored(ToXYZ(p1.Minus(half)), color));
                stream.AddVertex(new VertexPositionColored(ToXYZ(p0.Minus(half)), color));
            }
        }
        for (var ai = 0; ai < arrows.Count; ai++)
        {
            var color = InferredConnectionsColor(arrows[ai].ColorIndex);
            var arc = arcs[ai];
            var head = arc[arc.Count - 1];
            // The cone points along the arc's last segment, not along the straight line from start
            // to end.
            var direction = head.Minus(arc[arc.Count - 2]);
            var (tip, baseCenter, rim) = InferredConnectionsArrowGeometry.ConeVertices(
                head, direction, InferredConnectionsHeadLength, InferredConnectionsHeadBaseRadius,
                InferredConnectionsHeadSegments);
            stream.AddVertex(new VertexPositionColored(ToXYZ(tip), color));
            stream.AddVertex(new VertexPositionColored(ToXYZ(baseCenter), color));
            foreach (var r in rim)
                stream.AddVertex(new VertexPositionColored(ToXYZ(r), color));
        }
        vb.Unmap();

        var indexCount = triCount * IndexTriangle.GetSizeInShortInts();
        var ib = new IndexBuffer(indexCount);
        ib.Map(indexCount);
        var ts = ib.GetIndexStreamTriangle();
        for (var i = 0; i < quadCount; i++)
        {
            var b = i * 4;
            ts.AddTriangle(new IndexTriangle(b, b + 1, b + 2));
            ts.AddTriangle(new IndexTriangle(b, b + 2, b + 3));
        }
        // Cone vertices follow all ribbon vertices, so the first cone starts at quadCount × 4 and
        // each next one 10 vertices later.
        var coneBase = quadCount * 4;
        for (var ai = 0; ai < arrows.Count; ai++)
        {
            var tipIndex = coneBase + ai * coneVertexCount;
            var centerIndex = tipIndex + 1;
            var rimIndex = tipIndex + 2;
            for (var k = 0; k < InferredConnectionsHeadSegments; k++)
            {
                var r0 = rimIndex + k;
                // Wraps the last rim segment back onto rim vertex 0.
                var r1 = rimIndex + (k + 1) % InferredConnectionsHeadSegments;
                ts.AddTriangle(new IndexTriangle(tipIndex, r0, r1));
                // The base triangle lists r1 before r0, the opposite winding of the side triangle,
                // and closes the cone's base around its centre vertex.
                ts.AddTriangle(new IndexTriangle(centerIndex, r1, r0));
            }
        }
        ib.Unmap();

        DrawContext.FlushBuffer(vb, vertexCount, ib, indexCount, format, effect, PrimitiveType.TriangleList, 0, triCount);
    }

    /// <summary>The model-group/inference plan detail: per root a ring at the
    /// anchor, per nested child a faint footprint rectangle, per action a flat
    /// shaft and head, culled to the view's elevation band.</summary>
    private void RenderPlanGlyphSet(
        ViewPlan plan,
        IReadOnlyList<InferredConnectionsElementGlyph> elements,
        IReadOnlyList<InferredConnectionsArrowGlyph> arrows)
    {
        if (!TryGetPlanBand(plan, out var cutZ, out var bottomZ)) return;
        // Just below the cut plane, like the Highlight plan glyphs.
        var glyphZ = cutZ - 0.10;

        var visibleElements = new List<InferredConnectionsElementGlyph>();
        foreach (var element in elements)
        {
            var top = element.ElementTopZ;
            // Same two tests as the Highlight plan glyphs, with the anchor in place of the leader
            // end; roots and children are culled alike.
            if (2.0 * element.Anchor.Z - top > cutZ) continue; // ring above the clip
            if (top < bottomZ) continue;                       // box below the clip
            visibleElements.Add(element);
        }
        var visibleArrows = new List<InferredConnectionsArrowGlyph>();
        foreach (var arrow in arrows)
        {
            // An arrow is kept when either end lies inside the band; its lift is not tested.
            var startIn = arrow.Start.Z >= bottomZ && arrow.Start.Z <= cutZ;
            var endIn = arrow.End.Z >= bottomZ && arrow.End.Z <= cutZ;
            if (startIn || endIn) visibleArrows.Add(arrow);
        }

        var format = new VertexFormat(VertexFormatBits.PositionColored);
        var effect = new EffectInstance(VertexFormatBits.PositionColored);

        // Anchor circles: root elements only; nested children draw a footprint.
        var visibleRingCount = 0;
        var visibleBoxCount = 0;
        foreach (var element in visibleElements)
        {
            if (element.IsRoot) visibleRingCount++;
            else if (element.BoxMin is not null && element.BoxMax is not null) visibleBoxCount++;
        }
        if (visibleRingCount > 0)
        {
            var ringVertexCount = visibleRingCount * RingSegments * 2;
            var ringIndexCount = visibleRingCount * RingSegments * 2;
            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * ringVertexCount);
            vb.Map(VertexPositionColored.GetSizeInFloats() * ringVertexCount);
            var stream = vb.GetVertexStreamPositionColored();
            foreach (var element in visibleElements)
                if (element.IsRoot)
                    EmitRing(
                        stream,
                        new XYZ(element.Anchor.X, element.Anchor.Y, glyphZ),
                        XYZ.BasisX, XYZ.BasisY,
                        InferredConnectionsColor(element.ColorIndex));
            vb.Unmap();
            var ib = BuildRingIndices(visibleRingCount, out var ringTriCount);
            DrawContext.FlushBuffer(vb, ringVertexCount, ib, ringTriCount, format, effect, PrimitiveType.TriangleList, 0, ringIndexCount);
        }

        // Flat quads: four per child footprint, two per arrow (shaft + head).
        var quadCount = visibleBoxCount * 4 + visibleArrows.Count * 2;
        // The rings are already drawn by now; with no footprints or arrows only the flat quads are
        // skipped.
        if (quadCount == 0) return;

        var totalVertexCount = quadCount * 4;
        var totalTriCount = quadCount * 2;
        var vb2 = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * totalVertexCount);
        vb2.Map(VertexPositionColored.GetSizeInFloats() * totalVertexCount);
        var stream2 = vb2.GetVertexStreamPositionColored();

        // Must visit the same children that visibleBoxCount counted, or the vertices written drift
        // from the buffer size.
        foreach (var element in visibleElements)
        {
            if (element.IsRoot || element.BoxMin is null || element.BoxMax is null) continue;
            var faint = InferredConnectionsFaintColor(element.ColorIndex);
            var rect = new[]
            {
                new XYZ(element.BoxMin.X, element.BoxMin.Y, glyphZ),
                new XYZ(element.BoxMax.X, element.BoxMin.Y, glyphZ),
                new XYZ(element.BoxMax.X, element.BoxMax.Y, glyphZ),
                new XYZ(element.BoxMin.X, element.BoxMax.Y, glyphZ),
            };
            for (var e = 0; e < 4; e++)
                EmitFlatSegment(stream2, rect[e], rect[(e + 1) % 4], glyphZ, faint);
        }

        foreach (var arrow in visibleArrows)
            EmitPlanArrow(stream2, arrow, glyphZ);

        vb2.Unmap();

        var ib2 = new IndexBuffer(IndexTriangle.GetSizeInShortInts() * totalTriCount);
        ib2.Map(IndexTriangle.GetSizeInShortInts() * totalTriCount);
        var s2 = ib2.GetIndexStreamTriangle();
        for (var i = 0; i < quadCount; i++)
        {
            var b = i * 4;
            s2.AddTriangle(new IndexTriangle(b, b + 1, b + 2));
            s2.AddTriangle(new IndexTriangle(b, b + 2, b + 3));
        }
        ib2.Unmap();
        DrawContext.FlushBuffer(vb2, totalVertexCount, ib2,
            totalTriCount * IndexTriangle.GetSizeInShortInts(), format, effect, PrimitiveType.TriangleList, 0, totalTriCount);
    }

    private static void EmitPlanArrow(
        VertexStreamPositionColored stream,
        InferredConnectionsArrowGlyph arrow,
        double z)
    {
        var color = InferredConnectionsColor(arrow.ColorIndex);
        var dx = arrow.End.X - arrow.Start.X;
        var dy = arrow.End.Y - arrow.Start.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length arrow keeps len at 1e-9 so the division is defined; u and v then come out
        // 0 and the shaft and head collapse onto the start point.
        if (len < 1e-9) len = 1e-9;
        var u = dx / len;
        var v = dy / len;
        // Caps the head at half the arrow's plan length: a 1.0 ft arrow gets a 0.5 ft head and a
        // 0.5 ft shaft; anything 1.92 ft or longer gets the full 0.96 ft head.
        var headLen = Math.Min(InferredConnectionsHeadLength, len * 0.5);
        var shaftStart = new XYZ(arrow.Start.X, arrow.Start.Y, z);
        // shaftEnd is where the head's base sits; the head's tip is at End.
        var shaftEnd = new XYZ(arrow.End.X - u * headLen, arrow.End.Y - v * headLen, z);
        EmitFlatSegment(stream, shaftStart, shaftEnd, z, color);
        // The arrowhead reads as a filled triangle.
        var px = -v * InferredConnectionsHeadBaseRadius;
        var py = u * InferredConnectionsHeadBaseRadius;
        var headVertices = new[]
        {
            new XYZ(arrow.End.X, arrow.End.Y, z),
            new XYZ(shaftEnd.X + px, shaftEnd.Y + py, z),
            new XYZ(shaftEnd.X - px, shaftEnd.Y - py, z),
        };
        // Three head vertices plus the repeat below make a 4-vertex block, so the caller's fixed
        // quad indexing (b, b+1, b+2 / b, b+2, b+3) stays aligned.
        stream.AddVertex(new VertexPositionColored(headVertices[0], color));
        stream.AddVertex(new VertexPositionColored(headVertices[1], color));
        stream.AddVertex(new VertexPositionColored(headVertices[2], color));
        // The fourth vertex repeats the last, so the quad's second triangle is degenerate.
        stream.AddVertex(new VertexPositionColored(headVertices[2], color));
    }

    /// <summary>Source fidelity in a plan: strokes within the view's elevation
    /// band (plus a tolerance) as flat strips 0.08 ft below the cut plane.</summary>
    private void RenderPlanSourceFidelity(ViewPlan plan)
    {
        if (!TryGetPlanBand(plan, out var cutZ, out var bottomZ)) return;
        // 0.08 ft below the cut, which puts these strips 0.02 ft above the other plan glyphs at
        // 0.10.
        var glyphZ = cutZ - 0.08;
        var visible = new List<SourceFidelityStrokeGlyph>();
        foreach (var stroke in _sourceFidelityStrokes)
        {
            // Inclusive band plus 1 ft each side: with bottom 0 ft and cut 4 ft, strokes from −1
            // ft through 5 ft draw.
            if (stroke.ElevationFeet >= bottomZ - SourceFidelityPlanToleranceFeet
                && stroke.ElevationFeet <= cutZ + SourceFidelityPlanToleranceFeet)
                visible.Add(stroke);
        }
        if (visible.Count == 0) return;
        FlushFlatStrokeQuads(visible, glyphZ);
    }

    /// <summary>Source fidelity in a 3D view: a flat strip per stroke 0.05 ft
    /// above its own elevation, plus an unlit line 0.06 ft above it.</summary>
    private void Render3DSourceFidelity()
    {
        // In 3D every stroke draws, with no elevation cull.
        var strokes = _sourceFidelityStrokes;
        if (strokes.Count == 0) return;
        FlushFlatStrokeQuads(strokes, overrideZ: null);
        FlushStrokeLines(strokes);
    }

    /// <summary>Filled flat quads, one per stroke, at one z each (the plan cut
    /// -0.08 lift, or the source line's own elevation + 0.05 in 3D).</summary>
    private static void FlushFlatStrokeQuads(
        IReadOnlyList<SourceFidelityStrokeGlyph> strokes, double? overrideZ)
    {
        var format = new VertexFormat(VertexFormatBits.PositionColored);
        var effect = new EffectInstance(VertexFormatBits.PositionColored);
        // Chunks of 16,000 quads use 64,000 vertices, so every index in a chunk stays below
        // 65,536; each chunk numbers its vertices from 0 again.
        for (var start = 0; start < strokes.Count; start += SourceFidelityMaxQuadsPerChunk)
        {
            var end = Math.Min(start + SourceFidelityMaxQuadsPerChunk, strokes.Count);
            var pieceCount = end - start;
            var triCount = pieceCount * 4;   // 4 verts/quad
            var indexCount = pieceCount * 2; // 2 tris/quad
            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * triCount);
            vb.Map(VertexPositionColored.GetSizeInFloats() * triCount);
            var stream = vb.GetVertexStreamPositionColored();
            for (var i = 0; i < pieceCount; i++)
            {
                var piece = strokes[start + i];
                var color = piece.IsMissing ? SourceFidelityMissingRed : SourceFidelityExtraCyan;
                // In 3D the strip sits 0.05 ft above the stroke's elevation; the endpoints' own Z
                // values are ignored.
                var z = overrideZ ?? (piece.ElevationFeet + 0.05);
                EmitFlatSegment(stream, piece.Start, piece.End, z, color);
            }
            vb.Unmap();
            var ib = new IndexBuffer(IndexTriangle.GetSizeInShortInts() * indexCount);
            ib.Map(IndexTriangle.GetSizeInShortInts() * indexCount);
            var ts = ib.GetIndexStreamTriangle();
            for (var i = 0; i < pieceCount; i++)
            {
                var b = i * 4;
                ts.AddTriangle(new IndexTriangle(b, b + 1, b + 2));
                ts.AddTriangle(new IndexTriangle(b, b + 2, b + 3));
            }
            ib.Unmap();
            DrawContext.FlushBuffer(
                vb, triCount, ib, indexCount * IndexTriangle.GetSizeInShortInts(), format, effect, PrimitiveType.TriangleList, 0, indexCount);
        }
    }

    /// <summary>Unlit lines, one per stroke from its start to its end, 0.06 ft
    /// above the stroke's elevation.</summary>
    private static void FlushStrokeLines(IReadOnlyList<SourceFidelityStrokeGlyph> strokes)
    {
        var format = new VertexFormat(VertexFormatBits.PositionColored);
        var effect = new EffectInstance(VertexFormatBits.PositionColored);
        // Chunks of 32,000 strokes use 64,000 vertices, keeping the line indices in ushort range.
        for (var start = 0; start < strokes.Count; start += SourceFidelityMaxLinesPerChunk)
        {
            var end = Math.Min(start + SourceFidelityMaxLinesPerChunk, strokes.Count);
            var pieceCount = end - start;
            var vCount = pieceCount * 2;     // 1 vertex per endpoint
            var lCount = pieceCount;         // 1 line per stroke
            var vb = new VertexBuffer(VertexPositionColored.GetSizeInFloats() * vCount);
            vb.Map(VertexPositionColored.GetSizeInFloats() * vCount);
            var stream = vb.GetVertexStreamPositionColored();
            for (var i = 0; i < pieceCount; i++)
            {
                var piece = strokes[start + i];
                var color = piece.IsMissing ? SourceFidelityMissingRed : SourceFidelityExtraCyan;
                // 0.01 ft above the 3D strip; the endpoints' Z values are again ignored.
                var z = piece.ElevationFeet + 0.06;
                stream.AddVertex(new VertexPositionColored(
                    new XYZ(piece.Start.X, piece.Start.Y, z), color));
                stream.AddVertex(new VertexPositionColored(
                    new XYZ(piece.End.X, piece.End.Y, z), color));
            }
            vb.Unmap();
            var ib = new IndexBuffer(IndexLine.GetSizeInShortInts() * lCount);
            ib.Map(IndexLine.GetSizeInShortInts() * lCount);
            var ls = ib.GetIndexStreamLine();
            for (var i = 0; i < lCount; i++)
                ls.AddLine(new IndexLine(i * 2, i * 2 + 1));
            ib.Unmap();
            DrawContext.FlushBuffer(
                vb, vCount, ib, lCount * IndexLine.GetSizeInShortInts(), format, effect, PrimitiveType.LineList, 0, lCount);
        }
    }
}
