using System;

namespace RevitAddin.Core;

/// <summary>
/// Reads the phase status Revit reports for an element and decides
/// whether the element reaches the IFC file.
/// </summary>
public static class IfcExportPhase
{
    /// <summary>
    /// The one point where Revit's answer enters the shared vocabulary: one
    /// of the phase statuses, by exact name. Anything else is Revit
    /// answering something Lanlafen has no word for.
    /// </summary>
    public static ElementPhaseStatus StatusNamed(string revitStatusName)
    {
        // TryParse also accepts numeric text and padded names. The round trip through ToString
        // keeps only exact member names, so " New" or a digit string parses but fails the
        // comparison.
        if (!Enum.TryParse(revitStatusName, out ElementPhaseStatus status)
            || status.ToString() != revitStatusName)
        {
            throw new InvalidOperationException(
                $"Revit reported an unknown phase status '{revitStatusName}'.");
        }
        return status;
    }

    /// <summary>
    /// Whether the status reaches the IFC file: only None, Existing and
    /// New do.
    /// </summary>
    public static bool Exports(ElementPhaseStatus status)
        => status is ElementPhaseStatus.None
            or ElementPhaseStatus.Existing
            or ElementPhaseStatus.New;
}
