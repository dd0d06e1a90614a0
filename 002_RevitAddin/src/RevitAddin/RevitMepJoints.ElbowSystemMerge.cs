using Autodesk.Revit.DB;

namespace RevitAddin
{
    internal sealed partial class RevitMepJoints
    {
        private sealed partial record ElbowSystemMerge
        {
            /// <summary>
            /// Records what the elbow's system merge did, after the commit: each removable system
            /// (one this operation created and left unchanged) that Revit merged away is recorded
            /// as deleted, and a merged system of the same type that this operation added is
            /// observed as one it created.
            /// </summary>
            internal void Record(
                Document doc,
                MEPCurve run,
                MEPCurve peer,
                RevitNativeEffectAudit audit,
                RevitNativePreservation preservation)
            {
                preservation.RecordDeleted(Removable.Where(id => doc.GetElement(new ElementId(id)) is null).ToArray());
                foreach (var system in new[] { run.MEPSystem, peer.MEPSystem }
                    .OfType<MEPSystem>()
                    .Where(system => system.GetTypeId() == TypeId && audit.WasAdded(system.Id.Value))
                    .DistinctBy(system => system.Id.Value))
                {
                    audit.ObserveCreatedMepSystem(system, preservation);
                }
            }
        }
    }
}
