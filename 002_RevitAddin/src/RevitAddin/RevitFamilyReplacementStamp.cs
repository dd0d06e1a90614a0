using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Re-establishes the copied identity on a family instance that a user put in place of a
/// connector-placed element. The identity is stamped again and then verified, so a write the
/// host accepts but does not keep leaves the replacement held.
/// </summary>
internal static class RevitFamilyReplacementStamp
{
    /// <summary>
    /// Stamps the identity onto a point-placed family instance whose source name and copied
    /// global id already match, and that the worksharing check allows writing to. Answers
    /// whether the stamp landed and reads back unchanged.
    /// </summary>
    internal static bool Apply(
        Document document,
        Element element,
        ElementBindingIdentity identity,
        string? originalUniqueId,
        ILogger log)
    {
        // Only a point-placed family instance qualifies. Anything else answers false before a
        // transaction is opened.
        if (element is not FamilyInstance { Location: LocationPoint })
            return false;
        // All three must pass: the source name and the copied global id must already equal the
        // identity, and the worksharing check must allow field writes. Any mismatch answers false
        // with nothing written.
        if (RevitElementIdentityStamp.ReadSourceName(element) != identity.SourceName
            || FennoRaElementIdentity.ReadCopiedFrom(element, originalUniqueId) != identity.IfcGlobalId
            || RevitWorksharing.WriteRefusal(document, element) != StampTarget.Writable)
            return false;
        // The unique id and stored uid are read before stamping, so the read-back below can prove
        // that neither moved.
        var uniqueId = element.UniqueId;
        var originalUid = RevitElementIdentityStamp.ReadUid(element);
        var preservation = new RevitNativePreservation(document);
        return preservation.Execute(
            FennoRaTransactionName.For(TransactionOp.Apply, "Accept human family replacement", identity.SourceName),
            () =>
            {
                // The integration's own identity parameters are expected to change here.
                var schemaRows = element.Parameters
                    .Cast<Parameter>()
                    .Where(parameter => RevitIfcPsetParameters.IsIntegrationParameter(parameter)
                        && (parameter.Definition.Name == "FennoRa_Element_SourceName"
                            || parameter.Definition.Name == "FennoRa_Element_Uid"))
                    .Select(parameter => parameter.GUID)
                    .ToHashSet();
                // Taken before the stamp and enlisted only once the stamp is verified. A stamp
                // that did not land leaves no observation accepted.
                var observation = preservation.CaptureMetadataObservation(
                    [element],
                    new HashSet<Guid> { FennoRaElementIdentity.SchemaGuid },
                    schemaRows,
                    new HashSet<long> { -1019000L });
                var stamp = RevitElementIdentityStamp.Stamp(
                    document, element.Id.Value, identity, originalUid, log,
                    new RevitCreatorSupport.SuppressApplyFailures(null));
                // Applied alone is not enough. The unique id, the identity, the exported IFC
                // GlobalId, the source name and the uid must all read back as intended, or the
                // replacement stays held.
                var landed = stamp == IdentityStampOutcome.Applied
                    && element.UniqueId == uniqueId
                    && FennoRaElementIdentity.Read(element) == identity.IfcGlobalId
                    && RevitIfcExporter.GlobalIdFor(element) == identity.IfcGlobalId
                    && RevitElementIdentityStamp.ReadSourceName(element) == identity.SourceName
                    && RevitElementIdentityStamp.ReadUid(element) == originalUid;
                if (landed)
                    preservation.Enlist(observation);
                return landed;
            },
            static landed => landed,
            reason =>
            {
                // Any refusal from the preservation run is logged and answers false, so the
                // element stays held.
                log.Warning("[reverse] family replacement {Name} stays held: {Reason}", identity.SourceName, reason);
                return false;
            });
    }
}
