namespace RevitAddin.Core;

public static class WallPatchReplacement
{
    // A synchronized replacement may find an accepted but physically absent
    // cutter after earlier pending rejections were discarded. Target-set
    // explanation prevents whole-run tearout on exactly that state.
    public static bool MayRebuild(
        CreateWallHostedCoveringCommand? lastWritten,
        CreateWallHostedCoveringCommand target,
        bool liveMatchesLastWritten,
        bool revitShowsLastWrite = false)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A visible last write is enough on its own. Otherwise a recorded write is needed and the
        // live state must match it. The target is only null-checked.
        return revitShowsLastWrite || (lastWritten is not null && liveMatchesLastWritten);
    }

    // A settled stream writes "equal write data" even when its latest script is a
    // byte-different aperture replacement. The exact target remains completed;
    // Revit's accepted state remains the repair authority.
    public static bool IsAlreadyCurrent(
        CreateWallHostedCoveringCommand lastWritten,
        CreateWallHostedCoveringCommand target,
        CreateWallHostedCoveringCommand live)
    {
        ArgumentNullException.ThrowIfNull(lastWritten);
        ArgumentNullException.ThrowIfNull(target);
        // Current only when live matches the target but not the last write, and the target differs
        // from the last write in nothing but Patch and PatchParameterText.
        return CladdingSurfacePlan.MatchesWritten(target, live) &&
               !CladdingSurfacePlan.MatchesWritten(lastWritten, live) &&
               target with
               {
                   Patch = lastWritten.Patch,
                   PatchParameterText = lastWritten.PatchParameterText
               } == lastWritten;
    }
}
