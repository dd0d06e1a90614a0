using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// The ownership test for a Revit Level that this project created. Stamp-only by
/// design: ownership is read from the owned-level stamp alone, never from the
/// level's name.
/// </summary>
internal static class FennoRaOwnedLevel
{
    public static void StampOwned(Level level) => FennoRaStamp.OwnedLevel.Stamp(level);

    /// <summary>
    /// Goes through the bound stamp, so a level copied together with its stamp is not owned. The
    /// level name is never consulted.
    /// </summary>
    public static bool IsOwned(Level level) => FennoRaStamp.OwnedLevel.IsMarked(level);
}
