using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// The adoption test for a Revit Level that arrived with the document and that this project took
/// over to keep in line with the design. Stamp-only, like <see cref="FennoRaOwnedLevel"/>: the
/// adopted-level stamp is bound to the native element, so a level copied with its stamp is not
/// adopted.
/// </summary>
internal static class FennoRaAdoptedLevel
{
    public static void StampAdopted(Level level) => FennoRaStamp.AdoptedLevel.Stamp(level);

    /// <summary>Removes the adoption stamp only; other stamps on the level stay.</summary>
    public static void Release(Level level) => FennoRaStamp.AdoptedLevel.Clear(level);

    public static bool IsAdopted(Level level) => FennoRaStamp.AdoptedLevel.IsMarked(level);

    /// <summary>
    /// A level FennoRa maintains: one it created (owned) or one it adopted. Inherited levels and
    /// levels that merely carry an identity stamp are not maintained.
    /// </summary>
    public static bool IsMaintained(Level level) => FennoRaOwnedLevel.IsOwned(level) || IsAdopted(level);
}
