/*
 * Turns a shape the user draws over the active 3D view into a clipping region for the point cloud.
 * Run first walks a chain of lookups: active view and document, its UI view, the per-document
 * data, the view's renderer and its point cloud renderer, then the view's native window handle. It
 * returns a Failure naming the first link that is missing. It then asks the overlay window for a
 * polygon, rectangle, circle or single point, according to the mode given to the constructor. That
 * screen shape is projected with the renderer's camera, narrowed by any half-spaces Revit clips
 * by, and optionally inverted.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace GarriVik
{
    internal class ClipGeometryPicker
    {
        UIDocument _uidoc;
        IntPtr _mainWindowHandle;
        /// <summary>
        /// The Polygon default is always replaced, because the only constructor sets this field.
        /// </summary>
        PickMode _clipMode = PickMode.Polygon;

        public ClipGeometryPicker(UIDocument uidoc, IntPtr mainWindowHandle, PickMode clipMode)
        {
            _uidoc = uidoc;
            _mainWindowHandle = mainWindowHandle;
            _clipMode = clipMode;
        }

        internal PickResult<ClippingRegion> Run()
        {
            var doc = _uidoc?.Document;
            var view = _uidoc?.ActiveView;
            if (view == null || doc == null)
                return PickResult<ClippingRegion>.Failure(PickFailureReason.NoActiveView);

            var uiView = ViewUtils.GetCorrespondingUIView(_uidoc, view.Id);
            if (uiView == null)
                return PickResult<ClippingRegion>.Failure(PickFailureReason.NoUIView);

            DocumentData docData;
            if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out docData))
                return PickResult<ClippingRegion>.Failure(PickFailureReason.NoDocumentData);

            ViewRenderer viewRenderer;
            if (!docData.m_viewRendererCollection.m_viewRendererDict.TryGetValue(view.Id, out viewRenderer))
                return PickResult<ClippingRegion>.Failure(PickFailureReason.NoRenderer);

            var syncRenderer = viewRenderer.m_renderer as CLI.PointCloudRenderer;
            if (syncRenderer == null)
                return PickResult<ClippingRegion>.Failure(PickFailureReason.NoPointCloudRenderer);

            // The view-projection matrix and viewport are read once, before the overlay opens, so
            // the picked screen shape is mapped with the camera state captured at this point.
            Matrix4x4 proj = syncRenderer.viewProjectionMatrix();

            CLI.Viewport viewport = syncRenderer.viewport();
            // These are the half-spaces the Revit render server currently clips by; an empty list
            // means no extra clipping is added below.
            List<HalfSpace> frustumSpaces = viewRenderer.m_revitRenderServer.ClippingVolume;

            // The overlay is attached to the handle of this view's own window, not to the main
            // window handle held in the field.
            var findRevitHandle = new RevitHookTest.View3DHandleFinder(view.Id);
            var h = findRevitHandle.FindHandle();
            if (h == IntPtr.Zero)
                return PickResult<ClippingRegion>.Failure(PickFailureReason.CouldNotRetrieveMainWndHandle);

            try
            {
                ClippingRegion subRegion = null;
                // Two semi-transparent colours (alpha 50 of 255), green then red, are handed
                // unchanged to whichever overlay pick call runs.
                var inactiveColors = new Color[] { Color.FromArgb(50, 0, 255, 0), Color.FromArgb(50, 255, 0, 0) };
                bool isInverted = false;
                // If the mode matches none of the four branches, subRegion stays null and is still
                // wrapped and returned as a success below.
                if (_clipMode == PickMode.Polygon)
                {
                    var result = PickingOverlayWindow.PickPolygon(h, inactiveColors);
                    isInverted = result.Invert;
                    subRegion = new ProjectedPolygonClippingRegion(result.Points, viewport, proj);
                }
                else if (_clipMode == PickMode.Rectangle)
                {
                    var result = PickingOverlayWindow.PickRectangle(h, inactiveColors);
                    isInverted = result.Invert;
                    subRegion = new ProjectedRectangleClippingRegion(result.Min, result.Max, viewport, proj);
                }
                else if (_clipMode == PickMode.Circle)
                {
                    var result = PickingOverlayWindow.PickCircle(h, inactiveColors);
                    isInverted = result.Invert;
                    subRegion = new ProjectedCircleClippingRegion(result.Center, result.Radius, viewport, proj);
                }
                else if (_clipMode == PickMode.SinglePoint)
                {
                    var result = PickingOverlayWindow.PickSinglePoint(h, inactiveColors);
                    isInverted = result.Invert;
                    // A single click is treated as a circle of fixed radius 10 centred on the
                    // clicked point, so it reuses the circle region type.
                    subRegion = new ProjectedCircleClippingRegion(result.Point, 10f, viewport, proj);
                }

                ClippingRegion pickedClippingRegion = null;
                // Revit Render Clipping Planes
                if (frustumSpaces.Count() > 0)
                    pickedClippingRegion = new IntersectionClippingRegion(new ClippingRegion[2] { subRegion, new ConvexPolytopeClippingRegion(frustumSpaces) });
                else
                    pickedClippingRegion = subRegion;

                // Inversion is applied after the frustum intersection, so it wraps the combined
                // region rather than the drawn shape alone; subRegion is reused to hold the final
                // result.
                if (isInverted)
                {
                    subRegion = new InvertedClippingRegion(pickedClippingRegion);
                }
                else
                {
                    subRegion = pickedClippingRegion;
                }

                return PickResult<ClippingRegion>.Success(subRegion);
            }
            catch (Exception)
            {
                // Any exception thrown while picking or building the region, whatever its cause,
                // is reported as UserCancelled.
                return PickResult<ClippingRegion>.Failure(PickFailureReason.UserCancelled);
            }

        }
    }
}
