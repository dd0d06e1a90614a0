using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.PointClouds;
using Quabevel;
using UIComponents;
using UIComponents.ProjectSources;
using UIComponents.ProjectSources.NavVis;
using Color = Autodesk.Revit.DB.Color;
using PointCloud = CLI.PointCloud;
using Logging;
using System.Reflection;
using System.ComponentModel;
using UIComponents.ProjectSources.Projekt;
using GarriVik.UI.Ribbon;


namespace GarriVik
{
    public class PointStreamApp : IExternalApplication
    {
        internal static PointStreamApp Instance;
        private UI.Ribbon.RibbonController m_ribbonController;
        private LicensedProduct m_licensedProduct;
        internal LicensedProduct LicensedProduct
        {
            get => m_licensedProduct;
            private set => m_licensedProduct = value;
        }

        public Dictionary<Document, DocumentData> m_docData;
        private PointStreamEngine m_pointStreamEngine;

        public PointStreamEngine PointStreamEngine
        {
            get => m_pointStreamEngine;
            private set => m_pointStreamEngine = value;
        }

        public RenderSettingsViewModel m_renderSettingsViewModel;
        public CLI.RenderCache m_renderCache;

        // new hwnd methode
        private PanoCamUpdater m_panoCamUpdater;
        private ViewEvents m_viewEvents;
        
        private ManagePointCloudsEventHandler m_managePointCloudsHandler;
        private ExternalEvent m_managePointCloudsEvent;

        public Result OnShutdown(UIControlledApplication application)
        {
            application.ViewActivated -= OnViewActivated;
            application.ControlledApplication.DocumentReloadedLatest -= OnDocumentReloaded;
            application.ControlledApplication.DocumentSynchronizedWithCentral -= OnDocumentSynced;
            application.ControlledApplication.DocumentCreated -= OnDocumentCreated;
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            application.ApplicationClosing -= OnApplicationClosing;
            application.ControlledApplication.DocumentPrinting -= OnDocumentPrinting;
            application.ControlledApplication.DocumentPrinted -= OnDocumentPrinted;  
            application.ControlledApplication.FileExporting -= OnFileExporting;
            application.ControlledApplication.FileExported -= OnFileExported;
            application.ControlledApplication.DocumentSaving -= OnDocumentSaving;
            application.ControlledApplication.DocumentSavingAs -= OnDocumentSavingAs;

            PointCloudEngineRegistry.UnregisterPointCloudEngine(PointStreamEngine.EngineIdentifier);

            m_viewEvents.UnregisterEvents(); 
            UIComponents.Properties.Settings.Default.Save();

            CLI.PointCloudRenderer.destroySharedResources();
            m_renderCache.Dispose();
            MeasurePointsCmd.TrackEvents();
            MeasurePlaneCmd.TrackEvents();
            Logging.EventTracker.Inst.Deinit();
            return Result.Succeeded;
        }

        private ContextualHelp CreateHelp(string name)
        {
            string assemblyLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return new ContextualHelp(ContextualHelpType.Url, assemblyLocation + @"/Help/" + name + ".html");
        }

        public static bool EXPERIMENTAL
        {
            get => Environment.GetEnvironmentVariable("QUABEVEL_ENABLE_EXPERIMENTAL") != null;
        }

        public static bool IS_NAVVIS_QSTREAM_BUILD
        {
            get
            {
#if NAVVIS_QSTREAM
                return true;
#else
                return false;
#endif
            }
        }

        public Result OnStartup(UIControlledApplication application)
        {
            Quabevel.Debugging.InitLogging(EventTracker.Product.Revit, Assembly.GetExecutingAssembly()?.GetName()?.Name);
            // Pass constant value (see EnvConfig.cs) to safe context for ConfigurationService
            if (IS_NAVVIS_QSTREAM_BUILD) Quabevel.EnvConfig.SetProduct(Quabevel.EnvConfig.ProductType.NavvisqStream);
            else Quabevel.EnvConfig.SetProduct(Quabevel.EnvConfig.ProductType.Quabevel);

            // track "we have started"
            TrackedEventsRevit.Launched(application?.ControlledApplication?.VersionNumber ?? "unknown");

            // build ribbon
            System.Reflection.Assembly.Load("ModernWpf");
            System.Reflection.Assembly.Load("ModernWpf.Controls");

            m_renderSettingsViewModel = new RenderSettingsViewModel();
            m_renderCache = new CLI.RenderCache();

            // restore default settings values (see Settings Designer)
            InitSettings();

            Instance = this;
            m_docData = new Dictionary<Document, DocumentData>();
            PointStreamEngine = new PointStreamEngine();

            PointCloudEngineRegistry.RegisterPointCloudEngine(PointStreamEngine.EngineIdentifier, PointStreamEngine, false);

            m_ribbonController = new UI.Ribbon.RibbonController();
            m_ribbonController.BuildRibbon(application);
            m_licensedProduct = new LicensedProduct(m_ribbonController.GetLicenseButton(), m_ribbonController.GetLicensedPanels());

            // suppress check during startup without message box
            m_licensedProduct.RunLicenseCheck(true);

            // Misc event subscriptions
            application.ApplicationClosing += OnApplicationClosing;
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            application.ControlledApplication.DocumentCreated += OnDocumentCreated;
            application.ControlledApplication.DocumentReloadedLatest += OnDocumentReloaded;
            application.ControlledApplication.DocumentSynchronizedWithCentral += OnDocumentSynced;
            application.ViewActivated += OnViewActivated;

            // RenderSettings event subscriptions
            m_renderSettingsViewModel.PropertyChanged += OnRenderSettingsChanged;

            // Printing event subscriptions
            application.ControlledApplication.DocumentPrinting += OnDocumentPrinting;
            application.ControlledApplication.DocumentPrinted += OnDocumentPrinted;

            // Exporting event subscriptions
            application.ControlledApplication.FileExporting += OnFileExporting;
            application.ControlledApplication.FileExported += OnFileExported;
            application.ControlledApplication.DocumentSaving += OnDocumentSaving;
            application.ControlledApplication.DocumentSavingAs += OnDocumentSavingAs;

            RevitCommandId id = RevitCommandId.LookupPostableCommandId(PostableCommand.InsertPointCloud);
            InsertPointCloudHeadless.InitializeEventHandler();

            // new hwnd methode
            m_panoCamUpdater = new PanoCamUpdater(application.ActiveAddInId);
            
            var filterClass = new Autodesk.Revit.DB.ElementClassFilter(typeof(PointCloudInstance));
            m_viewEvents =  new ViewEvents();
           
            return Result.Succeeded;
        }

        private static void InitSettings()
        {
            PointStreamAccess.PointStreamAccessApiSupport = (PointStreamAccessApiSupport)UIComponents.Properties.Settings.Default.RevitPointCloudQueryApiSupport;
            PointStreamAccess.PointStreamAccessMaxLevel = UIComponents.Properties.Settings.Default.RevitPointCloudQueryMaxLevel;
            PointStreamAccess.PointStreamAccessSpacing = UIComponents.Properties.Settings.Default.RevitPointCloudQuerySpacing;
            PanoViewProperties.DefaultFarPlaneInFeet = UIComponents.Properties.Settings.Default.RevitPanoFarPlane * Globals.ScaleMetersToFeet;
            MeasurePlaneCmd.FitPlaneInlierThresholdInMeters = UIComponents.Properties.Settings.Default.RevitFitPlaneInlierThreshold;
            MeasurePlaneCmd.FitPlaneWindowSize = UIComponents.Properties.Settings.Default.RevitFitPlaneWindowSize;

            Tessellator.OptionViewSpecific = UIComponents.Properties.Settings.Default.RevitTessellateViewSpecific;
            Tessellator.OptionDetailLevel = UIComponents.Properties.Settings.Default.RevitTessellateDetailLevel;
            Tessellator.OptionIncludeNonVisibleObjects = UIComponents.Properties.Settings.Default.RevitTessellateIncludeNonVisibleObjects;
        }

        private void OnDocumentSynced(object sender, DocumentSynchronizedWithCentralEventArgs e)
        {
            if (e.Status != RevitAPIEventStatus.Succeeded)
                return;

            if (!ValidateDocument(e.Document))
                return;

            try
            {
                UpdateOnWorksharingEvents(e.Document);
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void OnDocumentReloaded(object sender, DocumentReloadedLatestEventArgs e)
        {
            if (e.Status != RevitAPIEventStatus.Succeeded)
                return;

            if (!ValidateDocument(e.Document))
                return;

            try
            {
                UpdateOnWorksharingEvents(e.Document);
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void UpdateOnWorksharingEvents(Document doc)
        {
            DocumentData docData;
            if (!m_docData.TryGetValue(doc, out docData))
                return; // nothing to update

            // update clipping settings from central
            ClipSettingsStore updatedClipSettingsStore = ClipSettingsStore.Deserialize(doc);
            if (updatedClipSettingsStore != null)
            {
                docData.ClipSettingsStore = updatedClipSettingsStore;
                m_renderSettingsViewModel.ClippingRegion = updatedClipSettingsStore.ClipSettings.ClippingRegionEffective;
            }
        }

        private void OnDocumentSavingAs(object sender, DocumentSavingAsEventArgs e)
        {
            try
            {
                Document doc = e?.Document;
                if (!ValidateDocument(doc))
                    return;

                DocumentData docData;
                if (!m_docData.TryGetValue(doc, out docData))
                    return;

                using (var transaction = new Transaction(e.Document, "Saving as"))
                {
                    transaction.Start();
                    docData.Serialize(e.Document);
                    transaction.Commit();
                }
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }

        }

        private void OnDocumentSaving(object sender, DocumentSavingEventArgs e)
        {
            try
            {
                Document doc = e?.Document;
                if (!ValidateDocument(doc))
                    return;

                DocumentData docData;
                if (!m_docData.TryGetValue(doc, out docData))
                    return;

                // save own data into Revit document
                using (var transaction = new Transaction(doc, "Saving"))
                {
                    transaction.Start();
                    docData.Serialize(doc);
                    transaction.Commit();
                }
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private float PDFExportQualityTypeToDpi(PDFExportQualityType quality)
        {
            switch (quality)
            {
                case PDFExportQualityType.DPI72:
                    return 72.0f;
                case PDFExportQualityType.DPI144:
                    return 144;
                case PDFExportQualityType.DPI300:
                    return 300;
                case PDFExportQualityType.DPI600:
                    return 600;
                case PDFExportQualityType.DPI1200:
                    return 1200;
                case PDFExportQualityType.DPI2400:
                    return 2400;
                case PDFExportQualityType.DPI3600:
                    return 3600;
                case PDFExportQualityType.DPI4000:
                    return 4000;
            }

            // default
            return 96;
        }

        private void OnFileExporting(object sender, FileExportingEventArgs e)
        {
            try
            {
                Document doc = e?.Document;
                if (!ValidateDocument(doc))
                    return;

                DocumentData docData;
                if (!m_docData.TryGetValue(doc, out docData))
                    return;

                if (e.Format == ImportExportFileFormat.PDF || e.Format == ImportExportFileFormat.Image)
                {
                    IEnumerable<PointCloudInstance> pointcloudInstances = new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).Select(el => el as PointCloudInstance).Where((PointCloudInstance pc) => PointStreamEngine.AccessObjects.ContainsKey(pc.Name));
                    if (pointcloudInstances.Count() == 0)
                        return;

                    if (e.Cancellable && !RaiseContinueExportingQuestion())
                    {
                        e.Cancel();
                    }

                    else
                    {
                        float dpi = 1.0f;

                        /// Default export PDF setup has defined DPI given in the setup
                        ExportPDFSettings printSettings = ExportPDFSettings.GetActivePredefinedSettings(doc);
                        var temp = printSettings?.GetOptions();
                        if (temp != null)
                            dpi = PDFExportQualityTypeToDpi(temp.ExportQuality);
                        else
                            // No default PDF export setup was defined
                            dpi = 600;

                        foreach (var renderer in docData.m_viewRendererCollection.m_viewRendererDict.Values)
                        {
                            renderer.m_revitRenderServer.m_renderSettings.DpiScale = dpi / 96.0f;
                            renderer.m_revitRenderServer.SyncReload = true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void OnFileExported(object sender, FileExportedEventArgs e)
        {
            try
            {
                Document doc = e?.Document;
                if (!ValidateDocument(doc))
                    return;

                DocumentData docData;
                if (!m_docData.TryGetValue(doc, out docData))
                    return;

                if (e.Format == ImportExportFileFormat.PDF || e.Format == ImportExportFileFormat.Image)
                {
                    foreach (var renderer in docData.m_viewRendererCollection.m_viewRendererDict.Values)
                    {
                        renderer.m_revitRenderServer.m_renderSettings.DpiScale = 1.0f;
                        renderer.m_revitRenderServer.SyncReload = false;
                    }

                    TrackedEventsRevit.FileExported();
                }
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private float RasterQualityTypeToDpi(RasterQualityType quality)
        {
            switch (quality)
            {
                default:
                    return 600;
            }
        }

        private void OnDocumentPrinting(object sender, DocumentPrintingEventArgs e)
        {
            try
            {
                IEnumerable<PointCloudInstance> pointclouds = new FilteredElementCollector(e.Document).OfClass(typeof(PointCloudInstance)).Select(el => el as PointCloudInstance).Where((PointCloudInstance pc) => PointStreamEngine.AccessObjects.ContainsKey(pc.Name));
                if (pointclouds.Count() == 0)
                    return;

                var docData = m_docData[e.Document];

                // Check if there are actually visible point clouds
                bool visiblePointCloud = false;
                var viewsElementIds = e.GetViewElementIds();
                foreach (var ViewId in viewsElementIds)
                {
                    if (docData.m_viewRendererCollection.m_viewRendererDict.TryGetValue(ViewId, out var viewRenderer))
                    {
                        if (!viewRenderer.m_revitRenderServer.m_renderSettings.Hidden)
                        {
                            visiblePointCloud = true;
                            break;
                        }
                    }
                }

                if (e.Cancellable & visiblePointCloud && (!RaiseContinuePrintingQuestion()))
                {
                    e.Cancel();
                }
                else
                {
                    PrintManager printManager = e.Document.PrintManager;
                    PrintSetup currentSetup = printManager.PrintSetup;

                    // Increase quality
                    RasterQualityType printQuality = currentSetup.CurrentPrintSetting.PrintParameters.RasterQuality;
                    float dpi = RasterQualityTypeToDpi(printQuality);

                    foreach (var renderer in docData.m_viewRendererCollection.m_viewRendererDict.Values)
                    {
                        renderer.m_revitRenderServer.SyncReload = true;
                        renderer.m_revitRenderServer.m_renderSettings.DpiScale = dpi / 96.0f;
                    }
                }
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void OnDocumentPrinted(object sender, DocumentPrintedEventArgs e)
        {
            try
            {
                Document doc = e?.Document;
                if (!ValidateDocument(doc))
                    return;

                var docData = m_docData[e.Document];
                foreach (var renderer in docData.m_viewRendererCollection.m_viewRendererDict.Values)
                {
                    renderer.m_revitRenderServer.m_renderSettings.DpiScale = 1.0f;
                    renderer.m_revitRenderServer.SyncReload = false;
                }
                TrackedEventsRevit.DocumentPrinted();
            }

            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void OnRenderSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            var rs = sender as RenderSettingsViewModel;
        }

        private bool RaiseContinuePrintingQuestion()
        {
            TaskDialog td = new TaskDialog("Printing point clouds")
            {
                MainInstruction = "Would you like to proceed with printing?",
                MainContent = "This may take some time, especially with higher resolutions.",
                ExpandedContent = "The process of printing point clouds in higher resolution may take a few moments. If you are ready, Quabevel point clouds will be printed in high quality with the current Display settings! However, if you'd prefer to cancel, just click \"No\". You might also consider hiding the point clouds before printing\n\nWould you like to continue?",
                CommonButtons = TaskDialogCommonButtons.No | TaskDialogCommonButtons.Yes,
                DefaultButton = TaskDialogResult.Yes,
                TitleAutoPrefix = true,
            };
            var result = td.Show();

            return result == TaskDialogResult.Yes;
        }

        private bool RaiseContinueExportingQuestion()
        {
            TaskDialog td = new TaskDialog("Exporting point clouds")
            {
                MainInstruction = "Would you like to proceed with exporting?",
                MainContent = "This may take some time, especially with higher resolutions.",
                ExpandedContent = "The process of exporting point clouds in higher resolution may take a few moments. If you are ready, Quabevel point clouds will be exported in high quality with the current Display settings! However, if you'd prefer to cancel, just click \"No\". You might also consider hiding the point clouds before exporting\n\nWould you like to continue?",
                CommonButtons = TaskDialogCommonButtons.No | TaskDialogCommonButtons.Yes,
                DefaultButton = TaskDialogResult.Yes,
                TitleAutoPrefix = true,
            };
            var result = td.Show();

            return result == TaskDialogResult.Yes;
        }

        private void RaiseExistingPointCloudsWarning(IEnumerable<PointCloudModel> ignored)
        {
            bool ignoredAny = ignored != null && ignored.Any();

            if (!ignoredAny)
                return;

            TaskDialog td = new TaskDialog("Insert Point Clouds")
            {
                MainInstruction = "Some point clouds were not inserted.",
                MainIcon = TaskDialogIcon.TaskDialogIconInformation,
                CommonButtons = TaskDialogCommonButtons.Ok,
                MainContent = "One or more of the selected point clouds were skipped because they already exist in the current document. Only the new point clouds have been inserted.\n\nIf you wish to replace or reinsert existing point clouds, please remove them first using the 'Manage Links' dialog.",
                ExpandedContent = "The following point clouds were skipped:\n" + string.Join("\n", ignored.Select(pc => pc.Name))
            };
            td.Show();
        }

        private void OnDocumentCreated(object sender, DocumentCreatedEventArgs e)
        {
            try
            {
                Document doc = e?.Document;
                if (!ValidateDocument(doc))
                    return;

                // add document data, when not already added, e.g. during a document open
                if (!m_docData.ContainsKey(e.Document))
                    m_docData[e.Document] = new DocumentData();

                m_panoCamUpdater.RegisterUpdater(e.Document);

                var panoSymbols = new PanoCamSymbolSet(e.Document);
                m_docData[e.Document].m_panoSymbols = panoSymbols;
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            try
            {
                Document doc = e?.Document;
                if (!ValidateDocument(doc))
                    return;

                // add document data, when not already added, e.g. during OnStartup when documents are already opened
                if (!m_docData.TryGetValue(doc, out var docData))
                    docData = m_docData[doc] = new DocumentData();

                var pointclouds = new FilteredElementCollector(doc)
                    .OfClass(typeof(PointCloudInstance))
                    .Cast<PointCloudInstance>()
                    .Where(pci => (doc.GetElement(pci.GetTypeId()) as PointCloudType)?.EngineIdentifier == PointStreamEngine.EngineIdentifier)
                    .ToList();

                List<PointCloudInstance> failedPointClouds = new List<PointCloudInstance>();

                foreach (PointCloudInstance pc in pointclouds)
                {
                    // initialize PointStreamAccess objects for all point cloud instances regardless of new doc or re-opened doc
                    bool result = InitPointCloudAccess(pc, doc);
                    if (!result)
                    {
                        failedPointClouds.Add(pc);
                        continue;
                    }

                    if (doc.ActiveView == null)
                    {
                        continue;
                    }

                    CreatePointCloudView(pc, doc, doc.ActiveView.Id);
                }

                docData.Deserialize(doc);
                m_panoCamUpdater.RegisterUpdater(doc);

                var panoSymbols = new PanoCamSymbolSet(doc);
                panoSymbols.EnsureSymbolFamilyVersion();
                
                docData.m_panoSymbols = panoSymbols;

                HandleFailedPointClouds(failedPointClouds, doc);

            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void HandleFailedPointClouds(List<PointCloudInstance> failedPointClouds, Document doc)
        {
            if (!failedPointClouds.Any())
                return;

            string pointcloudNames = "";
            string sourceName = null, projektName = null, pointCloudName = null;

            foreach (var failedPoincloud in failedPointClouds)
            {
                var instance = doc.GetElement(failedPoincloud.Id) as PointCloudInstance;
                if (instance == null)
                    continue;

                var pcData = GetPointCloudDataFromInstance(instance, doc);
                if (pcData == null)
                {
                    continue;
                }

                ProjectSourcesManager.DecomposePath(pcData.PointCloudPath, ref sourceName, ref projektName, ref pointCloudName);

                pointcloudNames += $"* {projektName}: {instance.Name}\n";
            }

            TaskDialog td = new TaskDialog("Quabevel project not found")
            {
                MainInstruction = $"Some point clouds could not be opened.",
                MainContent = $"The following point clouds could not be opened:\n{pointcloudNames}\nPlease make sure, that the point clouds exist and their locations are accessible. For remote data sources, please make sure, they are set up in the Quabevel settings. The data reference will be kept in the Revit document. When the source is available again, please re-open the Revit document.",
                CommonButtons = TaskDialogCommonButtons.Close
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Resolve ...");
            TaskDialogResult tResult = td.Show();
            if (tResult == TaskDialogResult.CommandLink1)
            {
                m_managePointCloudsHandler = m_managePointCloudsHandler ?? new ManagePointCloudsEventHandler();
                m_managePointCloudsEvent = m_managePointCloudsEvent ?? ExternalEvent.Create(m_managePointCloudsHandler);
                
                m_managePointCloudsEvent.Raise();
            }
        }

        private bool ValidateDocument(Document document)
        {
            if (document != null && document.IsValidObject)
                return true;

            document = null;
            return false;
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                Document doc = e?.GetDocument();
                if (!ValidateDocument(doc))
                    return;

                var modifiedPointclouds = e.GetModifiedElementIds().Where(elementId => doc.GetElement(elementId) is PointCloudInstance);
                foreach (var elementId in modifiedPointclouds)
                {
                    if (!(doc.GetElement(elementId) is PointCloudInstance modifiedInstance)) continue;
                    Transform tform = modifiedInstance.GetTransform();
                    SetTransformPointCloud(elementId, doc, tform);
                }

                bool activeViewChanged = doc.ActiveView != null && e.GetModifiedElementIds().Contains(doc.ActiveView.Id);
                if (activeViewChanged)
                {
                    if (doc.ActiveView is ViewSheet viewSheet)
                    {
                        foreach (ElementId viewPortId in viewSheet.GetAllViewports())
                        {
                            if (!(doc.GetElement(viewPortId) is Viewport vp))
                                continue;

                            ActivateView(doc, doc.GetElement(vp.ViewId) as View, null, viewPortId);
                        }
                    }
                    m_renderSettingsViewModel.ViewUpdated();
                }

                var addedPointclouds = e.GetAddedElementIds().Select(id => doc.GetElement(id) as PointCloudInstance).Where(el => el != null);
                if (addedPointclouds.Any() && sender is Autodesk.Revit.ApplicationServices.Application)
                {
                    foreach (PointCloudInstance pc in addedPointclouds)
                    {
                        // initialize PointStreamAccess objects for all point cloud instances regardless of new doc or re-opened doc
                        bool result = InitPointCloudAccess(pc, doc);
                        if (result)
                            CreatePointCloudView(pc, doc, doc.ActiveView.Id);
                    }
                }

                if (m_docData.TryGetValue(doc, out var docData))
                {
                    var deletedElements = e.GetDeletedElementIds();
                    foreach (var elementId in deletedElements)
                    {
                        docData.ElementDeleted(elementId);
                    }
                }
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                Document doc = e?.Document;
                if (!ValidateDocument(doc))
                    return;

                if (m_panoCamUpdater != null)
                {
                    m_panoCamUpdater.UnregisterUpdater(e.Document);
                }

                if (!m_docData.ContainsKey(doc))
                    return;

                m_docData[doc].m_viewRendererCollection.Stop();

                CleanupUnusedPointclouds(doc);

                m_docData.Remove(doc);
                CLI.PointCloudRenderer.clearExpiredPointCloudRenderableSharedResources();
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void CleanupUnusedPointclouds(Document closingDoc)
        {
            if (closingDoc == null)
                return;

            var otherDocs = closingDoc.Application?.Documents?.Cast<Document>().ToList() ?? new List<Document>();
            otherDocs.Remove(closingDoc);

            var foundPointClouds = new HashSet<string>();
            foreach (var otherDoc in otherDocs)
            {
                var pointclouds = new FilteredElementCollector(otherDoc).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>()
                    .Where(pci => (otherDoc.GetElement(pci.GetTypeId()) as PointCloudType)?.EngineIdentifier == PointStreamEngine.EngineIdentifier);
                foreach (var pci in pointclouds)
                {
                    foundPointClouds.Add(pci.Name);
                }
            }

            var pcToRemove = new FilteredElementCollector(closingDoc).OfClass(typeof(PointCloudInstance)).Cast<PointCloudInstance>().Where(pci => (closingDoc.GetElement(pci.GetTypeId()) as PointCloudType)?.EngineIdentifier == PointStreamEngine.EngineIdentifier);
            foreach (PointCloudInstance pc in pcToRemove)
            {
                if (!foundPointClouds.Contains(pc.Name))
                {
                    if (PointStreamEngine.AccessObjects.TryGetValue(pc.Name, out var stream))
                    {
                        stream.ReleasePointCloud();
                        PointStreamEngine.AccessObjects.Remove(pc.Name);
                    }
                } 
            }
        }

        private void OnApplicationClosing(object sender, ApplicationClosingEventArgs e)
        {
            try
            {
                // stop all viewport renderers
                foreach (DocumentData d in m_docData.Values)
                {
                    d.m_viewRendererCollection.Stop();
                }

                m_docData.Clear();
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureException(exception);
            }
            LoggingSentry.FlushBackground();
        }

        public static ViewType[] SupportedViewTypes =
        {
            ViewType.ThreeD,
            ViewType.FloorPlan,
            ViewType.Section,
            ViewType.Elevation
        };

        private void ActivateView(Document doc, View currentActiveView, View prevActiveView, ElementId vportId)
        {
            try
            {
                if (doc == null || currentActiveView == null)
                    return;

                if (!SupportedViewTypes.Contains(currentActiveView.ViewType))
                    return;

                if (!m_docData.TryGetValue(doc, out var docData))
                {
                    docData = m_docData[doc] = new DocumentData();
                }

                ElementId viewId = currentActiveView.Id;
                ViewRendererCollection viewRendererCollection = docData.m_viewRendererCollection; ;
                PanoData panoramicViewData = docData.m_panoramicViews.GetValueOrDefault(viewId);

                if (!docData.m_renderSettings.TryGetValue(viewId, out var renderSettings))
                {
                    renderSettings = docData.m_renderSettings[viewId] = new RenderSettings(currentActiveView);
                    renderSettings.Deserialize();
                }

                viewRendererCollection.AddNewRendererForView(vportId != null ? vportId : viewId, doc, panoramicViewData, renderSettings);

                if (panoramicViewData == null)
                {
                    var pointclouds = new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance)).Select(el => el as PointCloudInstance);
                    foreach (PointCloudInstance pc in pointclouds)
                    {
                        CreatePointCloudView(pc, doc, viewId, vportId);
                    }
                }

                // since there is no callback when render settings change, any updates must be synced
                // when activating a new view
                if (prevActiveView != null && docData.m_renderSettings.TryGetValue(prevActiveView.Id, out var otherViewRS))
                {
                    // prev - current
                    renderSettings.CopyPointCloudColorsFrom(otherViewRS);
                    renderSettings.CopyClippingRegionFrom(otherViewRS);
                }

                m_renderSettingsViewModel.RenderSettings = renderSettings;
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                if (e.Status != RevitAPIEventStatus.Succeeded)
                    return;

                if (!(sender is UIApplication uiApp))
                    return;

                Document doc = e?.Document;
                if (!ValidateDocument(doc))
                    return;

                //new hwnd methode
                View currentActiveView = e?.CurrentActiveView;
                if (currentActiveView == null || !currentActiveView.IsValidObject)
                    return;

                m_viewEvents.RegisterEvents(doc, currentActiveView.Id);

                if (currentActiveView is ViewSheet viewSheet)
                {
                    foreach (ElementId viewPortId in viewSheet.GetAllViewports())
                    {
                        if (!(doc.GetElement(viewPortId) is Viewport viewport))
                            continue;
                        ActivateView(doc, doc.GetElement(viewport.ViewId) as View, null, viewPortId);
                    }
                    m_renderSettingsViewModel.RenderSettings = new RenderSettings(null);
                }
                else if (SupportedViewTypes.Contains(currentActiveView.ViewType))
                {
                    ActivateView(doc, currentActiveView, e.PreviousActiveView, null);
                }
                else
                {
                    m_renderSettingsViewModel.RenderSettings = new RenderSettings(null);
                }

            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        public (bool, string) InsertPointClouds(UIApplication app, List<InsertResultType> toInsert)
        {
            var doc = app.ActiveUIDocument.Document;

            // list all pointclouds in the current revit document
            var projectIdentifiers = new HashSet<string>(new FilteredElementCollector(doc)
                .OfClass(typeof(PointCloudInstance))
                .Select(el => el as PointCloudInstance).Select(pc => pc.Name));

            // find already existing pointclouds
            var ignored = new List<PointCloudModel>();

            using (var tx = new Transaction(doc, "Add point cloud"))
            {
                tx.Start();

                foreach (InsertResultType result in toInsert)
                {
                    var data = result.PointCloud;
                    var source = result.Source;
                    var mode = result.Mode;

                    var filePath = ProjectSourcesManager.ConstructPath(data, source);
                    var identifier = DocumentUtils.CreateValidTypeIdentifier(data);

                    if (projectIdentifiers.Contains(identifier))
                    {
                        ignored.Add(data);
                    }

                    else
                    {
                        var pointCloudType = PointCloudType.Create(doc, PointStreamEngine.EngineIdentifier, identifier);
                        if (pointCloudType == null)
                        {
                            tx.RollBack();
                            return (false, $"PointCloudType for \"{identifier}\" could not be created");
                        }

                        if (!pointCloudType.Name.Equals(identifier))
                        {
                            tx.RollBack();
                            return (false, $"PointCloudType \"{pointCloudType.Name}\" does not match type identifier \"{identifier}\"");
                        }

                        // If the point cloud is not located exactly at "identity":
                        // Trafo local to global is meaningful only when the point cloud is located at an existing Cesium ion site. In that case
                        // the point cloud origin is inserted. Otherwise it is kept transparent, and the user has to take care of placing it
                        // correctly.
                        Transform trafo = Transform.Identity;
                        if (result.UseSpatialReference)
                            trafo = data.TrafoLocalToGlobal.ToTransform().ToFeet(); 
                        else 
                            trafo = data.TrafoLocalToProject.ToTransform().ToFeet();

                        var storage = new PointCloudPathStorage();

                        var pcData = new PointCloudData
                        {
                            PointCloudPath = filePath,
                            LocalToReferenceTransform = trafo
                        };
                        storage.StorePointCloudData(pointCloudType, pcData);

                        var stream = PointStreamEngine.AccessObjects[identifier];
                        stream.InitPointCloud(data, source);
                        stream.UpdateExtents();

                        var offset = stream.GetOffset();
                        var insertOffset = trafo.OfPoint(offset);

                        var placementTrafo = Transform.Identity;
                        switch (mode)
                        {
                            case InsertMode.Project:
                                break;

                            case InsertMode.Model:
                                var extents = GetModelExtents(doc);
                                var center = XYZ.Zero;
                                if (extents != null)
                                    center = 0.5 * (extents.Min + extents.Max);
                                placementTrafo.Origin = center - insertOffset;
                                break;

                            case InsertMode.SharedCoordinates:
                                {
                                    BasePoint surveyPoint = BasePoint.GetSurveyPoint(doc);
                                    BasePoint basePoint = BasePoint.GetProjectBasePoint(doc);
                                    Parameter paramAngle = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM);

                                    if (surveyPoint != null)
                                    {
                                        Transform tr = Transform.CreateTranslation(-surveyPoint.SharedPosition);
                                        placementTrafo = tr;
                                    }

                                    if (paramAngle != null)
                                    {
                                        Transform tr = Transform.CreateRotationAtPoint(XYZ.BasisZ, paramAngle.AsDouble(), XYZ.Zero);
                                        placementTrafo = tr.Multiply(placementTrafo);
                                    }

                                    if (surveyPoint != null)
                                    {
                                        Transform tr = Transform.CreateTranslation(surveyPoint.Position);
                                        placementTrafo = tr.Multiply(placementTrafo);
                                    }

                                    break;
                                }

                            case InsertMode.LastPlaced:
                                var otherInstances = new FilteredElementCollector(doc).OfClass(typeof(PointCloudInstance))
                                    .Select(el => el as PointCloudInstance);
                                if (otherInstances.Any())
                                {
                                    var otherInstance = otherInstances.Last();
                                    var otherReferenceTransform = PointCloudUtils.GetReferenceTransform(otherInstance);
                                    placementTrafo = otherInstance.GetTransform() * otherReferenceTransform.Inverse;
                                }
                                else
                                {
                                    tx.RollBack();
                                    return (false, $"Inserting point cloud origin to last placed not possible. Try using another insert mode!");
                                }
                                break;
                        }

                        // Note: "absoluteTransform" is not the same as an absolute point cloud translation, since the user might have modified
                        // the point cloud trafo in the meantime.
                        var absoluteTransform = placementTrafo * trafo;

                        var newInstance = PointCloudInstance.Create(doc, pointCloudType.Id, absoluteTransform);

                        if (newInstance == null)
                        {
                            tx.RollBack();
                            return (false, $"Could not create point cloud instance for {identifier}");
                        }

                        newInstance.Pinned = true;

                        InsertPanos(filePath, doc, newInstance.Id);
                    }
                }
                tx.Commit();

                if (ignored.Any())
                {
                    RaiseExistingPointCloudsWarning(ignored);
                }

                return (true, string.Empty);
            }
        }

        private void InsertPanos(string identifier, Document document, ElementId pointCloudInstanceId)
        {
            try
            {
                var pointcloudInstance = document.GetElement(pointCloudInstanceId) as PointCloudInstance;
                var transform = pointcloudInstance.GetTransform();

                var (pointCloud, source, _) = UIComponents.ModelDataInteractive.Get(identifier);

                if (pointCloud == null)
                    throw new ArgumentNullException("pc", "point cloud must not be null");

                if (!(source is IPanoramaProvider panoProvider))
                    return;

                panoProvider.FetchPanoramas(pointCloud, CancellationToken.None, true).GetAwaiter().GetResult();

                if (!pointCloud.PanoramaImages.Any())
                    return;

                var panoSymbols = m_docData[document].m_panoSymbols;
                panoSymbols.CreateSymbols(pointCloudInstanceId, pointCloud.PanoramaImages, transform);
            }
            catch (Exception exception)
            {
                LoggingSentry.CaptureExceptionAndMessage(exception);
            }
        }

        private static BoundingBoxXYZ GetModelExtents(Document doc)
        {
            IList<BuiltInCategory> excludedCategories = new List<BuiltInCategory>()
            {
                BuiltInCategory.OST_SectionBox,
                BuiltInCategory.OST_Site,
                BuiltInCategory.OST_TopographyContours,
                BuiltInCategory.OST_Viewers,
                BuiltInCategory.INVALID
            };

            var collector = new FilteredElementCollector(doc, doc.ActiveView.Id)
                .WhereElementIsNotElementType()
                .WhereElementIsViewIndependent();

            BoundingBoxXYZ result = null;

            foreach (var element in collector)
            {
                if (element.Category == null)
                    continue;

                var bic = element.Category.BuiltInCategory;
                if (excludedCategories.Contains(bic))
                    continue;

                var elemBB = element.get_BoundingBox(doc.ActiveView);
                if (elemBB == null)
                    continue;

                if (result == null)
                    result = new BoundingBoxXYZ()
                    {
                        Min = elemBB.Min,
                        Max = elemBB.Max
                    };
                else
                    result.ExpandToContain(elemBB);
            }

            return result;
        }

        internal void SetTransformPointCloud(ElementId pointcloudId, Document doc, Transform transform)
        {
            var docData = m_docData[doc];
            docData.m_viewRendererCollection.SetTransformPointCloud(pointcloudId, transform);
        }

        internal bool InitPointCloudAccess(PointCloudInstance pointCloudInstance, Document doc)
        {
            m_licensedProduct.ShowLicenseDialogOnce();

            var modelPair = GetPointCloudModel(pointCloudInstance.Id, doc, false);
            if (modelPair == null)
                return false;

            if (!PointStreamEngine.AccessObjects.TryGetValue(pointCloudInstance.Name, out var stream))
                return false;

            var (pointCloud, source) = modelPair.Value;
            stream.InitPointCloud(pointCloud, source);
            stream.UpdateExtents();

            return true;
        }

        internal void CreatePointCloudView(PointCloudInstance pointCloudInstance, Document doc, ElementId viewId, ElementId vportId = null)
        {
            var modelPair = GetPointCloudModel(pointCloudInstance.Id, doc, true);
            if (modelPair == null)
                return;

            if (!PointStreamEngine.AccessObjects.TryGetValue(pointCloudInstance.Name, out var stream))
                return;

            if(m_licensedProduct.LicenseValid != CLI.LicenseCheckResult.valid)
                    return;

            if (!m_docData[doc].m_renderSettings.TryGetValue(viewId, out var renderSettings))
                return;

            ViewRenderer renderer = null;
            if (vportId != null)
                m_docData[doc].m_viewRendererCollection.m_viewRendererDict.TryGetValue(vportId, out renderer);
            else
                m_docData[doc].m_viewRendererCollection.m_viewRendererDict.TryGetValue(viewId, out renderer);

            if (renderer == null)
                return;

            var inst_trafo = pointCloudInstance.GetTotalTransform();

            var (pointCloud, source) = modelPair.Value;
            CLI.PointCloud p = stream.CreatePointCloud(pointCloud, source);
            if (p == null)
                return;

            renderer.AddPointCloud(p, inst_trafo, pointCloudInstance.Id);

            if (renderSettings.GetPointCloudProperties(p.name()) is PointCloudProperties props)
            {
                p.Visible = renderSettings.IsPointCloudEffectivelyVisible(p.name(), props);

                p.UniformColor = props.UniformColor;
                props.ElementId = pointCloudInstance.Id;
                props.Loaded = true;
            }
            else
            {
                renderSettings.SetPointCloudProperties(p.name(), new PointCloudProperties()
                {
                    Visible = true,
                    PrettyName = p.name(),
                    UniformColor = p.UniformColor,
                    ElementId = pointCloudInstance.Id,
                    Loaded = true
                });
            }
        }

        private PointCloudData GetPointCloudDataFromInstance(Element pointCloudInstance, Document doc)
        {
            if (pointCloudInstance == null)
                return null;

            var storage = new PointCloudPathStorage();
            var pointCloudType = doc.GetElement(pointCloudInstance.GetTypeId()) as PointCloudType;
            return storage.RetrievePointCloudData(pointCloudType);
        }

        public (PointCloudModel model, ProjectSource src)? GetPointCloudModel(ElementId pointCloudInstanceId, Document doc, bool quiet)
        {
            if (pointCloudInstanceId == null)
                return null;

            if (!(doc.GetElement(pointCloudInstanceId) is PointCloudInstance pointCloudInstance))
                return null;

            if (!m_docData.TryGetValue(doc, out var docData))
                docData = m_docData[doc] = new DocumentData();


            var pcData = GetPointCloudDataFromInstance(pointCloudInstance, doc);
            if (pcData == null)
                return null;

            PointCloudModel model = null;
            ProjectSource source = null;
            string identifier = null;

            var pointCloudType = (doc.GetElement(pointCloudInstance.GetTypeId()) as PointCloudType);
            if (pointCloudType == null)
                return null;

            if (docData.m_resolvedPointCloudPaths.TryGetValue(pointCloudType.UniqueId, out var path))
            {
                if (quiet)
                    (model, source, identifier) = UIComponents.ModelDataInteractive.Get(path);
                else
                    (model, source, identifier) = UIComponents.ModelDataInteractive.GetInteractive(pointCloudInstance.Name, path);
            }
            else
            {
                var paths = new List<string>();
                if (!string.IsNullOrWhiteSpace(pcData.PointCloudPath))
                    paths.Add(pcData.PointCloudPath);
                if (pcData.AdditionalPointCloudPaths != null)
                    paths.AddRange(pcData.AdditionalPointCloudPaths.Where(p => !string.IsNullOrWhiteSpace(p)));

                if (quiet)
                    (model, source, identifier) = UIComponents.ModelDataInteractive.Get(paths);
                else
                    (model, source, identifier) = UIComponents.ModelDataInteractive.GetInteractive(pointCloudInstance.Name, paths);
            }

            if (model == null)
                return null;

            if (!string.IsNullOrWhiteSpace(identifier))
                docData.m_resolvedPointCloudPaths[pointCloudType.UniqueId] = identifier;

            return (model, source);
        }

        public nint HwndFromViewId(ElementId viewID) => m_viewEvents.HwndFromViewId(viewID);
    }
}
