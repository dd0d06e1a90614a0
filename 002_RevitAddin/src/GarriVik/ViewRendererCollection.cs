using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using CLI;
using RevitHookTest;
using Viewport = Autodesk.Revit.DB.Viewport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Numerics;

namespace GarriVik
{
    /// <summary>
    /// Maps view and viewport ids to renderers; one renderer can be stored under several keys and
    /// is stopped only when its last key is released.
    /// </summary>
    public class ViewRendererCollection
    {
        public RefCountingDictionary<ElementId, ViewRenderer> m_viewRendererDict;
        
        public ViewRendererCollection()
        {
            this.m_viewRendererDict = new RefCountingDictionary<ElementId, ViewRenderer>(r => r.Stop());
        }

        internal bool ViewHasServer(ElementId id)
        {
            return m_viewRendererDict.ContainsKey(id);
        }

        // this will assign a working ViewRenderer for a ViewId per the logic below:
        // 1. if its an already open view related to this Id then point the Id to that renderer, and increment the internal counter
        // 2. if its a view that previously lived but doesnt anymore, it means its in a sheet that is not open - and thus we have to create a new renderer.
        // Why didnt the original already exist? because the renderer was created for it in the past, but then its ref counted was decremented/released by a ViewDeactiving command earlier
        // 3. if this view has a point-stream usage associated (ie. loaded pano family on pointcloud) then instance the pano renderer, otherwise if no point-stream association already exists create a pointcloud renderer
        // (this was required as switching to pointstream families requires purpose-specific renderers)
        internal void AddNewRendererForView(ElementId key, Document doc, PanoData panoData, RenderSettings renderSettings)
        {
            // Keys already present are left alone, so calling this again for the same view creates
            // no second renderer.
            if (key == null) throw new ArgumentNullException("View ID must not be null");

            // this Id already has a keyed Renderer, do nothing
            if (m_viewRendererDict.ContainsKey(key)) return;

            // either a real View ref id
            ElementId viewId = doc.GetElement(key) is Autodesk.Revit.DB.View ? key : ElementId.InvalidElementId;

            // 1. this id is reference for a viewport
            // OR
            // 2. this id is reference for a sheet its parented inside of and is currently opened on a tab 
            RevitRenderServer revitRenderServer;

            // OR
            ElementId viewportId = doc.GetElement(key) is Viewport ? key : ElementId.InvalidElementId;
            
            Transform metaTransform;
            IRenderer renderer;

            if (viewId != ElementId.InvalidElementId)
            {
                // Looks for a viewport already rendering this view, so opening the view reuses the
                // sheet's renderer.
                var viewportForView = m_viewRendererDict.Keys.Select(id => doc.GetElement(id))
                    .OfType<Viewport>().FirstOrDefault(vport => vport.ViewId == viewId);
                // we are matching a view
                if (viewportForView != null) // matches a View matching a Viewport actually
                {
                    // Adding an existing renderer under another key raises its reference count
                    // instead of creating a new one.
                    m_viewRendererDict.Add(viewId, m_viewRendererDict[viewportForView.Id]); // add a copy entry for the View
                    return;
                }
            } else if (viewportId != ElementId.InvalidElementId)
            {
                // Assumes the element is a Viewport, which the check above guarantees.
                viewId = (doc.GetElement(viewportId) as Viewport).ViewId;
                if (m_viewRendererDict.TryGetValue(viewId, out var viewRenderer))
                {
                    m_viewRendererDict.Add(viewportId, viewRenderer); // add a copy entry for the View
                    return;
                }
            }
            else
            {
                throw new ArgumentException("Key is neither View or Viewport");
            }

            // CREATE A NEW ViewRenderer under *either* the pano-renderer *or* the pointcloud-renderer types
            if (panoData != null)
            {
                // IF PANO EXISTS CREATE NEW PANO Renderer
                var panoLoader = ViewPanoCmd.CreatePanoLoader(panoData.PanoSymbol, doc);
                // Pano renderers get the point cloud instance transform plus a meta transform
                // placing the pano within that cloud.
                renderer = this.CreatePanoRenderer(panoLoader, out metaTransform);

                var pcInstance = doc.GetElement(panoData.PanoSymbol.PointCloudId) as PointCloudInstance;
                Transform pcInstanceTransform = pcInstance.GetTransform();

                revitRenderServer = new RevitRenderServer(renderer, viewId, doc, renderSettings);
                revitRenderServer.SetTransform(pcInstanceTransform);
                revitRenderServer.SetMetaTransform(metaTransform);
            }
            else
            {
                // IF PANO DOENST EXIST
                // CREATE A NEW RENDERER INSTEAD
                var renderer2 = new PointCloudRenderer(Globals.MaxPointCount);
                // The mesh is applied only when triangle mode is overridden and a mesh was
                // supplied.
                if (renderSettings.HasRenderModeOverride && renderSettings.RenderModeOverride ==  RenderMode.TRIANGLES && renderSettings.TriangleMesh != null)
                {
                    (renderer2 as PointCloudRenderer).setMeshForDistanceColorization(renderSettings.TriangleMesh);
                }
                var redrawEventHandler = new RedrawEventHandler();
                // The render callback can fire off Revit's API thread, so redraws go through an
                // external event that Revit runs on its own thread.
                ExternalEvent redrawEvent = ExternalEvent.Create(redrawEventHandler);

                (renderer2 as PointCloudRenderer).OnRedrawEvent += () =>
                {
                    redrawEvent.Raise();
                };

                (renderer2 as PointCloudRenderer).setUpdateInterval(TimeSpan.FromMilliseconds(400));
                (renderer2 as PointCloudRenderer).setNodeUploadBudget(TimeSpan.FromMilliseconds(20), 64);

                renderer = renderer2;

                revitRenderServer = new RevitRenderServer(renderer, viewId, doc, renderSettings);
            }

            ViewRenderer newViewRenderer = new ViewRenderer(renderer, revitRenderServer);

            // The key is added before Start, so the collection owns the renderer even if starting
            // throws.
            m_viewRendererDict.Add(key, newViewRenderer);
            newViewRenderer.Start();
        }

        internal void Stop()
        {
            // Clearing releases every key, which stops each renderer through the dictionary's
            // release action.
            m_viewRendererDict.Clear();
        }

        internal bool SetPanoRenderer(ElementId viewId, PanoramaLoader panoLoader, ViewOrientation3D newViewOrientation, Transform pcTransform)
        {
            if (m_viewRendererDict.TryGetValue(viewId, out var viewRenderer) == false) return false;
            // The old renderer is only stopped here, not disposed, once the server points to the
            // new one.
            viewRenderer.m_renderer.stopAsyncLoading();
            var panoRenderer = CreatePanoRenderer(panoLoader, out var metaTransform);
            viewRenderer.m_renderer = panoRenderer;
            viewRenderer.m_revitRenderServer.SetRenderer(panoRenderer);
            viewRenderer.m_revitRenderServer.SetTransform(pcTransform);
            viewRenderer.m_revitRenderServer.SetMetaTransform(metaTransform);

            viewRenderer.SetPanoViewOrientationDefault(newViewOrientation);

            panoRenderer.startAsyncLoading();
            return true;
        }

        internal PanoRenderer CreatePanoRenderer(PanoramaLoader panoLoader, out Transform metaTransform)
        {
            // Pano data is in meters while Revit works in feet, so position and scale are
            // converted by the same factor.
            Transform scaleMetersToFeet = Transform.Identity.ScaleBasis(Globals.ScaleMetersToFeet);
            XYZ panoWorldPosition = panoLoader.Position.ToXYZ().Multiply(Globals.ScaleMetersToFeet);
            Transform translationTransform = Transform.CreateTranslation(panoWorldPosition);
            // Extract the quaternion from the matrix and convert to a rotation matrix, and then to Revit Transform
            Transform rotationTransform = Matrix4x4.CreateFromQuaternion(panoLoader.Rotation.ToQuaternion()).ToTransform();
            // Combine the transformations into one matrix
            metaTransform = translationTransform * scaleMetersToFeet * rotationTransform; // order matters
            var panoRenderer = new PanoRenderer(panoLoader);
            var redrawEventHandler = new RedrawEventHandler();
            ExternalEvent redrawEvent = ExternalEvent.Create(redrawEventHandler);
            panoRenderer.OnRedrawEvent += () =>
            {
                redrawEvent.Raise();
            };
            return panoRenderer;
        }

        internal void ViewClosing(ElementId viewId, Document doc)
        {
            var element = doc.GetElement(viewId);
            if (element == null) return;

            // Closing a sheet releases the renderer entry of every viewport on it; the sheet
            // itself has no entry.
            if (element is ViewSheet viewSheet)
            {
                var vportIds = viewSheet.GetAllViewports();
                foreach (var vportId in vportIds)
                {
                    var vport = doc.GetElement(vportId) as Viewport;
                    if (vport == null)
                    {
                        continue;
                    }

                    if (m_viewRendererDict.TryGetValue(vportId, out ViewRenderer viewRenderer)){
                        m_viewRendererDict.Remove(vportId);
                    }
                }
            }
            else if (element is View view)
            {
                if (m_viewRendererDict.TryGetValue(view.Id, out var viewRenderer))
                {
                    m_viewRendererDict.Remove(view.Id);
                }
            }

            
        }

        internal void ViewLoaded(ElementId loadedViewId, UIApplication uiApp, ViewOrientation3D defaultOrientation)
        {
            // if a renderer exists for this view and a default orientation is given, attach the pano navigation handler to it
            if (m_viewRendererDict.TryGetValue(loadedViewId, out var viewRenderer) == false) return;
            // A null orientation means the view is not a pano view, so no navigation hook is
            // attached.
            if (defaultOrientation != null)
            {
                viewRenderer.CreatePanoNavigationEventHandler(loadedViewId, uiApp, defaultOrientation);
            }
        }

        internal void SetTransformPointCloud(ElementId pointcloudId, Transform transform)
        {
            // Shared renderers appear once per key, so the same transform may be set more than
            // once; each call overwrites it.
            foreach (var viewRenderer in m_viewRendererDict.Values)
            {
                viewRenderer.SetTransformPointCloud(pointcloudId, transform);
            }
        }

        internal bool IsPointCloud(ElementId elementId)
        {
            foreach (var viewRenderer in m_viewRendererDict.Values)
            {
                if (viewRenderer.m_addedPointCloudInstanceIds.ContainsKey(elementId)) return true;
            }
            return false;
        }

        internal void ViewOrViewportDeleted(ElementId elementId)
        {
            // Removing releases one reference; the renderer stops only if no other view or
            // viewport still uses it.
            m_viewRendererDict.Remove(elementId);
        }
    }
}
