/*
 * Lets a command pick a point in the active view and snap it to point cloud data.
 * PickOnSketchPlane first makes sure a work plane exists. It reuses the view's plane unless that
 * plane is missing, invalid or edge-on to the view; otherwise it creates a temporary hidden plane,
 * wrapped in a ScopedElement that is disposed after the pick. PickPoint and PickPlane then look up
 * the view's renderer in the document data and ask the point cloud renderer for a point or a
 * fitted plane. Lookup failures and user cancellation come back as PickResult failure reasons.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CLI;

namespace GarriVik
{
    /// <summary>
    /// Holds the document and prompt for a single pick; it is created only through the static entry
    /// points.
    /// </summary>
    internal class PickHelper
    {
        private UIDocument m_uidoc;
        private string m_pickMessage;

        private PickHelper(UIDocument uidoc, string pickMessage)
        {
            m_uidoc = uidoc;
            m_pickMessage = pickMessage;
        }

        /// <summary>
        /// Check if we can use the current arbitrary work plane to pick
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="normal"></param>
        /// <returns></returns>
        private bool HasSuitableSketchPlane(out XYZ origin, out XYZ normal)
        {
            var view = m_uidoc.ActiveView;

            // views look in to normal direction
            if (view is View3D view3D)
            {
                // For 3D views the plane lies one unit in front of the eye and faces the camera.
                // For example, eye (0,0,10) with forward (0,0,-1) gives origin (0,0,9) and normal
                // (0,0,1).
                var orientation = view3D.GetOrientation();
                origin = orientation.EyePosition + orientation.ForwardDirection;
                normal = orientation.ForwardDirection.Negate();
            }
            // plan, section, elevation, ortho views
            else
            {
                // Other views use their own view direction and origin.
                normal = view.ViewDirection;
                origin = view.Origin;
            }

            // if no sketchplane exists
            var activeSketchPlane = view.SketchPlane;
            if (activeSketchPlane == null || activeSketchPlane.IsValidObject == false)
            {
                return false;
            }
            // if other plane normal
            else if (Math.Abs(activeSketchPlane.GetPlane().Normal.DotProduct(normal)) < 0.01f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a plane from the origin and normal computed in HasSuitableSketchPlane and makes
        /// it the view's hidden sketch plane. If any step throws, it rolls back and returns null.
        /// </summary>
        private ScopedElement CreateSketchPlane(XYZ origin, XYZ normal)
        {
            var doc = m_uidoc.Document;

            ScopedElement sp = null;

            var plane = Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(normal, origin);

            using (var tx = new Transaction(doc, m_pickMessage))
            {
                tx.Start();

                try
                {
                    // create an element scope because we need this for sketchplane
                    var sketchPlane = SketchPlane.Create(doc, plane);

                    // manually set sketchplane for current viewport
                    doc.ActiveView.SketchPlane = sketchPlane;

                    // disable it visually
                    doc.ActiveView.HideActiveWorkPlane();

                    // Wraps the new plane's id so that the using block in PickOnSketchPlane
                    // disposes it after the pick.
                    sp = new ScopedElement(sketchPlane.Id, doc);
                    tx.Commit();

                } catch(System.Exception)
                {
                    tx.RollBack();
                }
            }

            return sp;
        }

        private PickResult<XYZ> PickOnSketchPlane()
        {
            ScopedElement sp = null;

            // The plane is only created when the existing one is unusable; otherwise sp stays
            // null.
            if (!HasSuitableSketchPlane(out var origin, out var normal))
            {
                sp = CreateSketchPlane(origin, normal);

                if (sp == null || sp.ElementId == ElementId.InvalidElementId)
                {
                    return PickResult<XYZ>.Failure(PickFailureReason.NoSketchPlane);
                }
            }

            // A using block over a null sp is valid C#, and Dispose is then not called.
            using (sp)
            {
                try
                {
                    // No object snaps are applied. Cancellation maps to UserCancelled, and any
                    // other exception propagates to the caller.
                    var point = m_uidoc.Selection.PickPoint(ObjectSnapTypes.None, m_pickMessage);

                    return PickResult<XYZ>.Success(point);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return PickResult<XYZ>.Failure(PickFailureReason.UserCancelled);
                }
            }
        }




        /// <summary>
        /// Returns the raw point on the work plane, without snapping it to the point cloud.
        /// </summary>
        public static PickResult<XYZ> PickOnSketchplane(UIDocument uidoc, string prompt)
        {
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;

            var pickHelper = new PickHelper(uidoc, prompt);

            // check if there is a sketchplane, if not create one based on view direction (view plane)
            // pick point on sketchplane
            return pickHelper.PickOnSketchPlane();
        }

        /// <summary>
        /// Picks on the work plane, then snaps to the view's point cloud renderer. It fails with a
        /// specific reason when there is no document data, no renderer, a non-point-cloud renderer,
        /// or no nearby point.
        /// </summary>
        public static PickResult<XYZ> PickPoint(UIDocument uidoc, string prompt)
        {
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;

            var pickHelper = new PickHelper(uidoc, prompt);

            var pickSketch = pickHelper.PickOnSketchPlane();

            if (!pickSketch.Succeeded)
                return PickResult<XYZ>.Failure(pickSketch.Reason);

            if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out var store))
                return PickResult<XYZ>.Failure(PickFailureReason.NoDocumentData);

            if (!store.m_viewRendererCollection.m_viewRendererDict.TryGetValue(view.Id, out var rend))
            // check for this case not only because the renderer might be null,
            // but for performance reasons, because there is not need to check 
            // the point cloud below for null renderer
                return PickResult<XYZ>.Failure(PickFailureReason.NoRenderer);

            if (rend.m_renderer is not PointCloudRenderer rendererCli)
                return PickResult<XYZ>.Failure(PickFailureReason.NoPointCloudRenderer);

            // An exact hit is tried first.
            var picked = rendererCli.pickPoint(pickSketch.Result.ToVector3());

            if (!picked.HasValue)
            {
                // Falls back to tolerances 1 to 5 in order and keeps the first hit; a miss at 1
                // and 2 followed by a hit at 3 returns the point found at 3.
                for (int i = 1; i <= 5; ++i)
                {
                    picked = rendererCli.pickClosestPointWithTolerance(pickSketch.Result.ToVector3(), i);
                    if (picked.HasValue)
                        break;
                }
            }

            if (picked.HasValue)
                return PickResult<XYZ>.Success(picked.Value.ToXYZ());
            else
                return PickResult<XYZ>.Failure(PickFailureReason.PointMiss);
        }

        /// <summary>
        /// Throws for tolerance 0 before any UI is shown. Otherwise it passes the window size and
        /// inlier threshold to the renderer's plane fit at the picked location.
        /// </summary>
        public static PickResult<CLI.Plane> PickPlane(uint tolerance, float inlierThreshold, UIDocument uidoc)
        {
            if (tolerance == 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(tolerance), "Fit plane window size must be greater than 0");
            }

            var doc = uidoc.Document;
            var view = uidoc.ActiveView;

            var pickHelper = new PickHelper(uidoc, "Pick plane");

            var pickSketch = pickHelper.PickOnSketchPlane();

            if (!pickSketch.Succeeded)
                return PickResult<CLI.Plane>.Failure(pickSketch.Reason);

            if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out var store))
                return PickResult<CLI.Plane>.Failure(PickFailureReason.NoDocumentData);

            if (!store.m_viewRendererCollection.m_viewRendererDict.TryGetValue(view.Id, out var rend))
                // check for this case not only because the renderer might be null,
                // but for performance reasons, because there is not need to check 
                // the point cloud below for null renderer
                return PickResult<CLI.Plane>.Failure(PickFailureReason.NoRenderer);

            if (rend.m_renderer is not PointCloudRenderer rendererCLI)
                return PickResult<CLI.Plane>.Failure(PickFailureReason.NoPointCloudRenderer);

            var plane = rendererCLI.pickPlane(pickSketch.Result.ToVector3(), tolerance, inlierThreshold);

            return (plane.HasValue) ? PickResult<CLI.Plane>.Success(plane.Value) : PickResult<CLI.Plane>.Failure(PickFailureReason.NoPlaneFound);
        }


        /// <summary>
        /// Accepts 3D, plan, section and drafting views; null is rejected.
        /// </summary>
        internal static bool IsViewSupported(View activeView)
        {
            if (activeView == null)
                return false;

            return (activeView is View3D) || (activeView is ViewPlan) || (activeView is ViewSection) || (activeView is ViewDrafting);
        }
    }
}
