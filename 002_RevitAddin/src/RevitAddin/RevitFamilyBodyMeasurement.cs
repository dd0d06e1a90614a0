/*
 * Measures the physical bodies of family types in a Revit project by placing temporary instances
 * inside a rolled-back trial and reading their triangulated geometry. Query turns a JSON request
 * into SelectedFamilyType rows and passes them to Measure. Measure refuses during write holds or
 * open operations, then runs in a quiet-measurement scope and either measures loaded types
 * directly or first loads missing library families inside a transaction group. MeasureLoaded
 * places the types, and BoundsAtLocation turns each instance's geometry into insertion-relative
 * metre bounds, which MeasuredRow merges with the type's parameters. ComparePlacement reuses the
 * same bounds to check an instance that is already placed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>Measures the bodies of selected family types by placing fresh, rolled-back instances
/// and reading their geometry.</summary>
internal static class RevitFamilyBodyMeasurement {
    /// <summary>
    /// Shared limit for Query and Measure: a request with zero types or more than four is refused
    /// before any Revit work.
    /// </summary>
    private const int MaxTypes = 4;

    /// <summary>Upper bound on the vertices gathered for one placed body.</summary>
    private const int MaxVerticesPerType = 200000;

    /// <summary>
    /// Every failure returns this one shape, an object holding only an "error" string, instead of
    /// throwing.
    /// </summary>
    internal static JsonObject Error(string detail) => new() { ["error"] = detail };

    /// <summary>Reads the selected types from a request's params and measures them. Missing types are
    /// loaded from the library only when the request allows it and an index and loader are at hand.</summary>
    internal static JsonObject Query(
        Document document,
        JsonElement payload,
        LibraryFamilyIndex? library = null,
        ILibraryFamilyLoader? loader = null) {
        // Family documents are refused, because measuring places instances, which needs a project.
        if (document is null || document.IsFamilyDocument) {
            return Error("No active project.");
        }
        // Needs params.types to be a JSON array of 1 to 4 items; for example, an empty array, five
        // items or a non-array value all return the same error.
        if (!payload.TryGetProperty("params", out var parameters) ||
            !parameters.TryGetProperty("types", out var types) ||
            types.ValueKind != JsonValueKind.Array ||
            types.GetArrayLength() is < 1 or > MaxTypes) {
            return Error($"Measure between one and {MaxTypes} selected family types at a time.");
        }

        var selected = new List<SelectedFamilyType>();
        // family and type_name are required, because GetProperty throws when they are absent,
        // while a missing or null category or placement_host becomes an empty string.
        foreach (var item in types.EnumerateArray()) {
            selected.Add(new SelectedFamilyType(
                item.GetProperty("family").GetString(),
                item.GetProperty("type_name").GetString(),
                item.TryGetProperty("category", out var category) ? category.GetString() ?? "" : "",
                item.TryGetProperty("placement_host", out var host) ? host.GetString() ?? "" : ""));
        }

        // Only a literal JSON true enables library loading; the string "true" or a missing flag
        // leaves it off.
        var allowLibrary = parameters.TryGetProperty("allow_library", out var allow) &&
            allow.ValueKind == JsonValueKind.True;
        // The library path is taken only when the flag, the index and the loader are all present;
        // otherwise only types already in the project can be measured.
        return allowLibrary && library is not null && loader is not null
            ? Measure(document, selected, library, loader)
            : Measure(document, selected, null, null);
    }

    /// <summary>Measure the selected family types, placing a fresh rolled-back instance so origin,
    /// facing and geometry come from the real Revit placement. With a library index and loader, types
    /// missing from the project are loaded first inside a transaction group.</summary>
    internal static JsonObject Measure(
        Document document,
        IReadOnlyList<SelectedFamilyType> selected,
        LibraryFamilyIndex? library = null,
        ILibraryFamilyLoader? loader = null) {
        var n = selected.Count;
        // Checked again because Measure can be called directly, not only through Query.
        if (n is < 1 or > MaxTypes) {
            return Error($"Measure between one and {MaxTypes} selected family types at a time.");
        }

        // A modifiable document already has an open transaction, which would keep the trial from
        // opening its own, and a read-only document cannot host the trial at all.
        if (document.IsReadOnly || document.IsModifiable ||
            RevitDocumentWriteGuard.CurrentAudit(document) is not null ||
            RevitDocumentWriteGuard.Refusal(RevitDocumentWriteGuard.Hold(document)) is not null) {
            return Error("Revit cannot measure a fresh placement during a write hold or an active operation.");
        }

        // The quiet scope stays open until either branch has returned its result.
        using var quietMeasurement = RevitTypeMeasurementQuiet.During(document);
        return library is not null && loader is not null
            ? MeasureLibrarySelection(document, selected, library, loader)
            : MeasureLoaded(document, selected, null);
    }

    /// <summary>Measure already-loaded family types, placing a fresh rolled-back template instance on
    /// the earliest level.</summary>
    private static JsonObject MeasureLoaded(
        Document document,
        IReadOnlyList<SelectedFamilyType> selected,
        IReadOnlyDictionary<(string, string), string>? libraries = null) {
        // The level with the lowest element id is used, or null if the project has none; that only
        // matters for types that are actually placed.
        var level = RevitCreatorSupport.LevelsOf(document)
            .MinBy(item => item.Id.Value);
        var symbols = new List<(FamilySymbol Symbol, bool Workplane)>();
        // Rows that are equal under SelectedFamilyType equality are measured once, so duplicates
        // give a single output row.
        foreach (var row in selected.Distinct()) {
            var symbol = RevitCreatorSupport.FamilySymbolsNamed(document, row.Family)
                .SingleOrDefault(s => s.Family.Name == row.Family && s.Name == row.TypeName);
            // A type whose row needs a real host is marked workplane and gets no placed instance,
            // so its row carries parameters but no bounds.
            var workplane = symbol is not null && row.RequiresActualHost(RevitFamilyParams.HostOf(symbol.Family));
            // The first type that cannot be resolved, is in-place, or (when not workplane) is
            // neither one-level-based nor work-plane-based fails the whole request.
            if (symbol is null || symbol.Family.IsInPlace || (!workplane &&
                symbol.Family.FamilyPlacementType is not (FamilyPlacementType.OneLevelBased
                    or FamilyPlacementType.WorkPlaneBased))) {
                return Error($"Cannot measure level placement of {row.Family} / {row.TypeName}.");
            }
            symbols.Add((symbol, workplane));
        }

        if (level is null && symbols.Any(item => !item.Workplane)) {
            return Error("The project has no placement level.");
        }
        // All placements happen inside a trial that is rolled back afterwards, so the project is
        // left unchanged and only the delegate's JSON result comes out.
        return RevitDocumentWriteGuard.ReadByRolledBackTrial(
            document,
            FennoRaTransactionName.For(TransactionOp.Measure, "Measure selected family bodies", null),
            () => {
                var placed = new List<(FamilySymbol Symbol, FamilyInstance? Instance)>();
                // Tracks which type is being processed so that a caught exception names it; it is
                // reset to the generic text around Regenerate.
                var failed = "the selected types";
                try {
                    foreach (var (symbol, workplane) in symbols) {
                        failed = symbol.Family.Name + " / " + symbol.Name;
                        FamilyInstance? instance = null;
                        if (!workplane) {
                            // Revit needs an inactive symbol to be activated before an instance of
                            // it can be placed.
                            if (!symbol.IsActive) {
                                symbol.Activate();
                            }
                            // Every level-based type is placed at the level origin (0, 0) with
                            // zero offset, so its insertion point sits at a known spot.
                            instance = RevitFamilyCreator.PlaceOnLevel(
                                document, symbol, level!, new PointXY(0, 0), new LevelRelativeZ(0));
                        }
                        // Workplane types are kept with a null instance, so output rows follow the
                        // order of the distinct selection.
                        placed.Add((symbol, instance));
                    }
                    failed = "the selected types";
                    // Regenerate so that locations, rotations and geometry reflect the new
                    // placements before they are read.
                    document.Regenerate();

                    var rows = new JsonArray();
                    foreach (var (symbol, instance) in placed) {
                        failed = symbol.Family.Name + " / " + symbol.Name;
                        double[]? bounds = null;
                        string? front = null;
                        JsonArray? visibilityStates = null;
                        JsonArray? lengthParams = null;
                        if (instance is not null) {
                            var points = new List<(double, double, double)>();
                            // Collects every local-frame vertex as a tuple so the plan-front
                            // detection sees the same points that produced the bounds.
                            bounds = BoundsAtLocation(instance, point => points.Add((point.X, point.Y, point.Z)));
                            front = FamilyPlanFront.FromPoints(points);
                            visibilityStates = RevitFamilyInstanceParams.ProbeVisibilityStates(document, instance, bounds);
                            lengthParams = RevitFamilyInstanceParams.ProbeLengthParams(document, instance, bounds);
                        }
                        // The library name is found only for types loaded from the library in this
                        // request, keyed by (family, type); it is null otherwise.
                        rows.Add(MeasuredRow(symbol, bounds, front,
                            libraries?.GetValueOrDefault((symbol.Family.Name, symbol.Name)),
                            visibilityStates, lengthParams));
                    }
                    return new JsonObject { ["types"] = rows };
                } catch (Exception ex) when (ex is InvalidOperationException or
                    Autodesk.Revit.Exceptions.ApplicationException) {
                    // Only Revit application errors and the invalid-operation errors thrown by
                    // BoundsAtLocation become error results; other exceptions propagate.
                    return Error("Cannot measure " + failed + ": " + ex.Message);
                }
            });
    }

    /// <summary>Compares the placed body with what the command declares. A body that cannot be
    /// measured becomes a finding of its own.</summary>
    internal static InapplicableIntent? ComparePlacement(FamilyInstance instance, CreateFamilyCommand command) {
        try {
            // Bounds are taken in the same insertion-relative, rotation-undone frame that
            // measurement uses, so they can be compared with the command's declared values.
            return FamilyBodyPlacement.Finding(command, BoundsAtLocation(instance));
        } catch (Exception ex) when (ex is InvalidOperationException or
            Autodesk.Revit.Exceptions.ApplicationException) {
            // A body that cannot be measured is a finding: high severity and the "create" field
            // when the command declared physical bounds, medium and "family_body_bounds"
            // otherwise.
            return new InapplicableIntent(command.SourceName,
                command.PhysicalBounds is null ? "family_body_bounds" : "create",
                "Measurable placed family body", ex.Message,
                "The physical placement could not be verified against the drawing.",
                command.PhysicalBounds is null ? "medium" : "high");
        }
    }

    /// <summary>The body's axis-aligned bounds in metres relative to the insertion point, with the
    /// instance's plan rotation undone and mirroring normalised by negating X. Each measured point is
    /// passed to the optional observer.</summary>
    internal static double[] BoundsAtLocation(
        FamilyInstance instance,
        Action<XYZ>? observePoint = null) {
        // Only point-located instances can be measured; line-based or unlocated instances throw
        // here.
        var location = (instance.Location as LocationPoint)?.Point;
        if (location is null) {
            throw new InvalidOperationException("The body has no insertion point.");
        }
        var origin = location;
        // Without a readable plan rotation the local frame cannot be defined, so measurement
        // stops.
        var rotation = RevitFamilyPlanRotation.Read(instance);
        if (rotation is not { } rotationRad) {
            throw new InvalidOperationException("The body has no horizontal facing.");
        }
        var undoRotation = Transform.CreateRotation(XYZ.BasisZ, -rotationRad);
        // Starting at infinities lets the first vertex set both min and max on every axis.
        var min = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        var max = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        try {
            var mirrored = instance.Mirrored;
        // The count is shared by all Gather calls, so the vertex budget covers the whole instance,
        // nested geometry included.
        var count = 0;

        void Gather(XYZ[] vertices, Transform frame) {
            count += vertices.Length;
            if (count > MaxVerticesPerType) {
                throw new InvalidOperationException(
                    "The family's body vertex budget was exceeded.");
            }
            foreach (var vertex in vertices) {
                // The frame maps the vertex into model space, the origin is subtracted, and the
                // rotation is undone; for example, at a 90° rotation a point one unit along model
                // Y from the origin ends up at local (1, 0, 0).
                var local = undoRotation.OfVector(frame.OfPoint(vertex) - origin);
                // Negating X turns mirrored instances into their unmirrored shape, so mirrored and
                // plain placements give comparable bounds.
                if (mirrored) {
                    local = new XYZ(-local.X, local.Y, local.Z);
                }
                for (var axis = 0; axis < 3; axis++) {
                    min[axis] = Math.Min(min[axis], local[axis]);
                    max[axis] = Math.Max(max[axis], local[axis]);
                }
                observePoint?.Invoke(local);
            }
        }

        void Walk(GeometryElement geometry, Transform frame) {
            foreach (var primitive in geometry) {
                if (primitive is GeometryInstance nested) {
                    // Nested instances are walked through their symbol geometry, with their
                    // transform composed onto the parent frame so the vertices land in model
                    // space.
                    Walk(nested.GetSymbolGeometry(), frame.Multiply(nested.Transform));
                } else if (primitive is Solid solid && solid.Faces.Size > 0 && solid.Volume > 0) {
                    foreach (Face face in solid.Faces) {
                        using var faceMesh = face.Triangulate();
                        Gather(faceMesh.Vertices.ToArray(), frame);
                    }
                } else if (primitive is Mesh mesh && mesh.NumTriangles > 0) {
                    Gather(mesh.Vertices.ToArray(), frame);
                }
            }
        }

        Walk(instance.get_Geometry(options), Transform.Identity);
        // If every primitive was skipped, there is nothing to measure, and the infinities must not
        // be returned.
        if (count == 0) {
            throw new InvalidOperationException("The family has no measurable physical geometry.");
        }
        // The result layout is [minX, minY, minZ, maxX, maxY, maxZ], converted from Revit internal
        // length units to metres.
        return min.Concat(max).Select(RevitLengthUnits.ToMeters).ToArray();
        } finally {
            options.Dispose();
        }
    }

    /// <summary>The shared measured-row shape, merged parameters included.</summary>
    private static JsonObject MeasuredRow(
        FamilySymbol symbol, double[]? bounds, string? front, string? library,
        JsonArray? visibilityStates = null, JsonArray? instanceLengthParams = null) {
        // Works on a copy of the type's parameters, then removes the keys that measurement
        // supplies, so stale values from the symbol never survive next to fresh ones.
        var parameters = new Dictionary<string, object?>(RevitFamilyParams.ForSymbol(symbol, null));
        parameters.Remove("body_bounds");
        parameters.Remove("plan_bounds");
        parameters.Remove("plan_front");
        parameters.Remove("visibility_states");
        parameters.Remove("instance_length_params");
        if (bounds is not null) {
            parameters["body_bounds"] = bounds;
            // Plan bounds take indices 0, 1, 3 and 4, which are minX, minY, maxX and maxY, and
            // drop the Z extent.
            parameters["plan_bounds"] = new[] { bounds[0], bounds[1], bounds[3], bounds[4] };
        }
        if (front is not null) {
            parameters["plan_front"] = front;
        }
        // For an unplaced workplane type, body_bounds and plan_front are serialised as nulls.
        var row = new JsonObject {
            ["family"] = symbol.Family.Name,
            ["type_name"] = symbol.Name,
            ["category"] = symbol.Category?.Name,
            ["ifc_type"] = FamilyLibraryMapping.IfcTypeFor(symbol.Category?.Name ?? "", false),
            ["host"] = RevitFamilyParams.HostOf(symbol.Family),
            ["library"] = library,
            ["params"] = JsonSerializer.SerializeToNode(parameters),
            ["body_bounds"] = JsonSerializer.SerializeToNode(bounds),
            ["plan_front"] = front
        };
        if (visibilityStates is not null) {
            row["visibility_states"] = visibilityStates;
        }
        if (instanceLengthParams is not null) {
            row["instance_length_params"] = instanceLengthParams;
        }
        return row;
    }

    private static JsonObject MeasureLibrarySelection(
        Document document,
        IReadOnlyList<SelectedFamilyType> selected,
        LibraryFamilyIndex library,
        ILibraryFamilyLoader loader) {
        // A null family map means there is no project, so this gives the same error Query gives
        // for a missing document.
        var present = loader.ProjectFamilies();
        if (present is null) {
            return Error("No active project.");
        }
        // A row counts as missing when its family is absent or the family lacks that type name.
        var missing = selected
            .Where(row => !present.TryGetValue(row.Family, out var types) ||
                !types.Contains(row.TypeName)).ToArray();

        if (missing.Length == 0) {
            return MeasureLoaded(document, selected, null);
        }
        var plan = LibraryLoadPlanner.PlanSelected(missing, present, library);
        // Any refusal from the planner aborts the request before anything is loaded, and all
        // reasons are joined into one message.
        if (plan.Refusals.Count > 0) {
            return Error(string.Join("; ", plan.Refusals.Select(refusal => refusal.Reason)));
        }
        // The planner may decide that nothing needs loading, in which case measurement continues
        // without library names.
        if (plan.Loads.Count == 0) {
            return MeasureLoaded(document, selected, null);
        }

        var loadedFamilies = plan.Loads.ToDictionary(
            load => load.Family.FamilyName, load => library.LibraryName(load.Family.Root));
        // Library names are attached only to missing rows whose family is actually in the load
        // plan.
        var libraries = missing
            .Where(row => loadedFamilies.ContainsKey(row.Family))
            .GroupBy(row => (row.Family, row.TypeName))
            .ToDictionary(rows => rows.Key, rows => loadedFamilies[rows.Key.Item1]);

        using var _ = new RevitNativeEffectAudit(document);

        // Loading and the measurement trial run in one transaction group, and its commit watch is
        // given InvalidateFamilySymbols.
        using var group = RevitDocumentWriteGuard.NewTransactionGroup(
            document, FennoRaTransactionName.For(
                TransactionOp.Measure, "Measure selected library families", null));
        using var _groupCommit = RevitOperationCommit.Watch(document, group, RevitCreatorSupport.InvalidateFamilySymbols);
        group.Start();
        // Any load failure ends the request; the using scopes then dispose the group and the audit
        // without measuring.
        var outcome = loader.Load(plan.Loads);
        if (outcome.Failures.Count > 0) {
            return Error(string.Join("; ",
                outcome.Failures.Select(failure => failure.FamilyName + ": " + failure.Reason)));
        }
        // Measures with the library map so that newly loaded types report where they came from.
        return MeasureLoaded(document, selected, libraries);
    }

}
