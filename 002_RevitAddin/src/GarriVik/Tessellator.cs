/*
 * Turns the selected Revit elements into one triangle mesh for the CLI layer. TessellateSelection
 * resets the shared buffers, builds geometry Options from the static settings, drops point clouds
 * and instances of two excluded family names from the selection, and passes the rest to
 * TessellateElements. That method walks each element under a cancellable Revit progress bar.
 * ProcessGeometryObject recurses through geometry instances and hands solids and meshes to the
 * AddMeshVertices overloads, which append vertices and shift triangle indices into a single list.
 * The result reports which element ids succeeded, which were ignored and which failed, with
 * reasons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace GarriVik
{
    internal class Tessellator
    {
        // Tessellation settings
        public static bool OptionViewSpecific { get; internal set; } = false;
        /// <summary>
        /// These static settings are shared by every Tessellator, and CreateOptions reads them on
        /// each TessellateSelection call.
        /// </summary>
        public static bool OptionIncludeNonVisibleObjects { get; internal set; } = false;
        /// <summary>
        /// This is parsed as a ViewDetailLevel name, case-sensitively: Coarse gives Coarse, while
        /// fine or an unknown name falls back to Fine.
        /// </summary>
        public static string OptionDetailLevel { get; internal set; } = "Fine";

        /// <summary>
        /// Shared vertex buffer for all meshes of one run. The entries in _indices point into it by
        /// absolute position.
        /// </summary>
        List<XYZ> _vertices;
        List<int> _indices;
        /// <summary>
        /// Running total of triangles added since the last Reset, equal to _indices.Count / 3.
        /// </summary>
        int _triangleCount;
        /// <summary>
        /// Per-element failures with their reason. Selection ids that were filtered out before
        /// tessellation go to _ignoredElementIds instead.
        /// </summary>
        List<(ElementId, TessellateFailureReason)> _failedElementIds;
        List<ElementId> _ignoredElementIds;
        List<ElementId> _successfulElements;
        public int TriangleCount => _triangleCount;

        public Tessellator()
        {
            _vertices = new List<XYZ>();
            _indices = new List<int>();
            _failedElementIds = new List<(ElementId, TessellateFailureReason)>();
            _ignoredElementIds = new List<ElementId>();
            _successfulElements = new List<ElementId>();
            _triangleCount = 0;
        }

        /// <summary>
        /// This must run before a new tessellation because the add methods only append, and
        /// TessellateSelection calls it first.
        /// </summary>
        public void Reset()
        {
            _vertices.Clear();
            _indices.Clear();
            _failedElementIds.Clear();
            _ignoredElementIds.Clear();
            _successfulElements.Clear();
            _triangleCount = 0;
        }

        /// <summary>
        /// At least one element is needed: an empty list fails with NoElements and no id lists.
        /// Each element ends up in either the failed list or the successful list, never both.
        /// </summary>
        TessellateResult TessellateElements(Document doc, ICollection<ElementId> elements, Options geomOptions)
        {
            if (elements.Count == 0)
            {
                return TessellateResult.Failure(TessellateFailureReason.NoElements);
            }

            // The cancel button lets the user stop the loop early, and the outcome is checked only
            // after Run returns.
            using (var progress = new ricaun.Revit.UI.StatusBar.RevitProgressBar(true))
            {
                progress.InitializeMilliseconds = 500;
                progress.SetCurrentOperation("Tessellate...");
                progress.SetHasCancelButton(true);

                progress.Run(elements, selectedId =>
                {
                    var el = doc.GetElement(selectedId);
                    if (el == null || !el.IsValidObject)
                    {
                        _failedElementIds.Add((selectedId, TessellateFailureReason.InvalidElement));
                        return;
                    }

                    // Geometry is read with the options from CreateOptions, and an element whose
                    // geometry comes back null is marked NoGeometry.
                    var geomElement = el.get_Geometry(geomOptions);
                    if (geomElement == null)
                    {
                        _failedElementIds.Add((selectedId, TessellateFailureReason.NoGeometry));
                        return;
                    }

                    int elementTriangles = 0;
                    foreach (GeometryObject geomObj in geomElement)
                    {
                        elementTriangles += ProcessGeometryObject(geomObj);
                    }

                    // An element that produced only curves, failed solids or open shells has zero
                    // triangles and is marked EmptyMeshResult.
                    if (elementTriangles == 0)
                    {
                        _failedElementIds.Add((selectedId, TessellateFailureReason.EmptyMeshResult));
                    }
                    else
                    {
                        _successfulElements.Add(selectedId);
                    }
                });

                // Cancellation is tested before the empty check, so a cancelled run reports
                // UserCancelled and no mesh even when geometry was gathered.
                if (progress.IsCancelling())
                {
                    return TessellateResult.Failure(TessellateFailureReason.UserCancelled);
                }
                else if (_vertices.Count == 0 || _indices.Count == 0)
                {
                    return TessellateResult.Failure(TessellateFailureReason.EmptyMeshResult, _ignoredElementIds, _failedElementIds);
                }
                else
                {
                    // Vertices are flattened to x, y, z float triples in Revit's internal feet,
                    // narrowed from double. A point (1.5, 2, 3) adds 1.5f, 2f, 3f, so the array is
                    // three times the vertex count.
                    var mesh = new CLI.TriangleMesh(_vertices.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray(), _indices.ToArray(), false);
                    return TessellateResult.Success(mesh, _successfulElements, _ignoredElementIds, _failedElementIds);
                }
            }
        }

        public TessellateResult TessellateSelection(Document doc, Autodesk.Revit.UI.Selection.Selection sel)
        {
            // Null arguments throw ArgumentNullException before any state is reset.
            if (doc == null)
                throw new ArgumentNullException(nameof(doc), "Document must not be null");
            if (sel == null)
                throw new ArgumentNullException(nameof(sel), "Selection must not be null");

            Reset();

            // Define geometry options for tessellation
            Options geomOptions = CreateOptions(doc);

            // Get all selected elements, excluding specific element types
            var excludeFamilyNames = new List<string> { PanoCamSymbolSet.FamilySymbolName, Globals.PickPointFamilySymbolName };
            ICollection<ElementId> selectedIds = sel.GetElementIds();
            // Ids whose element is missing, point clouds, and family instances of excluded
            // families are filtered out here.
            var allowedIds = selectedIds
                .Where(id =>
                {
                    var element = doc.GetElement(id);
                    if (element == null)
                        return false;

                    // Exclude point clouds
                    if (element is PointCloudInstance)
                        return false;

                    // Exclude family instances with excluded family names
                    if (element is FamilyInstance familyInstance)
                    {
                        if (excludeFamilyNames.Contains(familyInstance.Symbol.FamilyName))
                            return false;
                    }

                    return true;
                })
                .ToList();
            // Everything the filter dropped, including ids with no element, is reported as
            // ignored. This list is replaced rather than cleared.
            _ignoredElementIds = selectedIds.Except(allowedIds).ToList();

            return TessellateElements(doc, allowedIds, geomOptions);
        }

        Options CreateOptions(Document doc)
        {
            var geomOptions = new Options();
            // Only triangles are read, so geometry references are not computed.
            geomOptions.ComputeReferences = false;

            // With a view set, the geometry follows that view. The detail-level setting is applied
            // only when no view is set.
            if (OptionViewSpecific)
            {
                geomOptions.View = doc.ActiveView;
            }
            else
            {
                if (!Enum.TryParse<ViewDetailLevel>(OptionDetailLevel, out var detailLevel))
                    detailLevel = ViewDetailLevel.Fine;
                geomOptions.DetailLevel = detailLevel;
            }
            geomOptions.IncludeNonVisibleObjects = OptionIncludeNonVisibleObjects;

            return geomOptions;
        }

        /// <summary>
        /// Processes a geometry object, recursively handling instances and tessellating solids/meshes.
        /// Returns the number of triangles added from this object.
        /// </summary>
        int ProcessGeometryObject(GeometryObject geomObj)
        {
            int elementTriangleCount = 0;

            // Solids without faces are skipped and add nothing. A solid whose tessellation throws
            // is dropped with 0 triangles, while the other geometry of the element is still
            // processed.
            if (geomObj is Solid solid && solid.Faces.Size > 0)
            {
                // Tessellate the solid using SolidUtils.TessellateSolidOrShell
                var tessellationControls = new SolidOrShellTessellationControls();

                TriangulatedSolidOrShell tessellation = null;
                try
                {
                    tessellation = SolidUtils.TessellateSolidOrShell(solid, tessellationControls);
                }
                catch (Exception)
                {
                    // Silently ignore Solids that fail tessellation.
                    return 0;
                }

                // Process each shell component of the tessellation
                for (int i = 0; i < tessellation.ShellComponentCount; i++)
                {
                    var component = tessellation.GetShellComponent(i);
                    // Only closed shell components are kept, so open ones add no triangles.
                    if (component.IsClosed)
                        elementTriangleCount += AddMeshVertices(component);
                }
            }
            else if (geomObj is Mesh mesh)
            {
                // If the geometry is already a mesh, just add the vertices to our list
                elementTriangleCount += AddMeshVertices(mesh, orientationMatches: true);
            }
            else if (geomObj is GeometryInstance geomInstance)
            {
                // If the object is a GeometryInstance, recursively process its instance geometry
                var instanceGeometry = geomInstance.GetInstanceGeometry();

                // GetInstanceGeometry returns the nested geometry with the instance transform
                // applied, so the recursion collects it in model coordinates, and nested instances
                // recurse again.
                foreach (GeometryObject instObj in instanceGeometry)
                {
                    elementTriangleCount += ProcessGeometryObject(instObj);
                }
            }

            // Curves, points and other object types fall through with 0.
            return elementTriangleCount;
        }

        /// <summary>
        /// Appends every mesh vertex, then each triangle's three local indices shifted by the
        /// vertex count before the append. For example, with 4 vertices already stored, local index
        /// 2 becomes 6.
        /// </summary>
        int AddMeshVertices(Mesh mesh, bool orientationMatches)
        {
            var normalsDistribution = mesh.DistributionOfNormals;
            var numNormals = mesh.NumberOfNormals;
            var normals = mesh.GetNormals();
            var vertices = mesh.Vertices;
            int numTriangles = mesh.NumTriangles;

            int vertexOffset = _vertices.Count;
            int indexOffset = _indices.Count;

            // Mesh.Vertices returns the vertices in the appropriate order,
            // if the mesh is explicit.
            _vertices.AddRange(mesh.Vertices);

            for (int i = 0; i < numTriangles; i++)
            {
                var triIndex = mesh.get_Triangle(i);

                // Get vertex indices of this triangle                
                _indices.Add(vertexOffset + (int)(triIndex.get_Index(0)));
                _indices.Add(vertexOffset + (int)(triIndex.get_Index(1)));
                _indices.Add(vertexOffset + (int)(triIndex.get_Index(2)));

                _triangleCount++;
            }
            // Returns the mesh's triangle count, which is 0 for an empty mesh and lets the caller
            // mark the element EmptyMeshResult.
            return numTriangles;
        }

        /// <summary>
        /// Adds vertices and indices from a TriangulatedShellComponent to the internal mesh lists.
        /// </summary>
        int AddMeshVertices(TriangulatedShellComponent component)
        {
            // An invalid component, fewer than 3 vertices or no triangles returns 0 before
            // anything is appended.
            if (component == null || !component.IsValidObject)
                return 0;

            int numVertices = component.VertexCount;
            if (numVertices < 3)
                return 0;

            int triangleCount = component.TriangleCount;
            if (triangleCount == 0)
                return 0;

            int vertexOffset = _vertices.Count;
            int indexOffset = _indices.Count;

            // Add vertices to the vertices list
            _vertices.AddRange(Enumerable.Range(0, numVertices).Select(i => component.GetVertex(i)));

            // Add indices for triangles with offset applied
            for (int j = 0; j < triangleCount; j++)
            {
                var tri = component.GetTriangle(j);
                // Uses the same offset rule as the Mesh overload, applied to the component's own
                // vertex indices.
                _indices.Add(vertexOffset + tri.VertexIndex0);
                _indices.Add(vertexOffset + tri.VertexIndex1);
                _indices.Add(vertexOffset + tri.VertexIndex2);
                _triangleCount++;
            }

            return triangleCount;
        }

    }
}
