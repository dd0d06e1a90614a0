/*
 * Lets the user pick a point cloud in the active document and moves the project's survey point to
 * that cloud's placement. The pick is restricted by PointCloudInstanceSelectionFilter. The
 * placement is the instance transform combined with the inverse of the cloud's reference
 * transform. That placement's origin and its rotation about global Z are written to the active
 * project location inside a transaction. Each exit path records a SurveyPointSet event with its
 * own status, except the null-instance path and the catch-all, which are logged instead.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CLI;
using UIComponents;
using Logging;
using Autodesk.Revit.UI.Selection;
using Exceptions = Autodesk.Revit.Exceptions;

namespace GarriVik;

[Transaction(TransactionMode.Manual)]
public class SetSurveyPointCmd: IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            Reference reference = null;
            try
            {
                // PickObject throws OperationCanceledException when the user presses Escape, which
                // is handled below.
                reference = uiDoc.Selection.PickObject(ObjectType.Element, new PointCloudInstanceSelectionFilter(), "Pick a point cloud");
            }
            catch (Exceptions.OperationCanceledException)
            {
                // A cancelled pick counts as a normal outcome, so it returns Succeeded rather than
                // Failed.
                TrackedEventsRevit.SurveyPointSet("Cancelled");
                return Result.Succeeded;
            }
            if (reference == null)
            {
                message = "No point cloud selected";
                TrackedEventsRevit.SurveyPointSet("PointCloudRefInvalid");
                return Result.Failed;
            }
            // The cast yields null if the picked element is not a PointCloudInstance.
            var selectedPointCloudInstance = uiDoc.Document.GetElement(reference) as PointCloudInstance;
            if (selectedPointCloudInstance == null)
            {
                LoggingSentry.Write("SetSurveyPointCmd", "State", "selected point cloud instance is null");
                message = "No point cloud selected";
                return Result.Failed;
            }
            var refTrafo = PointCloudUtils.GetReferenceTransform(selectedPointCloudInstance);
            if (refTrafo == null)
            {
                TrackedEventsRevit.SurveyPointSet("NoRefTrafo");
                message = "Could not find reference transformation";
                return Result.Failed;
            }
            // Multiplying by the inverse removes the cloud's reference transformation from the
            // instance placement, leaving the transform whose origin and X axis define the survey
            // point.
            var transform = selectedPointCloudInstance.GetTransform() * refTrafo.Inverse;
            
            var projectLocation = uiDoc.Document.ActiveProjectLocation;
            if (projectLocation == null)
            {
                TrackedEventsRevit.SurveyPointSet("InvalidProjectLocation");
                message = "No project Location available";
                return Result.Failed;
            }
            // The command is declared manual, so this transaction is what lets the
            // project location be changed.
            using (Transaction tx = new Transaction(uiDoc.Document, "Move survey point"))
            {
                tx.Start();
                // survey point rotation is oriented around the global z-axis
                var surveyPointRotation = transform.BasisX.AngleOnPlaneTo(XYZ.BasisX, XYZ.BasisZ);
                // The new position keeps zero east-west, north-south and elevation offsets and
                // only carries the rotation, while the shared point is the transform origin.
                projectLocation.SetProjectPosition(transform.Origin, new ProjectPosition(0, 0, 0, surveyPointRotation));
                tx.Commit();
            }
            TrackedEventsRevit.SurveyPointSet("Success");
            return Result.Succeeded;
        }
        catch (Exception ex) 
        {
            LoggingSentry.CaptureExceptionAndMessage(ex);
            return Result.Failed;
        }
    }
}

/// <summary>
/// Restricts PickObject to whole PointCloudInstance elements, and AllowReference returning false
/// rejects every sub-element reference.
/// </summary>
class PointCloudInstanceSelectionFilter: ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        return elem is PointCloudInstance;
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        return false;
    }
}
