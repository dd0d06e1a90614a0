using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The reach of the walls that were in the document before the pass: what a batched wall run
/// must not touch.
/// </summary>
public interface IWallRunReach
{
    /// <summary>The reach of the pre-existing walls, or null when no document is active.</summary>
    PreexistingWallReach ReadPreexistingWallReach();
}
