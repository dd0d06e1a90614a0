/*
 * Re-tessellates the current selection and replaces the distance-colorization mesh on the active
 * view's point cloud renderer, whether or not a mesh already existed. The new mesh is also stored
 * in the shared view model, so later ToggleAnalysisCmd runs reuse it. The selection and the
 * renderer are both checked before any tessellation.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;
using CLI;

namespace GarriVik;

[Transaction(TransactionMode.ReadOnly)]
class UpdateAnalysisCmd: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (doc == null)
            {
                message = "No active document found.";
                return Result.Failed;
            }
            var selection = uiDoc?.Selection;
            // Unlike ToggleAnalysisCmd, a selection is always required, because the point of this
            // command is to rebuild the mesh from it.
            if (selection == null || !selection.IsValidObject || selection.GetElementIds().Count == 0)
            {
                AnalysisCmdHelpers.RaiseNoSelectionError();
                return Result.Failed;
            }

            // The renderer is resolved before tessellating, so a view without a point cloud
            // renderer fails without doing that work.
            var pointCloudRenderer = PointStreamApp.Instance.m_docData[doc]?.m_viewRendererCollection.m_viewRendererDict[doc.ActiveView.Id]?.m_renderer as PointCloudRenderer;
            if (pointCloudRenderer == null)
            {
                AnalysisCmdHelpers.RaiseNoPointCloudRendererError();
                return Result.Failed;
            }

            var tessellator = new Tessellator();
            var result = tessellator.TessellateSelection(doc, selection);
            if (result.UserCancelled)
            {
                return Result.Succeeded;
            }
            if (result.Failed)
            {
                AnalysisCmdHelpers.RaiseTessellationFailedError(uiDoc, result);
                return Result.Failed;
            }
            // Partial failures only warn; the mesh from the elements that did succeed is still
            // applied.
            if (result.FailedElements.Count > 0)
            {
                AnalysisCmdHelpers.RaiseTessellationWarning(uiDoc, selection, result);
            }

            // Storing the mesh keeps ToggleAnalysisCmd, which only tessellates while this is null,
            // in step with what the renderer shows.
            PointStreamApp.Instance.m_renderSettingsViewModel.TriangleMesh = result.Mesh;
            // The mesh is applied directly without touching HasRenderModeOverride or
            // RenderModeOverride, so whether distance colorization is displayed depends on that
            // existing state.
            pointCloudRenderer.setMeshForDistanceColorization(result.Mesh);
            PointStreamApp.Instance.m_renderSettingsViewModel.Hidden = false;
            TrackedEventsRevit.QualityAnalysisUpdate(doc, result.SuccessfulElements.Count, result.IgnoredElements.Count, result.FailedElements.Count);
            return Result.Succeeded;
        }
        catch (Exception ex) 
        {
            LoggingSentry.CaptureExceptionAndMessage(ex);
            return Result.Failed;
        }
    }
}
