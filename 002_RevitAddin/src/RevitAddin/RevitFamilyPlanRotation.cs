/*
 * Derives a plan rotation for Revit family instances and stamps it, with mirroring and a host id,
 * into shared parameters before IFC export. Read tries the facing orientation, then the host face
 * normal, then facing combined with hand direction. StampForExport collects the accepted
 * checkpoint's family instances and checks each one's identity, then writes every instance in one
 * transaction, throwing on any failure.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

internal static class RevitFamilyPlanRotation
{
    /// <summary>
    /// Each fallback runs only when the previous source gives no rotation.
    /// </summary>
    public static double? Read(FamilyInstance instance)
    {
        var facing = instance.FacingOrientation;
        if (PlanRotation.FromFacing(facing.X, facing.Y) is { } local) return local;
        if (TryHostFaceNormal(instance) is { } hostNormal
            && PlanRotation.FromFacing(hostNormal.X, hostNormal.Y) is { } fromHost)
            return fromHost;

        // Hand X and Y are negated for mirrored instances before the last fallback.
        var hand = instance.HandOrientation;
        return PlanRotation.FromFacingOrHand(
            facing.X, facing.Y, facing.Z,
            instance.Mirrored ? -hand.X : hand.X,
            instance.Mirrored ? -hand.Y : hand.Y);
    }

    /// <summary>
    /// A planar face gives its fixed normal, and a curved face is evaluated where the location
    /// point projects onto it. The result is null when there is no host face or point, or when
    /// Revit throws one of the caught exceptions.
    /// </summary>
    private static XYZ? TryHostFaceNormal(FamilyInstance instance)
    {
        try
        {
            if (instance.HostFace is not { } hostReference
                || instance.Host?.GetGeometryObjectFromReference(hostReference) is not Face face) return null;
            if (face is PlanarFace planar) return planar.FaceNormal;
            return instance.Location is LocationPoint { Point: { } point } && face.Project(point) is { } projection
                ? face.ComputeNormal(projection.UVPoint)
                : null;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    public static void StampForExport(Document document, ILogger log)
    {
        var accepted = AcceptedCheckpointStorage.Read(document);
        if (accepted is null) return;
        var commands = ForwardTranslator.CommandsBySourceName(accepted.Snapshot);
        var families = new List<FamilyInstance>();
        foreach (var entry in accepted.Inventory)
        {
            // Only entries whose snapshot command is a family creation are stamped, and names with
            // no command are skipped.
            if (commands.GetValueOrDefault(entry.SourceName) is not CreateFamilyCommand) continue;
            // Identities are checked before the transaction opens, so a mismatch throws with
            // nothing written.
            if (document.GetElement(entry.NativeUniqueId) is not FamilyInstance instance
                || !RevitAcceptedCheckpointCoordinator.HasNativeGlobalId(instance, accepted.Snapshot, entry.SourceName, entry.Owned))
                throw new InvalidOperationException($"Accepted family '{entry.SourceName}' no longer proves its native identity.");
            families.Add(instance);
        }
        // No matching families means no transaction is started.
        if (families.Count == 0) return;
        using var tx = RevitDocumentWriteGuard.NewTransaction(document, FennoRaTransactionName.For(TransactionOp.WriteAuthoringState, "Family IFC placement"));
        tx.Start();
        foreach (var instance in families)
        {
            // Walls and ceilings get a host global id, and other hosts get an empty string.
            if (Read(instance) is not { } rotation
                || !SharedParameterStamping.SetBool(instance, "FennoRa_FamilyMirrored", instance.Mirrored)
                || !SharedParameterStamping.SetDouble(instance, "FennoRa_FamilyPlanRotation", rotation)
                || !SharedParameterStamping.SetString(instance, "FennoRa_FamilyHostId", instance.Host is Wall or Ceiling ? RevitIfcExporter.GlobalIdFor(instance.Host!) : ""))
                throw new InvalidOperationException($"The family placement IFC carriers could not be written for {instance.Id.Value}.");
        }
        if (tx.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("The family placement IFC projection did not commit.");
        log.Information("[ifc-export] projected {Count} accepted family placements", families.Count);
    }
}
