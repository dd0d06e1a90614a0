/*
 * Switches distance-colorization analysis on the active view's point cloud renderer on and off. On
 * the first run, while the shared view model has no triangle mesh, the selection is tessellated
 * and the mesh is stored. Default color maps are created if the project has none, and the
 * project's first map becomes the current one. Later runs reuse the stored mesh and only flip
 * HasRenderModeOverride, either resetting the renderer's mesh or handing it the stored one.
 * CreateDefaultColorMaps supplies the metric or imperial defaults used for that seeding.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Logging;
using UIComponents;
using System.Collections.Generic;
using System.Linq;
using UIComponents.Core;
using CLI;

namespace GarriVik;

[Transaction(TransactionMode.ReadOnly)]
class ToggleAnalysisCmd: IExternalCommand
{
    /// <summary>
    /// Creates a list of default color maps tailored to the project's unit system (metric or imperial).
    /// </summary>
    /// <param name="units">The project's unit system.</param>
    /// <returns>List of default color map models.</returns>
    public static List<ColorMapModel> CreateDefaultColorMaps(ColorMapUnits units)
    {
        // Returns six maps in a fixed order for either unit system: three built here, then level
        // of accuracy, clash detection and completeness from the factory. The first, Flatness
        // Check, is the one Execute selects right after seeding.
        var colorMaps = new List<ColorMapModel>();
        
        // Any unit system for which IsMetric is false gets the inch-based set.
        if (units.IsMetric())
        {
            // Metric defaults (values in millimeters)
            colorMaps.Add(new ColorMapModel
            {
                Name = "Flatness Check (0-150 mm)",
                ColorMap = CLI.ColorMap.sinebow,
                MinValue = 0,
                MaxValue = 150,
                Units = ColorMapUnits.Millimeters,
                Category = ColorMapCategory.Clearance,
                IsSymmetric = true
            });
            
            colorMaps.Add(new ColorMapModel
            {
                Name = "Deviation Check (-100-100 mm)",
                ColorMap = CLI.ColorMap.turbo,
                MinValue = -100,
                MaxValue = 100,
                Units = ColorMapUnits.Millimeters,
                Category = ColorMapCategory.Clearance,
                IsSymmetric = false
            });
            
            // The thresholds nest in increasing order: -150 < -50 < -20 < 20 < 50 < 150
            // millimeters.
            colorMaps.Add(new ColorMapModel
            {
                Name = "Tolerance Check (-150-150 mm)",
                ColorMap = CLI.ColorMap.intensity,
                MinValue = -150,
                PassMinValue = -50,
                WarnMinValue = -20,
                WarnMaxValue = 20,
                PassMaxValue = 50,
                MaxValue = 150,
                Units = ColorMapUnits.Millimeters,
                Category = ColorMapCategory.Model,
                IsSymmetric = false,
                IntensityBlendFactor = 0.5f
            });

            colorMaps.Add(ColorMapModelFactory.CreateLevelOfAccuracy(ColorMapUnits.Millimeters, ColorMapCategory.Model));
            // Clash detection and completeness take 150 here and 5 in the inch branch, each
            // together with the matching unit.
            colorMaps.Add(ColorMapModelFactory.CreateClashDetection(150, ColorMapUnits.Millimeters));
            colorMaps.Add(ColorMapModelFactory.CreateCompletenessAnalysis(150, ColorMapUnits.Millimeters));
        }
        else
        {
            // Imperial defaults (values in inches - keep units in inches, not converting to feet for range)
            colorMaps.Add(new ColorMapModel
            {
                Name = "Flatness Check (0-6 in)",
                ColorMap = CLI.ColorMap.sinebow,
                MinValue = 0,
                MaxValue = 6,
                Units = ColorMapUnits.Inches,
                Category = ColorMapCategory.Clearance,
                IsSymmetric = true
            });
            
            colorMaps.Add(new ColorMapModel
            {
                Name = "Deviation Check (-4-4 in)",
                ColorMap = CLI.ColorMap.turbo,
                MinValue = -4,
                MaxValue = 4,
                Units = ColorMapUnits.Inches,
                Category = ColorMapCategory.Clearance,
                IsSymmetric = false
            });
            
            // Thresholds nest as -6 < -2 < -1 < 1 < 2 < 6 inches.
            colorMaps.Add(new ColorMapModel
            {
                Name = "Tolerance Check (-6-6 in)",
                ColorMap = CLI.ColorMap.intensity,
                MinValue = -6,
                PassMinValue = -2,
                WarnMinValue = -1,
                WarnMaxValue = 1,
                PassMaxValue = 2,
                MaxValue = 6,
                Units = ColorMapUnits.Inches,
                Category = ColorMapCategory.Model,
                IsSymmetric = false
            });

            colorMaps.Add(ColorMapModelFactory.CreateLevelOfAccuracy(ColorMapUnits.Inches, ColorMapCategory.Model));
            colorMaps.Add(ColorMapModelFactory.CreateClashDetection(5, ColorMapUnits.Inches));
            colorMaps.Add(ColorMapModelFactory.CreateCompletenessAnalysis(5, ColorMapUnits.Inches));
        }
        
        return colorMaps;
    }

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
            // The selection is only needed when no mesh exists yet, so a missing selection is not
            // an error on later toggles.
            bool hasSelection = selection != null && selection.IsValidObject && selection.GetElementIds().Count > 0;

            // The cast yields null when the active view's renderer is not a PointCloudRenderer,
            // which is reported the same way as a missing renderer.
            var pointCloudRenderer = PointStreamApp.Instance.m_docData[doc]?.m_viewRendererCollection.m_viewRendererDict[doc.ActiveView.Id]?.m_renderer as PointCloudRenderer;
            if (pointCloudRenderer == null)
            {
                AnalysisCmdHelpers.RaiseNoPointCloudRendererError();
                return Result.Failed;
            }

            // The mesh is built only once; later runs ignore the current selection until
            // UpdateAnalysisCmd replaces the stored mesh.
            if (PointStreamApp.Instance.m_renderSettingsViewModel.TriangleMesh == null)
            {
                if (!hasSelection)
                {
                    AnalysisCmdHelpers.RaiseNoSelectionError();
                    return Result.Failed;
                }

                Tessellator tessellator = new Tessellator();
                TessellateResult result = tessellator.TessellateSelection(doc, selection);
                if (result.UserCancelled)
                {
                    return Result.Succeeded;
                }
                if (result.Failed)
                {
                    AnalysisCmdHelpers.RaiseTessellationFailedError(uiDoc, result);
                    return Result.Failed;
                }
                if (result.FailedElements.Count > 0)
                {
                    AnalysisCmdHelpers.RaiseTessellationWarning(uiDoc, selection, result);
                }

                PointStreamApp.Instance.m_renderSettingsViewModel.TriangleMesh = result.Mesh;
                // Defaults are written only into an empty list, so user-edited maps survive; this
                // also guarantees First() below has an element.
                if (PointStreamApp.Instance.m_docData[doc].ProjectDataStore.ColorMaps.Count == 0)
                {
                    PointStreamApp.Instance.m_docData[doc].ProjectDataStore.ColorMaps = CreateDefaultColorMaps(AnalysisCmdHelpers.GetUnitSystem(doc));
                }
                PointStreamApp.Instance.m_renderSettingsViewModel.CurrentColorMap = PointStreamApp.Instance.m_docData[doc].ProjectDataStore.ColorMaps.First().ConvertUnits(ColorMapUnits.Revit);
                
                TrackedEventsRevit.QualityAnalysisOn(doc, result.SuccessfulElements.Count, result.IgnoredElements.Count, result.FailedElements.Count);
            }
            
            // HasRenderModeOverride is the toggle state. When it is true, analysis is switched off
            // and the renderer's mesh is reset; otherwise it is switched on with the stored mesh.
            if (PointStreamApp.Instance.m_renderSettingsViewModel.HasRenderModeOverride)
            {
                PointStreamApp.Instance.m_renderSettingsViewModel.HasRenderModeOverride = false;
                pointCloudRenderer.resetMesh();
            }
            else
            {                
                PointStreamApp.Instance.m_renderSettingsViewModel.HasRenderModeOverride = true;
                pointCloudRenderer.setMeshForDistanceColorization(PointStreamApp.Instance.m_renderSettingsViewModel.TriangleMesh);
            }
            // Both branches set RenderModeOverride to Distance and unhide the cloud, so switching
            // analysis off also leaves the point cloud visible.
            PointStreamApp.Instance.m_renderSettingsViewModel.RenderModeOverride = RenderMode.Distance;           
            PointStreamApp.Instance.m_renderSettingsViewModel.Hidden = false;

            return Result.Succeeded;
        }
        catch (Exception ex) 
        {
            LoggingSentry.CaptureExceptionAndMessage(ex);
            return Result.Failed;
        }
    }
}
