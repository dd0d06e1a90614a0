/*
 * Pairs one renderer (pano or point-cloud) with the DirectContext3D render server that draws it in
 * a Revit view, plus an optional input hook for pano navigation. Start registers the server with
 * Revit's DirectContext3D service, marks it active and begins async loading. Stop undoes all of
 * this and disposes the server, the hook and the renderer. Point clouds are tracked by instance id
 * and owned here, so they are disposed when removed. Point-cloud calls do nothing while the
 * renderer is a pano renderer.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using CLI;
using RevitHookTest;
using System.Collections.Generic;
using System.Windows.Threading;
using UIComponents;
using System.Numerics;

namespace GarriVik
{
    public class ViewRenderer
    {
        /// <summary>
        /// Maps a point cloud instance's element id to the cloud added to the renderer. Entries are
        /// disposed on removal, and ViewRendererCollection reads this map to tell whether an id is
        /// a rendered cloud.
        /// </summary>
        public Dictionary<ElementId, CLI.PointCloud> m_addedPointCloudInstanceIds;
        public RevitRenderServer m_revitRenderServer;
        public CLI.IRenderer m_renderer;
        /// <summary>
        /// Created by the first CreatePanoNavigationEventHandler call and reused by later calls.
        /// </summary>
        private InputHookHelper m_inputHookHelper = null;

        public ViewRenderer(CLI.IRenderer renderer, RevitRenderServer drawingServer)
        {
            m_renderer = renderer;
            m_revitRenderServer = drawingServer;
            m_addedPointCloudInstanceIds = new Dictionary<ElementId, CLI.PointCloud>();
        }

        /// <summary>
        /// Called only after the renderer has dropped every cloud, so it never keeps a disposed
        /// one.
        /// </summary>
        private void DisposeAddedPointClouds()
        {
            foreach (var pc in m_addedPointCloudInstanceIds.Values)
            {
                pc.Dispose();
            }
            m_addedPointCloudInstanceIds.Clear();
        }

        /// <summary>
        /// For a pano renderer the whole transform goes to the server whatever the id is. For a
        /// point-cloud renderer an unknown id is ignored. Otherwise the same composition as
        /// AddPointCloud is used: the reference offset is applied first and the transform after it.
        /// Example: a reference position of (10,0,0) and a pure translation of (5,0,0) move points
        /// 15 along X.
        /// </summary>
        public void SetTransformPointCloud(ElementId pointCloudInstanceId, Transform transform)
        {
            if (m_renderer is CLI.PanoRenderer)
            {
                m_revitRenderServer.SetTransform(transform);
            }
            else if (m_renderer is CLI.PointCloudRenderer pointCloudRenderer)
            {
                if (!m_addedPointCloudInstanceIds.TryGetValue(pointCloudInstanceId, out var pc))
                    return;
                var offsetTransform = Transform.CreateTranslation(pc.referencePosition().ToXYZ());
                var newTransform = transform * offsetTransform;
                var newTransformMatrix = newTransform.ToMatrix();
                pc.setMatrix(Matrix4x4.Transpose(newTransformMatrix));
            }
        }

        public void RemoveAllPointClouds()
        {
            if (!(m_renderer is CLI.PointCloudRenderer pointCloudRenderer))
                return;
            pointCloudRenderer.removeAll();
            DisposeAddedPointClouds();
        }

        /// <summary>
        /// The name stays null if the renderer is not a point-cloud renderer or the id was never
        /// added. Otherwise it is read before the cloud is disposed, because it is the key for
        /// removeByName.
        /// </summary>
        public void RemovePointCloud(ElementId elementId, out string pointcloudname)
        {
            pointcloudname = null;
            if (!(m_renderer is CLI.PointCloudRenderer pointCloudRenderer))
                return;
            if (!m_addedPointCloudInstanceIds.ContainsKey(elementId))
                return;
            pointcloudname = m_addedPointCloudInstanceIds[elementId].name();
            pointCloudRenderer.removeByName(pointcloudname);
            m_addedPointCloudInstanceIds[elementId].Dispose();
            m_addedPointCloudInstanceIds.Remove(elementId);
        }

        /// <summary>
        /// A duplicate id, or a pano renderer, returns early without storing the cloud, so the
        /// caller keeps ownership of it. Otherwise the cloud is placed and async loading is
        /// restarted so that it streams in.
        /// </summary>
        public void AddPointCloud(CLI.PointCloud pointCloud, Transform transform, ElementId pointCloudInstanceId)
        {
            if (!(m_renderer is CLI.PointCloudRenderer pointCloudRenderer))
                return;
            if (m_addedPointCloudInstanceIds.ContainsKey(pointCloudInstanceId))
                return;
            m_addedPointCloudInstanceIds.Add(pointCloudInstanceId, pointCloud);
            pointCloudRenderer.add(pointCloud);
            // the pointCloud transform is actually set in a weird way, so we need to use a specific transform for it:
            // 1. inside of the pointCloud is a field called  virtual Vector3 referencePosition()
            // 2. this offset is used in the ViewPointCloudCmd when creating the referencePointStationUpPtr
            // 3. in the bin I cant find where the pos is set (beside referencePosition) so my approximation is:
            // 3.1 Transform.CreateTranslation(pointCloud.referencePosition().ToXYZ()) * transform // seems to orientate its facing in the right direction
            var offsetTransform = Transform.CreateTranslation(pointCloud.referencePosition().ToXYZ());
            var newTransform = transform * offsetTransform;
            var newTransformMatrix = newTransform.ToMatrix();
            pointCloud.setMatrix(Matrix4x4.Transpose(newTransformMatrix));

            pointCloudRenderer.startAsyncLoading();
        }

        /// <summary>
        /// Call this once only: it nulls the server and renderer it uses, so a second call fails at
        /// stopAsyncLoading.
        /// </summary>
        public void Stop()
        {
            if (m_renderer is CLI.PointCloudRenderer pointCloudRenderer)
            {
                pointCloudRenderer.resetMesh();
                pointCloudRenderer.resetClippingRegion();
                pointCloudRenderer.removeAll();
                DisposeAddedPointClouds();
            }
            m_renderer.stopAsyncLoading();

            // Unregister the server to stop receiving callbacks
            ExternalService directContext3DService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
            directContext3DService.RemoveServer(m_revitRenderServer.GetServerId());
            // Removes the id from the active-server list as well as from the registration,
            // mirroring Start.
            var multiService = directContext3DService as MultiServerService;
            var ids = multiService.GetActiveServerIds();
            ids.Remove(m_revitRenderServer.GetServerId());
            multiService.SetActiveServers(ids);
            m_revitRenderServer.Dispose();
            m_revitRenderServer = null;

            if (m_inputHookHelper != null)
            {
                m_inputHookHelper.Dispose();
                m_inputHookHelper = null;
            }

            m_renderer.Dispose();
            m_renderer = null;
        }

        /// <summary>
        /// AddServer alone does not make the server draw; its id must also be added to the
        /// active-server list.
        /// </summary>
        public void Start()
        {
            ExternalService directContext3DService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
            directContext3DService.AddServer(m_revitRenderServer);
            var multiService = directContext3DService as MultiServerService;
            var ids = multiService.GetActiveServerIds();
            ids.Add(m_revitRenderServer.GetServerId());
            multiService.SetActiveServers(ids);
            m_renderer.startAsyncLoading();
        }

        // This moves the active pano-nav hook, if it exists, to the window with the input viewId
        // otherwise, it creates a new hook that focuses on the window with the input viewId
        public void CreatePanoNavigationEventHandler(ElementId viewId, UIApplication uiApp, ViewOrientation3D defaultOrientation)
        {
            // Without a 3D view, no handler is attached.
            var view3d = uiApp.ActiveUIDocument.Document.GetElement(viewId) as View3D;
            if (view3d == null) return;
            // we need the HWND for the window that we need to attach our event handler to
            PanoNavigationEventHandler ipeh = new PanoNavigationEventHandler(view3d, defaultOrientation);
            // An existing hook only swaps its handler and stays on the window it was installed on.
            if (m_inputHookHelper != null)
            {
                m_inputHookHelper.SetEventHandler(ipeh);
            }
            else
            {
                View3DHandleFinder viewDependentHandleFinder = new View3DHandleFinder(viewId);
                var handle = viewDependentHandleFinder.FindHandle();
                m_inputHookHelper = new InputHookHelper(handle, ipeh);
                m_inputHookHelper.InstallHooks();
            }
        }

        internal void SetPanoViewOrientationDefault(ViewOrientation3D viewOrientation)
        {
            // Has no effect until a hook exists.
            if (m_inputHookHelper != null) m_inputHookHelper.SetDefaultOrientation(viewOrientation);
        }
    }
}
