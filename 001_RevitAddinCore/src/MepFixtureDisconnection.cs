using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The exact delta between one created fixture-connected straight pipe and its
/// prior straight pipe: the removed end connections, each a fitting seam. Only
/// removed end connections are supported; every other change (joint added,
/// any other property changed) is refused.
/// </summary>
public static class MepFixtureDisconnection
{
    public static MepRunJoint[]? Removed(
        CreateMepCurveCommand target, IElementCommand? lastWritten)
    {
        // The record with its joints swapped for the prior's joints must equal the prior, so any
        // change outside joints refuses. No joint may be new either.
        if (lastWritten is not CreateMepCurveCommand prior
            || target.Curve != MepCurveKind.Pipe
            || target with { Joints = prior.Joints } != prior
            || target.Joints.Any(joint => !prior.Joints.Contains(joint)))
        {
            return null;
        }

        MepRunJoint[] removed = prior.Joints.Except(target.Joints).ToArray();
        // Refuses when nothing was removed, or when any removed joint is not a Connect joint at
        // end 0 or 1 to a peer that is not a run.
        return removed.Length == 0
            || !removed.All(joint => joint.ConnectorIndex is 0 or 1
                && !joint.PeerIsRun
                && joint.Kind == MepJointKind.Connect)
                ? null
                : removed;
    }
}
