using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace GarriVik
{
    /// <summary>
    /// The mesh tessellated from a selection, with the elements that went in, were left out or
    /// failed.
    /// </summary>
    public class TessellateResult
    {
        private TessellateResult() { }

        public CLI.TriangleMesh Mesh { get; private set; }
        public TessellateFailureReason Reason { get; private set; }
        public bool Failed => Reason != TessellateFailureReason.None && Reason != TessellateFailureReason.UserCancelled;
        public bool UserCancelled => Reason == TessellateFailureReason.UserCancelled;
        public List<ElementId> SuccessfulElements { get; private set; } = new List<ElementId>();
        public List<ElementId> IgnoredElements { get; private set; } = new List<ElementId>();
        public List<(ElementId, TessellateFailureReason)> FailedElements { get; private set; } = new List<(ElementId, TessellateFailureReason)>();

        public static TessellateResult Success(CLI.TriangleMesh mesh, List<ElementId> successful, List<ElementId> ignored, List<(ElementId, TessellateFailureReason)> failed)
            => new TessellateResult
            {
                Mesh = mesh,
                Reason = TessellateFailureReason.None,
                SuccessfulElements = new List<ElementId>(successful),
                IgnoredElements = new List<ElementId>(ignored),
                FailedElements = new List<(ElementId, TessellateFailureReason)>(failed)
            };

        public static TessellateResult Failure(TessellateFailureReason reason, List<ElementId> ignored = null, List<(ElementId, TessellateFailureReason)> failed = null)
            => new TessellateResult
            {
                Reason = reason,
                IgnoredElements = ignored != null ? new List<ElementId>(ignored) : new List<ElementId>(),
                FailedElements = failed != null ? new List<(ElementId, TessellateFailureReason)>(failed) : new List<(ElementId, TessellateFailureReason)>()
            };
    }
}
