/*
 * Keeps the add-in's per-document state and decides when its Revit commands are enabled.
 * DocumentData holds panoramic views, camera symbols, view renderers, resolved point cloud paths
 * and render settings, keyed by element id or path. Callers use ViewLoaded, ViewClosing and
 * ElementDeleted to keep these collections in step with the model, and use Deserialize and
 * Serialize to move the stores to and from the document. The availability classes combine static
 * checks in AvailabilityPredicates. Those checks read shared state on PointStreamApp.Instance: the
 * render settings view model and the map from document to DocumentData.
 */
using Autodesk.Revit.DB;
using CLI;
using Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UIComponents;
using UIComponents.ProjectSources;

namespace GarriVik
{
    /// <summary>
    /// Pairs a panoramic view's camera symbol with the orientation its renderer starts from;
    /// ViewLoaded passes DefaultOrientation on.
    /// </summary>
    public class PanoData
    {
        public PanoCamSymbol PanoSymbol { get; set; }
        public ViewOrientation3D DefaultOrientation { get; internal set; }
    }

    public class ViewUsage
    {
        public ElementId SheetId { get; set; }
        public ElementId ViewportId { get; set; }
    }

    /// <summary>
    /// State for one Revit document. The dictionaries are created in the constructor and are never
    /// null, but m_panoSymbols is not assigned there.
    /// </summary>
    public class DocumentData
    {
        /// <summary>
        /// Both stores start as fresh instances, so they are usable before Deserialize runs;
        /// Deserialize replaces them only when the document yields a stored version.
        /// </summary>
        public ClipSettingsStore ClipSettingsStore { get; set; } = new ClipSettingsStore();
        public ProjectDataStore ProjectDataStore { get; set; } = new ProjectDataStore();

        /// <summary>
        /// Keyed by view id; an entry marks a view that ViewClosing deletes from the document when
        /// it closes.
        /// </summary>
        public Dictionary<ElementId, PanoData> m_panoramicViews;
        public PanoCamSymbolSet m_panoSymbols;
        public ViewRendererCollection m_viewRendererCollection;
        public Dictionary<string, string> m_resolvedPointCloudPaths;
        /// <summary>
        /// Keyed by view id: ElementDeleted looks these up by renderer key and
        /// HasVisiblePointClouds by active view id.
        /// </summary>
        public Dictionary<ElementId, RenderSettings> m_renderSettings;

        public DocumentData()
        {
            m_panoramicViews = new Dictionary<ElementId, PanoData>();
            m_viewRendererCollection = new ViewRendererCollection();
            m_renderSettings = new Dictionary<ElementId, RenderSettings>();
            m_resolvedPointCloudPaths = new Dictionary<string, string>();
        }

        /// <summary>
        /// Releases the view's renderer first; for panoramic views it then deletes the view element
        /// in its own transaction. The dictionary entry is removed only after Commit, so if the
        /// transaction throws, the entry stays.
        /// </summary>
        internal void ViewClosing(ElementId closingViewId, Document doc)
        {
            // release renderer for closed view
            m_viewRendererCollection.ViewClosing(closingViewId, doc);

            if (m_panoramicViews.TryGetValue(closingViewId, out var pano))
            {
                using (var tx = new Transaction(doc, "Delete pano view"))
                {
                    tx.Start();
                    m_panoSymbols?.Unhighlight(pano.PanoSymbol?.ElementId);
                    // The view element may already be gone, in which case only the symbol is
                    // unhighlighted.
                    var v = doc.GetElement(closingViewId) as View;
                    if (v != null)
                    {
                        doc.Delete(v.Id);
                    }
                    tx.Commit();
                }
                m_panoramicViews.Remove(closingViewId);
            }
        }

        internal void ViewLoaded(ElementId loadedViewId, Autodesk.Revit.UI.UIApplication uiApp)
        {
            // For a non-panoramic view pano stays null, and the renderer receives a null
            // orientation.
            PanoData pano = null;
            m_panoramicViews.TryGetValue(loadedViewId, out pano);
            m_viewRendererCollection.ViewLoaded(loadedViewId, uiApp, pano?.DefaultOrientation);
        }

        internal void Deserialize(Document doc)
        {
            var clipStore = ClipSettingsStore.Deserialize(doc);
            if (clipStore != null)
                ClipSettingsStore = clipStore; //override in1 if valid

            var projStore = ProjectDataStore.Deserialize(doc);
            if (projStore != null)
                ProjectDataStore = projStore; //override in1 if valid
        }

        /// <summary>
        /// Writes the project store and every render settings object; ClipSettingsStore is not
        /// written here.
        /// </summary>
        internal void Serialize(Document doc)
        {
            ProjectDataStore.Serialize(doc);

            foreach (var rs in m_renderSettings.Values)
            {
                rs.Serialize();
            }
        }

        /// <summary>
        /// The id may belong to a view, a viewport or a point cloud. Each collection is told, and
        /// Dictionary.Remove simply returns false for ids it does not hold.
        /// </summary>
        public void ElementDeleted(ElementId elementId)
        {
            m_renderSettings.Remove(elementId);
            m_viewRendererCollection.ViewOrViewportDeleted(elementId);

            // For a deleted point cloud, every renderer drops it, and the settings of each view
            // whose renderer held it drop the matching identifier.
            if (m_viewRendererCollection.IsPointCloud(elementId))
            {
                // remove deleted point cloud from all renderers
                foreach (var rendererPair in m_viewRendererCollection.m_viewRendererDict.AsEnumerable())
                {
                    // remove from renderer, and get the associated renderer identifier
                    rendererPair.Value.RemovePointCloud(elementId, out string identifier);

                    // de-register from render settings

                    // if point cloud was successfully removed from the renderer
                    if (identifier != null)
                    {
                        // get the associated render settings for that particular renderer
                        if (m_renderSettings.TryGetValue(rendererPair.Key, out RenderSettings renderSettings))
                        {
                            // A null identifier means that renderer did not hold the cloud, so its
                            // settings are left alone.
                            renderSettings.RemovePointcloud(identifier);
                        }
                    }
                }
            }
        }


    }


    class AvailabilityPredicates
    {
        /// <summary>
        /// Returns false with doc null when there is no application, no active UI document, or when
        /// reading the document throws.
        /// </summary>
        private static bool TryGetActiveDocument(Autodesk.Revit.UI.UIApplication applicationData, out Document doc)
        {
            doc = null;

            if (applicationData == null)
                return false;

            try
            {
                var uidoc = applicationData.ActiveUIDocument;

                if (uidoc == null)
                    return false;

                doc = uidoc.Document;
                return doc != null;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) 
            {
                // this exception can be thrown:
                // either by UsedDocument property (indirectly inside uidoc.Document)
                // or by uidoc.Document, when there is no active document
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ignores its argument and depends only on the view model having render settings bound to
        /// a view.
        /// </summary>
        public static bool IsCompatibleView(Autodesk.Revit.UI.UIApplication applicationData)
        {
            return
                PointStreamApp.Instance.m_renderSettingsViewModel?.RenderSettings != null &&
                PointStreamApp.Instance.m_renderSettingsViewModel?.RenderSettings.View != null;
        }

        public static bool IsCompatibleDocument(Autodesk.Revit.UI.UIApplication applicationData)
        {
            if (!TryGetActiveDocument(applicationData, out Document doc))
                return false;

            if (applicationData.ActiveUIDocument.Document.IsFamilyDocument)
                return false;

            return true;
        }

        /// <summary>
        /// True only when the active view has render settings with at least one loaded cloud, and
        /// the view does not hide point clouds.
        /// </summary>
        public static bool HasVisiblePointClouds(Autodesk.Revit.UI.UIApplication applicationData)
        {
            if (!TryGetActiveDocument(applicationData, out Document doc))
                return false;

            View activeView = doc.ActiveView;
            if (activeView == null)
                return false;

            if (!PointStreamApp.Instance.m_docData.TryGetValue(doc, out DocumentData documentData))
                return false;

            if (!documentData.m_renderSettings.TryGetValue(activeView.Id, out var renderSettings))
                return false;

            return renderSettings.PointCloudPropertiesList.Where(props => props.Loaded).Any() && !activeView.ArePointCloudsHidden;
        }

        /// <summary>
        /// The view-model check runs first and short-circuits the document lookups.
        /// </summary>
        public static bool IsPointCloudEnvironment(Autodesk.Revit.UI.UIApplication applicationData)
        {
            return IsCompatibleView(applicationData) && IsCompatibleDocument(applicationData) && HasVisiblePointClouds(applicationData);
        }
    }

    /// <summary>
    /// Enabled for project documents (not family documents) whose render settings are bound to a
    /// view.
    /// </summary>
    public class ProjectOnlyAvailability : Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public bool IsCommandAvailable(Autodesk.Revit.UI.UIApplication applicationData, CategorySet selectedCategories)
        {
            return AvailabilityPredicates.IsCompatibleView(applicationData) && AvailabilityPredicates.IsCompatibleDocument(applicationData);
        }
    }
    public class PointcloudVisibleAvailability : Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public bool IsCommandAvailable(Autodesk.Revit.UI.UIApplication applicationData, CategorySet selectedCategories)
        {
            return AvailabilityPredicates.IsPointCloudEnvironment(applicationData);
        }
    }

    /// <summary>
    /// Like QualityAnalysisColorMapsAvailability, but it also needs at least one selected category.
    /// </summary>
    public class QualityAnalysisUpdateAvailability : Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public bool IsCommandAvailable(Autodesk.Revit.UI.UIApplication applicationData, CategorySet selectedCategories)
        {
            return
                selectedCategories != null && selectedCategories.Size > 0 &&
                PointStreamApp.Instance.m_renderSettingsViewModel?.HasRenderModeOverride == true &&
                PointStreamApp.Instance.m_renderSettingsViewModel?.RenderModeOverride == RenderMode.NormalsColor &&
                AvailabilityPredicates.IsPointCloudEnvironment(applicationData);
        }
    }
    /// <summary>
    /// Needs the normals-colour render mode override plus a point cloud environment.
    /// </summary>
    public class QualityAnalysisColorMapsAvailability : Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public bool IsCommandAvailable(Autodesk.Revit.UI.UIApplication applicationData, CategorySet selectedCategories)
        {
            return
                PointStreamApp.Instance.m_renderSettingsViewModel?.HasRenderModeOverride == true &&
                PointStreamApp.Instance.m_renderSettingsViewModel?.RenderModeOverride == RenderMode.NormalsColor &&
                AvailabilityPredicates.IsPointCloudEnvironment(applicationData);
        }
    }
}
