using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;

namespace GarriVik
{
    /// <summary>
    /// Replaces the active view's renderer with a mesh renderer loaded from a chosen OBJ file.
    /// </summary>
    public class StartMesh
    {
        public static void Start(UIDocument uidoc)
        {
            var doc = uidoc?.Document;
            if (doc == null)
                return;
            // display a file picking dialog
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose Obj Mesh File",
                Filter = "Obj mesh files (*.obj)|*.obj"
            };

            // ShowDialog returns bool?, and only an explicit false stops here.
            if (fileDialog.ShowDialog() == false)
                return;

            // get the document data
            MeshRenderer meshRenderer = new MeshRenderer(fileDialog.FileName, Globals.ScaleMetersToFeet);
            // These indexers throw if the document or the active view has no renderer entry.
            // Nothing here catches that.
            DocumentData docData = PointStreamApp.Instance.m_docData[uidoc.Document];
            ViewRenderer viewRenderer = docData.m_viewRendererCollection.m_viewRendererDict[uidoc.ActiveView.Id];

            // Both references are switched so the view renderer and the render server draw the
            // same mesh.
            viewRenderer.m_renderer = meshRenderer;
            viewRenderer.m_revitRenderServer.m_renderer = meshRenderer;

            // notice the first refresh might get lost if it isn't done from an external event
            // so we'll wire this up to an external event
            var redrawEventHandler = new RedrawEventHandler();
            var redrawEvent = ExternalEvent.Create(redrawEventHandler);

            // finish the switchover when the resolve the manager task to render
            meshRenderer.OnRedrawEvent += () =>
            {
                redrawEvent.Raise();
            };

            // The refresh happens before loading starts. Later redraws arrive through the external
            // event when the mesh renderer signals them.
            uidoc.RefreshActiveView();

            // start the render
            meshRenderer.startAsyncLoading();
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class InsertMeshCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            StartMesh.Start(commandData.Application?.ActiveUIDocument);

            return Result.Succeeded;
        }
    }
}
