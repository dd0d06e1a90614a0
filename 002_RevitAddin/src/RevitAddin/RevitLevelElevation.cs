using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// A native level's position as the Project Base Point reports it.
internal static class RevitLevelElevation
{
    internal static double ProjectFeet(Level level) => level.ProjectElevation;

    internal static double ProjectMeters(Level level) =>
        RevitLengthUnits.ToMeters(ProjectFeet(level));

    /// Moves the level until its Project Base Point elevation is what the plan asked, and reads
    /// back that this is what it reports; the shift is regenerated so a wall bound to the level
    /// measures its new position before the next write.
    internal static void SetProjectMeters(Level level, double meters)
    {
        var target = RevitLengthUnits.ToFeet(meters);
        // Elevation moves by the gap to the target; e.g. reading 10 ft with a target of 12 ft adds
        // 2 ft.
        level.Elevation += target - ProjectFeet(level);
        // Regenerating before the read-back makes ProjectElevation report the moved level.
        level.Document.Regenerate();
        // Tolerance is 1e-8 ft; a larger miss throws rather than leaving the level silently off.
        if (Math.Abs(ProjectFeet(level) - target) > 1e-8)
        {
            throw new InvalidOperationException(
                "The native level did not reach its requested project elevation.");
        }
    }
}
