/*
 * Sends usage analytics. Each static method builds a PostHog Properties bag from its arguments and
 * hands it, together with a fixed event name, to the shared Logging.EventTracker instance. Each
 * method catches every exception and returns quietly, so an analytics failure never reaches the
 * calling command. Enum arguments are sent as member names through Enum.GetName, and events
 * without details pass null instead of an empty property bag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PostHog.Library;
using PostHog.Model;
using System.Net.Http;
using System.Net.Http.Headers;
using Autodesk.Revit.DB;
using CLI;
using Logging;
using PostHog;
using UIComponents;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Media;

namespace GarriVik
{
    class TrackedEventsRevit
    {
        /// <summary>
        /// Records the host version string under the Version key.
        /// </summary>
        public static void Launched(string revitVersion)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("Version", revitVersion);

                Logging.EventTracker.Inst.Capture("RevitLaunched", properties);
            }
            catch (Exception ex)
            {
                // The exception is neither logged nor rethrown; the caller carries on as if the
                // event had been sent.
                return;
            }
        }

        /// <summary>
        /// The source and result code strings are sent as given, with no check for null or empty
        /// values.
        /// </summary>
        public static void PanoOpened(string source, string resultCode)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("SourceType", source).SetEventProperty("ResultCode", resultCode);

                Logging.EventTracker.Inst.Capture("RevitPanoOpened", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// Carries the same two properties as PanoOpened but under its own event name, so the two
        /// can be counted separately.
        /// </summary>
        public static void PanoViewTemplateCreated(string source, string resultCode)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("SourceType", source).SetEventProperty("ResultCode", resultCode);

                Logging.EventTracker.Inst.Capture("RevitPanoViewTemplateCreated", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// The new hidden state is sent as a bool, so showing and hiding are recorded as the same
        /// event with different values.
        /// </summary>
        public static void PanosHidden(bool hidden)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("Hidden", hidden);

                Logging.EventTracker.Inst.Capture("RevitPanosHidden", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// A bare event with no properties; only the fact that it happened is recorded.
        /// </summary>
        public static void VisibilityToggled()
        {
            try
            {
                Logging.EventTracker.Inst.Capture("RevitVisibilityToggled", null);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// Carries only the result code, so successful and failed attempts share one event name.
        /// </summary>
        public static void SurveyPointSet(string resultCode)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("ResultCode", resultCode);

                Logging.EventTracker.Inst.Capture("RevitSurveyPointSet", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public static void RenderModeSet(RenderMode mode)
        {
            try
            {
                // Enum.GetName returns the member's name, or null when the cast value has no named
                // member, so an unnamed mode is sent with a null Mode.
                Properties properties = new Properties().SetEventProperty("Mode", Enum.GetName(typeof(RenderMode), mode));

                Logging.EventTracker.Inst.Capture("RevitRenderModeSet", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }
        public static void FileExported()
        {
            try
            {
                // Captured under the name RevitPDFExported, so analytics queries for this action
                // must use that name.
                Logging.EventTracker.Inst.Capture("RevitPDFExported", null);
            }
            catch (Exception ex)
            {
                return;
            }
        }
        public static void DocumentPrinted()
        {
            try
            {
                // A bare event with no properties, like FileExported.
                Logging.EventTracker.Inst.Capture("RevitDocPrinted", null);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// Sends the new slider value as a double under Value, the same key used by the other
        /// value-change events.
        /// </summary>
        public static void ContrastXRayChanged(double value)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("Value", value);

                Logging.EventTracker.Inst.Capture("RevitContrastXRayChanged", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// The bool under Value records whether cloud colors are now used in the tomographic modes.
        /// </summary>
        public static void UseCloudColorsInTomographicRenderModesChanged(bool value)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("Value", value);

                Logging.EventTracker.Inst.Capture("RevitUseCloudColorsInTomographicRenderModesChanged", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public static void TomographicColorChanged(System.Windows.Media.Color value)
        {
            try
            {
                // The Color struct itself goes into the bag rather than a formatted string.
                Properties properties = new Properties().SetEventProperty("Value", value);

                Logging.EventTracker.Inst.Capture("RevitTomographicColorChanged", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// Like BrightnessChanged and ContrastXRayChanged, this differs only in its event name, so
        /// each slider is counted on its own.
        /// </summary>
        public static void ContrastChanged(double value)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("Value", value);

                Logging.EventTracker.Inst.Capture("RevitContrastChanged", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public static void BrightnessChanged(double value)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("Value", value);

                Logging.EventTracker.Inst.Capture("RevitBrightnessChanged", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public static void PointSizeChanged(double value, bool viaDropDown)
        {
            try
            {
                // The size and the ViaDropDown flag go out in one event, so the two input paths
                // can be told apart.
                Properties properties = new Properties().SetEventProperty("Value", value).SetEventProperty("ViaDropDown", viaDropDown);

                Logging.EventTracker.Inst.Capture("RevitPointSizeChanged", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// Sends no properties, so the values that were reset are not recorded.
        /// </summary>
        public static void RenderSettingsReset()
        {
            try
            {
                Logging.EventTracker.Inst.Capture("RevitRenderSettingsReset", null);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public static void DisplayStyleSet(DisplayStyle displayStyle)
        {
            try
            {
                // Like RenderModeSet, the enum is sent by member name.
                Properties properties = new Properties().SetEventProperty("DisplayStyle", Enum.GetName(typeof(DisplayStyle), displayStyle));

                Logging.EventTracker.Inst.Capture("RevitDisplayStyleSet", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public static void MeasuredPoints(int successCount, Dictionary<string, int> failures)
        {
            try
            {
                // The caller's dictionary of per-key failure counts is sent as one nested property
                // next to the success count.
                Properties properties = new Properties().SetEventProperty("SuccessCount", successCount).SetEventProperty("Failures", failures);

                Logging.EventTracker.Inst.Capture("RevitMeasuredPoints", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }
        /// <summary>
        /// Same shape as MeasuredPoints, with a separate event name for planes.
        /// </summary>
        public static void MeasuredPlanes(int successCount, Dictionary<string, int> failures)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("SuccessCount", successCount).SetEventProperty("Failures", failures);

                Logging.EventTracker.Inst.Capture("RevitMeasuredPlanes", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public static void ClippingDefined(PickMode pickMode, bool isInverted)
        {
            try
            {
                // Sends the pick mode by member name and the inversion flag in one event.
                Properties properties = new Properties().SetEventProperty("PickMode", Enum.GetName(typeof(PickMode), pickMode)).SetEventProperty("IsInverted", isInverted);

                Logging.EventTracker.Inst.Capture("RevitClippingDefined", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public static void ClippingInverted()
        {
            try
            {
                // Sends no properties, so the resulting inverted state is not recorded here.
                Logging.EventTracker.Inst.Capture("RevitClippingInverted", null);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        public static void ClippingSaved(int clipCount)
        {
            try
            {
                // Sends only the number of clips saved.
                Properties properties = new Properties().SetEventProperty("ClipCount", clipCount);
                Logging.EventTracker.Inst.Capture("RevitClippingSaved", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        // Quality Analysis Events
        internal static void QualityAnalysisColorMapChanged(ColorMap colorMap)
        {
            try
            {
                // Like the other enum events, the color map is sent by member name, or as null if
                // the value has no name.
                Properties properties = new Properties().SetEventProperty("ColorMap", Enum.GetName(typeof(ColorMap), colorMap));
                Logging.EventTracker.Inst.Capture("RevitQualityAnalysisColorMapChanged", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }
        /// <summary>
        /// Sends the success, ignored and failed counts from a quality analysis refresh; only these
        /// counts go into the event.
        /// </summary>
        internal static void QualityAnalysisUpdate(Document doc, int countSuccess, int countIgnored, int countFailed)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("SuccessCount", countSuccess)
                                                        .SetEventProperty("IgnoredCount", countIgnored)
                                                        .SetEventProperty("FailedCount", countFailed);
                Logging.EventTracker.Inst.Capture("RevitQualityAnalysisUpdate", properties);
            }
            catch (Exception ex)
            {
                return;
            }
        }

        /// <summary>
        /// The same three counts as QualityAnalysisUpdate under a separate event name, so turning
        /// the analysis on is counted apart from later refreshes.
        /// </summary>
        internal static void QualityAnalysisOn(Document doc, int countSuccess, int countIgnored, int countFailed)
        {
            try
            {
                Properties properties = new Properties().SetEventProperty("SuccessCount", countSuccess)
                                                        .SetEventProperty("IgnoredCount", countIgnored)
                                                        .SetEventProperty("FailedCount", countFailed);
                Logging.EventTracker.Inst.Capture("RevitQualityAnalysisOn", properties);

            }
            catch (Exception ex)
            {
                return;
            }
        }
    }
}
