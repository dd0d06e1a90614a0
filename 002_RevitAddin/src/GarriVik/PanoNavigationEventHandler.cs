/*
 * Turns and zooms a 3D view in place around a fixed eye point from mouse input. The mouse methods
 * only record button state and press and move positions, while Delta is set from outside. Revit
 * then runs Execute through an external event. In one transaction, Execute applies either a
 * pending wheel zoom or a drag rotation, never both in one call. The eye position is pinned to
 * DefaultOrientation's eye, and the view's clipping parameters are restored when the guard block
 * ends.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Drawing;
using Point = System.Drawing.Point;

namespace GarriVik
{
    public class PanoNavigationEventHandler : IExternalEventHandler
    {
        private bool mLeftButtonDown = false;
        private bool mMiddleButtonDown = false;

        public ViewOrientation3D DefaultOrientation { get; set; }

        public bool LeftButtonDown => mLeftButtonDown;

        public bool MiddleButtonDown => mMiddleButtonDown;

        /// <summary>
        /// Only its sign is used: positive zooms in and negative zooms out; Execute resets it to
        /// zero after zooming.
        /// </summary>
        public int Delta { get; set; }

        private View3D mView3D;
        private Point mLastPoint;
        private Point mCurrentPoint;

        public PanoNavigationEventHandler(View3D view3D, ViewOrientation3D defaultOrientation) : base()
        {
            mView3D = view3D;
            DefaultOrientation = defaultOrientation;
            Delta = 0;
        }

        public void Execute(UIApplication app)
        {
            // Skips the work when the view has no open UI view in the active document.
            var uiView = ViewUtils.GetCorrespondingUIView(app.ActiveUIDocument, mView3D.Id);
            if (uiView == null) return;

            using (var t = new Transaction(app.ActiveUIDocument.Document, "zoom"))
            {
                t.Start();

                using (new ViewClippingGuard(mView3D))
                {

                    var orientation = mView3D.GetOrientation();
                    // Zoom takes precedence; a drag waiting at the same time is applied on a later
                    // Execute.
                    if (Delta != 0)
                    {
                        // if camera is invalid reset to default orientation
                        if (!orientation.EyePosition.IsAlmostEqualTo(DefaultOrientation.EyePosition, 1e-6))
                        {
                            var correctedOrientation = new ViewOrientation3D(
                                DefaultOrientation.EyePosition,
                                orientation.UpDirection,
                                orientation.ForwardDirection);
                            mView3D.SetOrientation(correctedOrientation);
                        }

                        var corners = uiView.GetZoomCorners();
                        var zoomBoxMin = corners[0];
                        var zoomBoxMax = corners[1];
                        // Despite the name, this is half the diagonal. Corners (0,0,0) and
                        // (10,10,0) give (5,5,0), which a positive Delta scales to (0.5,0.5,0).
                        // The box then shrinks to (0.5,0.5)-(9.5,9.5) and zooms in. A negative
                        // Delta grows it to (-0.5,-0.5)-(10.5,10.5) instead.
                        var center = (zoomBoxMax - zoomBoxMin) * 0.5;
                        if (Delta < 0)
                        {
                            center *= -0.1;
                        }
                        else
                        {
                            center *= 0.1;
                        }

                        zoomBoxMin = zoomBoxMin + center;
                        zoomBoxMax = zoomBoxMax - center;
                        uiView.ZoomAndCenterRectangle(zoomBoxMin, zoomBoxMax);

                        Delta = 0;
                    }
                    else if (mLeftButtonDown || mMiddleButtonDown)
                    {
                        // Reset camera target (center), if possible.
                        if (mView3D.CanResetCameraTarget())
                            mView3D.ResetCameraTarget();
                        float fmm_x = (float)(mCurrentPoint.X - mLastPoint.X);
                        float fmm_y = (float)(mCurrentPoint.Y - mLastPoint.Y);

                        // 0.002 radians per pixel with the sign flipped: a 100 pixel drag gives
                        // -0.2 radians, about 11.5 degrees.
                        fmm_x *= -0.002f;
                        fmm_y *= -0.002f;

                        XYZ viewDir = orientation.ForwardDirection;
                        XYZ upDir = orientation.UpDirection;

                        XYZ currentSide = viewDir.CrossProduct(XYZ.BasisZ).Normalize();

                        var transform = Transform.CreateRotation(XYZ.BasisZ, fmm_x);
                        var transform2 = Transform.CreateRotation(currentSide, fmm_y);

                        Transform finalTransform;
                        // The yaw about world Z is applied first, then the pitch about the
                        // horizontal side axis.
                        finalTransform = transform2.Multiply(transform);

                        viewDir = finalTransform.OfVector(viewDir);
                        upDir = finalTransform.OfVector(upDir);



                        // Rebuilds up from the new direction so it is perpendicular to it with no
                        // roll about world Z; the rotated up from above is replaced.
                        upDir = viewDir.CrossProduct(XYZ.BasisZ).CrossProduct(viewDir);

                        ViewOrientation3D newViewOrientation = new ViewOrientation3D(
                            DefaultOrientation.EyePosition,
                            upDir,
                            viewDir);
                        mView3D.SetOrientation(newViewOrientation);

                        var corners = uiView.GetZoomCorners();
                        mView3D.CropBox = mView3D.CropBox;
                        uiView.ZoomAndCenterRectangle(corners[0], corners[1]);
                        // Advances the start point so the next Execute rotates only by movement
                        // since this one.
                        mLastPoint = mCurrentPoint;
                    }
                }

                t.Commit();
            }

            app.ActiveUIDocument.RefreshActiveView();
        }

        public string GetName()
        {
            return "QuabevelNavigationEventHandler";
        }

        internal void LeftMouseButtonDown(int x, int y)
        {
            mLeftButtonDown = true;
            // Both points start at the press location, so an Execute before any move rotates by
            // zero.
            mCurrentPoint = new Point(x, y);
            mLastPoint = new Point(x, y);
        }

        internal void LeftMouseButtonUp()
        {
            mLeftButtonDown = false;
        }

        internal void MiddleMouseButtonDown(int x, int y)
        {
            mMiddleButtonDown = true;
            mCurrentPoint = new Point(x, y);
            mLastPoint = new Point(x, y);
        }

        internal void MiddleMouseButtonUp()
        {
            mMiddleButtonDown = false;
        }

        internal void MouseMove(int x, int y)
        {
            // Movement is recorded only while a button is held.
            if (mLeftButtonDown || mMiddleButtonDown)
            {
                mCurrentPoint.X = x;
                mCurrentPoint.Y = y;
            }
        }
    }
}
