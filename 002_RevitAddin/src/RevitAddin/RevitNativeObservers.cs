using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitAddin;

/// <summary>Which element a native element regenerates with, as its observers group them.</summary>
internal static class RevitNativeObservers
{
    /// <summary>
    /// The element a railing's society regenerates under: its host (the stair, ramp or floor it
    /// runs along), or the railing itself when it stands free.
    /// </summary>
    internal static long SocietyParentOf(Railing railing) =>
        railing.HostId != ElementId.InvalidElementId ? railing.HostId.Value : railing.Id.Value;
}
